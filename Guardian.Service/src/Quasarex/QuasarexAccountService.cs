/*
 * Links this PC to an account server and keeps that link working. The device token and a public
 * JSON record are kept in the state directory, and a periodic check-in pulls rules, the signed
 * license lease, terms and pause state from the server. Local events are written to a persistent
 * outbox and sent in batches. An incoming remote session reaches TrackPending, which places a
 * local hold and starts DecideAsync in the background. DecideAsync creates a server request and
 * long-polls it until a signed decision or a deadline, and ApplyDecision then grants or releases
 * the hold. The license phase is recomputed after every lease, and it gates both enabling
 * protection and sending new requests.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Approval;
using Guardian.Core.Abstractions;
using Guardian.Core.Updates;
using Guardian.Service;
using Guardian.Service.Approval;
using Guardian.Core;
using Guardian.Core.Models;
using Guardian.Core.Licensing;
using Guardian.Core.Presentation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Guardian.Service.Quasarex;

public sealed class QuasarexAccountService : IQuasarexApprovalBroker, IHostedService
{
	/// <summary>
	/// These delegates are internal and settable, so the stop reason that StopAsync records can be
	/// substituted. StopAsync checks them in this order: shutdown, then update, then uninstall.
	/// </summary>
	internal Func<bool> ShutdownProbe { get; set; } = WindowsPowerState.IsShuttingDown;
	internal Func<bool> UpdateStopProbe { get; set; } = () => UpdateStopMarker.IsSet();
	internal Func<bool> UninstallStopProbe { get; set; } = () => UninstallStopMarker.IsSet();
	internal Action UninstallStopClear { get; set; } = () => UninstallStopMarker.Clear();

	/// <summary>
	/// This bounds the server's next check-in interval, so 30 becomes 60 and 100000 becomes 86400.
	/// MinCheckInSeconds is also the retry delay after a failed check-in.
	/// </summary>
	private const int MinCheckInSeconds = 60;
	private const int MaxCheckInSeconds = 86400;

	public const string UninstallNotifyArgument = "--notify-uninstalling";

	private readonly QuasarexDeviceApi _api;
	private readonly ConnectionApprovalBook _approvals;
	private readonly Action _persistApprovals;
	private readonly ILogger<QuasarexAccountService> _logger;
	private readonly QuasarexEventOutbox _outbox;
	private readonly ProtectionEnabledStore _protection;
	private readonly QuasarexUpdateCoordinator? _updates;
	private readonly ILicenseClient? _license;
	private readonly Func<ProtectionCoordinator>? _coordinator;
	private readonly string _directory;
	private readonly string _installId;
	private readonly string _publicPath;
	/// <summary>
	/// A single-entry lock around the pending terms notice and around the token and record write in
	/// LinkAsync.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Holds the flight keys that have a DecideAsync running. TrackPending uses TryAdd as its
	/// one-at-a-time guard. The key is removed in DecideAsync's finally block or by
	/// RefuseConnectionAsync.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _inflight = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Holds the flight keys for which the server accepted a request. While a key is here,
	/// TrackPending does not ask again for the same session; NoteLiveSessions drops the key after
	/// two consecutive absences.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _asked = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Counts the consecutive NoteLiveSessions calls in which an asked key was missing.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> _askedAbsent = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Pending requests by normalized address. TrackPending stores a placeholder with an empty
	/// request id here, so a refusal can find the request before the server has answered.
	/// </summary>
	private readonly ConcurrentDictionary<string, PendingCloudRequest> _byAddress = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Pending requests by server request id. RememberPending fills this only once the id is known.
	/// </summary>
	private readonly ConcurrentDictionary<string, PendingCloudRequest> _byRequestId = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Sessions the server allowed, keyed by session key. The session-stop and active-address
	/// reports remove entries and post the matching end events.
	/// </summary>
	private readonly ConcurrentDictionary<string, PendingCloudRequest> _liveAllowed = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Counters of missed reports, used by ReportActiveRemoteAddresses and cleared by
	/// ReportSessionStopped.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> _absentCycles = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Dedupe keys for installer and privilege events, so each is enqueued once per key.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _sessionEventDedupe = new(StringComparer.OrdinalIgnoreCase);
	private string? _token;
	private DeviceLinkRecord _record = new();
	private HashSet<string> _whitelist = new(StringComparer.OrdinalIgnoreCase);
	private bool _removedFromAccount;
	/// <summary>
	/// The offset added to local UTC to approximate server time. It starts from the persisted
	/// watermark and is reset from each verified lease's issue time.
	/// </summary>
	private TimeSpan _clockSkew = TimeSpan.Zero;
	/// <summary>
	/// Cancels the background loops. StartAsync creates it linked to the host token; LinkAsync
	/// creates a fresh one only if none exists yet.
	/// </summary>
	private CancellationTokenSource? _lifetime;
	private LicenseLeasePhase _licensePhase;
	private string? _leaseStatus;
	private string? _leaseMessage;
	private string? _reportedRejectedLease;
	private DateTimeOffset? _protectedUntil;
	private readonly LicenseTimeWatermark _timeWatermark;
	private volatile bool _serverProtectionPaused;
	private TermsChangeNotice? _pendingTermsNotice;

	/// <summary>
	/// Fills in defaults for the optional collaborators and makes sure the state directory exists.
	/// Load then reads the saved link, and SyncLicenseBind pushes the device and account bind to a
	/// file-based license client.
	/// </summary>
	public QuasarexAccountService(ILogger<QuasarexAccountService> logger, ConnectionApprovalStore approvals,
		QuasarexDeviceApi? api = null, string? directory = null, QuasarexUpdateCoordinator? updates = null,
		ProtectionEnabledStore? protection = null, QuasarexEventOutbox? outbox = null,
		ILicenseClient? license = null, Func<ProtectionCoordinator>? coordinator = null,
		string? installId = null)
	{
		_logger = logger;
		_approvals = approvals.Book;
		_persistApprovals = approvals.Save;
		_api = api ?? new QuasarexDeviceApi(productVersion: ProductVersionStamp.FromAssembly(typeof(QuasarexAccountService).Assembly));
		_directory = directory ?? GuardianPaths.StateDirectory;
		// The directory must exist before the install id store, the outbox and the watermark file
		// touch it.
		Directory.CreateDirectory(_directory);
		// A blank or whitespace install id reads or creates the persisted one; a supplied id is
		// trimmed.
		_installId = string.IsNullOrWhiteSpace(installId)
			? InstallIdStore.GetOrCreate(_directory)
			: installId.Trim();
		_publicPath = Path.Combine(_directory, "quasarex-device.json");
		_outbox = outbox ?? new QuasarexEventOutbox(_directory, logger);
		_protection = protection ?? new ProtectionEnabledStore(_directory);
		_updates = updates;
		_license = license;
		_coordinator = coordinator;
		_timeWatermark = new LicenseTimeWatermark(Path.Combine(_directory, "license-time-watermark.txt"));
		// The skew is restored from the watermark file, so Now() keeps the last known server
		// offset until a new lease arrives.
		_clockSkew = _timeWatermark.ClockSkew;
		Load();
		SyncLicenseBind();
	}

	public string? LastLeaseStatus => _leaseStatus;

	internal string? LeaseMessageForTests => _leaseMessage;

	internal LicenseLeasePhase LicensePhaseForTests => _licensePhase;

	public bool LastCheckInSucceeded { get; private set; }

	/// <summary>
	/// Only checks that a non-blank token is held; nothing is verified with the server.
	/// </summary>
	public bool IsLinked => !string.IsNullOrWhiteSpace(_token);

	public bool RemovedFromAccount => _removedFromAccount;

	public string? TryGetDeviceToken()
	{
		return string.IsNullOrWhiteSpace(_token) ? null : _token;
	}

	public string? AccountName => string.IsNullOrWhiteSpace(_record.AccountName)
		? null : _record.AccountName.Trim();

	public string? AccountPhone => string.IsNullOrWhiteSpace(_record.AccountPhone)
		? null : _record.AccountPhone.Trim();

	public bool ProtectionEnabled => _protection.Enabled;

	/// <summary>
	/// All five conditions must hold. PcsAllowed null (never reported) counts as allowed, while 0
	/// blocks: with PcsAllowed 0 this is false even on a linked PC with protection on.
	/// </summary>
	public bool AllowsNewCloudRequests => IsLinked
		&& _protection.Enabled
		&& !_serverProtectionPaused
		&& (_record.PcsAllowed is null or > 0)
		&& LicenseLeaseEvaluator.MayCreateConnectionRequest(_licensePhase);

	public bool ServerProtectionPaused => _serverProtectionPaused;

	public bool HasLiveAllowedSession => !_liveAllowed.IsEmpty;

	/// <summary>
	/// Read under _gate because NoteServerTerms replaces the notice from the check-in task.
	/// </summary>
	public TermsChangeNotice? PendingTermsNotice
	{
		get
		{
			_gate.Wait();
			try { return _pendingTermsNotice; }
			finally { _gate.Release(); }
		}
	}

	/// <summary>
	/// Only the currently pending version can be dismissed, compared ordinally after normalization.
	/// It is stored as TermsNoticeShownFor, which NoteServerTerms passes to ShouldNotify on later
	/// check-ins. Returns false if the version does not normalize or does not match.
	/// </summary>
	public bool DismissTermsNotice(string version)
	{
		var normalized = TermsOfService.Normalize(version);
		if (normalized is null) return false;
		_gate.Wait();
		try
		{
			if (_pendingTermsNotice is null
				|| !string.Equals(_pendingTermsNotice.Version, normalized, StringComparison.Ordinal))
				return false;
			_record = _record with { TermsNoticeShownFor = normalized };
			_pendingTermsNotice = null;
			SavePublic();
			return true;
		}
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Runs on each successful check-in. It rebuilds or clears the pending notice from the agreed
	/// version, the server's version and the version last shown.
	/// </summary>
	private void NoteServerTerms(QuasarexTerms? terms)
	{
		var normalized = TermsOfService.Normalize(terms?.Version);
		_gate.Wait();
		try
		{
			if (!TermsOfService.ShouldNotify(_record.AgreedTermsVersion, normalized,
				_record.TermsNoticeShownFor))
			{
				// Clearing here means a notice disappears once the server's terms no longer
				// warrant one.
				_pendingTermsNotice = null;
				return;
			}
			_pendingTermsNotice = new TermsChangeNotice(normalized!,
				TermsOfService.LinkUrl(terms?.Url),
				TermsOfService.NoticeSentence(normalized));
		}
		finally { _gate.Release(); }
	}

	public LicenseLeasePhase CurrentLicensePhase => _licensePhase;

	internal void SetLicensePhaseForTests(LicenseLeasePhase phase)
	{
		_licensePhase = phase;
	}

	public string InstallId => _installId;

	public DeviceLinkRecord PublicRecord => _record;

	/// <summary>
	/// A pass-through to the server; no local state changes.
	/// </summary>
	public Task<QuasarexCall<QuasarexAccountEnvelope>> PreviewAsync(string code, CancellationToken cancellationToken) =>
		_api.PreviewAsync(code, cancellationToken);

	/// <summary>
	/// Refuses if a token is already held. Otherwise it calls the server with the app, OS, machine
	/// and install id. Only a successful reply with a non-blank device token changes state: the
	/// token and a new record are written under _gate, then the lease fields are applied and the
	/// check-in loop is started.
	/// </summary>
	public async Task<QuasarexCall<QuasarexLinkResult>> LinkAsync(string code, string? name, CancellationToken cancellationToken,
		string? termsVersion = null)
	{
		if (IsLinked)
		{
			return QuasarexCall<QuasarexLinkResult>.Unreachable(
				"This PC is already linked. Unlink it from the account page before linking it to another account.");
		}
		var call = await _api.LinkAsync(code, name, AppVersion(), Environment.OSVersion.VersionString, Environment.MachineName,
			cancellationToken, _installId, TermsOfService.Normalize(termsVersion)).ConfigureAwait(false);
		// On failure or a missing token the server's call is returned unchanged and nothing is
		// saved.
		if (!call.Ok || string.IsNullOrWhiteSpace(call.Body?.DeviceToken))
			return call;

		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			_token = call.Body.DeviceToken;
			_removedFromAccount = false;
			// A failure to delete the marker is only logged, so the link still completes.
			try { if (File.Exists(RemovedMarkerPath)) File.Delete(RemovedMarkerPath); }
			catch (Exception exception) { _logger.LogWarning(exception, "Could not clear the removed-from-account marker"); }
			// The whole record is replaced, not merged. The device name falls back to "Windows
			// PC".
			_record = new DeviceLinkRecord
			{
				Linked = true,
				LinkCode = code.Trim(),
				DeviceId = call.Body.DeviceId,
				DeviceName = string.IsNullOrWhiteSpace(name) ? "Windows PC" : name.Trim(),
				AccountName = call.Body.Account?.Name,
				AccountEmail = call.Body.Account?.Email,
				AccountPhone = call.Body.Account?.Phone,
				Plan = call.Body.Plan,
				AgreedTermsVersion = TermsOfService.Normalize(termsVersion),
			};
			// Save writes the token store and the public JSON. If it throws, the exception leaves
			// the method after the finally block has released the gate.
			Save();
		}
		finally
		{
			_gate.Release();
		}

		_leaseStatus = string.IsNullOrWhiteSpace(call.Body.LeaseStatus)
			? null : call.Body.LeaseStatus.Trim();
		_leaseMessage = string.IsNullOrWhiteSpace(call.Body.LeaseMessage)
			? null : call.Body.LeaseMessage.Trim();
		_protectedUntil = call.Body.ProtectedUntil?.ToUniversalTime();
		// The lease is applied after the record is replaced, so the device bind check sees the new
		// device id.
		await TryApplyServerLeaseAsync(call.Body.Lease, cancellationToken).ConfigureAwait(false);
		// If StartAsync ran while unlinked, its source is reused, so the existing flush loop and
		// this check-in loop share one cancellation.
		if (_lifetime is null)
			_lifetime = new CancellationTokenSource();
		_ = Task.Run(() => CheckInLoopAsync(_lifetime.Token));
		return call;
	}

	/// <summary>
	/// The entry point for a detected incoming session. It does nothing unless new cloud requests
	/// are allowed, and it needs an address, a remote id or a tool that connects without an
	/// address. It skips a session that is already live-allowed, already asked or already in
	/// flight. Otherwise it holds the session locally for ten minutes and starts DecideAsync.
	/// </summary>
	public void TrackPending(string? address, string? toolId, string? sessionKey, string? remoteId = null)
	{
		if (!AllowsNewCloudRequests)
			return;
		var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
		var tool = RemoteToolApiNames.ApiToolId(toolId);
		var remote = RemoteToolApiNames.RemoteId(remoteId);
		if (normalized is null && remote is null && !ProtectionCoordinator.IsUnaddressedIncomingTool(tool))
			return;
		var flightKey = normalized is null && remote is null && !string.IsNullOrWhiteSpace(sessionKey)
			? sessionKey.Trim()
			: ConnectionApprovalPolicy.SessionKey(normalized, null, tool, remote);
		if (_liveAllowed.ContainsKey(flightKey))
			return;
		if (_asked.ContainsKey(flightKey))
			return;
		// TryAdd is atomic, so concurrent calls for the same key start only one DecideAsync.
		if (!_inflight.TryAdd(flightKey, 0))
			return;
		// The request id stays empty until the server assigns one.
		var placeholder = new PendingCloudRequest(string.Empty, normalized ?? string.Empty, tool, remote,
			new CancellationTokenSource(), flightKey);
		if (normalized is not null)
			_byAddress[normalized] = placeholder;
		// The hold covers the time until the server gives its own expiry. BoundKey is non-null
		// only when there is neither an address nor a remote id, which ties the hold to the flight
		// key.
		_approvals.HoldFor(normalized, null, tool, DateTimeOffset.UtcNow.AddMinutes(10), remote, BoundKey(normalized, remote, flightKey));
		_persistApprovals();
		_ = Task.Run(() => DecideAsync(placeholder));
	}

	/// <summary>
	/// Prunes _asked so that a reconnecting session is asked about again. A key that is present
	/// resets its counter; a key missing from two consecutive calls is dropped. For example,
	/// missing in call one gives a count of 1, and missing again in call two removes it.
	/// </summary>
	public void NoteLiveSessions(IReadOnlyCollection<string> flightKeys)
	{
		// A HashSet that is passed in is used as-is, with its own comparer; any other collection
		// is copied case-insensitively.
		var active = flightKeys as HashSet<string> ?? flightKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var flightKey in _asked.Keys)
		{
			if (active.Contains(flightKey))
			{
				_askedAbsent.TryRemove(flightKey, out _);
				continue;
			}
			var absent = _askedAbsent.AddOrUpdate(flightKey, 1, (_, count) => count + 1);
			if (absent >= 2)
			{
				_asked.TryRemove(flightKey, out _);
				_askedAbsent.TryRemove(flightKey, out _);
			}
		}
	}

	/// <summary>
	/// Looks up the pending request first, then the live-allowed sessions with the same address.
	/// Returns null when the address does not normalize or nothing matches. A placeholder whose
	/// server reply has not arrived gives an empty string.
	/// </summary>
	public string? TryGetRequestId(string? address)
	{
		var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
		if (normalized is null)
			return null;
		if (_byAddress.TryGetValue(normalized, out var pending))
			return pending.RequestId;
		// Only the address is known here; map it back to the allowed session so
		// the same request_id is reconstructed.
		return _liveAllowed.Values.FirstOrDefault(item =>
			string.Equals(item.Address, normalized, StringComparison.OrdinalIgnoreCase))?.RequestId;
	}

	/// <summary>
	/// Looks up the target by request id first, then by address. Cancelling the target's token
	/// makes DecideAsync stop and post session_ended if the request id is known. Everything runs
	/// synchronously and the result is returned as a completed task.
	/// </summary>
	public Task<bool> RefuseConnectionAsync(string? requestId, string? address, CancellationToken cancellationToken = default)
	{
		PendingCloudRequest? target = null;
		if (!string.IsNullOrWhiteSpace(requestId) && _byRequestId.TryGetValue(requestId.Trim(), out var byReq))
			target = byReq;
		else
		{
			var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
			if (normalized is not null && _byAddress.TryGetValue(normalized, out var byAddr))
				target = byAddr;
			else if (normalized is not null)
			{
				// No stored placeholder for this address: drop any hold for it.
				_approvals.DropWithoutStrike(normalized, null, "", null, null);
				_persistApprovals();
				_inflight.TryRemove(ConnectionApprovalPolicy.SessionKey(normalized, null, "", null), out _);
				return Task.FromResult(true);
			}
		}
		// Reached only when no request id matched and the address did not normalize.
		if (target is null)
			return Task.FromResult(false);
		target.Cancel.Cancel();
		_approvals.DropWithoutStrike(target.Address, null, target.Tool ?? "",
			target.RemoteId, BoundKey(target.Address, target.RemoteId, target.FlightKey));
		_persistApprovals();
		_inflight.TryRemove(target.FlightKey, out _);
		return Task.FromResult(true);
	}

	/// <summary>
	/// Prefers a live-allowed entry with the same address and, when a caller id is given, the same
	/// remote id. That entry's request id, tool and remote id replace the caller's values. The
	/// event is enqueued even when the address is null, in which case the request id is null too.
	/// </summary>
	public void ReportSessionStopped(string? address, string? toolId, string? remoteId = null)
	{
		var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
		var tool = RemoteToolApiNames.ApiToolId(toolId);
		string? caller = RemoteToolApiNames.RemoteId(remoteId);
		string? requestId = null;
		if (normalized is not null)
		{
			var allowed = _liveAllowed.Values.FirstOrDefault(item =>
				string.Equals(item.Address, normalized, StringComparison.OrdinalIgnoreCase) &&
				(caller is null || string.Equals(item.RemoteId, caller, StringComparison.OrdinalIgnoreCase)));
			if (allowed is not null)
			{
				// The entry is removed by reference because only its value was found, not its key.
				foreach (var item in _liveAllowed)
				{
					if (ReferenceEquals(item.Value, allowed))
					{
						_liveAllowed.TryRemove(item.Key, out _);
						break;
					}
				}
				requestId = allowed.RequestId;
				tool = allowed.Tool ?? tool;
				caller = allowed.RemoteId ?? caller;
			}
			else
			{
				requestId = TryGetRequestId(normalized);
			}
			_absentCycles.TryRemove(normalized, out _);
		}
		Enqueue(new QuasarexEvent("session_stopped", requestId, normalized, tool, caller, Now()));
		_ = FlushOutboxAsync(CancellationToken.None);
	}

	/// <summary>
	/// Each call passes the currently connected addresses. A live-allowed session whose address is
	/// missing from two consecutive calls is removed and reported as session_ended. Present
	/// addresses reset their counters.
	/// </summary>
	public void ReportActiveRemoteAddresses(IReadOnlyCollection<string> addresses)
	{
		var active = new HashSet<string>(addresses.Select(ConnectionApprovalPolicy.NormalizeAddress)
			.Where(item => item is not null)!, StringComparer.OrdinalIgnoreCase);
		foreach (var address in active)
			_absentCycles.TryRemove(address, out _);
		foreach (var item in _liveAllowed)
		{
			if (active.Contains(item.Value.Address))
				continue;
			var nMissing = _absentCycles.AddOrUpdate(item.Key, 1, (_, n) => n + 1);
			// TryRemove succeeds for only one caller, so the event is posted once per session.
			if (nMissing >= 2 && _liveAllowed.TryRemove(item.Key, out var pending))
			{
				_absentCycles.TryRemove(item.Key, out _);
				Enqueue(new QuasarexEvent("session_ended", pending.RequestId, pending.Address,
					pending.Tool, pending.RemoteId, Now()));
				_ = FlushOutboxAsync(CancellationToken.None);
			}
		}
	}

	/// <summary>
	/// Turning protection on requires a license phase that allows it; turning it off is never
	/// blocked here. No event is sent when the store's SetEnabled returns false. The off event
	/// carries the reason "user".
	/// </summary>
	public bool SetProtectionEnabled(bool enabled)
	{
		if (enabled && !LicenseLeaseEvaluator.MayEnableProtection(_licensePhase))
		{
			_logger.LogWarning("Refusing to turn protection on — license phase is {Phase}. Link this PC or renew the plan.", _licensePhase);
			return false;
		}
		if (!_protection.SetEnabled(enabled))
			return false;
		var type = enabled ? "protection_on" : "protection_off";
		Enqueue(new QuasarexEvent(type, null, null, null, null, Now(), enabled ? null : new() { ["reason"] = "user" }));
		_ = FlushOutboxAsync(CancellationToken.None);
		return true;
	}

	public void ReportHelpRequested()
	{
		Enqueue(new QuasarexEvent("help_requested", null, null, null, null, Now()));
		_ = FlushOutboxAsync(CancellationToken.None);
	}

	/// The row is outboxed first so a failed flush still leaves it to ride
	/// the next check-in.
	public void ReportUninstalling()
	{
		Enqueue(new QuasarexEvent("uninstalling", null, null, null, null, Now()));
		try
		{
			// Blocks the caller until the flush finishes. On an unlinked PC the flush returns at
			// once.
			FlushOutboxAsync(CancellationToken.None).GetAwaiter().GetResult();
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not flush the uninstalling event before files are removed");
		}
	}

	/// <summary>
	/// A blank version is ignored. The event is not flushed here; it goes with the next flush.
	/// </summary>
	public void ReportAppUpdated(string version)
	{
		if (string.IsNullOrWhiteSpace(version))
			return;
		Enqueue(new QuasarexEvent("app_updated", null, null, null, null, Now(),
			new() { ["version"] = version.Trim() }));
	}

	/// <summary>
	/// Sent as a high-level event carrying the session id, and flushed in the background right
	/// away.
	/// </summary>
	public void ReportAgentMissing(int sessionId)
	{
		var detail = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["level"] = "high",
			["reason"] = "AGENT_MISSING",
			["summary"] = "Guardian's on-screen Agent on this PC stopped responding and could not be restarted.",
			["outcome"] = "none",
			["session_id"] = sessionId.ToString(),
		};
		Enqueue(new QuasarexEvent("agent_missing", null, null, null, null, Now(), detail));
		_ = FlushOutboxAsync(CancellationToken.None);
	}

	/// <summary>
	/// Any path is stripped down to the file name. The dedupe key combines the request id (or the
	/// address) with the file name, so "installer:req1:setup.exe" is enqueued only the first time.
	/// The event waits for the next flush.
	/// </summary>
	public void ReportInstallerTransferred(string? address, string? toolId, string? remoteId, string? fileName)
	{
		var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
		var requestId = TryGetRequestId(normalized);
		var safeName = string.IsNullOrWhiteSpace(fileName) ? null : Path.GetFileName(fileName.Trim());
		var dedupeKey = "installer:" + (requestId ?? normalized ?? "") + ":" + (safeName ?? "");
		if (!_sessionEventDedupe.TryAdd(dedupeKey, 0))
			return;
		var detail = new Dictionary<string, string>();
		if (safeName is not null)
			detail["file"] = safeName;
		Enqueue(new QuasarexEvent("installer_transferred", requestId, normalized,
			RemoteToolApiNames.ApiToolId(toolId),
			RemoteToolApiNames.RemoteId(remoteId),
			Now(),
			detail));
	}

	/// <summary>
	/// Ignored when unlinked or without a tool id. The expiry is sent in UTC, formatted with a
	/// trailing Z using the invariant culture.
	/// </summary>
	public void ReportTrustedHelperGrant(string? toolId, string? callerId, DateTimeOffset expiresAt)
	{
		if (!IsLinked || string.IsNullOrWhiteSpace(toolId))
			return;
		Enqueue(new QuasarexEvent("trusted_helper", null, null, toolId, callerId, Now(),
			new Dictionary<string, string>(StringComparer.Ordinal)
			{ ["expires_at"] = expiresAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
				System.Globalization.CultureInfo.InvariantCulture) }));
	}

	/// <summary>
	/// Enqueued once per request id, falling back to the address, then to the tool id.
	/// </summary>
	public void ReportPrivilegeEscalation(string? address, string? toolId, string? remoteId)
	{
		var normalized = ConnectionApprovalPolicy.NormalizeAddress(address);
		var requestId = TryGetRequestId(normalized);
		var dedupeKey = "priv:" + (requestId ?? normalized ?? toolId ?? "");
		if (!_sessionEventDedupe.TryAdd(dedupeKey, 0))
			return;
		Enqueue(new QuasarexEvent("privilege_escalation", requestId, normalized,
			RemoteToolApiNames.ApiToolId(toolId),
			RemoteToolApiNames.RemoteId(remoteId), Now()));
	}

	/// <summary>
	/// Unlinked PCs get an answer without a network call. A not-linked reply forgets the link. Any
	/// other failure keeps the saved link and passes check.Status != 0 as the second value, using a
	/// fallback message when the server gave none.
	/// </summary>
	public async Task<DeviceLinkCheck> VerifyAsync(CancellationToken cancellationToken)
	{
		if (!IsLinked)
			return new DeviceLinkCheck(false, false, "This PC is not linked yet. Enter the code from the account page.", _record);
		var check = await CheckInOnceAsync(cancellationToken).ConfigureAwait(false);
		if (check.NotLinked)
		{
			ForgetLink();
			return new DeviceLinkCheck(false, true,
				"This PC isn't linked to a Guardian account any more.", _record);
		}
		if (check.Ok)
			return new DeviceLinkCheck(true, true, "This PC is linked.", PublicRecord);
		var message = string.IsNullOrWhiteSpace(check.Message)
			? "quasarex.com could not be reached. The saved link is still on this PC."
			: check.Message;
		return new DeviceLinkCheck(true, check.Status != 0, message, PublicRecord);
	}

	/// <summary>
	/// Creates the lifetime source linked to the host token and consumes any update marker. The
	/// license phase is refreshed before any loop starts. A linked PC runs the check-in loop, which
	/// also flushes. An unlinked PC runs a plain flush loop and, if an updater exists, a single
	/// pre-link update check.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		MaybeReportAppUpdated();
		await RefreshLicensePhaseAsync(cancellationToken).ConfigureAwait(false);
		if (IsLinked)
			_ = Task.Run(() => CheckInLoopAsync(_lifetime.Token));
		else
		{
			_ = Task.Run(() => FlushLoopAsync(_lifetime.Token));
			if (_updates is not null)
				_ = Task.Run(() => TryPreLinkUpdateAsync(_lifetime.Token));
		}
	}

	/// <summary>
	/// A single attempt on the "stable" channel, with no live session reported to the updater. Any
	/// failure is only logged at debug level.
	/// </summary>
	private async Task TryPreLinkUpdateAsync(CancellationToken cancellationToken)
	{
		try
		{
			var check = await _api.CheckUpdateAsync(AppVersion(), "stable", _installId, cancellationToken).ConfigureAwait(false);
			if (check.Ok && check.Body?.Update is not null && _updates is not null)
				await _updates.TryApplyAsync(check.Body.Update, AppVersion(), false, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.LogDebug(exception, "Pre-link update check skipped");
		}
	}

	/// <summary>
	/// Records why protection stops: the first matching probe decides the reason, and a plain stop
	/// falls through to ReportServiceStopped. It then cancels the loops and makes a last flush
	/// bounded by the host's token; a failed flush leaves the rows for the next start.
	/// </summary>
	public async Task StopAsync(CancellationToken cancellationToken)
	{
		if (ShutdownProbe())
		{
			// Windows is ending the session: record the cause for the cloud,
			// but cut nothing local.
			if (IsLinked)
				Enqueue(new QuasarexEvent("protection_off", null, null, null, null,
					Now(), new() { ["reason"] = "shutdown" }));
		}
		else if (UpdateStopProbe())
		{
			// The Service is being stopped for an update, not by a crash.
			// Record it as such and cut nothing local.
			if (IsLinked)
				Enqueue(new QuasarexEvent("protection_off", null, null, null, null,
					Now(), new() { ["reason"] = "update" }));
		}
		else if (UninstallStopProbe())
		{
			// An uninstall is in progress. Record it, then clear the marker so a
			// later stop cannot log as an uninstall.
			if (IsLinked)
				Enqueue(new QuasarexEvent("protection_off", null, null, null, null,
					Now(), new() { ["reason"] = "uninstall" }));
			// The marker is cleared even when the PC is unlinked.
			UninstallStopClear();
		}
		else
		{
			ReportServiceStopped();
		}
		_lifetime?.Cancel();
		try
		{
			await FlushOutboxAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not flush protection_off; the outbox row remains for the next start");
		}
	}

	/// <summary>
	/// Only this stop reason flushes synchronously before the loops are cancelled.
	/// </summary>
	private void ReportServiceStopped()
	{
		if (!IsLinked)
			return;
		Enqueue(new QuasarexEvent("protection_off", null, null, null, null, Now(),
			new() { ["reason"] = "service_stop" }));
		try
		{
			// If the flush fails, the protection_off row remains for the next start.
			FlushOutboxAsync(CancellationToken.None).GetAwaiter().GetResult();
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not flush service_stop; the outbox row remains");
		}
	}

	/// <summary>
	/// The marker is consumed only when it matches the running version, so the event is reported
	/// once.
	/// </summary>
	private void MaybeReportAppUpdated()
	{
		var version = UpdateCompletionMarker.TryConsumeIfMatches(AppVersion());
		if (version is not null)
			ReportAppUpdated(version);
	}

	/// <summary>
	/// The first check-in comes after 5 seconds. Each turn flushes, reports an update and checks
	/// in. A not-linked reply forgets the link and ends the loop, and so does a missing token. A
	/// failure retries after 60 seconds.
	/// </summary>
	private async Task CheckInLoopAsync(CancellationToken cancellationToken)
	{
		var delay = TimeSpan.FromSeconds(5);
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
				await FlushOutboxAsync(cancellationToken).ConfigureAwait(false);
				// The on-disk marker makes the event exactly once.
				MaybeReportAppUpdated();
				var token = _token;
				if (string.IsNullOrWhiteSpace(token))
					break;
				var check = await CheckInOnceAsync(cancellationToken).ConfigureAwait(false);
				if (check.NotLinked)
				{
					ForgetLink();
					break;
				}
				if (!check.Ok || check.Body is null)
				{
					delay = TimeSpan.FromSeconds(MinCheckInSeconds);
					continue;
				}
				// A zero or negative interval means 300 seconds, then the clamp applies: 20
				// becomes 60, and 90000 becomes 86400.
				var seconds = check.Body.NextCheckInSeconds <= 0 ? 300 : check.Body.NextCheckInSeconds;
				seconds = Math.Clamp(seconds, MinCheckInSeconds, MaxCheckInSeconds);
				delay = TimeSpan.FromSeconds(seconds);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "quasarex.com check-in failed");
				delay = TimeSpan.FromSeconds(MinCheckInSeconds);
			}
		}
	}

	/// <summary>
	/// Flushes every 30 seconds until cancelled. It does not begin check-ins; LinkAsync starts that
	/// loop itself.
	/// </summary>
	private async Task FlushLoopAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
				await FlushOutboxAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	/// <summary>
	/// One check-in with the server. A success refreshes the lease text, terms, rules and record.
	/// It then applies the lease, enforces the PC cap and the pause state, offers any update, and
	/// flushes the events produced along the way.
	/// </summary>
	private async Task<QuasarexCall<QuasarexCheckIn>> CheckInOnceAsync(CancellationToken cancellationToken)
	{
		var token = _token;
		if (string.IsNullOrWhiteSpace(token))
			return QuasarexCall<QuasarexCheckIn>.Unreachable("This PC is not linked.");
		_logger.LogInformation("Checking this PC with quasarex.com");
		var check = await _api.CheckInAsync(token,
			new QuasarexCheckInRequest(AppVersion(), Environment.OSVersion.VersionString,
				Environment.MachineName, _protection.Enabled ? "on" : "off", "stable", _installId),
			cancellationToken).ConfigureAwait(false);
		// A paused reply is handled before the Ok test and returns before any lease, rules or
		// record update.
		if (check.ProtectionPaused)
		{
			ApplyProtectionPausedFromCheckIn(new QuasarexProtectionPaused(
				check.Reason, null, check.Message));
			return check;
		}
		if (!check.Ok || check.Body is null)
			return check;
		// Set only on success; nothing in this class sets it back to false.
		LastCheckInSucceeded = true;
		_leaseStatus = string.IsNullOrWhiteSpace(check.Body.LeaseStatus)
			? null : check.Body.LeaseStatus.Trim();
		_leaseMessage = string.IsNullOrWhiteSpace(check.Body.LeaseMessage)
			? null : check.Body.LeaseMessage.Trim();
		_protectedUntil = check.Body.ProtectedUntil?.ToUniversalTime();
		NoteServerTerms(check.Body.Terms);
		var rules = check.Body.Rules;
		// Without rules the current whitelist and approval lists stay as they are. With rules the
		// whitelist is replaced as a whole.
		if (rules is not null)
		{
			_whitelist = new HashSet<string>((rules.Whitelist ?? [])
				.Select(ConnectionApprovalPolicy.NormalizeAddress)
				.Where(item => item is not null)!, StringComparer.OrdinalIgnoreCase);
			// Caller rules without a usable remote id are dropped by ToCallerRule.
			var allowed = (rules.Callers?.Allowed ?? [])
				.Select(ToCallerRule)
				.Where(item => item is not null)
				.Cast<CallerRule>();
			var blocked = (rules.Callers?.Blocked ?? [])
				.Select(ToCallerRule)
				.Where(item => item is not null)
				.Cast<CallerRule>();
			_approvals.ApplyServerLists(rules.Whitelist ?? [], rules.Blocked ?? [],
				DateTimeOffset.UtcNow, allowed, blocked);
			_persistApprovals();
		}
		// Server values replace saved ones, and a null from the server keeps the saved value.
		// Linked is forced to true.
		_record = _record with
		{
			Linked = true,
			DeviceId = check.Body.Device?.Id ?? _record.DeviceId,
			AccountName = check.Body.Account?.Name ?? _record.AccountName,
			AccountEmail = check.Body.Account?.Email ?? _record.AccountEmail,
			AccountPhone = check.Body.Account?.Phone ?? _record.AccountPhone,
			Plan = check.Body.Plan ?? _record.Plan,
			UpdateVersion = check.Body.Update?.Version ?? _record.UpdateVersion,
			PcsAllowed = check.Body.PcsAllowed ?? _record.PcsAllowed,
		};
		SavePublic();

		// The lease is applied after the record is saved, so the bind uses the latest device id.
		await TryApplyServerLeaseAsync(check.Body.Lease, cancellationToken).ConfigureAwait(false);
		// Plan cap: a device over the cap is forced off while its license phase
		// does not allow protection.
		if (check.Body.PcsAllowed is 0 && _protection.Enabled && !LicenseLeaseEvaluator.MayEnableProtection(_licensePhase))
			_protection.SetEnabled(false);
		var paused = check.Body.ProtectionPaused;
		if (paused is not null)
		{
			ApplyProtectionPausedFromCheckIn(paused);
		}
		else
		{
			try { _coordinator?.Invoke().ClearProtectionPauseNotice(); }
			catch (Exception exception) { _logger.LogDebug(exception, "ClearProtectionPauseNotice skipped"); }
			var phase = _licensePhase;
			// Both pattern tests apply, so the pause is lifted only in InGrace or Expired with
			// seats available, and only while protection is enabled locally.
			var paidWithSeats = phase is LicenseLeasePhase.InGrace or LicenseLeasePhase.Expired
				&& check.Body.PcsAllowed is null or > 0;
			if (paidWithSeats && _protection.Enabled)
				_serverProtectionPaused = false;
		}
		// The updater is told whether any allowed session is live.
		if (check.Body.Update is not null && _updates is not null)
			await _updates.TryApplyAsync(check.Body.Update, AppVersion(),
				HasLiveAllowedSession, cancellationToken).ConfigureAwait(false);
		// Sends the events enqueued during this check-in, such as a lease risk alert.
		await FlushOutboxAsync(cancellationToken).ConfigureAwait(false);
		return check;
	}

	/// <summary>
	/// Pauses protection as the server asked. The status and message are replaced only by non-blank
	/// values. Every live-allowed session is refused closed from a snapshot before the set is
	/// cleared, and the coordinator is notified, with any failure logged at debug level.
	/// </summary>
	private void ApplyProtectionPausedFromCheckIn(QuasarexProtectionPaused paused)
	{
		_serverProtectionPaused = true;
		if (!string.IsNullOrWhiteSpace(paused.Reason))
			_leaseStatus = paused.Reason.Trim();
		if (!string.IsNullOrWhiteSpace(paused.Message))
			_leaseMessage = paused.Message.Trim();
		foreach (var item in _liveAllowed.Values.ToArray())
			_approvals.RefuseClosed(item.Address, null, item.Tool ?? "", item.RemoteId, null);
		_liveAllowed.Clear();
		_persistApprovals();
		try
		{
			_coordinator?.Invoke().NotifyProtectionPaused(
				null, null, paused.Message, paused.Reason);
		}
		catch (Exception exception)
		{
			_logger.LogDebug(exception, "NotifyProtectionPaused from check-in skipped");
		}
	}

	/// <summary>
	/// Does nothing without a license client. The server lease is mapped, its signature is checked
	/// and then its device bind. Only a lease that passes both sets the clock and is persisted. The
	/// phase is refreshed afterwards even when no lease came or the lease was rejected.
	/// </summary>
	private async Task TryApplyServerLeaseAsync(QuasarexLease? serverLease, CancellationToken cancellationToken)
	{
		if (_license is null)
			return;
		var lease = QuasarexLeaseMapper.TryMap(serverLease);
		if (lease is not null)
		{
			if (!LicenseLeaseCrypto.TryVerify(lease))
			{
				_logger.LogWarning("Rejected server lease (signature failed) device={Device} account pinned={Pinned}", _record.DeviceId, !string.IsNullOrWhiteSpace(_record.AccountId));
				NoteRejectedServerLease(lease, "lease_signature");
				lease = null;
			}
			else if (!LicenseLeaseCrypto.MatchesDevice(lease, _record.DeviceId, _installId, _record.AccountId))
			{
				_logger.LogWarning("Rejected server lease (device bind failed) device={Device} account pinned={Pinned}", _record.DeviceId, !string.IsNullOrWhiteSpace(_record.AccountId));
				NoteRejectedServerLease(lease, "install_mismatch");
				lease = null;
			}
			else
			{
				// The skew is set before persisting, so the rollback test below and the later
				// phase refresh use this lease's time.
				ApplySignedLeaseClock(lease);
				try
				{
					await _license.PersistAsync(lease, cancellationToken).ConfigureAwait(false);
					var rolledBack = ClockRolledBack(DateTimeOffset.UtcNow + _clockSkew);
					// The status is cleared only when the clock has not been rolled back;
					// a rollback replaces it with the clock status and its message.
					if (serverLease is not null && !rolledBack)
						_leaseStatus = null;
					// Resetting this lets a later rejection of the same kind raise a new alert.
					_reportedRejectedLease = null;
					if (rolledBack)
					{
						_leaseStatus = "clock";
						_leaseMessage = LicenseLeaseEvaluator.MessageForLeaseStatus("clock");
					}
				}
				catch (Exception exception)
				{
					_logger.LogWarning(exception, "Rejected server lease (signature or device bind failed)");
					// A persist failure is classified again, which can yield "clock" or the
					// generic "lease_rejected".
					NoteRejectedServerLease(lease, ClassifyRejectedLease(lease));
					lease = null;
				}
			}
		}
		await RefreshLicensePhaseAsync(cancellationToken).ConfigureAwait(false);
		// AccountId is pinned only once, from the first accepted lease that yields a phase other
		// than Invalid. MatchesDevice then checks later leases against it.
		if (lease is not null && _licensePhase != LicenseLeasePhase.Invalid
			&& string.IsNullOrWhiteSpace(_record.AccountId))
		{
			_record = _record with { AccountId = lease.AccountId };
			SavePublic();
		}
	}

	/// <summary>
	/// Sets the status and message every time, but enqueues a risk alert only when the status
	/// differs from the last one reported. Two signature failures in a row give one alert; a
	/// signature failure followed by an install mismatch gives two.
	/// </summary>
	private void NoteRejectedServerLease(Guardian.Core.Models.LicenseLease lease, string? status = null)
	{
		// A blank status is classified here, and a missing message falls back to a fixed text.
		status = string.IsNullOrWhiteSpace(status) ? ClassifyRejectedLease(lease) : status;
		var message = LicenseLeaseEvaluator.MessageForLeaseStatus(status)
			?? "License could not be verified. Link this PC again from your Guardian account.";
		_leaseStatus = status;
		_leaseMessage = message;
		if (string.Equals(_reportedRejectedLease, status, StringComparison.Ordinal))
			return;
		_reportedRejectedLease = status;
		Enqueue(new QuasarexEvent("risk_alert", null, null, null, null, Now(),
			new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["level"] = "high",
				["reason"] = status,
				["summary"] = message,
				["outcome"] = "none",
			}));
	}

	/// <summary>
	/// Checks run in this order: signature, device bind, clock rollback, then the generic
	/// rejection.
	/// </summary>
	private string ClassifyRejectedLease(Guardian.Core.Models.LicenseLease lease)
	{
		if (!LicenseLeaseCrypto.TryVerify(lease))
			return "lease_signature";
		if (!LicenseLeaseCrypto.MatchesDevice(lease, _record.DeviceId, _installId, _record.AccountId))
			return "install_mismatch";
		if (ClockRolledBack(DateTimeOffset.UtcNow + _clockSkew))
			return "clock";
		return "lease_rejected";
	}

	/// <summary>
	/// Without a watermark this is false. Otherwise it is true only when the current time plus the
	/// tolerance is still earlier than the highest time seen.
	/// </summary>
	private bool ClockRolledBack(DateTimeOffset utcNow) => _timeWatermark.Value is { } highWater
		&& utcNow + LicenseLeaseEvaluator.ClockRollbackTolerance < highWater.ToUniversalTime();

	internal Task ApplyServerLeaseForTests(QuasarexLease? lease, CancellationToken cancellationToken = default) =>
		TryApplyServerLeaseAsync(lease, cancellationToken);

	/// <summary>
	/// Reads the cached lease, and a read failure counts as no lease. It evaluates the phase at
	/// skewed time, stores it and pushes it to the coordinator together with the status text, the
	/// protected-until time and the message. A coordinator failure is only logged at debug level.
	/// </summary>
	internal async Task RefreshLicensePhaseAsync(CancellationToken cancellationToken)
	{
		if (_license is null)
			return;
		Guardian.Core.Models.LicenseLease? lease = null;
		try
		{
			lease = await _license.GetCachedLeaseAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.LogDebug(exception, "License cache read failed");
		}
		var utcNow = DateTimeOffset.UtcNow + _clockSkew;
		// A lease the server reported as tampered or bound elsewhere is treated as invalid,
		// even while a signed lease is still cached.
		var distrusted = _leaseStatus is "install_mismatch" or "lease_signature" or "lease_rejected";
		var phase = distrusted
			? LicenseLeasePhase.Invalid
			: LicenseLeaseEvaluator.EvaluateVerified(lease, utcNow,
				_record.DeviceId, _installId, _record.AccountId, _timeWatermark.Value);
		// Only advance the watermark from a lease not issued in the future.
		if (phase != LicenseLeasePhase.Invalid && lease is not null)
		{
			var issuedUtc = lease.IssuedAt.ToUniversalTime();
			// For example, a lease issued an hour after the skewed current time does not advance
			// the watermark if the tolerance is shorter than that hour.
			if (issuedUtc <= utcNow.ToUniversalTime() + LicenseLeaseEvaluator.ClockRollbackTolerance)
				_timeWatermark.Observe(issuedUtc);
		}
		_licensePhase = phase;
		if (_coordinator is not null)
		{
			try
			{
				var statusMessage = LicenseLeaseEvaluator.SoftDegradeStatusMessage(_licensePhase, _leaseStatus);
				await _coordinator.Invoke().ApplyLicensePhaseAsync(_licensePhase, lease, cancellationToken,
					statusMessage, _protectedUntil, _leaseMessage, true).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				_logger.LogDebug(exception, "ApplyLicensePhase skipped (coordinator not ready)");
			}
		}
	}

	/// <summary>
	/// Runs once per flight key. It creates a server request, then long-polls it while its status
	/// is pending. It ends on a decision, an unlink, a pause, the deadline, a cancellation or an
	/// error, and an error fails closed.
	/// </summary>
	private async Task DecideAsync(PendingCloudRequest tracked)
	{
		var address = tracked.Address;
		var tool = tracked.Tool;
		var remoteId = tracked.RemoteId;
		try
		{
			// RefuseConnectionAsync may cancel before this task runs.
			tracked.Cancel.Token.ThrowIfCancellationRequested();
			var token = _token;
			if (string.IsNullOrWhiteSpace(token))
				return;
			var create = await _api.CreateRequestAsync(token, address, tool, remoteId, tracked.Cancel.Token).ConfigureAwait(false);
			// The id is stored whenever the server returned one, so PostSessionEndedIfKnown can
			// name it even if the request is then abandoned.
			if (create.Ok && !string.IsNullOrWhiteSpace(create.Body?.Request?.Id))
				tracked.RequestId = create.Body.Request.Id;
			if (tracked.Cancel.IsCancellationRequested)
			{
				PostSessionEndedIfKnown(tracked);
				return;
			}
			// The server no longer knows this device: the link is forgotten and the hold is
			// released without a strike.
			if (create.NotLinked)
			{
				ForgetLink();
				_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, BoundKey(address, remoteId, tracked.FlightKey));
				_persistApprovals();
				return;
			}
			if (create.ProtectionPaused)
			{
				MarkProtectionPausedAndRefuse(address, tool, remoteId, tracked.FlightKey);
				// When the server gives no reason, the status defaults to "plan_ended".
				_leaseStatus = create.Reason ?? "plan_ended";
				_leaseMessage = create.Message;
				try { _coordinator?.Invoke().NotifyProtectionPaused(address, tool, create.Message, create.Reason); }
				catch (Exception exception) { _logger.LogDebug(exception, "NotifyProtectionPaused skipped"); }
				return;
			}
			if (!create.Ok || create.Body?.Request is null)
			{
				FailClosed(address, tool, remoteId, true, tracked.FlightKey);
				return;
			}
			// Marks the session as asked so TrackPending does not ask again, and clears any server
			// pause because the server accepted the request.
			_asked[tracked.FlightKey] = 0;
			_serverProtectionPaused = false;
			var request = create.Body.Request;
			var issuedId = request.Id;
			// From here RefuseConnectionAsync can find the request by its id as well.
			RememberPending(tracked);
			// The deadline is the server's expiry, or ten minutes from now when the server gave
			// none.
			var deadline = request.ExpiresAt?.ToUniversalTime() ?? DateTimeOffset.UtcNow.AddMinutes(10);
			// Hold coverage until the server's own expiry; DropWithoutStrike
			// releases it once the decision (or a local refuse) lands.
			if (request.ExpiresAt is { } expiresAt)
			{
				_approvals.HoldFor(address, null, tool ?? "", expiresAt, remoteId, BoundKey(address, remoteId, tracked.FlightKey));
				_persistApprovals();
			}
			// A failed long-poll waits and retries until the deadline instead of cancelling.
			var backoff = TimeSpan.FromSeconds(1);
			var maxBackoff = TimeSpan.FromSeconds(15);
			while (string.Equals(request.Status, "pending", StringComparison.OrdinalIgnoreCase))
			{
				if (tracked.Cancel.IsCancellationRequested)
				{
					PostSessionEndedIfKnown(tracked);
					return;
				}
				// Local wall-clock bound: once the deadline passes, fail closed.
				if (DateTimeOffset.UtcNow >= deadline)
				{
					_logger.LogInformation("Connection request {RequestId} expired locally at {Deadline}; failing closed", request.Id, deadline);
					FailClosed(address, tool, remoteId, true, tracked.FlightKey);
					return;
				}
				var wait = await _api.WaitRequestAsync(token, request.Id ?? "", 25, tracked.Cancel.Token).ConfigureAwait(false);
				if (tracked.Cancel.IsCancellationRequested)
				{
					PostSessionEndedIfKnown(tracked);
					return;
				}
				if (wait.NotLinked)
				{
					ForgetLink();
					_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, BoundKey(address, remoteId, tracked.FlightKey));
					_persistApprovals();
					return;
				}
				if (wait.ProtectionPaused)
				{
					MarkProtectionPausedAndRefuse(address, tool, remoteId, tracked.FlightKey);
					_leaseStatus = wait.Reason ?? "plan_ended";
					_leaseMessage = wait.Message;
					try { _coordinator?.Invoke().NotifyProtectionPaused(address, tool, wait.Message, wait.Reason); }
					catch (Exception exception) { _logger.LogDebug(exception, "NotifyProtectionPaused skipped"); }
					return;
				}
				if (!wait.Ok || wait.Body?.Request is null)
				{
					_logger.LogWarning("Long-poll for {RequestId} failed (status={Status}); retrying until {Deadline}", request.Id, wait.Status, deadline);
					var sleep = backoff;
					var remaining = deadline - DateTimeOffset.UtcNow;
					if (remaining <= TimeSpan.Zero)
					{
						FailClosed(address, tool, remoteId, true, tracked.FlightKey);
						return;
					}
					if (sleep > remaining)
						sleep = remaining;
					try
					{
						await Task.Delay(sleep, tracked.Cancel.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						PostSessionEndedIfKnown(tracked);
						return;
					}
					if (backoff < maxBackoff)
						backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, maxBackoff.TotalSeconds));
					continue;
				}
				var decided = wait.Body.Request;
				if (!string.Equals(decided.Id, issuedId, StringComparison.Ordinal))
				{
					// An answer for another request does not end the wait.
					_logger.LogWarning("Long-poll for {RequestId} returned {OtherId}; ignoring the decision", issuedId, decided.Id);
					// The request object is unchanged and still pending, so the loop polls again
					// without sleeping.
					continue;
				}
				request = decided;
				if (request.ExpiresAt is { } deadlineFromServer)
					deadline = deadlineFromServer.ToUniversalTime();
				backoff = TimeSpan.FromSeconds(1);
			}
			// The loop ends once the status is no longer pending; ApplyDecision checks that reply
			// and acts on it.
			ApplyDecision(address, tool, remoteId, request, issuedId, tracked.FlightKey);
		}
		catch (OperationCanceledException)
		{
			PostSessionEndedIfKnown(tracked);
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Connection request for {Address} failed closed", address);
			FailClosed(address, tool, remoteId, true, tracked.FlightKey);
		}
		finally
		{
			// Always runs: it removes the request from the indexes, disposes its cancel source and
			// frees the flight key. The key can start again later unless _asked still holds it.
			ForgetPending(tracked);
			_inflight.TryRemove(tracked.FlightKey, out _);
		}
	}

	/// <summary>
	/// Acts on a final reply only if its id equals the issued id and its signature verifies for
	/// this device and the canonical caller. An allowed reply grants the session, records it as
	/// live, releases the coordinator's holds and posts session_started. Any other reply releases
	/// the hold, and adds a block first when the reason is "blocked".
	/// </summary>
	private void ApplyDecision(string? address, string? tool,
		string? remoteId, QuasarexConnectionRequest request, string? issuedId, string flightKey)
	{
		var bind = BoundKey(address, remoteId, flightKey);
		var sessionKey = bind ?? ConnectionApprovalPolicy.SessionKey(address, null, tool ?? "", remoteId);
		// A long-poll can return a decision for a different request. Reject it before its
		// action fields are used, or an unrelated allow-always could widen durable rules.
		if (string.IsNullOrWhiteSpace(issuedId) || !string.Equals(request.Id, issuedId, StringComparison.Ordinal))
		{
			_logger.LogWarning("Refusing connection decision {ReplyId}: it is not the request {RequestId}", request.Id, issuedId);
			_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, bind);
			_persistApprovals();
			return;
		}
		var canonicalCaller = ConnectionDecisionCrypto.CanonicalCaller(request.RemoteId, request.Ip);
		if (!ConnectionDecisionCrypto.TryVerify(request.Id, _record.DeviceId, canonicalCaller,
			request.Status, request.Always, request.Signature))
		{
			_logger.LogWarning("Refusing connection decision {RequestId}: signature does not match this device and caller", request.Id);
			_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, bind);
			_persistApprovals();
			return;
		}
		if (string.Equals(request.Status, "allowed", StringComparison.OrdinalIgnoreCase))
		{
			// With an address or remote id, bind is null, so Always gives "forever". A session
			// tied only to a flight key is always granted "once".
			var mode = bind is null && request.Always ? "forever" : "once";
			_approvals.TryGrant(address, mode, DateTimeOffset.UtcNow, tool, remoteId, bind);
			_persistApprovals();
			// Keyed by the bound key when there is one, otherwise by the composite session key.
			var live = new PendingCloudRequest(request.Id ?? "", address, tool, remoteId, new CancellationTokenSource(), sessionKey);
			_liveAllowed[live.FlightKey] = live;
			// The decision landed: release any holds for this approved session.
			_coordinator?.Invoke().ReleaseHoldsForApprovedSession(sessionKey);
			Enqueue(new QuasarexEvent("session_started", request.Id, address, tool, remoteId, Now()));
			return;
		}
		if (string.Equals(request.Reason, "blocked", StringComparison.OrdinalIgnoreCase))
			_approvals.Block(address, tool, remoteId, DateTimeOffset.UtcNow, bind);
		_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, bind);
		_persistApprovals();
	}

	/// <summary>
	/// With honorWhitelist false the session is refused closed. Otherwise sessions with a remote id
	/// or a caller-id tool are just released. A whitelisted address is granted forever, and
	/// everything else is released.
	/// </summary>
	private void FailClosed(string? address, string? tool, string? remoteId,
		bool honorWhitelist = true, string? flightKey = null)
	{
		var bind = BoundKey(address, remoteId, flightKey);
		if (!honorWhitelist)
			_approvals.RefuseClosed(address, null, tool ?? "", remoteId, bind);
		else if (RemoteToolApiNames.RemoteId(remoteId) is not null || ConnectionApprovalPolicy.UsesCallerId(tool))
			_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, bind);
		else if (_whitelist.Contains(address ?? ""))
			_approvals.TryGrant(address, "forever", DateTimeOffset.UtcNow);
		else
			_approvals.DropWithoutStrike(address, null, tool ?? "", remoteId, bind);
		_persistApprovals();
	}

	/// <summary>
	/// Sets the pause flag and refuses this one session closed; callers set the status text
	/// separately.
	/// </summary>
	private void MarkProtectionPausedAndRefuse(string? address, string? tool, string? remoteId,
		string? flightKey = null)
	{
		_serverProtectionPaused = true;
		_approvals.RefuseClosed(address, null, tool ?? "", remoteId, BoundKey(address, remoteId, flightKey));
		_persistApprovals();
	}

	private static string? BoundKey(string? address, string? remoteId, string? flightKey)
	{
		if (ConnectionApprovalPolicy.NormalizeAddress(address) is not null)
			return null;
		if (RemoteToolApiNames.RemoteId(remoteId) is not null)
			return null;
		return string.IsNullOrWhiteSpace(flightKey) ? null : flightKey.Trim();
	}

	/// <summary>
	/// Placeholders without a server id are skipped; TrackPending has already indexed them by
	/// address.
	/// </summary>
	private void RememberPending(PendingCloudRequest pending)
	{
		if (string.IsNullOrWhiteSpace(pending.RequestId))
			return;
		if (!string.IsNullOrWhiteSpace(pending.Address))
			_byAddress[pending.Address] = pending;
		_byRequestId[pending.RequestId] = pending;
	}

	/// <summary>
	/// Removes an entry only if it is this very object, so a newer request stored under the same
	/// address or id stays. The cancel source is disposed last.
	/// </summary>
	private void ForgetPending(PendingCloudRequest pending)
	{
		if (_byAddress.TryGetValue(pending.Address, out var byAddress) && ReferenceEquals(byAddress, pending))
			_byAddress.TryRemove(pending.Address, out _);
		if (!string.IsNullOrWhiteSpace(pending.RequestId)
			&& _byRequestId.TryGetValue(pending.RequestId, out var byRequest)
			&& ReferenceEquals(byRequest, pending))
			_byRequestId.TryRemove(pending.RequestId, out _);
		pending.Cancel.Dispose();
	}

	/// <summary>
	/// Without a server id there is nothing the server could match, so no event is posted.
	/// </summary>
	private void PostSessionEndedIfKnown(PendingCloudRequest tracked)
	{
		if (string.IsNullOrWhiteSpace(tracked.RequestId))
			return;
		Enqueue(new QuasarexEvent("session_ended", tracked.RequestId, tracked.Address, tracked.Tool, tracked.RemoteId, Now()));
		_ = FlushOutboxAsync(CancellationToken.None);
	}

	private void Enqueue(QuasarexEvent item)
	{
		_outbox.Enqueue(item);
	}

	/// <summary>
	/// Returns early when unlinked. The token is read again after entering the flush lock, because
	/// ForgetLink may have cleared it while waiting. A batch is peeked, events without a time are
	/// stamped with Now(), and rows are acknowledged only when the post succeeds. On failure the
	/// rows stay for the next flush.
	/// </summary>
	internal async Task FlushOutboxAsync(CancellationToken cancellationToken)
	{
		var token = _token;
		if (string.IsNullOrWhiteSpace(token))
			return;
		await _outbox.EnterFlushAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			token = _token;
			if (string.IsNullOrWhiteSpace(token))
				return;
			var batch = _outbox.PeekBatch(QuasarexEventOutbox.MaxFlushBatch);
			if (batch.Count == 0)
				return;
			var events = batch.Select(i => i.Event with { OccurredAt = i.Event.OccurredAt ?? Now() }).ToList();
			try
			{
				var call = await _api.PostEventsAsync(token, events, cancellationToken).ConfigureAwait(false);
				if (!call.Ok)
					return;
				_outbox.Acknowledge(batch);
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "Could not flush quasarex.com events");
			}
		}
		finally
		{
			_outbox.ExitFlush();
		}
	}

	/// <summary>
	/// The skew is the issue time minus the local clock. A lease issued at 12:00:30 while the PC
	/// reads 12:00:00 gives +30 seconds, and Now() then runs 30 seconds ahead of the local clock.
	/// </summary>
	private void ApplySignedLeaseClock(Guardian.Core.Models.LicenseLease lease)
	{
		_clockSkew = lease.IssuedAt.ToUniversalTime() - DateTimeOffset.UtcNow;
		_timeWatermark.SetClockSkew(_clockSkew);
		_timeWatermark.Observe(lease.IssuedAt);
	}

	/// <summary>
	/// Skewed time, used to stamp events.
	/// </summary>
	private DateTimeOffset Now() => DateTimeOffset.UtcNow + _clockSkew;

	/// <summary>
	/// Writes the removed marker first, then drops the token, the record, the outbox rows, the
	/// whitelist and the server-supplied allows. Each step is guarded on its own, so one failure
	/// does not stop the rest.
	/// </summary>
	internal void ForgetLink()
	{
		_removedFromAccount = true;
		try { File.WriteAllText(RemovedMarkerPath, "removed"); }
		catch (Exception exception) { _logger.LogWarning(exception, "Could not remember that this PC was removed from the account"); }
		_token = null;
		_record = new DeviceLinkRecord();
		try { _outbox.Clear(); }
		catch (Exception exception) { _logger.LogWarning(exception, "Could not clear the event outbox on unlink"); }
		_whitelist.Clear();
		_approvals.ClearServerSuppliedAllows();
		try { _persistApprovals(); }
		catch (Exception exception) { _logger.LogWarning(exception, "Could not clear saved allows on unlink"); }
		try
		{
			DeviceTokenStore.Delete(_directory);
			SavePublic();
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not clear the device link");
		}
	}

	/// <summary>
	/// The record is read only if the ACL check allows it. The removed flag is set only when no
	/// token loaded and the marker file exists. Any exception leaves the PC without a token.
	/// </summary>
	private void Load()
	{
		try
		{
			// Refuse anything the ACL guard rejects, so the PC looks unlinked
			// instead of pointed somewhere else.
			if (ProgramDataAcl.CanLoad(_publicPath))
				_record = JsonSerializer.Deserialize<DeviceLinkRecord>(File.ReadAllText(_publicPath), Json) ?? new();
			if (DeviceTokenStore.TryLoad(_directory, out var token))
				_token = token;
			_removedFromAccount = string.IsNullOrWhiteSpace(_token) && File.Exists(RemovedMarkerPath);
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not read the quasarex.com device link");
			_token = null;
		}
	}

	private string RemovedMarkerPath => Path.Combine(_directory, "removed-from-account.txt");

	/// <summary>
	/// A null token is saved as an empty string.
	/// </summary>
	private void Save()
	{
		DeviceTokenStore.Save(_directory, _token ?? "");
		SavePublic();
	}

	/// <summary>
	/// Every write of the public record is followed by resyncing the license bind, so the lease
	/// check tracks the current device and account.
	/// </summary>
	private void SavePublic()
	{
		File.WriteAllText(_publicPath, JsonSerializer.Serialize(_record, Json));
		SyncLicenseBind();
	}

	/// <summary>
	/// Only a file-based license client receives the expected device and account id.
	/// </summary>
	private void SyncLicenseBind()
	{
		if (_license is FileLicenseClient file)
			file.SetExpectedBind(_record.DeviceId, _record.AccountId);
	}

	/// <summary>
	/// Returns null for a missing rule or one whose remote id does not normalize.
	/// </summary>
	private static CallerRule? ToCallerRule(QuasarexCallerRule? rule)
	{
		if (rule is null)
			return null;
		var remoteId = RemoteToolApiNames.RemoteId(rule.RemoteId);
		return remoteId is null ? null : new CallerRule(RemoteToolApiNames.ApiToolId(rule.Tool), remoteId);
	}

	/// <summary>
	/// Camel-case naming for both reading and writing the public device record.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
	};

	private static string AppVersion() => ProductVersionStamp.FromAssembly(typeof(QuasarexAccountService).Assembly);

	/// <summary>
	/// Used for placeholders, in-flight requests and live-allowed sessions. RequestId is settable
	/// because the server assigns it only after the request is created.
	/// </summary>
	private sealed class PendingCloudRequest(string requestId, string address, string? tool, string? remoteId, CancellationTokenSource cancel, string flightKey)
	{
		public string? RequestId { get; set; } = requestId;
		public string Address { get; } = address;
		public string? Tool { get; } = tool;
		public string? RemoteId { get; } = remoteId;
		public CancellationTokenSource Cancel { get; } = cancel;
		/// Composite address+tool key, or the session token when the peer address is masked.
		public string FlightKey { get; } = flightKey;
	}
}
