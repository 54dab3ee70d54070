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

    private static readonly string ServerCatalogCache = Path.Combine(LauncherData, "servers.json");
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

    /// <summary>The server-links file beside the exe; a missing or broken file gives none.</summary>
    private List<ServerLink?> ReadServerLinks()
    {
        try { return JsonSerializer.Deserialize<List<ServerLink?>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server-links.json")), ServerCatalogJson) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>The status label of each card in the published deck, by server key.</summary>
    private readonly List<((string Address, int QueryPort) Key, Label Status)> managedStatusLabels = new();

    /// <summary>
    /// One card per published server, best rank first, in the look of the built-in cards: as
    /// many columns as the deck's width holds at 236 px or more.
    /// </summary>
    private void RenderManagedDeck()
    {
        if (managedServerDeck is not { } deck || managedCatalog is not { } catalog) return;
        deck.SuspendLayout();
        foreach (Control old in deck.Controls.Cast<Control>().ToArray()) old.Dispose();
        foreach (var gone in originalControlTexts.Keys.Where(control => control.IsDisposed).ToArray()) originalControlTexts.Remove(gone);
        managedStatusLabels.Clear();
        int width = deck.Width - SystemInformation.VerticalScrollBarWidth, columns = Math.Max(1, width / 248);
        foreach (var server in catalog.Servers.OrderBy(server => server.Rank))
        {
            Label status = new(), folder = new();
            var view = RenderServerCard(server.Badge ?? server.Profile switch { "main" => "Основной", "aim" => "AIM", _ => "DEVBLOG " + server.Profile },
                server.Name, server.Description ?? "", server.Address, server.Id ?? "", server.ProjectUrl ?? "https://t.me/example_channel",
                status, folder, new GuardButton(), server.Profile, server.Name, deck, server.Rank == 1);
            PlaceServerCard(view, new Rectangle(0, 0, width / columns - 12, 165));
            // The texts are kept in Russian for the next language switch and shown in the current one.
            foreach (Control child in view.Panel.Controls)
                if (child != status && child != folder) { originalControlTexts[child] = child.Text; child.Text = Tr(child.Text); }
            // The folder label follows the profile's own folder label.
            var source = GetClientFolderLabel(server.Profile);
            EventHandler mirror = (_, _) => { folder.Text = source.Text; folder.ForeColor = source.ForeColor; };
            mirror(null, EventArgs.Empty);
            source.TextChanged += mirror; source.ForeColorChanged += mirror;
            folder.Disposed += (_, _) => { source.TextChanged -= mirror; source.ForeColorChanged -= mirror; };
            managedStatusLabels.Add(((server.Address, server.QueryPort), status));
        }
        deck.ResumeLayout(true);
        PaintManagedStatuses();
    }

    /// <summary>A server not queried yet shows the checking text.</summary>
    private void PaintManagedStatuses()
    {
        foreach (var (key, status) in managedStatusLabels)
            if (managedLiveStatus.TryGetValue(key, out var info)) SetServerStatus(status, info);
            else SetServerStatus(status, null, true);
    }

    /// <summary>Queries every published server on its address's host and its query port.</summary>
    private async Task RefreshManagedStatusesAsync()
    {
        if (previewMode || managedCatalog is not { } catalog) return;
        var keys = catalog.Servers.Select(server => (server.Address, server.QueryPort)).Distinct().ToArray();
        var results = await Task.WhenAll(keys.Select(key => RustServerQuery.QueryAsync(key.Address.Substring(0, key.Address.LastIndexOf(':')), key.QueryPort)));
        if (IsDisposed || managedCatalog is null) return;
        // A catalog accepted meanwhile has dropped the keys it no longer holds; their answers are not kept.
        var current = managedCatalog.Servers.Select(server => (server.Address, server.QueryPort)).ToHashSet();
        for (int i = 0; i < keys.Length; i++) if (current.Contains(keys[i])) managedLiveStatus[keys[i]] = results[i];
        PaintManagedStatuses();
    }

    private sealed record PublishedCatalog(string Revision, PublishedServer[] Servers);
    private sealed record PublishedServer(string? Id, string Name, string Address, int QueryPort, string Profile, int Rank, string? Badge, string? Description, string? ProjectUrl);
}
