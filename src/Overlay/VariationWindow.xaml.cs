/*
 * Edits the variation amounts in place: Amounts returns the config's own array for the current
 * mode, so each slider change reaches the config at once, and a slider commit saves it. ShowAt
 * reloads the labels and values each time the window opens. The mode buttons only set
 * VariationMode and reload, which leaves saving to a commit or to the caller.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PhotoshopSlider.Config;
using PhotoshopSlider.Variation;

namespace PhotoshopSlider.Overlay;

/// <summary>
/// The variation amounts: one slider per channel of VariationMode, read from and written to that
/// mode's array in the config; the LAB/HSB/RGB buttons switch the mode.
/// </summary>
public partial class VariationWindow : Window
{
    private static readonly Brush ModeOnBrush = LabSliderWindow.Frozen(90, 90, 90);
    private static readonly Brush ModeOffBrush = LabSliderWindow.Frozen(46, 46, 46);

    private readonly AppConfig _config;
    private readonly VariationSlider[] _sliders;

    public VariationWindow(AppConfig config)
    {
        InitializeComponent();
        _config = config;
        _sliders = new[] { Slider1, Slider2, Slider3 };
        for (int i = 0; i < _sliders.Length; i++)
        {
            // This is a copy made on each pass, so each handler writes its own channel rather than
            // the loop's final i.
            int channel = i;
            // Amounts is looked up on every change, so after a mode switch the slider writes into
            // the new mode's array.
            _sliders[i].ValueChanged += v => StrokeVariation.Amounts(_config)[channel] = v;
            _sliders[i].Committed += _config.Save;
        }
    }

    /// <summary>Centres the window on the cursor (physical screen coordinates).</summary>
    public void ShowAt(int screenX, int screenY)
    {
        LoadMode();
        double scale = ScreenDpi.ScaleAtPoint(screenX, screenY);
        // The cursor is in physical pixels; dividing by the DPI scale gives WPF units, and half
        // the size centres the window on it.
        Left = screenX / scale - Width / 2.0;
        Top = screenY / scale - Height / 2.0;
        if (!IsVisible) Show();
    }

    private void LabMode_Click(object sender, RoutedEventArgs e) => SwitchMode("LAB");
    private void HsbMode_Click(object sender, RoutedEventArgs e) => SwitchMode("HSB");
    private void RgbMode_Click(object sender, RoutedEventArgs e) => SwitchMode("RGB");

    private void SwitchMode(string mode)
    {
        _config.VariationMode = mode;
        LoadMode();
    }

    private void LoadMode()
    {
        // Any mode other than HSB or RGB falls back to LAB, as it does in Amounts, which is why
        // the LAB button is lit in that case.
        string[] names = _config.VariationMode switch
        {
            "HSB" => new[] { "H", "S", "B" },
            "RGB" => new[] { "R", "G", "B" },
            _ => new[] { "L", "A", "B" },
        };
        var amounts = StrokeVariation.Amounts(_config);
        for (int i = 0; i < _sliders.Length; i++)
        {
            _sliders[i].Label = names[i];
            _sliders[i].SetValueSilent(amounts[i]);
        }
        HsbModeButton.Background = _config.VariationMode == "HSB" ? ModeOnBrush : ModeOffBrush;
        RgbModeButton.Background = _config.VariationMode == "RGB" ? ModeOnBrush : ModeOffBrush;
        LabModeButton.Background = _config.VariationMode is "HSB" or "RGB" ? ModeOffBrush : ModeOnBrush;
    }
}
