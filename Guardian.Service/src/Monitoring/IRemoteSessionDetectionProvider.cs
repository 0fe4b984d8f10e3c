/*
 * Records that hold one snapshot of processes, WTS sessions and network endpoints taken at a
 * single observation time, and the detection result built from it. ToEvidence copies the result's
 * key and rule into its evidence record.
 */
using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

public sealed record RemoteSessionDetectionContext(
    IReadOnlyList<ObservedProcess> Processes,
    IReadOnlyList<WtsSessionInfo> WtsSessions,
    IReadOnlyList<ObservedTcpEndpoint> TcpEndpoints,
    DateTimeOffset ObservationTime);

public sealed record ObservedTcpEndpoint(
    int OwningProcessId,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    string PeerScope,
    string State = "Other",
    bool IsListening = false,
    string Transport = "tcp");

public sealed record WtsSessionInfo(
    int SessionId,
    string UserName,
    string DomainName,
    WtsConnectState ConnectState,
    int ClientProtocolType,
    string? ClientAddress = null,
    string? UserSid = null);

public sealed record RemoteSessionObservation(
    string ObservationKey,
    RemoteSessionEvidence Evidence,
    string DetectionRule,
    InterventionCapability InterventionCapability,
    IReadOnlyList<InterventionTarget> InterventionTargets,
    ObservedProcess? RepresentativeProcess = null,
    IdentityLevel IdentityLevel = IdentityLevel.Inventory)
{
    public RemoteSessionEvidence ToEvidence()
    {
        // The session id falls back in order: first the evidence's own value, then the
        // representative process, then the first intervention target. With no process and an empty
        // target list, it stays null.
        return Evidence with
        {
            ObservationKey = ObservationKey,
            DetectionRule = DetectionRule,
            WindowsSessionId = Evidence.WindowsSessionId ?? RepresentativeProcess?.WindowsSessionId ?? InterventionTargets.FirstOrDefault()?.WindowsSessionId
        };
    }
}
