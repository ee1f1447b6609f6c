using System.Reflection;

namespace HetznerBackup.Core;

/// <summary>What this build calls itself.</summary>
public static class BuildInfo
{
    /// <summary>
    /// The assembly's informational version without the "+commit" suffix the SDK appends, e.g.
    /// "1.2.0" for "1.2.0+3f2a9c1". The worker, the app and the updater are built together, so
    /// they all report the same value.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(BuildInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            return plus >= 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
