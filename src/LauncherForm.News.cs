namespace SysaNia;

/// <summary>The Telegram news feed and the announcements panel.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string TelegramPreviewUrl = LauncherEndpoint.Url("https://t.me/s/allalia");
    private static readonly HttpClient TelegramClient = CreateTelegramClient();
    private static readonly string SeenAnnouncementPath = Path.Combine(LauncherData, "seen-announcements.txt");
    private bool newsLoading;

    // Placeholders until the news issue is done.
    private Button MakeAnnouncementCard(FoxAnnouncement item) => new();
    private static bool IsNamedStatus(string? value) => true;
    private void AddSeenAnnouncement(FoxAnnouncement item) { }
    private Task ShowBestFoxPanelAsync(string key) => Task.CompletedTask;
    private Task<GameServerMetrics> ServerStats() => Task.FromResult(new GameServerMetrics(0, 0, false));
    private Task RefreshServerSceneAsync(Action<GameServerMetrics> applyReadout, Action<string, GameServerMetrics> statusLiveState) => Task.CompletedTask;
}
