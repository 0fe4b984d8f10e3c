namespace Guardian.Core.Approval;

/// <summary>A remote tool paired with the caller ID it presented.</summary>
public sealed record CallerRule(string Tool, string RemoteId);
