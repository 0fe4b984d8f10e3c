/*
 * Keeps a JSON enrollment document holding a shared secret and the enrolled IPC clients, each
 * stored only as a hash of its random token joined to that secret. The plaintext tokens go to
 * per-client files under a clients subdirectory. EnsureInitialized loads or creates the document,
 * seeds default clients when the list is empty, persists it and tightens its ACL. EnrollOrRotate,
 * TryAuthenticate and ResolveRole then work on that in-memory state under a single lock.
 * Token-file ACLs are rebuilt by TryHardenAcl from fixed entries plus the SIDs recorded by
 * GrantTokenReadToUserSid, so granting a reader rewrites every existing token file.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Guardian.Core.Ipc;
using Guardian.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Ipc;

/// <summary>
/// LocalSystem-owned enrollment registry. The parent service generates shared secrets and
/// per-client token files only — no guardian-devtools token is issued in production; the devtools-backed
/// file is removed on startup if it exists. Per-client tokens are ACL-restricted to LocalSystem + Administrators;
/// the user that launched Guardian.Desktop gets read access so the elevated Desktop can present the token.
/// </summary>
public sealed class IpcClientEnrollmentStore
{
    private readonly ILogger<IpcClientEnrollmentStore> _logger;
    private readonly string _path;
    private readonly string _rootDirectory;
    /// <summary>
    /// Serializes access to _doc, _tokenReaderSids and the files on disk; the private methods whose
    /// names end in Unlocked expect the caller to already hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// In-memory copy of the enrollment file: replaced wholesale on load, mutated in place, and
    /// written back in full by PersistUnlocked.
    /// </summary>
    private IpcEnrollmentDocument _doc = new();
    /// <summary>
    /// SIDs granted read access on token files, compared case-insensitively so the same SID in
    /// different casing is kept once; held only in memory, so it also applies to token files
    /// hardened later, such as by EnrollOrRotate.
    /// </summary>
    private readonly HashSet<string> _tokenReaderSids = new(StringComparer.OrdinalIgnoreCase);

    public IpcClientEnrollmentStore(ILogger<IpcClientEnrollmentStore> logger, string? enrollmentPath = null)
    {
        _logger = logger;
        _path = enrollmentPath ?? Path.Combine(GuardianPaths.IpcDirectory, "enrollment.json");
        // Token files live beside the enrollment file, in a clients subdirectory of this root; the
        // fallback covers a path with no directory part.
        _rootDirectory = Path.GetDirectoryName(_path) ?? GuardianPaths.IpcDirectory;
    }

    public string EnrollmentPath => _path;

    public void EnsureInitialized()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_rootDirectory);
            Directory.CreateDirectory(Path.Combine(_rootDirectory, "clients"));

            // An existing file that ProgramDataAcl.CanLoad rejects is not read; the empty document
            // that replaces it is written over it by PersistUnlocked below.
            if (ProgramDataAcl.CanLoad(_path))
            {
                try
                {
                    var json = File.ReadAllText(_path);
                    // A JSON null literal deserializes to null, which also yields a fresh empty
                    // document.
                    _doc = JsonSerializer.Deserialize<IpcEnrollmentDocument>(json, IpcSerializer.Options) ?? new IpcEnrollmentDocument();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed reading IPC enrollment file; regenerating");
                    // A fresh document gets a new secret below, so every hash from the unreadable
                    // file, and every token issued against it, stops matching.
                    _doc = new IpcEnrollmentDocument();
                }
            }
            else if (File.Exists(_path))
            {
                _logger.LogError("Refusing untrusted IPC enrollment file at {Path}", _path);
                _doc = new IpcEnrollmentDocument();
            }

            if (string.IsNullOrWhiteSpace(_doc.SharedSecret))
            {
                // 32 random bytes, base64-encoded to 44 characters; this must run before seeding,
                // because SeedClient hashes each token with this secret.
                _doc.SharedSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }

            EnsureDefaultClientsUnlocked();
            // Persists after seeding so that any newly seeded records reach disk; the ACL is
            // tightened only after the file exists.
            PersistUnlocked();
            TryHardenAcl(_path);
        }
    }

    /// <summary>
    /// Issues a new 32-byte token and replaces any record with the same id, compared
    /// case-insensitively, so the previous token stops authenticating. The document is persisted
    /// before the plaintext token file is written, and the token is returned to the caller.
    /// </summary>
    public string EnrollOrRotate(string clientId, IpcClientRole role, string? executablePathHint = null)
    {
        lock (_gate)
        {
            // Lazily loads or creates state if EnsureInitialized was not called first.
            EnsureInitializedUnlocked();
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var hash = IpcAuthPolicy.HashToken(token + ":" + _doc.SharedSecret);
            _doc.EnrolledClients.RemoveAll(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
            _doc.EnrolledClients.Add(new EnrolledClientRecord(clientId, role, hash, executablePathHint));
            PersistUnlocked();

            var path = ClientTokenPath(clientId);
            File.WriteAllText(path, token);
            TryHardenAcl(path);
            _logger.LogInformation("Enrolled IPC client {ClientId} role={Role}", clientId, role);
            return token;
        }
    }

    /// <summary>
    /// Reads without taking the lock; returns null when ProgramDataAcl.CanLoad rejects the path,
    /// and trims surrounding whitespace such as a trailing newline.
    /// </summary>
    public string? TryReadClientToken(string clientId)
    {
        var path = ClientTokenPath(clientId);
        if (!ProgramDataAcl.CanLoad(path))
        {
            return null;
        }

        return File.ReadAllText(path).Trim();
    }

    /// <summary>
    /// Allow an interactive user (e.g. <c>guardian-desktop</c>) to read the current token file.
    /// Without this, the token ACL is LocalSystem+Administrators only and the Desktop
    /// cannot present its enrollment token.
    /// </summary>
    public void GrantTokenReadToUserSid(string userSid)
    {
        // Blank input and the literal "unknown" are ignored without error.
        if (string.IsNullOrWhiteSpace(userSid) || string.Equals(userSid, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Constructed only to validate the SID format; a malformed SID is dropped silently.
            _ = new SecurityIdentifier(userSid);
        }
        catch (ArgumentException)
        {
            return;
        }

        lock (_gate)
        {
            // Recorded before the directory check, so token files created later still receive the
            // grant even when none exist yet.
            _tokenReaderSids.Add(userSid);
            var clientsDir = Path.Combine(_rootDirectory, "clients");
            if (!Directory.Exists(clientsDir))
            {
                return;
            }

            // Each token file's ACL is rebuilt from scratch and includes every SID recorded so
            // far, not just this one.
            foreach (var tokenPath in Directory.GetFiles(clientsDir, "*.token"))
            {
                TryHardenAcl(tokenPath);
            }
        }
    }

    /// <summary>
    /// Checks run in order: enrollment, role, token hash, then executable attestation. The first
    /// failure sets error to its code and returns false.
    /// </summary>
    public bool TryAuthenticate(string clientId, IpcClientRole roleHint, string enrollmentToken, string? attestedExecutablePath, out string? error, string? installDirectory = null)
    {
        lock (_gate)
        {
            EnsureInitializedUnlocked();
            var record = _doc.EnrolledClients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
            if (record is null)
            {
                error = "client_not_enrolled";
                return false;
            }

            // IpcClientRole.Unknown as the hint skips the role check; any other hint must match the
            // enrolled role exactly.
            if (roleHint != IpcClientRole.Unknown && record.Role != roleHint)
            {
                error = "role_mismatch";
                return false;
            }

            // Same construction as enrollment, token + ":" + secret, so a regenerated secret makes
            // every previously issued token fail here.
            var hash = IpcAuthPolicy.HashToken(enrollmentToken + ":" + _doc.SharedSecret);
            if (!IpcAuthPolicy.FixedTimeEquals(hash, record.TokenHash))
            {
                error = "bad_token";
                return false;
            }

            // Attestation runs when either the record has a hint or the caller supplied a path.
            // With a hint but no attested path, TryAttest fails with process_attestation_required.
            // When both are blank, it is skipped.
            if (!string.IsNullOrWhiteSpace(record.ExecutablePathHint) || !string.IsNullOrWhiteSpace(attestedExecutablePath))
            {
                if (!IpcExecutableAttestation.TryAttest(attestedExecutablePath, record.ExecutablePathHint, out error, installDirectory))
                {
                    return false;
                }
            }

            error = null;
            return true;
        }
    }

    /// <summary>
    /// Does not initialize first, so it returns Unknown both for an unknown client and before any
    /// state is loaded.
    /// </summary>
    public IpcClientRole ResolveRole(string clientId)
    {
        lock (_gate)
        {
            var record = _doc.EnrolledClients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
            return record?.Role ?? IpcClientRole.Unknown;
        }
    }

    /// <summary>
    /// With an empty list, it seeds the agent and desktop clients. Otherwise it drops any
    /// guardian-devtools enrollment and persists only when something was removed.
    /// </summary>
    private void EnsureDefaultClientsUnlocked()
    {
        if (_doc.EnrolledClients.Count == 0)
        {
            SeedClient("guardian-agent", IpcClientRole.Agent, "Guardian.Agent.exe");
            SeedClient("guardian-desktop", IpcClientRole.Desktop, "Guardian.Desktop.exe");
            return;
        }

        if (RemoveClientUnlocked("guardian-devtools"))
        {
            PersistUnlocked();
        }
    }

    /// <summary>
    /// Returns true only when a record was removed; a failure deleting the token file is swallowed,
    /// and the record stays removed.
    /// </summary>
    private bool RemoveClientUnlocked(string clientId)
    {
        var removed = _doc.EnrolledClients.RemoveAll(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
        if (removed <= 0)
        {
            return false;
        }

        var path = ClientTokenPath(clientId);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup of stale non-production token material.
        }

        _logger.LogInformation("Removed non-production IPC client enrollment {ClientId}", clientId);
        return true;
    }

    private void EnsureClientPresentUnlocked(string clientId, IpcClientRole role, string exeHint)
    {
        if (_doc.EnrolledClients.Any(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        SeedClient(clientId, role, exeHint);
    }

    /// <summary>
    /// Adds the record and writes the token file but does not persist the document, so the caller
    /// must call PersistUnlocked. The shared secret must already be set.
    /// </summary>
    private void SeedClient(string clientId, IpcClientRole role, string exeHint)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var hash = IpcAuthPolicy.HashToken(token + ":" + _doc.SharedSecret);
        _doc.EnrolledClients.Add(new EnrolledClientRecord(clientId, role, hash, exeHint));
        var path = ClientTokenPath(clientId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, token);
        TryHardenAcl(path);
    }

    /// <summary>
    /// Reloads from disk only when the secret is blank or no clients are enrolled; otherwise the
    /// loaded document is kept as is.
    /// </summary>
    private void EnsureInitializedUnlocked()
    {
        if (string.IsNullOrWhiteSpace(_doc.SharedSecret) || _doc.EnrolledClients.Count == 0)
        {
            Directory.CreateDirectory(_rootDirectory);
            Directory.CreateDirectory(Path.Combine(_rootDirectory, "clients"));
            if (ProgramDataAcl.CanLoad(_path))
            {
                try
                {
                    var json = File.ReadAllText(_path);
                    _doc = JsonSerializer.Deserialize<IpcEnrollmentDocument>(json, IpcSerializer.Options) ?? new IpcEnrollmentDocument();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed reading IPC enrollment file; regenerating");
                    _doc = new IpcEnrollmentDocument();
                }
            }

            if (string.IsNullOrWhiteSpace(_doc.SharedSecret))
            {
                _doc.SharedSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }

            EnsureDefaultClientsUnlocked();
            PersistUnlocked();
        }
    }

    private void PersistUnlocked()
    {
        var json = JsonSerializer.Serialize(_doc, IpcSerializer.Options);
        // Rewrites the whole file on each call; the ACL is not touched here.
        File.WriteAllText(_path, json);
    }

    private string ClientTokenPath(string clientId) => IpcProtocol.ClientTokenPath(_rootDirectory, clientId);

    /// <summary>
    /// Replaces a file's ACL on Windows only, and only on a best-effort basis: any failure is
    /// logged as a warning and not rethrown. Non-token files are changed only when running as
    /// LocalSystem or as an administrator.
    /// </summary>
    private void TryHardenAcl(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var isTokenFile = path.EndsWith(".token", StringComparison.OrdinalIgnoreCase);
            if (!isTokenFile)
            {
                using var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                var isSystem = identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
                if (!isSystem && !principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return;
                }
            }

            var info = new FileInfo(path);
            var security = new FileSecurity();
            // Protected and without inherited entries, so the resulting ACL holds exactly the
            // rules added below.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));

            if (isTokenFile)
            {
                using var identity = WindowsIdentity.GetCurrent();
                var isSystem = identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
                // A process not running as LocalSystem keeps full control over token files it
                // writes.
                if (!isSystem && identity.User is not null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                // Read access for each recorded SID; a malformed one is logged and skipped without
                // dropping the others.
                foreach (var sid in _tokenReaderSids)
                {
                    try
                    {
                        var readRule = new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.Read, AccessControlType.Allow);
                        security.AddAccessRule(readRule);
                    }
                    catch (ArgumentException readEx)
                    {
                        _logger.LogWarning(readEx, "ACL harden skipped malformed SID {Sid}", sid);
                    }
                }
            }

            // Applies the assembled rules in one call, replacing whatever ACL the file had.
            info.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACL harden failed for {Path}", path);
        }
    }

    /// <summary>Tokens never target Authenticated Users.</summary>
    internal static bool TokenAclAllowsAuthenticatedUsers => false;
}
