/*
 * Tests LicenseClient against FakeApi, which answers each request with the status and body from
 * its function and records each request's Path and Body; without a FakeApi the client reaches no
 * server. Blank codes must send nothing. Each status and refusal reason must map to its
 * ActivationResult or LicenseStatus, and nothing unverified may be stored. ActivationGateTests
 * then call Decide directly with a cached lease and a check result, and check the decision,
 * whether the user was asked, and what the store holds.
 */
using App.Licensing;

namespace PhotoshopSlider.Tests;

public class LicenseClientTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with the folder present and
    /// the store cleared.
    /// </summary>
    public LicenseClientTests()
    {
        Directory.CreateDirectory(AppPaths.Dir);
        LicenseStore.Clear();
    }

    [Fact]
    public async Task BlankCodesMakeNoRequest()
    {
        using var api = new FakeApi(_ => (200, "{}"));
        // A code of spaces only gives InvalidCode and (Invalid, null), and no request is recorded,
        // so the blank check comes before any network call.
        Assert.Equal(ActivationResult.InvalidCode, (await LicenseClient.ActivateAsync("  ")).Item1);
        Assert.Equal((LicenseStatus.Invalid, null), await LicenseClient.ValidateAsync(" "));
        Assert.Empty(api.Requests);
    }

    /// <summary>
    /// A 403 maps by reason: seat_limit and disabled have their own results, while no reason means
    /// InvalidCode. A 500 is ServerError. A 200 is BadResponse when the license is missing or fails
    /// verification.
    /// </summary>
    [Theory]
    [InlineData(403, "{\"reason\":\"seat_limit\"}", ActivationResult.SeatLimit)]
    [InlineData(403, "{\"reason\":\"disabled\"}", ActivationResult.Disabled)]
    [InlineData(403, "{}", ActivationResult.InvalidCode)]
    [InlineData(500, "", ActivationResult.ServerError)]
    [InlineData(200, "{\"ok\":true}", ActivationResult.BadResponse)]
    [InlineData(200, "{\"ok\":true,\"license\":\"e30.AAAA\"}", ActivationResult.BadResponse)]
    public async Task ActivationMapsTheServersAnswerAndStoresNothingUnverified(int status, string body, ActivationResult expected)
    {
        using var api = new FakeApi(_ => (status, body));
        // The code is sent trimmed, and the body must also carry this machine's id.
        var (result, message) = await LicenseClient.ActivateAsync(" CODE-1 ");
        Assert.Equal(expected, result);
        // Every result carries a non-empty message. The store stays empty because no test row
        // yields a lease that verifies.
        Assert.False(string.IsNullOrEmpty(message));
        Assert.Null(LicenseStore.Read());
        var request = api.Requests.Single();
        Assert.Equal("/activate", request.Path);
        Assert.Contains("\"code\":\"CODE-1\"", request.Body);
        Assert.Contains(MachineIdProvider.GetMachineId(), request.Body);
    }

    [Fact]
    public async Task ActivationWithoutServerIsANetworkError()
    {
        // No FakeApi is alive here, so the request finds no server and must map to NetworkError.
        Assert.Equal(ActivationResult.NetworkError, (await LicenseClient.ActivateAsync("CODE")).Item1);
    }

    /// <summary>
    /// Trial activation knows only trial_expired. seat_limit, which paid activation maps to
    /// SeatLimit, gives BadResponse here.
    /// </summary>
    [Theory]
    [InlineData("trial_expired", ActivationResult.TrialExpired)]
    [InlineData("seat_limit", ActivationResult.BadResponse)]
    public async Task TrialActivationMapsRefusals(string reason, ActivationResult expected)
    {
        using var api = new FakeApi(_ => (403, $"{{\"reason\":\"{reason}\"}}"));
        Assert.Equal(expected, (await LicenseClient.TrialActivateAsync()).Item1);
        Assert.Equal("/trial/activate", api.Requests.Single().Path);
    }

    /// <summary>
    /// Each endpoint maps only its own reasons: /validate knows disabled and not_activated, and
    /// /trial/validate knows trial_expired and not_activated. A reason from the other endpoint
    /// gives Invalid, and the second item is null on every refusal.
    /// </summary>
    [Theory]
    [InlineData(false, "disabled", LicenseStatus.Disabled)]
    [InlineData(false, "not_activated", LicenseStatus.NotActivated)]
    [InlineData(false, "trial_expired", LicenseStatus.Invalid)]
    [InlineData(true, "trial_expired", LicenseStatus.TrialExpired)]
    [InlineData(true, "not_activated", LicenseStatus.NotActivated)]
    [InlineData(true, "disabled", LicenseStatus.Invalid)]
    public async Task ValidationMapsEachRefusal(bool trial, string reason, LicenseStatus expected)
    {
        using var api = new FakeApi(_ => (403, $"{{\"reason\":\"{reason}\"}}"));
        var answer = trial ? await LicenseClient.TrialValidateAsync() : await LicenseClient.ValidateAsync("CODE");
        Assert.Equal((expected, null), answer);
        Assert.Equal(trial ? "/trial/validate" : "/validate", api.Requests.Single().Path);
    }

    /// <summary>
    /// The given machine id is sent, not this machine's. 200 gives (true, null), a 403 gives
    /// (false, reason), and a 500 gives (false, "Server returned 500.").
    /// </summary>
    [Theory]
    [InlineData(200, "", true, null)]
    [InlineData(403, "{\"reason\":\"not_activated\"}", false, "not_activated")]
    [InlineData(500, "", false, "Server returned 500.")]
    public async Task DeactivationReportsTheReason(int status, string body, bool ok, string? error)
    {
        using var api = new FakeApi(_ => (status, body));
        Assert.Equal((ok, error), await LicenseClient.DeactivateAsync("CODE", "other-machine"));
        Assert.Contains("\"machineId\":\"other-machine\"", api.Requests.Single().Body);
    }

    [Fact]
    public async Task ActivationsListTheMachines()
    {
        // When fields are absent, status defaults to "active" and machines to an empty list.
        using (new FakeApi(_ => (200, "{\"ok\":true,\"max\":3,\"used\":0}")))
        {
            var (ok, info, error) = await LicenseClient.GetActivationsAsync("CODE");
            Assert.True(ok);
            Assert.Null(error);
            Assert.Equal(("active", 3, 0), (info.Status, info.Max, info.Used));
            Assert.Empty(info.Machines);
        }
        // A machine without machineId gets an empty string, and activatedAt is parsed into a UTC
        // DateTimeOffset.
        using (new FakeApi(_ => (200, "{\"ok\":true,\"status\":\"disabled\",\"max\":2,\"used\":2,\"machines\":[" +
            "{\"machineId\":\"m1\",\"machineName\":\"Studio\",\"activatedAt\":\"2026-01-02T00:00:00Z\"},{\"machineName\":\"Laptop\"}]}")))
        {
            var (_, info, _) = await LicenseClient.GetActivationsAsync("CODE");
            Assert.Equal("disabled", info.Status);
            Assert.Equal(new[] { "m1", "" }, info.Machines.Select(m => m.MachineId));
            Assert.Equal("Laptop", info.Machines[1].MachineName);
            Assert.Equal(new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero), info.Machines[0].ActivatedAt);
        }
    }
}

public class ActivationGateTests
{
    /// <summary>
    /// Builds a lease for this machine that expires the given number of days from now. A negative
    /// count gives one that has already expired.
    /// </summary>
    private static Lease Cached(int days) => new("CODE", MachineIdProvider.GetMachineId(), "Blask", DateTimeOffset.UtcNow.AddDays(days));

    public ActivationGateTests() => LicenseStore.A("stored lease");

    [Fact]
    public async Task WithoutACachedLeaseTheUserIsAsked()
    {
        LicenseStore.Clear();
        string? asked = "not asked";
        // With no stored lease, CheckAsync asks with a null reason and follows the answer: false
        // blocks and true allows.
        Assert.Equal(AccessDecision.Block, await ActivationGate.CheckAsync(reason => { asked = reason; return false; }));
        Assert.Null(asked);
        Assert.Equal(AccessDecision.Allow, await ActivationGate.CheckAsync(_ => true));
    }

    [Fact]
    public void AValidCheckStoresTheRenewedLease()
    {
        // A Valid check with a renewed string allows without asking, even though the cached lease
        // expired a day ago. The renewed string then replaces the stored one.
        Assert.Equal(AccessDecision.Allow, ActivationGate.Decide(Cached(-1), LicenseStatus.Valid, "renewed", _ => throw new Exception("asked")));
        Assert.Equal("renewed", LicenseStore.Read());
    }

    /// <summary>
    /// When the server gave no real answer, the cached lease's expiry decides. A lease one day
    /// ahead allows silently. A lease one day past asks, and this asker's false blocks. Either way
    /// the store is left untouched.
    /// </summary>
    [Theory]
    [InlineData(LicenseStatus.NetworkError, 1, AccessDecision.Allow)]
    [InlineData(LicenseStatus.NetworkError, -1, AccessDecision.Block)]
    [InlineData(LicenseStatus.ServerError, 1, AccessDecision.Allow)]
    [InlineData(LicenseStatus.ServerError, -1, AccessDecision.Block)]
    [InlineData(LicenseStatus.BadResponse, 1, AccessDecision.Allow)]
    [InlineData(LicenseStatus.BadResponse, -1, AccessDecision.Block)]
    public void AnUnansweredCheckPassesOnlyWhileTheLeaseIsAhead(LicenseStatus status, int days, AccessDecision expected)
    {
        bool asked = false;
        Assert.Equal(expected, ActivationGate.Decide(Cached(days), status, null, _ => { asked = true; return false; }));
        Assert.Equal(expected == AccessDecision.Block, asked);
        Assert.Equal("stored lease", LicenseStore.Read());
    }

    /// <summary>
    /// A refusal clears the store even with a lease ten days ahead. It asks with a reason
    /// containing the status name, and the asker's true turns the decision into Allow.
    /// </summary>
    [Theory]
    [InlineData(LicenseStatus.Invalid)]
    [InlineData(LicenseStatus.Disabled)]
    [InlineData(LicenseStatus.NotActivated)]
    [InlineData(LicenseStatus.TrialExpired)]
    public void ARefusalClearsTheStoreAndAsks(LicenseStatus status)
    {
        string? reason = null;
        Assert.Equal(AccessDecision.Allow, ActivationGate.Decide(Cached(10), status, null, r => { reason = r; return true; }));
        Assert.Contains(status.ToString(), reason);
        Assert.Null(LicenseStore.Read());
    }
}
