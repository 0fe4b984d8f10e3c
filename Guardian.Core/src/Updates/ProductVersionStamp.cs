using System.Reflection;

namespace Guardian.Core.Updates;

/// <summary>
/// Product versions compared as three parts (major.minor.build): a missing build is 0, a revision
/// and any "-prerelease" or "+metadata" suffix are ignored.
/// </summary>
public static class ProductVersionStamp
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string core = text.Trim().TrimStart('v', 'V');
        int cut = core.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0)
        {
            core = core[..cut];
        }

        if (!Version.TryParse(core, out var parsed))
        {
            return false;
        }

        version = parsed;
        return true;
    }

    public static string ToThreePart(Version version) =>
        $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

    public static bool IsSameRelease(string? a, string? b) =>
        TryParse(a, out var x) && TryParse(b, out var y) && ThreePart(x) == ThreePart(y);

    /// <summary>True when available is strictly newer than current and not below the floor.</summary>
    public static bool IsUpgrade(string? available, string? current, Version floor) =>
        TryParse(available, out var next) && TryParse(current, out var running)
        && ThreePart(next) > ThreePart(running) && ThreePart(next) >= ThreePart(floor);

    public static string FromAssembly(Assembly assembly)
    {
        string? text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (TryParse(text, out var version) || TryParse(assembly.GetName().Version?.ToString(), out version))
        {
            return ToThreePart(version);
        }

        return "0.0.0";
    }

    private static Version ThreePart(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
