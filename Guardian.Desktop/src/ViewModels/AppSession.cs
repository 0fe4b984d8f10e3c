/*
 * Holds one shared desktop session that caches what the background service reports over IPC and
 * turns it into screen models. Guardian contact details persist to a small JSON file under local
 * application data; the phone number always comes from the linked account. RefreshFromServiceAsync
 * fetches status first, then the linked account, license and family devices. Each step swallows
 * its own failures and raises StatusChanged, so listeners re-read properties after every refresh.
 * BuildHome reads the cached status to build the home screen and also updates DetectedSession.
 * Protection history loads separately and raises no event.
 */
using System.Text.Json;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Presentation;
using Guardian.Core.Story;
using Guardian.Desktop.Services;

namespace Guardian.Desktop.ViewModels;

public sealed class AppSession
{
    /// <summary>
    /// Raised at the end of the status, trusted-guardian and secondary refreshes even when their
    /// fetches failed; setters and the history refresh never raise it.
    /// </summary>
    public event Action? StatusChanged;

    /// <summary>
    /// One instance for the whole process, so every page reading Current sees and changes the same
    /// state; nothing here synchronises access.
    /// </summary>
    public static AppSession Current { get; } = new();

    /// <summary>
    /// Only ApplyLinkedAccount and the unlinked branch of RefreshTrustedGuardianAsync set this; a
    /// blank or missing account phone becomes null.
    /// </summary>
    public string? AccountPhone { get; private set; }
    public string GuardianContactName { get; set; } = "";
    public string GuardianContactPhone { get; set; } = "";
    public string GuardianContactEmail { get; set; } = "";
    public string OrganizationName { get; set; } = "Northbridge Support";
    public string PlanName { get; set; } = "Personal";
    /// <summary>
    /// The license refresh keeps the previous value when the service reports zero or less, but
    /// ApplyFamilySnapshot overwrites it unconditionally.
    /// </summary>
    public int DeviceLimit { get; set; } = 1;
    public string LicensePhase { get; set; } = "Missing";
    public List<TrustedHelperVm> TrustedHelpers { get; } = [];
    public List<FamilyDeviceVm> FamilyDevices { get; private set; } = [];
    public List<CustomerActivityItem> Activity { get; private set; } = [];
    public List<ProtectionHistoryItem> ProtectionHistory { get; private set; } = [];

    public bool HasGuardian => !string.IsNullOrWhiteSpace(GuardianContactName);

    /// <summary>
    /// Name and email are trimmed, but the stored phone is always the linked account phone or an
    /// empty string, whatever the phone argument holds.
    /// </summary>
    public void RememberGuardian(string name, string phone, string email)
    {
        GuardianContactName = name.Trim();
        GuardianContactEmail = email.Trim();
        GuardianContactPhone = AccountPhone ?? "";
        SaveGuardianFile();
    }

    /// <summary>
    /// A blank name or email keeps the current value, while the phone is always replaced, so
    /// unlinking the phone clears GuardianContactPhone to an empty string.
    /// </summary>
    public void ApplyLinkedAccount(string? accountName, string? accountEmail, string? accountPhone)
    {
        if (!string.IsNullOrWhiteSpace(accountName))
            GuardianContactName = accountName.Trim();
        if (!string.IsNullOrWhiteSpace(accountEmail))
            GuardianContactEmail = accountEmail.Trim();
        AccountPhone = string.IsNullOrWhiteSpace(accountPhone) ? null : accountPhone.Trim();
        GuardianContactPhone = AccountPhone ?? "";
        SaveGuardianFile();
    }

    /// <summary>
    /// Restores only name and email; the phone is left to the link refresh. A missing file, bad
    /// JSON or a blank name leaves the current values, and every exception is swallowed.
    /// </summary>
    public void LoadGuardian()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUASAREX", "Guardian", "guardian.json");
            if (!File.Exists(path)) return;
            var data = JsonSerializer.Deserialize<GuardianFile>(File.ReadAllText(path));
            if (data is null || string.IsNullOrWhiteSpace(data.Name)) return;
            GuardianContactName = data.Name;
            GuardianContactEmail = data.Email ?? "";
        }
        catch { }
    }

    /// <summary>
    /// The file is loaded first so that linked account values override it. If the link call throws,
    /// the file values stand and nothing is re-saved.
    /// </summary>
    public async Task RefreshTrustedGuardianAsync(GuardianIpcClient ipc)
    {
        LoadGuardian();
        try
        {
            var link = await ipc.GetDeviceLinkAsync();
            if (link is not null && link.Linked)
            {
                ApplyLinkedAccount(link.AccountName, link.AccountEmail, link.AccountPhone);
            }
            else
            {
                AccountPhone = null;
                GuardianContactPhone = "";
                SaveGuardianFile();
            }
        }
        catch { }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Writes the current three contact values, creating the folder if needed; any write failure is
    /// silently ignored.
    /// </summary>
    private void SaveGuardianFile()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUASAREX", "Guardian");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "guardian.json");
            var payload = new GuardianFile(GuardianContactName, GuardianContactPhone, GuardianContactEmail);
            File.WriteAllText(path, JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    public StatusSnapshotPayload? LastStatus { get; private set; }
    /// <summary>True when status was fetched; false when the service did not answer; null before the first attempt.</summary>
    public bool? StatusIpcOk { get; private set; }
    public FamilyDevicesSnapshotPayload? LastFamily { get; private set; }
    public LicenseStatusPayload? LastLicense { get; private set; }
    /// <summary>
    /// Only InferRemoteToolFromMessage sets this and nothing here clears it, so a later status
    /// naming no tool keeps the earlier value.
    /// </summary>
    public string? DetectedRemoteTool { get; private set; }
    public RemoteSessionState DetectedSession { get; private set; }
    public bool IsProductDemoActive { get; private set; }

    public void BeginProductDemo() => IsProductDemoActive = true;

    public void EndProductDemo() => IsProductDemoActive = false;
    public ProtectionHistoryAvailability ProtectionHistoryAvailability { get; private set; }

    /// <summary>
    /// On a null reply or an exception, StatusIpcOk becomes false, but LastStatus keeps the older
    /// snapshot, which ResolveCustomerStatus then ignores.
    /// </summary>
    public async Task RefreshStatusAsync(GuardianIpcClient ipc)
    {
        try
        {
            var s = await ipc.GetStatusAsync();
            if (s is not null)
            {
                LastStatus = s;
                StatusIpcOk = true;
                InferRemoteToolFromMessage(s.StatusMessage);
            }
            else StatusIpcOk = false;
        }
        catch { StatusIpcOk = false; }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// A failed fetch reports NotSure even while an older snapshot is held. Before any attempt,
    /// the snapshot (possibly null) goes to the mapper.
    /// </summary>
    public CustomerProtectionStatus ResolveCustomerStatus()
        => StatusIpcOk == false
            ? CustomerProtectionStatus.NotSure
            : CustomerStatusMapper.FromSnapshot(LastStatus);

    /// <summary>
    /// Runs status first, then the secondary fetches, so listeners get two StatusChanged events per
    /// call.
    /// </summary>
    public async Task RefreshFromServiceAsync(GuardianIpcClient ipc)
    {
        await RefreshStatusAsync(ipc);
        await RefreshSecondaryAsync(ipc);
    }

    /// <summary>Status already loaded by caller (e.g. bootstrap). Skips a duplicate GetStatus round-trip.</summary>
    public async Task RefreshSecondaryAsync(GuardianIpcClient ipc)
    {
        try { await RefreshTrustedGuardianAsync(ipc); }
        catch { LoadGuardian(); }

        try
        {
            // LastLicense is overwritten even with null; a null plan name keeps the previous
            // PlanName.
            LastLicense = await ipc.GetLicenseStatusAsync();
            if (LastLicense is not null)
            {
                PlanName = LastLicense.PlanName ?? PlanName;
                DeviceLimit = LastLicense.DeviceLimit > 0 ? LastLicense.DeviceLimit : DeviceLimit;
                LicensePhase = LastLicense.Phase;
            }
        }
        catch { }

        try
        {
            // Runs after the license step, so when both answer, the family snapshot's plan, limit
            // and phase win.
            LastFamily = await ipc.GetFamilyDevicesAsync();
            if (LastFamily is not null)
                ApplyFamilySnapshot(LastFamily);
        }
        catch { }

        StatusChanged?.Invoke();
    }

    public async Task RefreshProtectionHistoryAsync(GuardianIpcClient ipc)
    {
        try
        {
            // Passes 20 to the service. A null payload and a thrown call both empty the lists and
            // mark history Unavailable.
            var payload = await ipc.GetProtectionHistoryAsync(20);
            if (payload is null)
            {
                ClearProtectionHistory(ProtectionHistoryAvailability.Unavailable);
                return;
            }

            var items = payload.Items.Select(ToHistoryItem).ToList();
            ProtectionHistory = items;
            // Activity mirrors the history rows one to one; an entry counts as decided whenever
            // its outcome parsed to something other than Unknown.
            Activity = items.Select(h => new CustomerActivityItem(
                    h.WhenLabel,
                    h.Headline,
                    h.Detail,
                    h.OutcomeLabel,
                    h.Outcome is not StoryOutcome.Unknown,
                    h.DecidedAt))
                .ToList();
            ProtectionHistoryAvailability = ProtectionHistoryAvailability.Available;
        }
        catch
        {
            ClearProtectionHistory(ProtectionHistoryAvailability.Unavailable);
        }
    }

    private static ProtectionHistoryItem ToHistoryItem(ProtectionHistoryIpcItem row)
    {
        // A null, blank or unrecognised outcome string falls back to Unknown; matching ignores
        // case.
        if (!Enum.TryParse(row.Outcome, ignoreCase: true, out StoryOutcome outcome))
            outcome = StoryOutcome.Unknown;

        // The service label is preferred; only a blank one is rebuilt from DecidedAt.
        var whenLabel = string.IsNullOrWhiteSpace(row.WhenLabel)
            ? CustomerStoryMapper.FormatWhenLabel(row.DecidedAt)
            : row.WhenLabel;

        return new ProtectionHistoryItem(
            row.IncidentId,
            row.DecisionId,
            row.DecidedAt,
            whenLabel,
            row.Headline,
            row.Detail,
            row.OutcomeLabel,
            outcome);
    }

    private void ClearProtectionHistory(ProtectionHistoryAvailability availability)
    {
        ProtectionHistory = [];
        Activity = [];
        ProtectionHistoryAvailability = availability;
    }
    /// <summary>
    /// Replaces the whole device list and overwrites plan, limit and phase from the snapshot
    /// without checking them.
    /// </summary>
    public void ApplyFamilySnapshot(FamilyDevicesSnapshotPayload snapshot)
    {
        LastFamily = snapshot;
        PlanName = snapshot.PlanName;
        DeviceLimit = snapshot.DeviceLimit;
        LicensePhase = snapshot.LicensePhase;
        FamilyDevices = snapshot.Devices.Select(d =>
        {
            // Only a state equal to "Protected" in any case counts as healthy; every other value,
            // blank included, marks the device as needing attention.
            var healthy = string.Equals(d.ProtectionState, "Protected", StringComparison.OrdinalIgnoreCase);
            var attention = !healthy
                            && !string.Equals(d.ProtectionState, "Protected", StringComparison.OrdinalIgnoreCase);
            var lastSeen = FormatLastSeen(d.LastHeartbeat, d.IsThisDevice);
            // This device gets a suffix unless its name already contains "This PC", for example
            // "Office" becomes "Office (This PC)".
            return new FamilyDeviceVm(
                d.IsThisDevice && !d.DisplayName.Contains("This PC", StringComparison.OrdinalIgnoreCase)
                    ? d.DisplayName + " (This PC)"
                    : d.DisplayName,
                HumanizeProtection(d.ProtectionState),
                lastSeen,
                attention,
                d.IsThisDevice);
        }).ToList();
    }

    /// <summary>
    /// Updates DetectedSession as a side effect: a known tool plus "idle" in the message gives
    /// Installed, and no tool gives NotPresent. A tool without "idle" leaves the earlier value.
    /// </summary>
    public CustomerHomeModel BuildHome()
    {
        // Infer "waiting" when last message says idle
        if (!string.IsNullOrWhiteSpace(DetectedRemoteTool)
            && LastStatus?.StatusMessage?.Contains("idle", StringComparison.OrdinalIgnoreCase) == true)
        {
            DetectedSession = RemoteSessionState.Installed;
        }
        else if (string.IsNullOrWhiteSpace(DetectedRemoteTool))
            DetectedSession = RemoteSessionState.NotPresent;

        var customer = ResolveCustomerStatus();
        // Every tile and the orb require the last fetch to have succeeded; after a failure, a
        // stale snapshot shows all capabilities as off.
        var hasLiveSnapshot = StatusIpcOk == true && LastStatus is not null;
        var protOn = LastStatus?.ProtectionEnabled ?? false;
        var browserConnected = LastStatus?.BrowserProtectionConnected ?? false;
        var remoteHealthy = LastStatus?.RemoteProtectionHealthy ?? false;
        var processHealthy = LastStatus?.ProcessProtectionHealthy ?? false;
        var financialHealthy = LastStatus?.FinancialProtectionHealthy ?? false;
        var shieldsOn = hasLiveSnapshot && protOn;

        var capabilities = CustomerStatusMapper.BuildCapabilityTiles(
            hasLiveSnapshot,
            shieldsOn && browserConnected,
            shieldsOn && remoteHealthy,
            shieldsOn && processHealthy,
            shieldsOn && financialHealthy);
        var orbHealth = CustomerStatusMapper.BuildOrbHealth(
            hasLiveSnapshot,
            shieldsOn && remoteHealthy,
            shieldsOn && browserConnected,
            hasLiveSnapshot ? LastStatus?.UpdatedAt : null);
        var (contactTitle, contactValue, isOrgContact) = CustomerStatusMapper.ContactPresentation(
            PlanName, GuardianContactName, OrganizationName);

        // A RemoteAccessStopped status is shown as Protected whenever the snapshot reports
        // protection enabled.
        if (customer == CustomerProtectionStatus.RemoteAccessStopped && protOn)
            customer = CustomerProtectionStatus.Protected;

        // The service lease message replaces the mapper line unless the status is NotSure or the
        // message is blank.
        var supporting = customer == CustomerProtectionStatus.NotSure
                         || string.IsNullOrWhiteSpace(LastStatus?.LeaseMessage)
            ? CustomerStatusMapper.SupportingLine(customer, DetectedRemoteTool, DetectedSession)
            : LastStatus!.LeaseMessage;

        // The contact name shown is the organization name when the mapper picks an organization
        // contact, otherwise the guardian's name.
        return new CustomerHomeModel(
            customer,
            CustomerStatusMapper.Headline(customer),
            supporting,
            CustomerStatusMapper.StatusPill(customer),
            CustomerStatusMapper.NoActionNeededLabel(customer),
            capabilities,
            contactTitle,
            isOrgContact ? OrganizationName : GuardianContactName,
            contactValue,
            isOrgContact,
            orbHealth);
    }

    /// <summary>
    /// Tools are checked in array order and the first match wins, so a message naming both AnyDesk
    /// and TeamViewer records TeamViewer; no match keeps the previous value.
    /// </summary>
    private void InferRemoteToolFromMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        foreach (var tool in new[] { "TeamViewer", "AnyDesk", "RustDesk", "Quick Assist" })
        {
            if (message.Contains(tool, StringComparison.OrdinalIgnoreCase))
            {
                DetectedRemoteTool = tool;
                return;
            }
        }
    }

    /// <summary>
    /// Ages are truncated: 90 seconds gives "just now", 45 minutes gives "45 min ago", and 5.5
    /// hours gives "5 hr ago". A day or more shows the local short date. A future heartbeat has a
    /// negative age and reads "just now".
    /// </summary>
    private static string FormatLastSeen(DateTimeOffset? heartbeat, bool isThisDevice)
    {
        if (heartbeat is null)
            return isThisDevice ? "This PC" : "Last seen: unknown";

        var age = DateTimeOffset.UtcNow - heartbeat.Value.ToUniversalTime();
        if (age < TimeSpan.FromMinutes(2)) return "Last seen: just now";
        if (age < TimeSpan.FromHours(1)) return $"Last seen: {(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1)) return $"Last seen: {(int)age.TotalHours} hr ago";
        return $"Last seen: {heartbeat.Value.LocalDateTime:d}";
    }

    /// <summary>
    /// A blank state becomes "Unknown"; any other value is shown exactly as the service sent it.
    /// </summary>
    private static string HumanizeProtection(string state)
        => string.IsNullOrWhiteSpace(state) ? "Unknown" : state;
    /// <summary>
    /// Shape of guardian.json; Phone is written but LoadGuardian never reads it back.
    /// </summary>
    private sealed record GuardianFile(string Name, string Phone, string? Email = null);
}
