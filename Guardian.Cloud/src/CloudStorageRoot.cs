/*
 * Maps one root directory to the fixed set of folders and file paths that the file-backed clients
 * use. Every path is recomputed from RootDirectory on each access, and nothing exists on disk
 * until EnsureDirectories creates it. license and intelligence hold the active state. cloud/inbox
 * holds pending incoming files, cloud/outbox/alerts holds outgoing alerts, and family and payments
 * get their own trees. After creating the folders, permission hardening runs only when the root
 * lies inside ProgramDataAcl's protected tree.
 */
using Guardian.Core.Updates;

namespace Guardian.Cloud;

/// <summary>
/// Filesystem layout for the V1 offline-capable file-backed cloud client.
/// Production default: <c>C:\ProgramData\QuasaRex\Guardian\</c>.
/// </summary>
public sealed class CloudStorageRoot
{
    public CloudStorageRoot(string rootDirectory)
    {
        // Rejects null, empty and whitespace-only roots, so every derived path below has a real
        // base.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = rootDirectory;
    }

    public string RootDirectory { get; }

    /// <summary>
    /// Two files are named lease.json: this active one under license, and PendingLeasePath under
    /// cloud/inbox. Only the directory tells them apart.
    /// </summary>
    public string LicenseDirectory => Path.Combine(RootDirectory, "license");
    public string LicenseLeasePath => Path.Combine(LicenseDirectory, "lease.json");

    public string IntelligenceDirectory => Path.Combine(RootDirectory, "intelligence");
    public string ActiveIntelligencePath => Path.Combine(IntelligenceDirectory, "active-bundle.json");
    public string ActiveIntelligenceEnvelopePath => Path.Combine(IntelligenceDirectory, "active-envelope.json");

    public string CloudDirectory => Path.Combine(RootDirectory, "cloud");
    /// <summary>
    /// inbox holds files waiting to be applied (pending lease, intelligence bundle, family roster),
    /// and outbox holds outgoing data such as alerts.
    /// </summary>
    public string CloudInboxDirectory => Path.Combine(CloudDirectory, "inbox");
    public string CloudOutboxDirectory => Path.Combine(CloudDirectory, "outbox");

    public string DeviceRegistrationPath => Path.Combine(CloudDirectory, "device-registration.json");
    public string HeartbeatsPath => Path.Combine(CloudDirectory, "heartbeats.jsonl");
    /// <summary>
    /// Nested under outbox, so the layout is cloud/outbox/alerts.
    /// </summary>
    public string AlertsDirectory => Path.Combine(CloudOutboxDirectory, "alerts");
    /// <summary>
    /// Each pending inbox file mirrors an active path elsewhere. For example, the pending roster is
    /// cloud/inbox/family-roster.json, while the active one is family/devices.json.
    /// </summary>
    public string PendingIntelligencePath => Path.Combine(CloudInboxDirectory, "intelligence-bundle.json");
    public string PendingLeasePath => Path.Combine(CloudInboxDirectory, "lease.json");
    public string PendingFamilyRosterPath => Path.Combine(CloudInboxDirectory, "family-roster.json");

    public string FamilyDirectory => Path.Combine(RootDirectory, "family");
    public string FamilyRosterPath => Path.Combine(FamilyDirectory, "devices.json");

    public string PaymentsDirectory => Path.Combine(RootDirectory, "payments");
    public string CheckoutSessionsDirectory => Path.Combine(PaymentsDirectory, "sessions");
    public string PaymentWebhooksDirectory => Path.Combine(PaymentsDirectory, "webhooks");

    /// <summary>
    /// CommonApplicationData is ProgramData on Windows, giving ProgramData\QuasaRex\Guardian.
    /// </summary>
    public static CloudStorageRoot FromProgramData()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuasaRex", "Guardian"));

    /// <summary>
    /// Directory.CreateDirectory succeeds when a folder already exists and also creates missing
    /// parents, so repeated calls work and the order below is not required. Hardening is applied to
    /// ProgramDataAcl.ProtectedRoot, the whole protected tree, not just RootDirectory.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LicenseDirectory);
        Directory.CreateDirectory(IntelligenceDirectory);
        Directory.CreateDirectory(CloudDirectory);
        Directory.CreateDirectory(CloudInboxDirectory);
        Directory.CreateDirectory(CloudOutboxDirectory);
        Directory.CreateDirectory(AlertsDirectory);
        Directory.CreateDirectory(FamilyDirectory);
        Directory.CreateDirectory(PaymentsDirectory);
        Directory.CreateDirectory(CheckoutSessionsDirectory);
        Directory.CreateDirectory(PaymentWebhooksDirectory);
        // Best-effort defense in depth; skipped under roots outside the protected tree (ProgramDataAcl).
        if (ProgramDataAcl.IsUnderProtectedTree(RootDirectory))
            ProgramDataAcl.TryHardenProtectedTree(ProgramDataAcl.ProtectedRoot);
    }
}
