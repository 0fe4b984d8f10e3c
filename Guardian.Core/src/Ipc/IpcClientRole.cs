namespace Guardian.Core.Ipc;

/// <summary>
/// The identity a client intends to act as after <see cref="IpcMessageType.ClientAuthenticate"/>.
/// </summary>
public enum IpcClientRole
{
    /// <summary>
    /// Values are explicit, so declaration order does not matter; never renumber an existing role.
    /// </summary>
    Unknown = 0,
    Agent = 1,
    /// <summary>Browser native-messaging host; same user, separate from UI.</summary>
    NativeHost = 4,
    Desktop = 2,
    DevTools = 3,
    WebOperatorCloud = 5
}
