namespace Guardian.Cloud;

/// <summary>
/// Provider-neutral configuration for the optional online Cloud Guardian client.
///
/// <para>Default mode is <c>file</c>: no network, contract files under
/// <c>C:\ProgramData\QuasaRex\Guardian\cloud\</c>. Switching to a real
/// HTTPS base URL is a configuration change, not a code change — clients
/// call DTOs, not provider SDKs.</para>
/// </summary>
public sealed class CloudClientOptions
{
    /// <summary>"file" (default) or a future "https" mode.</summary>
    public string Mode { get; init; } = "file";

    /// <summary>
    /// <c>HttpClient</c> request timeout.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// HTTPS base URL. Required when <see cref="Mode"/> is not <c>file</c>.
    /// </summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Builds options from environment variables for the launcher:
    /// <c>GUARDIAN_CLOUD_MODE</c> (<c>file</c> or <c>https</c>) and
    /// <c>GUARDIAN_CLOUD_BASE_URL</c>. Defaults to <c>file</c> mode when unset.
    /// </summary>
    public static CloudClientOptions FromEnvironment()
    {
        // Only an unset variable falls back to file mode. A variable that is set but empty is kept
        // as is, because the fallback checks for null only.
        var mode = Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_MODE") ?? "file";
        var baseUrl = Environment.GetEnvironmentVariable("GUARDIAN_CLOUD_BASE_URL");
        // A blank or whitespace-only base URL is stored as null, so callers need only a null check
        // to tell that no URL was given.
        return new CloudClientOptions
        {
            Mode = mode,
            BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl,
        };
    }
}
