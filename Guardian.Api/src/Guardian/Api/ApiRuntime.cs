/*
 * Holds the loopback API's process-wide settings and shared state: port, access token, store,
 * model and key settings, each taken from a constructor argument first, then an environment
 * variable, then a default. The constructor checks these values and clears or seeds the demo
 * workspace. It migrates settings once and marks any action cut off mid-run as needing
 * verification instead of running it again. Request helpers check bearer tokens in constant time,
 * check the browser Origin, hide demo records when demo is off, and enforce a per-UTC-day cloud
 * call budget under the Sync lock. CollectionDiagnostics keeps a collector status record in the
 * store, which lifecycle calls update under its own lock and which reads as stalled when
 * heartbeats stop.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Core;
using Guardian.Infrastructure;

namespace Guardian.Api;

public sealed class ApiRuntime
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively; Serialize and
    /// Clone both use these options, so stored JSON and copies share one format.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public GuardianStore Store { get; }
    public int Port { get; }
    public string Token { get; }
    public string DataDirectory { get; }
    public string Model { get; }
    internal string ProviderApiKey { get; }
    /// <summary>
    /// A key that is only whitespace, or a trimmed model name that is empty or longer than 120
    /// characters, leaves cloud use unconfigured.
    /// </summary>
    public bool CloudConfigured => !string.IsNullOrWhiteSpace(ProviderApiKey) && Model.Length > 0 && Model.Length <= 120;
    internal string ThreatIntelApiKey { get; }
    public bool ThreatIntelConfigured { get; }
    public bool CollectionRequested { get; set; }
    public bool DemoEnabled { get; }
    /// <summary>
    /// ReserveCloudCall holds this lock so that reading the day's count and writing the increment
    /// happen as one step.
    /// </summary>
    public object Sync { get; } = new();
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public ApiRuntime(string? dataDirectory = null, string? accessToken = null, string? openAiModel = null, string? openAiKey = null,
        string? threatIntelApiKey = null, bool? commercialThreatIntelLicense = null, bool? enableDemo = null)
    {
        var portValue = Environment.GetEnvironmentVariable("GUARDIAN_PORT");
        // An unset or blank value gives 5188; a value such as "80" or "abc" stops startup instead
        // of falling back.
        Port = string.IsNullOrWhiteSpace(portValue) ? 5188 : int.TryParse(portValue, out var v) && v >= 1024 && v <= 65535 ? v : throw new InvalidOperationException("GUARDIAN_PORT must be between 1024 and 65535.");
        DataDirectory = Path.GetFullPath(dataDirectory ?? Environment.GetEnvironmentVariable("GUARDIAN_DATA_DIR") ?? GuardianStore.DefaultDataDirectory);
        Model = (openAiModel ?? Environment.GetEnvironmentVariable("GUARDIAN_OPENAI_MODEL") ?? "").Trim();
        ProviderApiKey = openAiKey ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "";
        ThreatIntelApiKey = threatIntelApiKey ?? Environment.GetEnvironmentVariable("GUARDIAN_VT_API_KEY") ?? "";
        ThreatIntelConfigured = !string.IsNullOrWhiteSpace(ThreatIntelApiKey) && (commercialThreatIntelLicense ?? string.Equals(Environment.GetEnvironmentVariable("GUARDIAN_VT_COMMERCIAL"), "true", StringComparison.OrdinalIgnoreCase));
        var configuredToken = accessToken ?? Environment.GetEnvironmentVariable("GUARDIAN_ACCESS_TOKEN");
        // Each character must lie between '!' and '~', so spaces and control characters fail; a
        // 31-character token or an empty variable also fails.
        if (configuredToken is not null && (configuredToken.Length < 32 || configuredToken.Length > 512 || configuredToken.Any(c => c is < '!' or > '~')))
            throw new InvalidOperationException("GUARDIAN_ACCESS_TOKEN must contain 32–512 printable ASCII characters without whitespace.");
        // With no configured token, 32 random bytes become 64 lowercase hex characters, and a new
        // token is made on each start.
        Token = configuredToken ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Store = new GuardianStore(DataDirectory);
        DemoEnabled = enableDemo ?? string.Equals(Environment.GetEnvironmentVariable("GUARDIAN_ENABLE_DEMO"), "true", StringComparison.OrdinalIgnoreCase);
        if (!DemoEnabled)
        {
            // With demo off, any record in the scope passed as true is deleted, and the marker
            // becomes "disabled", so turning demo on later seeds the data again.
            if (Store.GetIncidents(true).Count > 0 || Store.GetEvents(true, 1).Count > 0 || Store.GetDevices(true).Count > 0 || Store.GetActions(true).Count > 0)
                Store.DeleteData(true);
            Store.SetValue("demo.initialized", "disabled");
        }
        else if (Store.GetValue("demo.initialized") != "true")
        {
            // The "true" marker stops seeding from running again on later starts.
            DemoScenario.Seed(Store);
            Store.SetValue("demo.initialized", "true");
        }
        if (Store.GetValue("setup.schema.v1") is null)
        {
            var legacySettings = Store.GetSettings();
            legacySettings.CollectionEnabled = false;
            Store.SaveSettings(legacySettings);
            Store.SetValue("setup.schema.v1", "true");
        }
        new WindowsCollector(Store).EnsureDevice();
        // Actions from both scopes still in executing or rollback_requested were cut off when the
        // service stopped. They are set to verification_required and are not run again. Process
        // stop gets its own note because it cannot be undone.
        foreach (var action in Store.GetActions(false).Concat(Store.GetActions(true)).Where(x => x.State is "executing" or "rollback_requested"))
        {
            action.State = "verification_required";
            action.Verification = action.PlaybookId == "PB_PROCESS_STOP_01"
                ? "서비스가 실행 종료 처리 중 중단되었습니다. 결과 확인이 필요하며 자동 재실행하지 않습니다. 실행 종료는 되돌릴 수 없습니다."
                : "서비스가 조치 실행 중 종료되었습니다. 자동 재실행하지 않았습니다. 실제 적용 여부를 확인하세요.";
            Store.SaveAction(action);
        }
        Store.Audit("service", "service.start", "local", "Loopback service started; no host mutation is performed on startup.");
    }
    /// <summary>
    /// The token goes in the URL fragment, which browsers do not send in requests; it is escaped so
    /// any printable character survives.
    /// </summary>
    public string LaunchUrl => $"http://127.0.0.1:{Port}/#token={Uri.EscapeDataString(Token)}";
    /// <summary>
    /// The "Bearer " prefix is case-sensitive, so "bearer x" fails. FixedTimeEquals keeps the
    /// comparison time independent of how many leading bytes match.
    /// </summary>
    public bool Authenticate(string? authorization) => authorization is not null && authorization.StartsWith("Bearer ", StringComparison.Ordinal) &&
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(authorization[7..]), System.Text.Encoding.UTF8.GetBytes(Token));
    public bool ValidOrigin(string? origin) => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.Port == Port && uri.UserInfo.Length == 0 &&
        uri.Host is "127.0.0.1" or "localhost" && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    /// <summary>
    /// When demo is off, a demo record gives the same 404 as an unknown ID.
    /// </summary>
    public Incident Incident(string id) => Store.GetIncident(id) is { } i && (!i.IsDemo || DemoEnabled) ? i : throw new ApiException(404, "사건을 찾을 수 없습니다.");
    public ActionRecord Action(string id) => Store.GetAction(id) is { } a && (!a.IsDemo || DemoEnabled) ? a : throw new ApiException(404, "조치를 찾을 수 없습니다.");
    /// <summary>
    /// Asking for the demo workspace while demo is off gives 404; null or false selects the normal
    /// workspace.
    /// </summary>
    public bool Scope(bool? demo) => demo == true && !DemoEnabled ? throw new ApiException(404, "사용할 수 없는 작업 공간입니다.") : demo == true;
    public static string Redact(string? value) => EvidenceRedactor.Redact(value);
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);
    /// <summary>
    /// Deep copy through a JSON round trip, so only properties the serializer writes are carried
    /// over.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(Serialize(value), Json)!;
    public static void ValidateSettings(GuardianSettings settings)
    {
        // Throws 400 on the first failing field; bounds are inclusive, so RetentionHours 24 passes
        // and 23 fails.
        if (settings.Mode is not ("Observe" or "Assisted")) throw new ApiException(400, "Observe 또는 Assisted 모드만 지원합니다.");
        if (settings.RetentionHours is < 24 or > 720) throw new ApiException(400, "보관 기간은 24–720시간이어야 합니다.");
        if (settings.MaxStorageMb is < 64 or > 10240) throw new ApiException(400, "저장 용량은 64–10240 MB이어야 합니다.");
        if (settings.DailyAiLimit is < 0 or > 200) throw new ApiException(400, "일일 AI 한도는 0–200회이어야 합니다.");
    }
    public int UsedToday()
    {
        // The counter is keyed by UTC date, so it restarts at UTC midnight; a missing or
        // unparsable value counts as zero.
        var today = "ai.budget." + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        return int.TryParse(Store.GetValue(today), out var used) ? used : 0;
    }
    public bool ReserveCloudCall()
    {
        lock (Sync)
        {
            var settings = Store.GetSettings();
            var used = UsedToday();
            // Returns false without using budget when consent is off, cloud is unconfigured, or
            // the limit is reached; a limit of 0 blocks all calls. With a limit of 3 and 2 used,
            // this stores 3 and returns true, and the next call returns false.
            if (!settings.CloudConsent || !CloudConfigured || used >= settings.DailyAiLimit) return false;
            Store.SetValue("ai.budget." + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"), (used + 1).ToString());
            return true;
        }
    }
    public Incident ExpireFeedback(Incident incident)
    {
        var value = Store.GetValue($"feedback.expiry.{incident.IncidentId}");
        // Feedback is cleared only when a stored expiry parses and has passed; a missing or
        // unreadable expiry keeps it. The same instance is returned.
        if (incident.Feedback is not null && DateTimeOffset.TryParse(value, out var expires) && expires <= DateTimeOffset.UtcNow)
        {
            incident.Feedback = null;
            Store.SaveIncident(incident);
        }
        return incident;
    }
    /// <summary>
    /// Shell execution hands the URL to the system's default handler.
    /// </summary>
    public void OpenBrowser() => Process.Start(new ProcessStartInfo(LaunchUrl) { UseShellExecute = true });
}
/// <summary>
/// Carries the HTTP status to return together with the message.
/// </summary>
public sealed class ApiException(int status, string message) : Exception(message) { public int Status { get; } = status; }

public sealed class CollectorState
{
    public string State { get; set; } = "starting";
    public DateTimeOffset? LastHeartbeatAt { get; set; }
    public DateTimeOffset? LastStartedAt { get; set; }
    public DateTimeOffset? LastCompletedAt { get; set; }
    public DateTimeOffset? LastErrorAt { get; set; }
    public string? LastError { get; set; }
    public long CompletedCycles { get; set; }
}

public sealed class CollectionDiagnostics
{
    private readonly ApiRuntime runtime;
    private readonly CollectorState state;
    private readonly object gate = new();
    public CollectionDiagnostics(ApiRuntime runtime)
    {
        this.runtime = runtime;
        // A missing key reads as "{}", which gives defaults; malformed JSON or a stored null also
        // starts from a fresh state.
        try { state = JsonSerializer.Deserialize<CollectorState>(runtime.Store.GetValue("collector:diagnostics") ?? "{}", ApiRuntime.Json) ?? new(); }
        catch (JsonException) { state = new(); }
        // A recovered service is not yet actively inspecting anything.
        state.State = "starting"; state.LastHeartbeatAt = DateTimeOffset.UtcNow;
    }
    private void Save() => runtime.Store.SetValue("collector:diagnostics", ApiRuntime.Serialize(state));
    public CollectorState Snapshot()
    {
        lock (gate)
        {
            var copy = ApiRuntime.Clone(state);
            // Callers get a copy and cannot change shared state. Any state but stopped reads as
            // stalled after 45 seconds without a heartbeat; a null heartbeat compares false and
            // never reads as stalled.
            if (copy.State != "stopped" && copy.LastHeartbeatAt < DateTimeOffset.UtcNow.AddSeconds(-45)) copy.State = "stalled";
            return copy;
        }
    }
    /// <summary>
    /// Heartbeats are kept only in memory until the next call that saves. Only starting, disabled
    /// or stopped move to waiting, so collecting, degraded and error stay as they are.
    /// </summary>
    public void Heartbeat(bool enabled)
    {
        lock (gate)
        {
            state.LastHeartbeatAt = DateTimeOffset.UtcNow;
            if (!enabled) { state.State = "disabled"; return; }
            if (state.State is "starting" or "disabled" or "stopped") state.State = "waiting";
        }
    }
    public void Started() { lock (gate) { state.State = "collecting"; state.LastStartedAt = state.LastHeartbeatAt = DateTimeOffset.UtcNow; Save(); } }
    public void Completed(IEnumerable<SensorCapability> sensors, GuardianSettings settings)
    {
        lock (gate)
        {
            // Active sensors are the IDs whose preference is true. Waiting needs every active ID
            // to be reported and available. With two active sensors and one reported, 1 < 2 gives
            // degraded; collection being off overrides both.
            var active = settings.SensorPreferences.Where(x => x.Value).Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
            var available = sensors.Where(x => active.Contains(x.Id)).ToList();
            state.State = settings.CollectionEnabled
                ? available.Count >= active.Count && available.All(x => x.Status == "available") ? "waiting" : "degraded"
                : "disabled";
            state.LastCompletedAt = state.LastHeartbeatAt = DateTimeOffset.UtcNow; state.CompletedCycles++; Save();
        }
    }
    /// <summary>
    /// Only the exception's type name is kept, not its message.
    /// </summary>
    public void Failed(Exception error) { lock (gate) { state.State = "error"; state.LastErrorAt = state.LastHeartbeatAt = DateTimeOffset.UtcNow; state.LastError = error.GetType().Name; Save(); } }
    public void Stopped() { lock (gate) { state.State = "stopped"; state.LastHeartbeatAt = DateTimeOffset.UtcNow; Save(); } }
}
