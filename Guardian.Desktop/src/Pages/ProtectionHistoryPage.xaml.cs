using Microsoft.UI.Xaml;
using Guardian.Core.Demo;
using Guardian.Core.Presentation;
using Guardian.Core.Story;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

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

/// <summary>
/// The service's protection history, each story prefetched so opening it needs no second round
/// trip; a story that failed to prefetch is fetched again by StoryPage.
/// </summary>
public sealed partial class ProtectionHistoryPage : Page
{
    public ProtectionHistoryPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var session = AppSession.Current;
        var rows = new List<ProtectionHistoryItemVm>();
        await using (var ipc = new GuardianIpcClient())
        {
            await session.RefreshProtectionHistoryAsync(ipc);
            foreach (var item in session.ProtectionHistory)
            {
                IncidentStorySnapshot? story = null;
                try
                {
                    story = await ipc.GetIncidentStoryAsync(item.IncidentId, item.DecisionId);
                }
                catch
                {
                }
                rows.Add(new ProtectionHistoryItemVm(item, story));
            }
        }

        HistoryList.ItemsSource = rows;
        EmptyText.Text = session.ProtectionHistoryAvailability == ProtectionHistoryAvailability.Unavailable
            ? "Guardian could not reach its service. Try again in a moment."
            : "Nothing has needed Guardian's attention yet.";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HistoryList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ProtectionHistoryItemVm row)
        {
            Frame.Navigate(typeof(StoryPage), new StoryNavigationArgs(
                row.Item.IncidentId, row.Item.DecisionId, row.Prefetched, StoryPresentationMode.RealIncident));
        }
    }
}
