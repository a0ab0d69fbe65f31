/*
 * Plays the plugin side of the bridge in tests. ConnectAsync starts a PhotoshopBridge on a free
 * port, connects a ClientWebSocket to it, and waits for ConnectionChanged(true) before starting a
 * background receive loop. The loop records each command in Received and replies with what Answer
 * returns plus the command's id, so tests script replies by swapping Answer. Replies and test-sent
 * events both go through SendAsync's semaphore, because a ClientWebSocket allows only one send at
 * a time. Dispose stops the bridge, then the socket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using PhotoshopSlider.WebSocket;

namespace PhotoshopSlider.Tests;

/// <summary>Plays the UXP plugin over a ClientWebSocket, against a bridge of its own.</summary>
internal sealed class FakePlugin : IDisposable
{
    public readonly PhotoshopBridge Bridge;
    /// <summary>
    /// The receive loop and the test thread share this list, so every access locks on the list
    /// itself.
    /// </summary>
    public readonly List<JsonElement> Received = new();
    // The fields to answer a command with (the id is added); null leaves it unanswered.
    public Func<JsonElement, object?> Answer = _ => new { };
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private FakePlugin(PhotoshopBridge bridge) => Bridge = bridge;

    /// <summary>Starts a bridge, runs beforeConnect with its port, then connects.</summary>
    public static async Task<FakePlugin> ConnectAsync(Func<int, Task>? beforeConnect = null)
    {
        int port = TestSetup.FreePort();
        var plugin = new FakePlugin(new PhotoshopBridge(port));
        var connected = new TaskCompletionSource();
        // The handler is attached before Start, so a connection reported quickly is not missed.
        plugin.Bridge.ConnectionChanged += up => { if (up) connected.TrySetResult(); };
        plugin.Bridge.Start();
        if (beforeConnect != null) await beforeConnect(port);
        await plugin._socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), default);
        // The wait is bounded at five seconds, and WaitAsync throws a TimeoutException if the
        // bridge never reports the connection.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The loop is left running without being awaited. It ends when the socket closes or a
        // receive fails.
        _ = plugin.ReceiveLoopAsync();
        return plugin;
    }

    /// <summary>The commands received so far, as JSON without their ids.</summary>
    public string[] Commands()
    {
        // The pattern removes only an id field that follows another field and holds digits as a
        // string. An id in any other place or form would stay in the text and break the exact
        // comparisons in the tests.
        lock (Received) return Received.Select(c => Regex.Replace(c.GetRawText(), ",\"id\":\"\\d+\"", "")).ToArray();
    }

    public async Task SendAsync(object message)
    {
        await _sendLock.WaitAsync();
        try { await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync()
    {
        // Each ReceiveAsync is taken as one whole command without checking EndOfMessage, so a
        // command must arrive in one frame of at most 64 KiB.
        var buffer = new byte[65536];
        while (true)
        {
            WebSocketReceiveResult result;
            try { result = await _socket.ReceiveAsync(buffer, default); }
            catch { return; }
            if (result.MessageType == WebSocketMessageType.Close) return;
            var command = JsonSerializer.Deserialize<JsonElement>(buffer.AsSpan(0, result.Count));
            lock (Received) Received.Add(command);
            if (Answer(command) is not { } fields) continue;
            var reply = JsonSerializer.SerializeToNode(fields)!.AsObject();
            // GetString throws if the command's id is missing or isn't a string, and that throw
            // ends the loop.
            reply["id"] = command.GetProperty("id").GetString();
            await SendAsync(reply);
        }
    }

    public void Dispose()
    {
        Bridge.Dispose();
        _socket.Dispose();
    }
}
