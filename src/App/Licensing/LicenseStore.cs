/*
 * Keeps the lease as one text file: A creates the directory and then writes the file, Read returns
 * null when no file exists, and Clear deletes it.
 */
using System.IO;
using PhotoshopSlider;

namespace App.Licensing;

/// <summary>The lease this computer holds: one file in AppPaths.Dir.</summary>
public static class LicenseStore
{
    private static readonly string FilePath = Path.Combine(AppPaths.Dir, "license.dat");

    public static void A(string license)
    {
        Directory.CreateDirectory(AppPaths.Dir);
        File.WriteAllText(FilePath, license);
    }

    public static string? Read() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public static void Clear() => File.Delete(FilePath);
}
