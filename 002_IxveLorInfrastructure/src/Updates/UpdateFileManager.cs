using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace IxveLor.Infrastructure.Updates
{
    /// <summary>
    /// Owns the local on-disk layout of update installer downloads.
    ///
    /// Downloads are written per-session under <c>{TEMP}\IxveLor\Updates\{app}-{token}\</c>
    /// as <c>{app}-{version}.msi.partial</c>, then promoted to
    /// <c>{app}-{version}.msi</c> only after verification. Versioned names are kept (not
    /// overwritten) so a second open/update never collides with a running installer's file,
    /// and a final that is locked (installer still running) is reported rather than deleted.
    /// </summary>
    public sealed class UpdateFileManager
    {
        private const string MsiSuffix = ".msi";
        private const string PartialSuffix = ".partial";

        // Entropy appended after the app prefix when naming a per-session directory so two
        // concurrent opens for the same version never collide. Fixed 32 lowercase hex chars.
        private const int SessionTokenHexLength = 32;

        private readonly string _appName;
        private readonly string _updatesDir;

        /// <param name="appName">App prefix used in installer filenames (and per-session dir names).</param>
        /// <param name="updatesDir">Directory holding per-session installer downloads; defaults to <see cref="DefaultUpdatesDir"/>.</param>
        public UpdateFileManager(string appName, string? updatesDir = null)
        {
            ArgumentNullException.ThrowIfNull(appName);
            if (string.IsNullOrWhiteSpace(appName))
            {
                throw new ArgumentException("App name must not be empty.", nameof(appName));
            }

            _appName = appName;
            // Null selects the default directory; an explicit path is used as given, without
            // normalization.
            _updatesDir = updatesDir ?? DefaultUpdatesDir();
        }

        /// <summary>Directory holding per-session installer downloads.</summary>
        public string UpdatesDir => _updatesDir;

        /// <summary>
        /// Where installer sessions are downloaded: <c>{TEMP}\IxveLor\Updates\</c>.
        /// </summary>
        public static string DefaultUpdatesDir()
        {
            return Path.Combine(Path.GetTempPath(), "IxveLor", "Updates");
        }

        /// <summary>Ensures the updates directory exists (<c>CreateDirectory</c> no-ops if present).</summary>
        public void EnsureUpdatesDir()
        {
            if (!Directory.Exists(_updatesDir))
            {
                Directory.CreateDirectory(_updatesDir);
            }
        }

        /// <summary>
        /// Creates a fresh uniquely-named per-session directory and returns its paths.
        /// The session directory lives directly under <see cref="UpdatesDir"/> so the download
        /// guard's Updates-root containment check still applies. Two calls with the same version
        /// return different directories and never share files.
        /// </summary>
        /// <param name="version">Update version; drives the installer file name inside the session.</param>
        public UpdateSessionPaths CreateSession(string version)
        {
            ArgumentNullException.ThrowIfNull(version);
            EnsureUpdatesDir();

            // The random token makes each session directory unique, so two sessions for the same
            // version never share files.
            var dir = Path.Combine(_updatesDir, _appName + "-" + NewSessionToken());
            Directory.CreateDirectory(dir);

            // The partial and final files share one versioned name and differ only by the
            // ".partial" suffix.
            var fileName = FinalFileName(version);
            var partialPath = Path.Combine(dir, fileName + PartialSuffix);
            var finalPath = Path.Combine(dir, fileName);
            return new UpdateSessionPaths(dir, partialPath, finalPath);
        }

        /// <summary>
        /// Removes a failed/cancelled session's directory (and its <c>*.msi.partial</c>),
        /// suppressing all I/O errors so cancel/cleanup best-effort handling never throws.
        /// The path must be this app's own session directory inside <see cref="UpdatesDir"/>.
        /// </summary>
        public bool TryDeleteSession(string sessionDir)
        {
            ArgumentNullException.ThrowIfNull(sessionDir);
            // The containment check runs before any I/O, so a path outside this app's session
            // shape is refused without touching the disk.
            if (!IsOwnSessionDir(sessionDir))
            {
                return false;
            }

            try
            {
                if (!Directory.Exists(sessionDir))
                {
                    return false;
                }

                // Recursive delete; a file still locked inside makes it fail, and that is reported
                // as false.
                Directory.Delete(sessionDir, recursive: true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Root-level final installer path for a version, directly under the updates directory.
        /// </summary>
        public string FinalPath(string version)
        {
            ArgumentNullException.ThrowIfNull(version);
            // This is a root-level path, not a session path; it exists only to locate legacy
            // finals directly under the updates directory.
            return Path.Combine(_updatesDir, FinalFileName(version));
        }

        /// <summary>Promotes a fully-written, verified session <c>*.msi.partial</c> to the final installer path.</summary>
        public static PromoteResult PromoteToFinal(string partialPath, string finalPath)
        {
            ArgumentNullException.ThrowIfNull(partialPath);
            ArgumentNullException.ThrowIfNull(finalPath);

            try
            {
                // overwrite: true replaces an existing final. A final held open by a running
                // installer makes the move throw, and that is reported as FinalLocked.
                File.Move(partialPath, finalPath, overwrite: true);
                return PromoteResult.Promoted;
            }
            catch (IOException)
            {
                // Running/locked final installer — report, never delete or rename a live file.
                return PromoteResult.FinalLocked;
            }
            catch (UnauthorizedAccessException)
            {
                return PromoteResult.FinalLocked;
            }
        }

        /// <summary>
        /// Best-effort removal of this app's download residue.
        /// Own per-session dirs are swept as a whole once untouched for
        /// <paramref name="maxAge"/> before <paramref name="nowUtc"/>; session dirs modified
        /// since that cutoff (a download possibly in flight) are left alone.
        /// Pre-session legacy root-level residue (<c>*.msi</c>/<c>*.msi.partial</c>) gets the
        /// same age cutoff. Nothing but IxveLor's own shapes is ever matched or deleted, and
        /// every I/O failure is suppressed.
        /// </summary>
        /// <returns>Full paths of the files and directories that were deleted.</returns>
        public IReadOnlyList<string> CleanupStale(TimeSpan maxAge, DateTime nowUtc)
        {
            var deleted = new List<string>();
            if (!Directory.Exists(_updatesDir))
            {
                return deleted;
            }

            // Anything last written before this cutoff counts as stale. For example, now 12:00
            // with a 2h maxAge gives 10:00, and a session last written at 10:00 or later is kept.
            var cutoffUtc = nowUtc - maxAge;

            CleanupStaleSessions(cutoffUtc, deleted);
            CleanupStaleLegacyFiles(cutoffUtc, deleted);

            return deleted;
        }

        /// <summary>
        /// Deletes a promoted version: each own session dir holding that
        /// version's installer, plus any matching root-level final (a pre-session legacy leftover).
        /// Errors are suppressed. Returns whether anything was removed.
        /// </summary>
        public bool TryDeleteFinal(string version)
        {
            ArgumentNullException.ThrowIfNull(version);

            bool deleted = false;
            var fileName = FinalFileName(version);

            // Deletes the whole session directory, including any partial, for each session that
            // holds this version's final.
            foreach (var sessionDir in EnumerateOwnSessionDirs())
            {
                try
                {
                    if (!File.Exists(Path.Combine(sessionDir, fileName)))
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                // A locked session makes TryDeleteSession return false. It is then kept, and the
                // result depends only on the deletions that succeeded.
                deleted |= TryDeleteSession(sessionDir);
            }

            var finalPath = FinalPath(version);
            try
            {
                if (File.Exists(finalPath))
                {
                    File.Delete(finalPath);
                    deleted = true;
                }
            }
            catch (Exception)
            {
                // best-effort: never escalate; the final is simply left in place.
            }

            return deleted;
        }

        private string FinalFileName(string version)
        {
            return _appName + "-" + version + MsiSuffix;
        }

        private static string NewSessionToken()
        {
            // 16 random bytes give 32 hex characters, which matches the length IsOwnSessionDirName
            // requires.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(SessionTokenHexLength / 2)).ToLowerInvariant();
        }

        /// <summary>
        /// True for this app's own session directory names: <c>{app}-</c> followed by
        /// exactly <see cref="SessionTokenHexLength"/> hex chars (the shape
        /// <see cref="NewSessionToken"/> produces). Entry shape alone never authorizes deletion —
        /// callers also require the directory to sit directly inside this instance's own
        /// <see cref="_updatesDir"/>.
        /// </summary>
        private bool IsOwnSessionDirName(string name)
        {
            var prefix = _appName + "-";
            if (!name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            var token = name.AsSpan(prefix.Length);
            if (token.Length != SessionTokenHexLength)
            {
                return false;
            }

            foreach (var c in token)
            {
                // Uppercase hex is accepted even though tokens are generated in lowercase.
                var isHex = c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Containment boundary: the path must be this app's own well-formed session
        /// directory directly inside <see cref="_updatesDir"/>. Compared on full normalized
        /// paths so a differently-rooted path with the same leaf name is never deleted.
        /// </summary>
        private bool IsOwnSessionDir(string path)
        {
            string fullPath, fullUpdatesDir;
            try
            {
                fullPath = Path.GetFullPath(path);
                fullUpdatesDir = Path.GetFullPath(_updatesDir);
            }
            catch (Exception)
            {
                return false;
            }

            // Trailing separators are trimmed first; otherwise GetFileName would return an empty
            // string for "dir\" and the name check would fail.
            var name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!IsOwnSessionDirName(name))
            {
                return false;
            }

            var parent = Path.GetDirectoryName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The parent must equal the updates root itself. A nested or sibling directory with a
            // valid name is refused, and the comparison ignores case.
            return parent is not null &&
                   string.Equals(
                       parent.TrimEnd(Path.DirectorySeparatorChar),
                       fullUpdatesDir.TrimEnd(Path.DirectorySeparatorChar),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Own session dirs directly under the updates root; read failures → empty.</summary>
        private IReadOnlyList<string> EnumerateOwnSessionDirs()
        {
            var dirs = new List<string>();
            string[] entries;
            try
            {
                entries = Directory.GetDirectories(_updatesDir);
            }
            catch (Exception)
            {
                return dirs;
            }

            foreach (var entry in entries)
            {
                // Only the name is checked here; TryDeleteSession still applies the full
                // containment check before any delete.
                if (IsOwnSessionDirName(Path.GetFileName(entry)))
                {
                    dirs.Add(entry);
                }
            }

            return dirs;
        }

        /// <summary>
        /// Deletes session dirs untouched since the cutoff (own shape + containment only).
        /// Session freshness is judged over the whole directory — the dir's own timestamp plus
        /// every file inside — so an in-flight download (which streams into the pre-existing
        /// dir without changing its own timestamp) is never mistaken for abandoned residue.
        /// </summary>
        private void CleanupStaleSessions(DateTime cutoffUtc, List<string> deleted)
        {
            foreach (var dir in EnumerateOwnSessionDirs())
            {
                DateTime lastWriteUtc;
                try
                {
                    // Any read failure skips the directory, so a session that cannot be dated is
                    // never deleted.
                    lastWriteUtc = SessionLastWriteUtc(dir);
                }
                catch (Exception)
                {
                    continue;
                }

                if (lastWriteUtc >= cutoffUtc)
                {
                    continue;
                }

                if (TryDeleteSession(dir))
                {
                    deleted.Add(dir);
                }
            }
        }

        private static DateTime SessionLastWriteUtc(string dir)
        {
            var lastWriteUtc = Directory.GetLastWriteTimeUtc(dir);
            // Only top-level files are scanned, which matches the flat layout CreateSession
            // produces.
            foreach (var file in Directory.GetFiles(dir))
            {
                var fileDate = File.GetLastWriteTimeUtc(file);
                if (fileDate > lastWriteUtc)
                {
                    lastWriteUtc = fileDate;
                }
            }

            return lastWriteUtc;
        }

        /// <summary>
        /// Deletes pre-session root-level <c>{app}-*.msi</c> / <c>{app}-*.msi.partial</c>
        /// residue not modified after the cutoff. The name prefix plus an installer extension
        /// keeps unrelated files out; age keeps files another running instance is downloading.
        /// </summary>
        private void CleanupStaleLegacyFiles(DateTime cutoffUtc, List<string> deleted)
        {
            var prefix = _appName + "-";

            string[] files;
            try
            {
                files = Directory.GetFiles(_updatesDir);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // A name ending in ".msi" or ".partial" that starts with the app prefix qualifies;
                // a missing version between them is not required.
                bool installerLike = name.EndsWith(MsiSuffix, StringComparison.OrdinalIgnoreCase) ||
                                     name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase);
                if (!installerLike)
                {
                    continue;
                }

                DateTime lastWriteUtc;
                try
                {
                    lastWriteUtc = File.GetLastWriteTimeUtc(file);
                }
                catch (Exception)
                {
                    continue;
                }

                if (lastWriteUtc >= cutoffUtc)
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                    deleted.Add(file);
                }
                catch (Exception)
                {
                    // best-effort: skip and move on; never escalate.
                }
            }
        }
    }
}
