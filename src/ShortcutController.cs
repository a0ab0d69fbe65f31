using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PhotoshopSlider.Config;
using PhotoshopSlider.Overlay;
using PhotoshopSlider.Variation;
using PhotoshopSlider.WebSocket;
using POINT = PhotoshopSlider.Overlay.ScreenDpi.POINT;

namespace PhotoshopSlider;

/// <summary>
/// The six AppConfig shortcuts as global hotkeys on the UI thread's message queue. While a
/// shortcut's key is held, its overlay shows at the cursor; releasing the key ends the session.
/// Without a plugin, or when a request fails, nothing shows.
/// </summary>
internal sealed class ShortcutController : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    private readonly AppConfig _config;
    private readonly PhotoshopBridge _bridge;
    // The virtual key of each registered shortcut, by hotkey id; 0 where none is registered.
    private readonly int[] _keys = new int[6];
    private readonly SliderWindow _slider = new();
    private readonly LabSliderWindow _lab;
    private readonly ColorWheelWindow _wheel = new();
    private readonly VariationWindow _variation;
    private readonly PluginWarningWindow _warning = new();
    private readonly StrokeVariation _strokes;
    private bool _holding;

    public ShortcutController(AppConfig config, PhotoshopBridge bridge)
    {
        _config = config;
        _bridge = bridge;
        _lab = new LabSliderWindow(config);
        _variation = new VariationWindow(config);
        // Strokes arrive on the bridge's thread; the warning shows on the UI thread.
        _strokes = new StrokeVariation(bridge, config, () => _warning.Dispatcher.BeginInvoke(() =>
        {
            GetCursorPos(out var cursor);
            _warning.ShowAt(cursor.X, cursor.Y);
        }));
        ComponentDispatcher.ThreadPreprocessMessage += OnThreadMessage;
    }

    /// <summary>(Re)registers the shortcuts as they stand in the config; a cleared one registers nothing.</summary>
    public void Register()
    {
        Unregister();
        string[] shortcuts =
        {
            _config.OpacityShortcut, _config.FlowShortcut, _config.LabShortcut,
            _config.WheelShortcut, _config.VariationShortcut, _config.VariationToggleShortcut,
        };
        for (int id = 0; id < shortcuts.Length; id++)
        {
            if (string.IsNullOrWhiteSpace(shortcuts[id])) continue;
            // ModifierKeys' values equal the MOD_ flags.
            var (mods, key) = _config.ParseShortcut(shortcuts[id]);
            int vk = KeyInterop.VirtualKeyFromKey(key);
            if (key != Key.None && RegisterHotKey(IntPtr.Zero, id, (uint)mods | MOD_NOREPEAT, (uint)vk))
                _keys[id] = vk;
        }
    }

    public void Unregister()
    {
        for (int id = 0; id < _keys.Length; id++)
        {
            if (_keys[id] != 0) UnregisterHotKey(IntPtr.Zero, id);
            _keys[id] = 0;
        }
    }

    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message != WM_HOTKEY || msg.hwnd != IntPtr.Zero) return;
        int id = (int)msg.wParam;
        if (id < 0 || id >= _keys.Length || _keys[id] == 0) return;
        handled = true;
        RunSession(id);
    }

    private async void RunSession(int id)
    {
        if (id == 5)
        {
            await _strokes.ToggleAsync();
            return;
        }
        if (_holding) return;
        _holding = true;
        try
        {
            int vk = _keys[id];
            GetCursorPos(out var cursor);
            switch (id)
            {
                case 0: await AdjustValueAsync(vk, "opacity", "Opacity", cursor); break;
                case 1: await AdjustValueAsync(vk, "flow", "Flow", cursor); break;
                case 2: await PickColorAsync(vk, _lab, cursor); break;
                case 3: await PickColorAsync(vk, _wheel, cursor); break;
                case 4: await AdjustVariationAsync(vk, cursor); break;
            }
        }
        catch
        {
            // No plugin connected, or a request failed.
        }
        finally
        {
            _holding = false;
        }
    }

    private async Task AdjustValueAsync(int vk, string property, string label, POINT start)
    {
        double value = await _bridge.GetValueAsync(property);
        _slider.ShowAt(label, value, start.X, start.Y);
        long sent = (long)Math.Round(value);
        await HeldAsync(vk, cursor =>
        {
            // Cursor positions are physical pixels; the track is in WPF units.
            double current = Math.Clamp(value + (cursor.X - start.X) / _slider.DpiScale * 100.0 / SliderWindow.TrackWidth, 0, 100);
            _slider.UpdateValue(label, current);
            if ((long)Math.Round(current) == sent) return;
            sent = (long)Math.Round(current);
            Forget(_bridge.SetValueAsync(property, current));
        });
        _slider.Hide();
    }

    private async Task PickColorAsync(int vk, IColorOverlay overlay, POINT at)
    {
        var (r, g, b) = await _bridge.GetForegroundColorAsync();
        overlay.ShowAt(r, g, b, at.X, at.Y);
        await HeldAsync(vk, null);
        var picked = overlay.GetCurrentRgb();
        overlay.Hide();
        await _bridge.SetForegroundColorAsync(picked.r, picked.g, picked.b);
    }

    private async Task AdjustVariationAsync(int vk, POINT at)
    {
        _variation.ShowAt(at.X, at.Y);
        await HeldAsync(vk, null);
        _variation.Hide();
        _config.Save();
    }

    /// <summary>Completes when the key is released; until then onMove gets the cursor on each poll.</summary>
    private static Task HeldAsync(int vk, Action<POINT>? onMove)
    {
        var released = new TaskCompletionSource();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (_, _) =>
        {
            if ((GetAsyncKeyState(vk) & 0x8000) == 0)
            {
                timer.Stop();
                released.TrySetResult();
            }
            else if (onMove != null && GetCursorPos(out var cursor))
            {
                onMove(cursor);
            }
        };
        timer.Start();
        return released.Task;
    }

    private static async void Forget(Task request)
    {
        try { await request; }
        catch { /* The next move sends again. */ }
    }

    public void Dispose()
    {
        Unregister();
        ComponentDispatcher.ThreadPreprocessMessage -= OnThreadMessage;
    }
}
