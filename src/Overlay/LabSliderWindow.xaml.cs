/*
 * Shows a floating panel of three sliders for editing one color in LAB, RGB or HSB, with the mode
 * kept in AppConfig. _c1.._c3 hold the color in the current mode's units. ShowAt converts the
 * incoming RGB into those units and loads the sliders. Each slider drag writes its field and calls
 * UpdateAll to repaint the preview and all gradients. SwitchMode and GetCurrentRgb convert back
 * through RGB. ConfigureRanges must run before values are pushed, because BuildGradient reads
 * _min/_max and the sliders need the new range.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PhotoshopSlider.Config;

namespace PhotoshopSlider.Overlay;

/// <summary>色変更モードのアクティブスライダー(LAB/RGB/HSB切替可)</summary>
public partial class LabSliderWindow : Window, IColorOverlay
{
    private const double PreviewBlock = 58.0;   // ここから下(36px間隔×3本のスライダー)
    private const double SliderPitch = 36.0;
    private const double SliderHeight = 30.0;
    /// <summary>
    /// Shared by every instance. Freezing makes them immutable, so one brush can serve all the mode
    /// buttons.
    /// </summary>
    private static readonly Brush ModeOnBrush = Frozen(90, 90, 90);
    private static readonly Brush ModeOffBrush = Frozen(46, 46, 46);

    private readonly AppConfig _config;

    private string _mode;   // 現在の表示モード: "LAB" / "RGB" / "HSB"
    /// <summary>
    /// Channel values in current-mode units: RGB 0..255 each, HSB hue 0..360 with saturation and
    /// brightness 0..100 percent, LAB L 0..100 with a and b from -128 to 127.
    /// </summary>
    private double _c1, _c2, _c3;
    /// <summary>
    /// Index of the last dragged slider. It starts at 0 and survives later ShowAt calls, so the
    /// window reopens with that slider's handle under the cursor.
    /// </summary>
    private int _lastChannel;
    /// <summary>
    /// Filled by SetChannel for the current mode and read by BuildGradient to sweep each channel
    /// across its range.
    /// </summary>
    private readonly double[] _min = new double[3];
    private readonly double[] _max = new double[3];

    public LabSliderWindow(AppConfig config)
    {
        InitializeComponent();
        _config = config;
        // Any other stored value, including null, falls back to LAB.
        _mode = config.SliderMode switch { "RGB" => "RGB", "HSB" => "HSB", _ => "LAB" };

        // Values arrive in the current mode's units. Recording the channel here is what ShowAt
        // later uses to pick the slider to place under the cursor.
        Slider1.ValueChanged += v => { _c1 = v; _lastChannel = 0; UpdateAll(); };
        Slider2.ValueChanged += v => { _c2 = v; _lastChannel = 1; UpdateAll(); };
        Slider3.ValueChanged += v => { _c3 = v; _lastChannel = 2; UpdateAll(); };
    }

    public void ShowAt(int r, int g, int b, int screenX, int screenY)
    {
        // The original swatch is set only here and keeps the color passed in, while UpdateAll
        // repaints CurrentPreview on each edit.
        OriginalPreview.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        ConfigureRanges();
        (_c1, _c2, _c3) = FromRgb(r, g, b);
        PushSlidersSilent();
        UpdateModeButtons();
        UpdateAll();

        // 最後に操作したチャンネルのスライダーハンドルが常にカーソル位置に来るよう配置する
        var lastSlider = _lastChannel switch { 1 => Slider2, 2 => Slider3, _ => Slider1 };
        double handleLeft = lastSlider.HandleCenterAt(Width);
        // Vertical center of that channel's slider, e.g. channel 2 gives 58 + 2*36 + 15 = 145.
        double channelCenterY = PreviewBlock + _lastChannel * SliderPitch + SliderHeight / 2.0;
        // Dividing the physical cursor position by the monitor scale gives WPF units. For example,
        // x 1200 at scale 1.5 is 800, and with a handle center of 120 Left becomes 680.
        double scale = ScreenDpi.ScaleAtPoint(screenX, screenY);
        Left = screenX / scale - handleLeft;
        Top = screenY / scale - channelCenterY;
        // Repeated calls only reposition and reload an already visible window.
        if (!IsVisible) Show();
    }

    /// <summary>外部から現在のピッカー値(RGB)を取得</summary>
    public (int r, int g, int b) GetCurrentRgb() => ToRgb(_c1, _c2, _c3);

    private void RgbMode_Click(object sender, RoutedEventArgs e) => SwitchMode("RGB");
    private void HsbMode_Click(object sender, RoutedEventArgs e) => SwitchMode("HSB");
    private void LabMode_Click(object sender, RoutedEventArgs e) => SwitchMode("LAB");

    /// <summary>
    /// The current values must be turned into RGB before _mode changes, because ToRgb and FromRgb
    /// both dispatch on _mode. LAB and HSB values pass through whole-number RGB here, so channels
    /// can shift slightly after a switch.
    /// </summary>
    private void SwitchMode(string mode)
    {
        // Re-clicking the active mode skips the config save and leaves the values untouched.
        if (_mode == mode) return;
        var (r, g, b) = ToRgb(_c1, _c2, _c3);
        _mode = mode;
        _config.SliderMode = mode;
        _config.Save();
        ConfigureRanges();
        (_c1, _c2, _c3) = FromRgb(r, g, b);
        PushSlidersSilent();
        UpdateModeButtons();
        UpdateAll();
    }

    private void UpdateModeButtons()
    {
        RgbModeButton.Background = _mode == "RGB" ? ModeOnBrush : ModeOffBrush;
        HsbModeButton.Background = _mode == "HSB" ? ModeOnBrush : ModeOffBrush;
        LabModeButton.Background = _mode == "LAB" ? ModeOnBrush : ModeOffBrush;
    }

    private void ConfigureRanges()
    {
        switch (_mode)
        {
            case "RGB":
                SetChannel(Slider1, 0, "R", 0, 255);
                SetChannel(Slider2, 1, "G", 0, 255);
                SetChannel(Slider3, 2, "B", 0, 255);
                break;
            case "HSB":
                SetChannel(Slider1, 0, "H", 0, 360);
                SetChannel(Slider2, 1, "S", 0, 100);
                SetChannel(Slider3, 2, "B", 0, 100);
                break;
            default: // LAB
                SetChannel(Slider1, 0, "L", 0, 100);
                SetChannel(Slider2, 1, "A", -128, 127);
                SetChannel(Slider3, 2, "B", -128, 127);
                break;
        }
    }

    private void SetChannel(LabChannelSlider slider, int i, string name, double min, double max)
    {
        slider.ChannelName = name;
        slider.Minimum = min;
        slider.Maximum = max;
        _min[i] = min;
        _max[i] = max;
    }

    /// <summary>現在のモードのチャンネル値をRGBへ変換</summary>
    private (int R, int G, int B) ToRgb(double c1, double c2, double c3) => _mode switch
    {
        "RGB" => (ClampByte(c1), ClampByte(c2), ClampByte(c3)),
        "HSB" => HsvConverter.HsvToRgb(c1, c2 / 100.0, c3 / 100.0),
        _ => LabConverter.LabToRgb(c1, c2, c3),
    };

    /// <summary>現在のモードのチャンネル値へ変換(RGBから)</summary>
    private (double C1, double C2, double C3) FromRgb(int r, int g, int b) => _mode switch
    {
        "RGB" => (r, g, b),
        "HSB" => ToHsbPercent(HsvConverter.RgbToHsv(r, g, b)),
        _ => LabConverter.RgbToLab(r, g, b),
    };

    /// <summary>
    /// Scales saturation and value from 0..1 up to the 0..100 percent the sliders use. ToRgb
    /// divides them back by 100.
    /// </summary>
    private static (double H, double S, double B) ToHsbPercent((double H, double S, double V) hsv)
        => (hsv.H, hsv.S * 100.0, hsv.V * 100.0);

    private void PushSlidersSilent()
    {
        Slider1.SetValueSilent(_c1);
        Slider2.SetValueSilent(_c2);
        Slider3.SetValueSilent(_c3);
    }

    /// <summary>
    /// All three gradients are rebuilt, not just the one dragged, because each gradient's colors
    /// depend on the other two channels.
    /// </summary>
    private void UpdateAll()
    {
        var (r, g, b) = ToRgb(_c1, _c2, _c3);
        CurrentPreview.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        Slider1.SetGradient(BuildGradient(0));
        Slider2.SetGradient(BuildGradient(1));
        Slider3.SetGradient(BuildGradient(2));
    }

    /// <summary>
    /// Builds a horizontal gradient of 33 stops, with i running 0..32 inclusive. Each stop sweeps
    /// one channel from min to max and holds the other two at their current values. For LAB channel
    /// 1, stop 16 has t 0.5 and v = -128 + 0.5*255 = -0.5.
    /// </summary>
    private LinearGradientBrush BuildGradient(int idx)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        const int stops = 32;
        for (int i = 0; i <= stops; i++)
        {
            double t = i / (double)stops;
            double c1 = _c1, c2 = _c2, c3 = _c3;
            double v = _min[idx] + t * (_max[idx] - _min[idx]);
            switch (idx)
            {
                case 0: c1 = v; break;
                case 1: c2 = v; break;
                default: c3 = v; break;
            }
            var (r, g, b) = ToRgb(c1, c2, c3);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb((byte)r, (byte)g, (byte)b), t));
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Clamps, then rounds half to even: 255.6 gives 255, 127.5 gives 128, and -3 gives 0.
    /// </summary>
    private static int ClampByte(double v) => (int)Math.Round(Math.Clamp(v, 0, 255));

    internal static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
