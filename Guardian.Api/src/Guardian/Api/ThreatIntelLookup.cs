/*
 * Checks SHA-256 file hashes found in incident evidence against VirusTotal file reports and turns
 * each answer into a ThreatMatch. LookupAsync first checks for demo incidents, a configured key
 * and cloud consent, then extracts up to three hashes. For each hash it reuses a valid cached
 * match from the runtime store; otherwise it reserves an optional per-job slot and a daily budget
 * slot before querying. QueryAsync fetches the report under a deadline and size cap, and
 * ParseReport validates and classifies it. Each queried result, including failures, is cached and
 * audited.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Guardian.Core;

namespace Guardian.Api;

public sealed class ThreatIntelLookup
{
    /// <summary>
    /// Anchored match on exactly 64 hex characters; the 50 ms timeout bounds evaluation.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Sha256 =
        new("^[a-fA-F0-9]{64}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Finds SHA256=&lt;64 hex&gt; inside a list such as "MD5=…,SHA256=…"; both sides must be a
    /// comma, semicolon, whitespace or the string boundary, so a longer hex run is rejected rather
    /// than cut to 64 characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HashesField =
        new("(?:^|[,;\\s])SHA256=([a-fA-F0-9]{64})(?=$|[,;\\s])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
    private ApiRuntime runtime;
    /// <summary>
    /// When null, requests go through DefaultClient.
    /// </summary>
    private HttpClient? client;
    /// <summary>
    /// The shared client does not follow redirects and times out after 10 seconds.
    /// </summary>
    private static readonly HttpClient DefaultClient = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Provider queries allowed per UTC day, counted by ReserveQuery; cache hits do not count.
    /// </summary>
    public const int DailyLimit = 60;
    public ThreatIntelLookup(ApiRuntime runtime, HttpClient? client = null) { this.runtime = runtime; this.client = client; }

    /// <summary>
    /// Skips demo events, scans at most 8000 data pairs, and ignores values over 8192 characters.
    /// Values are lowercased before Distinct, so upper- and lower-case forms of one hash collapse,
    /// and only the first three survive.
    /// </summary>
    public static List<string> ExtractHashes(IEnumerable<GuardianEvent> evidence) =>
        evidence.Where(e => !e.IsDemo).SelectMany(e => e.Data).Take(8000).Where(p => p.Value.Length <= 8192)
            .Where(p => p.Key.Equals("sha256", StringComparison.OrdinalIgnoreCase) && Sha256.IsMatch(p.Value) ||
                        p.Key.Equals("Hashes", StringComparison.OrdinalIgnoreCase) && HashesField.IsMatch(p.Value))
            .SelectMany(p => p.Key.Equals("Hashes", StringComparison.OrdinalIgnoreCase) ? HashesField.Matches(p.Value).Select(match => match.Groups[1].Value.ToLowerInvariant()) : [p.Value.ToLowerInvariant()])
            .Distinct().Take(3).ToList();

    /// <summary>
    /// reserveJobQuery is called before ReserveQuery, so a job slot is spent even when the daily
    /// budget then refuses.
    /// </summary>
    public async Task<List<ThreatMatch>> LookupAsync(Incident incident, List<GuardianEvent> evidence, CancellationToken ct,
        Func<bool>? reserveJobQuery = null)
    {
        // Each gate returns one unavailable entry; only the demo case uses a non-empty indicator.
        if (incident.IsDemo) return [Unavailable("demo", "데모 지표는 외부 위협정보 서비스에 전송하지 않습니다.")];
        if (!runtime.ThreatIntelConfigured)
            return [Unavailable("", "VirusTotal API 키와 상업용 이용 권한 확인이 설정되지 않았습니다.")];
        if (!runtime.Store.GetSettings().CloudConsent)
            return [Unavailable("", "외부 전송 동의가 없어 해시를 전송하지 않았습니다.")];
        var hashes = ExtractHashes(evidence);
        if (hashes.Count == 0) return [Unavailable("", "관측 근거에 유효한 SHA-256 파일 해시가 없습니다.")];

        var results = new List<ThreatMatch>();
        foreach (var hash in hashes)
        {
            ct.ThrowIfCancellationRequested();
            // Consent is read again per hash, so a withdrawal mid-loop stops further sends, and
            // later hashes get no entry.
            if (!runtime.Store.GetSettings().CloudConsent)
            {
                results.Add(Unavailable(hash, "외부 전송 동의가 해제되었습니다."));
                break;
            }
            var cacheKey = "live:ti:virustotal:" + hash;
            var cached = runtime.Store.GetValue(cacheKey);
            // A cached match is used only if it parses, names this hash, has not expired, and its
            // QueriedAt is no more than a minute in the future.
            if (cached is not null && JsonSerializer.Deserialize<ThreatMatch>(cached, ApiRuntime.Json) is { Indicator: var cachedIndicator } match
                && cachedIndicator == hash
                && match.ExpiresAt > DateTimeOffset.UtcNow
                && match.QueriedAt <= DateTimeOffset.UtcNow.AddMinutes(1)) { results.Add(match); continue; }
            if (reserveJobQuery is not null && !reserveJobQuery())
            {
                results.Add(Unavailable(hash, "이 조사의 외부 해시 조회 한도에 도달했거나 작업이 취소되었습니다."));
                continue;
            }
            if (!ReserveQuery())
            {
                results.Add(Unavailable(hash, "일일 외부 해시 조회 한도에 도달했습니다."));
                continue;
            }
            ThreatMatch look;
            // Failures other than OutOfMemoryException become unavailable results, including the
            // internal 10-second timeout, unless the caller's token was cancelled, in which case
            // the exception propagates.
            try { look = await QueryAsync(hash, ct); }
            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
            { look = Unavailable(hash, "공급자 응답을 검증하지 못했습니다. 조회 실패는 안전 판정이 아닙니다."); runtime.Store.Audit("threat-intel", "lookup.unavailable", hash, ex.GetType().Name); }
            // Failures are cached too, so a failing hash is not retried until its two-minute
            // expiry passes.
            runtime.Store.SetValue(cacheKey, ApiRuntime.Serialize(look));
            runtime.Store.Audit("threat-intel", "lookup.completed", hash, look.Status);
            results.Add(look);
        }
        return results;
    }

    /// <summary>
    /// The key changes with the UTC date, so the count restarts each day; a missing or unparsable
    /// value counts as 0.
    /// </summary>
    public int UsedToday()
    {
        var raw = runtime.Store.GetValue("ti.virustotal.budget." + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"));
        return int.TryParse(raw, out var value) ? value : 0;
    }

    /// <summary>
    /// Under runtime.Sync it checks consent, configuration and the limit again, then increments,
    /// making read-increment-write atomic for callers sharing that lock. Example: at 59 it writes
    /// 60 and returns true; the next call sees 60 and returns false.
    /// </summary>
    private bool ReserveQuery()
    {
        lock (runtime.Sync)
        {
            var used = UsedToday();
            if (!runtime.Store.GetSettings().CloudConsent || !runtime.ThreatIntelConfigured || used >= DailyLimit) return false;
            runtime.Store.SetValue("ti.virustotal.budget." + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"), (used + 1).ToString());
            return true;
        }
    }

    private async Task<ThreatMatch> QueryAsync(string hash, CancellationToken ct)
    {
        // Checked again because the hash is placed in the request URL.
        if (!Sha256.IsMatch(hash)) throw new InvalidDataException("Invalid file hash.");
        // Cancels on the caller's token or after 10 seconds, covering both the header wait and the
        // body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        ct = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://www.virustotal.com/api/v3/files/" + hash);
        request.Headers.Add("x-apikey", runtime.ThreatIntelApiKey);
        // Reading headers first lets the body be streamed so the size cap applies during the read.
        using var response = await (client ?? DefaultClient).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 becomes no_record, cached for one hour.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new ThreatMatch { Provider = "VirusTotal", Status = "no_record", Indicator = hash,
                SourceReference = Source(hash) + " · 공급자에 일치하는 파일 기록 없음. 안전 판정 아님.",
                QueriedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
        // Other non-success codes throw, and LookupAsync turns that into an unavailable result.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream(); var buffer = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            // Stops before writing a chunk that would take the body past 262144 bytes.
            if (body.Length + read > 256 * 1024) throw new InvalidDataException("Threat report exceeds size limit.");
            body.Write(buffer, 0, read);
        }
        return ParseReport(hash, Encoding.UTF8.GetString(body.ToArray()), DateTimeOffset.UtcNow);
    }

    public static ThreatMatch ParseReport(string hash, string json, DateTimeOffset now)
    {
        // The length limit counts characters, matching the byte cap in QueryAsync for ASCII
        // bodies.
        if (!Sha256.IsMatch(hash) || json.Length > 256 * 1024) throw new InvalidDataException("Invalid threat report.");
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement.GetProperty("data");
        // The report must describe a file whose id equals the hash, ignoring case.
        if (root.GetProperty("type").GetString() != "file" ||
            !string.Equals(root.GetProperty("id").GetString(), hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Threat report indicator mismatch.");
        var attrs = root.GetProperty("attributes");
        var analyzedAt = DateTimeOffset.FromUnixTimeSeconds(attrs.GetProperty("last_analysis_date").GetInt64());
        var stats = attrs.GetProperty("last_analysis_stats");
        // A missing key counts as 0; a non-integer throws from GetInt32, and values outside
        // 0–10000 are rejected.
        int Count(string key)
        {
            var value = stats.TryGetProperty(key, out var property) ? property.GetInt32() : 0;
            if (value is < 0 or > 10000) throw new InvalidDataException("Invalid analysis counts.");
            return value;
        }
        var malicious = Count("malicious"); var suspicious = Count("suspicious");
        var coverage = malicious + suspicious + Count("harmless") + Count("undetected");
        // At least one engine must have reported, and the analysis date may be at most 5 minutes
        // after now.
        if (coverage is <= 0 or > 10000 || analyzedAt > now.AddMinutes(5)) throw new InvalidDataException("Invalid analysis coverage.");
        var current = analyzedAt >= now.AddDays(-7);
        // A report older than 7 days or from fewer than 10 engines is inconclusive; 5 or more
        // malicious is a match; any malicious or suspicious is conflicting; an all-clean result is
        // still inconclusive. Example: 3 malicious of 70, analysed 2 days ago, gives conflicting.
        var status = !current || coverage < 10 ? "inconclusive" : malicious >= 5 ? "malicious_match" : malicious > 0 || suspicious > 0 ? "conflicting" : "inconclusive";
        // A current report expires at the earlier of analysis+7 days and now+24 hours; a stale one
        // at now+24 hours. Example: analysed 6.5 days ago, it expires in 12 hours.
        var expires = current && analyzedAt.AddDays(7) < now.AddHours(24) ? analyzedAt.AddDays(7) : now.AddHours(24);
        return new ThreatMatch { Provider = "VirusTotal", Indicator = hash, Status = status, QueriedAt = now, ExpiresAt = expires,
            SourceReference = $"{Source(hash)} · 악성 분류 {malicious}/{coverage}, 의심 {suspicious}; 공급자 분석 {analyzedAt:O}. " +
                (current ? "" : "분석 정보가 7일 이상 경과했습니다. ") + "엔진 분류의 해시 일치만 표시합니다. 장치 감염 확정 또는 안전 보증이 아닙니다." };
    }

    private static string Source(string hash) => "https://www.virustotal.com/gui/file/" + hash;
    /// <summary>
    /// Unavailable entries expire after two minutes, so cached failures are retried soon.
    /// </summary>
    private static ThreatMatch Unavailable(string indicator, string reason) =>
        new() { Provider = "VirusTotal", Status = "unavailable", Indicator = indicator, SourceReference = reason, QueriedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2) };
}
