/*
 * Persists the updater's state as indented JSON, enums written as names, and reads back an idle
 * state whenever the file cannot be used. Saving writes a temporary file beside the target, moves
 * it over the target, then tries to restrict the file's access.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Guardian.Core.Diagnostics;
using Guardian.Core.Updates;

namespace Guardian.Updater;

/// <summary>The last saved UpdateState as JSON, by default state.json in the updates folder.</summary>
public sealed class UpdateStateStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public UpdateStateStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(InstallLayout.UpdatesDirectory, "state.json");
    }

    public string Path { get; }

    /// <summary>Idle when the file is absent, unreadable or (Windows) not admin-controlled.</summary>
    public UpdateState Load()
    {
        try
        {
            if (!File.Exists(Path) || (OperatingSystem.IsWindows() && !ProgramDataAcl.CanLoad(Path)))
            {
                return UpdateState.Idle();
            }

            // A file holding only JSON null also yields Idle instead of a null state.
            return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(Path), Json) ?? UpdateState.Idle();
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update state " + Path + " could not be read; starting idle");
            return UpdateState.Idle();
        }
    }

    public void Save(UpdateState state)
    {
        // The parent folder is created first, so the first save on a fresh machine succeeds.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        string temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        // The move replaces the target whole, so a later Load reads either the old JSON or the
        // new, not a half-written file.
        File.Move(temp, Path, overwrite: true);
        ProgramDataAcl.TryHardenSystemAdministratorsOnlyFile(Path);
    }
}
