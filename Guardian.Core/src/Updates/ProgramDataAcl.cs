/*
 * Decides whether a file under the product's ProgramData tree may be loaded, and writes
 * locked-down access rules onto files and folders there. CanLoad refuses missing files and links
 * first and then, on Windows, checks the owner and every write-granting rule against SYSTEM and
 * Administrators. IsUnderProtectedTree and HasReparseAncestorUnderProtectedTree let callers also
 * refuse a file reached through a linked folder. Each TryHarden method goes through Harden, which
 * replaces the object's rules with a fixed, non-inherited set. Failures come back as false instead
 * of exceptions; Harden and TryRemoveUntrusted also log them.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// Trust and hardening of files under ProgramData\QuasaRex\Guardian. A file is loaded only when
/// SYSTEM or Administrators own it and nobody else may write it; off Windows only links are refused
/// and hardening is a no-op.
/// </summary>
public static class ProgramDataAcl
{
    public static string ProtectedRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuasaRex", "Guardian");

    /// <summary>
    /// Any Allow rule that carries one of these bits for an identity other than SYSTEM or
    /// Administrators makes IsAdminControlled fail.
    /// </summary>
    private const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000; // GENERIC_ALL | GENERIC_WRITE

    /// <summary>False for a missing file, a link, or (Windows) a file a non-admin owns or may write.</summary>
    public static bool CanLoad(string path)
    {
        // Any exception, such as being denied the file's access rules, counts as not loadable.
        try
        {
            // A reparse point is refused before its rules are read, whatever its target holds.
            if (!File.Exists(path) || IsReparsePoint(path))
            {
                return false;
            }

            // Off Windows, an existing non-link file is enough.
            return !OperatingSystem.IsWindows() || IsAdminControlled(path);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsReparsePoint(string path)
    {
        try
        {
            // A path whose attributes cannot be read counts as not a link.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsUnderProtectedTree(string path)
    {
        try
        {
            // Trailing separators are trimmed so the root itself matches with or without one, and
            // the separator appended below keeps a sibling such as ...\GuardianX from matching
            // ...\Guardian.
            string root = Path.GetFullPath(ProtectedRoot).TrimEnd('\\', '/');
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when a folder between the path and ProtectedRoot (inclusive) is a link.</summary>
    public static bool HasReparseAncestorUnderProtectedTree(string path)
    {
        for (string? dir = Path.GetDirectoryName(Path.GetFullPath(path)); dir != null && IsUnderProtectedTree(dir); dir = Path.GetDirectoryName(dir))
        {
            if (IsReparsePoint(dir))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Removes the path itself (for a link, the link and not its target).</summary>
    public static bool TryRemoveUntrusted(string path, string reason)
    {
        try
        {
            GuardianDiag.Warning($"Removing untrusted {path} ({reason})");
            // A folder link goes through non-recursive Directory.Delete, so the folder it points
            // to keeps its contents; a file link goes to File.Delete.
            if (Directory.Exists(path) && IsReparsePoint(path))
            {
                Directory.Delete(path, false);
            }
            else
            {
                File.Delete(path);
            }

            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not remove untrusted {path} ({reason})");
            return false;
        }
    }

    /// <summary>
    /// These four differ only in file or folder and whether Administrators get access; none of them
    /// grants Users read.
    /// </summary>
    public static bool TryHardenSystemAdministratorsOnly(string directory) => Harden(directory, true, true, false);

    public static bool TryHardenSystemAdministratorsOnlyFile(string file) => Harden(file, false, true, false);

    public static bool TryHardenSystemOnly(string directory) => Harden(directory, true, false, false);

    public static bool TryHardenSystemOnlyFile(string file) => Harden(file, false, false, false);

    /// <summary>SYSTEM and Administrators full control, Users read, inherited by the whole tree.</summary>
    public static bool TryHardenProtectedTree(string root) => Harden(root, true, true, true);

    /// <summary>
    /// For example, TryHardenProtectedTree gives owner Administrators, full control to SYSTEM and
    /// Administrators and read-and-execute to Users, each inherited by subfolders and files.
    /// </summary>
    private static bool Harden(string path, bool directory, bool administrators, bool usersRead)
    {
        // Off Windows there are no rules to set; true lets callers go on.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            // Inheritance flags are set only on folders, so items created inside later get the
            // same rules.
            var inherit = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            FileSystemSecurity security = directory ? new DirectorySecurity() : new FileSecurity();
            // Blocks inheritance and keeps no inherited copies, so the rule list is exactly the
            // rules added below.
            security.SetAccessRuleProtection(true, false);
            // Administrators own the object when they get access, SYSTEM otherwise;
            // IsAdminControlled accepts either owner.
            security.SetOwner(administrators ? Sid(WellKnownSidType.BuiltinAdministratorsSid) : Sid(WellKnownSidType.LocalSystemSid));
            security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (administrators)
            {
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            }

            if (usersRead)
            {
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            }

            if (directory)
            {
                // Writes both owner and rules; an error here, such as lacking the right to set
                // that owner, is logged and returns false.
                new DirectoryInfo(path).SetAccessControl((DirectorySecurity)security);
            }
            else
            {
                new FileInfo(path).SetAccessControl((FileSecurity)security);
            }

            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not harden the access rules of " + path);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsAdminControlled(string path)
    {
        // The owner is checked first because an owner can change the rules regardless of what they
        // say.
        var security = new FileInfo(path).GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsSystemOrAdministrators(owner))
        {
            return false;
        }

        // Inherited rules count as well as explicit ones; Deny rules are skipped since they only
        // take access away.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                && (rule.IdentityReference is not SecurityIdentifier sid || !IsSystemOrAdministrators(sid)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any other SID, including other members of the Administrators group listed on their own,
    /// fails the check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsSystemOrAdministrators(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Sid(WellKnownSidType type) => new(type, null);
}
