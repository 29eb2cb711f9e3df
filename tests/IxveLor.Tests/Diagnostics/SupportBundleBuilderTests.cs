/*
 * Builds a support zip from a log directory and a quarantine holding one signal whose summary
 * carries a product key and whose stack trace and reason carry user profile paths. It checks the
 * exact set of zip entries, including a manifest that lists the log. It also checks that the key
 * and the user name are masked in both the signal and the reason, and that the preview reports the
 * bundle as Ready.
 */
using System.IO.Compression;
using IxveLor.Infrastructure.Diagnostics;
using Xunit;

namespace IxveLor.Tests.Diagnostics;

public sealed class SupportBundleBuilderTests
{
    [Fact]
    public void The_bundle_holds_the_logs_and_the_quarantined_signals_with_keys_and_profile_paths_masked()
    {
        var root = Path.Combine(TestDataDirectory.Root, "bundle-" + Guid.NewGuid().ToString("N"));
        var logs = Directory.CreateDirectory(Path.Combine(root, "Logs")).FullName;
        // Turns the first accepted file pattern into a concrete name, so the log is picked up.
        var logName = SupportBundleBuilder.Patterns[0].Replace("*", "x");
        File.WriteAllText(Path.Combine(logs, logName), "started");

        var queue = new SignalQueue(Path.Combine(root, "Signals"));
        var path = queue.Write(new SignalEnvelope
        {
            Summary = "activation of GG-AB12-CD34-EF56-GH78 failed",
            StackTrace = @"at Setup.Run() in C:\Users\alice\src\Setup.cs:line 3",
            OccurredAtUtc = DateTime.UtcNow,
        })!;
        // The reason text also holds a profile path, to show that reason files are masked as well.
        Assert.True(queue.Quarantine(path, @"http_400_x2 (C:\Users\alice\AppData)", out _));

        var result = SupportBundleBuilder.Build(Path.Combine(root, "support.zip"), directories: [logs], quarantineDirectory: queue.QuarantineDirectory);

        using var zip = ZipFile.OpenRead(result.Path);
        var name = "quarantine/" + Path.GetFileName(path);
        Assert.Equal(
            new[] { "Logs/" + logName, name, name + ".reason.txt", "manifest.txt" }.Order(),
            zip.Entries.Select(e => e.FullName).Order());
        var signal = Read(zip, name);
        var reason = Read(zip, name + ".reason.txt");
        // The key keeps only its prefix, and every group is starred.
        Assert.Contains("GG-****-****-****-****", signal);
        Assert.DoesNotContain("AB12", signal);
        Assert.DoesNotContain("alice", signal + reason);
        Assert.Contains(logName, Read(zip, "manifest.txt"));
        Assert.Equal(SupportBundleState.Ready, SupportBundlePreview.From(result).State);
    }

    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
