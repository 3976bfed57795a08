/*
 * Runs the Updater.exe helper from the test output folder as a child process, checking its exit
 * code, standard error and effects on disk, and calls UpdateCopier.CopyDirectory directly. The
 * end-to-end test gives the helper a short-lived sleep process as the main process, a staging
 * folder and a shell script as the app. It then checks that the staged files landed beside the
 * script, the staging folder was removed and the script ran.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace RemoteControl.Updater.Tests;

public class UpdaterProgramTests
{
    // Started the way AutoUpdaterService.ApplyAndRestart starts the helper.
    private static (int Code, string Error) RunUpdater(string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(AppContext.BaseDirectory, "Updater.exe"),
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        })!;
        // Standard error is read to the end before waiting, so a full pipe can't stall the child
        // while the test waits for it to exit.
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, error);
    }

    [Fact]
    public void UpdaterWithTooFewArgumentsPrintsUsage()
    {
        var (code, error) = RunUpdater("1 staging");
        Assert.Equal(1, code);
        Assert.Contains("Usage: Updater.exe <mainPid> <stagingDir> <appExePath>", error);
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public void UpdaterCopiesStagedFilesRemovesStagingAndStartsApp()
    {
        var appDir = TestFiles.NewDir();
        var staging = TestFiles.NewDir();
        Directory.CreateDirectory(Path.Combine(staging, "lib"));
        File.WriteAllText(Path.Combine(staging, "lib", "plugin.dll"), "v2");
        var app = Path.Combine(appDir, "app.sh");
        File.WriteAllText(app, "#!/bin/sh\necho started > started.txt\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A one-second sleep plays the main app; its id is passed to the updater, and the test
        // expects it to have exited once the updater returns.
        using var parent = Process.Start("sleep", "1");

        var (code, error) = RunUpdater($"{parent.Id} \"{staging}\" \"{app}\"");

        // Passing error as the message shows the updater's stderr when it fails.
        Assert.True(code == 0, error);
        Assert.True(parent.HasExited);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(appDir, "lib", "plugin.dll")));
        Assert.False(Directory.Exists(staging));
        var mark = Path.Combine(appDir, "started.txt");
        // The script is not awaited, so poll up to 50 times 100 ms, about five seconds, for its
        // mark; finding it in appDir also shows the script ran with its own folder as working
        // directory.
        for (var i = 0; i < 50 && !File.Exists(mark); i++) Thread.Sleep(100);
        Assert.True(File.Exists(mark), "the app was not started");
    }

    [Fact]
    public void CopyDirectoryCopiesNestedFilesAndOverwritesExisting()
    {
        var source = TestFiles.NewDir();
        var target = TestFiles.NewDir();
        Directory.CreateDirectory(Path.Combine(source, "a", "b"));
        File.WriteAllText(Path.Combine(source, "a", "b", "deep.txt"), "deep");
        File.WriteAllText(Path.Combine(source, "app.dll"), "new");
        File.WriteAllText(Path.Combine(target, "app.dll"), "old");

        // Missing subfolders in target are created and existing files there are overwritten.
        UpdateCopier.CopyDirectory(source, target);

        Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "a", "b", "deep.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "app.dll")));
    }
}
