// Stand-in for the vendor's license and update server, which can't be had here; not the real one.
// The license endpoints always refuse and never issue a lease. /latest offers the newest installer
// (files named like Setup_1.2.0.exe) in the folder given with --installers, and serves its bytes.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --installers ./installers

var app = WebApplication.Create(args);

// 403 with the reason the client expects where no license holds; a null reason is left out.
static IResult Refuse(string? reason) =>
    Results.Json(reason == null ? new { ok = false } : new { ok = false, reason }, statusCode: 403);

app.MapPost("/activate", () => Refuse(null));
app.MapPost("/activations", () => Refuse(null));
app.MapPost("/trial/activate", () => Refuse("trial_expired"));
app.MapPost("/validate", () => Refuse("not_activated"));
app.MapPost("/trial/validate", () => Refuse("not_activated"));
app.MapPost("/deactivate", () => Refuse("not_activated"));

var installers = app.Configuration["installers"] is { } folder ? Path.GetFullPath(folder) : null;

app.MapGet("/latest", (HttpRequest request) =>
{
    var newest = (installers == null ? [] : Directory.GetFiles(installers, "Setup_*.exe"))
        .Select(path => (Name: Path.GetFileName(path), Version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["Setup_".Length..], out var v) ? v : null))
        .Where(file => file.Version != null)
        .OrderByDescending(file => file.Version)
        .FirstOrDefault();
    if (newest.Name == null) return Results.NotFound();
    return Results.Json(new
    {
        ok = true,
        version = newest.Version!.ToString(),
        url = $"{request.Scheme}://{request.Host}/installers/{newest.Name}",
        notes = "Installer " + newest.Name,
    });
});

app.MapGet("/installers/{name}", (string name) =>
{
    var path = installers == null ? null : Path.Combine(installers, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
