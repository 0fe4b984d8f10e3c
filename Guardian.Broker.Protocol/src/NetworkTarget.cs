/*
 * Identifies a running Windows process from recorded evidence and pins it by device, process
 * instance, path, PID, start time and file hash, so a later action can confirm it still targets
 * the same executable. Capture builds the target from an incident's earliest matching
 * process_start event, the record travels as JSON, and Revalidate repeats the checks against the
 * live process before acting. ValidatePath, used by both, accepts only local .exe files outside
 * protected folders and names and without reparse points on the path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Core;

namespace Guardian.Broker.Protocol;

public sealed record NetworkTarget(string DeviceId,string ProcessInstanceId,string Image,int ProcessId,DateTimeOffset StartTime,string Sha256)
{
 /// <summary>
 /// Web defaults give camelCase names and case-insensitive reading; BrokerClient serializes its
 /// messages with these same options.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public string ToJson()=>JsonSerializer.Serialize(this,Json);
 public static NetworkTarget FromJson(string value)=>JsonSerializer.Deserialize<NetworkTarget>(value,Json)??throw new InvalidOperationException("대상 정보가 없습니다.");
 public static NetworkTarget Capture(Incident incident,IEnumerable<GuardianEvent> evidence)
 {if(!OperatingSystem.IsWindows())throw new InvalidOperationException("Windows에서만 지원됩니다.");
  if(incident.IsDemo)throw new InvalidOperationException("시연 사건은 실제 조치 대상이 아닙니다.");
  var start=evidence.Where(e=>!e.IsDemo&&e.Kind=="process_start"&&e.DeviceId==incident.DeviceId&&e.ProcessInstanceId==incident.ProcessInstanceId).OrderBy(e=>e.EventTime).FirstOrDefault()??throw new InvalidOperationException("프로세스 시작 증거가 없어 실행 동일성을 확인할 수 없습니다.");
  var path=ValidatePath(start.Image);using var process=Process.GetProcessById(start.ProcessId);
  // A gap of more than one second between the live process start and the recorded event means the
  // PID now belongs to another process.
  var time=new DateTimeOffset(process.StartTime.ToUniversalTime());if(Math.Abs((time-start.EventTime).TotalSeconds)>1)throw new InvalidOperationException("PID가 재사용되었거나 시작 시각이 일치하지 않습니다.");
  var module=process.MainModule?.FileName??throw new InvalidOperationException("프로세스 경로에 접근할 수 없습니다.");
  if(!Path.GetFullPath(module).Equals(path,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("실행 경로가 관찰 증거와 다릅니다.");
  return new(incident.DeviceId,incident.ProcessInstanceId,path,start.ProcessId,time,Hash(path));
 }
 public void Revalidate()
 {var path=ValidatePath(Image);
  // Equality is exact here, unlike in Capture, because StartTime already holds the live process's
  // own value taken during Capture.
  using var p=Process.GetProcessById(ProcessId);if(p.HasExited||new DateTimeOffset(p.StartTime.ToUniversalTime())!=StartTime)throw new InvalidOperationException("승인 후 프로세스 실행 인스턴스가 변경되었습니다.");
  if(!string.Equals(p.MainModule?.FileName,path,StringComparison.OrdinalIgnoreCase)||!string.Equals(Hash(path),Sha256,StringComparison.Ordinal))throw new InvalidOperationException("승인 후 대상 경로나 파일 해시가 변경되었습니다.");
 }
 public static string ValidatePath(string image)
 {if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
  // Paths starting with two backslashes, such as UNC shares, and paths over 240 characters are
  // rejected.
  if(string.IsNullOrWhiteSpace(image)||!Path.IsPathFullyQualified(image)||image.StartsWith("\\\\",StringComparison.Ordinal)||image.Length>240)throw new InvalidOperationException("로컬 실행 파일의 절대 경로가 필요합니다.");
  var full=Path.GetFullPath(image);
  // Any colon from index 2 onward, past the drive letter, is refused, which blocks suffixes such
  // as "app.exe:stream".
  if(!full.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||full.IndexOf(':',2)>=0||full.IndexOfAny(new[]{'*','?','[',']'})>=0)throw new InvalidOperationException("실행 파일 경로가 허용된 형식이 아닙니다.");
  var protectedRoots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),AppContext.BaseDirectory,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Windows Defender"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Microsoft","Windows Defender")};
  // Appending the separator makes "C:\Windows" match "C:\Windows\x.exe" but not
  // "C:\WindowsOld\x.exe".
  if(protectedRoots.Any(root=>!string.IsNullOrWhiteSpace(root)&&full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("시스템·보안·Guardian 경로는 보호 대상입니다.");
  string[] protectedNames={"svchost","lsass","csrss","wininit","winlogon","services","smss","msmpeng","mpcmdrun","securityhealthservice","guardian.api","guardian.agent","guardian.broker","dotnet","powershell","pwsh","cmd","wscript","cscript","rundll32","dllhost","msiexec","taskhostw"};
  // Matching on the bare lowercase file name protects these hosts wherever they are located.
  var name=Path.GetFileNameWithoutExtension(full).ToLowerInvariant();
  if(protectedNames.Contains(name))throw new InvalidOperationException("시스템·보안·공유 실행 호스트는 보호 대상입니다.");
  if(!File.Exists(full))throw new InvalidOperationException("대상 실행 파일이 존재하지 않습니다.");
  FileSystemInfo? item=new FileInfo(full);
  while(item!=null){if((item.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("재분석 지점이나 링크가 있는 경로는 지원하지 않습니다.");
   item=item is FileInfo file?file.Directory:((DirectoryInfo)item).Parent;}
  return full;
 }
 /// <summary>
 /// Files over 512 MiB are refused before hashing, and FileShare.Read stops other writers while the
 /// hash is computed.
 /// </summary>
 static string Hash(string path){using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(fs.Length>512L*1024*1024)throw new InvalidOperationException("대상 파일이 검증 크기 한도를 초과했습니다.");return Convert.ToHexString(SHA256.HashData(fs));}
}
