/*
 * Sends a risk alert through the local backup notifier, then turns the incident into a
 * "risk_alert" event with level, reason, summary and outcome facts and puts it in the outbox. If a
 * flush delegate was supplied, that delegate delivers the queue. Otherwise the event is posted
 * directly while holding the outbox's flush section, and removed from the queue only when the post
 * reports success. The account-holder summary is cut to one sentence with URLs and host names
 * removed. Generic or empty text is replaced by a fixed sentence chosen by outcome and reason
 * code.
 */
using System.Text.RegularExpressions;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Abstractions;
using Guardian.Core.Models;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Alert notifier that first keeps the existing local backup client and then queues
/// the same information as a generic Quasarex event.
/// </summary>
public sealed class QuasarexAlertClient : IAlertClient
{
    private readonly IAlertClient _localBackup;
    private readonly QuasarexEventOutbox _outbox;
    private readonly QuasarexDeviceApi _api;
    /// <summary>
    /// Read on every notification, so a token that appears or changes later is picked up without
    /// rebuilding the client.
    /// </summary>
    private readonly Func<string?> _token;
    /// <summary>
    /// When set, this delegate takes over delivery and the direct post path is never used.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _flush;
    private readonly ILogger<QuasarexAlertClient>? _logger;

    public QuasarexAlertClient(
        IAlertClient localBackup,
        QuasarexEventOutbox outbox,
        QuasarexDeviceApi api,
        Func<string?> token,
        Func<CancellationToken, Task>? flush = null,
        ILogger<QuasarexAlertClient>? logger = null)
    {
        _localBackup = localBackup;
        _outbox = outbox;
        _api = api;
        _token = token;
        _flush = flush;
        _logger = logger;
    }

    public async Task NotifyGuardianAsync(Incident incident, CancellationToken cancellationToken, string? alertOutcome = null)
    {
        try
        {
            // A failure here is logged and swallowed so the outbox event is still queued.
            await _localBackup.NotifyGuardianAsync(incident, cancellationToken, alertOutcome).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Local alert backup failed incident={Incident}", incident.IncidentId);
        }

        var outcome = NormalizeOutcome(alertOutcome, incident.LastInterventionOutcome);
        var facts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["level"] = incident.RiskLevel.ToString().ToLowerInvariant(),
            ["reason"] = incident.ReasonCode,
            ["summary"] = AccountHolderSummary(incident.HumanSummary, outcome, incident.ReasonCode),
            ["outcome"] = outcome
        };

        var evt = new QuasarexEvent(
            "risk_alert",
            null,
            null,
            string.IsNullOrWhiteSpace(incident.RemoteToolId) ? "guardian" : incident.RemoteToolId,
            null,
            incident.CreatedAt,
            facts);

        // The event is queued before any send attempt, so it stays queued for a later flush if the
        // send fails or no token is available.
        var queued = _outbox.Enqueue(evt);
        if (_flush is not null)
        {
            try
            {
                await _flush(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Alert flush to quasarex.example failed incident={Incident}", incident.IncidentId);
            }
            // Returning here skips the direct post, which would otherwise send the same event
            // twice.
            return;
        }

        var token = _token();
        // Without a token the event just waits in the outbox.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Holding the flush section keeps this single-event post from overlapping another flush
        // that could send or remove the same entry.
        await _outbox.EnterFlushAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var post = await _api.PostEventsAsync(token, new[] { evt }, cancellationToken).ConfigureAwait(false);
            // A failed or throwing post leaves the entry queued for a retry.
            if (post.Ok)
            {
                _outbox.RemoveByIds(new[] { queued });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Alert POST to quasarex.example failed incident={Incident}", incident.IncidentId);
        }
        finally
        {
            _outbox.ExitFlush();
        }
    }

    /// <summary>
    /// An explicit outcome wins only if it is one of the four known values after trimming and
    /// lowercasing, so " Stopped " gives "stopped" while "blocked" falls back to mapping the last
    /// intervention result.
    /// </summary>
    internal static string NormalizeOutcome(string? explicitOutcome, InterventionOutcome last)
    {
        if (!string.IsNullOrWhiteSpace(explicitOutcome))
        {
            var trimmed = explicitOutcome.Trim().ToLowerInvariant();
            if (trimmed is "stopped" or "held" or "not_stopped" or "none")
            {
                return trimmed;
            }
        }

        return last switch
        {
            InterventionOutcome.Succeeded => "stopped",
            InterventionOutcome.PartiallySucceeded => "held",
            InterventionOutcome.Failed => "not_stopped",
            _ => "none"
        };
    }

    private static readonly Regex UrlOrHost = new(
        @"https?://\S+|\bwww\.\S+|\b(?:[a-z0-9-]+\.)+[a-z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// One short account-holder sentence: trim, strip URLs/hosts, end at the first sentence stop.
    /// Falls back to a generic line by outcome when the summary is empty or still noisy.
    /// </summary>
    internal static string AccountHolderSummary(string? summary, string? outcome = null, string? reasonCode = null)
    {
        var cleaned = CleanOneSentence(summary);
        if (!string.IsNullOrWhiteSpace(cleaned) && !IsGenericStoppedPhrase(cleaned))
        {
            return Truncate(cleaned, 400);
        }

        var o = (outcome ?? "none").Trim().ToLowerInvariant();
        var reason = string.IsNullOrWhiteSpace(reasonCode) ? null : reasonCode.Trim();

        // Generic "stopped" phrases also land here, so the reason code is added, e.g. outcome
        // "stopped" with reason "X" gives "Guardian stopped remote access (X)."
        var sentence = o switch
        {
            "held" => "Guardian held a remote connection on this PC.",
            "not_stopped" => "Guardian could not stop remote access on this PC.",
            "stopped" when reason is null => "Guardian stopped remote access on this PC.",
            "stopped" => $"Guardian stopped remote access ({reason}).",
            _ when reason is null => "Guardian detected a high-risk situation on this PC.",
            _ => $"Guardian detected a high-risk situation ({reason})."
        };

        return Truncate(sentence, 400);
    }

    private static string? CleanOneSentence(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        var text = UrlOrHost.Replace(summary.Trim(), " ");
        // Collapsing whitespace closes the gaps left by removed hosts, and the trim drops leading
        // or trailing punctuation left behind.
        text = Regex.Replace(text, @"\s{2,}", " ").Trim(' ', ',', '-', ':', ';');
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var end = SentenceEnd(text);
        if (end >= 0)
        {
            // Keeps the terminating dot. Only '.' counts as a terminator, so text ending in '!' or
            // '?' gets a dot appended.
            text = text[..(end + 1)];
        }
        else
        {
            text += ".";
        }

        return text;
    }

    /// <summary>First sentence terminator, but not the dot inside an IP address (digit . digit).</summary>
    private static int SentenceEnd(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '.')
            {
                continue;
            }

            // A dot at the very start or end of the text is always a terminator.
            var ipLike = i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]);
            if (!ipLike)
            {
                return i;
            }
        }

        return -1;
    }

    private static bool IsGenericStoppedPhrase(string summary)
    {
        // The comparison ignores case and trailing dots.
        var stripped = summary.Trim().TrimEnd('.');
        return stripped.Equals("Guardian stopped a remote session", StringComparison.OrdinalIgnoreCase)
            || stripped.Equals("Guardian stopped remote access", StringComparison.OrdinalIgnoreCase)
            || stripped.Equals("Guardian stopped dangerous remote access", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Length is counted in UTF-16 characters.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];
}
