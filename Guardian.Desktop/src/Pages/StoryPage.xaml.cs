/*
 * Shows one incident story. On navigation the page uses a prefetched snapshot or asks the service
 * for one over the IPC client. In product demo mode it falls back to a built-in demo story, and if
 * there is still no story it shows an unavailable card. A loaded snapshot is turned into a
 * headline, a beat timeline, a why card and technical evidence through CustomerStoryMapper, then
 * faded in. The _productDemo flag is set once per load and drives the simulation banner, the
 * back-link label and where Back and Finish navigate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Guardian.Core.Demo;
using Guardian.Core.Presentation;
using Guardian.Core.Story;
using Guardian.Desktop.Services;
using Guardian.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
namespace Guardian.Desktop.Pages;

public sealed partial class StoryPage : Page
{
    /// <summary>
    /// Set in LoadAsync before anything is rendered, then read by ApplySimulationChrome and
    /// Back_Click.
    /// </summary>
    private bool _productDemo;

    public StoryPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not StoryNavigationArgs arrives as null, so no service fetch is
        // attempted.
        await LoadAsync(e.Parameter as StoryNavigationArgs);
    }

    private async Task LoadAsync(StoryNavigationArgs? args)
    {
        IncidentStorySnapshot? snapshot = args?.PrefetchedSnapshot;
        // Missing args default to RealIncident.
        StoryPresentationMode presentation = args?.PresentationMode ?? StoryPresentationMode.RealIncident;
        _productDemo = StoryPresentation.IsProductDemoSimulation(presentation);
        // Chrome is applied before any await, so the banner and back link are already correct
        // while the fetch runs.
        ApplySimulationChrome();

        // Fetch only when nothing was prefetched, args exist and the presentation mode does not
        // skip the service fetch.
        if (snapshot is null && args is not null && !StoryPresentation.ShouldSkipServiceStoryFetch(presentation))
        {
            // Any failure while connecting or fetching is treated as having no snapshot. The page
            // then falls through to the demo fallback or the unavailable card.
            try
            {
                await using var ipc = new GuardianIpcClient();
                snapshot = await ipc.GetIncidentStoryAsync(args.IncidentId, args.DecisionId);
            }
            catch
            {
                snapshot = null;
            }
        }

        // In demo mode a story is always shown, even when the fetch failed or was skipped.
        if (snapshot is null && _productDemo)
        {
            snapshot = ProductDemoScenario.BuildStoppedRemoteAccessStory();
        }

        if (snapshot is null)
        {
            StoryContent.Visibility = Visibility.Collapsed;
            UnavailableCard.Visibility = Visibility.Visible;
            ErrorText.Text = "Guardian could not load this story. Try again from Protection History.";
            // The enter motion plays on the error path too, so both outcomes appear the same way.
            PlayEnterMotion();
            return;
        }

        Render(snapshot);
        PlayEnterMotion();
    }

    private void ApplySimulationChrome()
    {
        SimulationBanner.Visibility = _productDemo ? Visibility.Visible : Visibility.Collapsed;
        DemoContinuePanel.Visibility = _productDemo ? Visibility.Visible : Visibility.Collapsed;
        BackLink.Content = _productDemo ? "← Help" : "← Protection History";
    }

    private void Render(IncidentStorySnapshot snapshot)
    {
        UnavailableCard.Visibility = Visibility.Collapsed;
        StoryContent.Visibility = Visibility.Visible;

        WhenLabel.Text = CustomerStoryMapper.FormatWhenLabel(snapshot.DecidedAt);
        Headline.Text = CustomerStoryMapper.Headline(snapshot);
        OutcomeLabel.Text = CustomerStoryMapper.OutcomeLabel(snapshot);
        WhyText.Text = CustomerStoryMapper.WhyGuardianActed(snapshot);

        // Beats are ordered by time and show local HH:mm. For example, a beat at 13:05 UTC shows
        // "15:05" on a UTC+2 machine.
        var beats = snapshot.Beats
            .OrderBy(static b => b.OccurredAt)
            .Select(b => new StoryBeatVm(
                b.OccurredAt.ToLocalTime().ToString("HH:mm"),
                CustomerStoryMapper.DescribeBeat(b.Kind)))
            .ToList();
        BeatTimeline.ItemsSource = beats;
        WhatHappenedSection.Visibility = beats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Depends on WhyText having just been set above; a blank reason hides the card.
        WhyCard.Visibility = string.IsNullOrWhiteSpace(WhyText.Text) ? Visibility.Collapsed : Visibility.Visible;

        // At most the first seven detail lines are shown.
        var detailLines = CustomerStoryMapper.RenderTechnicalDetailLines(snapshot).Take(7).ToList();
        TechnicalMeta.Text = string.Join(Environment.NewLine, detailLines);

        // Confidence uses 0.## formatting, so 0.875 shows as "0.88". The path and hash become null
        // when they are blank.
        var evidence = snapshot.Evidence
            .OrderBy(static e => e.OccurredAt)
            .Select(e => new StoryTechnicalEvidenceVm(
                $"{e.OccurredAt.ToLocalTime():HH:mm:ss} · {e.EventType} · source={e.Source} · confidence={e.Confidence:0.##}",
                string.IsNullOrWhiteSpace(e.ExecutablePath) ? null : $"path: {e.ExecutablePath}",
                string.IsNullOrWhiteSpace(e.FileHash) ? null : $"hash: {e.FileHash}"))
            .ToList();
        TechnicalEvidenceList.ItemsSource = evidence;

        // The expander stays visible if either the detail lines or the evidence list has content.
        TechnicalExpander.Visibility = detailLines.Count > 0 || evidence.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void PlayEnterMotion()
    {
        // Opacity starts at 1 so content stays visible when animations are off or the setup
        // throws.
        StoryRoot.Opacity = 1;

        try
        {
            // Only an explicit false value turns motion off. A missing or non-bool resource still
            // animates.
            if (Application.Current.Resources.TryGetValue("GuardianAnimationsEnabled", out var flag) &&
                flag is bool enabled && !enabled)
                return;

            // The duration comes from GuardianMotionNormal when that resource is a Duration;
            // otherwise 250 ms is used.
            var enter = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = Application.Current.Resources.TryGetValue("GuardianMotionNormal", out var dur) &&
                           dur is Duration d
                    ? d
                    : new Duration(TimeSpan.FromMilliseconds(250))
            };
            // Opacity drops to 0 only just before the storyboard starts, so the fade runs from
            // hidden to shown.
            StoryRoot.Opacity = 0;
            var sb = new Storyboard();
            Storyboard.SetTarget(enter, StoryRoot);
            Storyboard.SetTargetProperty(enter, "Opacity");
            sb.Children.Add(enter);
            sb.Begin();
        }
        catch
        {
            StoryRoot.Opacity = 1;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // In demo mode Back always goes to Help and ignores frame history.
        if (_productDemo)
        {
            Frame.Navigate(typeof(HelpPage));
            return;
        }

        // With no back history, Back goes to the activity page instead.
        if (Frame.CanGoBack)
            Frame.GoBack();
        else
            Frame.Navigate(typeof(ActivityPage));
    }

    private void FinishDemo_Click(object sender, RoutedEventArgs e)
    {
        // The demo session is ended before leaving the page.
        AppSession.Current.EndProductDemo();
        Frame.Navigate(typeof(HelpPage));
    }
}
