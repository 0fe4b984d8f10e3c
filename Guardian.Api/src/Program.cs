/*
 * Runs a local web API and browser console that listen only on the loopback address. Main first
 * takes an exclusive lock file in the data directory. It then sets up Kestrel on the port from
 * ApiRuntime, registers singleton services and two hosted workers, and adds one middleware. That
 * middleware sets security headers, rejects requests by host, origin, fetch site, token, size and
 * content type, and turns exceptions into JSON error bodies. Many endpoints read or write
 * runtime.Store while holding runtime.Sync, and exports pass through RedactJsonValue. Lifetime
 * hooks publish and clear the launch URL and process id in the store, and dispose the store after
 * shutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Api;
using Guardian.Core;
using Guardian.Infrastructure;
using Guardian.Broker.Protocol;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

internal class Program {
private static async Task Main(string[] args) {
// The GUARDIAN_DATA_DIR environment variable overrides the default directory. The gate stream is
// disposed only when Main returns, so the instance lock stays held for as long as the app runs.
string directory=Path.GetFullPath(Environment.GetEnvironmentVariable("GUARDIAN_DATA_DIR") ?? GuardianStore.DefaultDataDirectory); using var gate=AcquireGate(directory);
var runtime=new ApiRuntime(); var builder=WebApplication.CreateBuilder();
// Kestrel listens only on the IPv4 loopback address. The 64 KiB body limit matches the
// Content-Length check in the middleware, and it also covers request bodies that declare no
// length.
builder.WebHost.ConfigureKestrel(x=>{x.Listen(IPAddress.Loopback,runtime.Port);x.Limits.MaxRequestBodySize=64*1024;x.Limits.RequestHeadersTimeout=TimeSpan.FromSeconds(15);x.Limits.KeepAliveTimeout=TimeSpan.FromSeconds(60);x.AddServerHeader=false;});
// Unknown JSON properties make deserialization throw. The middleware then turns that exception
// into a 400 response.
builder.Services.ConfigureHttpJsonOptions(options=>{options.SerializerOptions.PropertyNamingPolicy=JsonNamingPolicy.CamelCase;options.SerializerOptions.UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;options.SerializerOptions.MaxDepth=32;});
// Binding failures throw BadHttpRequestException instead of quietly returning 400, so the
// middleware's catch block writes the same JSON error shape.
builder.Services.Configure<RouteHandlerOptions>(o=>o.ThrowOnBadRequest=true);
builder.Services.AddSingleton(runtime);builder.Services.AddSingleton<ThreatIntelLookup>();builder.Services.AddSingleton<InvestigationQueue>();builder.Services.AddSingleton<IResponseBroker,NamedPipeResponseBroker>();builder.Services.AddSingleton<ILocalProcessResponder,LocalProcessResponder>();builder.Services.AddSingleton<ResponsePolicy>();builder.Services.AddSingleton<CollectionDiagnostics>();builder.Services.AddSingleton<DiagnosticsService>();
builder.Services.AddSingleton<ISetupCapabilitySource,WindowsSetupCapabilitySource>();builder.Services.AddSingleton<ISetupOperationLauncher,ElevatedSetupOperationLauncher>();builder.Services.AddSingleton<SetupService>();
builder.Services.AddHostedService<GuardianWorker>();builder.Services.AddHostedService<SetupWorker>();
var app=builder.Build();
// The headers are set before the try block, so error responses also carry them.
app.Use(async(context,next)=>{
 context.Response.Headers["X-Content-Type-Options"]="nosniff";context.Response.Headers["X-Frame-Options"]="DENY";context.Response.Headers["Referrer-Policy"]="no-referrer";
 context.Response.Headers["Content-Security-Policy"]="default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; font-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
 try{
  if(context.Request.Host.Host!="127.0.0.1" && context.Request.Host.Host!="localhost" || context.Request.Host.Port!=runtime.Port) throw new ApiException(403,"로컬 서비스 주소만 허용합니다.");
  // A missing Origin header passes. Only an Origin that is present is checked against
  // runtime.ValidOrigin.
  var origin=context.Request.Headers.Origin.ToString();if(origin.Length>0&&!runtime.ValidOrigin(origin))throw new ApiException(403,"요청 출처를 허용하지 않습니다.");
  if(context.Request.Headers["Sec-Fetch-Site"].ToString()=="cross-site")throw new ApiException(403,"교차 사이트 요청을 허용하지 않습니다.");
  // The token, size and content-type checks apply only to /api paths. The size check is false when
  // Content-Length is absent, and an empty body skips the JSON content-type requirement.
  if(context.Request.Path.StartsWithSegments("/api")){context.Response.Headers.CacheControl="no-store";if(!runtime.Authenticate(context.Request.Headers.Authorization.ToString()))throw new ApiException(401,"로컬 접근 토큰으로 잠금을 해제하세요.");if(context.Request.ContentLength is > 64*1024)throw new ApiException(413,"요청이 크기 한도를 초과했습니다.");if(context.Request.ContentLength>0&&!context.Request.HasJsonContentType())throw new ApiException(415,"JSON 요청만 지원합니다.");}
  await next();
 } catch(Exception exception) when(!context.Response.HasStarted && exception is not OutOfMemoryException){
  var (code,message)=exception switch{
   ApiException x=>(x.Status,x.Message),
   BadHttpRequestException x=>(x.StatusCode,"요청 형식 또는 크기가 올바르지 않습니다."),
   System.Text.Json.JsonException=>(400,"JSON 요청 형식이 올바르지 않습니다."),
   _=>(500,"로컬 서비스에서 요청을 처리하지 못했습니다. 감사 기록을 확인하세요.")
  };
  // Only 5xx results are logged and audited. The log records just the exception type name, and the
  // client gets the generic message.
  if(code>=500){
   app.Logger.LogError("API request failed ({ErrorType}).",exception.GetType().Name);
   // Audit failures are swallowed so that a failing store cannot replace the error response being
   // written.
   try{runtime.Store.Audit("service","api.error",context.Request.Path.ToString(),exception.GetType().Name);}catch{}
  }
  context.Response.StatusCode=code;
  await context.Response.WriteAsJsonAsync(new{error=message});
 }
});
// This route is outside /api, so it needs no token, but the host, origin and fetch-site checks
// still apply.
app.MapGet("/health",()=>Results.Ok(new{status="ok",version="0.3.0",mode="api_only"}));
app.MapGet("/api/diagnostics",(DiagnosticsService diagnostics)=>Results.Ok(diagnostics.Snapshot()));
app.MapGet("/api/setup",async(SetupService setup,CancellationToken ct)=>Results.Ok(await setup.Snapshot(ct)));
app.MapPost("/api/setup/{id}/decision",async(string id,SetupDecisionRequest request,SetupService setup,CancellationToken ct)=>Results.Ok(await setup.Decide(id,request.Enable,request.Confirm,ct,request.AcceptLicense)));
app.MapPost("/api/setup/complete",async(SetupService setup,CancellationToken ct)=>{await setup.Complete(ct);return Results.Ok(new{accepted=true});});
// The trend has 24 hourly buckets ending with the current UTC hour. At 14:37, index 0 covers
// 15:00–16:00 of the previous day and index 23 covers 14:00–15:00 today. At most 100000 events are
// fetched. The critical count covers unresolved incidents of high or critical severity.
app.MapGet("/api/overview",(bool? demo,ThreatIntelLookup threatIntel)=>{lock(runtime.Sync){var isDemo=runtime.Scope(demo);var settings=runtime.Store.GetSettings();var incidents=runtime.Store.GetIncidents(isDemo).Select(runtime.ExpireFeedback).ToList();var events=runtime.Store.GetEvents(isDemo,100000);var actions=runtime.Store.GetActions(isDemo);var now=DateTimeOffset.UtcNow;var currentHour=new DateTimeOffset(now.Year,now.Month,now.Day,now.Hour,0,0,TimeSpan.Zero);return Results.Ok(new{mode=settings.Mode,safetySwitch=settings.SafetySwitch,collectionEnabled=settings.CollectionEnabled,ai=new{cloudConsent=settings.CloudConsent,configured=runtime.CloudConfigured,model=runtime.Model,usedToday=runtime.UsedToday(),dailyLimit=settings.DailyAiLimit},threatIntel=new{provider="VirusTotal",configured=runtime.ThreatIntelConfigured,enabled=settings.CloudConsent&&runtime.ThreatIntelConfigured,usedToday=threatIntel.UsedToday(),dailyLimit=ThreatIntelLookup.DailyLimit},counts=new{incidents=incidents.Count,openIncidents=incidents.Count(x=>x.Status!="resolved"),critical=incidents.Count(x=>x.Status!="resolved"&&(x.Severity=="high"||x.Severity=="critical")),events=events.Count,actionsAwaitingApproval=actions.Count(x=>x.State=="pending_approval")},devices=runtime.Store.GetDevices(isDemo),recentIncidents=incidents.OrderByDescending(x=>x.LastSeen).Take(6),eventTrend=Enumerable.Range(0,24).Select(index=>{var at=currentHour.AddHours(index-23);return new{timestamp=at.ToString("O"),events=events.Count(e=>e.EventTime>=at&&e.EventTime<at.AddHours(1))};}),storageBytes=runtime.Store.GetStorageBytes(),version=new{app="0.3.0",analyzer="1.1.0",collection="1.0.0",schema="1.0.0"},generatedAt=now});}});
app.MapGet("/api/incidents",(bool? demo)=>{lock(runtime.Sync)return Results.Ok(runtime.Store.GetIncidents(runtime.Scope(demo)).Select(runtime.ExpireFeedback).OrderByDescending(x=>x.LastSeen).ToList());});
// Actions are taken from the incident's own demo or live scope and then filtered by incident id,
// newest first.
app.MapGet("/api/incidents/{id}",(string id)=>{lock(runtime.Sync){var i=runtime.ExpireFeedback(runtime.Incident(id));return Results.Ok(new{incident=i,evidence=runtime.Store.GetEvidence(i).OrderBy(x=>x.EventTime),actions=runtime.Store.GetActions(i.IsDemo).Where(x=>x.IncidentId==id).OrderByDescending(x=>x.CreatedAt)});}});
// The request only enqueues the investigation and returns 202 at once.
app.MapPost("/api/incidents/{id}/investigate",(string id,InvestigationQueue queue)=>{queue.Enqueue(id);return Results.Accepted(value:new{investigation="queued"});});
app.MapPost("/api/incidents/{id}/feedback",(string id,FeedbackRequest body)=>{
// Only the three listed statuses are accepted, compared exactly and case-sensitively.
if(body.Status is not ("open" or "reviewing" or "resolved"))throw new ApiException(400,"지원하지 않는 사건 상태입니다.");
// The context is required. The 2000-character limit is checked on the raw text, before trimming
// and redaction.
if(body.Context is null||body.Context.Length>2000)throw new ApiException(400,"사용 맥락은 2000자 이하여야 합니다.");
// The expiry time is stored under a per-incident key, seven days from now in round-trip "O"
// format. Saving, the expiry key and the audit entry all happen inside one lock.
lock(runtime.Sync){var i=runtime.Incident(id);i.Status=body.Status;i.Feedback=ApiRuntime.Redact(body.Context.Trim());runtime.Store.SaveIncident(i);runtime.Store.SetValue("feedback.expiry."+id,DateTimeOffset.UtcNow.AddDays(7).ToString("O"));runtime.Store.Audit("local-user","incident.feedback",id,"Status="+body.Status+"; context expires in 7 days; incident-specific; no whitelist changes.");return Results.Ok(i);}});
app.MapGet("/api/incidents/{id}/export",(string id)=>{lock(runtime.Sync){var incident=runtime.ExpireFeedback(runtime.Incident(id));
// The whole export is serialized to a node tree, and then every string value in it, at any depth,
// is redacted.
var exportDocument=JsonSerializer.SerializeToNode(new{schemaVersion="1.0",exportedAt=DateTimeOffset.UtcNow,redacted=true,incident,evidence=runtime.Store.GetEvidence(incident),actions=runtime.Store.GetActions(incident.IsDemo).Where(x=>x.IncidentId==id)},ApiRuntime.Json);if(exportDocument is not null)RedactJsonValue(exportDocument);
// The file name keeps only letters and digits, up to 64 of them; for example "inc-42/../x" becomes
// "inc42x". A null node becomes "{}".
runtime.Store.Audit("local-user","incident.export",id,"Redacted JSON evidence exported.");var safeId=new string(id.Where(char.IsLetterOrDigit).Take(64).ToArray());var body=Encoding.UTF8.GetBytes(exportDocument?.ToJsonString(new JsonSerializerOptions{WriteIndented=true})??"{}");return Results.File(body,"application/json","guardian-"+safeId+".json");}});
app.MapGet("/api/devices",(bool? demo)=>Results.Ok(runtime.Store.GetDevices(runtime.Scope(demo))));
app.MapGet("/api/settings",()=>Results.Ok(runtime.Store.GetSettings()));
// Field validation runs before the lock is taken. The setup-specific check runs inside it,
// together with the save and the audit entry.
app.MapPut("/api/settings",(GuardianSettings settings,SetupService setup)=>{ApiRuntime.ValidateSettings(settings);lock(runtime.Sync){setup.ValidateSettingsUpdate(settings);runtime.Store.SaveSettings(settings);runtime.Store.Audit("local-user","settings.updated","local",ApiRuntime.Serialize(settings));return Results.Ok(settings);}});
app.MapGet("/api/audit",()=>Results.Ok(runtime.Store.GetAudit(500)));
app.MapGet("/api/actions",(bool? demo)=>Results.Ok(runtime.Store.GetActions(runtime.Scope(demo)).OrderByDescending(x=>x.CreatedAt)));
// A missing PlaybookId is passed on as an empty string, and ResponsePolicy decides how to handle
// it.
app.MapPost("/api/incidents/{id}/actions",(string id,PlaybookRequest request,ResponsePolicy policy)=>Results.Ok(policy.Propose(id,request.PlaybookId??"")));
app.MapPost("/api/actions/{id}/approve",async(string id,ApprovalRequest request,ResponsePolicy policy,CancellationToken ct)=>Results.Ok(await policy.Approve(id,request.PlanHash??"",ct)));
app.MapPost("/api/actions/{id}/rollback",async(string id,ResponsePolicy policy,CancellationToken ct)=>Results.Ok(await policy.Rollback(id,ct)));
// Within the lock, queued demo investigations are cancelled before the demo data is deleted, then
// the demo data is reseeded and marked as initialized.
app.MapPost("/api/demo/reset",(InvestigationQueue queue)=>{runtime.Scope(true);lock(runtime.Sync){queue.CancelScope(true);runtime.Store.DeleteData(true);DemoScenario.Seed(runtime.Store);runtime.Store.SetValue("demo.initialized","true");runtime.Store.Audit("local-user","demo.reset","demo","Only synthetic demo data reset; live collection not triggered.");return Results.Ok(new{reset=true});} });
// The endpoint only sets a flag and returns 202. It returns 409 while collection consent is off.
app.MapPost("/api/collect",()=>{lock(runtime.Sync){var settings=runtime.Store.GetSettings();if(!settings.CollectionEnabled)throw new ApiException(409,"먼저 설정에서 실제 장치 이벤트 수집에 동의하세요.");runtime.CollectionRequested=true;runtime.Store.Audit("local-user","collection.requested","live","Read-only Windows telemetry collection queued.");return Results.Accepted(value:new{collection="queued"});}});
app.MapDelete("/api/data",([FromBody] DeleteRequest request,bool? demo,InvestigationQueue queue)=>{
// The confirmation must be exactly "DELETE", with matching case.
if(request.Confirmation!="DELETE")throw new ApiException(400,"삭제 확인 문자열 DELETE가 필요합니다.");
// Live deletion is refused while any network-block action is in one of the listed states. Queued
// work for the scope is cancelled before its data is removed.
lock(runtime.Sync){var deletingDemo=runtime.Scope(demo);if(!deletingDemo&&runtime.Store.GetActions(false).Any(x=>x.PlaybookId=="PB_NETWORK_BLOCK_01"&&(x.State is "executing" or "partial" or "completed" or "verification_required" or "rollback_requested"))) throw new ApiException(409,"실제 네트워크 조치를 먼저 복원·검증해야 합니다. 방화벽 복원에 필요한 조치 기록을 삭제할 수 없습니다.");queue.CancelScope(deletingDemo);runtime.Store.DeleteData(deletingDemo);runtime.Store.Audit("local-user","data.deleted",deletingDemo?"demo":"live","Confirmed scoped local deletion.");return Results.Ok(new{deleted=true});}});
// The first of these four candidate directories that contains an index.html is used. If none does,
// the value is null.
var consoleDirectory=new[]{Path.Combine(AppContext.BaseDirectory,"wwwroot"),Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath,"console","dist")),Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath,"..","..","console","dist")),Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..","..","..","..","..","console","dist"))}.FirstOrDefault(path=>File.Exists(Path.Combine(path,"index.html")));
// index.html is never cached, so new builds are picked up. Every other asset is cached for one
// hour.
if(consoleDirectory is not null){app.UseStaticFiles(new StaticFileOptions{FileProvider=new PhysicalFileProvider(consoleDirectory),OnPrepareResponse=c=>c.Context.Response.Headers.CacheControl=c.File.Name=="index.html"?"no-store":"public,max-age=3600"});
// Unmatched /api paths get a JSON 404. All other unmatched paths get index.html, so console routes
// load the single-page app.
app.MapFallback((HttpContext context)=>context.Request.Path.StartsWithSegments("/api")?Results.NotFound(new{error="API 경로를 찾을 수 없습니다."}):Results.File(Path.Combine(consoleDirectory,"index.html"),"text/html"));} else {
// This page is served only when no console build was found.
app.MapGet("/",()=>Results.Content("<html lang=\"ko\"><meta charset=\"utf-8\"><title>AI Guardian</title><body><h1>AI Guardian</h1><p>콘솔 빌드가 필요합니다. 저장소에서 scripts/Start-Guardian.ps1을 실행하세요.</p></body></html>","text/html; charset=utf-8"));}
// Register the exact loopback URL only after the socket is listening; stale cleanup must never clear a newer instance.
app.Lifetime.ApplicationStarted.Register(()=>{runtime.Store.SetValue("service:launch-url",runtime.LaunchUrl);runtime.Store.SetValue("service:pid",Environment.ProcessId.ToString());});
app.Lifetime.ApplicationStopping.Register(()=>{if(runtime.Store.GetValue("service:launch-url")==runtime.LaunchUrl){runtime.Store.SetValue("service:launch-url","");runtime.Store.SetValue("service:pid","");}});
// --print-launch-url prints the URL before the server starts. --open tries the browser only after
// startup, and a failure there only logs a warning.
if(args.Contains("--print-launch-url",StringComparer.Ordinal))Console.WriteLine(runtime.LaunchUrl);if(args.Contains("--open",StringComparer.Ordinal))app.Lifetime.ApplicationStarted.Register(()=>{try{runtime.OpenBrowser();}catch{app.Logger.LogWarning("Could not open browser. Use --print-launch-url to explicitly display the local access URL.");}});
// The store is disposed after ApplicationStopped, because the stopping callback above still uses
// it.
app.Lifetime.ApplicationStopped.Register(()=>runtime.Store.Dispose());
await app.RunAsync();
}

/// <summary>
/// Walks the tree depth-first and replaces each string value in objects and arrays with
/// ApiRuntime.Redact output. Numbers, booleans and null entries are left as they are.
/// </summary>
internal static void RedactJsonValue(System.Text.Json.Nodes.JsonNode node){
switch(node){
case System.Text.Json.Nodes.JsonObject obj:
// Properties are copied to an array first, because assigning obj[key] while enumerating the object
// would change the collection being enumerated.
foreach(var property in obj.ToArray()){
if(property.Value is System.Text.Json.Nodes.JsonValue scalar && scalar.TryGetValue<string>(out var text))obj[property.Key]=ApiRuntime.Redact(text);
else if(property.Value is not null)RedactJsonValue(property.Value);
}
break;
case System.Text.Json.Nodes.JsonArray array:
for(var index=0;index<array.Count;index++){
// Array elements are visited by index and replaced in place, which avoids modifying the array
// while enumerating it.
if(array[index] is System.Text.Json.Nodes.JsonValue scalar && scalar.TryGetValue<string>(out var text))array[index]=ApiRuntime.Redact(text);
else if(array[index] is not null)RedactJsonValue(array[index]!);
}
break;
}
}

// Second instance of the same data directory is refused before runtime secrets or the port are initialized.
internal static FileStream AcquireGate(string directory){using(new GuardianStore(directory)){}
// A lock path that is already a reparse point is rejected before it is opened.
var path=Path.Combine(directory,"api.instance.lock");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Guardian API lock may not be a reparse point.");
// FileShare.None makes the open fail while another process holds the file. The reparse check is
// repeated after opening, in case the path changed between the first check and the open.
try{var stream=new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0){stream.Dispose();throw new IOException("Guardian API lock may not be a reparse point.");}return stream;}
catch(IOException){throw new InvalidOperationException("이 데이터 폴더를 사용하는 Guardian API가 이미 실행 중이거나 인스턴스 잠금을 확보하지 못했습니다.");}}
}
