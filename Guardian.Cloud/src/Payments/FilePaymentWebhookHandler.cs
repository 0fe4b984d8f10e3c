using Guardian.Cloud.Licensing;
using Guardian.Core.Abstractions;
using Guardian.Core.Models;

namespace Guardian.Cloud.Payments;

/// <summary>
/// Records each payment webhook once, by event id, under payments/webhooks/. It never makes or
/// extends a lease: leases come signed from the account server only.
/// </summary>
public sealed class FilePaymentWebhookHandler : IPaymentWebhookHandler
{
    private readonly CloudStorageRoot _root;
    private readonly ICheckoutSessionClient _checkout;
    private readonly Func<DateTimeOffset> _utcNow;

    public FilePaymentWebhookHandler(CloudStorageRoot root, ICheckoutSessionClient checkout, FileLicenseClient license, Func<DateTimeOffset>? utcNow = null)
    {
        _root = root;
        _checkout = checkout;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _root.EnsureDirectories();
    }

    public async Task<PaymentWebhookResult> HandleAsync(PaymentWebhookEnvelope envelope, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(envelope.EventId) || !envelope.EventId.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-'))
            return new PaymentWebhookResult(false, "rejected", "invalid_event_id");
        var session = envelope.SessionId is null ? null : await _checkout.GetSessionAsync(envelope.SessionId, cancellationToken).ConfigureAwait(false);
        var path = Path.Combine(_root.PaymentWebhooksDirectory, envelope.EventId + ".json");
        var record = CloudJson.Serialize(new { RecordedAtUtc = _utcNow(), Envelope = envelope, Session = session });
        try
        {
            // CreateNew makes the first delivery of an event id win; a redelivery finds the file.
            await using var stream = new FileStream(path, FileMode.CreateNew);
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(record.AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        catch (IOException) when (File.Exists(path))
        {
            return new PaymentWebhookResult(true, "duplicate");
        }
        return new PaymentWebhookResult(true, "recorded", "No lease is issued here; the account server issues signed leases.");
    }
}
