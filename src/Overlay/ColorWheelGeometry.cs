namespace PhotoshopSlider.Overlay;

/// <summary>
/// The colour wheel's picking math: hue by angle (0 to the right, counter-clockwise on screen),
/// saturation by the distance from the centre (1 at the rim and beyond). Offsets are from the
/// centre, with y pointing down as on screen.
/// </summary>
public static class ColorWheelGeometry
{
    public static (double Hue, double Saturation) HueSaturationAt(double dx, double dy, double radius)
    {
        double hue = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
        return (hue < 0 ? hue + 360.0 : hue, Math.Min(Math.Sqrt(dx * dx + dy * dy) / radius, 1.0));
    }

    public static (double Dx, double Dy) PointOf(double hue, double saturation, double radius)
    {
        double angle = hue * Math.PI / 180.0;
        return (Math.Cos(angle) * saturation * radius, -Math.Sin(angle) * saturation * radius);
    }
}
