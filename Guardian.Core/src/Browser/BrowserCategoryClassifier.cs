/*
 * Maps a browser URL and page title to a BrowserCategory with a confidence and a match-method
 * label, then turns that result into a SecurityEvent. Classify tries three sources in order: the
 * configured domain patterns against the normalized host, then a caller-supplied hint, then title
 * phrases (only when no host could be read). If none applies, it falls back to General at 0.5.
 * TryGetHost and IsFinancial are also used by BrowserGuardEvaluator.
 */
using Guardian.Core.Events;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using System.Diagnostics.CodeAnalysis;

namespace Guardian.Core.Browser;

/// <summary>
/// Domain/title browser category classifier.
/// </summary>
public sealed class BrowserCategoryClassifier
{
    /// <summary>
    /// Phrases are matched as whole words against the lowercased title in array order, and the
    /// first qualifying hit wins, so order matters only when a title contains phrases from two
    /// categories.
    /// </summary>
    private static readonly (string Phrase, BrowserCategory Category)[] TitleHeuristics =
    [
        ("chase", BrowserCategory.Banking),
        ("bank of america", BrowserCategory.Banking),
        ("wellsfargo", BrowserCategory.Banking),
        ("wells fargo", BrowserCategory.Banking),
        ("capital one", BrowserCategory.Banking),
        ("citibank", BrowserCategory.Banking),
        ("online banking", BrowserCategory.Banking),
        ("internet banking", BrowserCategory.Banking),
        ("hsbc", BrowserCategory.Banking),
        ("barclays", BrowserCategory.Banking),
        ("lloyds", BrowserCategory.Banking),
        ("natwest", BrowserCategory.Banking),
        ("santander", BrowserCategory.Banking),
        ("rbc royal", BrowserCategory.Banking),
        ("td bank", BrowserCategory.Banking),
        ("scotiabank", BrowserCategory.Banking),
        ("commonwealth bank", BrowserCategory.Banking),
        ("westpac", BrowserCategory.Banking),
        ("revolut", BrowserCategory.Payment),
        ("monzo", BrowserCategory.Banking),
        ("coinbase", BrowserCategory.Crypto),
        ("binance", BrowserCategory.Crypto),
        ("kraken", BrowserCategory.Crypto),
        ("crypto.com", BrowserCategory.Crypto),
        ("paypal", BrowserCategory.Payment),
        ("venmo", BrowserCategory.Payment),
        ("cash app", BrowserCategory.Payment),
        ("gift card", BrowserCategory.GiftCard),
        ("giftcard", BrowserCategory.GiftCard),
        ("robinhood", BrowserCategory.Financial),
        ("fidelity", BrowserCategory.Financial),
        ("schwab", BrowserCategory.Financial),
        ("etrade", BrowserCategory.Financial),
        ("vanguard", BrowserCategory.Financial),
    ];

    /// <summary>
    /// Entries are scanned in list order and the first one that matches and parses wins, so more
    /// specific patterns must come before broader ones.
    /// </summary>
    private readonly IReadOnlyList<DomainCategoryEntry> _domains;
    /// <summary>
    /// Names are compared case-insensitively with BrowserCategory.ToString(), adding to the
    /// built-in financial set in IsFinancial.
    /// </summary>
    private readonly HashSet<string> _financialCategories;

    public BrowserCategoryClassifier(
        IReadOnlyList<DomainCategoryEntry>? domainCategories = null,
        IReadOnlyList<string>? financialCategories = null)
    {
        // A null list disables domain matching, leaving the hint, title and default paths.
        _domains = domainCategories ?? Array.Empty<DomainCategoryEntry>();
        _financialCategories = new HashSet<string>(
            financialCategories ?? RiskConfigurationDefaults.FinancialCategories,
            StringComparer.OrdinalIgnoreCase);
    }

    public static BrowserCategoryClassifier FromBundle(IntelligenceBundle bundle) =>
        new(bundle.DomainCategories, bundle.Risk.FinancialCategories);

    public BrowserClassificationResult Classify(string? url, string? title, BrowserCategory? extensionHint = null)
    {
        var host = TryGetHost(url);
        if (!string.IsNullOrWhiteSpace(host))
        {
            var domainMatch = MatchDomain(host);
            if (domainMatch is not null)
            {
                // MatchDomain returns only category, confidence, method and host; the
                // with-expression copies the caller's url and title onto it.
                return domainMatch with { DomainHost = host, Url = url, Title = title };
            }
        }

        // A hint of Unknown is treated like no hint, so the title or default path runs instead.
        if (extensionHint is not null and not BrowserCategory.Unknown)
        {
            // Financial hints get 0.80 and other hints 0.55, both below the 0.85 or 0.90 given to
            // domain matches.
            var confidence = IsFinancial(extensionHint.Value) ? 0.80 : 0.55;
            return new BrowserClassificationResult(extensionHint.Value, confidence, "extension-hint", host, url, title);
        }

        // Title heuristics run only when no host was read. A readable host with no domain match
        // skips them, so a page on an unlisted domain titled "Chase login" stays General.
        if (string.IsNullOrWhiteSpace(host))
        {
            var titleMatch = MatchTitle(title);
            if (titleMatch is not null)
            {
                return titleMatch with { DomainHost = host, Url = url, Title = title };
            }
        }

        return new BrowserClassificationResult(BrowserCategory.General, 0.5, "default-general", host, url, title);
    }

    /// <summary>
    /// The five money categories are always financial; configured names can add others, e.g. a
    /// configured "ScarewareSuspect" would make that category financial too.
    /// </summary>
    public bool IsFinancial(BrowserCategory category) =>
        category is BrowserCategory.Banking or BrowserCategory.Crypto or BrowserCategory.Payment or BrowserCategory.GiftCard or BrowserCategory.Financial
        || _financialCategories.Contains(category.ToString());

    public static string? TryGetHost(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim();
        if (TryHostFromAbsolute(trimmed, out var host))
        {
            return host;
        }

        if (trimmed.Contains(' ') || trimmed.Contains('\t') || trimmed.Contains("://", StringComparison.Ordinal))
        {
            return null;
        }

        // These schemes carry no web host and are rejected before the https prefix is tried.
        if (trimmed.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return TryHostFromAbsolute("https://" + trimmed, out host) ? host : null;
    }

    private static bool TryHostFromAbsolute(string text, [NotNullWhen(true)] out string? host)
    {
        host = string.Empty;
        // IP literals fail the Dns host-type check, so numeric hosts never classify by domain.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not "http" and not "https"
            || uri.HostNameType != UriHostNameType.Dns
            || string.IsNullOrWhiteSpace(uri.IdnHost))
        {
            return false;
        }

        // Single-label hosts such as "localhost" are rejected.
        if (!uri.IdnHost.Contains('.'))
        {
            return false;
        }

        // IdnHost is the punycode form, so Unicode hosts are compared with patterns in ASCII.
        host = uri.IdnHost.ToLowerInvariant();
        return true;
    }

    private BrowserClassificationResult? MatchDomain(string host)
    {
        foreach (var entry in _domains)
        {
            if (string.IsNullOrWhiteSpace(entry.HostPattern) || string.IsNullOrWhiteSpace(entry.Category))
            {
                continue;
            }

            // An entry whose category isn't a BrowserCategory name is skipped and later entries
            // are still tried.
            if (!HostMatches(host, entry.HostPattern) || !TryParseCategory(entry.Category, out var category))
            {
                continue;
            }

            // Gives 0.90 when the host equals the bare pattern (leading '*' and '.' removed) and
            // 0.85 for a subdomain hit. With "*.bank.com", host "bank.com" gives 0.90 and
            // "login.bank.com" gives 0.85.
            var isExactOrSuffix = host.Equals(entry.HostPattern.Trim().TrimStart('*', '.').ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            var confidence = isExactOrSuffix ? 0.90 : 0.85;
            return new BrowserClassificationResult(category, confidence, "domain-pattern", host);
        }

        return null;
    }

    /// <summary>
    /// Uses an ordinal search, so the caller must lowercase the text. A boundary is any non-letter,
    /// non-digit character or the string edge.
    /// </summary>
    private static bool ContainsWholePhrase(string text, string phrase)
    {
        var index = 0;
        while ((index = text.IndexOf(phrase, index, StringComparison.Ordinal)) >= 0)
        {
            var leftOk = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            var end = index + phrase.Length;
            var rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (leftOk && rightOk)
            {
                return true;
            }

            // Steps one character past a rejected hit so later occurrences are still checked. In
            // "chaser chase", the first hit fails on 'r' and the second succeeds.
            index++;
        }

        return false;
    }

    private BrowserClassificationResult? MatchTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var lower = title.ToLowerInvariant();
        foreach (var (phrase, category) in TitleHeuristics)
        {
            if (!ContainsWholePhrase(lower, phrase))
            {
                continue;
            }

            // Only financial or scareware categories yield a title result; a hit that fails this
            // check doesn't end the scan.
            if (IsFinancial(category) || category == BrowserCategory.ScarewareSuspect)
            {
                // Title matches get a fixed 0.70, below domain matches; Classify then adds url and
                // host.
                return new BrowserClassificationResult(category, 0.70, "title-heuristic", Title: title);
            }
        }

        return null;
    }

    /// <summary>
    /// Patterns "*.x", ".x" and bare "x" all match x itself and any subdomain on a label boundary:
    /// "*.bank.com" matches "a.bank.com" but not "mybank.com".
    /// </summary>
    public static bool HostMatches(string host, string pattern)
    {
        var normalized = pattern.Trim().ToLowerInvariant();
        var normalizedHost = host.Trim().ToLowerInvariant();
        if (normalized.StartsWith("*.", StringComparison.Ordinal))
        {
            var suffix = normalized[2..];
            return normalizedHost.Equals(suffix, StringComparison.Ordinal) || normalizedHost.EndsWith("." + suffix, StringComparison.Ordinal);
        }

        if (normalized.StartsWith('.'))
        {
            return normalizedHost.EndsWith(normalized, StringComparison.Ordinal) || normalizedHost.Equals(normalized.TrimStart('.'), StringComparison.Ordinal);
        }

        return normalizedHost.Equals(normalized, StringComparison.Ordinal) || normalizedHost.EndsWith("." + normalized, StringComparison.Ordinal);
    }

    public static bool TryParseCategory(string value, out BrowserCategory category) =>
        Enum.TryParse(value, ignoreCase: true, out category);

    public static SecurityEvent ToSecurityEvent(
        BrowserClassificationResult result,
        DateTimeOffset occurredAt,
        DateTimeOffset observedAt,
        Guid? eventId = null)
    {
        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["category"] = result.Category.ToString(),
            ["matchMethod"] = result.MatchMethod,
        };

        // domainHost is added only when present, so title-based results carry just category and
        // matchMethod.
        if (!string.IsNullOrWhiteSpace(result.DomainHost))
        {
            details["domainHost"] = result.DomainHost;
        }

        // The event type depends only on the five fixed money categories, not on the configured
        // names that IsFinancial also consults.
        var eventType = result.Category is BrowserCategory.Banking or BrowserCategory.Crypto or BrowserCategory.Payment
            or BrowserCategory.GiftCard or BrowserCategory.Financial
            ? "FinancialCategoryObserved"
            : "BrowserCategoryObserved";

        return new SecurityEvent(
            eventId ?? Guid.NewGuid(),
            eventType,
            occurredAt,
            observedAt,
            "browser-nativehost",
            result.Confidence,
            Metadata: details);
    }
}
