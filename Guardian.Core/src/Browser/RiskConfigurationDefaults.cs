namespace Guardian.Core.Browser;

/// <summary>
/// Defaults when a bundle omits risk block.
/// </summary>
internal static class RiskConfigurationDefaults
{
    /// <summary>
    /// Names must match BrowserCategory members, since IsFinancial compares them to
    /// category.ToString() ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<string> FinancialCategories =
    [
        "Banking",
        "Crypto",
        "Payment",
        "GiftCard",
        "Financial",
    ];
}
