/*
 * Holds detector contract strings as constants: four uppercase rule identifiers and one lowercase
 * tool id, which follows a different spelling convention from the rules.
 */
namespace Guardian.Core.Models;

/// <summary>Detector contract strings (machine-stable; not user-facing UI text).</summary>
public static class RemoteSessionDetectionRules
{
    public const string WtsRemoteActive = "WTS_REMOTE_ACTIVE";
    public const string UnknownNetworkedController = "UNKNOWN_NETWORKED_CONTROLLER";
    public const string RemoteChildActivity = "REMOTE_CHILD_ACTIVITY";
    public const string KnownToolSessionHint = "KNOWN_TOOL_SESSION_HINT";
    public const string UnknownRemoteSessionToolId = "unknown-remote-session";
}
