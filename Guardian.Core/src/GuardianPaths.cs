namespace Guardian.Core;

// Shared path constants and configurable roots. StateDir, ProgramDir and
// HostsFile are settable so they can be redirected at another directory
// instead of the real %ProgramData% tree.
public static class GuardianPaths
{
public const string MarkStart = "# === GUARDIAN START - managed by app.bradeno.guardian, do not edit ===";
public const string MarkEnd = "# === GUARDIAN END ===";

public const string ServiceName = "GuardianService";
public const string PipeName = "app.bradeno.guardian.pipe";
public const int ProtocolVersion = 1;

public static string StateDir { get; set; } =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Guardian");
public static string ProgramDir { get; set; } =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Guardian");
public static string HostsFile { get; set; } =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

public static string MasterList => Path.Combine(StateDir, "master-blocklist.txt");
public static string CuratedList => Path.Combine(StateDir, "curated-blocklist.txt");
public static string AdList => Path.Combine(StateDir, "ad-blocklist.txt");
public static string Exceptions => Path.Combine(StateDir, "exceptions.txt");
public static string Additions => Path.Combine(StateDir, "blocklist.md");
public static string Retracted => Path.Combine(StateDir, "retracted.txt");
public static string RetractedStamp => Path.Combine(StateDir, "retracted.refreshed");
public static string UserAdded => Path.Combine(StateDir, "user-added.txt");
public static string BlockedAppsAdditions => Path.Combine(StateDir, "blocked-apps.txt");
public static string BlockedAppsEnforced => Path.Combine(StateDir, "blocked-apps.enforced");
public static string AppExceptions => Path.Combine(StateDir, "app-exceptions.txt");
public static string PartnerHash => Path.Combine(StateDir, "partner.hash");
public static string RecoveryHash => Path.Combine(StateDir, "recovery.hash");
public static string PartnerPending => Path.Combine(StateDir, "partner.pending");
public static string PartnerLocalOk => Path.Combine(StateDir, "partner.localok");
public static string PartnerTransfer => Path.Combine(StateDir, "partner.transfer");
public static string UnlockRequest => Path.Combine(StateDir, "unlock-request");
public static string PausedUntil => Path.Combine(StateDir, "paused.until");
public static string RemovalState => Path.Combine(StateDir, "removal.state");
public static string RemovalActed => Path.Combine(StateDir, "removal.acted");
public static string AdBlockState => Path.Combine(StateDir, "adblock.state");
public static string Config => Path.Combine(StateDir, "guardian.conf.json");
public static string DohResolvers => Path.Combine(StateDir, "doh-resolvers.txt");
public static string SafeSearchMap => Path.Combine(StateDir, "safesearch-map.txt");
public static string YouTubeMap => Path.Combine(StateDir, "youtube-restrict.txt");
public static string RedirectedNics => Path.Combine(StateDir, "redirected-nics.txt");
public static string DnsOriginal => Path.Combine(StateDir, "dns-original.txt");
public static string DnsFilterState => Path.Combine(StateDir, "dns-filter.state");
public static string EngineModeRemote => Path.Combine(StateDir, "engine-mode.remote");
public static string EngineModeNow => Path.Combine(StateDir, "engine-mode");
public static string AiAgentsState => Path.Combine(StateDir, "ai-agents.state");
public static string CuratedStamp => Path.Combine(StateDir, "curated.refreshed");
public static string Log => Path.Combine(StateDir, "guardian.log");
public static string BlockPageHtml => Path.Combine(StateDir, "blocked.html");
public static string CaDir => Path.Combine(StateDir, "ca");
public static string CaCert => Path.Combine(CaDir, "guardian-ca.crt");
public static string CaKey => Path.Combine(CaDir, "guardian-ca.pfx");
}
