/*
 * Sends an action request to a local broker over a named pipe and returns its reply, with both
 * messages as JSON in length-prefixed UTF-8 frames that the two sides must read and write the same
 * way. The pipe name comes from the current user's identity and the full data directory path, so
 * the client only reaches a broker bound to that same user and directory.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
namespace Guardian.Broker.Protocol;
public sealed record BrokerRequest(string ActionId,string Operation);
public sealed record BrokerReply(bool Success,string Verification);
public static class PipeFrames
{
 public static async Task WriteAsync(Stream stream,string text,CancellationToken ct)
 {var data=Encoding.UTF8.GetBytes(text);if(data.Length>16384)throw new InvalidDataException("IPC frame too large.");
  // The four-byte length prefix uses the machine's byte order through BitConverter, which is the
  // order ReadAsync expects.
  await stream.WriteAsync(BitConverter.GetBytes(data.Length),ct);await stream.WriteAsync(data,ct);await stream.FlushAsync(ct);
 }
 public static async Task<string> ReadAsync(Stream stream,CancellationToken ct)
 {var lengthBytes=new byte[4];await stream.ReadExactlyAsync(lengthBytes,ct);var length=BitConverter.ToInt32(lengthBytes);
  // A zero, negative or oversized length is rejected before the buffer is allocated.
  if(length<1||length>16384)throw new InvalidDataException("Invalid IPC frame length.");var data=new byte[length];await stream.ReadExactlyAsync(data,ct);return Encoding.UTF8.GetString(data);
 }
}
public sealed class BrokerClient(string dataDirectory)
{
 readonly string directory=dataDirectory;
 public static string PipeName(string directory)
 {var sid=OperatingSystem.IsWindows()?WindowsIdentity.GetCurrent().User?.Value??"unknown":Environment.UserName;
  // Trimming trailing backslashes and uppercasing make "c:\data\" and "C:\DATA" produce the same
  // key.
  var key=sid+"|"+Path.GetFullPath(directory).TrimEnd('\\').ToUpperInvariant();
  // Only the first 24 hex characters, which are 12 bytes of the digest, are kept.
  return "Guardian.Response."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0,24);
 }
 public async Task<BrokerReply> SendAsync(string actionId,string operation,CancellationToken ct)
 {using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
  // This single 50-second limit covers connecting, writing and reading together.
  timeout.CancelAfter(TimeSpan.FromSeconds(50));
  using var pipe=new NamedPipeClientStream(".",PipeName(directory),PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
  await pipe.ConnectAsync(2000,timeout.Token);
  await PipeFrames.WriteAsync(pipe,JsonSerializer.Serialize(new BrokerRequest(actionId,operation),NetworkTarget.Json),timeout.Token);
  // A null deserialization result becomes a failed reply instead of null.
  return JsonSerializer.Deserialize<BrokerReply>(await PipeFrames.ReadAsync(pipe,timeout.Token),NetworkTarget.Json)??new(false,"브로커 응답이 유효하지 않습니다.");
 }
}
