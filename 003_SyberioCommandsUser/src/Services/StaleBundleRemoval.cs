using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Wpf;
using Syberio.Commands.User.Library;

namespace Syberio.Commands.User.Services
{
   /// <summary>Attempts to remove each requested stale bundle, retrying with a widening pause between attempts.</summary>
   /// <remarks>
   /// <para>
   /// <c>Directory.Delete(path, true)</c> can follow NTFS reparse points, so a bundle that holds a
   /// junction, symbolic link or mount point could remove content outside the bundle. Any bundle
   /// whose tree contains a reparse point is therefore left in place and reported as a failed
   /// deletion. Reparse detection walks the tree with <c>FileAttributes.ReparsePoint</c>.
   /// </para>
   /// <para>The process lookup, dialog, clock, delay and file-system calls are injectable.</para>
   /// </remarks>
   public sealed class StaleBundleRemoval
   {
      /// <summary>
      /// Retry pauses between deletion attempts, in order. The initial attempt is followed by one
      /// retry after each pause, so a bundle is tried five times in all. The pauses widen
      /// (500 ms, 1 s, 2 s, 4 s) so that a transient lock is usually released by the next attempt.
      /// </summary>
      public static readonly TimeSpan[] RetryPauses = new[]
      {
         TimeSpan.FromMilliseconds(500),
         TimeSpan.FromSeconds(1),
         TimeSpan.FromSeconds(2),
         TimeSpan.FromSeconds(4),
      };

      private Func<IReadOnlyList<IAutoCadProcess>> findHostProcesses =
         () => new List<IAutoCadProcess>();

      private Func<int> currentProcessId = () => -1;
      private LibraryDialog showDialog = (_, _, _, _, _) => MessageBoxResult.None;
      private Func<DateTime> now = () => DateTime.Now;
      private Func<int, Task> delay = milliseconds => Task.CompletedTask;
      private Action<string?>? setProgress;
      /// <summary>
      /// These inert defaults make a bare instance report every bundle as already gone without
      /// touching the disk. ForWindow supplies the real calls.
      /// </summary>
      private Func<string, bool> directoryExists = _ => false;
      private Func<string, bool> deleteDirectory = _ => false;

      /// <summary>Returns true when the directory, or any file or directory below it, is a reparse point.</summary>
      /// <remarks>
      /// <para>
      /// Every directory and file of the tree is examined, not just direct children.
      /// </para>
      /// </remarks>
      private static bool ContainsReparsePoint(string root)
      {
         // Iterative breadth-first traversal rather than recursion, so deep trees do not grow the call stack.
         var pending = new Queue<string>();
         pending.Enqueue(root);

         while (pending.Count > 0)
         {
            var current = pending.Dequeue();
            // The root is tested first, so a bundle that is itself a junction is refused. A linked
            // subdirectory is caught here when it is dequeued, before its contents are ever
            // listed.
            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
               return true;

            foreach (var file in Directory.GetFiles(current))
            {
               var fileAttributes = File.GetAttributes(file);
               if ((fileAttributes & FileAttributes.ReparsePoint) != 0)
                  return true;
            }

            foreach (var subdirectory in Directory.GetDirectories(current))
               pending.Enqueue(subdirectory);
         }

         return false;
      }

      /// <summary>
      /// Deletes a removable bundle only when it is neither a reparse point itself nor contains
      /// one, so a recursive <see cref="Directory.Delete(string, bool)"/> never follows a link out
      /// of the bundle. Returns false when the bundle was refused or the deletion failed.
      /// </summary>
      private static bool DeleteBundleDirectory(string path)
      {
         try
         {
            // A failing scan, for example access denied, is caught below and counts as a failed
            // attempt, so it is retried like a lock.
            if (ContainsReparsePoint(path))
               return false;

            // A recursive delete that throws part way may already have removed some entries. The
            // next retry works on whatever remains.
            Directory.Delete(path, recursive: true);
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>Lists the running host application processes.</summary>
      public Func<IReadOnlyList<IAutoCadProcess>> FindHostProcesses
      {
         get => findHostProcesses;
         set => findHostProcesses = value;
      }

      /// <summary>Returns the id of the current process.</summary>
      public Func<int> CurrentProcessId { get => currentProcessId; set => currentProcessId = value; }

      /// <summary>Shows a message dialog to the user.</summary>
      public LibraryDialog ShowDialog { get => showDialog; set => showDialog = value; }

      /// <summary>Returns the current time.</summary>
      public Func<DateTime> Now { get => now; set => now = value; }

      /// <summary>Waits for the given number of milliseconds.</summary>
      public Func<int, Task> Delay { get => delay; set => delay = value; }

      /// <summary>Receives progress text; may be null.</summary>
      public Action<string?>? SetProgress { get => setProgress; set => setProgress = value; }

      /// <summary>Reports whether a directory exists.</summary>
      public Func<string, bool> DirectoryExists { get => directoryExists; set => directoryExists = value; }

      /// <summary>Deletes a bundle directory and reports whether it succeeded.</summary>
      public Func<string, bool> DeleteDirectory { get => deleteDirectory; set => deleteDirectory = value; }

      /// <summary>Creates an instance wired to the real processes, dialogs and file system.</summary>
      public static StaleBundleRemoval ForWindow(Action<string?>? setProgress = null) => new()
      {
         FindHostProcesses = () => AutoCadPresence.HostProcesses()
            .Select(d => (IAutoCadProcess)new AutoCadProcess(d)).ToList(),
         CurrentProcessId = () => Process.GetCurrentProcess().Id,
         ShowDialog = (message, caption, buttons, icon, danger) =>
            ThemedMessageDialog.Show(message, caption, buttons, icon, dangerous: danger),
         Now = () => DateTime.Now,
         Delay = milliseconds => Task.Delay(milliseconds),
         DirectoryExists = Directory.Exists,
         DeleteDirectory = DeleteBundleDirectory,
         SetProgress = setProgress
      };

      /// <summary>Asks for the host application to be closed, then removes each bundle in turn.</summary>
      public async Task<IReadOnlyList<StaleBundleRemovalOutcome>> RemoveAsync(
         IReadOnlyList<StaleBundleInfo> bundles)
      {
         ArgumentNullException.ThrowIfNull(bundles);
         // Empty input returns before the close gate, so the user is never prompted for nothing.
         if (bundles.Count == 0)
            return Array.Empty<StaleBundleRemovalOutcome>();

         // The gate shares this instance's injected delegates, so replacing them also controls the
         // close prompt and its waits.
         var gate = new AutoCadCloseGate
         {
            FindHostProcesses = FindHostProcesses,
            CurrentProcessId = CurrentProcessId,
            ShowDialog = ShowDialog,
            Now = Now,
            Delay = Delay,
            SetProgress = SetProgress
         };

         var title = LocalizationService.Instance[LocalizedString.PLUGIN_NAME];
         var close = await gate.EnsureClosedAsync(
            title,
            string.Format(LocalizationService.Instance[LocalizedString.USERPANEL_ACTION_NEED_AUTOCAD_CLOSED], title),
            LocalizationService.Instance[LocalizedString.USERPANEL_ACTION_CONFIRM]);
         // A declined or unsatisfied close gate yields an empty list rather than one failure per
         // bundle.
         if (!close)
            return Array.Empty<StaleBundleRemovalOutcome>();

         var outcomes = new List<StaleBundleRemovalOutcome>(bundles.Count);
         // Bundles are removed one after another, and the outcomes come back in input order with
         // one entry per bundle.
         foreach (var bundle in bundles)
            outcomes.Add(await RemoveOneAsync(bundle).ConfigureAwait(false));
         return outcomes;
      }

      private async Task<StaleBundleRemovalOutcome> RemoveOneAsync(StaleBundleInfo bundle)
      {
         if (!DirectoryExists(bundle.BundlePath))
            // Nothing left on disk is already the desired end state.
            return new StaleBundleRemovalOutcome { BundlePath = bundle.BundlePath, Success = true };

         string? lastError = null;
         // Attempts run from 0 to RetryPauses.Length inclusive, so four pauses give five tries.
         // The pause before attempt n is RetryPauses[n - 1], so a bundle that never deletes waits
         // 0.5 + 1 + 2 + 4 = 7.5 s in all.
         for (var attempt = 0; attempt <= RetryPauses.Length; attempt++)
         {
            if (attempt > 0)
               await Delay((int)RetryPauses[attempt - 1].TotalMilliseconds).ConfigureAwait(false);

            if (DeleteDirectory(bundle.BundlePath))
               return new StaleBundleRemovalOutcome { BundlePath = bundle.BundlePath, Success = true };

            // Each failure overwrites the detail, so the reported error describes only the final
            // attempt.
            lastError = BuildLockDetail(bundle.BundlePath);
         }

         return new StaleBundleRemovalOutcome
         {
            BundlePath = bundle.BundlePath,
            Success = false,
            Error = lastError ?? BundleRemovalStrings.DeleteFailed
         };
      }

      private string BuildLockDetail(string bundlePath)
      {
         try
         {
            // This walks every file below the bundle. Any exception falls back to the generic lock
            // message.
            var culprit = FileLockInspection.NameProcessLockingAny(
               Directory.GetFiles(bundlePath, "*", SearchOption.AllDirectories));
            if (!string.IsNullOrWhiteSpace(culprit))
               return string.Format(LocalizationService.Instance[LocalizedString.BUNDLE_DELETE_LOCK_CULPRIT], culprit);
         }
         catch (Exception)
         {
            // best-effort; inspection is advisory
         }

         return LocalizationService.Instance[LocalizedString.BUNDLE_DELETE_LOCK];
      }
   }
}
