using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Guardian.Core.Story;

namespace Guardian.Core.Presentation;

/// <summary>
/// Converts technical story state into language ordinary people can scan quickly.
/// The durable story model still carries the exact beat/reason codes for evidence
/// and context; the UI layer should render these translations rather than raw
/// identifiers. The mappings are intentionally conservative: concern, not certainty,
/// unless the incident has already confirmed remote control.
/// </summary>
public static class CustomerStoryMapper
{
    /// <summary>
    /// Renders one exact story beat as a short user-facing line. Unknown beat
    /// kinds fall back to a generic line so the UI never shows raw internal codes.
    /// </summary>
    public static string DescribeBeat(string beatKind) => beatKind switch
    {
        "RemoteSoftwareInstalled" => "Remote-support software was installed",
        "RemoteSessionSuspected" => "Possible remote control detected",
        "RemoteSessionConfirmed" => "Remote control detected",
        "SuspiciousDownloadCreated" => "A suspicious download appeared",
        "UnknownProgramExecuted" => "An unknown program ran",
        "InstallerElevated" => "An installer asked for elevated access",
        "PersistenceCreated" => "Something tried to stay on this PC",
        "FinancialSiteOpened" => "A financial site was opened",
        "GuardianInterrupted" => "Guardian interrupted remote access",
        "GuardianInterventionPartial" => "Guardian partially stopped remote access",
        "GuardianInterventionFailed" => "Guardian could not stop remote access",
        _ => "Guardian recorded a protection step",
    };

    /// <summary>
    /// Returns the non-guarantee translations of a finalized incident's beats,
    /// in story order. A UI can bind these lines directly beneath an evidence
    /// disclosure; callers that need the exact technical kind should continue
    /// to read <see cref="StoryBeat.Kind"/> from the snapshot.
    /// </summary>
    public static IReadOnlyList<string> RenderBeatLines(IncidentStorySnapshot snapshot) =>
        snapshot.Beats.Select(b => DescribeBeat(b.Kind)).ToList();

    /// <summary>
    /// Returns <see langword="true"/> when this snapshot is safe to surface in
    /// <see cref="ProtectionHistoryViewModel"/> — evidence-backed story, not
    /// tray noise or orphaned protection logs.
    /// </summary>
    public static bool IsMeaningfulStory(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Any intervention outcome is shown regardless of beats, so an Interrupted, Partial or
        // Failed story with no beats at all still appears.
        if (snapshot.Outcome is StoryOutcome.Interrupted or StoryOutcome.Partial or StoryOutcome.Failed)
        {
            return true;
        }

        // Beat kinds compare ordinally, so casing must match exactly; "remotesessionconfirmed" is
        // not recognized.
        var kinds = snapshot.Beats.Select(b => b.Kind).ToHashSet(StringComparer.Ordinal);

        if (kinds.Contains("RemoteSessionConfirmed"))
        {
            return true;
        }

        // Suspected-only stories are almost always tray-health debris with no
        // durable jump route; hide until the incident actually grows teeth.
        if (kinds.Contains("RemoteSessionSuspected") && !kinds.Contains("RemoteSessionConfirmed"))
        {
            return false;
        }

        // Reached only when no suspected beat exists, so a story holding a suspected beat plus
        // installed software or any activity kind below was already hidden above.
        if (kinds.Contains("RemoteSoftwareInstalled"))
        {
            return true;
        }

        // Any one of these kinds is enough; a story holding only unlisted kinds, or no beats, is
        // hidden.
        return kinds.Overlaps(
        [
            "SuspiciousDownloadCreated",
            "UnknownProgramExecuted",
            "InstallerElevated",
            "PersistenceCreated",
            "FinancialSiteOpened",
        ]);
    }

    /// <summary>
    /// Primary row/title copy. Avoids false success messaging in healthy, quiet
    /// environments by separating verified software-only presence from live control.
    /// </summary>
    public static string Headline(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var kinds = snapshot.Beats.Select(b => b.Kind).ToHashSet(StringComparer.Ordinal);

        // Arm order is the precedence: the three intervention outcomes win over any beats, then
        // confirmed control, then software-only presence, then a financial site. Confirmed control
        // plus a financial site reads as dangerous remote access.
        return snapshot.Outcome switch
        {
            StoryOutcome.Interrupted => "Guardian stopped dangerous remote access",
            StoryOutcome.Partial => "Remote access may still be active",
            StoryOutcome.Failed => "Guardian could not stop remote access",
            _ when kinds.Contains("RemoteSessionConfirmed") => "Dangerous remote access detected",
            _ when kinds.Contains("RemoteSoftwareInstalled")
                   && !kinds.Contains("RemoteSessionSuspected")
                   && !kinds.Contains("RemoteSessionConfirmed") => "Remote support session verified",
            _ when kinds.Contains("FinancialSiteOpened") => "Guardian watched a financial site visit",
            _ => "Guardian recorded protection activity",
        };
    }

    /// <summary>Second-line explanation under <see cref="Headline"/>.</summary>
    public static string SupportingDetail(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Only DetectOnly looks at beats here; any other outcome outside the three intervention
        // results gets the generic line, even where Headline picked beat-based wording for it.
        return snapshot.Outcome switch
        {
            StoryOutcome.Interrupted =>
                "Guardian paused the remote connection after spotting risky activity.",
            StoryOutcome.Partial =>
                "Guardian tried to stop remote access, but some activity may continue.",
            StoryOutcome.Failed =>
                "Guardian detected risk but could not safely disconnect the session.",
            StoryOutcome.DetectOnly when
                snapshot.Beats.Any(b => b.Kind == "RemoteSessionConfirmed") =>
                "Guardian saw signs of remote control and could not safely disconnect it automatically.",
            StoryOutcome.DetectOnly when
                snapshot.Beats.Any(b => b.Kind == "RemoteSoftwareInstalled")
                && snapshot.Beats.All(b => b.Kind is not ("RemoteSessionSuspected" or "RemoteSessionConfirmed")) =>
                "Remote-support software was present; no dangerous session was active.",
            _ => "Open this story to see what Guardian knew when it acted.",
        };
    }

    /// <summary>One short badge label for list rows.</summary>
    public static string OutcomeLabel(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The Verified condition matches SupportingDetail's software-only arm, so the badge and
        // second line agree. Every other DetectOnly story is Detected, and outcomes not named here
        // read Reviewed.
        return snapshot.Outcome switch
        {
            StoryOutcome.Interrupted => "Remote access stopped",
            StoryOutcome.Partial => "May still be active",
            StoryOutcome.Failed => "Could not stop",
            StoryOutcome.DetectOnly when
                snapshot.Beats.Any(b => b.Kind == "RemoteSoftwareInstalled")
                && snapshot.Beats.All(b => b.Kind is not ("RemoteSessionSuspected" or "RemoteSessionConfirmed")) =>
                "Verified",
            StoryOutcome.DetectOnly => "Detected",
            _ => "Reviewed",
        };
    }

    /// <summary>
    /// Human-readable "why" block sourced from exact beats and reason codes.
    /// </summary>
    public static string WhyGuardianActed(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var reasons = new List<string>();
        // Reasons follow this fixed order, not story order. Confirmed replaces suspected, so the
        // two never appear together.
        var kinds = snapshot.Beats.Select(b => b.Kind).ToHashSet(StringComparer.Ordinal);

        if (kinds.Contains("RemoteSessionConfirmed"))
        {
            reasons.Add("a remote-control session was confirmed on this PC");
        }
        else if (kinds.Contains("RemoteSessionSuspected"))
        {
            reasons.Add("possible remote control was detected");
        }

        if (kinds.Contains("RemoteSoftwareInstalled"))
        {
            reasons.Add("remote-support software was present");
        }

        if (kinds.Contains("SuspiciousDownloadCreated"))
        {
            reasons.Add("a suspicious download appeared");
        }

        if (kinds.Contains("UnknownProgramExecuted"))
        {
            reasons.Add("an unknown program ran");
        }

        if (kinds.Contains("InstallerElevated"))
        {
            reasons.Add("an installer asked for elevated access");
        }

        if (kinds.Contains("PersistenceCreated"))
        {
            reasons.Add("something tried to stay on this PC");
        }

        if (kinds.Contains("FinancialSiteOpened"))
        {
            reasons.Add("a financial site was opened during the activity");
        }

        // With no known beat kinds the humanized reason code is shown instead, with the period
        // inside the closing quote.
        if (reasons.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.ReasonCode))
            {
                return $"Guardian acted because of protection signal “{HumanizeReasonCode(snapshot.ReasonCode)}.”";
            }

            return "Guardian acted on protection signals captured for this decision.";
        }

        if (reasons.Count == 1)
        {
            return $"Guardian acted because {reasons[0]}.";
        }

        // All but the last reason are comma-joined, then ", and" precedes the last: two reasons
        // give "because A, and B.", three give "because A, B, and C."
        var lead = string.Join(", ", reasons.Take(reasons.Count - 1));
        return $"Guardian acted because {lead}, and {reasons[^1]}.";
    }

    /// <summary>When-we-noticed label for list chrome.</summary>
    public static string FormatWhenLabel(DateTimeOffset when)
    {
        // Both sides are local calendar dates, so Today and Yesterday follow the machine's time
        // zone; a date after today takes the full format below.
        var local = when.ToLocalTime();
        var today = DateTimeOffset.Now.Date;
        var day = local.Date;

        if (day == today)
        {
            return $"Today · {local:HH:mm}";
        }

        if (day == today.AddDays(-1))
        {
            return $"Yesterday · {local:HH:mm}";
        }

        // Pinned to en-US so day names, month names and the ':' time separator don't follow the
        // machine culture. The pattern gives short weekday, day without leading zero, short month
        // and 24-hour time.
        return local.ToString("ddd d MMM · HH:mm", CultureInfo.GetCultureInfo("en-US"));
    }

    /// <summary>Builds a shell-row view model from a finalized snapshot.</summary>
    public static ProtectionHistoryItem ToHistoryItem(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // WhenLabel is fixed when the item is built, so a row kept past midnight keeps its Today
        // or Yesterday wording while DecidedAt stays exact.
        return new ProtectionHistoryItem(
            IncidentId: snapshot.IncidentId,
            DecisionId: snapshot.DecisionId,
            DecidedAt: snapshot.DecidedAt,
            WhenLabel: FormatWhenLabel(snapshot.DecidedAt),
            Headline: Headline(snapshot),
            Detail: SupportingDetail(snapshot),
            OutcomeLabel: OutcomeLabel(snapshot),
            Outcome: snapshot.Outcome);
    }

    /// <summary>
    /// Technical disclosure lines for support/debug expanders — not the
    /// default story experience, but closer to raw truth when needed.
    /// </summary>
    public static IReadOnlyList<string> RenderTechnicalDetailLines(IncidentStorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // "O" is the round-trip format, keeping the offset and fractional seconds.
        var lines = new List<string>
        {
            $"Decision: {snapshot.DecisionId}",
            $"Incident: {snapshot.IncidentId}",
            $"Decided at: {snapshot.DecidedAt:O}",
            $"Risk: {snapshot.RiskLevel}",
            $"Reason: {snapshot.ReasonCode}",
            $"Outcome: {snapshot.Outcome}",
            $"Correlation: {snapshot.CorrelationVersion}",
        };

        // OrderBy is stable, so evidence with equal times keeps snapshot order. Each evidence line
        // shows time of day only, with no date.
        foreach (var evidence in snapshot.Evidence.OrderBy(e => e.OccurredAt))
        {
            // Confidence prints with at most two decimals: 0.8333 shows as 0.83 and 1.0 as 1.
            lines.Add($"{evidence.OccurredAt:HH:mm:ss} · {evidence.EventType} · source={evidence.Source} · confidence={evidence.Confidence:0.##}");

            // Path and hash lines are indented under their evidence line and left out when blank
            // or whitespace.
            if (!string.IsNullOrWhiteSpace(evidence.ExecutablePath))
            {
                lines.Add($"  path: {evidence.ExecutablePath}");
            }

            if (!string.IsNullOrWhiteSpace(evidence.FileHash))
            {
                lines.Add($"  hash: {evidence.FileHash}");
            }
        }

        return lines;
    }

    /// <summary>
    /// Underscores become spaces and the result is lowercased with invariant rules, so "ABC_DEF"
    /// reads "abc def".
    /// </summary>
    private static string HumanizeReasonCode(string reasonCode) =>
        reasonCode.Replace('_', ' ').ToLowerInvariant();
}
