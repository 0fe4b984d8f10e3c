/*
 * Turns Guardian's recorded intervention state into one of three warning modes, then into the
 * fixed copy for that mode. ResolveMode picks the mode from an outcome string, a success flag and
 * an incident status, in that order of precedence. For calls it, settles the contact name and
 * places the matching constants into an InterventionWarningContent.
 */
using System;
using Guardian.Core.Models;

namespace Guardian.Core.Presentation;

/// <summary>
/// Strict copy branching for the "Do not trust this call" surface. The content
/// here MUST follow observed runtime state and MUST NOT claim success when
/// remote access could not be safely closed.
/// </summary>
public sealed record InterventionWarningContent(
    InterventionWarningMode Mode,
    string Headline,
    string Body,
    string PrimaryCallLabel,
    bool ShowTrustSecondary,
    string Foot);

/// <summary>
/// Builds user-facing warning copy from Guardian's observed remote-session
/// state.
/// </summary>
public static class InterventionWarningCopy
{
    public const string HeadlineSucceeded = "GUARDIAN STOPPED REMOTE ACCESS";
    public const string HeadlineFailedOrPartial = "REMOTE ACCESS MAY STILL BE ACTIVE";
    public const string HeadlineDetectOnly = "SOMEONE MAY BE CONTROLLING THIS COMPUTER";

    public const string BodySucceeded =
        "Someone was controlling this computer. Guardian paused the remote connection.";

    public const string BodyDetectOnly =
        "Guardian found signs of a remote-control session. Guardian cannot safely disconnect it automatically.";

    public const string BodyFailedOrPartial =
        "Guardian could not fully stop the remote connection. It may still be active.";

    public const string FootSucceeded =
        "Do not follow instructions from anyone currently on the phone.";

    public const string FootFailedOrPartial =
        "Do not use banking or payment sites. Do not follow instructions from the caller.";

    public const string FootDetectOnly =
        "Do not follow instructions from anyone currently on the phone.";

    /// <summary>
    /// Label for the secondary trust action; content built in For hides it (ShowTrustSecondary
    /// false) only in the FailedOrPartial mode.
    /// </summary>
    public const string SecondaryTrustLabel = "I know and trust this person";

    /// <summary>
    /// Maps the latest persisted/active outcome string into a warning mode.
    /// Unknown or absent outcome strings fall back to the incident status,
    /// and otherwise to the detect-only copy.
    /// </summary>
    public static InterventionWarningMode ResolveMode(
        string? lastInterventionOutcome,
        bool interventionSucceeded,
        string? incidentStatus)
    {
        // A parseable outcome string decides the mode outright, even against the flag and status:
        // "failed" with interventionSucceeded true still yields FailedOrPartial, because parsing
        // ignores case.
        if (!string.IsNullOrWhiteSpace(lastInterventionOutcome) &&
            Enum.TryParse<InterventionOutcome>(lastInterventionOutcome, ignoreCase: true, out var parsed))
        {
            // Any parsed value other than Succeeded, Partial or Failed maps to DetectOnly here; it
            // does not fall through to the status checks below.
            return parsed switch
            {
                InterventionOutcome.Succeeded => InterventionWarningMode.Succeeded,
                InterventionOutcome.Partial or InterventionOutcome.Failed => InterventionWarningMode.FailedOrPartial,
                _ => InterventionWarningMode.DetectOnly,
            };
        }

        // Reached only when the outcome string is null, blank or unparseable; status comparisons
        // ignore case, and a null status matches nothing.
        if (interventionSucceeded || string.Equals(incidentStatus, "InterventionSucceeded", StringComparison.OrdinalIgnoreCase))
        {
            return InterventionWarningMode.Succeeded;
        }

        if (string.Equals(incidentStatus, "InterventionFailed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(incidentStatus, "InterventionPartial", StringComparison.OrdinalIgnoreCase))
        {
            return InterventionWarningMode.FailedOrPartial;
        }

        // With no sign of a finished or attempted intervention, the detect-only copy is used,
        // which claims neither success nor failure.
        return InterventionWarningMode.DetectOnly;
    }

    public static InterventionWarningContent For(
        string? lastInterventionOutcome,
        bool interventionSucceeded,
        string? incidentStatus,
        string? guardianContactDisplayName)
    {
        var mode = ResolveMode(lastInterventionOutcome, interventionSucceeded, incidentStatus);
        // A null or blank display name falls back to a generic contact phrase; otherwise
        // surrounding spaces are trimmed, so " Dad " gives "CALL Dad NOW" in the failed mode.
        var name = string.IsNullOrWhiteSpace(guardianContactDisplayName)
            ? "your Trusted Guardian"
            : guardianContactDisplayName.Trim();

        // ResolveMode returns only these three modes, so the default arm is the DetectOnly case
        // and names that mode explicitly.
        return mode switch
        {
            InterventionWarningMode.Succeeded => new InterventionWarningContent(
                mode,
                HeadlineSucceeded,
                BodySucceeded,
                PrimaryCallLabel: "CALL " + name,
                ShowTrustSecondary: true,
                Foot: FootSucceeded),

            InterventionWarningMode.FailedOrPartial => new InterventionWarningContent(
                mode,
                HeadlineFailedOrPartial,
                BodyFailedOrPartial,
                PrimaryCallLabel: "CALL " + name + " NOW",
                ShowTrustSecondary: false,
                Foot: FootFailedOrPartial),

            _ => new InterventionWarningContent(
                InterventionWarningMode.DetectOnly,
                HeadlineDetectOnly,
                BodyDetectOnly,
                PrimaryCallLabel: "CALL " + name,
                ShowTrustSecondary: true,
                Foot: FootDetectOnly),
        };
    }
}
