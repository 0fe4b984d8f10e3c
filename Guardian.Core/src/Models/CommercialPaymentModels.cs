/*
 * Immutable records describe a payment checkout: the request to open a session, the session
 * itself, an incoming webhook event and the result of handling it.
 */
using System;

namespace Guardian.Core.Models;

public sealed record CheckoutSessionRequest(
    string AccountId,
    string PlanName,
    int DeviceLimit,
    string SuccessUrl,
    string CancelUrl,
    string? CustomerEmail = null,
    string? IdempotencyKey = null);

/// <summary>
/// CompletedAt defaults to null and Provider to a fixed label when omitted.
/// </summary>
public sealed record CheckoutSession(
    string SessionId,
    string AccountId,
    string PlanName,
    int DeviceLimit,
    string Status,
    string CheckoutUrl,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt = null,
    string Provider = "stripe-like");

public sealed record PaymentWebhookEnvelope(
    string EventId,
    string EventType,
    string Provider,
    DateTimeOffset ReceivedAt,
    string? SessionId = null,
    string? AccountId = null,
    string? RawPayload = null);

/// <summary>
/// UpdatedPlanName and UpdatedDeviceLimit default to null, so a result need not carry a plan
/// change.
/// </summary>
public sealed record PaymentWebhookResult(
    bool Accepted,
    string Status,
    string? Detail = null,
    string? UpdatedPlanName = null,
    int? UpdatedDeviceLimit = null);
