using System.Text.Json.Serialization;

namespace Guardian.Service.Quasarex;

/// <summary>Device and account linking fields.</summary>
public sealed record DeviceLinkRecord
{
    public bool Linked { get; init; }
    public string? LinkCode { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? AccountId { get; init; }
    public string? AccountName { get; init; }
    public string? AccountEmail { get; init; }
    public string? AccountPhone { get; init; }
    public string? Plan { get; init; }
    public string? UpdateVersion { get; init; }
    /// <summary>
    /// Null means no value was supplied, which is distinct from zero.
    /// </summary>
    public int? PcsAllowed { get; init; }
    /// <summary>Terms/Privacy version the account agreed to at the last login.</summary>
    public string? AgreedTermsVersion { get; init; }
    /// <summary>Terms version the dashboard has already told the user about (one-time tray popup).</summary>
    public string? TermsNoticeShownFor { get; init; }
}

/// <summary>
/// Record is nullable and separate from Linked, so callers must handle a check that carries no
/// record.
/// </summary>
public sealed record DeviceLinkCheck(bool Linked, bool CheckedOnline, string Message, DeviceLinkRecord? Record);
