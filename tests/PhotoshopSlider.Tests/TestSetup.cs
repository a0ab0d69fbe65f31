using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// The tests share AppPaths.Dir and the license server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoshopSlider.Tests;

internal static class TestSetup
{
    public static readonly int ApiPort = FreePort();

    // Runs before AppPaths and LicenseClient are first touched: their paths and URL are read once.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("photoshopslider-tests").FullName);
        Environment.SetEnvironmentVariable("LICENSE_API_URL", $"http://127.0.0.1:{ApiPort}");
    }

    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}

/// <summary>The license server for one test, on LICENSE_API_URL: answer maps a path to a status and a body.</summary>
internal sealed class FakeApi : IDisposable
{
    public readonly List<(string Path, string Body)> Requests = new();
    private readonly HttpListener _listener = new();

    public FakeApi(Func<string, (int Status, string Body)> answer)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{TestSetup.ApiPort}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                lock (Requests) Requests.Add((path, new StreamReader(context.Request.InputStream).ReadToEnd()));
                var (status, body) = answer(path);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
