using Guardian.Core.Models;

namespace Guardian.Core.Trust;

/// <summary>
/// Trust-grant matching for active remote sessions.
///
/// An active tool-level grant does not suppress interruption for
/// unknown remote sessions. A session is fully trusted only when a
/// <see cref="TrustGrantKind.TrustedSupportSession"/> grant exists with enough
/// bound identity (not merely a Fluent GUID ToolId, path + wildcard signer).
/// </summary>
public static class SessionTrustMatcher
{
    /// <summary>
    /// Compared ignoring case. This tool ID switches grants to the observation-key rule instead of
    /// the bound-identity rule.
    /// </summary>
    private const string UnknownRemoteSessionToolId = "unknown-remote-session";

    /// <summary>
    /// Builds a stable executable identity for policy keys. Prefer the file
    /// hash when present so grants match the same binary regardless of cwd.
    /// </summary>
    public static string BuildExecutableIdentity(
        string? executablePath = null,
        string? signer = null,
        string? fileHashSha256 = null)
    {
        // A file hash outranks path and signer, so the same binary keys the same from any
        // location. Hex is lowercased so case alone never splits keys: " AB12 " becomes
        // "sha256:ab12".
        if (!string.IsNullOrWhiteSpace(fileHashSha256))
        {
            return $"sha256:{fileHashSha256.Trim().ToLowerInvariant()}";
        }

        var normalizedPath = NormalizePath(executablePath);
        // The signer is trimmed but keeps its case. Matching later ignores case anyway.
        var normalizedSigner = string.IsNullOrWhiteSpace(signer) ? null : signer.Trim();

        if (normalizedSigner is not null && normalizedPath is not null)
        {
            // Example: signer "Vendor" with path "C:/Tools/X.exe" gives
            // "signer:Vendor|path:c:\tools\x.exe".
            return $"signer:{normalizedSigner}|path:{normalizedPath}";
        }

        if (normalizedPath is not null)
        {
            return $"path:{normalizedPath}";
        }

        if (normalizedSigner is not null)
        {
            return $"signer:{normalizedSigner}";
        }

        // "unknown" is read as a wildcard by IsWildcardExecutable and by the executable check in
        // Matches. A grant carrying it matches any executable.
        return "unknown";
    }

    /// <summary>
    /// Classifies a stronger user grant by how much identity it binds.
    /// </summary>
    public static TrustGrantKind ClassifyGrantKind(TrustedSessionIdentity grant)
    {
        // Unknown remote sessions skip HasEnoughBoundIdentity. They need an observation key plus
        // one stable dimension, and the executable is not counted.
        if (IsUnknownRemoteSession(grant.ToolId))
        {
            return MeetsUnknownRemoteSessionTrustRule(grant)
                ? TrustGrantKind.TrustedSupportSession
                : TrustGrantKind.TrustedTool;
        }

        return HasEnoughBoundIdentity(grant)
            ? TrustGrantKind.TrustedSupportSession
            : TrustGrantKind.TrustedTool;
    }

    /// <summary>
    /// True when the grant binds a concrete executable + at least one other
    /// stable dimension (partner, device, or user), or at least two of those
    /// dimensions — not a GUID-only tool ID.
    /// </summary>
    public static bool HasEnoughBoundIdentity(TrustedSessionIdentity grant)
    {
        var hasExecutable = !IsWildcardExecutable(grant.ExecutableIdentity);
        var hasPartner = !string.IsNullOrWhiteSpace(grant.PartnerId);
        var hasDevice = !string.IsNullOrWhiteSpace(grant.DeviceFingerprint);
        var hasUser = !string.IsNullOrWhiteSpace(grant.UserSid);

        // Examples: wildcard executable with partner and user gives 2, so true. Concrete
        // executable alone gives 0, so false.
        var secondaryCount = (hasPartner ? 1 : 0) + (hasDevice ? 1 : 0) + (hasUser ? 1 : 0);

        // Path alone is paranoia, not protection. Path + another dimension is the minimum.
        if (hasExecutable && secondaryCount >= 1)
        {
            return true;
        }

        if (secondaryCount >= 2)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unknown-remote grants need an observation key plus at least one bound
    /// stable identity (user, device, or partner).
    /// </summary>
    public static bool MeetsUnknownRemoteSessionTrustRule(TrustedSessionIdentity grant)
    {
        // Without an observation key the grant is never a support session here, whatever else it
        // binds.
        if (string.IsNullOrWhiteSpace(grant.ObservationKey))
        {
            return false;
        }

        var hasStableDimension = !string.IsNullOrWhiteSpace(grant.UserSid)
            || !string.IsNullOrWhiteSpace(grant.DeviceFingerprint)
            || !string.IsNullOrWhiteSpace(grant.PartnerId);

        return hasStableDimension;
    }

    public static bool Matches(
        TrustedSessionIdentity grant,
        string toolId,
        string executableIdentity,
        string? partnerId,
        string? deviceFingerprint,
        string? userSid,
        DateTimeOffset now,
        string? observationKey = null)
    {
        // Inactive grants are rejected before any identity comparison.
        if (!grant.IsActive(now))
        {
            return false;
        }

        if (!string.Equals(grant.ToolId, toolId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A grant with an observation key matches only that observation. A grant without one
        // matches any observation, including none.
        if (!string.IsNullOrWhiteSpace(grant.ObservationKey))
        {
            if (string.IsNullOrWhiteSpace(observationKey)
                || !string.Equals(grant.ObservationKey, observationKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Only the executable accepts the literal "unknown" as a wildcard. For partner, device and
        // user, "unknown" must match the observed value.
        if (!WildcardOrEqual(grant.ExecutableIdentity, executableIdentity, allowUnknownGrant: true))
        {
            return false;
        }

        // A blank grant dimension matches anything. A bound one fails when the observation lacks
        // that dimension.
        if (!WildcardOrEqual(grant.PartnerId, partnerId))
        {
            return false;
        }

        if (!WildcardOrEqual(grant.DeviceFingerprint, deviceFingerprint))
        {
            return false;
        }

        if (!WildcardOrEqual(grant.UserSid, userSid))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any active matching grant yields <see cref="SessionTrustState.Trusted"/>
    /// for suppression purposes (tool-level paths preserved).
    /// </summary>
    public static SessionTrustState Evaluate(
        IEnumerable<TrustedSessionIdentity> grants,
        string toolId,
        string executableIdentity,
        string? partnerId,
        string? deviceFingerprint,
        string? userSid,
        DateTimeOffset now,
        string? observationKey = null)
    {
        // Any match counts, including tool-level grants. Use IsFullyTrustedSupportSession where a
        // support-session grant is required.
        return EvaluateMatch(grants, toolId, executableIdentity, partnerId, deviceFingerprint, userSid, now, observationKey) is null
            ? SessionTrustState.Untrusted
            : SessionTrustState.Trusted;
    }

    /// <summary>
    /// Highest <see cref="TrustGrantKind"/> among matching grants, or null when
    /// none match. <see cref="TrustGrantKind.TrustedSupportSession"/> outranks
    /// <see cref="TrustGrantKind.TrustedTool"/>.
    /// </summary>
    public static TrustGrantKind? EvaluateGrantKind(
        IEnumerable<TrustedSessionIdentity> grants,
        string toolId,
        string executableIdentity,
        string? partnerId,
        string? deviceFingerprint,
        string? userSid,
        DateTimeOffset now,
        string? observationKey = null)
    {
        TrustGrantKind? best = null;

        foreach (var grant in grants)
        {
            if (!Matches(grant, toolId, executableIdentity, partnerId, deviceFingerprint, userSid, now, observationKey))
            {
                continue;
            }

            var kind = ClassifyGrantKind(grant);
            // Ranking uses the enum's numeric order, so TrustedSupportSession must stay above
            // TrustedTool. On ties the earliest matching grant is kept.
            if (best is null || kind > best.Value)
            {
                best = kind;
            }
        }

        return best;
    }

    /// <summary>Highest-kind matching grant record, when any exist.</summary>
    public static TrustedSessionIdentity? EvaluateMatch(
        IEnumerable<TrustedSessionIdentity> grants,
        string toolId,
        string executableIdentity,
        string? partnerId,
        string? deviceFingerprint,
        string? userSid,
        DateTimeOffset now,
        string? observationKey = null)
    {
        TrustedSessionIdentity? best = null;
        // This seed is never compared before the first match, because that match is taken through
        // `best is null`.
        var bestKind = TrustGrantKind.TrustedTool;

        foreach (var grant in grants)
        {
            if (!Matches(grant, toolId, executableIdentity, partnerId, deviceFingerprint, userSid, now, observationKey))
            {
                continue;
            }

            var kind = ClassifyGrantKind(grant);
            if (best is null || kind > bestKind)
            {
                best = grant;
                bestKind = kind;
            }
        }

        return best;
    }

    public static bool IsTrusted(
        IEnumerable<TrustedSessionIdentity> grants,
        string toolId,
        string? executableIdentity = null,
        string? partnerId = null,
        string? deviceFingerprint = null,
        string? userSid = null,
        DateTimeOffset? now = null,
        string? observationKey = null)
    {
        // `now` defaults to UTC now, so grant expiry is judged at call time.
        return Evaluate(
            grants,
            toolId,
            executableIdentity,
            partnerId,
            deviceFingerprint,
            userSid,
            now ?? DateTimeOffset.UtcNow,
            observationKey) == SessionTrustState.Trusted;
    }

    /// <summary>
    /// True only when a matching support-session grant exists with enough bound
    /// identity to suppress interruption for unknown remote sessions.
    /// </summary>
    public static bool IsFullyTrustedSupportSession(
        IEnumerable<TrustedSessionIdentity> grants,
        string toolId,
        string? executableIdentity = null,
        string? partnerId = null,
        string? deviceFingerprint = null,
        string? userSid = null,
        DateTimeOffset? now = null,
        string? observationKey = null)
    {
        return EvaluateGrantKind(
                grants,
                toolId,
                executableIdentity,
                partnerId,
                deviceFingerprint,
                userSid,
                now ?? DateTimeOffset.UtcNow,
                observationKey) is TrustGrantKind.TrustedSupportSession;
    }

    /// <summary>
    /// Minimum standard for creating a persisted grant from doctor/session UX.
    /// Unknown remote sessions require a support-session grant with an observation
    /// key; other tools may use tool-level grants.
    /// </summary>
    public static bool AllowsTrustGrant(
        string toolId,
        TrustGrantKind grantKind,
        string? observationKey)
    {
        // Tools other than the unknown remote session are always allowed, at either grant kind.
        if (!IsUnknownRemoteSession(toolId))
        {
            return true;
        }

        if (grantKind != TrustGrantKind.TrustedSupportSession)
        {
            return false;
        }

        // This overload checks only the observation key. The record overload also needs a stable
        // user, device or partner dimension.
        return !string.IsNullOrWhiteSpace(observationKey);
    }

    /// <summary>
    /// Validates a grant record against observation binding and identity rules.
    /// </summary>
    public static bool AllowsTrustGrant(TrustedSessionIdentity grant)
    {
        if (!IsUnknownRemoteSession(grant.ToolId))
        {
            return true;
        }

        if (grant.GrantKind != TrustGrantKind.TrustedSupportSession)
        {
            return false;
        }

        return MeetsUnknownRemoteSessionTrustRule(grant);
    }

    private static bool IsUnknownRemoteSession(string toolId) =>
        string.Equals(toolId, UnknownRemoteSessionToolId, StringComparison.OrdinalIgnoreCase);

    private static bool IsWildcardExecutable(string? executableIdentity) =>
        string.IsNullOrWhiteSpace(executableIdentity)
        || executableIdentity.Equals("unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace-only grant values are wildcards. Otherwise both sides are trimmed and compared
    /// ignoring case.
    /// </summary>
    private static bool WildcardOrEqual(string? grantValue, string? observed, bool allowUnknownGrant = false)
    {
        if (string.IsNullOrWhiteSpace(grantValue))
        {
            return true;
        }

        if (allowUnknownGrant &&
            grantValue.Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(observed))
        {
            return false;
        }

        return string.Equals(grantValue.Trim(), observed.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Example: " C:/Program Files/X.EXE" becomes "c:\program files\x.exe", so slash direction
        // and case never split keys.
        return path.Trim().Replace('/', '\\').ToLowerInvariant();
    }
}
