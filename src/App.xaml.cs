/*
 * Starts the tray program once the license gate allows it: the config is loaded, then
 * ActivationGate decides, showing ActivationWindow modally when it has to ask. A Block shuts down
 * before anything else is created. Otherwise the bridge, the global shortcuts and the tray icon
 * are created in that order, and an update check runs when one is due. OnExit disposes whichever
 * of these exist.
 */
using System.Windows;
using App.Licensing;
using PhotoshopSlider.Config;
using PhotoshopSlider.Settings;
using PhotoshopSlider.Updates;
using PhotoshopSlider.WebSocket;

namespace PhotoshopSlider;

/// <summary>
/// The tray program. Nothing starts before the license gate allows it; it ends through Exit, or
/// when SettingsWindow deactivates this computer.
/// </summary>
public partial class App : Application
{
    private AppConfig _config = null!;
    private PhotoshopBridge? _bridge;
    private System.Windows.Forms.NotifyIcon? _tray;
    private ShortcutController? _shortcuts;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.MigrateLegacyDir();
        _config = AppConfig.Load();

        // ShowDialog returns a nullable bool, so closing the window without a result counts as not
        // activated.
        if (await ActivationGate.CheckAsync(reason => new ActivationWindow(reason).ShowDialog() == true) == AccessDecision.Block)
        {
            Shutdown();
            return;
        }

        _bridge = new PhotoshopBridge(_config.Port);
        // The handler passes the change to the Dispatcher instead of touching the icon from the
        // event.
        _bridge.ConnectionChanged += connected => Dispatcher.BeginInvoke(() => SetTrayText(connected));
        _bridge.Start();

        _shortcuts = new ShortcutController(_config, _bridge);
        _shortcuts.Register();

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true,
        };
        _tray.ContextMenuStrip.Items.Add("Settings…", null, (_, _) => OpenSettings());
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Shutdown());
        // Sets the text for the connection state at this point; the event covers later changes.
        SetTrayText(_bridge.IsConnected);

        if (UpdateChecker.IsCheckDue(_config, DateTimeOffset.UtcNow)) await CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await Task.Run(UpdateChecker.CheckAsync);
            // The time is recorded and saved only after the check returns, so a failed check
            // leaves the due time as it was.
            _config.LastUpdateCheckUtc = DateTimeOffset.UtcNow.ToString("o");
            _config.Save();
            if (info != null) new UpdatePromptWindow(info).Show();
        }
        catch
        {
            // No update server reachable: the next start tries again.
        }
    }

    private void SetTrayText(bool connected)
    {
        if (_tray != null) _tray.Text = connected ? "Blask: plugin connected" : "Blask: plugin not connected";
    }

    private void OpenSettings()
    {
        // Held hotkeys would swallow the combinations that the dialog records.
        _shortcuts?.Unregister();
        new SettingsWindow(_config).ShowDialog();
        // Register reads the shortcuts from the config again, so any changed in the dialog take
        // effect here.
        _shortcuts?.Register();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _shortcuts?.Dispose();
        _bridge?.Dispose();
        base.OnExit(e);
    }
}
