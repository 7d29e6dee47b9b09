using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CS2Monitor.Updater
{
    public static class UpdateEngine
    {
        // Status tokens the app reads back from the status file.
        public const string StatusApplied     = "APPLIED";
        public const string StatusRolledBack  = "ROLLED_BACK";

        // Replace the app's files in place.
        //   stagedDir    — the verified new release (may sit one folder deep)
        //   binDir       — the app's own folder
        //   rollbackDir  — receives a copy of the currently-installed version
        //   statusFile   — one line that tells the outcome:
        //                  APPLIED / INVALID_PAYLOAD:... / TIMEOUT... / ERROR: <msg>
        //   waitForProcess — optionally wait for this process name to exit first
        public static string Apply(string stagedDir, string binDir, string mainExe,
                                   string rollbackDir, string statusFile,
                                   string waitForProcess = null, double waitSeconds = 40)
        {
            try
            {
                // Archive extraction can wrap the release in one folder, for example
                // staged/Release/... with nothing else beside it. In that case the inner folder is
                // treated as the payload root.
                string src = ExpandSingleSubfolder(stagedDir);

                // Never touch the installed folder unless the staged payload is
                // a real app — an empty update must not delete a working install.
                if (!Directory.Exists(src) ||
                    !Directory.EnumerateFiles(src, mainExe, SearchOption.AllDirectories).Any())
                {
                    string invalid = $"INVALID_PAYLOAD: staged payload does not contain {mainExe}.";
                    WriteStatus(statusFile, invalid);
                    return invalid;
                }

                if (waitForProcess != null)
                {
                    // Wait (bounded) for the running app to exit so its files are unlocked.
                    var until = DateTime.UtcNow.AddSeconds(waitSeconds);
                    // The process is polled every 300 ms. With the default 40 s, that is about 133
                    // checks before giving up.
                    while (DateTime.UtcNow < until &&
                           Process.GetProcessesByName(waitForProcess).Length > 0)
                        Thread.Sleep(300);
                    // This re-checks after the loop, so a deadline that lapses just as the app
                    // exits still counts as success.
                    if (Process.GetProcessesByName(waitForProcess).Length > 0)
                    {
                        string timeout = "TIMEOUT waiting for the running app to exit.";
                        WriteStatus(statusFile, timeout);
                        return timeout;
                    }
                }

                // The backup is taken before anything in binDir is deleted. Reversing this order
                // would leave nothing to restore if the copy failed.
                Directory.CreateDirectory(rollbackDir);
                // The rollback folder holds only the most recent pre-update version; older backups
                // are discarded.
                ClearDirectory(rollbackDir);
                CopyDirectory(binDir, rollbackDir, IsUpdaterSelfFile);

                // The updater's own files are kept because they may be locked while this process
                // runs from binDir.
                ClearDirectory(binDir, IsUpdaterSelfFile);
                CopyDirectory(src, binDir, IsUpdaterSelfFile);

                // APPLIED is written only after every copy has succeeded. Any failure along the
                // way leaves an "ERROR:" line instead.
                WriteStatus(statusFile, StatusApplied);
                return StatusApplied;
            }
            catch (Exception ex)
            {
                string err = "ERROR: " + ex.Message;
                WriteStatus(statusFile, err);
                return err;
            }
        }

        /// <summary>
        /// This matches by prefix, so every file and folder named "CS2Monitor.Updater.*" is
        /// skipped, whatever its extension.
        /// </summary>
        static bool IsUpdaterSelfFile(string name) =>
            name.StartsWith("CS2Monitor.Updater.", StringComparison.OrdinalIgnoreCase);

        // Restore the copy saved before the last update.
        public static string Rollback(string binDir, string rollbackDir, string statusFile)
        {
            try
            {
                if (!Directory.Exists(rollbackDir))
                {
                    string none = "ERROR: rollback folder is missing; nothing to restore.";
                    WriteStatus(statusFile, none);
                    return none;
                }
                // The installed folder is emptied first, so files added by the update do not
                // survive next to the restored ones.
                ClearDirectory(binDir, IsUpdaterSelfFile);
                CopyDirectory(rollbackDir, binDir, IsUpdaterSelfFile);
                WriteStatus(statusFile, StatusRolledBack);
                return StatusRolledBack;
            }
            catch (Exception ex)
            {
                string err = "ERROR: " + ex.Message;
                WriteStatus(statusFile, err);
                return err;
            }
        }

        public static void WriteStatus(string statusFile, string message)
        {
            var dir = Path.GetDirectoryName(statusFile);
            // A bare file name has no directory part, so the file is written relative to the
            // working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Each call overwrites the previous content; the file always holds just the latest
            // outcome.
            File.WriteAllText(statusFile, message);
        }

        // Archive extraction can leave a single subfolder.
        static string ExpandSingleSubfolder(string path)
        {
            // A missing path is passed through unchanged, so the payload check reports it.
            if (!Directory.Exists(path)) return path;
            var dirs = Directory.GetDirectories(path);
            return (dirs.Length == 1 && Directory.GetFiles(path).Length == 0) ? dirs[0] : path;
        }

        // Clear a directory without deleting top-level files the caller wants to
        // keep (e.g. the updater's own files while it is still running).
        static void ClearDirectory(string dir, Func<string, bool> preserve = null)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir))
                if (preserve == null || !preserve(Path.GetFileName(file)))
                    WithRetry(() => File.Delete(file), file);
            // Subfolders are removed whole. The preserve filter applies only to top-level files.
            foreach (var sub in Directory.GetDirectories(dir))
                WithRetry(() => Directory.Delete(sub, true), sub);
        }

        static void CopyDirectory(string sourceDir, string destDir, Func<string, bool> exclude)
        {
            Directory.CreateDirectory(destDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var name = Path.GetFileName(file);
                // The same filter also skips matching folder names, and the recursion carries it
                // to every level.
                if (exclude != null && exclude(name)) continue;
                string target = Path.Combine(destDir, name);
                // Overwrite is allowed because preserved files can already exist at the
                // destination.
                WithRetry(() => File.Copy(file, target, overwrite: true), file);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                var name = Path.GetFileName(dir);
                if (exclude != null && exclude(name)) continue;
                CopyDirectory(dir, Path.Combine(destDir, name), exclude);
            }
        }

        // Files can be locked briefly right after the app exits (AV / DLLs).
        // Retry for up to ~6 s; if it is still locked, fail with the name.
        static void WithRetry(Action op, string what)
        {
            // Only I/O and access errors are retried; any other exception fails at once.
            for (int i = 0; ; i++)
            {
                try { op(); return; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // That gives 25 attempts with 24 pauses of 250 ms, about 6 s in total. The
                    // final error carries the path that stayed locked.
                    if (i >= 24) throw new IOException("Still locked after retries: " + what, ex);
                    Thread.Sleep(250);
                }
            }
        }
    }
}
