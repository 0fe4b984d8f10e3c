using Guardian.Core.Models;

namespace Guardian.Core.Presentation;

/// <summary>
/// Pure presentation facts for the end-user local protection-history view.
/// Kept dependency-light so the UI empty and fault branch is explicit rather
/// than inferred from an empty collection.
/// </summary>
public static class ProtectionHistoryPresentation
{
    /// <summary>Shown when the history loaded and holds no events.</summary>
    public const string EmptyStateMessage = "No protection events yet.";

    /// <summary>Shown when the helper did not produce a payload.</summary>
    public const string UnavailableStateMessage = "Could not load protection history";

    /// <summary>
    /// Maps an IPC result onto whether the history is available:
    /// only a successful call that also delivered a payload counts.
    /// </summary>
    public static ProtectionHistoryAvailability FromIpcResult(bool ipcSucceeded, bool receivedPayload)
    {
        // A call that succeeded but delivered no payload is Unavailable, the same as a failed
        // call.
        return ipcSucceeded && receivedPayload
            ? ProtectionHistoryAvailability.Available
            : ProtectionHistoryAvailability.Unavailable;
    }

    /// <summary>
    /// What to say when there are no events, per availability.
    /// </summary>
    public static string EmptyOrUnavailableMessage(ProtectionHistoryAvailability availability)
    {
        // Every value other than Unavailable, including any undefined enum value, reads as an
        // empty history rather than a fault.
        return availability == ProtectionHistoryAvailability.Unavailable
            ? UnavailableStateMessage
            : EmptyStateMessage;
    }
}
