/*
 * Groups remote-tool process matches by tool id, ignoring case, and turns each group into one
 * RemoteSessionEvidence record. A group's state depends on whether any match looks like an
 * interactive session process. Its confidence grows with the best identity confidence in the
 * group, up to a cap for each state. The path, publisher, hash and user of one representative
 * process go into the record. Nothing is kept between calls, and empty input gives an empty list.
 */
using Guardian.Core.Models;
using Guardian.Core.Trust;

namespace Guardian.Service.Monitoring;

public sealed class RemoteSessionStateEvaluator
{
    public IReadOnlyList<RemoteSessionEvidence> Evaluate(IReadOnlyList<RemoteToolMatch> matches)
    {
        var groups = matches.GroupBy(m => m.Tool.ToolId, StringComparer.OrdinalIgnoreCase);
        var results = new List<RemoteSessionEvidence>();

        foreach (var group in groups)
        {
            // The tool definition comes from the first match. All matches in the group share its
            // ToolId, but not necessarily its other fields.
            var tool = group.First().Tool;
            var processMatches = group.ToList();

            // Extract OBSERVED processes for evidence reporting (not definition hints)
            var observedProcesses = processMatches.Select(g => g.Process).ToList();

            var hasSessionProcess = processMatches.Any(g => g.LooksLikeSessionProcess);
            // onlyServiceProcesses is true only if every match looks like a service process and no
            // match looks like a session process.
            var onlyServiceProcesses = processMatches.All(g => RemoteToolMatcher.IsLikelyServiceProcess(tool, g.Process)) && !hasSessionProcess;
            var bestIdentity = processMatches.Max(g => g.IdentityLevel);
            var bestConfidence = processMatches.Max(g => g.Identity.Confidence);

            RemoteSessionState sessionState;
            double sessionConfidence;
            string reason;

            if (hasSessionProcess)
            {
                sessionState = RemoteSessionState.SessionSuspected;
                // For example, a bestConfidence of 0.5 gives 0.55 + 0.15 = 0.70. A bestConfidence
                // of 1.0 gives exactly the 0.85 cap.
                sessionConfidence = Math.Min(0.85, 0.55 + (bestConfidence * 0.3));
                var identityBadge = bestIdentity == IdentityLevel.Verified ? "Verified identity" : "Candidate identity";
                reason = $"{tool.DisplayName}: interactive/session process observed ({identityBadge})";
            }
            else if (onlyServiceProcesses || observedProcesses.Count > 0)
            {
                // Services/background components running - NOT active session proof
                sessionState = RemoteSessionState.RunningIdle;
                // For example, a bestConfidence of 0.8 gives 0.4 + 0.2 = 0.6. The 0.7 cap is
                // reached only once bestConfidence exceeds 1.2.
                sessionConfidence = Math.Min(0.7, 0.4 + (bestConfidence * 0.25));
                reason = $"{tool.DisplayName}: background/service components running (not treated as active session)";
            }
            else
            {
                sessionState = RemoteSessionState.Installed;
                sessionConfidence = 0.4;
                reason = $"{tool.DisplayName}: installed indicators only";
            }

            // Use the BEST OBSERVED process for path/publisher/hash - not the definition hint paths
            // Prefer the highest identity-level process; tie-break by confidence.
            var representative = processMatches
                .OrderByDescending(g => g.IdentityLevel)
                .ThenByDescending(g => g.Identity.Confidence)
                .First()
                .Process;

            // The publisher falls back to the file's CompanyName when there is no Authenticode
            // publisher.
            var executableIdentity = SessionTrustMatcher.BuildExecutableIdentity(
                representative.Path,
                representative.AuthenticodePublisher ?? representative.CompanyName,
                representative.FileHashSha256);

            // ObservedAt is the time of this evaluation, not the process start time. ProcessNames
            // is deduplicated without regard to case, so two instances of one executable are
            // listed once.
            results.Add(new RemoteSessionEvidence(
                ToolId: tool.ToolId,
                State: sessionState,
                Confidence: sessionConfidence,
                ObservedAt: DateTimeOffset.UtcNow,
                EvidenceSummary: reason,
                // Observed ProcessNames for evidence reporting
                ProcessNames: observedProcesses.Select(p => p.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                // ExecutableIdentity for Session Trust Rule Engine tokens
                ExecutableIdentity: executableIdentity,
                UserSid: representative.UserSid
            ));
        }

        return results;
    }
}
