using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Guardian.Service.Monitoring.Persistence;

/// <summary>
/// Autostart entries of this PC: Run/RunOnce keys, Startup folders, services, scheduled tasks, WMI
/// event consumers and BITS notify commands. Each source is read on its own, so one failure skips only
/// that source. Empty off Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPersistenceSnapshotProvider : IPersistenceSnapshotProvider
{
    private static readonly string[] RunKeys =
    {
        @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
    };

    public IReadOnlyList<PersistenceObservation> Capture()
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<PersistenceObservation>();

        var list = new List<PersistenceObservation>();
        // Sources run in this order. Entries a source added before it threw stay in the list.
        foreach (var source in new Action<List<PersistenceObservation>>[] { AddRunKeys, AddStartupFolders, AddServices, AddScheduledTasks, AddWmiConsumers, AddBitsJobs })
        {
            try
            {
                source(list);
            }
            catch (Exception ex)
            {
                Guardian.Core.Diagnostics.GuardianDiag.Warning(ex, "Persistence source could not be read");
            }
        }

        return list;
    }

    /// <summary>HKLM, then each loaded user hive (HKEY_USERS\&lt;sid&gt;), so per-user keys carry their SID.</summary>
    private static void AddRunKeys(List<PersistenceObservation> list)
    {
        var hives = new List<(RegistryKey Root, string Name, string? Sid)> { (Registry.LocalMachine, "HKLM", null) };
        // Only hive names starting with S-1-5-21- are read, and their "_Classes" companions are
        // skipped.
        hives.AddRange(Registry.Users.GetSubKeyNames()
            .Where(s => s.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) && !s.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
            .Select(s => (Registry.Users, @"HKU\" + s, (string?)s)));
        foreach (var (root, name, sid) in hives)
        {
            foreach (var path in RunKeys)
            {
                // name[4..] strips "HKU\", so "HKU\S-1-5-21-x" opens "S-1-5-21-x\Software\..."
                // relative to HKEY_USERS.
                var keyPath = name == "HKLM" ? path : $@"{name[4..]}\{path}";
                using var key = root.OpenSubKey(keyPath);
                if (key is null)
                    continue;
                foreach (var valueName in key.GetValueNames())
                {
                    // Non-string values and blank commands are skipped.
                    if (key.GetValue(valueName) is not string command || string.IsNullOrWhiteSpace(command))
                        continue;
                    // The key includes the command, so a changed command under the same value name
                    // counts as a new entry.
                    list.Add(new PersistenceObservation(
                        PersistenceMechanism.RegistryRun,
                        $@"run|{name}\{path}|{valueName}|{command}",
                        null,
                        ExecutableOf(command),
                        command,
                        sid,
                        null,
                        Meta(("location", $@"{name}\{path}"), ("name", valueName))));
                }
            }
        }
    }

    /// <summary>The all-users Startup folder and each profile's own, found through ProfileList.</summary>
    private static void AddStartupFolders(List<PersistenceObservation> list)
    {
        var folders = new List<(string Folder, string? Sid)> { (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), null) };
        using (var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
        {
            foreach (var sid in profiles?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // profiles can't be null here, because a null key yields no subkey names to loop
                // over.
                using var profile = profiles!.OpenSubKey(sid);
                if (profile?.GetValue("ProfileImagePath") is string home)
                    folders.Add((Path.Combine(Environment.ExpandEnvironmentVariables(home), @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"), sid));
            }
        }

        foreach (var (folder, sid) in folders)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                if (string.Equals(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The key is the file path alone, and the file's creation time is reported as the
                // occurrence time.
                list.Add(new PersistenceObservation(
                    PersistenceMechanism.StartupFolder,
                    "startup|" + file,
                    File.GetCreationTimeUtc(file),
                    file,
                    null,
                    sid,
                    null,
                    Meta(("location", folder), ("name", Path.GetFileName(file)))));
            }
        }
    }

    /// <summary>Win32 services (own or shared process), keyed by name and image path.</summary>
    private static void AddServices(List<PersistenceObservation> list)
    {
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        foreach (var name in services?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            using var service = services!.OpenSubKey(name);
            // Entries are skipped unless ImagePath is a string, Type is an int, and Type has at
            // least one of the 0x30 bits set.
            if (service?.GetValue("ImagePath") is not string imagePath || service.GetValue("Type") is not int type || (type & 0x30) == 0)
                continue;
            // Expanded before it goes into the key, so the key holds the expanded path.
            var command = Environment.ExpandEnvironmentVariables(imagePath);
            list.Add(new PersistenceObservation(
                PersistenceMechanism.WindowsService,
                $"service|{name}|{command}",
                null,
                ExecutableOf(command),
                command,
                null,
                null,
                Meta(("name", name), ("displayName", service.GetValue("DisplayName") as string ?? ""), ("start", service.GetValue("Start")?.ToString() ?? ""))));
        }
    }

    /// <summary>Exec actions of the task definitions under %SystemRoot%\System32\Tasks.</summary>
    private static void AddScheduledTasks(List<PersistenceObservation> list)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
        if (!Directory.Exists(root))
            return;
        // IgnoreInaccessible keeps unreadable folders from stopping the enumeration.
        foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(file);
            }
            catch
            {
                // Files that aren't valid XML are skipped.
                continue;
            }

            // For example, root\Foo\Bar gives "\Foo\Bar".
            var taskName = "\\" + Path.GetRelativePath(root, file);
            // The first UserId in the document applies to every Exec action in it.
            var userId = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "UserId")?.Value;
            foreach (var exec in doc.Descendants().Where(e => e.Name.LocalName == "Exec"))
            {
                // Quotes and spaces are trimmed before expansion. A missing Command gives "" and
                // is skipped.
                var program = Environment.ExpandEnvironmentVariables(exec.Elements().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim('"', ' ') ?? "");
                if (program.Length == 0)
                    continue;
                var arguments = exec.Elements().FirstOrDefault(e => e.Name.LocalName == "Arguments")?.Value;
                // When arguments are present, the program is quoted again so ExecutableOf recovers
                // it.
                var command = string.IsNullOrWhiteSpace(arguments) ? program : $"\"{program}\" {arguments}";
                // Only SID-form user ids become UserSid. Other forms appear only in the metadata.
                list.Add(new PersistenceObservation(
                    PersistenceMechanism.ScheduledTask,
                    $"task|{taskName}|{command}",
                    File.GetCreationTimeUtc(file),
                    program,
                    command,
                    userId is not null && userId.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) ? userId : null,
                    null,
                    Meta(("taskName", taskName), ("userId", userId ?? ""))));
            }
        }
    }

    /// <summary>Command-line and script consumers in root\subscription, read through WbemScripting (no System.Management).</summary>
    private static void AddWmiConsumers(List<PersistenceObservation> list)
    {
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
        if (locatorType is null)
            return;
        // Late-bound COM through dynamic, so no interop assembly is referenced.
        dynamic locator = Activator.CreateInstance(locatorType)!;
        dynamic services = locator.ConnectServer(".", @"root\subscription");
        foreach (dynamic consumer in services.ExecQuery("SELECT Name, CommandLineTemplate, ExecutablePath FROM CommandLineEventConsumer"))
        {
            string name = consumer.Name ?? "";
            string? command = consumer.CommandLineTemplate;
            string? path = consumer.ExecutablePath;
            // ExecutablePath is used when set. Otherwise the program is taken from the command
            // template.
            list.Add(new PersistenceObservation(
                PersistenceMechanism.Wmi,
                $"wmi|CommandLineEventConsumer|{name}|{command}",
                null,
                string.IsNullOrWhiteSpace(path) ? ExecutableOf(command) : path,
                command,
                null,
                null,
                Meta(("consumerClass", "CommandLineEventConsumer"), ("name", name))));
        }

        foreach (dynamic consumer in services.ExecQuery("SELECT Name, ScriptFileName, ScriptingEngine FROM ActiveScriptEventConsumer"))
        {
            string name = consumer.Name ?? "";
            string? script = consumer.ScriptFileName;
            // Script consumers have no command line. The script file name, which may be null,
            // becomes the executable path.
            list.Add(new PersistenceObservation(
                PersistenceMechanism.Wmi,
                $"wmi|ActiveScriptEventConsumer|{name}|{script}",
                null,
                script,
                null,
                null,
                null,
                Meta(("consumerClass", "ActiveScriptEventConsumer"), ("name", name), ("engine", (string?)consumer.ScriptingEngine ?? ""))));
        }
    }

    /// <summary>BITS jobs of all users that run a program when they finish (SetNotifyCmdLine).</summary>
    private static void AddBitsJobs(List<PersistenceObservation> list)
    {
        var managerType = Type.GetTypeFromCLSID(new Guid("4991D34B-80A1-4291-83B6-3328366B9097"));
        if (managerType is null || Activator.CreateInstance(managerType) is not IBackgroundCopyManager manager)
            return;
        manager.EnumJobs(1, out var jobs); // BG_JOB_ENUM_ALL_USERS
        // Stops on any HRESULT other than S_OK or when no job is returned.
        while (jobs.Next(1, out var item, out var fetched) == 0 && fetched == 1)
        {
            // Jobs that don't expose this interface are skipped.
            if (item is not IBackgroundCopyJob2 job)
                continue;
            job.GetNotifyCmdLine(out var program, out var parameters);
            if (string.IsNullOrWhiteSpace(program))
                continue;
            job.GetId(out var id);
            job.GetDisplayName(out var displayName);
            job.GetOwner(out var owner);
            // The command line is the parameters when present, otherwise the program.
            list.Add(new PersistenceObservation(
                PersistenceMechanism.Bits,
                $"bits|{id:D}|{program}|{parameters}",
                null,
                program,
                string.IsNullOrWhiteSpace(parameters) ? program : parameters,
                owner,
                null,
                Meta(("jobId", id.ToString("D")), ("jobName", displayName ?? ""))));
        }
    }

    /// <summary>The program of a command line: the quoted part, else up to ".exe", else the first word.</summary>
    private static string? ExecutableOf(string? command)
    {
        // Examples: "\"C:\a b\x.exe\" -y" and "C:\a b\x.exe -y" both give "C:\a b\x.exe", and "foo
        // bar" gives "foo". An unclosed quote gives the text with its quotes trimmed.
        var text = command?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : text.Trim('"');
        }

        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // exe > 0, so text that starts with ".exe" falls through to the space split.
        if (exe > 0)
            return text[..(exe + 4)];
        var space = text.IndexOf(' ');
        return space > 0 ? text[..space] : text;
    }

    /// <summary>
    /// ToDictionary throws on a repeated key, so each call must pass distinct keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Meta(params (string Key, string Value)[] items) =>
        items.ToDictionary(i => i.Key, i => i.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only EnumJobs is called. CreateJob and GetJob exist only to hold their vtable slots.
    /// </summary>
    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBackgroundCopyManager
    {
        void CreateJob();
        void GetJob();
        void EnumJobs(uint flags, out IEnumBackgroundCopyJobs jobs);
    }

    [ComImport, Guid("1AF4F612-3B71-466F-8F58-7B6F73AC57AD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumBackgroundCopyJobs
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so the caller's loop can stop on a
        /// nonzero result.
        /// </summary>
        [PreserveSig]
        int Next(uint count, [MarshalAs(UnmanagedType.IUnknown)] out object? job, out uint fetched);
    }

    /// <summary>Only the slots read here are typed; the placeholders keep the vtable order of bits.h.</summary>
    [ComImport, Guid("54B50739-686F-45EB-9DFF-D6A9A0FAA9AF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBackgroundCopyJob2
    {
        void AddFileSet(); void AddFile(); void EnumFiles(); void Suspend(); void Resume(); void Cancel(); void Complete();
        void GetId(out Guid id);
        void GetType(); void GetProgress(); void GetTimes(); void GetState(); void GetError();
        void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string? owner);
        void SetDisplayName();
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string? name);
        void SetDescription(); void GetDescription(); void SetPriority(); void GetPriority(); void SetNotifyFlags(); void GetNotifyFlags();
        void SetNotifyInterface(); void GetNotifyInterface(); void SetMinimumRetryDelay(); void GetMinimumRetryDelay();
        void SetNoProgressTimeout(); void GetNoProgressTimeout(); void GetErrorCount(); void SetProxySettings(); void GetProxySettings(); void TakeOwnership();
        void SetNotifyCmdLine();
        void GetNotifyCmdLine([MarshalAs(UnmanagedType.LPWStr)] out string? program, [MarshalAs(UnmanagedType.LPWStr)] out string? parameters);
    }
}
