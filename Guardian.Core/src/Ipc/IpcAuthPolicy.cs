/*
 * Decides which IPC message types a client role may send, and hashes and compares tokens.
 * IsAuthorized checks in three steps: handshake types in the public set pass for any role, a fixed
 * group of five types is refused for every role, and anything else must appear in that role's
 * entry in the role table. IsSecuritySensitive is a separate classification that IsAuthorized does
 * not consult. HashToken yields a 64-character lowercase hex SHA-256 digest, so two such digests
 * always have equal length when passed to FixedTimeEquals.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Guardian.Core.Ipc;

/// <summary>
/// Política de autorización por rol: qué tipos de mensaje puede emitir cada cliente IPC.
/// </summary>
public static class IpcAuthPolicy
{
    public const string AllowDebugBrowserInjectFlag = "allow_debug_browser_inject";
    /// <summary>
    /// These three types are authorized for any role, including a role with no entry in
    /// RoleMessages, because IsAuthorized tests this set before looking at roles.
    /// </summary>
    private static readonly HashSet<IpcMessageType> PublicMessages =
    [
        IpcMessageType.ClientAuthenticate,
        IpcMessageType.Status,
        IpcMessageType.Ack,
    ];

    /// <summary>
    /// Built once when the class is first used and never modified afterwards, so lookups from
    /// concurrent callers only read it.
    /// </summary>
    private static readonly Dictionary<IpcClientRole, HashSet<IpcMessageType>> RoleMessages = BuildRoleMessages();

    /// <summary>
    /// Status and ClientAuthenticate are listed here too, but IsAuthorized already allows
    /// them through the public check.
    /// </summary>
    private static Dictionary<IpcClientRole, HashSet<IpcMessageType>> BuildRoleMessages() =>
        new()
        {
            [IpcClientRole.Agent] = new()
            {
                IpcMessageType.AgentHello,
                IpcMessageType.AgentHeartbeat,
                IpcMessageType.PollPendingAlert,
                IpcMessageType.RequestDashboard,
                IpcMessageType.RequestGuardianCall,
                IpcMessageType.RefuseConnection,
                IpcMessageType.Status,
                IpcMessageType.RequestIncidentStory,
                IpcMessageType.BrowserSignalReport,
                IpcMessageType.DismissTermsNotice,
                IpcMessageType.ApprovalRespond,
            },
            [IpcClientRole.Desktop] = new()
            {
                IpcMessageType.AgentHello,
                IpcMessageType.Status,
                IpcMessageType.UpdateSettings,
                IpcMessageType.SetGuardian,
                IpcMessageType.GetGuardian,
                IpcMessageType.RequestDashboard,
                IpcMessageType.RequestGuardianCall,
                IpcMessageType.FamilyDevicesSnapshot,
                IpcMessageType.LicenseStatus,
                IpcMessageType.RequestIncidentStory,
                IpcMessageType.RequestProtectionHistory,
                IpcMessageType.ListTrustedHelpers,
                IpcMessageType.GetConnectionApprovalSnapshot,
                IpcMessageType.PreviewDeviceTransfer,
                IpcMessageType.ExecuteDeviceTransfer,
                IpcMessageType.GetDeviceLinkStatus,
                IpcMessageType.SetProtectionEnabled,
                IpcMessageType.SetTrustedHelper,
                IpcMessageType.DismissTermsNotice,
                IpcMessageType.TestEscalation,
            },
            [IpcClientRole.NativeHost] = new()
            {
                IpcMessageType.ClientAuthenticate,
                IpcMessageType.BrowserSignalReport,
                IpcMessageType.Status,
            },
            [IpcClientRole.WebOperatorCloud] = new()
            {
                IpcMessageType.RequestIncidentStory,
                IpcMessageType.RequestProtectionHistory,
                IpcMessageType.ListTrustedHelpers,
            },
        };

    /// <summary>
    /// Tipos que exigen un rol ya confirmado por el token.
    /// </summary>
    public static bool IsSecuritySensitive(IpcMessageType type) =>
        type is IpcMessageType.RequestTemporaryUnlock
            or IpcMessageType.SetTrustedHelper
            or IpcMessageType.UpdateSettings
            or IpcMessageType.SetGuardian
            or IpcMessageType.DebugInjectSignals
            or IpcMessageType.RestoreSession
            or IpcMessageType.BrowserSignalReport
            or IpcMessageType.LabIngestRemotePayloadChain
            or IpcMessageType.ApproveConnection
            or IpcMessageType.SetApprovalMode
            or IpcMessageType.SetUserApprovalPin
            or IpcMessageType.PreviewDeviceTransfer
            or IpcMessageType.ExecuteDeviceTransfer
            or IpcMessageType.RefuseConnection
            or IpcMessageType.SetProtectionEnabled;

    /// <summary>
    /// True para mensajes públicos del handshake.
    /// </summary>
    public static bool IsPublic(IpcMessageType type) =>
        PublicMessages.Contains(type);

    /// <summary>
    /// Returns true only if the type is public, or the role's set in RoleMessages contains it. For
    /// example, WebOperatorCloud with Status passes through the public check, while
    /// WebOperatorCloud with SetGuardian returns false.
    /// </summary>
    public static bool IsAuthorized(IpcClientRole role, IpcMessageType type)
    {
        // The DebugInjectSignals exclusion keeps that type off this early path even if it were
        // ever added to PublicMessages.
        if (IsPublic(type) && type != IpcMessageType.DebugInjectSignals)
        {
            return true;
        }
        // These five types are refused whatever the role, and this check runs before the role
        // table is consulted.
        if (type is IpcMessageType.RequestTemporaryUnlock or IpcMessageType.RestoreSession
            or IpcMessageType.ApproveConnection or IpcMessageType.SetApprovalMode
            or IpcMessageType.SetUserApprovalPin)
        {
            return false;
        }
        // A role with no entry, or a type missing from the role's set, gives false. For example,
        // NativeHost with BrowserSignalReport gives true, and Desktop with BrowserSignalReport
        // gives false.
        return RoleMessages.TryGetValue(role, out var allowed) && allowed.Contains(type);
    }

    /// <summary>
    /// Calcula SHA-256 del UTF-8 del token y lo devuelve como minúsculas hex (64 caracteres).
    /// </summary>
    public static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// Compares by UTF-8 bytes, not characters. For example, "é" is one character but two bytes, so
    /// it differs in length from "e".
    /// </summary>
    public static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // A length mismatch returns early, so timing can reveal whether the lengths match but not
        // where equal-length inputs differ. For example, "ab" against "abc" compares 2 bytes with
        // 3 and gives false.
        if (aBytes.Length != bBytes.Length)
        {
            return false;
        }
        // For equal lengths, the running time does not depend on the position of the first
        // differing byte.
        return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
