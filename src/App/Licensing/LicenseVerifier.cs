using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Licensing;

/// <summary>What a lease grants, as the license server signed it.</summary>
public record Lease(string Code, string MachineId, string Product, DateTimeOffset ExpiresAt);

/// <summary>The verifier's finding; Lease is set once the signature holds.</summary>
public record LicenseVerification(LicenseKeyValidation Status, Lease? Lease)
{
    public bool Ok => Status == LicenseKeyValidation.Valid;
}

/// <summary>
/// Checks a lease: base64url(payload JSON) + "." + base64url(ECDSA P-256 / SHA-256 signature of
/// the payload bytes, r and s concatenated). Only the public key is here; the license server
/// alone signs.
/// </summary>
public static class LicenseVerifier
{
    private const string Product = "Blask";
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExBlJ2tnTstl1IP53NIC1f9jzJJY0jcFGqrWytCjt7DOsnlIoLfbVF8on5APcAjwXEsNEikaEek2+ujsepRy9Gw==";

    public static LicenseVerification A(string? license, string machineId)
    {
        if (string.IsNullOrWhiteSpace(license))
            return new(LicenseKeyValidation.Missing, null);

        var parts = license.Trim().Split('.');
        byte[] payload, signature;
        Lease? lease;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            payload = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
            lease = JsonSerializer.Deserialize<Lease>(payload, JsonSerializerOptions.Web);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return new(LicenseKeyValidation.Malformed, null);
        }
        if (lease == null)
            return new(LicenseKeyValidation.Malformed, null);

        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return new(LicenseKeyValidation.BadSignature, null);
        }

        if (lease.Product != Product)
            return new(LicenseKeyValidation.WrongProduct, lease);
        if (!string.Equals(lease.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return new(LicenseKeyValidation.WrongMachine, lease);
        if (lease.ExpiresAt <= DateTimeOffset.UtcNow)
            return new(LicenseKeyValidation.Expired, lease);
        return new(LicenseKeyValidation.Valid, lease);
    }
}
