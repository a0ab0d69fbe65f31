// Stand-in for Photoshop with the UXP plugin, which these machines lack; not the real one.
// It connects to the program's bridge and answers every command from its own state: opacity and
// flow, the foreground colour, stroke notifications, and a history counter that each stroke
// moves on. It prints each command it receives.
// Start: dotnet run --project stubs/PhotoshopPlugin -- [port]   (default 8765)
// Typed lines: "stroke", "fg R G B", "state".
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var values = new Dictionary<string, double> { ["opacity"] = 100, ["flow"] = 100 };
int r = 0, g = 0, b = 0;
long history = 0;
bool notify = false;
var state = new object();
var sendLock = new SemaphoreSlim(1, 1);

ClientWebSocket socket;
while (true)
{
    socket = new ClientWebSocket();
    try
    {
        await socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
        break;
    }
    catch (WebSocketException)
    {
        socket.Dispose();
        Console.WriteLine($"Waiting for the program on port {port}…");
        await Task.Delay(1000);
    }
}
Console.WriteLine("Connected.");

async Task SendAsync(JsonObject message)
{
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        JsonObject? strokeEvent = null;
        lock (state)
        {
            switch (parts.FirstOrDefault())
            {
                case "stroke":
                    history++;
                    if (notify) strokeEvent = new JsonObject { ["event"] = "stroke", ["r"] = r, ["g"] = g, ["b"] = b, ["h"] = history };
                    break;
                case "fg" when parts.Length == 4:
                    (r, g, b) = (int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                    break;
                case "state":
                    Console.WriteLine($"opacity {values["opacity"]}, flow {values["flow"]}, fg {r} {g} {b}, history {history}, notify {notify}");
                    break;
                default:
                    Console.WriteLine("Type: stroke | fg R G B | state");
                    break;
            }
        }
        if (strokeEvent != null) await SendAsync(strokeEvent);
    }
});

var buffer = new byte[4096];
var message = new MemoryStream();
while (socket.State == WebSocketState.Open)
{
    WebSocketReceiveResult result;
    try
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
    }
    catch (WebSocketException)
    {
        break;
    }
    if (result.MessageType == WebSocketMessageType.Close) break;
    message.Write(buffer, 0, result.Count);
    if (!result.EndOfMessage) continue;

    var command = JsonNode.Parse(message.ToArray())!.AsObject();
    message.SetLength(0);
    Console.WriteLine("< " + command.ToJsonString());

    var reply = new JsonObject { ["id"] = (string?)command["id"] };
    lock (state)
    {
        switch ((string?)command["command"])
        {
            case "get":
                reply["value"] = values.GetValueOrDefault((string)command["property"]!);
                break;
            case "set":
                values[(string)command["property"]!] = Math.Clamp((double)command["value"]!, 0, 100);
                break;
            case "getForegroundColor":
                (reply["r"], reply["g"], reply["b"]) = (r, g, b);
                break;
            case "setForegroundColor":
                (r, g, b) = ((int)command["r"]!, (int)command["g"]!, (int)command["b"]!);
                break;
            case "setForegroundColorPreStroke":
                // Applies only when no history step has happened since the stroke it answers.
                bool applied = (long)command["baseline"]! == history;
                if (applied) (r, g, b) = ((int)command["r"]!, (int)command["g"]!, (int)command["b"]!);
                reply["applied"] = applied;
                break;
            case "setStrokeNotify":
                notify = (bool)command["enabled"]!;
                break;
        }
    }
    await SendAsync(reply);
}
Console.WriteLine("The program closed the connection.");
