/*
 * Builds the complete file-backed client set from one storage root. It resolves the root from an
 * override path or the machine-wide ProgramData location, creates the directory layout, then
 * constructs every client against that same root. The same device id and clock delegate go to each
 * client whose constructor takes them. The webhook handler receives the checkout and license
 * client instances built just before it, so those clients must be created first.
 */
using Guardian.Cloud.Alerts;
using Guardian.Cloud.Devices;
using Guardian.Cloud.Family;
using Guardian.Cloud.Intelligence;
using Guardian.Cloud.Licensing;
using Guardian.Cloud.Payments;

namespace Guardian.Cloud;

/// <summary>
/// Wires the file-backed Cloud Guardian stack.
/// </summary>
public static class CloudClientFactory
{
    /// <summary>
    /// A null, empty or whitespace override falls back to the ProgramData root; for example, "  "
    /// gives FromProgramData().
    /// </summary>
    public static CloudStorageRoot CreateRoot(string? overrideRoot = null)
        => !string.IsNullOrWhiteSpace(overrideRoot)
            ? new CloudStorageRoot(overrideRoot)
            : CloudStorageRoot.FromProgramData();

    public static (CloudStorageRoot Root,
        FileLicenseClient License,
        FileIntelligenceStore IntelligenceStore,
        FileIntelligenceClient IntelligenceClient,
        FileDeviceCloudClient Devices,
        FileAlertClient Alerts,
        FileFamilySyncClient Family,
        (FileCheckoutSessionClient Checkout, FilePaymentWebhookHandler Webhook) Payments) CreateFileBackedStack(
            string? overrideRoot = null,
            string? deviceId = null,
            Func<DateTimeOffset>? utcNow = null)
    {
        var root = CreateRoot(overrideRoot);
        // The directories are created before any client is constructed, so each client starts with
        // its folders present.
        root.EnsureDirectories();

        var licenseClient = new FileLicenseClient(root, deviceId, utcNow, null);
        var intelStore = new FileIntelligenceStore(root);
        var intelClient = new FileIntelligenceClient(root);
        var devices = new FileDeviceCloudClient(root, utcNow);
        var alerts = new FileAlertClient(root, utcNow);
        var family = new FileFamilySyncClient(root, deviceId, utcNow);
        var checkout = new FileCheckoutSessionClient(root, utcNow);
        // The handler gets these exact checkout and license instances rather than new ones, so all
        // three share the same objects.
        var webhook = new FilePaymentWebhookHandler(root, checkout, licenseClient, utcNow);

        return (root, licenseClient, intelStore, intelClient, devices, alerts, family, (checkout, webhook));
    }
}
