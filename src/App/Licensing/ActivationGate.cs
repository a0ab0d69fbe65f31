namespace App.Licensing;

/// <summary>
/// The license gate at start. A cached lease is checked with the server; without one, or when
/// the check refuses it, the user is asked to activate (activate shows the activation window with
/// the reason, or null, and says whether it succeeded).
/// </summary>
public static class ActivationGate
{
    /// <summary>The stored lease, verified for this machine, while it is valid or has expired; else null.</summary>
    public static Lease? LoadCachedLicense()
    {
        var verification = LicenseVerifier.A(LicenseStore.Read(), MachineIdProvider.GetMachineId());
        return verification.Status is LicenseKeyValidation.Valid or LicenseKeyValidation.Expired ? verification.Lease : null;
    }

    public static async Task<AccessDecision> CheckAsync(Func<string?, bool> activate)
    {
        var cached = LoadCachedLicense();
        if (cached == null) return Ask(activate, null);
        var (status, license) = cached.Code == LicenseClient.TrialCode
            ? await LicenseClient.TrialValidateAsync()
            : await LicenseClient.ValidateAsync(cached.Code);
        return Decide(cached, status, license, activate);
    }

    /// <summary>
    /// Valid stores the renewed lease. When the server can't give an answer, the cached lease
    /// carries the start until it expires. A refusal clears the store.
    /// </summary>
    public static AccessDecision Decide(Lease cached, LicenseStatus status, string? license, Func<string?, bool> activate)
    {
        switch (status)
        {
            case LicenseStatus.Valid:
                LicenseStore.A(license!);
                return AccessDecision.Allow;
            case LicenseStatus.NetworkError or LicenseStatus.ServerError or LicenseStatus.BadResponse:
                if (cached.ExpiresAt > DateTimeOffset.UtcNow) return AccessDecision.Allow;
                return Ask(activate, "The license has expired and could not be renewed (" + status + ").");
            default:
                LicenseStore.Clear();
                return Ask(activate, "The license is no longer valid (" + status + ").");
        }
    }

    private static AccessDecision Ask(Func<string?, bool> activate, string? reason)
        => activate(reason) ? AccessDecision.Allow : AccessDecision.Block;
}
