/*
 * Keeps, under one lock, the in-memory ledger that decides whether an incoming connection is
 * approved, held pending, dropped, timed out or blocked. Evaluate walks a fixed order: address
 * block, caller block, unlinked frames, live-session allows, caller allows, forever and once
 * address grants, closed keys, then pending holds. It opens a new pending window only when none of
 * them applies. TryGrant, HoldFor, RefuseClosed, Block and the drop and close methods move a
 * session key between the pending, closed and allowed sets, and ReleaseAbsent sweeps keys whose
 * sessions are gone. Server lists and Import replace whole collections, Export snapshots durable
 * state, and only an anonymous address whose prompt expired earns strikes, which become a durable
 * block at the policy threshold.
 */
using Guardian.Core.Models;

namespace Guardian.Core.Approval;

/// <summary>Approval, block and failure state for incoming connections.</summary>
public sealed class ConnectionApprovalBook
{
    /// <summary>
    /// Single monitor guarding every collection below. Each public method takes it for all reads
    /// and writes, and the *Unlocked helpers assume their caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Approver policy. It starts as "other" until SetMode or Import stores a normalized value.
    /// </summary>
    private string _mode = "other";
    /// <summary>
    /// Maps an address to the time its permanent grant was made.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _forever = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Session-scoped address grants. Being a List with no comparer of its own, every membership
    /// test passes a case-insensitive comparison, and adds guard against duplicates by hand.
    /// </summary>
    private readonly List<string> _once = new();
    /// <summary>
    /// Session keys approved for as long as their session stays present. EvaluateUnlocked checks
    /// them before any other allow.
    /// </summary>
    private readonly HashSet<string> _liveSessionAllows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For rdp grants, how long a live-session allow may outlive its vanished session. Forever
    /// grants use DateTimeOffset.MaxValue.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _rdpRetainUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Expired-prompt strike counts per address. Server list updates and ClearServerSuppliedAllows
    /// leave them intact.
    /// </summary>
    private readonly Dictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _blocked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Outstanding prompts keyed by session key, compared case-sensitively, unlike the address
    /// maps.
    /// </summary>
    private readonly Dictionary<string, PendingConnectionRecord> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Session keys already settled without approval. EvaluateUnlocked drops these instead of
    /// prompting again.
    /// </summary>
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);
    /// <summary>
    /// Caller keys use the "tool|remote" form built by CallerKey; this set and the next are kept
    /// apart by Block, TryGrant and the server lists.
    /// </summary>
    private readonly HashSet<string> _callerAllowed = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _callerBlocked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets the configured approver policy.</summary>
    public string Mode
    {
        // Read under the lock so a concurrent SetMode or Import is never observed halfway.
        get { lock (_gate) return _mode; }
    }

    /// <summary>
    /// PIN state is not kept: both properties are constant false, and Export writes null PIN fields
    /// to match.
    /// </summary>
    public bool UserPinConfigured => false;
    public bool PinFallback => false;

    /// <summary>Changes the approver, preserving state only when the mode is unchanged.</summary>
    public void SetMode(string mode)
    {
        // A request naming an on-device PIN mode leaves the previous mode untouched rather than
        // normalizing it.
        lock (_gate)
        {
            // PIN modes are retired in this edition: ignore any switch to them.
            if (ConnectionApprovalPolicy.IsOnDevicePin(mode))
                return;
            _mode = ConnectionApprovalPolicy.NormalizeApprover(mode);
        }
    }

    /// <summary>
    /// A QRGate RDP gate with no remaining session drops without a strike, even if the overall IPC
    /// deadline has physically elapsed while the desktop was locked.
    /// </summary>
    public void ReleaseAbsent(IEnumerable<string> activeSessionKeys, DateTimeOffset? now = null)
    {
        // A caller-supplied HashSet is used as is, with whatever comparer it already has. Any
        // other sequence is copied into a case-insensitive set.
        var active = activeSessionKeys as HashSet<string>
                     ?? activeSessionKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One timestamp serves every rdp deadline check in this sweep, so all keys are judged
        // against the same instant.
        var currentTime = now ?? DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // ToList snapshots the keys so removals inside the loop don't alter the dictionary
            // being enumerated. An rdp record whose PendingUntil is still ahead survives; any
            // other absent key is removed.
            foreach (var key in _pending.Keys.Where(key => !active.Contains(key)).ToList())
            {
                // RDP survives a brief CredSSP reconnect; every other tool is released
                // as soon as its last local peer has disappeared.
                if (_pending.TryGetValue(key, out var pending) &&
                    string.Equals(pending.ToolId, "rdp", StringComparison.OrdinalIgnoreCase) &&
                    currentTime < pending.PendingUntil)
                    continue;
                _pending.Remove(key);
            }
            // Closed markers for absent sessions are forgotten, so a key that reappears later is
            // evaluated afresh instead of dropped.
            _closed.RemoveWhere(key => !active.Contains(key));
            // A live allow for an absent session is kept only while its rdp retain deadline is
            // ahead. A forever rdp grant has MaxValue and is therefore never released by this
            // sweep.
            foreach (var key in _liveSessionAllows.Where(k => !active.Contains(k)).ToList())
            {
                if (_rdpRetainUntil.TryGetValue(key, out var until) && currentTime < until)
                    continue;
                _liveSessionAllows.Remove(key);
                _rdpRetainUntil.Remove(key);
                // For a key of the form "addr:" plus address, the matching once grant is also
                // consumed, so that grant ends with the session that used it.
                if (key.StartsWith("addr:", StringComparison.OrdinalIgnoreCase))
                    ConsumeOnceUnlocked(key["addr:".Length..]);
            }
        }
    }

    /// <summary>Evaluates one validated TCP peer without mutating failures.</summary>
    public ConnectionGateResult Evaluate(string rawAddress, string observationKey, string toolId,
        DateTimeOffset now, string? remoteId = null, bool askServer = false, bool linked = true)
    {
        // Normalization runs outside the lock. A null address still yields a session key from the
        // other parts.
        var address = ConnectionApprovalPolicy.NormalizeAddress(rawAddress);
        var key = ConnectionApprovalPolicy.SessionKey(address, observationKey, toolId, remoteId);
        lock (_gate)
            return EvaluateUnlocked(address, key, toolId, now, remoteId, askServer, linked);
    }

    /// <summary>Records an explicit desktop permission without storing a PIN or picker placement.</summary>
    public bool TryGrant(string rawAddress, string scope, DateTimeOffset now, string? toolId = null,
        string? remoteId = null, string? boundSessionKey = null)
    {
        // Scope is normalized once; only the exact value "forever" gets permanent treatment, and
        // everything else acts as session scope.
        var normalizedScope = ConnectionApprovalPolicy.NormalizeScope(scope);
        var caller = CallerKey(toolId, remoteId);
        lock (_gate)
        {
            // 'Blocked' is the remote's one-way door closed: a cached grant must not let it in.
            if (caller != null)
            {
                // A named caller is decided only by the caller sets and its own session key; the
                // address maps stay untouched. A blocked caller gets false whatever the scope.
                if (_callerBlocked.Contains(caller)) return false;
                // Built from rawAddress as passed, without normalization or an observation key.
                // Block derives its caller key the same way, so the two match.
                var callerSession = ConnectionApprovalPolicy.SessionKey(rawAddress, null, toolId ?? "", remoteId);
                if (normalizedScope == "forever")
                {
                    _callerAllowed.Add(caller);
                    _callerBlocked.Remove(caller);
                    _liveSessionAllows.Add(callerSession);
                }
                else
                {
                    _liveSessionAllows.Add(callerSession);
                }
                // Clearing pending and closed lets the next Evaluate for this key reach the
                // live-session allow and return Approved.
                _pending.Remove(callerSession);
                _closed.Remove(callerSession);
                return true;
            }

            var address = ConnectionApprovalPolicy.NormalizeAddress(rawAddress);
            if (address is null)
            {
                // Relay-bridged clients have no TCP peer address. Approval is per service session:
                // the grant is valid only while that exact QRGate session remains open.
                var relayKey = SessionKeyOrBound(null, null, toolId ?? "", remoteId, boundSessionKey);
                // Refuses a key that is blank or is only the bare "tool:" or "obs:" prefix, so no
                // grant is recorded without something identifying the session.
                if (string.IsNullOrWhiteSpace(relayKey) || relayKey.Equals("tool:", StringComparison.OrdinalIgnoreCase) ||
                    relayKey.Equals("obs:", StringComparison.OrdinalIgnoreCase))
                    return false;
                _liveSessionAllows.Add(relayKey);
                _pending.Remove(relayKey);
                _closed.Remove(relayKey);
                return true;
            }
            // An address block outranks any grant: false is returned and nothing is recorded.
            if (_blocked.ContainsKey(address)) return false;
            var key = ConnectionApprovalPolicy.SessionKey(address, null, toolId ?? "", remoteId);
            if (normalizedScope == "forever")
            {
                // A forever grant replaces any once grant, so the address ends up in only one of
                // the two collections.
                _forever[address] = now;
                _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
                _liveSessionAllows.Add(key);
            }
            else
            {
                // The duplicate check is case-insensitive because the List itself is not.
                if (!_once.Contains(address, StringComparer.OrdinalIgnoreCase))
                    _once.Add(address);
                _liveSessionAllows.Add(key);
            }
            // An rdp session grant made at time T is kept by ReleaseAbsent until T plus ten
            // minutes after its session vanishes. A forever grant never expires there.
            if (string.Equals(toolId, "rdp", StringComparison.OrdinalIgnoreCase))
                _rdpRetainUntil[key] = normalizedScope == "forever" ? DateTimeOffset.MaxValue : now + RdpReconnectGrace;
            // Drops pending and closed state for the tool-agnostic key and every address-derived
            // pending record, so stale prompts for this address disappear.
            ClearGateUnlocked(address);
            return true;
        }
    }

    /// <summary>
    /// Grace period that TryGrant adds to an rdp session grant's retain deadline.
    /// </summary>
    internal static readonly TimeSpan RdpReconnectGrace = TimeSpan.FromMinutes(10);

    /// <summary>Extends a pending decision until phone approval has had its full window.</summary>
    public void HoldFor(string rawAddress, string observationKey, string toolId,
        DateTimeOffset until, string? remoteId = null, string? boundSessionKey = null)
    {
        // Key derivation matches DropWithoutStrike and RefuseClosed, so those later calls find the
        // record stored here.
        var address = ConnectionApprovalPolicy.NormalizeAddress(rawAddress);
        var key = SessionKeyOrBound(address, observationKey, toolId, remoteId, boundSessionKey);
        var caller = CallerKey(toolId, remoteId);
        lock (_gate)
        {
            // A block on either the caller or the address makes the hold a no-op, so a blocked
            // principal never regains a pending prompt.
            if (caller is not null && _callerBlocked.Contains(caller)) return;
            if (address is not null && _blocked.ContainsKey(address)) return;
            // Removing the closed marker lets a previously dropped key prompt again. The record's
            // start is the wall clock, while its end is the caller's until.
            _closed.Remove(key);
            _pending[key] = new PendingConnectionRecord(
                key, address, toolId, DateTimeOffset.UtcNow, until);
        }
    }

    /// <summary>Releases a service-session approval hold without treating guardian cleanup as a phone refusal.</summary>
    public void DropWithoutStrike(string rawAddress, string observationKey, string toolId,
        string? remoteId = null, string? boundSessionKey = null)
    {
        // Marking the key closed makes later Evaluate calls return Drop without striking, and
        // failures are never touched here.
        var key = SessionKeyOrBound(ConnectionApprovalPolicy.NormalizeAddress(rawAddress),
            observationKey, toolId, remoteId, boundSessionKey);
        lock (_gate)
        {
            _pending.Remove(key);
            _closed.Add(key);
        }
    }

    /// <summary>Records an explicit phone refusal.</summary>
    public void RefuseClosed(string rawAddress, string observationKey, string toolId,
        string? remoteId = null, string? boundSessionKey = null)
    {
        // Same key derivation as HoldFor, so the refusal reaches the prompt that HoldFor
        // registered.
        var address = ConnectionApprovalPolicy.NormalizeAddress(rawAddress);
        var key = SessionKeyOrBound(address, observationKey, toolId, remoteId, boundSessionKey);
        var caller = CallerKey(toolId, remoteId);
        lock (_gate)
        {
            // 'Change' on the phone reopens the prompt; the overall 'Blocked' latch stays.
            if (caller is not null)
                _callerAllowed.Remove(caller);
            // Address grants are revoked, but blocks and failure counts stay as they are, so a
            // refusal is never counted as a strike.
            if (address is not null)
            {
                _forever.Remove(address);
                _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
            }
            // Removing the live allow and marking the key closed makes the next Evaluate return
            // Drop unless a fresh grant arrives.
            _liveSessionAllows.Remove(key);
            _pending.Remove(key);
            _closed.Add(key);
        }
    }

    /// <summary>Blocks an address/caller and clears remaining state for that principal.</summary>
    public void Block(string rawAddress, string toolId, string? remoteId, DateTimeOffset now,
        string? boundSessionKey = null)
    {
        var caller = CallerKey(toolId, remoteId);
        lock (_gate)
        {
            // A named caller is blocked by caller key alone, and the method returns before any
            // address map is touched.
            if (caller is not null)
            {
                _callerBlocked.Add(caller);
                _callerAllowed.Remove(caller);

                // Built from the raw address exactly as TryGrant does, so it matches the live key
                // written there.
                var callerSession = ConnectionApprovalPolicy.SessionKey(rawAddress, null, toolId ?? "", remoteId);
                _pending.Remove(callerSession);
                _closed.Add(callerSession);
                return;
            }
            // A caller-ID tool that arrived without a resolvable remote id has only its current
            // session closed. There is no caller identity to carry a durable block.
            if (ConnectionApprovalPolicy.UsesCallerId(toolId))
            {
                var relayKey = SessionKeyOrBound(ConnectionApprovalPolicy.NormalizeAddress(rawAddress),
                    null, toolId ?? "", remoteId, boundSessionKey);
                _pending.Remove(relayKey);
                _closed.Add(relayKey);
                return;
            }
            // Only plain address tools reach the durable address block.
            var address = ConnectionApprovalPolicy.NormalizeAddress(rawAddress);
            if (address is null) return;
            _blocked[address] = now;
            _forever.Remove(address);
            _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
            // Pending caller and relay records that share this address are kept. Live-session
            // allows also remain, but EvaluateUnlocked checks the address block before them for
            // non-caller tools.
            RemovePendingUnlocked(address);
        }
    }

    /// <summary>Clears only cached grants supplied by a previous QRGate instance.</summary>
    public void ClearServerSuppliedAllows()
    {
        lock (_gate)
        {
            // Only allow collections are emptied. Blocks, failures, pending and closed keys
            // survive, and retain deadlines stay but lose their live allows.
            _forever.Clear();
            _once.Clear();
            _callerAllowed.Clear();
            _liveSessionAllows.Clear();
        }
    }

    /// <summary>Applies QRGate's authoritative lists while preserving strike counters.</summary>
    public void ApplyServerLists(IEnumerable<string>? whitelist, IEnumerable<string>? blocked, DateTimeOffset now,
        IEnumerable<CallerRule>? callersAllowed = null, IEnumerable<CallerRule>? callersBlocked = null)
    {
        lock (_gate)
        {
            // Each list is applied only when supplied: null leaves that category as it was, while
            // an empty list clears it.
            if (whitelist is not null)
            {
                _forever.Clear();
                foreach (var value in whitelist)
                {
                    var address = ConnectionApprovalPolicy.NormalizeAddress(value);
                    if (address is null) continue;
                    // Whitelisting lifts an address block but keeps its strike count.
                    _blocked.Remove(address);
                    _forever[address] = now;
                    _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
                    RemovePendingUnlocked(address);
                }
            }
            if (blocked is not null)
            {
                // Applied after the whitelist, so an address listed in both ends up blocked and
                // absent from _forever.
                _blocked.Clear();
                foreach (var value in blocked)
                {
                    var address = ConnectionApprovalPolicy.NormalizeAddress(value);
                    if (address is null) continue;
                    _blocked[address] = now;
                    _forever.Remove(address);
                    _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
                    RemovePendingUnlocked(address);
                }
            }
            // Both caller sets are rebuilt whenever either list is supplied. A missing list counts
            // as empty, so sending only allowed callers also clears every caller block.
            if (callersAllowed is not null || callersBlocked is not null)
            {
                _callerAllowed.Clear();
                _callerBlocked.Clear();
                foreach (var rule in callersAllowed ?? [])
                {
                    // Rules whose remote id doesn't resolve produce no key and are skipped
                    // silently.
                    if (CallerKey(rule.Tool, rule.RemoteId) is { } key) _callerAllowed.Add(key);
                }
                foreach (var rule in callersBlocked ?? [])
                {
                    if (CallerKey(rule.Tool, rule.RemoteId) is { } key) _callerBlocked.Add(key);
                }
            }
            // Closed keys are pruned only after at least one list actually replaced state.
            if (whitelist is not null || blocked is not null || callersAllowed is not null || callersBlocked is not null)
                PruneClosedKeysUnlocked();
        }
    }

    /// <summary>Records that pending phone UI exhausted its deadline without a refusal.</summary>
    public void CloseWithoutStrike(string sessionKey)
    {
        // A blank key is ignored so no empty marker lands in _closed. The key is used verbatim,
        // with no derivation.
        if (string.IsNullOrWhiteSpace(sessionKey)) return;
        lock (_gate)
        {
            _pending.Remove(sessionKey);
            _closed.Add(sessionKey);
        }
    }

    /// <summary>Returns a point-in-time snapshot of unexpired pending approval requests.</summary>
    public IReadOnlyList<PendingConnectionRecord> PendingConnections(DateTimeOffset now)
    {
        // Expired records remain stored but are filtered out, and the soonest deadline comes
        // first.
        lock (_gate)
            return _pending.Values.Where(item => item.PendingUntil > now)
                .OrderBy(item => item.PendingUntil).ToList();
    }

    /// <summary>Returns durable blocked addresses with their strike counts.</summary>
    public IReadOnlyList<BlockedAddressRecord> BlockedAddresses()
    {
        // An address with no recorded strikes reports 0. The newest block is listed first.
        lock (_gate)
            return _blocked.Select(pair => new BlockedAddressRecord(
                pair.Key, _failures.GetValueOrDefault(pair.Key), pair.Value))
                .OrderByDescending(item => item.BlockedAt).ToList();
    }

    /// <summary>Exports durable preference and lockout state.</summary>
    public ConnectionApprovalState Export()
    {
        // Live-session allows and rdp retain deadlines are not exported, so session grants die
        // with the process. Pending records and closed keys are exported, and caller keys that
        // ParseCallerKey can't split are left out.
        lock (_gate)
            return new ConnectionApprovalState
            {
                SchemaVersion = ConnectionApprovalState.CurrentSchemaVersion,
                Mode = _mode,
                PinFallback = false,
                Forever = _forever.Select(pair => new ConnectionApprovalGrant(pair.Key, pair.Value)).ToList(),
                Once = _once.ToList(),
                Failures = new Dictionary<string, int>(_failures, StringComparer.OrdinalIgnoreCase),
                Blocked = _blocked.Select(pair => new BlockedAddressRecord(
                    pair.Key, _failures.GetValueOrDefault(pair.Key), pair.Value)).ToList(),
                Pending = _pending.Values.ToList(),
                ClosedKeys = _closed.ToList(),
                CallersAllowed = _callerAllowed.Select(ParseCallerKey).Where(r => r is not null).Cast<CallerRule>().ToList(),
                CallersBlocked = _callerBlocked.Select(ParseCallerKey).Where(r => r is not null).Cast<CallerRule>().ToList(),
                UserPinSalt = null,
                UserPinHash = null,
            };
    }

    /// <summary>Imports state; returns true when the imported state came from a legacy or PIN-based format.</summary>
    public bool Import(ConnectionApprovalState? state)
    {
        // A null state leaves everything untouched and reports no migration.
        if (state is null) return false;
        var v2 = state.SchemaVersion >= 2;
        var hasPinFields = state.PinFallback || !string.IsNullOrEmpty(state.UserPinSalt) ||
                           !string.IsNullOrEmpty(state.UserPinHash);
        // Schema 1 counts as legacy. Schema 2 with PinFallback set is also legacy, yet its grants
        // still load because the v2 branch runs.
        var legacyMigration = !v2 || hasPinFields;
        lock (_gate)
        {
            _mode = ConnectionApprovalPolicy.NormalizeApprover(state.Mode);
            // Allow collections are cleared before the version check, so pre-v2 state imports with
            // no grants at all. Failures, blocks, pending, closed keys and caller blocks load for
            // every version; _liveSessionAllows is not touched.
            _forever.Clear(); _once.Clear(); _callerAllowed.Clear();
            if (v2)
            {
                foreach (var grant in state.Forever)
                {
                    var address = ConnectionApprovalPolicy.NormalizeAddress(grant.Address);
                    if (address is not null) _forever[address] = grant.ApprovedAt;
                }
                // Once entries are normalized and invalid ones dropped, but duplicates in the
                // stored list are kept.
                _once.AddRange(state.Once.Select(ConnectionApprovalPolicy.NormalizeAddress)
                    .Where(address => address is not null)!);
                foreach (var rule in state.CallersAllowed ?? [])
                {
                    if (CallerKey(rule.Tool, rule.RemoteId) is { } allowedKey) _callerAllowed.Add(allowedKey);
                }
            }
            _failures.Clear();
            foreach (var pair in state.Failures)
            {
                var address = ConnectionApprovalPolicy.NormalizeAddress(pair.Key);
                if (address is not null) _failures[address] = pair.Value;
            }
            _blocked.Clear();
            foreach (var record in state.Blocked)
            {
                var address = ConnectionApprovalPolicy.NormalizeAddress(record.Address);
                if (address is not null) _blocked[address] = record.BlockedAt;
            }
            _pending.Clear();
            // Pending records keep their stored keys and deadlines verbatim. A later record with
            // the same key overwrites an earlier one.
            foreach (var record in state.Pending) _pending[record.SessionKey] = record;
            _closed.Clear();
            foreach (var key in state.ClosedKeys) _closed.Add(key);
            _callerBlocked.Clear();
            foreach (var rule in state.CallersBlocked ?? [])
            {
                if (CallerKey(rule.Tool, rule.RemoteId) is { } blockedKey) _callerBlocked.Add(blockedKey);
            }
        }
        return legacyMigration;
    }

    private ConnectionGateResult EvaluateUnlocked(string? address, string key, string toolId,
        DateTimeOffset now, string? remoteId, bool askServer, bool linked)
    {
        // Caller-ID tools skip the address block check below and are governed by caller blocks
        // instead.
        var usesCallerId = ConnectionApprovalPolicy.UsesCallerId(toolId);
        // Blocked is a cancellation, not a negotiation: no prompt, no placement, no billable use.
        if (address is not null && !usesCallerId && _blocked.TryGetValue(address, out var blockedAt))
        {
            // A blocked attempt is also marked closed, so no prompt for it survives.
            _pending.Remove(key); _closed.Add(key);
            return new ConnectionGateResult(ConnectionGateDecision.Blocked, address, key,
                _failures.GetValueOrDefault(address), false, null, toolId);
        }
        var callerKey = CallerKey(toolId, remoteId);
        if (callerKey is not null && _callerBlocked.Contains(callerKey))
        {
            _pending.Remove(key); _closed.Add(key);
            return new ConnectionGateResult(ConnectionGateDecision.Blocked, address, key,
                address is null ? 0 : _failures.GetValueOrDefault(address), false, null, toolId);
        }
        // A non-loopback frame may still belong to the snapshot TCP peer. Never let pixels enter
        // the prompt/service-session state merely because the address belongs to someone else.
        if (!linked)
        {
            // An unlinked frame is dropped without a closed marker, so a later linked attempt with
            // the same key can still prompt.
            _pending.Remove(key);
            return new ConnectionGateResult(ConnectionGateDecision.Drop, address, key,
                address is null ? 0 : _failures.GetValueOrDefault(address), false, null, toolId);
        }
        // Only the guardian core mediates phone prompting. Its live session is the
        // relationship that remains open while a client changes screen. This
        // deliberately does not fall back to the per-connection ledger.
        if (_liveSessionAllows.Contains(key))
        {
            // A live allow also clears stale pending and closed state for the key. It reports zero
            // failures whatever the address count.
            _pending.Remove(key); _closed.Remove(key);
            return new ConnectionGateResult(ConnectionGateDecision.Approved, address, key, 0, false, null, toolId);
        }
        // A caller (phone/tablet) is trusted per NAMED caller. The core grant is 'this
        // caller may use this tool' — nothing is decided about any other caller or
        // about who later carries the device. Only 'Forever' saves it; a 'Session'
        // grant lives on this process's memory and dies with it.
        if (!askServer && callerKey is not null && _callerAllowed.Contains(callerKey))
        {
            _pending.Remove(key);
            _closed.Remove(key);
            return new ConnectionGateResult(ConnectionGateDecision.Approved, address, key, 0, false, null, toolId);
        }
        // askServer set bypasses caller, forever and once grants and sends the decision down the
        // pending path; live-session allows still apply. Forever grants serve only plain address
        // tools with no named caller, and they add no live allow, so approval is re-derived from
        // _forever on every call.
        bool addressForever = !askServer && address is not null && !usesCallerId
                              && callerKey is null && _forever.ContainsKey(address);
        if (addressForever)
        {
            ClearGateUnlocked(address!);
            return new ConnectionGateResult(ConnectionGateDecision.Approved, address, key, 0, false, null, toolId);
        }
        if (!askServer && address is not null && !usesCallerId && callerKey is null &&
            _once.Exists(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase)))
        {
            // A once grant becomes a live-session allow for this key. ReleaseAbsent then consumes
            // the once entry when the session disappears.
            _liveSessionAllows.Add(key);
            ClearGateUnlocked(address);
            return new ConnectionGateResult(ConnectionGateDecision.Approved, address, key, 0, false, null, toolId);
        }
        // A closed key drops quietly with no strike, however often it returns.
        if (_closed.Contains(key))
            return new ConnectionGateResult(ConnectionGateDecision.Drop, address, key,
                address is null ? 0 : _failures.GetValueOrDefault(address), false, null, toolId);
        if (_pending.TryGetValue(key, out var pending))
        {
            // Within the window the same deadline is reported again; repeated calls never extend
            // it.
            if (now < pending.PendingUntil)
                return new ConnectionGateResult(ConnectionGateDecision.Pending, address, key,
                    address is null ? 0 : _failures.GetValueOrDefault(address), false, pending.PendingUntil, toolId);
            // The expired record moves to closed, so its timeout fires once and later calls Drop.
            _pending.Remove(key); _closed.Add(key);
            // A named caller applies a standing block on its next attempt. An anonymous
            // address can still trigger one active-but-finite strike per fresh prompt.
            int failures = 0;
            bool blocked = false;
            if (callerKey is null && !usesCallerId)
                (failures, blocked) = StrikeUnlocked(address, now);
            return new ConnectionGateResult(blocked ? ConnectionGateDecision.Blocked : ConnectionGateDecision.Timeout,
                address, key, failures, blocked, null, toolId);
        }
        // A fresh prompt opens a window that starts at now and lasts the policy length.
        var until = now + ConnectionApprovalPolicy.Window;
        _pending[key] = new PendingConnectionRecord(key, address, toolId, now, until);
        return new ConnectionGateResult(ConnectionGateDecision.Pending, address, key,
            address is null ? 0 : _failures.GetValueOrDefault(address), false, until, toolId);
    }

    /// <summary>
    /// Removes only the first case-insensitive match and reports whether one existed.
    /// </summary>
    private bool ConsumeOnceUnlocked(string address)
    {
        int index = _once.FindIndex(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        _once.RemoveAt(index); return true;
    }

    /// <summary>
    /// Targets the key built with an empty tool and no observation key or remote id, then every
    /// address-derived pending record.
    /// </summary>
    private void ClearGateUnlocked(string address)
    {
        var toolAgnostic = ConnectionApprovalPolicy.SessionKey(address, null, "", null);
        _pending.Remove(toolAgnostic);
        _closed.Remove(toolAgnostic);
        RemovePendingUnlocked(address);
    }

    /// <summary>
    /// Matching uses each record's Address field, not its key.
    /// </summary>
    private void RemovePendingUnlocked(string address)
    {
        // Caller and relay-session keys are deliberately not address-derived. Administrative
        // lists and durable blocks must not discard another unrelated caller's pending request.
        foreach (var key in _pending
                     .Where(pair => string.Equals(pair.Value.Address, address, StringComparison.OrdinalIgnoreCase)
                                    && !pair.Key.StartsWith("caller:", StringComparison.OrdinalIgnoreCase)
                                    && !pair.Key.StartsWith("relay:", StringComparison.OrdinalIgnoreCase))
                     .Select(pair => pair.Key).ToList())
            _pending.Remove(key);
    }

    /// <summary>
    /// Bounds long-running dedupe state. Address keys are pruned by administrative list
    /// changes; caller/relay keys are pruned whenever their governing allow/block state changes.
    /// </summary>
    private void PruneClosedKeysUnlocked()
    {
        // Address-keyed closed markers stay only while the address is still blocked. Caller-keyed
        // markers stay only while the remainder after "caller:" is in _callerBlocked, relay-keyed
        // ones are always removed, and any other key is kept.
        _closed.RemoveWhere(key =>
        {
            if (key.StartsWith("addr:", StringComparison.OrdinalIgnoreCase))
            {
                var address = key["addr:".Length..];
                return !_blocked.ContainsKey(address);
            }
            if (key.StartsWith("caller:", StringComparison.OrdinalIgnoreCase))
            {
                var callerKey = key["caller:".Length..];
                return !_callerBlocked.Contains(callerKey);
            }
            if (key.StartsWith("relay:", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        });
    }

    /// <summary>Counts one expired prompt for an address and blocks it at the lockout threshold.</summary>
    private (int Failures, bool Blocked) StrikeUnlocked(string? address, DateTimeOffset now)
    {
        // Without an address there is nothing to count, so no strike and no block.
        if (address is null) return (0, false);
        int failures = _failures.GetValueOrDefault(address) + 1;
        _failures[address] = failures;
        // Below the threshold only the counter rises.
        if (failures < ConnectionApprovalPolicy.FailuresBeforeBlock)
            return (failures, false);
        // At the threshold the address is blocked and its grants revoked. Live allows equal to
        // "addr:" plus the address, or containing ":" plus it, are removed; the count is kept, so
        // BlockedAddresses reports it.
        _blocked[address] = now;
        _forever.Remove(address);
        _once.RemoveAll(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase));
        _liveSessionAllows.RemoveWhere(key =>
            key.Equals($"addr:{address}", StringComparison.OrdinalIgnoreCase) ||
            key.Contains($":{address}", StringComparison.OrdinalIgnoreCase));
        return (failures, true);
    }

    /// <summary>
    /// The bound session key is used, trimmed, only when there is no address and no resolvable
    /// remote id. Otherwise the policy key is built.
    /// </summary>
    private static string SessionKeyOrBound(string? address, string? observationKey, string? toolId,
        string? remoteId, string? boundSessionKey)
    {
        if (address is null && RemoteToolApiNames.RemoteId(remoteId) is null &&
            !string.IsNullOrWhiteSpace(boundSessionKey))
            return boundSessionKey.Trim();
        return ConnectionApprovalPolicy.SessionKey(address, observationKey, toolId, remoteId);
    }

    /// <summary>
    /// Returns null when the remote id doesn't resolve; otherwise the tool's API id and the remote
    /// id joined by '|'.
    /// </summary>
    private static string? CallerKey(string? toolId, string? remoteId)
    {
        var caller = RemoteToolApiNames.RemoteId(remoteId);
        return caller is null ? null : RemoteToolApiNames.ApiToolId(toolId) + "|" + caller;
    }

    private static CallerRule? ParseCallerKey(string key)
    {
        // Splits at the first '|'. A missing, leading or trailing separator gives null, so "x|y"
        // yields ("x","y") while "|y" and "x|" yield nothing.
        int separator = key.IndexOf('|', StringComparison.Ordinal);
        return separator <= 0 || separator == key.Length - 1 ? null
            : new CallerRule(key[..separator], key[(separator + 1)..]);
    }
}
