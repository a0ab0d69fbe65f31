using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace App.Licensing;

/// <summary>
/// A stable id of this computer: SHA-256, lowercase hex, of Windows' MachineGuid, or of the
/// machine name where that can't be read.
/// </summary>
public static class MachineIdProvider
{
    private static readonly Lazy<string> Id = new(() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ReadMachineGuid() ?? Environment.MachineName))));

    public static string GetMachineId() => Id.Value;

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
