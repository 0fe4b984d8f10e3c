/*
 * Session connection states; each member's integer value matches the native value, so casts map
 * directly.
 */
namespace Guardian.Service.Monitoring;

/// <summary>WTS_CONNECTSTATE_CLASS, in native order.</summary>
public enum WtsConnectState
{
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listen,
    Reset,
    Down,
    Init
}
