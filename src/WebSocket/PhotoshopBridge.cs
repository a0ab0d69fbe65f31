using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace PhotoshopSlider.WebSocket;

/// <summary>
/// Manages a WebSocket server that the Blask UXP plugin connects to.
/// Sends JSON commands and receives responses for Photoshop property get/set.
/// </summary>
public class PhotoshopBridge : IDisposable
{
    private readonly HttpListener _listener;
    private readonly int _port;
    private System.Net.WebSockets.WebSocket? _clientSocket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Replies are matched by "id". RequestAsync's finally always removes its entry, and a reply
    /// removes it earlier.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pending = new();
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Bumped with Interlocked, so concurrent requests get distinct ids ("1", "2", …).
    /// </summary>
    private int _requestId;

    // Ceiling on how long a single command may wait for the plugin's reply before it's
    // cancelled and removed from _pending.
    private const int RequestTimeoutMs = 2000;

    public bool IsConnected => _clientSocket?.State == WebSocketState.Open;

    /// <summary>Raised when connection state changes (true = connected).</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Raised when the UXP plugin reports a Photoshop stroke, with the foreground
    /// color (0-255 per channel) and the reported "h" value (-1 when unavailable).</summary>
    public event Action<int, int, int, long>? StrokeDetected;

    public PhotoshopBridge(int port)
    {
        _port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        // Fire-and-forget. Failures inside the loop are caught there.
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Plain HTTP requests get 400 and the loop waits for the next request.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                var wsContext = await context.AcceptWebSocketAsync(null);
                _clientSocket = wsContext.WebSocket;
                ConnectionChanged?.Invoke(true);
                // Awaited, so only one plugin is served at a time; the next connection is accepted
                // after this one closes.
                await ReceiveLoopAsync(_clientSocket);
            }
            catch (ObjectDisposedException)
            {
                // Dispose closes the listener. Other errors loop again, and the cancelled _cts
                // then stops the loop.
                break;
            }
            catch
            {
                // Ignore errors during accept
            }
        }
    }

    private async Task ReceiveLoopAsync(System.Net.WebSockets.WebSocket ws)
    {
        // Messages larger than the buffer arrive in several reads; ms collects them until
        // EndOfMessage.
        var buffer = new byte[4096];
        var ms = new System.IO.MemoryStream();

        try
        {
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                ms.Write(buffer, 0, result.Count);

                if (result.EndOfMessage)
                {
                    // GetBuffer avoids a copy, but only the first Length bytes are valid.
                    // SetLength(0) reuses the stream for the next message.
                    var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    ms.SetLength(0);

                    // Invalid JSON throws to the outer catch, which ends this connection.
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // Spontaneous event from the UXP plugin (a Photoshop stroke)
                    if (root.TryGetProperty("event", out var evtProp))
                    {
                        if (evtProp.GetString() == "stroke")
                        {
                            // Channels are rounded, e.g. 127.6 becomes 128.
                            var r = (int)Math.Round(root.GetProperty("r").GetDouble());
                            var g = (int)Math.Round(root.GetProperty("g").GetDouble());
                            var b = (int)Math.Round(root.GetProperty("b").GetDouble());
                            var h = root.TryGetProperty("h", out var hp) ? (long)Math.Round(hp.GetDouble()) : -1L;
                            StrokeDetected?.Invoke(r, g, b, h);
                        }
                    }
                    // Otherwise check if this is a response to a pending request
                    else if (root.TryGetProperty("id", out var idProp))
                    {
                        var id = idProp.GetString();
                        // A reply whose request already timed out has no entry and is dropped.
                        if (_pending.TryRemove(id!, out var tcs))
                        {
                            // TrySet because the timeout may already have cancelled this source.
                            tcs.TrySetResult(json);
                        }
                    }
                }
            }
        }
        catch
        {
            // Connection closed
        }
        finally
        {
            ws.Dispose();
            // Raised on every exit from the loop, including errors.
            ConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>Get a Photoshop property value.</summary>
    public async Task<double> GetValueAsync(string property)
    {
        var request = new Dictionary<string, object>
        {
            ["command"] = "get",
            ["property"] = property,
        };
        using var response = await RequestAsync(request);
        return response.RootElement.GetProperty("value").GetDouble();
    }

    /// <summary>Set a Photoshop property value.</summary>
    public async Task SetValueAsync(string property, double value)
    {
        var request = new Dictionary<string, object>
        {
            ["command"] = "set",
            ["property"] = property,
            ["value"] = Math.Round(value)
        };
        using var _ = await RequestAsync(request);
    }

    /// <summary>
    /// Read Photoshop's current foreground color, 0-255 per channel.
    /// Timeouts and send failures propagate to the caller.
    /// </summary>
    public async Task<(int r, int g, int b)> GetForegroundColorAsync()
    {
        var request = new Dictionary<string, object>
        {
            ["command"] = "getForegroundColor",
        };
        using var response = await RequestAsync(request);
        var root = response.RootElement;
        return (
            (int)Math.Round(root.GetProperty("r").GetDouble()),
            (int)Math.Round(root.GetProperty("g").GetDouble()),
            (int)Math.Round(root.GetProperty("b").GetDouble())
        );
    }

    /// <summary>Set Photoshop's foreground color from 0-255 sRGB values.</summary>
    public async Task SetForegroundColorAsync(int r, int g, int b)
    {
        var request = new Dictionary<string, object>
        {
            ["command"] = "setForegroundColor",
            ["r"] = r,
            ["g"] = g,
            ["b"] = b,
        };
        using var _ = await RequestAsync(request);
    }

    /// <summary>
    /// Pre-stroke variant: sends the color together with <paramref name="baseline"/> and
    /// returns the plugin's "applied" flag (false when absent).
    /// </summary>
    public async Task<bool> SetForegroundColorPreStrokeAsync(int r, int g, int b, long baseline)
    {
        using var doc = await RequestAsync(new Dictionary<string, object>
        {
            ["command"] = "setForegroundColorPreStroke",
            ["r"] = r,
            ["g"] = g,
            ["b"] = b,
            ["baseline"] = baseline,
        });
        // GetBoolean throws if "applied" is present but not a boolean.
        return doc.RootElement.TryGetProperty("applied", out var a) && a.GetBoolean();
    }

    /// <summary>
    /// Enable or disable the plugin's stroke notifications. Does nothing when no plugin
    /// is connected.
    /// </summary>
    public async Task SetStrokeNotifyAsync(bool enabled)
    {
        // The socket can close after this check; the catch below covers that.
        if (!IsConnected) return;
        try
        {
            using var _ = await RequestAsync(new Dictionary<string, object>
            {
                ["command"] = "setStrokeNotify",
                ["enabled"] = enabled,
            });
        }
        catch
        {
            // Best-effort.
        }
    }

    private async Task<JsonDocument> RequestAsync(Dictionary<string, object> payload)
    {
        var id = Interlocked.Increment(ref _requestId).ToString();
        payload["id"] = id;

        // Keeps the awaiting caller from resuming inline on the receive loop when a reply sets the
        // result.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Added before sending so a fast reply already finds its entry.
        _pending[id] = tcs;

        try
        {
            var json = JsonSerializer.Serialize(payload);
            await SendAsync(json);

            // Race the plugin's reply against a timeout — without this, a dead/stalled plugin
            // leaves the awaiter hanging forever.
            using var cts = new CancellationTokenSource(RequestTimeoutMs);
            // The 2000 ms start after the send finishes. On expiry the caller gets a
            // TaskCanceledException.
            using var reg = cts.Token.Register(() => tcs.TrySetCanceled(cts.Token));
            var response = await tcs.Task;
            return JsonDocument.Parse(response);
        }
        finally
        {
            // Runs on success, timeout and send failure alike, so _pending never keeps stale
            // entries.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(string message)
    {
        if (_clientSocket is not { State: WebSocketState.Open })
            throw new InvalidOperationException("No UXP plugin connected.");

        // WebSocket allows only one send at a time; the lock serialises concurrent requests.
        await _sendLock.WaitAsync();
        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            await _clientSocket.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancelled first so both loops see the stop before the socket and listener close.
        _cts.Cancel();
        _clientSocket?.Dispose();
        _listener.Stop();
        _listener.Close();
    }
}
