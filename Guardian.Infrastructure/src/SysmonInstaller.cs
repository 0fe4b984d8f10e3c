/*
 * Downloads the Sysmon archive, checks it and the executable and license inside against pinned
 * SHA-256 values, and installs Sysmon with an embedded configuration. The work runs as one pass
 * inside InstallAsync. ReadEntry extracts the entries, VerifyPinnedHash compares digests, and
 * VerifyMicrosoftSignature checks the Authenticode signature by running PowerShell through Run,
 * which also runs the installer. HasExistingInstallation is checked before the download and again
 * just before installing, so an existing service or event channel is never overwritten. Files go
 * into a fresh folder that only Administrators and LocalSystem can access, and the finally block
 * removes them whether installation succeeds or fails.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Win32;

namespace Guardian.Infrastructure;

public static class SysmonInstaller
{
    // Microsoft-published SHA256 for Sysmon 15.22 Sysmon.zip and Sysmon64.exe.
    public const string ArchiveSha256 = "00ECF1B46AEC99299D3AE0BCA79DC621458BD014B20B509D7C5C8E8C8611AA54";
    /// <summary>
    /// These constants are compared ordinally with Convert.ToHexString output, which is uppercase
    /// hexadecimal, so each constant must stay uppercase to match.
    /// </summary>
    public const string ExecutableSha256 = "83D31F2478DC6716CFDBF69E5C384BF043072B5F0D8D7B2EEA365F709FDA4352";
    public const string LicenseSha256 = "8329BCBADC7F81539A4969CA13F0BE5B8EB7652B912324A1926FC9BFB6EC005A";
    /// <summary>
    /// The 32 MiB cap is checked against the Content-Length header and again as bytes arrive.
    /// </summary>
    private const long MaximumDownload = 32L * 1024 * 1024;
    /// <summary>
    /// In Sysmon's filter rules, an empty exclude element logs every event of that type. Registry
    /// events are logged only when the target path contains one of the listed substrings.
    /// </summary>
    public const string Configuration = """
        <Sysmon schemaversion="4.82">
          <HashAlgorithms>sha256</HashAlgorithms>
          <EventFiltering>
            <RuleGroup name="Guardian process and connection observation" groupRelation="or">
              <ProcessCreate onmatch="exclude" />
              <ProcessTerminate onmatch="exclude" />
              <NetworkConnect onmatch="exclude" />
              <DnsQuery onmatch="exclude" />
              <FileCreate onmatch="exclude" />
              <RegistryEvent onmatch="include">
                <TargetObject condition="contains">\CurrentVersion\Run</TargetObject>
                <TargetObject condition="contains">\Winlogon\</TargetObject>
                <TargetObject condition="contains">\Image File Execution Options\</TargetObject>
                <TargetObject condition="contains">\Services\</TargetObject>
                <TargetObject condition="contains">\TaskCache\</TargetObject>
              </RegistryEvent>
            </RuleGroup>
          </EventFiltering>
        </Sysmon>
        """;

    /// <summary>
    /// This reports only whether the OS is Windows. It says nothing about whether the download or
    /// installation will succeed.
    /// </summary>
    public static bool PayloadAvailable => OperatingSystem.IsWindows();

    public static bool HasExistingInstallation()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // If a service key exists under any of the three names, that counts as an existing
        // installation.
        foreach (string name in new[] { "Sysmon", "Sysmon64", "SysmonDrv" })
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            if (key is not null) return true;
        }
        try
        {
            using EventLogConfiguration config = new("Microsoft-Windows-Sysmon/Operational");
            // Opening the channel's configuration succeeds only when the channel is registered.
            // Only a not-found error counts as absent; other event log errors or denied access are
            // treated as present, so an unclear state blocks installation.
            return true;
        }
        catch (EventLogNotFoundException) { return false; }
        catch (EventLogException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    public static bool VerifyPinnedHash(ReadOnlySpan<byte> content, string expected) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(content)), expected, StringComparison.Ordinal);

    public static async Task<string> InstallAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Sysmon 설치에는 별도 관리자 승인이 필요합니다.");
        if (HasExistingInstallation())
            return "기존 Sysmon 또는 기존 이벤트 채널을 확인했습니다. 설치나 구성 덮어쓰기를 수행하지 않았습니다. 기존 관리자 구성을 확인하세요.";

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token caps the download, signature check and install at two minutes in total,
        // while HttpClient.Timeout limits the request separately to 70 seconds.
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(70) };
        using HttpResponseMessage response = await client.GetAsync(
            "https://download.sysinternals.com/files/Sysmon.zip",
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // Content-Length can be missing. In that case the pattern is false and only the read loop
        // enforces the cap.
        if (response.Content.Headers.ContentLength is > MaximumDownload)
            throw new InvalidDataException("Sysmon 다운로드가 크기 제한을 초과했습니다.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, timeout.Token)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds the cap. For example, 32
            // MiB minus 10 bytes already buffered plus a 64 KiB read throws.
            if (buffer.Length + read > MaximumDownload)
                throw new InvalidDataException("Sysmon 다운로드가 크기 제한을 초과했습니다.");
            buffer.Write(chunk, 0, read);
        }

        byte[] archive = buffer.ToArray();
        if (!VerifyPinnedHash(archive, ArchiveSha256))
            throw new InvalidDataException("Microsoft 배포 파일이 검증한 Sysmon 버전과 다릅니다. Guardian 업데이트 후 다시 시도하세요.");
        using ZipArchive zip = new(new MemoryStream(archive), ZipArchiveMode.Read);
        // The per-entry limits of 16 MiB and 64 KiB bound decompression before the hashes are
        // compared.
        byte[] executable = ReadEntry(zip, "Sysmon64.exe", 16 * 1024 * 1024);
        byte[] license = ReadEntry(zip, "Eula.txt", 64 * 1024);
        if (!VerifyPinnedHash(executable, ExecutableSha256) || !VerifyPinnedHash(license, LicenseSha256))
            throw new InvalidDataException("Sysmon 실행 파일 또는 동의한 라이선스의 지문이 일치하지 않습니다.");

        // The "N" format gives 32 hex digits without hyphens, so each run gets a new folder under
        // ProgramData.
        string root = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Guardian-Setup-" + Guid.NewGuid().ToString("N")));
        // The folder does not exist yet, so the walk starts at its parent and climbs to the drive
        // root. Any junction or symbolic link along the way aborts the run.
        for (DirectoryInfo? item = new DirectoryInfo(Path.GetDirectoryName(root)!); item is not null; item = item.Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("설치 임시 경로에 링크가 포함되어 있습니다.");
        DirectorySecurity security = new();
        // Protecting the ACL drops inherited entries, leaving only the two rules added below.
        // Those rules flow down to the files created inside.
        security.SetAccessRuleProtection(true, false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(root).Create(security);
        string exe = Path.Combine(root, "Sysmon64.exe");
        string expectedConfig = Path.Combine(root, "guardian-sysmon.xml");
        try
        {
            await File.WriteAllBytesAsync(exe, executable, timeout.Token);
            // UTF8Encoding(false) writes the configuration without a byte order mark.
            await File.WriteAllTextAsync(expectedConfig, Configuration, new UTF8Encoding(false), timeout.Token);
            // Keep both executable and configuration open from signature verification through Sysmon's
            // process creation.
            await using FileStream exeHandle = new(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using FileStream configHandle = new(expectedConfig, FileMode.Open, FileAccess.Read, FileShare.Read);
            await VerifyMicrosoftSignature(exe, timeout.Token);
            // Refuse automatic installation when an existing service/channel appeared during preparation.
            if (HasExistingInstallation()) throw new InvalidOperationException("설치 준비 중 기존 Sysmon을 발견했습니다. 설정을 변경하지 않았습니다.");
            // The installer runs with the setup folder as its working directory and shares the
            // linked timeout.
            await Run(exe, new[] { "-accepteula", "-i", expectedConfig }, null, root, timeout.Token);
            using ManagementObjectSearcher search = new(
                "SELECT Name, State FROM Win32_Service WHERE Name='Sysmon64' OR Name='Sysmon'");
            search.Options.Timeout = TimeSpan.FromSeconds(10);
            // The WMI query does not take the token, so cancellation is checked just before it
            // runs.
            timeout.Token.ThrowIfCancellationRequested();
            using ManagementObjectCollection services = search.Get();
            bool running = false;
            // If any matching service reports Running, that counts as success. Each
            // ManagementObject is disposed as it is visited.
            foreach (ManagementObject service in services)
                using (service)
                    if (string.Equals(service["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
                        running = true;
            using EventLogConfiguration channel = new("Microsoft-Windows-Sysmon/Operational");
            // Both a running service and an enabled Operational channel are required; otherwise
            // the install is reported as unverified even though the installer exited with code 0.
            if (!running || !channel.IsEnabled)
                throw new InvalidOperationException("Sysmon의 서비스 실행과 이벤트 채널을 검증하지 못했습니다. 실제 설치 상태를 확인하세요.");
            return "Microsoft 서명과 고정 지문을 검증한 Sysmon 15.22를 새로 설치했습니다. 서비스 실행과 채널 활성화를 확인했습니다. 프로세스·연결·DNS·파일 생성·선별 자동 시작 기록을 구성했으며 각 수집 항목의 동의와 실제 이벤트 수신은 별도로 확인하세요. Guardian을 제거해도 Sysmon은 유지됩니다.";
        }
        finally
        {
            // The file handles declared inside try are disposed before this runs, so deletion is
            // not blocked by them. An IOException during cleanup is ignored, and the non-recursive
            // directory delete leaves the folder if anything remains inside it.
            foreach (string item in new[] { exe, expectedConfig })
                try { File.Delete(item); } catch (IOException) { }
            try { Directory.Delete(root, false); } catch (IOException) { }
        }
    }

    private static byte[] ReadEntry(ZipArchive archive, string name, int maximum)
    {
        // Matching is by exact FullName, so a copy in a subfolder is not found. SingleOrDefault
        // throws if the name appears twice.
        ZipArchiveEntry? entry = archive.Entries.SingleOrDefault(item => item.FullName == name);
        if (entry is null) throw new InvalidDataException("필수 Microsoft 배포 파일이 없습니다.");
        // The declared length is checked first. The loop below then counts the bytes actually
        // decompressed, since the header value may not match them.
        if (entry.Length > maximum) throw new InvalidDataException("Microsoft 배포 파일의 크기가 올바르지 않습니다.");
        using Stream input = entry.Open();
        using MemoryStream output = new();
        byte[] chunk = new byte[64 * 1024];
        int read;
        while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (output.Length + read > maximum) throw new InvalidDataException("압축 항목 크기 한도를 초과했습니다.");
            output.Write(chunk, 0, read);
        }
        return output.ToArray();
    }

    private static async Task VerifyMicrosoftSignature(string path, CancellationToken ct)
    {
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // The script reads its request from standard input. It passes only when the status is
        // Valid and the signer subject has an O=Microsoft Corporation component, and it prints
        // VERIFIED on success.
        string script = "$ErrorActionPreference='Stop'\n$request=[Console]::In.ReadToEnd() | ConvertFrom-Json\n$systemModules=Join-Path ([Environment]::GetFolderPath('System')) 'WindowsPowerShell\\v1.0\\Modules'\nImport-Module (Join-Path $systemModules 'Microsoft.PowerShell.Security\\Microsoft.PowerShell.Security.psd1') -ErrorAction Stop\n$signature=Get-AuthenticodeSignature -LiteralPath $request.path\nif ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.Subject -notmatch '(^|,\\s*)O=Microsoft Corporation(,|$)') { throw 'Microsoft signature verification failed' }\n[Console]::Out.Write('VERIFIED')";
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // The path travels as JSON on standard input, so it never appears in the command line.
        string request = JsonSerializer.Serialize(new { path });
        string output = await Run(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"),
            new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", encoded },
            request, system, ct);
        // A zero exit code is not enough on its own; the marker text must also come back on
        // standard output.
        if (output.Trim() != "VERIFIED")
            throw new InvalidDataException("Microsoft 게시자 서명을 검증하지 못했습니다.");
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so it is quoted on its own. Standard input is
    /// always closed after writing, so the child never waits for more input.
    /// </summary>
    private static async Task<string> Run(string exe, string[] args, string? input, string cwd, CancellationToken ct)
    {
        ProcessStartInfo start = new(exe) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        // PSModulePath is set for every child process, not only for PowerShell.
        start.Environment["PSModulePath"] = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "Modules");
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start) ?? throw new IOException("Microsoft 설치 도구를 실행하지 못했습니다.");
        // Both output streams start reading before the wait, so a child that fills a pipe buffer
        // cannot block its own exit.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(ct);
        Task<string> stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            if (input is not null) await process.StandardInput.WriteAsync(input.AsMemory(), ct);
            process.StandardInput.Close();
            await process.WaitForExitAsync(ct);
            string output = await stdout;
            await stderr;
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Microsoft 설치 도구가 실패했습니다. 종료 코드: " + process.ExitCode);
            return output;
        }
        catch (OperationCanceledException)
        {
            // On cancellation or timeout, the whole process tree is killed before the exception is
            // rethrown.
            if (!process.HasExited) process.Kill(true);
            throw;
        }
    }
}
