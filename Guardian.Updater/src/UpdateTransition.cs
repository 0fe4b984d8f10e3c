/*
 * Records one move between update phases, its reason and time.
 */
namespace Guardian.Updater;

public sealed record UpdateTransition(UpdatePhase From, UpdatePhase To, string Reason, DateTimeOffset At);
