/*
 * Lets the user pick hue and saturation on a disc drawn at the brightness of the colour it was
 * shown with. The three fields hold hue, saturation and value, and GetCurrentRgb turns them back
 * into RGB for the caller. ShowAt redraws the disc and places the window so that the colour's
 * point lies under the cursor; pressing and dragging then changes only hue and saturation. Disc
 * positions are measured from the Disc element, with the centre at (Radius, Radius), while the
 * marker sits on a canvas that is offset by DiscLeft and DiscTop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoshopSlider.Overlay;

/// <summary>
/// The colour wheel overlay: pressing and dragging on the disc picks hue and saturation; the
/// brightness stays that of the colour it was shown with.
/// </summary>
public partial class ColorWheelWindow : Window, IColorOverlay
{
    private const double DiscLeft = 4.0;
    private const double DiscTop = 36.0;
    private const double Radius = 100.0;
    /// <summary>
    /// This is twice Radius, so the bitmap holds exactly the disc.
    /// </summary>
    private const int DiscSize = 200;

    private double _h, _s, _v;
    private bool _dragging;

    public ColorWheelWindow()
    {
        InitializeComponent();
    }

    public void ShowAt(int r, int g, int b, int screenX, int screenY)
    {
        (_h, _s, _v) = HsvConverter.RgbToHsv(r, g, b);
        Disc.Source = DrawDisc(_v);
        UpdateMarker();

        // The shown colour's point on the disc lands under the cursor.
        var (dx, dy) = ColorWheelGeometry.PointOf(_h, _s, Radius);
        double scale = ScreenDpi.ScaleAtPoint(screenX, screenY);
        // Example: a cursor at x 300 physical pixels at scale 1.5 is 200 units; hue 0 at full
        // saturation gives dx 100, so Left = 200 − (4 + 100 + 100) = −4.
        Left = screenX / scale - (DiscLeft + Radius + dx);
        Top = screenY / scale - (DiscTop + Radius + dy);
        if (!IsVisible) Show();
    }

    public (int r, int g, int b) GetCurrentRgb() => HsvConverter.HsvToRgb(_h, _s, _v);

    private void Disc_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // Capture keeps moves arriving after the cursor leaves the disc; beyond the rim,
        // saturation stays at 1.
        Disc.CaptureMouse();
        Pick(e.GetPosition(Disc));
    }

    private void Disc_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging) Pick(e.GetPosition(Disc));
    }

    private void Disc_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        Disc.ReleaseMouseCapture();
    }

    private void Pick(Point p)
    {
        (_h, _s) = ColorWheelGeometry.HueSaturationAt(p.X - Radius, p.Y - Radius, Radius);
        UpdateMarker();
    }

    private void UpdateMarker()
    {
        var (dx, dy) = ColorWheelGeometry.PointOf(_h, _s, Radius);
        Canvas.SetLeft(Marker, DiscLeft + Radius + dx - Marker.Width / 2.0);
        Canvas.SetTop(Marker, DiscTop + Radius + dy - Marker.Height / 2.0);
        var (r, g, b) = GetCurrentRgb();
        CurrentPreview.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
    }

    /// <summary>The disc at brightness v; outside it the bitmap is transparent.</summary>
    private static BitmapSource DrawDisc(double v)
    {
        var pixels = new byte[DiscSize * DiscSize * 4];
        for (int y = 0; y < DiscSize; y++)
        {
            for (int x = 0; x < DiscSize; x++)
            {
                double dx = x + 0.5 - Radius, dy = y + 0.5 - Radius;
                // Pixels outside the disc stay zero, which Bgra32 shows as transparent; the +0.5
                // above samples each pixel at its centre.
                if (dx * dx + dy * dy > Radius * Radius) continue;
                var (h, s) = ColorWheelGeometry.HueSaturationAt(dx, dy, Radius);
                var (r, g, b) = HsvConverter.HsvToRgb(h, s, v);
                int i = (y * DiscSize + x) * 4;
                pixels[i] = (byte)b;
                pixels[i + 1] = (byte)g;
                pixels[i + 2] = (byte)r;
                pixels[i + 3] = 255;
            }
        }
        var bitmap = BitmapSource.Create(DiscSize, DiscSize, 96, 96, PixelFormats.Bgra32, null, pixels, DiscSize * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
