using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PhotoshopSlider.Overlay;

/// <summary>
/// One colour channel of LabSliderWindow: a gradient track with a handle at the value. Dragging
/// sets the value and raises ValueChanged.
/// </summary>
public partial class LabChannelSlider : UserControl
{
    private const double HandleWidth = 6.0;
    private double _value;
    private bool _dragging;

    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;

    /// <summary>The channel's name, shown on the track.</summary>
    public string ChannelName
    {
        get => NameLabel.Text;
        set => NameLabel.Text = value;
    }

    /// <summary>Raised only when the user drags, not by SetValueSilent.</summary>
    public event Action<double>? ValueChanged;

    public LabChannelSlider()
    {
        InitializeComponent();
        Track.SizeChanged += (_, _) => UpdateHandle();
        Track.LostMouseCapture += (_, _) => { _dragging = false; };
    }

    /// <summary>Sets the value, clamped to the range, without raising ValueChanged.</summary>
    public void SetValueSilent(double value)
    {
        _value = Math.Clamp(value, Minimum, Maximum);
        UpdateHandle();
        ValueLabel.Text = ((int)Math.Round(_value)).ToString();
    }

    public void SetGradient(Brush brush) => Track.Background = brush;

    /// <summary>
    /// The x of the handle's centre for the current value, from the left edge of the window whose
    /// canvas holds this slider. It uses the declared Width, so it holds before the first layout.
    /// </summary>
    public double HandleCenterAt(double windowWidth)
    {
        double left = Canvas.GetLeft(this);
        if (double.IsNaN(left)) left = 0;
        return Math.Clamp(left + Fraction * Width, 0, windowWidth);
    }

    private double Fraction => Maximum > Minimum ? Math.Clamp((_value - Minimum) / (Maximum - Minimum), 0, 1) : 0;

    private void Track_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        Track.CaptureMouse();
        SetValueFromMouse(e.GetPosition(Track).X);
    }

    private void Track_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        SetValueFromMouse(e.GetPosition(Track).X);
    }

    private void Track_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Track.ReleaseMouseCapture();
    }

    private void SetValueFromMouse(double mouseX)
    {
        double actualWidth = Track.ActualWidth;
        if (actualWidth <= 0) return;

        double newValue = Minimum + Math.Clamp(mouseX / actualWidth, 0, 1) * (Maximum - Minimum);
        if (Math.Abs(newValue - _value) < double.Epsilon) return;

        SetValueSilent(newValue);
        ValueChanged?.Invoke(_value);
    }

    private void UpdateHandle()
    {
        double width = Track.ActualWidth > 0 ? Track.ActualWidth : Width;
        Handle.Margin = new Thickness(Fraction * width - HandleWidth / 2.0, 0, 0, 0);
    }
}
