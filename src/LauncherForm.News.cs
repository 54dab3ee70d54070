namespace SysaNia;

/// <summary>The Telegram news feed and the announcements panel.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string TelegramPreviewUrl = LauncherEndpoint.Url("https://t.me/s/allalia");
    private static readonly HttpClient TelegramClient = CreateTelegramClient();
    private static readonly string SeenAnnouncementPath = Path.Combine(LauncherData, "seen-announcements.txt");
    private bool newsLoading;

    /// <summary>A listed announcement: its date and cleaned title; a click features it.</summary>
    private Button MakeAnnouncementCard(FoxAnnouncement item)
    {
        string? date = item.Date ?? item.PublishedUtc?.ToLocalTime().ToString("dd.MM.yyyy");
        Button card = MakeButton((date is null ? "" : date + "  •  ") + CleanAnnouncementText(item.Title ?? Tr("НОВОСТИ ПРОЕКТА")),
            0, 0, 318, 17, SurfaceRaised, Color.White);
        card.Font = new Font(GuardFont, 8);
        card.TextAlign = ContentAlignment.MiddleLeft;
        card.AutoEllipsis = true;
        card.Margin = new Padding(0, 0, 0, 1);
        card.Click += (_, _) =>
        {
            ShowAnnouncement(item, true);
            ClearAnnouncementPicture();
            if (!string.IsNullOrWhiteSpace(item.ImageUrl)) _ = LoadAnnouncementImageAsync(item.ImageUrl!);
        };
        return card;
    }

    /// <summary>
    /// Disposes and clears the picture for a new announcement; a load still running for an older
    /// one then drops its image.
    /// </summary>
    private void ClearAnnouncementPicture()
    {
        announcementPicture.Image?.Dispose();
        announcementPicture.Image = null;
        announcementImageLoads++;
    }

    /// <summary>The site's named announcement types, in any case.</summary>
    private static bool IsNamedStatus(string? value) =>
        value is not null && new[] { "Новость", "Объявление", "Технические работы" }.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>Records a listed item's id in the seen-file the notice reads; failures are ignored like there.</summary>
    private void AddSeenAnnouncement(FoxAnnouncement item)
    {
        if (string.IsNullOrWhiteSpace(item.Id)) return;
        try
        {
            if (File.Exists(SeenAnnouncementPath) && File.ReadAllLines(SeenAnnouncementPath).Contains(item.Id, StringComparer.Ordinal)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(SeenAnnouncementPath)!);
            File.AppendAllLines(SeenAnnouncementPath, new[] { item.Id! });
        }
        catch { }
    }

    /// <summary>
    /// The key is "Area:state". The one area the launcher has is its announcements panel, which is
    /// marked with the state (for assistive tools) and repainted; no other screen opens.
    /// </summary>
    private Task MarkPanelStateAsync(string key)
    {
        string[] parts = key.Split(new[] { ':' }, 2);
        if (parts[0] == "Announcements" && announcementPicture.Parent is { } panel)
        {
            panel.AccessibleDescription = parts.Length > 1 ? parts[1] : null;
            panel.Invalidate(true);
        }
        return Task.CompletedTask;
    }

    /// <summary>Players and slots of the project's own servers, summed over those that answered.</summary>
    private async Task<GameServerMetrics> ServerStats()
    {
        RustServerInfo?[] results = await Task.WhenAll(RustServerQuery.QueryAsync(ServerQueryHost, MainServerQueryPort),
            RustServerQuery.QueryAsync(ServerQueryHost, AimServerQueryPort), QueryDevblog133StatusAsync(), QueryDevblog116StatusAsync());
        RustServerInfo[] answered = results.OfType<RustServerInfo>().ToArray();
        return new GameServerMetrics(answered.Sum(info => info.Players), answered.Sum(info => info.MaxPlayers), answered.Length > 0);
    }

    /// <summary>Shows the online readout when any own server answered, else the checking state, and repaints the scene.</summary>
    private Task RefreshServerSceneAsync(GameServerMetrics metrics, Action<GameServerMetrics> applyReadout, Action<string, GameServerMetrics> statusLiveState)
    {
        if (IsDisposed) return Task.CompletedTask;
        if (metrics.Answered) applyReadout(metrics);
        else statusLiveState("П", metrics);
        InvalidateServerScene();
        return Task.CompletedTask;
    }

    /// <summary>A modal notice of a new announcement with a close button.</summary>
    private sealed class AnnouncementNoticeDialog : Form
    {
        public AnnouncementNoticeDialog(string title, string kind, string message, string? date)
        {
            Text = kind;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(480, 300);
            BackColor = Background;
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = FoxOrange });
            AddLabel(this, "●  " + kind.ToUpperInvariant(), 24, 20, 432, 22, 9, FontStyle.Bold, FoxOrange);
            AddLabel(this, title, 24, 46, 432, 52, 13, FontStyle.Bold, Color.White).AutoEllipsis = false;
            AddLabel(this, message, 24, 104, 432, 128, 9.5f, FontStyle.Regular, Muted).AutoEllipsis = false;
            if (date is not null) AddLabel(this, "Опубликовано: " + date, 24, 252, 260, 20, 8, FontStyle.Regular, Muted);
            Button close = MakeButton(Tr("Закрыть"), 336, 244, 120, 36, FoxOrange, Color.Black);
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);
            AcceptButton = CancelButton = close;
        }
    }
}
