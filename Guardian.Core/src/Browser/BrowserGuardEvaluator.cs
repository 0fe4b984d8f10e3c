/*
 * Combines category classification with alert-indicator matches to decide whether a browser page
 * is financial, looks like scareware, or should trigger evidence capture. Evaluate classifies the
 * URL, title and hint. It then runs AlertIndicatorMatcher over the host, URL, phone and a
 * title-plus-URL text, and replaces the category with ScarewareSuspect on a phone hit or a
 * fullscreen phrase hit. The static helpers decide which URLs and background tabs the caller feeds
 * into it.
 */
using Guardian.Core.Intelligence;
using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// Applies shared intelligence matching (scareware hosts, phones, phrases) on top of category classification.
/// </summary>
public sealed class BrowserGuardEvaluator
{
    /// <summary>Phrases that identify scareware-style tech-support pages.</summary>
    private static readonly string[] BuiltInScarewarePhrases =
    [
        "your pc is infected",
        "your computer is infected",
        "call microsoft support",
        "windows defender alert",
        "virus detected",
        "critical security alert",
    ];

    private readonly BrowserCategoryClassifier _classifier;
    private readonly IReadOnlyList<AlertIndicator> _indicators;

    public BrowserGuardEvaluator(
        BrowserCategoryClassifier? classifier = null,
        IReadOnlyList<AlertIndicator>? indicators = null)
    {
        // The defaults give a classifier with no domain table and no indicators, so only hints,
        // titles and built-in phrases can match.
        _classifier = classifier ?? new BrowserCategoryClassifier();
        _indicators = indicators ?? Array.Empty<AlertIndicator>();
    }

    public static BrowserGuardEvaluator FromBundle(IntelligenceBundle? bundle) =>
        bundle is null
            ? new BrowserGuardEvaluator()
            : new BrowserGuardEvaluator(BrowserCategoryClassifier.FromBundle(bundle), bundle.AlertIndicators);

    public BrowserGuardDecision Evaluate(
        string? url,
        string? pageTitle,
        bool isFullscreen,
        BrowserCategory? categoryHint = null,
        string? phone = null)
    {
        var classification = _classifier.Classify(url, pageTitle, categoryHint);
        var category = classification.Category;
        var host = classification.DomainHost ?? BrowserCategoryClassifier.TryGetHost(url);
        // Joining title and URL lets one phrase search cover both.
        var combined = $"{pageTitle}\n{url}";
        var matches = AlertIndicatorMatcher.FindMatches(_indicators, host, url, phone, phraseHaystack: combined);

        // A url-type indicator counts as a host match; either triggers evidence capture without
        // changing the category.
        var hostMatch = matches.Any(m => string.Equals(m.Type, "host", StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.Type, "url", StringComparison.OrdinalIgnoreCase));
        var phoneMatch = matches.Any(m => string.Equals(m.Type, "phone", StringComparison.OrdinalIgnoreCase));
        var phraseMatch = matches.Any(m => string.Equals(m.Type, "phrase", StringComparison.OrdinalIgnoreCase));
        // Phrase evidence counts only in fullscreen, while a phone indicator hit flags scareware
        // even in a normal window.
        var titleMatch = (phraseMatch || TitleLooksLikeScareware(pageTitle)) && isFullscreen;
        var scarewareMatch = phoneMatch || titleMatch;

        // Taken from the classified category before it may become ScarewareSuspect, so a bank page
        // showing an alert phone number stays financial.
        var financialMatch = _classifier.IsFinancial(category);
        // Precedence runs phone, then fullscreen phrase, then host/url indicator, then the
        // classifier's own method.
        var matchMethod = phoneMatch ? "alert-phone" : titleMatch ? "scareware-phrase" : hostMatch ? "alert-host" : classification.MatchMethod;
        var evidenceCapture = hostMatch || scarewareMatch;

        if (scarewareMatch)
        {
            category = BrowserCategory.ScarewareSuspect;
        }

        // A non-positive confidence is reported as 0.9.
        return new BrowserGuardDecision(
            category,
            host,
            scarewareMatch,
            financialMatch,
            evidenceCapture,
            classification.Confidence <= 0 ? 0.9 : classification.Confidence,
            matchMethod,
            isFullscreen);
    }

    /// <summary>True when Chromium metadata should carry a real URL (not navigation/search input).</summary>
    public static bool LooksLikeCommittedUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var uri = value.Trim();
        // Browser internal pages and the warning page rendered by this code's product are not real
        // navigations.
        if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || IsGuardianWarningPage(uri))
        {
            return false;
        }

        // A space with no scheme marks typed search text, e.g. "bank login".
        if (uri.Contains(' ') && !uri.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        if (Uri.TryCreate(uri, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "http" or "https")
        {
            return absolute.Host.Contains('.', StringComparison.Ordinal);
        }

        if (uri.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && uri.Length > 8)
        {
            return true;
        }

        // Bare forms need a dot, at least six characters and no trailing dot: "example.com"
        // passes, while "a.b" and "example." fail.
        return uri.Contains('.', StringComparison.Ordinal) && uri.Length >= 6 && !uri.EndsWith('.');
    }

    /// <summary>Guardian-rendered scareware page (file URL) must not count as the protected title source.</summary>
    public static bool IsGuardianWarningPage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();
        if (!trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only file URLs naming blocked.html count, so a web page with that name is still treated
        // as external.
        return trimmed.Contains("blocked.html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Built-in scareware markers only.</summary>
    public static bool TitleLooksLikeScareware(string? title) =>
        TitleMatchesScareware(title, null);

    /// <summary>
    /// True when a page title contains any known scareware phrase (built-in or sync bundle).
    /// </summary>
    public static bool TitleMatchesScareware(string? title, IEnumerable<string>? phrases = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var trimmed = title.Trim();
        // Uses a plain case-insensitive substring test, unlike the whole-word match in
        // BrowserCategoryClassifier, so a phrase inside a longer word still counts.
        if (BuiltInScarewarePhrases.Any(phrase =>
                trimmed.Contains(phrase, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // With no extra phrases only the built-in list applies, which TitleLooksLikeScareware
        // relies on.
        if (phrases is null)
        {
            return false;
        }

        foreach (var phrase in phrases)
        {
            // Blank bundle phrases are skipped and the rest are trimmed before the search.
            if (string.IsNullOrWhiteSpace(phrase))
            {
                continue;
            }

            if (trimmed.Contains(phrase.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Background tabs are included in detection scans only when fullscreen and matching known scareware phrases — never every pop-under.
    /// </summary>
    public static bool IncludeBackgroundTab(string? title, bool isFullscreen, IEnumerable<string>? phrases = null) =>
        isFullscreen && TitleMatchesScareware(title, phrases);
}
