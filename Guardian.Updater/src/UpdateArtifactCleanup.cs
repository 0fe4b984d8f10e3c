namespace Guardian.Updater;

public static class UpdateArtifactCleanup
{
    /// <summary>Best effort: deletes every file and subfolder of dir but keeps dir. Never throws.</summary>
    public static void DeleteChildren(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (var sub in Directory.GetDirectories(dir))
            {
                try { Directory.Delete(sub, true); } catch { }
            }

            foreach (var file in Directory.GetFiles(dir))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch
        {
        }
    }
}
