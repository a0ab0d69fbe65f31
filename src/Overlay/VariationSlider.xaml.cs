/*
 * A horizontal slider drawn as a Track with a FillBar inside it. Pressing on the track captures
 * the mouse and maps x to a value between Minimum and Maximum, raising ValueChanged on each change
 * and Committed on release. SetValueSilent goes through the same clamping setter without raising
 * events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PhotoshopSlider.Overlay;

/// <summary>行スライダーのコードビハインド</summary>
public partial class VariationSlider : UserControl
{
    private double _value;
    private bool _dragging;

    /// <summary>
    /// Plain properties: changing them does not re-clamp or redraw until the next Value set or
    /// track resize.
    /// </summary>
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;

    /// <summary>ラベル(軸の名前)</summary>
    public string Label
    {
        get => NameLabel.Text;
        set => NameLabel.Text = value;
    }

    public double Value
    {
        get => _value;
        private set
        {
            // Math.Clamp throws if Minimum is greater than Maximum.
            _value = Math.Clamp(value, Minimum, Maximum);
            UpdateFill();
            UpdateValueText();
        }
    }

    public event Action<double>? ValueChanged;

    /// <summary>ドラッグ完了時に発火</summary>
    public event Action? Committed;

    public VariationSlider()
    {
        InitializeComponent();

        // Both the fill and the rounded clip with radius 5 depend on the track's actual size, so
        // both are redone on resize.
        Track.SizeChanged += (_, _) =>
        {
            UpdateFill();
            UpdateClip();
        };

        // A capture lost elsewhere ends the drag without raising Committed.
        Track.LostMouseCapture += (_, _) => { _dragging = false; };
    }

    /// <summary>外部から値だけ反映(イベント発火なし)</summary>
    public void SetValueSilent(double value) => Value = value;

    private void Track_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // Capture keeps moves and the release arriving even when the cursor leaves the track.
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
        Committed?.Invoke();
    }

    private void SetValueFromMouse(double mouseX)
    {
        double actualWidth = Track.ActualWidth;
        // Before layout the width is 0, and input is ignored to avoid dividing by zero.
        if (actualWidth <= 0) return;

        // With Minimum 0, Maximum 100 and width 200, x 50 gives 0.25 and so 25, while x -10 gives
        // 0.
        double fraction = Math.Clamp(mouseX / actualWidth, 0, 1);
        double newValue = Minimum + fraction * (Maximum - Minimum);

        // 値が実変化していない場合は発火しない
        if (Math.Abs(newValue - _value) < double.Epsilon) return;

        Value = newValue;
        ValueChanged?.Invoke(_value);
    }

    private void UpdateClip()
    {
        Track.Clip = new RectangleGeometry(new Rect(0, 0, Track.ActualWidth, Track.ActualHeight), 5, 5);
    }

    private void UpdateFill()
    {
        double actualWidth = Track.ActualWidth;
        // An empty range or zero width shows no fill and avoids dividing by zero.
        if (actualWidth <= 0 || Maximum <= Minimum)
        {
            FillBar.Width = 0;
            return;
        }

        double fraction = Math.Clamp((_value - Minimum) / (Maximum - Minimum), 0, 1);
        FillBar.Width = fraction * actualWidth;
    }

    private void UpdateValueText()
    {
        // Rounds half to even, so 2.5 shows "2".
        ValueLabel.Text = ((int)Math.Round(_value)).ToString();
    }
}
