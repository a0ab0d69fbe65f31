// Stand-in for the vendor's license and update server, which can't be had here; not the real one.
// The license endpoints always refuse and never issue a lease.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080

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

app.Run();
