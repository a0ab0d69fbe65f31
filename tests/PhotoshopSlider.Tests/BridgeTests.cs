/*
 * Tests PhotoshopBridge end to end. Five of the six tests connect a FakePlugin to a bridge
 * listening on a free port, script its replies through Answer, and check two things: the values
 * the bridge returns and the exact JSON commands it sent. The remaining test starts a bridge with
 * no plugin at all. Pending reads the bridge's private request table by reflection, so a test can
 * check that a request leaves no entry behind after it times out or fails.
 */
using System.Collections;
using System.Net;
using System.Reflection;
using PhotoshopSlider.WebSocket;

namespace PhotoshopSlider.Tests;

public class BridgeTests
{
    /// <summary>
    /// Reads the private instance field _pending by reflection and counts it as an ICollection.
    /// Renaming that field, or giving it a type that isn't an ICollection, breaks every caller at
    /// run time rather than at compile time.
    /// </summary>
    private static int Pending(PhotoshopBridge bridge)
        => ((ICollection)typeof(PhotoshopBridge).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(bridge)!).Count;

    [Fact]
    public async Task ValuesAndColoursTravelBothWays()
    {
        using var plugin = await FakePlugin.ConnectAsync();
        // The colour reply carries fractions, and the expected tuple is (10, 21, 30). So the
        // bridge rounds 10.4 to 10 and 20.6 to 21 rather than truncating.
        plugin.Answer = c => c.GetProperty("command").GetString() switch
        {
            "get" => new { value = 42.0 },
            "getForegroundColor" => new { r = 10.4, g = 20.6, b = 30 },
            _ => new { },
        };
        Assert.Equal(42, await plugin.Bridge.GetValueAsync("flow"));
        await plugin.Bridge.SetValueAsync("opacity", 55.6);
        Assert.Equal((10, 21, 30), await plugin.Bridge.GetForegroundColorAsync());
        await plugin.Bridge.SetForegroundColorAsync(1, 2, 3);
        // Commands strips only the id, so the order of commands and the order of fields inside
        // each one must match exactly. The set command carries 56, so the bridge rounds 55.6
        // before sending it.
        Assert.Equal(new[]
        {
            "{\"command\":\"get\",\"property\":\"flow\"}",
            "{\"command\":\"set\",\"property\":\"opacity\",\"value\":56}",
            "{\"command\":\"getForegroundColor\"}",
            "{\"command\":\"setForegroundColor\",\"r\":1,\"g\":2,\"b\":3}",
        }, plugin.Commands());
    }

    [Fact]
    public async Task PreStrokeColourReportsWhetherItApplied()
    {
        using var plugin = await FakePlugin.ConnectAsync();
        plugin.Answer = _ => new { applied = true };
        // An applied true reply gives true. An applied false reply gives false, and so does a
        // reply with no applied field at all.
        Assert.True(await plugin.Bridge.SetForegroundColorPreStrokeAsync(4, 5, 6, 17));
        plugin.Answer = _ => new { applied = false };
        Assert.False(await plugin.Bridge.SetForegroundColorPreStrokeAsync(4, 5, 6, 17));
        plugin.Answer = _ => new { };
        Assert.False(await plugin.Bridge.SetForegroundColorPreStrokeAsync(4, 5, 6, 17));
        Assert.Equal("{\"command\":\"setForegroundColorPreStroke\",\"r\":4,\"g\":5,\"b\":6,\"baseline\":17}", plugin.Commands()[0]);
    }

    [Fact]
    public async Task StrokeEventsAreRaisedWithTheirHistory()
    {
        using var plugin = await FakePlugin.ConnectAsync();
        var strokes = new List<(int, int, int, long)>();
        plugin.Bridge.StrokeDetected += (r, g, b, h) => { lock (strokes) strokes.Add((r, g, b, h)); };
        // The fractional channels 1.4 and 254.6 reach the handler as 1 and 255. The second event
        // has no h and arrives with history -1.
        await plugin.SendAsync(new { @event = "stroke", r = 1.4, g = 2, b = 254.6, h = 7 });
        await plugin.SendAsync(new { @event = "stroke", r = 9, g = 8, b = 7 });
        // Events are raised from the bridge's receive side, so the test polls up to 100 times at
        // 20 ms, about two seconds, until both have arrived.
        for (int i = 0; i < 100 && strokes.Count < 2; i++) await Task.Delay(20);
        Assert.Equal(new[] { (1, 2, 255, 7L), (9, 8, 7, -1L) }, strokes);
    }

    [Fact]
    public async Task AnUnansweredRequestTimesOutAndLeavesNothingPending()
    {
        using var plugin = await FakePlugin.ConnectAsync();
        // A null answer leaves the request unanswered. The bridge's own timeout ends it with an
        // OperationCanceledException or a subclass, and its pending entry must be gone afterwards.
        plugin.Answer = _ => null;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => plugin.Bridge.GetValueAsync("opacity"));
        Assert.Equal(0, Pending(plugin.Bridge));
    }

    [Fact]
    public async Task WithoutAPluginRequestsThrowAndNotifyingDoesNothing()
    {
        // No plugin ever connects to this bridge. A request throws InvalidOperationException,
        // while SetStrokeNotifyAsync returns quietly, and neither leaves a pending entry.
        using var bridge = new PhotoshopBridge(TestSetup.FreePort());
        bridge.Start();
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.SetForegroundColorAsync(1, 2, 3));
        await bridge.SetStrokeNotifyAsync(true);
        Assert.Equal(0, Pending(bridge));
    }

    [Fact]
    public async Task APlainHttpRequestGets400AndThePluginStillConnects()
    {
        // beforeConnect runs after Start but before the WebSocket connect, so this plain GET
        // reaches the listener first. It must get 400, and the plugin must still be able to
        // connect afterwards.
        using var plugin = await FakePlugin.ConnectAsync(async port =>
        {
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"http://localhost:{port}/")).StatusCode);
        });
        Assert.True(plugin.Bridge.IsConnected);
    }
}
