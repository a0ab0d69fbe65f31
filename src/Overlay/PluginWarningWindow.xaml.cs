/*
 * Shows a notice panel centered on the cursor that hides itself five seconds after the latest
 * ShowAt, or on any click. A help click first opens the help page in the default browser. Once its
 * window handle exists, the window is marked as a tool window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PhotoshopSlider.Overlay;

/// <summary>プラグイン等が古く正しく動かない時に出す注意パネル(5秒で自動的に隠れる)</summary>
public partial class PluginWarningWindow : Window
{
    private const string HelpUrl = "https://help-site.example/docs/troubleshooting/";
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private readonly DispatcherTimer _hideTimer;

    public PluginWarningWindow()
    {
        InitializeComponent();
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _hideTimer.Tick += (_, _) => HidePanel();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // Runs here because the window handle exists only from this point. The tool-window style
        // keeps the panel off the taskbar.
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
    }

    /// <summary>カーソル座標(スクリーン物理座標)を中心に注意パネルを表示(5秒後に隠れる)</summary>
    public void ShowAt(int screenX, int screenY)
    {
        double scale = ScreenDpi.ScaleAtPoint(screenX, screenY);
        Left = screenX / scale - Width / 2.0;
        Top = screenY / scale - Height / 2.0;
        if (!IsVisible) Show();
        // Restarting the countdown means each call gives a fresh five seconds from the latest
        // call.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void HidePanel()
    {
        // DispatcherTimer repeats until stopped, so stopping it keeps it from ticking while the
        // panel is hidden.
        _hideTimer.Stop();
        Hide();
    }

    private void Panel_MouseDown(object sender, MouseButtonEventArgs e) => HidePanel();

    private void Close_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the click from also reaching the panel's own click-to-close handler.
        e.Handled = true;
        HidePanel();
    }

    private void Help_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // パネル全体の「クリックで閉じる」に伝播させない
        // UseShellExecute lets the shell open the address with the default handler.
        try { Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true }); }
        catch { /* ブラウザ起動失敗は無視 */ }
        HidePanel();
    }
}
