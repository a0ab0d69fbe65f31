/*
 * Drives StrokeVariation through FakePlugin. StartAsync wires it to the plugin's bridge with a
 * callback that counts warnings, answers every command with applied true, and toggles variation
 * on. StrokeAsync plays one stroke event and returns the command it triggers. The tests check that
 * each sent colour stays within the mode's per-channel amounts of the base and that hue wraps
 * around red. They also check that the base changes only to a newly picked colour, and that
 * strokes the plugin can't pre-apply fall back to setForegroundColor with a warning.
 */
using System.Text.Json;
using PhotoshopSlider.Config;
using PhotoshopSlider.Overlay;
using PhotoshopSlider.Variation;

namespace PhotoshopSlider.Tests;

public class StrokeVariationTests
{
    /// <summary>
    /// The warning callback increments this with Interlocked, since it may run off the test thread;
    /// each test gets a fresh instance, so the count starts at 0.
    /// </summary>
    private int _warnings;

    private async Task<(FakePlugin, StrokeVariation)> StartAsync(AppConfig config)
    {
        var plugin = await FakePlugin.ConnectAsync();
        plugin.Answer = _ => new { applied = true };
        var variation = new StrokeVariation(plugin.Bridge, config, () => Interlocked.Increment(ref _warnings));
        await variation.ToggleAsync();
        return (plugin, variation);
    }

    // Reports a stroke and returns the command that it brought.
    private static async Task<JsonElement> StrokeAsync(FakePlugin plugin, (int R, int G, int B) c, long h = 5)
    {
        // The count taken before sending lets the wait end when a new command arrives, or after
        // 200 tries of 10 ms. The last received command is returned either way.
        int before = plugin.Commands().Length;
        // A negative h sends the event without h, which the bridge reports as history -1.
        await plugin.SendAsync(h < 0 ? new { @event = "stroke", r = c.R, g = c.G, b = c.B } : new { @event = "stroke", r = c.R, g = c.G, b = c.B, h });
        for (int i = 0; i < 200 && plugin.Commands().Length == before; i++) await Task.Delay(10);
        lock (plugin.Received) return plugin.Received[^1];
    }

    private static (int R, int G, int B) Colour(JsonElement c) => (c.GetProperty("r").GetInt32(), c.GetProperty("g").GetInt32(), c.GetProperty("b").GetInt32());

    [Fact]
    public async Task TogglingSwitchesNotificationsAndStrokesWhileOff()
    {
        var (plugin, variation) = await StartAsync(new AppConfig());
        using var _ = plugin;
        // The second toggle turns variation off. The stroke after it must bring no command,
        // leaving only the two setStrokeNotify commands.
        await variation.ToggleAsync();
        await plugin.SendAsync(new { @event = "stroke", r = 1, g = 2, b = 3, h = 4 });
        await Task.Delay(200);
        Assert.Equal(new[] { "{\"command\":\"setStrokeNotify\",\"enabled\":true}", "{\"command\":\"setStrokeNotify\",\"enabled\":false}" }, plugin.Commands());
    }

    [Fact]
    public async Task WithoutAmountsTheStrokesOwnColourGoesBackBeforeTheNextStroke()
    {
        var (plugin, _) = await StartAsync(new AppConfig());
        using var _p = plugin;
        await StrokeAsync(plugin, (12, 200, 77), h: 42);
        // The default config has no amounts, so the colour sent equals the stroke's own colour,
        // with the stroke's h 42 as baseline.
        Assert.Equal("{\"command\":\"setForegroundColorPreStroke\",\"r\":12,\"g\":200,\"b\":77,\"baseline\":42}", plugin.Commands()[^1]);
    }

    // The distance of each channel from the base, in the mode's own units (hue around the circle).
    private static double[] Distance(string mode, (int R, int G, int B) a, (int R, int G, int B) b)
    {
        switch (mode)
        {
            case "HSB":
                var (h1, s1, v1) = HsvConverter.RgbToHsv(a.R, a.G, a.B);
                var (h2, s2, v2) = HsvConverter.RgbToHsv(b.R, b.G, b.B);
                // Hue distance runs around the circle: for 350 and 10, dh is 340 and min(340, 20)
                // gives 20. Saturation and value are scaled by 100 to match the amounts' units.
                double dh = Math.Abs(h1 - h2) % 360;
                return new[] { Math.Min(dh, 360 - dh), Math.Abs(s1 - s2) * 100, Math.Abs(v1 - v2) * 100 };
            case "RGB":
                return new double[] { Math.Abs(a.R - b.R), Math.Abs(a.G - b.G), Math.Abs(a.B - b.B) };
            default:
                var (l1, a1, b1) = LabConverter.RgbToLab(a.R, a.G, a.B);
                var (l2, a2, b2) = LabConverter.RgbToLab(b.R, b.G, b.B);
                return new[] { Math.Abs(l1 - l2), Math.Abs(a1 - a2), Math.Abs(b1 - b2) };
        }
    }

    [Theory]
    [InlineData("LAB")]
    [InlineData("HSB")]
    [InlineData("RGB")]
    public async Task EachStrokeStaysWithinTheAmountsOfItsMode(string mode)
    {
        var amounts = new[] { 8.0, 12, 6 };
        var config = new AppConfig { VariationMode = mode, VariationLab = amounts, VariationHsb = amounts, VariationRgb = amounts };
        var (plugin, _) = await StartAsync(config);
        using var _p = plugin;
        var basis = (200, 90, 60);
        var seen = new HashSet<(int, int, int)>();
        for (int i = 0; i < 30; i++)
        {
            var sent = Colour(await StrokeAsync(plugin, basis));
            seen.Add(sent);
            var distance = Distance(mode, basis, sent);
            // The extra 1 allows for rounding to integer RGB. seen.Count > 1 then shows that 30
            // strokes actually varied.
            for (int c = 0; c < 3; c++) Assert.True(distance[c] <= amounts[c] + 1, $"{mode} channel {c}: {distance[c]}");
        }
        Assert.True(seen.Count > 1);
    }

    [Fact]
    public async Task OnlyAColourOtherThanTheLastAppliedBecomesTheBase()
    {
        var config = new AppConfig { VariationMode = "RGB", VariationRgb = new[] { 10.0, 10, 10 } };
        var (plugin, _) = await StartAsync(config);
        using var _p = plugin;
        var first = (100, 100, 100);
        var sent = Colour(await StrokeAsync(plugin, first));
        for (int i = 0; i < 20; i++)
        {
            // Each stroke reports the colour just sent, which equals the last applied one, so the
            // base stays first. Twenty chained strokes therefore never drift more than 10 from it.
            // A different colour, picked, becomes the new base.
            sent = Colour(await StrokeAsync(plugin, sent));
            Assert.All(Distance("RGB", first, sent), d => Assert.True(d <= 10));
        }
        var picked = (30, 200, 90);
        Assert.All(Distance("RGB", picked, Colour(await StrokeAsync(plugin, picked))), d => Assert.True(d <= 10));
    }

    [Fact]
    public async Task HueWrapsAroundRed()
    {
        // Only hue varies, by up to 30. The base (255, 0, 43) has hue 360 - 60·43/255 ≈ 349.9, so
        // results span about 320 to 20 across red. Forty strokes must land on both sides, with
        // slack to 315 and 25.
        var config = new AppConfig { VariationMode = "HSB", VariationHsb = new[] { 30.0, 0, 0 } };
        var (plugin, _) = await StartAsync(config);
        using var _p = plugin;
        var hues = new List<double>();
        for (int i = 0; i < 40; i++)
        {
            var (r, g, b) = Colour(await StrokeAsync(plugin, (255, 0, 43)));
            hues.Add(HsvConverter.RgbToHsv(r, g, b).H);
        }
        Assert.Contains(hues, h => h > 2 && h < 25);
        Assert.Contains(hues, h => h > 325 && h < 358);
        Assert.All(hues, h => Assert.True(h < 25 || h > 315));
    }

    [Fact]
    public async Task StrokesThePluginCantApplyBeforehandAskForTheWarning()
    {
        var (plugin, _) = await StartAsync(new AppConfig());
        using var _p = plugin;
        // Without h the bridge has no history baseline, so a plain setForegroundColor is sent and
        // one warning is counted.
        await StrokeAsync(plugin, (1, 2, 3), h: -1);
        Assert.Equal("{\"command\":\"setForegroundColor\",\"r\":1,\"g\":2,\"b\":3}", plugin.Commands()[^1]);
        for (int i = 0; i < 100 && _warnings < 1; i++) await Task.Delay(10);
        Assert.Equal(1, _warnings);

        // An applied false reply to the pre-stroke command also asks for the warning, raising the
        // count to 2.
        plugin.Answer = _ => new { applied = false };
        await StrokeAsync(plugin, (1, 2, 3));
        for (int i = 0; i < 100 && _warnings < 2; i++) await Task.Delay(10);
        Assert.Equal(2, _warnings);
    }
}
