/*
 * Waits for a given process to exit, copies a staging directory over the executable's folder,
 * removes the staging copy if it can and relaunches the executable; any exception is printed and
 * gives exit code 1.
 */
using System.Diagnostics;
using RemoteControl.Updater;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // The arguments are positional, and any beyond the third are ignored.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Updater.exe <mainPid> <stagingDir> <appExePath>");
                return 1;
            }

            var mainPid = int.Parse(args[0]);
            var staging = args[1];
            var appExe = args[2];
            // The executable's folder is the copy target, so staged files overwrite those beside
            // it.
            var installDir = Path.GetDirectoryName(appExe)!;

            // Wait for the parent to exit.
            try
            {
                using var p = Process.GetProcessById(mainPid);
                // This returns after 30 seconds even if the process is still running, so the copy
                // can then meet locked files.
                p.WaitForExit(TimeSpan.FromSeconds(30));
            }
            catch (ArgumentException)
            {
                // Already exited.
            }

            // Give the OS a beat to release file handles.
            Thread.Sleep(2000);

            UpdateCopier.CopyDirectory(staging, installDir);

            // Best effort cleanup.
            try { Directory.Delete(staging, recursive: true); } catch { /* ignore */ }

            var start = new ProcessStartInfo
            {
                FileName = appExe,
                WorkingDirectory = installDir,
                UseShellExecute = true,
            };
            Process.Start(start);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Updater] fatal: {ex}");
            return 1;
        }
    }
}
