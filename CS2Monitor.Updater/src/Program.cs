/*
 * Parses a verb (`apply` or `rollback`) from the command line and hands the work to UpdateEngine,
 * which writes the status file and returns the same status string. The string is echoed to stdout
 * and then decides two things: whether the main exe is relaunched, and the exit code. The exit
 * code is 0 on success, 2 when the engine reports any other status, and 99 for bad arguments or an
 * escaped exception.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

// CS2 Monitor's update applier — a tiny, INDEPENDENT helper process.
//
// It reads ONE args line, applies, and fails safely with a status file the
// app can show.
//
//   apply    <stagedDir> <binDir> <mainExe> <rollbackDir> <statusFile>
//            [--wait <exeName>] [--restart]
//   rollback <binDir> <rollbackDir> <statusFile> [--restart <mainExe>]
namespace CS2Monitor.Updater
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 1) return Usage();
                // The verb is matched case-insensitively, so "APPLY" works too.
                switch (args[0].ToLowerInvariant())
                {
                    case "apply":    return Apply(args);
                    case "rollback": return Rollback(args);
                    default:         return Usage();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // An exception caught here also gives 99, even when raised by RestartApp after the
                // engine has already written its status.
                return 99;
            }
        }

        static int Apply(string[] a)
        {
            if (a.Length < 6) return Usage();
            var staged    = a[1];
            var binDir    = a[2];
            var mainExe   = a[3];
            var rollback  = a[4];
            var statusFile = a[5];
            string waitFor = null;
            bool restart = false;
            // Options are scanned from index 6 in any order. "--wait" consumes the next token via
            // ++i; a trailing "--wait" with no value and any unknown tokens are ignored.
            for (int i = 6; i < a.Length; i++)
            {
                if (a[i] == "--wait" && i + 1 < a.Length) waitFor = a[++i];
                else if (a[i] == "--restart") restart = true;
            }

            string status = UpdateEngine.Apply(staged, binDir, mainExe, rollback,
                                               statusFile, waitFor);
            Console.WriteLine(status);
            // The status must equal StatusApplied exactly, so outcomes like "TIMEOUT..." or
            // "INVALID_PAYLOAD..." leave the app stopped.
            if (restart && status == UpdateEngine.StatusApplied)
                RestartApp(System.IO.Path.Combine(binDir, mainExe));
            return status == UpdateEngine.StatusApplied ? 0 : 2;
        }

        static int Rollback(string[] a)
        {
            if (a.Length < 4) return Usage();
            var binDir     = a[1];
            var rollback   = a[2];
            var statusFile = a[3];
            string mainExe = null;
            for (int i = 4; i < a.Length; i++)
                if (a[i] == "--restart" && i + 1 < a.Length) mainExe = a[++i];

            string status = UpdateEngine.Rollback(binDir, rollback, statusFile);
            Console.WriteLine(status);
            if (mainExe != null && status == UpdateEngine.StatusRolledBack)
                RestartApp(System.IO.Path.Combine(binDir, mainExe));
            return status == UpdateEngine.StatusRolledBack ? 0 : 2;
        }

        static void RestartApp(string appPath)
        {
            // If this updater runs elevated, a child of it would inherit admin
            // rights — relaunch through the shell instead so the monitor comes
            // back with its own token.
            if (IsElevated())
            {
                // The path is quoted so folders containing spaces reach explorer.exe as one
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + appPath + "\""))?.Dispose();
            }
            else
            {
                var psi = new ProcessStartInfo(appPath) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
        }

        static bool IsElevated()
        {
            // The identity is disposed when the method returns, after the role check.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        static int Usage()
        {
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  apply    <stagedDir> <binDir> <mainExe> <rollbackDir> <statusFile> [--wait <exeName>] [--restart]");
            Console.Error.WriteLine("  rollback <binDir> <rollbackDir> <statusFile> [--restart]");
            return 99;
        }
    }
}
