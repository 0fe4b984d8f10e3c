/*
 * Tells whether a path names an MSI package by its extension, ignoring case.
 */
namespace Guardian.Updater;

public static class UpdatePackageName
{
    public static bool IsMsi(string path) =>
        string.Equals(Path.GetExtension(path), ".msi", StringComparison.OrdinalIgnoreCase);
}
