/*
 * Checks the colour conversions and the colour wheel mapping. RgbToLab must land within 0.02 of
 * reference L, a and b values for white, black and pure red. Both the Lab and the HSV round trips
 * must return each of seven sample RGB triples exactly after rounding. ColorWheelGeometry must
 * turn an offset from the wheel centre into a hue by direction and a saturation by distance, and
 * PointOf must invert it.
 */
using PhotoshopSlider.Overlay;

namespace PhotoshopSlider.Tests;

public class ConverterTests
{
    private static readonly (int R, int G, int B)[] Colours =
        { (0, 0, 0), (255, 255, 255), (255, 0, 0), (12, 200, 77), (90, 60, 230), (128, 128, 128), (250, 240, 10) };

    [Theory]
    [InlineData(255, 255, 255, 100.0, 0.0, 0.0)]
    [InlineData(0, 0, 0, 0.0, 0.0, 0.0)]
    [InlineData(255, 0, 0, 53.24, 80.09, 67.20)]
    public void RgbToLabGivesPublishedValues(int r, int g, int b, double l, double a, double bb)
    {
        var lab = LabConverter.RgbToLab(r, g, b);
        Assert.Equal(l, lab.L, 0.02);
        Assert.Equal(a, lab.A, 0.02);
        Assert.Equal(bb, lab.B, 0.02);
    }

    [Fact]
    public void LabAndHsvRoundTripsGiveTheColourBack()
    {
        foreach (var c in Colours)
        {
            var lab = LabConverter.RgbToLab(c.R, c.G, c.B);
            Assert.Equal(c, LabConverter.LabToRgb(lab.L, lab.A, lab.B));
            var hsv = HsvConverter.RgbToHsv(c.R, c.G, c.B);
            Assert.Equal(c, HsvConverter.HsvToRgb(hsv.H, hsv.S, hsv.V));
        }
    }
}

public class ColorWheelGeometryTests
{
    [Fact]
    public void PositionsGiveHueBySideAndSaturationByDistance()
    {
        // With radius 100: the centre has saturation 0, and (100, 0) is hue 0 at saturation 1.
        // Straight up, (0, -100), is hue 90, since screen y grows downward; (0, 50) below is hue
        // 270. (-300, 0), three radii out, is held at saturation 1.
        Assert.Equal(0, ColorWheelGeometry.HueSaturationAt(0, 0, 100).Saturation);
        Assert.Equal((0.0, 1.0), ColorWheelGeometry.HueSaturationAt(100, 0, 100));
        var up = ColorWheelGeometry.HueSaturationAt(0, -100, 100);
        Assert.Equal(90, up.Hue, 1e-9);
        Assert.Equal(270, ColorWheelGeometry.HueSaturationAt(0, 50, 100).Hue, 1e-9);
        Assert.Equal(1, ColorWheelGeometry.HueSaturationAt(-300, 0, 100).Saturation);

        // PointOf(200, 0.5, 100) must give an offset that maps back to hue 200 and saturation 0.5
        // within 1e-9.
        var (dx, dy) = ColorWheelGeometry.PointOf(200, 0.5, 100);
        var back = ColorWheelGeometry.HueSaturationAt(dx, dy, 100);
        Assert.Equal(200, back.Hue, 1e-9);
        Assert.Equal(0.5, back.Saturation, 1e-9);
    }
}
