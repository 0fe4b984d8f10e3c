/*
 * Gathers hardware metadata for one of three inventory sensors on Windows. Plug-and-play devices
 * and disk drives come from WMI queries, and network adapters and volumes come from the .NET
 * NetworkInformation and DriveInfo APIs. Every item passes through the local Add, which redacts
 * the name, stamps one shared observation time and stops accepting items at 512.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Guardian.Core;

namespace Guardian.Infrastructure;

/// <summary>Metadata only (names, kinds, status, addresses, sizes) for the three inventory sensors; never device content.</summary>
public static class HardwareInventory
{
    public static List<HardwareComponent> Collect(string sensorId, CancellationToken ct)
    {
        // The platform is checked before any WMI use, so callers off Windows get an exception
        // rather than an empty list.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var now = DateTimeOffset.UtcNow; var list = new List<HardwareComponent>();
        // Items past the 512th are dropped silently while enumeration still runs to the end.
        void Add(string kind, string name, string status, string details)
        { if (list.Count < 512) list.Add(new HardwareComponent { SensorId = sensorId, Kind = kind, Name = EvidenceRedactor.Redact(name), Status = status, Details = details, ObservedAt = now }); }
        switch (sensorId)
        {
            case "inventory_pnp":
                foreach (var row in Wmi("SELECT Name,PNPClass,Status FROM Win32_PnPEntity", ct))
                    Add(row["PNPClass"]?.ToString() ?? "", row["Name"]?.ToString() ?? "", row["Status"]?.ToString() ?? "", "");
                break;
            case "inventory_network":
                // Speed is in bits per second, so 1,000,000,000 shows as 1000 Mbps. Zero or
                // negative speeds omit the suffix.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    Add(nic.NetworkInterfaceType.ToString(), nic.Name + " · " + nic.Description, nic.OperationalStatus.ToString(),
                        string.Join(", ", nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString())) + (nic.Speed > 0 ? $" · {nic.Speed / 1_000_000} Mbps" : ""));
                break;
            case "inventory_disks":
                // The size is in decimal GB with integer division, so 500,107,862,016 bytes shows
                // as 500 GB. A null Size counts as 0.
                foreach (var row in Wmi("SELECT Model,InterfaceType,Size,Status FROM Win32_DiskDrive", ct))
                    Add("disk", row["Model"]?.ToString() ?? "", row["Status"]?.ToString() ?? "", $"{row["InterfaceType"]} · {Convert.ToUInt64(row["Size"] ?? 0UL) / 1_000_000_000} GB");
                // Only ready drives are listed, because reading the format or space of a drive
                // that is not ready throws.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                    Add("volume", drive.Name, drive.DriveType.ToString(), $"{drive.DriveFormat} · 남은 공간 {drive.AvailableFreeSpace / 1_000_000_000} / {drive.TotalSize / 1_000_000_000} GB");
                break;
            default: throw new ArgumentException("Unsupported inventory sensor.");
        }
        return list;
    }
    [SupportedOSPlatform("windows")]
    static IEnumerable<ManagementBaseObject> Wmi(string query, CancellationToken ct)
    {
        // Each WMI call has a five-second timeout. ReturnImmediately with Rewindable false streams
        // results forward-only.
        using var searcher = new ManagementObjectSearcher(query) { Options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = true, Rewindable = false } };
        using var rows = searcher.Get();
        // Each row is disposed once the caller's loop body for it returns, so callers must read
        // values before moving on. Cancellation is checked before each row is handed out.
        foreach (var row in rows) using (row) { ct.ThrowIfCancellationRequested(); yield return row; }
    }
}
