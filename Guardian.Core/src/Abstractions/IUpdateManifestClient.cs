/*
 * Contract that returns an UpdateManifest for a current version string and an update channel.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IUpdateManifestClient
{
    Task<UpdateManifest> CheckAsync(string currentVersion, string channel, CancellationToken cancellationToken);
}
