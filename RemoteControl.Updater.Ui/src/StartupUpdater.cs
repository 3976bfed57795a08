/*
 * Runs a startup update check inside a modal form that stays invisible unless an update is found.
 * Run shows the dialog and swallows any exception. When the dialog is shown, it checks for an
 * update with an eight-second limit and closes if there is none. Otherwise it becomes visible and
 * shows download progress until the apply step returns. Any failure in the check or the apply just
 * closes the dialog.
 */
using RemoteControl.Updater;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteControl.Updater.Ui;

public static class StartupUpdater
{
    public static void Run(string apiBase, string product)
    {
        try
        {
            using var dlg = new UpdateDialog(apiBase, product);
            // ShowDialog blocks the caller until RunAsync calls Close, so startup resumes only
            // after the check, or the whole update, ends.
            dlg.ShowDialog();
        }
        catch
        {
            // Update darf den Start niemals blockieren
        }
    }
}

internal sealed class UpdateDialog : Form
{
    private readonly string _apiBase;
    private readonly string _product;
    private readonly Label _label;
    private readonly ProgressBar _bar;

    public UpdateDialog(string apiBase, string product)
    {
        _apiBase = apiBase;
        _product = product;

        Text = "Updating…";
        ClientSize = new System.Drawing.Size(360, 96);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = ControlBox = false;
        ShowInTaskbar = false;
        Opacity = 0; // bis bekannt ist, dass es etwas zu tun gibt, wird der Dialog nicht sichtbar

        _label = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(16, 16),
        };

        _bar = new ProgressBar
        {
            Location = new System.Drawing.Point(16, 44),
            Size = new System.Drawing.Size(328, 24),
            Style = ProgressBarStyle.Marquee,
        };

        Controls.Add(_label);
        Controls.Add(_bar);

        // Starting the work in Shown rather than in the constructor means the window exists before
        // RunAsync updates controls or calls Close.
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            var svc = new AutoUpdaterService(_apiBase, _product);
            // Only the check receives this token, so the download and apply steps have no timeout
            // here.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));

            var info = await svc.CheckForUpdateAsync(VersionHelper.GetCurrentVersion(), "win", cts.Token);
            if (info is null)
            {
                Close();
                return;
            }

            _label.Text = $"Installing update {info.Version}…";
            Opacity = 1;

            // Progress created here on the UI thread runs its callback on that thread, so the bar
            // can be set directly. A negative value switches back to marquee, and 150 would be
            // clamped to 100.
            var progress = new Progress<int>(p =>
            {
                if (p >= 0)
                {
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = Math.Clamp(p, 0, 100);
                }
                else
                {
                    _bar.Style = ProgressBarStyle.Marquee;
                }
            });

            await svc.DownloadVerifyApplyAsync(info, progress);
            Close();
        }
        catch
        {
            Close();
        }
    }
}
