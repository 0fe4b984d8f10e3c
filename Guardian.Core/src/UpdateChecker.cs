// The ordering of the tests is load-bearing: the dev-build skip has to come
// BEFORE the comparison, because "no version code" must not be readable as
// "an ancient version, please update".

using System.Text.Json.Serialization;

namespace Guardian.Core;

public sealed class ReleaseInfo
{
    // A well-formed response missing a field reads 0 / false / "" — it is never an error.
    [JsonPropertyName("version_code")]
    public int VersionCode { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("ed25519_sig")]
    public string Ed25519Sig { get; set; } = "";

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";

    // Strict `<` in the check: a build whose code equals this floor clears it.
    [JsonPropertyName("min_supported_version_code")]
    public int MinSupportedVersionCode { get; set; }

    // Decodes a release.json body, or returns null for any input it cannot read.
    public static ReleaseInfo? Parse(string json)
    {
        // The literal "null" also yields null, and every exception is swallowed, so callers see
        // only null for unreadable input.
        try { return System.Text.Json.JsonSerializer.Deserialize<ReleaseInfo>(json); }
        catch { return null; }
    }
}

public static class UpdateChecker
{
    // A dev build has no version code to compare, so the check is skipped.
    public static UpdateDecision Decide(int? currentVersionCode, ReleaseInfo info)
    {
        // A null code means a dev build, and this must return before any comparison so it is never
        // read as very old.
        if (currentVersionCode is not int current) return UpdateDecision.SkipDevBuild;

        // Equal codes count as up to date, and this returns before the floor test. Current 5,
        // release 5, floor 7 gives UpToDate.
        if (info.VersionCode <= current)   return UpdateDecision.UpToDate;

        // Two ways to fire: the mandatory flag, or a device below the minimum
        // supported code. Every build whose code EQUALS the floor clears it.
        if (info.Mandatory)                 return UpdateDecision.Required;
        // The floor is only consulted when a newer release exists. Current 4, release 6, floor 5
        // gives Required.
        if (current < info.MinSupportedVersionCode) return UpdateDecision.Required;   // mandatory enforcement

        return UpdateDecision.Available;
    }
}
