/*
 * Immutable records for the trusted helper and family device rows kept by the session.
 */
namespace Guardian.Desktop.ViewModels;

public sealed record TrustedHelperVm(string Name, string Detail, string ScopeLabel, bool HasAccess);
public sealed record FamilyDeviceVm(string Name, string Status, string LastSeen, bool NeedsAttention, bool IsThisDevice = false);
