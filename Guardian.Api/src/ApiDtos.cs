/// <summary>
/// Request bodies for the API endpoints; SetupDecisionRequest treats the license as not accepted
/// unless the caller sets it.
/// </summary>
public sealed record FeedbackRequest(string Status, string? Context);
public sealed record PlaybookRequest(string PlaybookId);
public sealed record ApprovalRequest(string PlanHash);
public sealed record DeleteRequest(string Confirmation);
public sealed record SetupDecisionRequest(bool Enable, bool Confirm, bool AcceptLicense = false);
