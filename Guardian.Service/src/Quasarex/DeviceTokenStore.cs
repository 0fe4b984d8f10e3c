/*
 * Stores the service's device token in one of three places, chosen by platform and directory. On
 * Windows under the protected ProgramData tree, the token goes to a generic Credential Manager
 * entry with local-machine persistence. Elsewhere on Windows, it goes to a file sealed with
 * machine-scope DPAPI and a fixed entropy. Off Windows, it goes to a plain UTF-8 file that only
 * its owner can read. TryLoad tries Credential Manager first, then the file, and passes any value
 * found from the file back through Save. That moves it into Credential Manager or re-seals it with
 * the current entropy. Delete clears both backends.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using Guardian.Core.Diagnostics;
using Guardian.Core.Updates;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Persists the device token.
///
/// Under the protected ProgramData tree the token lives in Windows Credential Manager
/// (LOCAL_MACHINE persistence); otherwise it falls back to a DPAPI-protected
/// <see cref="FileName"/> blob. Off Windows <see cref="FileName"/> holds the token as text,
/// readable by its owner only.
///
/// Legacy <see cref="FileName"/> blobs migrate on first load; the file is deleted once
/// the Credential Manager write succeeds.
/// </summary>
public static class DeviceTokenStore
{
    public const string FileName = "quasarex-device.bin";

    /// <summary>
    /// Read, write and delete all use this one target name, so changing it leaves existing
    /// credentials unreachable.
    /// </summary>
    public const string CredentialTarget = "QuasarexGuardian/device-token";

    /// <summary>
    /// These are the Win32 CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE values.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;

    /// <summary>
    /// Loads the device token. Prefers Credential Manager; migrates legacy
    /// <see cref="FileName"/> blobs when found.
    /// </summary>
    public static bool TryLoad(string directory, out string? token)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(directory))
            return false;

        string path = Path.Combine(directory, FileName);

        // A failed or empty credential read falls through to the file, so a token that has not
        // been migrated yet still loads.
        if (UsesCredentialStore(directory) && TryCredRead(out string? fromCred))
        {
            token = fromCred;
            return true;
        }

        // The file is read only when ProgramDataAcl.CanLoad accepts the path; a refusal returns
        // false without logging.
        if (!ProgramDataAcl.CanLoad(path))
            return false;

        try
        {
            byte[] blob = File.ReadAllBytes(path);
            if (!TryUnprotect(blob, out string? value))
                return false;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            token = value;
            // Saving the value that was just read migrates it: under the protected tree it moves
            // into Credential Manager and the file is deleted, and otherwise the file is rewritten
            // with the current entropy seal.
            Save(directory, value);
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not read the device token file in " + directory);
            return false;
        }
    }

    /// <summary>
    /// Persists the device token. Writes Credential Manager LOCAL_MACHINE scope, then
    /// deletes any legacy <see cref="FileName"/>. ACL hardening is best-effort only.
    /// </summary>
    public static void Save(string directory, string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory.CreateDirectory(directory);
        // A null token is stored as an empty string; TryCredWrite refuses empty blobs, so an empty
        // token always ends up in the file.
        string normalized = token ?? "";

        if (UsesCredentialStore(directory) && TryCredWrite(normalized))
        {
            // The legacy file is removed only after the credential write has succeeded, so a
            // failed write keeps the file-based copy.
            TryDeleteFile(Path.Combine(directory, FileName));
            ProgramDataAcl.TryHardenSystemOnly(directory);
            return;
        }

        string path = Path.Combine(directory, FileName);
        if (!OperatingSystem.IsWindows())
        {
            // No DPAPI off Windows: the token is kept in a file only its owner may read or write.
            File.Delete(path);
            // The old file is deleted first because CreateNew throws if the file exists, and
            // UnixCreateMode applies only to a newly created file. Deleting it ensures the
            // owner-only mode is in force.
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            file.Write(Encoding.UTF8.GetBytes(normalized));
            return;
        }

        // LocalMachine scope lets any account on this machine unprotect the blob; the entropy is
        // what ties it to this purpose.
        byte[] blob = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(normalized),
            Entropy,
            DataProtectionScope.LocalMachine);

        File.WriteAllBytes(path, blob);
        ProgramDataAcl.TryHardenSystemOnly(directory);
        ProgramDataAcl.TryHardenSystemOnlyFile(path);
    }

    /// <summary>Deletes the device token from every persistence backend.</summary>
    public static void Delete(string directory)
    {
        // The credential is deleted only under the same condition that governs writes, but the
        // file is always removed.
        if (UsesCredentialStore(directory))
            TryCredDelete();
        TryDeleteFile(Path.Combine(directory, FileName));
    }

    /// <summary>
    /// Returns true when <paramref name="blob"/> requires our per-purpose
    /// <see cref="Entropy"/> to unprotect — i.e. a v2 device-token blob. Legacy v1 was
    /// sealed with NULL entropy and returns false from this probe.
    /// </summary>
    public static bool BlobRequiresEntropy(byte[] blob)
    {
        try
        {
            // The probe unprotects with no entropy. Success means a legacy blob; a
            // CryptographicException (or any other failure) is reported as entropy-sealed. A
            // corrupt blob therefore also returns true.
            _ = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
            return false;
        }
        catch (CryptographicException)
        {
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Device token entropy probe failed; treating the blob as entropy-sealed");
            return true;
        }
    }

    private static bool UsesCredentialStore(string directory) =>
        OperatingSystem.IsWindows() &&
        ProgramDataAcl.IsUnderProtectedTree(directory);

    /// <summary>Tries entropy first, then the legacy NULL-entropy seal from builds before v2.</summary>
    private static bool TryUnprotect(byte[] blob, out string? token)
    {
        token = null;
        string? utf8;
        // Off Windows there is no DPAPI layer: the bytes are the token itself, and blank content
        // counts as no token.
        if (!OperatingSystem.IsWindows())
        {
            utf8 = Encoding.UTF8.GetString(blob);
            token = string.IsNullOrWhiteSpace(utf8) ? null : utf8;
            return token is not null;
        }

        // Entropy is tried first, then null. A blob that decrypts to blank text moves on to the
        // next shape instead of succeeding.
        byte[]?[] shapes = [Entropy, null];
        for (int i = 0; i < shapes.Length; i++)
        {
            try
            {
                byte[] raw = ProtectedData.Unprotect(blob, shapes[i], DataProtectionScope.LocalMachine);
                utf8 = Encoding.UTF8.GetString(raw);
                if (string.IsNullOrWhiteSpace(utf8))
                    continue;
                token = utf8;
                return true;
            }
            catch (CryptographicException)
            {
                continue;
            }
        }
        return false;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not delete legacy device-token file " + path);
        }
    }

    #region Credential Manager (P/Invoke)

    private static bool TryCredWrite(string token)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        byte[] blob = Encoding.UTF8.GetBytes(token);
        // An empty blob is refused before any native call, so nothing is written for an empty
        // token.
        if (blob.Length == 0)
            return false;

        // All three unmanaged buffers are released in the finally block whether CredWrite
        // succeeds, fails or throws.
        nint blobPtr = Marshal.AllocHGlobal(blob.Length);
        nint targetPtr = Marshal.StringToHGlobalUni(CredentialTarget);
        nint userPtr = Marshal.StringToHGlobalUni("QuasarexGuardian");
        try
        {
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            var cred = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = targetPtr,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = blobPtr,
                Persist = CredPersistLocalMachine,
                UserName = userPtr,
            };
            // A false return from CredWrite is passed through without logging; only exceptions are
            // logged.
            return CredWrite(ref cred, 0);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not write the device token to Credential Manager");
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(blobPtr);
            Marshal.FreeHGlobal(targetPtr);
            Marshal.FreeHGlobal(userPtr);
        }
    }

    private static bool TryCredRead(out string? token)
    {
        token = null;
        if (!OperatingSystem.IsWindows())
            return false;

        // CredRead allocates the native structure; the finally block below frees it with CredFree
        // on every path after a successful read.
        if (!CredRead(CredentialTarget, CredTypeGeneric, 0, out nint credPtr))
            return false;
        if (credPtr == 0)
            return false;

        try
        {
            var cred = Marshal.PtrToStructure<NativeCredential>(credPtr);
            if (cred.CredentialBlob == 0 || cred.CredentialBlobSize == 0)
                return false;

            // The blob size is copied exactly; the bytes are decoded as UTF-8, matching how
            // TryCredWrite encoded them.
            var bytes = new byte[(int)cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            string value = Encoding.UTF8.GetString(bytes);
            if (string.IsNullOrWhiteSpace(value))
                return false;

            token = value;
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not read the device token from Credential Manager");
            return false;
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    private static void TryCredDelete()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            // The return value is ignored, so a missing credential is not treated as an error.
            CredDelete(CredentialTarget, CredTypeGeneric, 0);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not delete the device token from Credential Manager");
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWrite")]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredRead")]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDelete")]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// The field order must match the native CREDENTIALW layout, because CredWrite and
    /// PtrToStructure read the structure by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    #endregion

    /// <summary>
    /// The entropy is the 32-byte SHA-256 of a fixed label. Changing the label makes every
    /// entropy-sealed file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("Quasarex.Guardian.device-token.v2"));
}
