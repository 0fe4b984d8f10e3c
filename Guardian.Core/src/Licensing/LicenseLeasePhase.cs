namespace Guardian.Core.Licensing;

/// <summary>
/// Phase of the locally cached license lease.
/// </summary>
public enum LicenseLeasePhase
{
    /// <summary>No lease has ever been received from the backend.</summary>
    Missing = 0,

    /// <summary>
    /// Values are explicit, so stored phases keep their meaning; do not renumber them.
    /// </summary>
    Valid = 1,

    /// <summary>Payment stopped but this install may keep protecting for the remaining grace window.</summary>
    InGrace = 2,

    Expired = 3,

    Invalid = 4
}
