/*
 * Decides when an exited child service may be restarted. It allows at most three attempts, after
 * delays of 2, 10 and then 30 seconds, each counted from the first failing check. The attempt
 * count resets only through ResetByUser.
 */
namespace Guardian.Tray;

internal sealed class ServiceRecoveryPolicy
{
    private static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    };

    private DateTimeOffset? _retryAt;
    internal int Attempts { get; private set; }
    internal bool Exhausted => Attempts >= Delays.Length;

    internal bool ShouldRestart(bool ownsExitedChild, DateTimeOffset now)
    {
        // A check without an owned exited child cancels the pending wait, so the next failure
        // starts its delay afresh.
        if (!ownsExitedChild || Exhausted)
        {
            _retryAt = null;
            return false;
        }
        // The deadline is set once per wait. For example, with Attempts at 1, a failure at t=0
        // sets t=10 s, and checks return false until then.
        _retryAt ??= now + Delays[Attempts];
        if (now < _retryAt.Value)
        {
            return false;
        }
        Attempts++;
        _retryAt = null;
        return true;
    }

    internal void Connected() => _retryAt = null;
    internal void ResetByUser()
    {
        Attempts = 0;
        _retryAt = null;
    }

    internal static bool RequiresPageRefresh(bool wasConnected, string? previousLaunchUri, string currentLaunchUri) =>
        !wasConnected || !string.Equals(previousLaunchUri, currentLaunchUri, StringComparison.Ordinal);
}
