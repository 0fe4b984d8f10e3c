/*
 * Two plain data shapes: a sensor capability with its status and event counters, and a hardware
 * component tied to a sensor through SensorId.
 */
namespace Guardian.Core;

public class SensorCapability
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A capability whose status is never set reads as disabled.
    /// </summary>
    public string Status { get; set; } = "disabled";
    public string Description { get; set; } = "";
    public long EventCount { get; set; }
    public DateTimeOffset? LastEventAt { get; set; }
    public int? DroppedEvents { get; set; }
}

public class HardwareComponent
{
    public string SensorId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string Details { get; set; } = "";
    public DateTimeOffset ObservedAt { get; set; }
}
