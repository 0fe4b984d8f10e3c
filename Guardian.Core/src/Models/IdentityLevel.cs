using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Models;

/// <summary>
/// How far a remote tool's identity has been established.
/// </summary>
public enum IdentityLevel
{
    /// <summary>
    /// Unknown is zero, so a default-initialised level is Unknown, never Verified.
    /// </summary>
    Unknown = 0,
    Candidate = 1,
    Verified = 2,
    NoMatch = Unknown,
    Inventory = Unknown,
    Unverified = Candidate,
    Approximate = Candidate,
    HeuristicComposite = Candidate,
    FreshObservation = Candidate,
    VerifiedStrong = Verified,
    SignedHashAndPath = Verified,
    VerifiedTool = Verified
}
