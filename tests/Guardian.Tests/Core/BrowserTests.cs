/*
 * Checks browser page classification against the baseline intelligence bundle and against
 * hand-made alert indicators. BrowserGuardEvaluator gives a category together with scareware and
 * soft-block flags. BrowserCategoryClassifier gives a category and a MatchMethod string naming the
 * rule that decided it. The static helpers for host matching, host extraction, committed-URL
 * detection and tab read freshness are called directly with small tables of inputs.
 */
using Guardian.Core.Browser;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Xunit;

namespace Guardian.Tests.Core;

public sealed class BrowserTests
{
    /// <summary>
    /// Loaded once for the class; every classification below depends on its domain lists and
    /// phrases.
    /// </summary>
    private static readonly IntelligenceBundle Baseline = IntelligenceBundleSerializer.LoadBaseline();

    [Fact]
    public void Guard_classifies_a_bank_page_from_the_baseline_as_financial()
    {
        // The mixed-case host comes back lowercased in DomainHost, and the subdomain still matches
        // the bank domain pattern.
        var decision = BrowserGuardEvaluator.FromBundle(Baseline).Evaluate("https://secure.Chase.com/login", "Sign in", false);
        Assert.Equal(BrowserCategory.Banking, decision.Category);
        Assert.Equal("secure.chase.com", decision.DomainHost);
        Assert.Equal("domain-pattern", decision.MatchMethod);
        Assert.True(decision.IsFinancial);
        Assert.False(decision.IsScareware || decision.ShouldSoftBlock);
    }

    /// <summary>
    /// An alarming title counts only when the page is fullscreen. A fullscreen page with a harmless
    /// title stays General.
    /// </summary>
    [Theory]
    [InlineData("Your computer has been locked", true, true, "scareware-phrase")]
    [InlineData("VIRUS DETECTED - act now", true, true, "scareware-phrase")]
    [InlineData("Your computer has been locked", false, false, "default-general")]
    [InlineData("Cooking recipes", true, false, "default-general")]
    public void Scareware_phrases_count_only_on_fullscreen_pages(string title, bool fullscreen, bool scareware, string method)
    {
        var decision = BrowserGuardEvaluator.FromBundle(Baseline).Evaluate("https://alert-pc.example.net/", title, fullscreen);
        // In every row IsScareware and ShouldSoftBlock are expected to be equal.
        Assert.Equal((scareware, scareware, method), (decision.IsScareware, decision.ShouldSoftBlock, decision.MatchMethod));
        Assert.Equal(scareware ? BrowserCategory.ScarewareSuspect : BrowserCategory.General, decision.Category);
    }

    [Fact]
    public void Alert_phone_and_host_indicators_flag_the_page()
    {
        // The phone value uses a country code and punctuation, yet it matches a title that formats
        // the same digits differently.
        var evaluator = new BrowserGuardEvaluator(indicators:
        [
            new AlertIndicator { Type = "phone", Value = "+1 (800) 555-0100" },
            new AlertIndicator { Type = "host", Value = "bad.example.org" },
        ]);
        var phone = evaluator.Evaluate("https://help.example.net/", "Call 1-800-555-0100 now", false);
        Assert.Equal((true, "alert-phone", BrowserCategory.ScarewareSuspect), (phone.IsScareware, phone.MatchMethod, phone.Category));

        var host = evaluator.Evaluate("https://bad.example.org/x", "Hello", false);
        // A host indicator soft-blocks the page without marking it as scareware.
        Assert.Equal((false, true, "alert-host"), (host.IsScareware, host.ShouldSoftBlock, host.MatchMethod));
    }

    /// <summary>
    /// The rows show a look-alike host that only ends with a payment domain's letters staying
    /// General. An extension hint applies only when no domain pattern matches, and a domain match
    /// overrides a General hint. The title heuristic applies only when there is no URL.
    /// </summary>
    [Theory]
    [InlineData("https://www.paypal.com/signin", null, null, BrowserCategory.Payment, "domain-pattern")]
    [InlineData("https://notpaypal.com/", null, null, BrowserCategory.General, "default-general")]
    [InlineData("https://example.com/", null, BrowserCategory.Crypto, BrowserCategory.Crypto, "extension-hint")]
    [InlineData("https://coinbase.com/", null, BrowserCategory.General, BrowserCategory.Crypto, "domain-pattern")]
    [InlineData(null, "Chase | Online Banking", null, BrowserCategory.Banking, "title-heuristic")]
    [InlineData(null, "Purchase history", null, BrowserCategory.General, "default-general")]
    [InlineData("https://example.com/", "Chase | Online Banking", null, BrowserCategory.General, "default-general")]
    public void Classify_precedence_is_domain_then_hint_then_title(string? url, string? title, BrowserCategory? hint,
        BrowserCategory expected, string method)
    {
        var result = BrowserCategoryClassifier.FromBundle(Baseline).Classify(url, title, hint);
        Assert.Equal((expected, method), (result.Category, result.MatchMethod));
    }

    /// <summary>
    /// A leading *. or . in the pattern is ignored, and so is case. Only whole-label suffixes
    /// match, so neither shared trailing letters nor the pattern used as a prefix counts.
    /// </summary>
    [Theory]
    [InlineData("a.x.com", "*.x.com", true)]
    [InlineData("x.com", ".x.com", true)]
    [InlineData("a.X.com", "x.com", true)]
    [InlineData("badx.com", "x.com", false)]
    [InlineData("x.com.evil.net", "x.com", false)]
    public void HostMatches_accepts_the_host_and_its_subdomains_only(string host, string pattern, bool expected) =>
        Assert.Equal(expected, BrowserCategoryClassifier.HostMatches(host, pattern));

    /// <summary>
    /// A URL without a scheme is accepted. IP literals, localhost, plain text and non-web schemes
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("chase.com/login", "chase.com")]
    [InlineData("http://192.168.1.1/", null)]
    [InlineData("https://localhost/", null)]
    [InlineData("search for chase", null)]
    [InlineData("file:///c:/x.html", null)]
    [InlineData("ftp://chase.com/", null)]
    public void TryGetHost_takes_only_dns_names_of_web_urls(string url, string? expected) =>
        Assert.Equal(expected, BrowserCategoryClassifier.TryGetHost(url));

    /// <summary>
    /// A bare name with a trailing dot, about: pages and local file pages are all rejected, along
    /// with search text containing spaces.
    /// </summary>
    [Theory]
    [InlineData("https://bank.example.com/", true)]
    [InlineData("www.bank.com", true)]
    [InlineData("bank login", false)]
    [InlineData("about:blank", false)]
    [InlineData("file:///C:/Guardian/blocked.html", false)]
    [InlineData("bank.", false)]
    public void LooksLikeCommittedUrl_rejects_typed_search_and_guardian_pages(string value, bool expected) =>
        Assert.Equal(expected, BrowserGuardEvaluator.LooksLikeCommittedUrl(value));

    /// <summary>
    /// A tab never read is due. At 119 seconds it is not, and at 120 it is, so the two-minute
    /// threshold is inclusive.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(119, false)]
    [InlineData(120, true)]
    public void Tab_is_reread_after_two_quiet_minutes(int? secondsAgo, bool due)
    {
        var now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal(due, BrowserReadFreshness.Due(secondsAgo is { } s ? now.AddSeconds(-s) : null, now));
    }
}
