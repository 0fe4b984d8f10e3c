using Microsoft.UI.Xaml;
using Guardian.Core.Connection;
using Guardian.Core.Presentation;
using Guardian.Core.Story;

namespace Guardian.Desktop.Pages;

/// <summary>
/// One row of the protection history index. Pairs a single history entry with
/// its prefetched incident story snapshot.
/// </summary>
public sealed record ProtectionHistoryItemVm(ProtectionHistoryItem Item, IncidentStorySnapshot Prefetched)
{
    /// <summary>When the protection event happened.</summary>
    public string WhenLabel => Item.WhenLabel;

    /// <summary>The headline of the event.</summary>
    public string Headline => Item.Headline;

    /// <summary>The client-facing description of what Guardian did.</summary>
    public string Detail => Item.Detail;

    /// <summary>The outcome label.</summary>
    public string OutcomeLabel => Item.OutcomeLabel;
}
