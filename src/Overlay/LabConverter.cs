/*
 * Converts sRGB bytes to CIE Lab by linearising each channel, applying the sRGB-to-XYZ matrix,
 * dividing by the white point and taking the piecewise cube root. LabToRgb reverses each of these
 * steps and then gamma-encodes. Example: white 255,255,255 linearises to 1 and gives X = Xn and Y
 * = 1, so L = 100 and a = 0.
 */
namespace PhotoshopSlider.Overlay;

/// <summary>CIE L*a*b* to and from sRGB (0..255), D65 white.</summary>
public static class LabConverter
{
    private const double Xn = 0.95047, Yn = 1.0, Zn = 1.08883;
    /// <summary>
    /// The exact CIE constants, rather than the rounded 0.008856 and 903.3, keep the two branches
    /// of F continuous.
    /// </summary>
    private const double Epsilon = 216.0 / 24389.0, Kappa = 24389.0 / 27.0;

    public static (double L, double A, double B) RgbToLab(int r, int g, int b)
    {
        double rl = ToLinear(r / 255.0), gl = ToLinear(g / 255.0), bl = ToLinear(b / 255.0);
        double fx = F((0.4124564 * rl + 0.3575761 * gl + 0.1804375 * bl) / Xn);
        double fy = F((0.2126729 * rl + 0.7151522 * gl + 0.0721750 * bl) / Yn);
        double fz = F((0.0193339 * rl + 0.1191920 * gl + 0.9503041 * bl) / Zn);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>Colours outside sRGB clamp per channel.</summary>
    public static (int R, int G, int B) LabToRgb(double l, double a, double b)
    {
        double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
        double x = Xn * FInverse(fx), y = Yn * FInverse(fy), z = Zn * FInverse(fz);
        return (ToByte(3.2404542 * x - 1.5371385 * y - 0.4985314 * z),
                ToByte(-0.9692660 * x + 1.8760108 * y + 0.0415560 * z),
                ToByte(0.0556434 * x - 0.2040259 * y + 1.0572252 * z));
    }

    private static double ToLinear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    private static double F(double t) => t > Epsilon ? Math.Cbrt(t) : (Kappa * t + 16) / 116;

    private static double FInverse(double f) => f * f * f > Epsilon ? f * f * f : (116 * f - 16) / Kappa;

    private static int ToByte(double linear)
    {
        // Clamping before encoding makes out-of-gamut linear values come out as 0 or 255.
        linear = Math.Clamp(linear, 0, 1);
        double c = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
        return (int)Math.Round(c * 255);
    }
}
