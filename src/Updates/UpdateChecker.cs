using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using App.Licensing;
using PhotoshopSlider.Config;

namespace PhotoshopSlider.Updates;

public record UpdateInfo(Version Version, string Url, string Notes);

public static class UpdateChecker
{
    private class LatestResponse
    {
        public bool Ok { get; set; }
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Hits the /latest endpoint and returns an UpdateInfo when a strictly newer installer
    /// exists, else null (also on 404 or an invalid response; other HTTP and network
    /// failures throw). Call off the UI thread.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        // Timeouts and non-404 HTTP errors throw to the caller rather than returning null.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var resp = await http.GetAsync($"{LicenseClient.BaseUrl}/latest").ConfigureAwait(false);
        // This must come before EnsureSuccessStatusCode, which would throw on 404.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();

        var parsed = await resp.Content.ReadFromJsonAsync<LatestResponse>().ConfigureAwait(false);
        if (parsed is null || !parsed.Ok
            || string.IsNullOrWhiteSpace(parsed.Url)
            || !Version.TryParse(parsed.Version, out var remote))
        {
            return null;
        }

        // Strictly newer only: an equal version gives null. Comparison is numeric per component,
        // so 1.10.0 is newer than 1.9.0.
        return remote > Version.Parse(AppInfo.Version)
            ? new UpdateInfo(remote, parsed.Url, parsed.Notes ?? "")
            : null;
    }

    /// <summary>
    /// Whether the scheduled check at start is due: never checked (or an unreadable time), or at
    /// least 1, 7 or 30 days since the last check for daily, weekly and monthly; "never" is never due.
    /// </summary>
    public static bool IsCheckDue(AppConfig config, DateTimeOffset now)
    {
        // A null or unrecognised frequency falls back to weekly.
        int days = config.UpdateCheckFrequency switch { "never" => 0, "daily" => 1, "monthly" => 30, _ => 7 };
        if (days == 0) return false;
        // A missing or unparsable timestamp counts as due. For example, weekly with 6.9 days
        // elapsed is not due.
        return !DateTimeOffset.TryParse(config.LastUpdateCheckUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
            || now - last >= TimeSpan.FromDays(days);
    }
}
