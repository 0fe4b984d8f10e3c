using System.Runtime.Versioning;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// Compatibility wrapper over ProgramDataAcl.
/// </summary>
public static class UpdateFolderAcl
{
    /// <summary>
    /// Delegates to ProgramDataAcl.TryHardenSystemAdministratorsOnly for the given directory.
    /// </summary>
    public static bool TryHardenSystemAdministratorsOnly(string directory)
        => ProgramDataAcl.TryHardenSystemAdministratorsOnly(directory);
}
