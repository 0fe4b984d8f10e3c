using Guardian.Desktop.Pages;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Guardian.Desktop;

/// <summary>
/// The dashboard: the home model from AppSession above a Frame holding the pages. Service answers
/// are refreshed at start, every 30 seconds and whenever the window is brought forward.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(30) };

    public MainWindow()
    {
        InitializeComponent();
        Title = "Guardian";
        AppSession.Current.StatusChanged += () => DispatcherQueue.TryEnqueue(ShowHome);
        Nav.SelectedItem = Nav.MenuItems[0];
        _refresh.Tick += (_, _) => _ = RefreshAsync();
        _refresh.Start();
        Closed += (_, _) => _refresh.Stop();
        ShowHome();
        _ = RefreshAsync();
    }

    public void BringToFront()
    {
        AppWindow.Show();
        Activate();
        _ = RefreshAsync();
    }

    /// <summary>AppSession swallows service errors, so a failed refresh leaves the last state shown.</summary>
    private async Task RefreshAsync()
    {
        await using var ipc = new GuardianIpcClient();
        await AppSession.Current.RefreshFromServiceAsync(ipc);
    }

    private void ShowHome()
    {
        var home = AppSession.Current.BuildHome();
        StatusPill.Text = home.StatusPill;
        HomeHeadline.Text = home.Headline;
        SupportingLine.Text = home.SupportingLine;
        NoActionNeeded.Text = home.NoActionNeededLabel ?? "";
        CapabilityList.ItemsSource = home.CapabilityTiles;
        ContactLine.Text = string.IsNullOrWhiteSpace(home.ContactName)
            ? home.ContactSectionLabel
            : $"{home.ContactSectionLabel}: {home.ContactName} ({home.ContactStatusLabel})";
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var page = ((args.SelectedItem as NavigationViewItem)?.Tag as string) switch
        {
            "History" => typeof(ProtectionHistoryPage),
            "Help" => typeof(HelpPage),
            "Support" => typeof(SupportCenterPage),
            _ => typeof(ActivityPage),
        };
        ContentFrame.Navigate(page);
    }
}
