namespace Guardian.Core.Presentation;

/// <summary>
/// Tells the account holder when Quasarex Guardian's Terms of Service have changed.
///
/// # What is fact and what this module claims
/// <c>/device/status</c> returns an <c>account_terms_version</c>, and only that, never
/// the terms themselves, a diff, or which clause moved.
/// So what this presents is the one thing the service does supply: that the terms now
/// on file for the account are not the ones the agent holds, and the date those terms
/// carry. No sentence below characterises what changed, because no sentence here
/// could be true.
///
/// Nothing in this type reads the clock, the registry, the network, or Windows APIs;
/// the caller supplies those values.
/// </summary>
public static class TermsOfService
{
    public const string TermsUrl = "https://quasarex.com/terms";
    public const string PrivacyUrl = "https://quasarex.com/privacy";

    /// <returns>
    /// The trimmed version, or <c>null</c> when there is none. Callers should treat
    /// an empty string and "no value" identically, in both directions.
    /// </returns>
    public static string Normalize(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }
        string trimmed = version.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// True when the account holder should be TOLD the terms have changed: both
    /// versions are known, they differ, and no notice has yet been shown for the
    /// version the service reports.
    /// </summary>
    /// <param name="agreedVersion">The version the agent holds as agreed.</param>
    /// <param name="serverVersion">The version <c>/device/status</c> returned.</param>
    /// <param name="alreadyShownVersion">The version a notice was last shown for.</param>
    public static bool ShouldNotify(string agreedVersion, string serverVersion, string alreadyShownVersion)
    {
        // Both sides are trimmed before comparing, so " v2 " and "v2" count as the same version.
        string server = Normalize(serverVersion);
        string agreed = Normalize(agreedVersion);

        // With no terms on file there is nothing to say.
        if (server == null || agreed == null)
        {
            // If either version is missing, nothing is announced, whichever one is absent.
            return false;
        }

        // Equal versions is the completely normal case: nothing changed, so
        // there is nothing to announce.
        if (string.Equals(server, agreed, StringComparison.Ordinal))
        {
            // The comparison is ordinal and case-sensitive, so "V2" against "v2" counts as a
            // change and is announced.
            return false;
        }

        // Shown once per version, not on every heartbeat.
        return !string.Equals(server, Normalize(alreadyShownVersion), StringComparison.Ordinal);
    }

    /// <summary>
    /// One sentence about what changed, naming the date when there is one to name.
    ///
    /// # Why a date and not a count of what changed
    /// "What changed" is a statement about the terms themselves, and those are not
    /// available here. The version is the only thing in hand, and it is enough to say
    /// something true: <c>2025-01-01</c> becomes "1 January 2025". The version
    /// string itself is an internal value and is not part of what the holder reads.
    /// </summary>
    public static string NoticeSentence(string version)
    {
        // The sentence is only dated when the version starts with a valid yyyy-MM-dd. Otherwise it
        // falls back to the undated sentence.
        if (TryVersionDate(version, out DateOnly date))
        {
            // Formatted in a pinned culture, not the current one.
            string formatted = date.ToString(
                "d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-GB"));
            return $"Quasarex Guardian's Terms of Service changed on {formatted}";
        }

        // A version with no date in it: still say that the terms changed, and say
        // nothing about what the asserted value means.
        return "Quasarex Guardian's Terms of Service changed";
    }

    /// <summary>
    /// The URL the "Read the terms" control should open.
    ///
    /// Falls back to the terms page when the service's own URL is unsafe or absent.
    /// A protection system with a button that opens something arbitrary is a button
    /// an attacker can aim, and "arbitrary" here includes every URL scheme the Windows
    /// shell will dispatch.
    /// </summary>
    public static string LinkUrl(string serverUrl)
    {
        // The URL is returned trimmed, the same string IsQuasarexHttps parsed, so surrounding
        // whitespace never reaches the shell.
        return IsQuasarexHttps(serverUrl) ? serverUrl.Trim() : TermsUrl;
    }

    /// <summary>
    /// HTTPS on Quasarex's own host, and nothing on another host's name.
    ///
    /// # Why the URL is CHECKED rather than forwarded
    /// The value comes over the wire from <c>/device/status</c>, and it could in
    /// principle name anywhere at all. The check excludes every
    /// URL NOT on Quasarex's host, including the lookalikes <c>quasarex.com.attacker.example</c>
    /// and <c>quasarex.community/terms</c>, which name Quasarex in the wrong place.
    /// </summary>
    public static bool IsQuasarexHttps(string url)
    {
        // Relative URLs fail here, so a path alone can never pass as a Quasarex link.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
        {
            return false;
        }
        // Only https passes. http and every other scheme fall back to TermsUrl.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // No userinfo: "https://evil.example@quasarex.com/" reads to a person as if it
        // named another host.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        // The host must match exactly. Any other subdomain or a lookalike suffix fails, and case
        // is ignored.
        return uri.Host.Equals("quasarex.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("www.quasarex.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the date at the start of a version, in the form <c>yyyy-MM-dd</c>,
    /// optionally followed by a <c>T</c> or a space.
    /// </summary>
    public static bool TryVersionDate(string version, out DateOnly date)
    {
        date = default;
        string trimmed = Normalize(version);
        // Fewer than ten characters cannot hold yyyy-MM-dd.
        if (trimmed == null || trimmed.Length < 10)
        {
            return false;
        }

        // The date is the first ten characters only when the eleventh is a date/time
        // separator. Anything else (e.g. an 11th digit) is not this date form.
        string candidate = trimmed[..10];
        // A version of exactly ten characters is accepted whole. Otherwise the tenth index must be
        // 'T' or a space, so a longer run of digits is rejected.
        if (trimmed.Length > 10 && trimmed[10] != 'T' && trimmed[10] != ' ')
        {
            return false;
        }

        // The format must match exactly under the invariant culture. An impossible date such as
        // month 13 fails and leaves date at default.
        return DateOnly.TryParseExact(
            candidate, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out date);
    }
}

/// <summary>
/// Everything the presentation layer needs about one terms change.
/// </summary>
public sealed record TermsChangeNotice(string Version, string Url, string Sentence);
