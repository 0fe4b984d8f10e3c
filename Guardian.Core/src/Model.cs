using System.Text.Json.Serialization;

namespace Guardian.Core;

/// <summary>Display titles and curated hosts-file sources for the block categories.</summary>
public static class BlockCategoryExtensions
{
    /// <summary>
    /// Values not listed fall back to the enum's own name.
    /// </summary>
    public static string Title(this BlockCategory c) => c switch
    {
        BlockCategory.Adult => "Adult content",
        BlockCategory.Gambling => "Gambling",
        BlockCategory.Social => "Social media",
        BlockCategory.FakeNews => "Fake news",
        _ => c.ToString(),
    };

    /// <summary>
    /// Any category not listed gets the adult-content list.
    /// </summary>
    public static string CuratedUrl(this BlockCategory c)
    {
        const string baseUrl = "https://relay-project.example/storage/v1/object/public/blocklists/alternates/";
        return c switch
        {
            BlockCategory.Adult => baseUrl + "porn-only/hosts",
            BlockCategory.Gambling => baseUrl + "gambling-only/hosts",
            BlockCategory.Social => baseUrl + "social-only/hosts",
            BlockCategory.FakeNews => baseUrl + "fakenews-only/hosts",
            _ => baseUrl + "porn-only/hosts",
        };
    }

    /// <summary>
    /// Categories switched on when nothing else is chosen.
    /// </summary>
    public static readonly BlockCategory[] DefaultsOn = [BlockCategory.Adult];
}

/// <summary>An app to block: where it lives, who signed it and what it's called.</summary>
public sealed class BlockedApp
{
    /// <summary>The executable's path.</summary>
    public string Path { get; set; } = "";
    /// <summary>Whoever signed its code.</summary>
    public string Publisher { get; set; } = "";
    /// <summary>The PE version block's original filename.</summary>
    public string OriginalFilename { get; set; } = "";
    /// <summary>The app's display name.</summary>
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
}

/// <summary>The choices made at install time.</summary>
public sealed class InstallSettings
{
    /// <summary>
    /// The spread copies DefaultsOn into a new list, so editing the settings never changes the
    /// shared array.
    /// </summary>
    public List<BlockCategory> Categories { get; set; } = [.. BlockCategoryExtensions.DefaultsOn];
    public GuardianMode Mode { get; set; }
    public bool RemoteGuardian { get; set; }
    /// <summary>
    /// Defaults to 48 hours.
    /// </summary>
    public int CoolingOffHours { get; set; } = 48;
    public bool ConfigureFirefox { get; set; } = true;
    public bool EnableHttpsBlockPage { get; set; } = true;
}

/// <summary>How an unlock attempt currently stands.</summary>
public sealed class UnlockState
{
    public UnlockPhase Phase { get; set; }
    public int MinutesRemaining { get; set; }
}

/// <summary>Optional partner notifications, sent through the relay, a webhook or
/// SMTP email.</summary>
public sealed class NotifySettings
{
    public string? PartnerLabel { get; set; }

    public string? WebhookUrl { get; set; }
    public string? SmtpHost { get; set; }
    /// <summary>
    /// Defaults to port 587 with SSL on.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseSsl { get; set; } = true;
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? EmailFrom { get; set; }
    public string? EmailTo { get; set; }

    public string? RelayUrl { get; set; } = "https://relay-project.example/functions/v1";
    public string? RelayDeviceId { get; set; }
    public string? RelayDeviceToken { get; set; }

    /// <summary>Which guardians of this account receive alerts.</summary>
    public List<RelayPartner> RelayPartners { get; set; } = [];

    // Enabled: any channel is set up; RelayEnrolled: the device holds a relay token.
    [JsonIgnore] public bool Enabled => !string.IsNullOrWhiteSpace(RelayDeviceToken) || !string.IsNullOrWhiteSpace(WebhookUrl) || (!string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(EmailTo));
    /// <summary>
    /// Both flags are computed and marked JsonIgnore, so they are never written or read back.
    /// </summary>
    [JsonIgnore] public bool RelayEnrolled => !string.IsNullOrWhiteSpace(RelayDeviceToken);
}

/// <summary>A guardian of the account, for notification routing: an email and
/// a role.</summary>
public sealed class RelayPartner
{
    public string Email { get; set; } = "";
    /// <summary>
    /// New partners default to the "guardian" role.
    /// </summary>
    public string Role { get; set; } = "guardian";
    /// <summary>Whether the guardian has confirmed the invite.</summary>
    public bool Verified { get; set; }
}

public sealed class GuardianStatus
{
    public bool Installed { get; set; }
    public string? Version { get; set; }
    public bool ServiceRunning { get; set; }
    public bool HttpPageRunning { get; set; }
    public bool HttpsPageRunning { get; set; }
    public bool HostsApplied { get; set; }
    public int BlockedDomainCount { get; set; }
    public bool CaTrusted { get; set; }
    public bool AdBlockEnabled { get; set; }
    public bool SafeSearchEnabled { get; set; }
    public bool NotifyConfigured { get; set; }
    /// <summary>This device is enrolled with the relay.</summary>
    public bool RelayEnrolled { get; set; }
    public bool DohFirewallActive { get; set; }
    public bool DnsRedirected { get; set; }
    public bool BrowserDohDisabled { get; set; }
    /// <summary>Whether AI agents are currently blocked; null when not known.</summary>
    public bool? AiAgentsBlocked { get; set; }
    public bool PasswordPending { get; set; }
    public string? LocalEntryUntil { get; set; }
    public PauseStatus? Pause { get; set; }
    public GuardianMode AccountabilityMode { get; set; }
    public RemovalRequestInfo? RemovalRequest { get; set; }
    /// <summary>Whether YouTube comments are shown.</summary>
    public bool YouTubeCommentsOn { get; set; } = true;
    public UnlockState Unlock { get; set; } = new();
    public EngineMode Mode { get; set; } = EngineMode.DnsProxy;
    /// <summary>
    /// Defaults to "off" until a state is reported.
    /// </summary>
    public string WebsiteFilterState { get; set; } = "off";
    /// <summary>Which guardians of this account receive alerts.</summary>
    public List<RelayPartner> RelayPartners { get; set; } = [];
    /// <summary>How many apps are blocked.</summary>
    public int BlockedAppCount { get; set; }
}

/// <summary>A pause window, as ISO-8601 UTC start and end.</summary>
public sealed class PauseStatus
{
    public string StartUtc { get; set; } = "";
    public string EndUtc { get; set; } = "";
}

/// <summary>
/// What a partner pull reply carries: a local entry stamp, a grant's digest and
/// its delay. Each is null when the reply didn't hold it in the expected shape.
/// </summary>
public sealed record PartnerPullReply(string? LocalEntryUntil, string? Digest, int? DelayHours)
{
    /// <summary>Whether the reply carried a grant.</summary>
    public bool Ready => Digest is not null;

    /// <summary>A reply's fields; rejects JSON that parses but isn't an object, and values of the wrong type.</summary>
    public static PartnerPullReply Parse(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                // JSON that parses but isn't an object yields all three fields as null.
                return new(null, null, null);
            }

            // The stamp is kept as the original string, and only when it parses as a date.
            var until = root.TryGetProperty("local_entry_until", out var untilElement)
                && untilElement.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(untilElement.GetString(), out _)
                    ? untilElement.GetString()
                    : null;

            string? digest = null;
            // A digest needs "ready" to be the JSON literal true, not the string "true", and
            // "hash" to be exactly 64 lowercase hex characters. Otherwise Ready is false.
            if (
                root.TryGetProperty("ready", out var readyElement)
                && readyElement.ValueKind == System.Text.Json.JsonValueKind.True
                && root.TryGetProperty("hash", out var hashElement)
                && hashElement.ValueKind == System.Text.Json.JsonValueKind.String
                && System.Text.RegularExpressions.Regex.IsMatch(hashElement.GetString() ?? "", "^[0-9a-f]{64}$")
            )
            {
                digest = hashElement.GetString();
            }

            // Bounded to 1..168 hours so a hostile reply can't stretch the delay.
            int? delay = root.TryGetProperty("delay_hours", out var delayElement)
                && delayElement.ValueKind == System.Text.Json.JsonValueKind.Number
                && delayElement.TryGetInt32(out var hours) && hours is >= 1 and <= 168
                    ? hours
                    : null;

            return new(until, digest, delay);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated the same as an empty reply, never thrown.
            return new(null, null, null);
        }
    }
}

/// <summary>A stored salted password hash. Shared so the code that writes the
/// password and the code that checks it agree on the format.</summary>
public sealed class PartnerSecret(string salt, string hash) : IEquatable<PartnerSecret>
{
    public string Salt { get; } = salt;
    public string Hash { get; } = hash;

    /// <summary>A single-round SHA-256 over the salt followed by the password,
    /// as lowercase hex.</summary>
    public static string Digest(string password, string salt) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt + password))).ToLowerInvariant();

    /// <summary>
    /// Passing the stored salt reproduces the stored hash for the same password. Without one, a
    /// fresh salt is drawn.
    /// </summary>
    public static PartnerSecret Make(string password, string? salt = null)
    {
        salt ??= RandomSalt();
        return new PartnerSecret(salt, Digest(password, salt));
    }

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters.
    /// </summary>
    public static string RandomSalt() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Reads "salt:hash". Null for anything that isn't that shape, and
    /// the caller decides what no password is allowed to mean.</summary>
    public static PartnerSecret? FromFileContents(string fileContents)
    {
        // The text splits at the first colon: "ab12:ff00" gives salt "ab12" and hash "ff00". A
        // missing colon, a leading colon or a trailing colon all give null.
        var text = fileContents.Trim();
        var colon = text.IndexOf(':');
        if (colon <= 0 || colon == text.Length - 1)
        {
            return null;
        }

        var salt = text[..colon];
        var hash = text[(colon + 1)..];
        return salt.Length == 0 || hash.Length == 0 ? null : new PartnerSecret(salt, hash);
    }

    /// <summary>The "salt:hash" file contents, in the order FromFileContents reads back.</summary>
    public string FileContents => Salt + ":" + Hash;

    /// <summary>
    /// The attempt is hashed with the stored salt, then the two digests are compared.
    /// </summary>
    public bool Verify(string attempt) => Guardian.Core.PartnerSecret.ConstantTimeEquals(Guardian.Core.PartnerSecret.Digest(attempt, Salt), Hash);

    /// <summary>Constant-time string equality over the UTF-8 bytes.</summary>
    internal static bool ConstantTimeEquals(string a, string b)
    {
        var x = System.Text.Encoding.UTF8.GetBytes(a);
        var y = System.Text.Encoding.UTF8.GetBytes(b);
        // The loop runs over a's length only. A length mismatch is folded into diff, so strings of
        // different lengths never compare equal.
        var diff = x.Length ^ y.Length;
        for (var i = 0; i < x.Length; i++)
        {
            // When b is shorter, the index wraps to 0, so b is never read past its end.
            diff |= x[i] ^ (y.Length == 0 ? 0 : y[i < y.Length ? i : 0]);
        }

        // An empty b never compares equal, even to an empty a.
        return diff == 0 && y.Length != 0;
    }

    public bool Equals(PartnerSecret? other) =>
        other is not null && Salt == other.Salt && Hash == other.Hash;

    public override bool Equals(object? obj) => Equals(obj as PartnerSecret);

    public override int GetHashCode() => HashCode.Combine(Salt, Hash);
}
