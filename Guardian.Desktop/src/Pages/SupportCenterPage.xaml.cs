using Microsoft.UI.Xaml;
using Guardian.Core.Presentation;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Guardian.Desktop.Pages;

/// <summary>
/// One labelled product/account fact shown in the customer support summary.
/// </summary>
public sealed record SupportFact(string Label, string Value);

/// <summary>What support asks for: protection state, service reachability, version, plan and licence.</summary>
public sealed partial class SupportCenterPage : Page
{
    public SupportCenterPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var session = AppSession.Current;
        var status = session.LastStatus;
        FactList.ItemsSource = new List<SupportFact>
        {
            new("Protection", CustomerStatusMapper.Headline(session.ResolveCustomerStatus())),
            new("Guardian service", session.StatusIpcOk == true ? "Connected" : "Not reachable"),
            new("App version", status?.AppVersion ?? typeof(App).Assembly.GetName().Version?.ToString() ?? "Unknown"),
            new("Plan", session.PlanName),
            new("Devices allowed", session.DeviceLimit.ToString()),
            new("License", session.LicensePhase),
            new("Device", status?.DeviceId ?? "Unknown"),
            new("Protection data version", status?.IntelligenceBundleVersion?.ToString() ?? "Unknown"),
        };
    }
}
