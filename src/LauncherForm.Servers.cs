using System.Text.Json;

namespace SysaNia;

/// <summary>Game servers: addresses, live status, the published catalog, partner links and presence.</summary>
internal sealed partial class LauncherForm
{
    private const string ServerQueryHost = "play.foxrust.example";
    private const string RustVibeHost = "play.rustvibe.example";
    private const int MainServerQueryPort = 28016, AimServerQueryPort = 28026;
    private const int Devblog133GamePort = 28035, Devblog133QueryPort = 28036;
    private const int Devblog116GamePort = 28045, Devblog116QueryPort = 28046;
    private const int RustVibeGamePort = 28055;
    private const string ServerAddress = ServerQueryHost + ":28015";
    private const string AimServerAddress = ServerQueryHost + ":28025";
    private static readonly string Devblog133ServerAddress = $"{ServerQueryHost}:{Devblog133GamePort}";
    private static readonly string Devblog116ServerAddress = $"{ServerQueryHost}:{Devblog116GamePort}";
    private static readonly string RustVibeServerAddress = $"{RustVibeHost}:{RustVibeGamePort}";
    private const string RustVibeProjectUrl = "https://t.me/example_partner_channel";

    private static readonly string ServerCatalogCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX", "Launcher", "servers.json");
    private static readonly HttpClient ServerCatalogHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions ServerCatalogJson = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient PresenceHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string presenceId = Guid.NewGuid().ToString("N");
    private readonly System.Windows.Forms.Timer presenceTimer = new() { Interval = 60_000 };
    private readonly System.Windows.Forms.Timer serverCatalogTimer = new() { Interval = 120_000 };
    private PublishedCatalog? managedCatalog;
    private string? managedCatalogBody;
    private DateTimeOffset? managedHeartbeatFetchedUtc;
    private readonly Dictionary<(string Address, int QueryPort), RustServerInfo?> managedLiveStatus = new();
    private bool fetchingManagedCatalog;
    private SceneDeck? managedServerDeck;
    private Panel? legacyPartnerCards;
    private bool serversHavePartners;

    /// <summary>A host name or IPv4 address, a colon and a port from 1 to 65535.</summary>
    private static bool IsServerAddress(string? address) =>
        address is not null && System.Text.RegularExpressions.Regex.Match(address, @"^(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)*[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?:(?<port>\d{1,5})$") is { Success: true } match
        && int.Parse(match.Groups["port"].Value) is >= 1 and <= 65535;

    /// <summary>Gathers the address of every play button (the Tag RenderServerCard sets).</summary>
    private static void CollectPlayAddresses(Control parent, List<string> endpoints)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is GuardButton { Glyph: GuardGlyph.Play, Tag: string address }) endpoints.Add(address);
            CollectPlayAddresses(child, endpoints);
        }
    }

    private string GetPlayArguments(string address) => BuildGameStartInfo(clientPath, address).Arguments;

    // Placeholders until the servers issue is done.
    private List<ServerLink?> ReadServerLinks() => new();
    private void RenderManagedDeck() { }
    private void PaintManagedStatuses() { }
    private Task RefreshManagedStatusesAsync() => Task.CompletedTask;

    private sealed record PublishedCatalog(string Revision, PublishedServer[] Servers);
    private sealed record PublishedServer(string? Id, string Name, string Address, int QueryPort, string Profile, int Rank, string? Badge, string? Description, string? ProjectUrl);
}
