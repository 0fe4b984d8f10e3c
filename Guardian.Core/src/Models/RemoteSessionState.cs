/*
 * Gives distinct states values 0 to 5; the other members are aliases, so Active, ActiveUnverified
 * and RemoteControlActive all equal SessionConfirmed (4).
 */
namespace Guardian.Core.Models;

public enum RemoteSessionState
{
    NotPresent = 0,
    Installed = 1,
    RunningIdle = 2,
    SessionSuspected = 3,
    SessionConfirmed = 4,
    Active = SessionConfirmed,
    Allowed = Installed,
    Stopping = 5,
    None = NotPresent,
    ToolRunning = RunningIdle,
    Connected = SessionSuspected,
    RemoteSessionActive = SessionSuspected,
    ActiveUnverified = SessionConfirmed,
    RemoteControlActive = SessionConfirmed
}
