using System.IO;

namespace PhotoshopSlider;

public static class AppPaths
{
    public static readonly string Dir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Blask");

    // Pre-rename (PainterHUD) config dir; its contents are moved into Dir on launch.
    private static readonly string LegacyDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "PainterHUD");

    // Idempotent: move (or merge) the legacy dir into the new one.
    public static void MigrateLegacyDir()
    {
        try
        {
            // Legacy dir already gone (migrated) — nothing to do, path resolution is unchanged.
            if (!Directory.Exists(LegacyDir)) return;

            if (!Directory.Exists(Dir))
            {
                // Directory.Move needs Dir absent, so this path runs only before Dir exists.
                Directory.Move(LegacyDir, Dir);
                return;
            }

            // Both exist: never clobber what's already in Blask\. Copy any legacy files that
            // don't exist there yet.
            foreach (var file in Directory.GetFiles(LegacyDir))
            {
                // Only top-level files are copied. The legacy dir stays in place, so this branch
                // runs on every launch but copies nothing new.
                var dest = Path.Combine(Dir, Path.GetFileName(file));
                if (!File.Exists(dest)) File.Copy(file, dest);
            }
        }
        catch
        {
            // Retry once, then give up — don't block startup over a migration failure.
            try
            {
                // The fallback copies instead of moving and still never overwrites a file already
                // in Dir. A second failure is swallowed.
                Directory.CreateDirectory(Dir);
                foreach (var file in Directory.GetFiles(LegacyDir))
                {
                    var dest = Path.Combine(Dir, Path.GetFileName(file));
                    if (!File.Exists(dest)) File.Copy(file, dest);
                }
            }
            catch { }
        }
    }
}
