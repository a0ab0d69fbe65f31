namespace App.Licensing;

/// <summary>
/// The license and update server, and the code that a trial lease carries. The environment
/// variable LICENSE_API_URL points the program at another server, such as a local stand-in.
/// </summary>
public static class AppConfig2
{
    public static readonly string BaseUrl =
        (Environment.GetEnvironmentVariable("LICENSE_API_URL") is { Length: > 0 } url ? url : "https://license-api.example").TrimEnd('/');

    public const string TrialCode = "TRIAL";
}
