using PhotoshopSlider.Config;
using PhotoshopSlider.Overlay;
using PhotoshopSlider.WebSocket;

namespace PhotoshopSlider.Variation;

/// <summary>
/// Colour variation per brush stroke. While it is on, each stroke the plugin reports sets the next
/// foreground colour: the base colour with each channel of VariationMode moved by a random amount
/// within that channel's configured amount. A stroke whose colour differs from the one last
/// applied (the user picked another colour) makes that colour the new base.
/// </summary>
public sealed class StrokeVariation
{
    private readonly PhotoshopBridge _bridge;
    private readonly AppConfig _config;
    private readonly Action _warn;
    private (int R, int G, int B) _base;
    private (int R, int G, int B)? _applied;

    public bool Enabled { get; private set; }

    /// <param name="warn">Shows the plugin warning; called when the plugin can't set the colour before the stroke.</param>
    public StrokeVariation(PhotoshopBridge bridge, AppConfig config, Action warn)
    {
        _bridge = bridge;
        _config = config;
        _warn = warn;
        // The handler returns at its first await, so the bridge's receive loop goes on.
        bridge.StrokeDetected += (r, g, b, h) => _ = OnStrokeAsync(r, g, b, h);
        // A plugin that connects again starts with notifications off.
        bridge.ConnectionChanged += connected => { if (connected && Enabled) _ = bridge.SetStrokeNotifyAsync(true); };
    }

    public Task ToggleAsync()
    {
        Enabled = !Enabled;
        return _bridge.SetStrokeNotifyAsync(Enabled);
    }

    /// <summary>The configured amounts of VariationMode's channels: LAB (L, A, B), HSB (H, S, B) or RGB.</summary>
    public static double[] Amounts(AppConfig config) => config.VariationMode switch
    {
        "HSB" => config.VariationHsb,
        "RGB" => config.VariationRgb,
        _ => config.VariationLab,
    };

    private async Task OnStrokeAsync(int r, int g, int b, long h)
    {
        if (!Enabled) return;
        if (_applied != (r, g, b)) _base = (r, g, b);
        var next = Vary(_base);
        _applied = next;
        try
        {
            // h < 0: the plugin can't report the history state, so the colour goes without it.
            if (h < 0)
            {
                await _bridge.SetForegroundColorAsync(next.R, next.G, next.B);
                _warn();
            }
            else if (!await _bridge.SetForegroundColorPreStrokeAsync(next.R, next.G, next.B, h))
            {
                _warn();
            }
        }
        catch
        {
            // The plugin went away or didn't answer; the next stroke tries again.
        }
    }

    private (int R, int G, int B) Vary((int R, int G, int B) c)
    {
        var amounts = Amounts(_config);
        switch (_config.VariationMode)
        {
            case "HSB":
                // S and B amounts are in percent; HsvToRgb wraps the hue.
                var (hue, s, v) = HsvConverter.RgbToHsv(c.R, c.G, c.B);
                return HsvConverter.HsvToRgb(hue + Move(amounts[0]),
                    Math.Clamp(s * 100 + Move(amounts[1]), 0, 100) / 100,
                    Math.Clamp(v * 100 + Move(amounts[2]), 0, 100) / 100);
            case "RGB":
                return (MoveByte(c.R, amounts[0]), MoveByte(c.G, amounts[1]), MoveByte(c.B, amounts[2]));
            default:
                var (l, a, bb) = LabConverter.RgbToLab(c.R, c.G, c.B);
                return LabConverter.LabToRgb(Math.Clamp(l + Move(amounts[0]), 0, 100),
                    Math.Clamp(a + Move(amounts[1]), -128, 127),
                    Math.Clamp(bb + Move(amounts[2]), -128, 127));
        }
    }

    private static double Move(double amount) => (Random.Shared.NextDouble() * 2 - 1) * amount;

    private static int MoveByte(int value, double amount) => (int)Math.Round(Math.Clamp(value + Move(amount), 0, 255));
}
