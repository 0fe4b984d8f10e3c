/*
 * Keeps checkout sessions as JSON files under the storage root's checkout sessions directory, one
 * file per session, in place of a live payment provider. CreateSessionAsync builds an "open"
 * session with a generated id and payment URL, writes it atomically, and returns it.
 * GetSessionAsync reads the file back from a path built from the id in the same way, so the two
 * methods must keep the same naming. The clock can be injected and defaults to
 * DateTimeOffset.UtcNow.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Models;

namespace Guardian.Cloud.Payments;

public sealed class FileCheckoutSessionClient : ICheckoutSessionClient
{
    private readonly CloudStorageRoot _root;
    private readonly Func<DateTimeOffset> _utcNow;

    public FileCheckoutSessionClient(CloudStorageRoot root, Func<DateTimeOffset>? utcNow = null)
    {
        _root = root;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _root.EnsureDirectories();
    }

    public async Task<CheckoutSession> CreateSessionAsync(CheckoutSessionRequest request, CancellationToken cancellationToken)
    {
        // GUID format "N" gives 32 hex digits with no hyphens; keeping the first 16 and adding the
        // 8-character prefix makes a 24-character id.
        var sessionId = "cs_test_" + Guid.NewGuid().ToString("N")[..16];
        var session = new CheckoutSession(
            sessionId,
            request.AccountId,
            request.PlanName,
            request.DeviceLimit,
            "open",
            "https://checkout.example.invalid/pay/" + sessionId,
            _utcNow(),
            null,
            "stripe-like");
        // The file name is the session id plus ".json", which is the same path GetSessionAsync
        // builds.
        await CloudJson.WriteAtomicAsync(Path.Combine(_root.CheckoutSessionsDirectory, sessionId + ".json"), session, cancellationToken).ConfigureAwait(false);
        return session;
    }

    public Task<CheckoutSession?> GetSessionAsync(string sessionId, CancellationToken cancellationToken) =>
        CloudJson.TryReadAsync<CheckoutSession>(Path.Combine(_root.CheckoutSessionsDirectory, sessionId + ".json"), cancellationToken);
}
