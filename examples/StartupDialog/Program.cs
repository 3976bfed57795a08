// Example: a host program that opens the startup update dialog before its own window.
// Usage: StartupDialog <apiBaseUrl> [product]
using System;
using System.Windows.Forms;
using RemoteControl.Updater.Ui;

namespace StartupDialog;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            MessageBox.Show("usage: StartupDialog <apiBaseUrl> [product]");
            return;
        }
        ApplicationConfiguration.Initialize();
        StartupUpdater.Run(args[0], args.Length > 1 ? args[1] : "RemoteControl");
    }
}
