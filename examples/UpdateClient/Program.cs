// Example: checks the update server for a newer version of this program and installs it.
// Usage: UpdateClient <apiBaseUrl> [product]
using RemoteControl.Updater;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: UpdateClient <apiBaseUrl> [product]");
    return 1;
}
var service = new AutoUpdaterService(args[0], args.Length > 1 ? args[1] : "RemoteControl");
var current = VersionHelper.GetCurrentVersion();
Console.WriteLine($"Current version: {current}");

var update = await service.CheckForUpdateAsync(current);
if (update is null)
{
    Console.WriteLine("Up to date.");
    return 0;
}
Console.WriteLine($"Update found: {update.Version}");
try
{
    // On success this does not return: the process exits and Updater.exe takes over.
    await service.DownloadVerifyApplyAsync(update, new ConsoleProgress());
    return 0;
}
catch (Exception e)
{
    Console.WriteLine($"Update refused: {e.Message}");
    return 2;
}

// Prints each new percentage as it is reported, on the downloading thread.
sealed class ConsoleProgress : IProgress<int>
{
    private int _last = int.MinValue;

    public void Report(int value)
    {
        if (value == _last) return;
        _last = value;
        Console.WriteLine(value >= 0 ? $"Downloading: {value}%" : "Downloading…");
    }
}
