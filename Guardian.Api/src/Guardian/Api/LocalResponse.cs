/*
 * Runs incident responses through a propose, approve, execute and rollback lifecycle for stored
 * action records. ResponsePolicy creates each record with a plan hash and a ten-minute deadline.
 * On approval it rechecks state, deadline, hash, target identity and preconditions under the
 * runtime's shared lock. Investigation, preservation and demo actions finish inside that lock;
 * real process stops and network blocks release it, run through the process responder or the
 * broker, then retake the lock to save and audit the result. Two broker implementations are
 * provided: one forwards to a broker client and turns communication failures into failed results,
 * the other refuses everything.
 */
using System.Security.Cryptography;
using System.Text;
using Guardian.Broker.Protocol;
using Guardian.Core;
using Guardian.Infrastructure;

namespace Guardian.Api;

/// <summary>
/// Forwards block and rollback requests to a BrokerClient built on the runtime data directory; only
/// the action id and an operation name are passed, not the incident.
/// </summary>
public sealed class NamedPipeResponseBroker : IResponseBroker
{
    private readonly ApiRuntime _runtime;
    public NamedPipeResponseBroker(ApiRuntime runtime) => _runtime = runtime;
    /// <summary>
    /// Counts as configured only on Windows with a parseable heartbeat no more than 20 seconds old
    /// and no more than 5 seconds ahead of now; for example, a heartbeat 10 seconds old passes,
    /// while one 25 seconds old or 8 seconds in the future fails.
    /// </summary>
    public bool IsConfigured => OperatingSystem.IsWindows() && DateTimeOffset.TryParse(_runtime.Store.GetValue("broker:heartbeat"), out var heartbeat) && heartbeat <= DateTimeOffset.UtcNow.AddSeconds(5) && heartbeat >= DateTimeOffset.UtcNow.AddSeconds(-20);
    public Task<BrokerResult> BlockAsync(ActionRecord action, Incident incident, CancellationToken ct) => SendAsync(action.ActionId, "block", ct);
    public Task<BrokerResult> RollbackAsync(ActionRecord action, CancellationToken ct) => SendAsync(action.ActionId, "rollback", ct);
    /// <summary>
    /// Creates a new client for each call and copies the reply's success flag and verification text
    /// into a BrokerResult.
    /// </summary>
    private async Task<BrokerResult> SendAsync(string actionId, string operation, CancellationToken ct)
    {
        try
        {
            var reply = await new BrokerClient(_runtime.DataDirectory)
                .SendAsync(actionId, operation, ct);
            return new BrokerResult(reply.Success, reply.Verification);
        }
        catch (Exception error)
            when (error is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Only the four listed I/O, timeout, cancellation and access exceptions are turned
            // into a failed result here; any other exception propagates, and Approve and Rollback
            // catch it in turn.
            return new BrokerResult(false, "권한 브로커와 통신하지 못했습니다. 실행 결과가 불명확하면 해당 조치의 방화벽 규칙을 확인하세요.");
        }
    }
}
/// <summary>
/// Success says whether the broker confirmed the change; Verification is the user-facing text that
/// callers redact before saving.
/// </summary>
public record BrokerResult(bool Success, string Verification);
/// <summary>
/// Always reports itself as not configured, so NetworkPrecondition blocks every non-demo network
/// action, and any direct call returns a failure without touching the host.
/// </summary>
public sealed class DisabledResponseBroker : IResponseBroker
{
    public bool IsConfigured => false;
    public Task<BrokerResult> BlockAsync(ActionRecord action, Incident incident, CancellationToken cancellationToken)
        => Task.FromResult(new BrokerResult(false,"검증된 권한 브로커가 설치되어 있지 않습니다. 호스트를 변경하지 않았습니다."));
    public Task<BrokerResult> RollbackAsync(ActionRecord action, CancellationToken cancellationToken)
        => Task.FromResult(new BrokerResult(false,"권한 브로커를 사용할 수 없습니다. 실제 복원 상태를 확인할 수 없습니다."));
}

public sealed class ResponsePolicy
{
    /// <summary>
    /// Propose rejects any other id with a 400; the network block playbook is also the fallback
    /// branch when reason text is chosen.
    /// </summary>
    public static readonly HashSet<string> AllowedPlaybooks = ["PB_INVESTIGATE_01", "PB_PRESERVE_01", "PB_NETWORK_BLOCK_01", "PB_PROCESS_STOP_01"];
    /// <summary>
    /// Part of every plan hash, so changing it makes hashes saved earlier fail the approval check.
    /// </summary>
    public const string Version = "1.0.0";
    private readonly ApiRuntime _runtime;
    private readonly InvestigationQueue _investigations;
    private readonly IResponseBroker _broker;
    /// <summary>
    /// Falls back to a LocalProcessResponder when none is injected.
    /// </summary>
    private readonly ILocalProcessResponder processes;

    public ResponsePolicy(
        ApiRuntime runtime,
        InvestigationQueue investigations,
        IResponseBroker broker,
        ILocalProcessResponder? processResponder = null)
    {
        _runtime = runtime;
        _investigations = investigations;
        _broker = broker;
        processes = processResponder ?? new LocalProcessResponder();
    }
    /// <summary>
    /// Default target identity: a serialized form of the device, process instance, image and demo
    /// flag; Approve compares it by exact string equality, so any change in these fields forces a
    /// new proposal.
    /// </summary>
    public static string Target(Incident incident) => ApiRuntime.Serialize(new { incident.DeviceId, incident.ProcessInstanceId, incident.Image, incident.IsDemo });
    /// <summary>
    /// SHA-256 over the fields that define the plan, as lowercase hex; State, Reason, CreatedAt,
    /// ApprovedAt and Verification are left out, so state changes do not invalidate an approved
    /// hash.
    /// </summary>
    public static string Hash(ActionRecord action) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ApiRuntime.Serialize(new { action.ActionId, action.IncidentId, action.PlaybookId, action.TargetIdentity, action.ExpiresAt, action.IsDemo, Version })))).ToLowerInvariant();
    /// <summary>
    /// Returns null when a network block may proceed, otherwise the first failing reason; demo
    /// incidents skip the broker and path checks. For example, an image "C:\Tools\a.exe" passes the
    /// path check, while "a.exe" (relative) or "C:\Tools\a.dll" fails it.
    /// </summary>
    private string? NetworkPrecondition(Incident incident)
    {
        var settings = _runtime.Store.GetSettings();
        if (settings.Mode != "Assisted")
            return "네트워크 조치는 Assisted 모드에서만 승인할 수 있습니다.";
        if (settings.SafetySwitch)
            return "안전 스위치가 켜져 있습니다. 네트워크 조치는 보류됩니다.";
        if (string.IsNullOrWhiteSpace(incident.ProcessInstanceId))
            return "프로세스 실행 식별자를 검증할 수 없습니다.";
        if (!incident.IsDemo && !_broker.IsConfigured)
            return "검증된 권한 브로커가 연결되지 않았습니다. " +
                "실제 네트워크 차단을 실행할 수 없습니다.";
        if (!incident.IsDemo
            && (!Path.IsPathFullyQualified(incident.Image)
                || !incident.Image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            return "실제 조치에는 검증 가능한 실행 파일 절대 경로가 필요합니다.";
        return null;
    }

    /// <summary>
    /// Checks only mode, safety switch and instance id; checks on evidence and process identity
    /// happen during capture in Propose and revalidation in Approve.
    /// </summary>
    private string? ProcessStopPrecondition(Incident incident)
    {
        var settings = _runtime.Store.GetSettings();
        if (settings.Mode != "Assisted")
            return "실행 종료는 Assisted 모드에서만 개별 승인할 수 있습니다.";
        if (settings.SafetySwitch)
            return "안전 스위치가 켜져 있어 실행 종료를 보류합니다.";
        if (string.IsNullOrWhiteSpace(incident.ProcessInstanceId))
            return "프로세스 실행 식별자가 없습니다.";
        return null;
    }

    /// <summary>
    /// Passed to StopAsync as a callback. It rereads the stored record and settings under the lock,
    /// so changes made after approval, such as the safety switch or a new state, stop the kill. Any
    /// non-OOM error counts as not authorized.
    /// </summary>
    private bool StillAuthorized(ActionRecord approved)
    {
        lock (_runtime.Sync)
        {
            var current = _runtime.Store.GetAction(approved.ActionId);
            var settings = _runtime.Store.GetSettings();
            // Binds the stored deadline while requiring a non-demo process stop that is executing
            // and approved; a record that is missing or in any other shape fails the pattern.
            if (current is not (
                    { IsDemo: false, PlaybookId: "PB_PROCESS_STOP_01", State: "executing" }
                    and { ApprovedAt: not null, ExpiresAt: var deadline }) ||
                deadline <= DateTimeOffset.UtcNow ||
                settings.Mode != "Assisted" ||
                settings.SafetySwitch ||
                current.PlanHash != approved.PlanHash ||
                Hash(current) != approved.PlanHash)
                return false;
            // Reloads the incident and its evidence to confirm that the same process id, image,
            // instance and start time that were approved are still the ones referenced.
            try
            {
                var incident = _runtime.Incident(current.IncidentId);
                var target = LocalProcessTarget.FromJson(current.TargetIdentity);
                var evidence = LocalProcessTarget.RequireUnambiguousEvidence(
                    incident, _runtime.Store.GetEvidence(incident));
                return incident.DeviceId == target.DeviceId
                    && incident.ProcessInstanceId == target.ProcessInstanceId
                    && evidence.ProcessId == target.ProcessId
                    && string.Equals(evidence.Image, target.Image,
                        StringComparison.OrdinalIgnoreCase)
                    && LocalProcessTarget.MatchesStartEvidence(evidence, target.StartTime);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// Runs entirely under the lock. A failed precondition does not throw: the record is saved as
    /// "blocked" with the refusal as its reason, so every proposal is stored and audited.
    /// </summary>
    public ActionRecord Propose(string incidentId, string playbookId)
    {
        lock (_runtime.Sync)
        {
            if (!AllowedPlaybooks.Contains(playbookId))
                throw new ApiException(400, "허용되지 않은 플레이북입니다.");
            var incident = _runtime.Incident(incidentId);
            // The reason shown for approval is chosen by playbook; anything that is not
            // investigate, preserve or process stop gets the network block text.
            var reason = playbookId == "PB_INVESTIGATE_01" ? "수집된 근거를 바탕으로 사건을 조사합니다. 클라우드 사용은 별도 동의와 한도를 따릅니다." : playbookId == "PB_PRESERVE_01" ? "현재 사건 근거의 암호화된 로컬 사본을 보존합니다. 원본 파일이나 프로세스를 변경하지 않습니다." : playbookId == "PB_PROCESS_STOP_01" ? "현재 사용자·동일 세션의 선택한 실행 하나만 강제 종료합니다. 저장하지 않은 작업을 잃을 수 있습니다. 자식 실행은 종료하지 않으며 이 조치는 되돌릴 수 없습니다. 파일 치료나 악성 제거를 의미하지 않습니다." : "동일한 실행 파일 경로를 사용하는 모든 프로세스의 외부 연결을 제한합니다. 기존 연결 종료나 패킷 차단 여부까지 검증하지는 않습니다. 실행 직전 대상과 정책을 다시 검증합니다.";
            var blocked = playbookId == "PB_NETWORK_BLOCK_01"
                ? NetworkPrecondition(incident)
                : playbookId == "PB_PROCESS_STOP_01"
                    ? ProcessStopPrecondition(incident)
                    : null;
            // Starts with the default identity; non-demo network and process stop proposals
            // replace it with captured target JSON, which the hash then covers.
            var targetIdentity = Target(incident);
            // Captures only when nothing has blocked yet; a capture failure blocks the plan
            // instead of falling back to the weaker default identity.
            if (playbookId == "PB_NETWORK_BLOCK_01" && !incident.IsDemo && blocked is null)
            {
                try
                {
                    targetIdentity = NetworkTarget.Capture(
                        incident,
                        _runtime.Store.GetEvidence(incident)).ToJson();
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    blocked = "실행 대상의 경로·시작 시각·파일 해시를 검증할 수 없어 " +
                              "차단 계획을 만들지 않았습니다.";
                }
            }
            // Ambiguous evidence is rejected before capture; messages from
            // ProcessEvidenceException reach the user as they are, and other failures get a
            // generic refusal.
            if (playbookId == "PB_PROCESS_STOP_01" && !incident.IsDemo && blocked is null)
            {
                try
                {
                    var evidence = _runtime.Store.GetEvidence(incident);
                    LocalProcessTarget.RequireUnambiguousEvidence(incident, evidence);
                    targetIdentity = processes.Capture(incident, evidence).ToJson();
                }
                catch (ProcessEvidenceException error)
                {
                    blocked = error.Message;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    blocked = "현재 사용자·세션·중요 프로세스 여부·상위 실행·" +
                              "시작 시각·경로·해시를 검증할 수 없어 " +
                              "종료 계획을 만들지 않았습니다.";
                }
            }
            // Blocked proposals keep the same ten-minute expiry and hash but can never be
            // approved, because Approve requires pending_approval.
            var action = new ActionRecord
            {
                ActionId = "action-" + Guid.NewGuid().ToString("N"),
                IncidentId = incidentId,
                PlaybookId = playbookId,
                State = blocked is null ? "pending_approval" : "blocked",
                TargetIdentity = targetIdentity,
                Reason = (incident.IsDemo ? "[데모 시뮬레이션] " : "") + (blocked ?? reason),
                CreatedAt = DateTimeOffset.UtcNow,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
                IsDemo = incident.IsDemo
            };
            // Computed after every hashed field is set, which binds a later approval to this exact
            // target identity and deadline.
            action.PlanHash = Hash(action);
            _runtime.Store.SaveAction(action);
            _runtime.Store.Audit("local-user", "action.proposed", action.ActionId, ApiRuntime.Serialize(new { action.PlaybookId, action.State, action.PlanHash, action.IsDemo }));
            return action;
        }
    }
    /// <summary>
    /// Three phases. Validation and the state change run under the lock, the process stop or broker
    /// call runs outside it, and the outcome is saved under the lock again. action and incident
    /// carry across the phases.
    /// </summary>
    public async Task<ActionRecord> Approve(string id, string planHash, CancellationToken ct)
    {
        ActionRecord action; Incident incident;
        lock (_runtime.Sync)
        {
            action = _runtime.Action(id);
            // Because the state changes before the lock is released, a second approval of the same
            // id fails here with 409.
            if (action.State != "pending_approval") throw new ApiException(409, "승인 대기 중인 조치만 승인할 수 있습니다.");
            // An expired action is saved as expired and audited before the error, so it cannot be
            // retried.
            if (action.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                action.State = "expired";
                _runtime.Store.SaveAction(action);
                _runtime.Store.Audit("policy", "action.expired", id, "Approval deadline elapsed.");
                throw new ApiException(409, "승인 기한이 지났습니다. 새 조치를 요청하세요.");
            }
            // The caller's hash must match both the stored hash and a fresh recomputation, so a
            // stored record whose fields no longer match its hash is refused.
            if (string.IsNullOrWhiteSpace(planHash) || planHash != action.PlanHash || Hash(action) != action.PlanHash)
                throw new ApiException(409, "승인 계획 해시가 일치하지 않습니다.");
            incident = _runtime.Incident(action.IncidentId);
            // For a real process stop, the captured target must still match the incident and the
            // current unambiguous evidence (process id and start time).
            if (action.PlaybookId == "PB_PROCESS_STOP_01" && !action.IsDemo)
            {
                try
                {
                    var approved = LocalProcessTarget.FromJson(action.TargetIdentity);
                    var evidence = LocalProcessTarget.RequireUnambiguousEvidence(
                        incident, _runtime.Store.GetEvidence(incident));
                    if (approved.DeviceId != incident.DeviceId ||
                        approved.ProcessInstanceId != incident.ProcessInstanceId ||
                        !string.Equals(approved.Image, incident.Image,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException();
                    if (evidence.ProcessId != approved.ProcessId ||
                        !LocalProcessTarget.MatchesStartEvidence(
                            evidence, approved.StartTime))
                        throw new InvalidOperationException();
                    // The responder's own recheck; any failure in this block becomes a 409 and
                    // nothing is stopped.
                    processes.Revalidate(approved);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    throw new ApiException(409,
                        "승인할 실행의 동일성·사용자·세션·보호 조건을 검증할 수 없습니다. " +
                        "종료하지 않았습니다.");
                }
            }
            // For a real network block, the captured target must still name the same instance and
            // image, and the target revalidates itself.
            if (action.PlaybookId == "PB_NETWORK_BLOCK_01" && !action.IsDemo)
            {
                try
                {
                    var approved = NetworkTarget.FromJson(action.TargetIdentity);
                    if (approved.DeviceId != incident.DeviceId ||
                        approved.ProcessInstanceId != incident.ProcessInstanceId ||
                        !string.Equals(approved.Image, incident.Image,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException();
                    approved.Revalidate();
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    throw new ApiException(409,
                        "승인 대상의 실행 인스턴스 또는 파일이 변경되었거나 " +
                        "검증할 수 없습니다. 새 조치를 요청하세요.");
                }
            }
            else if ((action.PlaybookId != "PB_PROCESS_STOP_01" || action.IsDemo) &&
                Target(incident) != action.TargetIdentity)
            {
                // Reached for investigate, preserve and demo actions, whose identity is the
                // default Target string; real process stops were checked above and are excluded.
                throw new ApiException(409, "조치 대상이 변경되어 다시 승인이 필요합니다.");
            }
            // Preconditions are rechecked because mode, safety switch or broker status may have
            // changed since the proposal; a failure is saved as blocked and returned, not thrown.
            var blocked = action.PlaybookId == "PB_NETWORK_BLOCK_01"
                ? NetworkPrecondition(incident)
                : action.PlaybookId == "PB_PROCESS_STOP_01"
                    ? ProcessStopPrecondition(incident)
                    : null;
            if (blocked is not null)
            {
                action.State = "blocked"; action.Verification = blocked;
                _runtime.Store.SaveAction(action);
                _runtime.Store.Audit("policy", "action.blocked", id, blocked);
                return action;
            }
            // Set before branching; StillAuthorized requires ApprovedAt for process stops.
            action.ApprovedAt = DateTimeOffset.UtcNow;
            _runtime.Store.Audit("local-user", "action.approved", id, action.PlanHash);
            // Investigation is only queued here; the action ends in the queued state and its
            // result appears on the incident.
            if (action.PlaybookId == "PB_INVESTIGATE_01")
            {
                _investigations.Enqueue(incident.IncidentId);
                action.State = "queued";
                action.Verification = "조사 작업을 내구성 있는 로컬 대기열에 저장했습니다. " +
                    "조사 결과는 사건에서 확인하세요.";
            }
            else if (action.PlaybookId == "PB_PRESERVE_01")
            {
                var preserved = _runtime.Store.PreserveEvidence(incident);
                // Preservation runs for demo incidents too; only the state and message differ.
                action.State = incident.IsDemo ? "simulated" : "completed";
                action.Verification = (incident.IsDemo ? "데모 근거 사본을 보존했습니다. 실제 호스트 변경 없음. " : "암호화된 로컬 근거를 보존했습니다. ") + preserved;
            }
            else if (incident.IsDemo) { action.State = "simulated"; action.Verification = "데모 대응을 시뮬레이션했습니다. 방화벽·프로세스·네트워크는 변경하지 않았습니다."; }
            else action.State = "executing";
            // The executing state is saved before the lock is released, so StillAuthorized sees it
            // during the stop.
            _runtime.Store.SaveAction(action);
            if (action.State != "executing")
            {
                _runtime.Store.Audit("policy", "action." + action.State, id, action.Verification ?? "");
                return action;
            }
        }
        // Only real process stops reach this point; the stop runs outside the lock and asks
        // StillAuthorized before acting.
        if (action.PlaybookId == "PB_PROCESS_STOP_01")
        {
            LocalProcessStopResult stop;
            try
            {
                stop = await processes.StopAsync(
                    LocalProcessTarget.FromJson(action.TargetIdentity),
                    () => StillAuthorized(action), ct);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // An unexpected error is treated as a possibly attempted change, so the action
                // needs verification instead of being retried.
                stop = new LocalProcessStopResult(false, true,
                    "실행 종료 결과를 확인하지 못했습니다. 다시 자동 실행하지 않습니다.");
            }
            lock (_runtime.Sync)
            {
                // For example, success with an attempted change gives completed; an attempted
                // change without success gives verification_required; no attempt gives failed,
                // even if Success is true.
                action.State = stop.Success && stop.MutationAttempted
                    ? "completed"
                    : stop.MutationAttempted ? "verification_required" : "failed";
                // Responder text is redacted before it is saved or audited.
                action.Verification = ApiRuntime.Redact(stop.Verification);
                _runtime.Store.SaveAction(action);
                _runtime.Store.Audit("policy", "action." + action.State, id, action.Verification);
                return action;
            }
        }
        // The only remaining path is a real network block sent to the broker.
        BrokerResult result;
        try { result = await _broker.BlockAsync(action, incident, ct); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            result = new BrokerResult(false, "권한 브로커 작업을 검증하지 못했습니다. " +
                "실제 차단 상태를 확인하세요.");
        }
        lock (_runtime.Sync)
        {
            // A broker failure becomes verification_required rather than failed, because the host
            // state is unknown.
            action.State = result.Success ? "completed" : "verification_required"; action.Verification = ApiRuntime.Redact(result.Verification);
            _runtime.Store.SaveAction(action);
            _runtime.Store.Audit("policy", "action." + action.State, id, action.Verification);
            return action;
        }
    }
    /// <summary>
    /// Same locked, unlocked, locked pattern as Approve; only real network rollbacks call the
    /// broker.
    /// </summary>
    public async Task<ActionRecord> Rollback(string id, CancellationToken ct)
    {
        ActionRecord action;
        lock (_runtime.Sync)
        {
            action = _runtime.Action(id);
            // Process stops are never rolled back, whatever their state.
            if (action.PlaybookId == "PB_PROCESS_STOP_01")
                throw new ApiException(409,
                    "실행 종료는 되돌릴 수 없습니다. 종료한 프로그램을 자동 재실행하지 않습니다.");
            // failed and verification_required are accepted as well, so a rollback can be
            // requested when the outcome is uncertain.
            if (action.State is not ("completed" or "simulated" or "verification_required" or "failed")) throw new ApiException(409, "복원 가능한 완료 조치가 아닙니다.");
            if (action.PlaybookId == "PB_INVESTIGATE_01")
                throw new ApiException(409, "조사에는 되돌릴 호스트 변경이 없습니다.");
            if (action.PlaybookId == "PB_PRESERVE_01")
            {
                // Undoing a preservation releases the preserved copy instead of calling the
                // broker.
                _runtime.Store.ReleasePreservedEvidence(action.IncidentId);
                action.State = "rolled_back";
                action.Verification = "보존 사본을 해제했습니다. " +
                    "원본 사건 근거는 일반 보관 정책을 따릅니다.";
            }
            else if (action.IsDemo) { action.State = "rolled_back"; action.Verification = "데모 조치 복원을 시뮬레이션했습니다. 실제 호스트 변경은 없습니다."; }
            else action.State = "rollback_requested";
            // rollback_requested is saved before the lock is released, marking the broker call in
            // progress.
            _runtime.Store.SaveAction(action);
            if (action.State != "rollback_requested")
            {
                _runtime.Store.Audit("local-user", "action.rollback", id, action.Verification ?? "");
                return action;
            }
        }
        // A broker rollback is sent only for a real non-preserve action, which in practice is a
        // network block.
        BrokerResult result;
        try { result = await _broker.RollbackAsync(action, ct); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            result = new BrokerResult(false, "권한 브로커 복원 결과를 검증하지 못했습니다. " +
                "실제 방화벽 상태를 확인하세요.");
        }
        lock (_runtime.Sync)
        {
            // An unconfirmed rollback becomes verification_required instead of reverting to the
            // earlier state.
            action.State = result.Success ? "rolled_back" : "verification_required"; action.Verification = ApiRuntime.Redact(result.Verification);
            _runtime.Store.SaveAction(action);
            _runtime.Store.Audit("local-user", "action.rollback", id, action.Verification);
            return action;
        }
    }
}

/// <summary>
/// Mutable data holder with empty-string defaults and no logic of its own.
/// </summary>
public sealed class SetupDecision
{
    public string Id { get; set; } = "";
    public string RequestedBySid { get; set; } = "";
    public bool Enable { get; set; }
    public string OperationId { get; set; } = "";
    public string ConsentText { get; set; } = "";
    public DateTimeOffset DecidedAt { get; set; }
}
