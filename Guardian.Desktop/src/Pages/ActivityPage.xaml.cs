/*
 * Fills the activity page each time it is shown: refreshes history and devices over one service
 * connection, then binds the session's lists and picks the empty-state text.
 */
using Guardian.Core.Presentation;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Guardian.Desktop.Pages;

/// <summary>Recent protection activity from the service's history, and the account's devices.</summary>
public sealed partial class ActivityPage : Page
{
    public ActivityPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binding waits until both refreshes finish, so the lists shown are the ones they left in the
    /// session.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var session = AppSession.Current;
        await using (var ipc = new GuardianIpcClient())
        {
            await session.RefreshProtectionHistoryAsync(ipc);
            // The device list is replaced when refreshed, so it is fetched before it is bound.
            await session.RefreshSecondaryAsync(ipc);
        }

        ActivityList.ItemsSource = session.Activity;
        // Unavailable history gets the unreachable-service text, any other state the nothing-yet
        // text; the text shows only when the activity list is empty.
        EmptyText.Text = session.ProtectionHistoryAvailability == ProtectionHistoryAvailability.Unavailable
            ? "Guardian could not reach its service. Activity shows here once it answers."
            : "Nothing has needed Guardian's attention yet.";
        EmptyText.Visibility = session.Activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeviceList.ItemsSource = session.FamilyDevices;
    }

    private void History_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ProtectionHistoryPage));
}
