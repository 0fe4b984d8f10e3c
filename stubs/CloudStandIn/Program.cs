// Stand-in for the vendor's account cloud (device linking, check-in, events, connection approval,
// update and intelligence checks) and for its licence server, for local runs and tests only.
// Loopback only. It keeps its state in memory, cannot sign leases or decisions, and so refuses
// every licence (no lease, lease_status "plan_ended") and every connection request. Every request
// it receives is kept in GET /_recorded (and appended to --record FILE as JSON lines).
// Options: --port 5080, --update-file FILE (an update object), --intelligence-file FILE (an
// intelligence update object with bundle_version), --record FILE.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

await CloudStandIn.StandIn.Create(args).RunAsync();

namespace CloudStandIn
{
    public static class StandIn
    {
        private sealed record Device(string Id, string Name, string InstallId);

        private static readonly object Account = new { name = "Stand-in account", email = "account@example.invalid", phone = (string?)null };
        private static readonly object Terms = new { version = "stand-in-1", url = (string?)null };
        private const string LeaseMessage = "The plan has ended. The stand-in never issues a lease.";

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5080"}");
            var app = builder.Build();
            var recordFile = app.Configuration["record"];
            var updateFile = app.Configuration["update-file"];
            var intelligenceFile = app.Configuration["intelligence-file"];
            var codes = new ConcurrentDictionary<string, byte>();
            var devices = new ConcurrentDictionary<string, Device>();
            var requests = new ConcurrentDictionary<string, Dictionary<string, object?>>();
            var received = new List<object>();

            string IssueCode()
            {
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                codes[code] = 0;
                return code;
            }
            Device? Caller(HttpContext context) =>
                devices.TryGetValue(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var device) ? device : null;
            IResult NotLinked() => Results.Json(new { error = "not_linked", message = "This device is not linked." }, statusCode: 401);
            JsonElement? FromFile(string? path) => File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone() : null;

            app.Use(async (context, next) =>
            {
                context.Request.EnableBuffering();
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body.Position = 0;
                await next();
                if (context.Request.Path.Value?.StartsWith("/_") == true)
                    return;
                var entry = new
                {
                    at = DateTimeOffset.UtcNow,
                    method = context.Request.Method,
                    path = context.Request.Path + context.Request.QueryString,
                    device = Caller(context)?.Id,
                    body = AsJson(body),
                    status = context.Response.StatusCode,
                };
                lock (received)
                {
                    received.Add(entry);
                    if (!string.IsNullOrWhiteSpace(recordFile))
                        File.AppendAllText(recordFile, JsonSerializer.Serialize(entry) + Environment.NewLine);
                }
            });

            app.MapPost("/_codes", () => new { code = IssueCode() });
            app.MapGet("/_recorded", () =>
            {
                lock (received)
                    return Results.Json(new { devices = devices.Values, requests = requests.Values, received = received.ToArray() });
            });

            app.MapGet("/account", (string? code) => code is not null && codes.ContainsKey(code)
                ? Results.Json(new { ok = true, account = Account, terms = Terms })
                : Results.Json(new { error = "invalid_code", message = "That link code is not valid." }, statusCode: 404));

            app.MapPost("/link", (JsonElement body) =>
            {
                var code = body.TryGetProperty("code", out var c) ? c.GetString() : null;
                if (code is null || !codes.TryRemove(code, out _))
                    return Results.Json(new { error = "invalid_code", message = "That link code is not valid." }, statusCode: 404);
                var device = new Device("dev_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                    body.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    body.TryGetProperty("install_id", out var i) ? i.GetString() ?? "" : "");
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                devices[token] = device;
                return Results.Json(new
                {
                    ok = true, device_id = device.Id, device_token = token, account = Account, plan = "none", trial = (object?)null,
                    lease = (object?)null, lease_status = "plan_ended", protected_until = (DateTimeOffset?)null, lease_message = LeaseMessage, terms = Terms,
                });
            });

            app.MapPost("/device/status", (HttpContext context) => Caller(context) is not { } device ? NotLinked() : Results.Json(new
            {
                ok = true, device = new { id = device.Id, name = device.Name }, account = Account, plan = "none", trial = (object?)null,
                pcs_allowed = 0, rules = new { whitelist = Array.Empty<string>(), blocked = Array.Empty<string>(), callers = new { allowed = Array.Empty<object>(), blocked = Array.Empty<object>() }, strikes = 0 },
                update = FromFile(updateFile), next_checkin_seconds = 300, server_time = DateTimeOffset.UtcNow,
                lease = (object?)null, lease_status = "plan_ended", protected_until = (DateTimeOffset?)null, lease_message = LeaseMessage, terms = Terms,
            }));

            app.MapPost("/requests", (HttpContext context, JsonElement body) =>
            {
                if (Caller(context) is null)
                    return NotLinked();
                var request = new Dictionary<string, object?>
                {
                    ["id"] = "req_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                    ["status"] = "pending", ["always"] = false, ["reason"] = null,
                    ["ip"] = body.TryGetProperty("ip", out var ip) ? ip.GetString() : null,
                    ["tool"] = body.TryGetProperty("tool", out var tool) ? tool.GetString() : null,
                    ["remote_id"] = body.TryGetProperty("remote_id", out var remote) ? remote.GetString() : null,
                    ["created_at"] = DateTimeOffset.UtcNow, ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(2),
                };
                requests[(string)request["id"]!] = request;
                return Results.Json(new { ok = true, request });
            });

            // No decision can be signed here, so a wait only ever refuses the request.
            app.MapGet("/requests/{id}", (HttpContext context, string id) =>
            {
                if (Caller(context) is null)
                    return NotLinked();
                if (!requests.TryGetValue(id, out var request))
                    return Results.Json(new { error = "not_found", message = "No such request." }, statusCode: 404);
                request["status"] = "denied";
                request["reason"] = "plan_ended";
                request["decided_at"] = DateTimeOffset.UtcNow;
                return Results.Json(new { ok = true, request });
            });

            app.MapPost("/events", (HttpContext context, JsonElement body) => Caller(context) is null
                ? NotLinked()
                : Results.Json(new { ok = true, accepted = body.ValueKind == JsonValueKind.Array ? body.GetArrayLength() : 0 }));

            app.MapGet("/update", () => Results.Json(new { ok = true, update = FromFile(updateFile) }));

            app.MapGet("/intelligence", (HttpContext context, int? version) =>
            {
                if (Caller(context) is null)
                    return NotLinked();
                var update = FromFile(intelligenceFile);
                var newer = update is { } u && u.TryGetProperty("bundle_version", out var v) && v.GetInt32() > (version ?? 0);
                return Results.Json(new { ok = true, status = newer ? "update" : "current", update = newer ? update : null, next_check_seconds = 3600 });
            });

            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine($"Cloud stand-in on {string.Join(", ", app.Urls)}; link code {IssueCode()}"));
            return app;
        }

        private static object? AsJson(string text)
        {
            try
            {
                return JsonDocument.Parse(text).RootElement.Clone();
            }
            catch (JsonException)
            {
                return text.Length == 0 ? null : text;
            }
        }
    }
}
