using System.Reflection;

namespace PhotoshopSlider;

public static class AppInfo
{
    // Reads the informational version with any "+metadata" suffix stripped; falls back to
    // the assembly Version attribute, else a constant.
    private static string ReadVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            var plus = info.IndexOf('+');
            // Drops build metadata, e.g. "1.4.2+abc123" becomes "1.4.2", so UpdateChecker can
            // parse it as a Version.
            return plus >= 0 ? info[..plus] : info;
        }
        // ToString(3) keeps major.minor.build.
        return asm.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    public static readonly string Version = ReadVersion();
}
