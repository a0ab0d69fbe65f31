/*
 * Converts colours between HSV and 0..255 RGB; both methods are pure, and HsvToRgb clamps and
 * rounds every channel through ToByte.
 */
namespace PhotoshopSlider.Overlay;

/// <summary>HSV (H 0..360, S and V 0..1) to and from 0..255 RGB.</summary>
public static class HsvConverter
{
    public static (int R, int G, int B) HsvToRgb(double h, double s, double v)
    {
        // Hue wraps, so -30 and 330 are the same.
        h = (h % 360 + 360) % 360 / 60.0;
        // Chroma c, middle channel x and offset m; e.g. h 90, s 1, v 1 gives sector 1.5, x 0.5, so
        // RGB (128, 255, 0).
        double c = v * s, x = c * (1 - Math.Abs(h % 2 - 1)), m = v - c;
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return (ToByte(r + m), ToByte(g + m), ToByte(b + m));
    }

    /// <summary>A grey has hue 0; black has saturation 0.</summary>
    public static (double H, double S, double V) RgbToHsv(int r, int g, int b)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf)), d = max - Math.Min(rf, Math.Min(gf, bf));
        // Hue comes from the largest channel; e.g. (255, 128, 0) gives 60 × 128/255 ≈ 30.1.
        double h = d == 0 ? 0
            : max == rf ? 60 * ((gf - bf) / d)
            : max == gf ? 60 * ((bf - rf) / d + 2)
            : 60 * ((rf - gf) / d + 4);
        return (h < 0 ? h + 360 : h, max == 0 ? 0 : d / max, max);
    }

    private static int ToByte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
