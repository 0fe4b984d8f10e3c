namespace Guardian.Core.Updates;

/// <summary>
/// One offered update package, as the updater receives it (the cloud's update object: version, url,
/// sha256, size). Guardian.Core.Models.UpdateManifest is a different, older shape.
/// </summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256Hex, long Size);
