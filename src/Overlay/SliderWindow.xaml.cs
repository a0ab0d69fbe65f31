/*
 * A small overlay showing a label, a whole-number percent and a fill bar. ShowAt places the window
 * above the cursor with the fill's end at the cursor's x, and UpdateValue refreshes the contents
 * without moving the window. The extended styles are added once the window handle exists.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace PhotoshopSlider.Overlay;

/// <summary>
/// Variation オーバーレイの透明ウィンドウ。フォーカスは奪わず、タスクバーにも出さない。
/// ShowAt でカーソル直上に配置する。
/// </summary>
public partial class SliderWindow : Window
{
    /// <summary>
    /// The fill width is computed against this constant, not the measured track width.
    /// </summary>
    public const double TrackWidth = 200.0;

    // Win32: ExStyle に WS_EX_NOACTIVATE(0x08000000)|WS_EX_TOOLWINDOW(0x80) を加えて非アクティブ化+タスクバー非表示
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public SliderWindow()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // Applied here because the handle exists only from this point.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

        // 論理値→物理ピクセル変換用のスケールを保持する。
        _dpiScale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    }

    private double _dpiScale = 1.0;

    public double DpiScale => _dpiScale;

    /// <summary>カーソル座標に対してウィンドウ下端がカーソル直上に来るよう配置</summary>
    public void ShowAt(string label, double value, int screenX, int screenY)
    {
        value = Math.Clamp(value, 0, 100);
        LabelText.Text = label;
        // Rounding is half to even, so 37.5 shows "38%" and 62.5 shows "62%".
        ValueText.Text = $"{(int)Math.Round(value)}%";
        FillBar.Width = value / 100.0 * TrackWidth;

        double scale = ScreenDpi.ScaleAtPoint(screenX, screenY);

        // ウィンドウ下端がカーソルの直上になるよう、左上をオフセットして配置
        // Setting Left back by the fill keeps the fill's end beside the cursor, where the drag then moves it.
        Left = screenX / scale - FillBar.Width;
        // Puts the window's bottom edge 8 units above the cursor.
        Top = screenY / scale - Height - 8;

        if (!IsVisible) Show();
    }

    /// <summary>
    /// Repeats the text and fill logic of ShowAt, so a format change must be made in both places.
    /// </summary>
    public void UpdateValue(string label, double value)
    {
        value = Math.Clamp(value, 0, 100);
        LabelText.Text = label;
        ValueText.Text = $"{(int)Math.Round(value)}%";
        FillBar.Width = value / 100.0 * TrackWidth;
    }
}
