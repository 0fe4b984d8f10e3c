using Guardian.Core.Models;

namespace Guardian.Core.Interventions;

/// <summary>InterventionOutcome names as they travel in status and alert payloads.</summary>
public static class InterventionOutcomeCodec
{
    public const string NotAttempted = nameof(InterventionOutcome.NotAttempted);
}
