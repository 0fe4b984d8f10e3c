/*
 * Shows a closable notice about how an intervention went during a temporary pause. The constructor
 * asks InterventionWarningCopy.For for a headline, body, footer and mode, based on the alert's
 * outcome fields and contact name. It applies these with mode-based colors, then puts the window
 * in a normal overlapped frame at 720×520. IncidentId and WarningMode let callers see the alert's
 * incident and the mode that was chosen.
 */
using Guardian.Agent.Ipc;
using Guardian.Core.Ipc;
using Guardian.Core.Presentation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Guardian.Agent;

/// <summary>
/// Closable, non-blocking notice when Guardian helped (or could not help) during a temporary pause.
/// Uses the normal desktop frame so Windows/RDP disconnect flows cannot strand it.
/// </summary>
public sealed partial class EmergencyWarningWindow : Window
{
    private static readonly Color AccentSucceeded = Color.FromArgb(0xFF, 0x1B, 0x7A, 0x4A);
    private static readonly Color AccentFailed = Color.FromArgb(0xFF, 0xC6, 0x28, 0x28);
    private static readonly Color AccentDetectOnly = Color.FromArgb(0xFF, 0xC4, 0x7B, 0x16);
    private static readonly Color HeadlineNavy = Color.FromArgb(0xFF, 0x0B, 0x1F, 0x3A);
    private static readonly Color HeadlineDanger = Color.FromArgb(0xFF, 0x8A, 0x1C, 0x1C);

    private readonly RiskAlertPayload _alert;
    private readonly InterventionWarningContent _content;

    public EmergencyWarningWindow(RiskAlertPayload alert, GuardianIpcClient? ipc = null)
    {
        _alert = alert;
        // The content is computed once, before InitializeComponent, and kept, so WarningMode
        // always reports the mode the window was built with.
        _content = InterventionWarningCopy.For(
            alert.LastInterventionOutcome,
            alert.InterventionSucceeded,
            alert.IncidentStatus,
            alert.GuardianContactDisplayName);
        InitializeComponent();
        Title = "Guardian";
        ApplyOutcomeUi(_content);
        PresentClosable();
    }

    public Guid IncidentId => _alert.IncidentId;
    public InterventionWarningMode WarningMode => _content.Mode;

    private void ApplyOutcomeUi(InterventionWarningContent content)
    {
        HeadlineText.Text = content.Headline;
        BodyText.Text = content.Body;
        FooterText.Text = content.Foot;
        // Any mode other than Succeeded or FailedOrPartial gets the amber detect-only accent with a
        // navy headline.
        var (accent, headline) = content.Mode switch
        {
            InterventionWarningMode.Succeeded => (AccentSucceeded, HeadlineNavy),
            InterventionWarningMode.FailedOrPartial => (AccentFailed, HeadlineDanger),
            _ => (AccentDetectOnly, HeadlineNavy),
        };
        // Only the accent bar and the headline take mode colors.
        ModeAccentBar.Background = new SolidColorBrush(accent);
        HeadlineText.Foreground = new SolidColorBrush(headline);
    }

    private void PresentClosable()
    {
        try
        {
            // The AppWindow is looked up from the native handle and switched to the standard
            // overlapped presenter; the 720×520 size is applied as raw pixels, with no DPI scaling
            // here.
            var window = AppWindow.GetFromWindowId(global::Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)));
            window.SetPresenter(AppWindowPresenterKind.Overlapped);
            window.Resize(new Windows.Graphics.SizeInt32(720, 520));
            window.Title = "Guardian";
        }
        catch
        {
            // Title bar close remains available if presenter changes fail.
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
