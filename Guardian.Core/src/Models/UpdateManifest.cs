/*
 * Immutable record describing an available update: channel, versions, package location, and
 * optional signing data.
 */
namespace Guardian.Core.Models;

/// <summary>
/// Signature and PublisherThumbprint default to null when the caller omits them.
/// </summary>
public sealed record UpdateManifest(
    string Channel,
    string CurrentVersion,
    string LatestVersion,
    bool Mandatory,
    string PackagePathOrUrl,
    string Sha256,
    string? Signature = null,
    string? PublisherThumbprint = null);
