/*
 * Pairs a queued event with a Guid that identifies its outbox entry.
 */
using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Cloud.Quasarex;

namespace Guardian.Service.Quasarex;

public sealed record QuasarexOutboxItem(Guid Id, QuasarexEvent Event);
