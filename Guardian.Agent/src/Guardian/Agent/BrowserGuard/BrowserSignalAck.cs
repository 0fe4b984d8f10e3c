namespace Guardian.Agent.BrowserGuard;

/// <summary>
/// The user's response to a scam-content nudge, as relayed back to the
/// browser extension.
/// </summary>
public sealed record BrowserSignalAck(
    bool Ok,
    bool SoftBlock,
    bool Scareware,
    bool Financial,
    string Category,
    bool ScanAllWindows = false,
    System.Collections.Generic.IReadOnlyList<string>? Phrases = null
);
