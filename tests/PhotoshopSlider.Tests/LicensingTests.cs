/*
 * Tests LicenseVerifier and the cached-lease check. ForeignLease builds a lease of the expected
 * shape: a base64url JSON payload, a dot, then a base64url ECDSA P-256 SHA-256 signature. It uses
 * a fresh key, so only the signature is wrong. Blank, malformed and foreign-signed input must all
 * be refused, and LoadCachedLicense must give null unless the stored lease verifies.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using App.Licensing;

namespace PhotoshopSlider.Tests;

public class LicensingTests
{
    // A lease signed by a key made here, which the program's public key does not match.
    private static string ForeignLease()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            code = "ABC", machineId = MachineIdProvider.GetMachineId(), product = "Blask", expiresAt = DateTimeOffset.UtcNow.AddDays(30),
        });
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Blank input gives Missing; the other rows, which are not two valid parts, give Malformed.
    /// </summary>
    [Theory]
    [InlineData(" ", LicenseKeyValidation.Missing)]
    [InlineData("no lease", LicenseKeyValidation.Malformed)]
    [InlineData("e30.e30.e30", LicenseKeyValidation.Malformed)]
    [InlineData("bm90IGpzb24.AAAA", LicenseKeyValidation.Malformed)]
    public void VerifierRejectsWhatIsNoLease(string license, LicenseKeyValidation status)
    {
        var verification = LicenseVerifier.A(license, MachineIdProvider.GetMachineId());
        Assert.Equal(status, verification.Status);
        Assert.False(verification.Ok);
    }

    [Fact]
    public void VerifierRejectsALeaseSignedByAnotherKey()
    {
        Assert.Equal(LicenseKeyValidation.BadSignature, LicenseVerifier.A(ForeignLease(), MachineIdProvider.GetMachineId()).Status);
    }

    [Fact]
    public void OnlyAVerifiedStoredLeaseIsCached()
    {
        LicenseStore.A("x");
        LicenseStore.Clear();
        Assert.Null(LicenseStore.Read());
        Assert.Null(ActivationGate.LoadCachedLicense());

        LicenseStore.A(ForeignLease());
        // The store holds the foreign lease, yet LoadCachedLicense still gives null because its
        // signature fails.
        Assert.NotNull(LicenseStore.Read());
        Assert.Null(ActivationGate.LoadCachedLicense());
    }
}
