/*
 * Tests update checking against the fake license server: CheckAsync should offer only an ok,
 * complete, parseable, newer release, and IsCheckDue should compare the last check time with the
 * chosen interval.
 */
using PhotoshopSlider.Config;
using PhotoshopSlider.Updates;

namespace PhotoshopSlider.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData(200, "{\"ok\":true,\"version\":\"1.2.0\",\"url\":\"http://host/Setup_1.2.0.exe\",\"notes\":\"Fixes\"}", "1.2.0")]
    [InlineData(200, "{\"ok\":true,\"version\":\"1.0.0\",\"url\":\"http://host/Setup_1.0.0.exe\"}", null)]
    [InlineData(200, "{\"ok\":true,\"version\":\"0.9.0\",\"url\":\"http://host/Setup_0.9.0.exe\"}", null)]
    [InlineData(404, "", null)]
    [InlineData(200, "{\"ok\":false,\"version\":\"2.0.0\",\"url\":\"http://host/Setup_2.0.0.exe\"}", null)]
    [InlineData(200, "{\"ok\":true,\"version\":\"2.0.0\"}", null)]
    [InlineData(200, "{\"ok\":true,\"version\":\"two\",\"url\":\"http://host/Setup_two.exe\"}", null)]
    public async Task OnlyANewerVersionIsOffered(int status, string body, string? version)
    {
        // Any path other than /latest answers 500, which throws, so a request to the wrong path
        // fails the test instead of passing as null.
        using var api = new FakeApi(path => path == "/latest" ? (status, body) : (500, ""));
        var info = await UpdateChecker.CheckAsync();
        Assert.Equal(version, info?.Version.ToString());
        // Only the 1.2.0 row returns info, so its URL and notes are the expected pair.
        if (info != null) Assert.Equal(("http://host/Setup_1.2.0.exe", "Fixes"), (info.Url, info.Notes));
    }

    [Fact]
    public async Task AServerErrorThrows()
    {
        using var api = new FakeApi(_ => (500, ""));
        // A 500 throws, while a 404 from the theory above yields null.
        await Assert.ThrowsAsync<HttpRequestException>(UpdateChecker.CheckAsync);
    }

    [Theory]
    [InlineData("daily", 1)]
    [InlineData("weekly", 7)]
    [InlineData("monthly", 30)]
    public void ACheckIsDueOnceItsIntervalHasPassed(string frequency, int days)
    {
        var now = DateTimeOffset.UtcNow;
        bool Due(string last) => UpdateChecker.IsCheckDue(new AppConfig { UpdateCheckFrequency = frequency, LastUpdateCheckUtc = last }, now);
        // For weekly, a check one minute short of seven days ago is not due; one minute past it
        // is.
        Assert.False(Due(now.AddDays(-days).AddMinutes(1).ToString("o")));
        Assert.True(Due(now.AddDays(-days).AddMinutes(-1).ToString("o")));
        // An empty or unparseable last-check time counts as due.
        Assert.True(Due(""));
        Assert.True(Due("last tuesday"));
    }

    [Fact]
    public void NeverIsNeverDue()
    {
        Assert.False(UpdateChecker.IsCheckDue(new AppConfig { UpdateCheckFrequency = "never" }, DateTimeOffset.UtcNow));
    }
}
