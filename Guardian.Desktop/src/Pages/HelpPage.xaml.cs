/*
 * Shows the Trusted Guardian's contact from the session each time the page opens, and starts the
 * product demo or opens support on request.
 */
using Guardian.Core.Demo;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Guardian.Desktop.Pages;

/// <summary>The product demo's start, the Trusted Guardian's contact, and the way to support details.</summary>
public sealed partial class HelpPage : Page
{
    public HelpPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var session = AppSession.Current;
        // Blank name, phone or email entries are dropped, so a contact with only a phone shows a
        // single line.
        GuardianText.Text = session.HasGuardian
            ? string.Join(Environment.NewLine, new[] { session.GuardianContactName, session.GuardianContactPhone, session.GuardianContactEmail }
                .Where(line => !string.IsNullOrWhiteSpace(line)))
            : "No Trusted Guardian yet. Link this PC to your account to add one.";
    }

    private void Demo_Click(object sender, RoutedEventArgs e)
    {
        // BeginProductDemo runs before navigation; StoryPage then gets the demo's fixed incident
        // and decision ids, a null third value and the ProductDemo mode.
        AppSession.Current.BeginProductDemo();
        Frame.Navigate(typeof(StoryPage), new StoryNavigationArgs(
            ProductDemoScenario.DemoIncidentId, ProductDemoScenario.DemoDecisionId, null, StoryPresentationMode.ProductDemo));
    }

    private void Support_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SupportCenterPage));
}
