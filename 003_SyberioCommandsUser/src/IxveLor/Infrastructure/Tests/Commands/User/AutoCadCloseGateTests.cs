/*
 * Exercises the close gate entirely through its injectable delegates: fake process lists, a fixed
 * own process id, scripted dialog answers and a clock that the Delay delegate advances by hand, so
 * no real window or wait is involved. The four cases cover no other instance running, a declined
 * first prompt, a graceful close that finishes within the wait window, and a timeout that falls
 * through to the forced kill. Each test reads counters on the fake to see which of the close and
 * kill paths the gate took.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.Wpf;
using Syberio.Commands.User.Library;
using Syberio.Commands.User.Services;
using Xunit;

namespace IxveLor.Infrastructure.Tests.Commands.User
{
    // P4-4 — one implementation of "AutoCAD must be closed" so the backup/restore preflight, the account
    // library and product installs all behave identically.
    public class AutoCadCloseGateTests
    {
        [Fact]
        public async Task Returns_true_immediately_when_no_other_autocad_is_running()
        {
            // Process 200 is both the only host found and the current process, so the filtered
            // list is empty and the gate returns true before building any message or showing a
            // dialog; ShowDialog keeps its default.
            var gate = new AutoCadCloseGate
            {
                FindHostProcesses = () => new List<IAutoCadProcess> { new FakeAutoCadProcess { Id = 200 } },
                CurrentProcessId = () => 200
            };

            var closed = await gate.EnsureClosedAsync("Backup og gendan", "We need to close AutoCAD.\n\n", "Gem inden du lukker.");

            Assert.True(closed);
        }

        [Fact]
        public async Task User_declining_the_close_prompt_returns_false_without_closing_anything()
        {
            var foreign = new FakeAutoCadProcess { Id = 5 };
            // The other instance (5) makes a prompt necessary; answering No returns false before
            // the close loop, so CloseMainWindow is never reached.
            var gate = new AutoCadCloseGate
            {
                FindHostProcesses = () => new List<IAutoCadProcess> { new FakeAutoCadProcess { Id = 200 }, foreign },
                CurrentProcessId = () => 200,
                ShowDialog = (_, _, _, _, _) => MessageBoxResult.No
            };

            var closed = await gate.EnsureClosedAsync("Backup og gendan", "We need to close AutoCAD.\n\n", "Gem inden du lukker.");

            Assert.False(closed);
            Assert.Equal(0, foreign.CloseRequests);
        }

        [Fact]
        public async Task Graceful_close_resolves_without_any_force_prompt_when_the_processes_exit()
        {
            var foreign = new FakeAutoCadProcess { Id = 5 };
            var current = new List<IAutoCadProcess> { new FakeAutoCadProcess { Id = 200 }, foreign };
            var dialogCount = 0;
            // The clock starts at the Unix epoch, so the gate's deadline is 10 seconds later; each
            // simulated delay moves it on by 500 ms.
            var now = DateTime.UnixEpoch;

            var gate = new AutoCadCloseGate
            {
                FindHostProcesses = () => current,
                CurrentProcessId = () => 200,
                ShowDialog = (_, _, _, _, _) => { dialogCount++; return MessageBoxResult.Yes; },
                Now = () => now,
                Delay = _ =>
                {
                    // The first delay removes process 5, so the check after it sees only the own
                    // process and breaks; the force prompt is skipped, leaving one dialog, one
                    // close request and no kill.
                    current.RemoveAll(p => p.Id == 5);
                    now = now.AddMilliseconds(500);
                    return Task.CompletedTask;
                }
            };

            var closed = await gate.EnsureClosedAsync(
                "Backup og gendan",
                "We need to close AutoCAD.\n\n",
                "Gem inden du lukker.");

            Assert.True(closed);
            Assert.Equal(1, foreign.CloseRequests);
            Assert.Equal(0, foreign.ForceKills);
            Assert.Equal(1, dialogCount);
        }

        [Fact]
        public async Task Force_quit_requires_a_second_explicit_confirmation()
        {
            var foreign = new FakeAutoCadProcess { Id = 5 };
            var current = new List<IAutoCadProcess> { new FakeAutoCadProcess { Id = 200 }, foreign };
            // The parameters need distinct names because a local function, unlike a lambda, cannot
            // repeat the _ name; answering Yes to every dialog accepts both the close prompt and
            // the force prompt.
            MessageBoxResult Answer(string _, string __, MessageBoxButton ___, MessageBoxImage ____, bool _____) => MessageBoxResult.Yes;
            var now = DateTime.UnixEpoch;

            var gate = new AutoCadCloseGate
            {
                FindHostProcesses = () => current,
                CurrentProcessId = () => 200,
                ShowDialog = Answer,
                Now = () => now,
                Delay = _ =>
                {
                    // One delay jumps the clock by the full 10 seconds, so the loop exits after a
                    // single poll with process 5 still listed, which brings up the second prompt
                    // and the kill.
                    now = now.AddSeconds(10);
                    return Task.CompletedTask;
                }
            };

            var closed = await gate.EnsureClosedAsync("Backup og gendan", "We need to close AutoCAD.\n\n", "Gem inden du lukker.");

            Assert.True(closed);
            Assert.Equal(1, foreign.ForceKills);
        }

        // Minimal fake — only the members the gate touches.
        private sealed class FakeAutoCadProcess : IAutoCadProcess
        {
            public int Id { get; set; }
            public int CloseRequests { get; private set; }
            public int ForceKills { get; private set; }

            public bool CloseMainWindow()
            {
                CloseRequests++;
                // Reports success but never removes the process from the test's list; exit is
                // simulated only in the Delay delegate.
                return true;
            }

            public void Kill()
            {
                ForceKills++;
            }
        }
    }
}
