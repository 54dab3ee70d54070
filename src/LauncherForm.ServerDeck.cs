/*
 * Keeps the launcher's live pages and server deck current: it rewrites the security and account
 * pages from the detector, consent and account state, loads the Steam avatar, and sends a presence
 * ping on a timer. It also asks the player in a dialog whether a process list may be sent, and
 * builds and lays out the server cards. A published server catalog is read first from its cache
 * file, then fetched from the panel on a timer. AcceptCatalog validates and stores each new body,
 * and accepted fetched bodies are written back to the cache. The catalog, its raw body, the live
 * statuses keyed by address and query port, and the order of serverCards are shared by these
 * methods; each timer starts on Shown and is disposed on FormClosed.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Only the open page is written: the security text first, then the method returns unless the
    /// account page and its labels exist. RefreshAccountStatusAsync calls it every timer tick.
    /// </summary>
    void UpdateLiveSections()
    {
        if (IsDisposed) return;
        if (activeSection == "security" && securityInfo != null)
        {
            // The stored choice is read again on every call, and it shows as accepted only while
            // its consent revision equals the current policy's.
            var verifiedUtc = activeDetector?.LastCheck; var privacy = LauncherPrivacy.Load(steamId.Text);
            securityInfo.Text = antiCheatStatus.Text +
                $"\n\nАвторизация: {(currentGuardClient?.ActiveToken == null ? "нет активной сессии" : "подключена")}\n" +
                $"Версия защиты: {LocalVersionText}\nБаза: {activeDetector?.DatabaseVersion ?? "—"}\n" +
                $"Последняя завершённая проверка: {verifiedUtc?.ToLocalTime().ToString("G") ?? "—"}\n" +
                $"Игровой клиент: {(IsGameRunning() ? "запущен" : "не запущен")}\n" +
                $"Разрешение: {(privacy?.Accepted == true && privacy.ConsentRevision == privacyPolicy.ConsentRevision ? "принято" : "не подтверждено")}\n" +
                accountStatus.Text;
        }
        if (activeSection != "account" || accountInfo is null)
            return;
        bool hasSteam = LauncherPrivacy.ValidSteam(steamId.Text);
        // A picture loaded for a different Steam ID is removed and disposed, so the old profile's
        // avatar is never shown beside the new ID.
        if (avatarFor != steamId.Text && steamAvatar?.Image is { } staleAvatar)
        { steamAvatar.Image = null; staleAvatar.Dispose(); }
        string profileName = string.IsNullOrWhiteSpace(displaySteamName) ? "Профиль не выбран" : displaySteamName;
        if (accountSteamName!.Text != profileName) steamAvatar?.Invalidate();
        accountSteamName!.Text = profileName;
        accountSteamId!.Text = hasSteam ? steamId.Text : "—";
        accountSteamOnline!.Text = steamState.Text;
        accountSteamOnline.ForeColor = steamState.ForeColor;
        accountCopy!.Visible = hasSteam;
        // ReadSteamAvatarAsync sets avatarFor and nextAvatarRefresh before its first await, so the
        // once-a-second calls here do not start a second load while one is running.
        if (hasSteam && !previewMode && (avatarFor != steamId.Text || DateTimeOffset.UtcNow >= nextAvatarRefresh))
            _ = ReadSteamAvatarAsync();
        // Clearing avatarFor makes the next valid ID count as a new profile, so its cached avatar
        // is shown first.
        if (!hasSteam) avatarFor = "";
        var account = currentAccount;
        // The prefix must match the one ShowAccountStatus writes. For example, "● Статус аккаунта
        // · на проверке" becomes "На проверке". An empty status (no request finished yet) becomes
        // "Проверяем аккаунт".
        string raw = hasSteam ? accountStatus.Text.Replace("● Статус аккаунта · ", "") : "Войдите в Steam";
        accountGateStatus!.Text = string.IsNullOrEmpty(raw) ? "Проверяем аккаунт" : char.ToUpperInvariant(raw[0]) + raw[1..];
        accountGateStatus.ForeColor = hasSteam ? accountStatus.ForeColor : Muted;
        // Reason and dates appear only for a block. A clear account gets an empty line, and review
        // gets its own line. Any other status, or no answer at all, gets the waiting line.
        accountInfo!.Text = !hasSteam ? "Лаунчер проверит статус доступа после входа в Steam." :
            account?.Status is "permanent" or "temporary"
            ? $"Причина: {account.Reason ?? "доступна после подтверждения аккаунта"}\nВыдана: {account.IssuedUtc?.LocalDateTime.ToString("g") ?? "—"}\nОкончание: {account.ExpiresUtc?.LocalDateTime.ToString("g") ?? "—"}"
            : account?.Status == "clear" ? ""
            : account?.Status == "review" ? "Администрация проверяет аккаунт."
            : "Статус появится после ответа панели FOXGuard.";
    }
    /// <summary>
    /// For a new profile the avatar cached by Steam is shown at once, then the online copy replaces
    /// it. A failed or empty download is retried after a minute; a successful one is refreshed
    /// after ten minutes.
    /// </summary>
    async Task ReadSteamAvatarAsync()
    {
        string steam = steamId.Text;
        if (steamAvatar is null || !LauncherPrivacy.ValidSteam(steam)) return;
        bool newProfile = avatarFor != steam;
        avatarFor = steam; nextAvatarRefresh = DateTimeOffset.UtcNow.AddMinutes(1);
        if (newProfile  && SteamAvatarLoader.ReadCached(GetSteamPath(), steam) is { } cached)
            SetProfileAvatar(cached);
        Bitmap? image = await SteamAvatarLoader.ReadOnlineAsync(steam);
        if (image is null) return;
        // The download is dropped and disposed if the form closed or the Steam ID changed while it
        // ran, because no control took ownership of it.
        if (IsDisposed || steamAvatar.IsDisposed || steamId.Text != steam || avatarFor != steam) { image.Dispose(); return; }
        SetProfileAvatar(image);
        nextAvatarRefresh = DateTimeOffset.UtcNow.AddMinutes(10);
    }
    /// <summary>
    /// The box takes ownership of the new image; the previous one is disposed only after it is
    /// replaced, so the box never holds a disposed image.
    /// </summary>
    void SetProfileAvatar(Image image)
    {
        Image? old = steamAvatar!.Image; steamAvatar.Image = image; old?.Dispose();
    }
    void BindLauncherPresence()
    {
        presenceTimer.Tick += async (_, _) => await SendPresenceAsync();
        Shown += async (_, _) => { presenceTimer.Start(); await SendPresenceAsync(); };
        FormClosed += (_, _) => presenceTimer.Dispose();
    }
    async Task SendPresenceAsync()
    {
        // The response is disposed unread. Network errors and timeouts are ignored, and the next
        // timer tick tries again.
        try { using var response = await PresenceHttp.PostAsJsonAsync(LauncherEndpoint.Url("https://game-panel.example/panel/api/client/launcher-presence"), new { sessionId = presenceId }); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }
    }
    /// <summary>
    /// Resolves true only when the player clicks the allow button while the game still runs under
    /// the same session PID and the token is not cancelled. The dialog is built on the UI thread
    /// through BeginInvoke and shown non-modally, so a background caller is not blocked.
    /// </summary>
    Task<bool> ConfirmProcessInventoryAsync(int gamePid, CancellationToken ct)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // With no usable window or an already cancelled token, the answer is false without asking
        // the player.
        if (IsDisposed || Disposing || ct.IsCancellationRequested) return Task.FromResult(false);
        try { BeginInvoke(() =>
        {
            if (IsDisposed || Disposing || ct.IsCancellationRequested) { done.TrySetResult(false); return; }
            var dialog = new Form { Text = "FOX GUARD · Запрос списка процессов", Icon = Icon, BackColor = Background, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 237), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            AddLabel(dialog, "Передать список процессов?", 20, 17, 518, 42, 18, FontStyle.Bold, Color.White);
            AddLabel(dialog, "Администратор запросил имена и PID запущенных программ. При разрешении список будет виден в закрытой панели две минуты. Отказ не влияет на доступ к игре.", 20, 70, 518, 99, 11, FontStyle.Regular, Muted).AutoEllipsis = false;
            var deny = MakeButton("Отказаться", 242, 175, 134, 41, SurfaceRaised, Color.White); var allow = MakeButton("Передать", 387, 175, 149, 41, FoxOrange, Color.Black);
            var expiry = DateTimeOffset.UtcNow.AddSeconds(68);
            // Each second the dialog closes itself on cancellation, on game exit, when the session
            // moves to another PID, or after 68 seconds.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 }; timer.Tick += (_, _) => { if (ct.IsCancellationRequested || !IsGameRunning() || (antiCheatSessionPid != gamePid || DateTimeOffset.UtcNow >= expiry)) dialog.Close(); };
            deny.Click += (_, _) => dialog.Close();
            allow.Click += (_, _) => { done.TrySetResult(!ct.IsCancellationRequested && IsGameRunning() && antiCheatSessionPid == gamePid); dialog.Close(); };
            // Closing always offers false. After a click on allow that offer is ignored, because
            // TrySetResult keeps only the first result.
            dialog.FormClosed += (_, _) => { timer.Dispose(); done.TrySetResult(false); };
            dialog.Controls.AddRange(new Control[] { deny, allow });
            dialog.Show(this); timer.Start(); }); }
        catch (InvalidOperationException) { done.TrySetResult(false); }
        // WaitAsync ends the wait with cancellation as soon as the token fires, even while the
        // dialog is still open.
        return done.Task.WaitAsync(ct);
    }
    /// <summary>
    /// A card rendered without a deck is added to the form and to serverCards, which
    /// PlaceServerDeck lays out by index. A card rendered for a deck goes into that deck only.
    /// </summary>
    ServerCardView RenderServerCard(string category, string title, string description, string address, string projectKey, string projectUrl, Label status, Label folder, Button play, string profile, string launchTitle, Control? deck = null, bool ranked = false)
    {
        // The first three cards rendered get the wide style and the gold category colour; a card
        // of the published deck gets them from its rank.
        bool wide = deck is null ? serverCards.Count < 3 : ranked;
        var card = SceneCard(246, 165, wide);
        var categoryLabel = AddLabel(card, category, 14, 14, 133, 22, 9, FontStyle.Bold, wide ? TopRankGold : Color.FromArgb(255, 184, 125));
        var nameLabel = AddLabel(card, title, 14, 38, 218, 30, 14, FontStyle.Bold, Color.White);
        var descriptionLabel = AddLabel(card, description, 15, 67, 216, 18, 8.5f, FontStyle.Regular, Muted);
        var partner = MakeButton("Группа ↗", 156, 10, 76, 26, SurfaceRaised, Color.FromArgb(255, 209, 184), GuardGlyph.Group);
        partner.Font = new Font(GuardFont, 9, FontStyle.Bold); partner.AccessibleName = "Группа проекта " + title;
        // The project link is looked up in the server links at click time, and the card's own URL
        // is used when no entry matches projectKey.
        partner.Click += (_, _) => OpenGuardLink(ReadServerLinks().FirstOrDefault(server => server?.Id == projectKey)?.ProjectUrl ?? projectUrl);
        var copy = MakeButton(address, 14, 87, 218, 23, SurfaceRaised, Color.White);
        copy.Font = new Font("Consolas", 9);
        copy.TextAlign = ContentAlignment.MiddleLeft;
        copy.Padding = new Padding(7, 0, 0, 0);
        copy.AccessibleName = "Копировать адрес " + address;
        copy.Click += (_, _) => CopyServerAddress(address);
        status.SetBounds(14, 111, 110, 19); status.Font = new Font(GuardFont, 8, FontStyle.Bold); status.ForeColor = Muted; status.BackColor = Color.Transparent; status.AutoEllipsis = true;
        status.Text = "◌ " + Tr("Проверка…");
        folder.SetBounds(128, 111, 104, 19); folder.Font = new Font(GuardFont, 8.5f); folder.AutoEllipsis = true; folder.BackColor = Color.Transparent; folder.TextAlign = ContentAlignment.TopRight;
        var pick = MakeButton("Папка", 14, 132, 72, 27, SurfaceRaised, Color.White, GuardGlyph.Folder);
        pick.Font = new Font(GuardFont, 9, FontStyle.Bold); pick.AccessibleName = "Выбрать папку игры для " + title;
        pick.Click += (_, _) => SelectGameFolder(profile);
        if (play is GuardButton primary) primary.Glyph = GuardGlyph.Play;
        play.Text = "Играть"; play.SetBounds(94, 132, 138, 27);
        play.BackColor = FoxOrange; play.ForeColor = Color.FromArgb(32, 16, 10); play.UseVisualStyleBackColor = false; play.FlatStyle = FlatStyle.Flat; play.FlatAppearance.BorderSize = 0;
        play.Cursor = Cursors.Hand; play.Font = new Font(GuardFont, 10, FontStyle.Bold); play.Tag = address; play.AccessibleName = $"Подключиться к {title}, {address}";
        play.Click += (_, _) => {
            // With no folder set, the player is asked for one; the second lookup sees that choice.
            // A cancelled pick leaves no folder, so nothing launches.
            if (GetClientDirectory(profile) is null) SelectGameFolder(profile);
            if (GetClientDirectory(profile) is { } directory) LaunchGame(address, launchTitle, directory, GetClientExecutableName(profile));
        };
        card.Controls.AddRange(new Control[] { partner, copy, status, folder, pick, play });
        var view = new ServerCardView(card, categoryLabel, nameLabel, descriptionLabel, folder, partner, play);
        if (deck is null) { Controls.Add(card); serverCards.Add(view); } else deck.Controls.Add(card);
        return view;
    }
    /// <summary>
    /// The first three cards share a three-column row at y 190, and later cards use two columns at
    /// y 365; the gap between columns is 13.
    /// </summary>
    void PlaceServerDeck(bool wide)
    {
        int width = wide ? 1144 : 764;
        if (navHero != null) SetDesignBounds(navHero, new Rectangle(212, 72, width, 104));
        for (int i = 0; i < serverCards.Count; i++)
        {
            var card = serverCards[i];
            bool podium = i < 3;
            int column = podium ? i : i - 3;
            int columns = podium ? 3 : 2;
            int total = width - (columns - 1) * 13;
            // Integer division spreads the remainder so the widths add up to the row exactly. For
            // width 1144 and three columns, total is 1118 and the widths are 372, 373 and 373. For
            // width 764 all three are 246.
            int columnWidth = (column + 1) * total / columns - column * total / columns;
            PlaceServerCard(card, new Rectangle(212 + column * total / columns + column * 13, podium ? 190 : 365, columnWidth, 165));
        }
        ApplyResponsiveLayout();
    }
    /// <summary>
    /// The left-anchored parts keep their offsets, while the widths and the group button's position
    /// follow the card width. At width 246 the group button lands at x 156, where RenderServerCard
    /// first put it.
    /// </summary>
    void PlaceServerCard(ServerCardView card, Rectangle bounds)
    {
        int columnWidth = bounds.Width;
        SetDesignBounds(card.Panel, bounds);
        SetDesignBounds(card.Category, new Rectangle(14, 14, columnWidth - 104, 22));
        SetDesignBounds(card.Group, new Rectangle(columnWidth - 90, 10, 76, 26));
        SetDesignBounds(card.Title, new Rectangle(14, 38, columnWidth - 28, 30));
        SetDesignBounds(card.Description, new Rectangle(15, 67, columnWidth - 30, 18));
        SetDesignBounds(card.Folder, new Rectangle(128, 111, columnWidth - 142, 19));
        SetDesignBounds(card.Play, new Rectangle(94, 132, columnWidth - 108, 27));
    }
    void SetDesignBounds(Control control, Rectangle bounds)
    {
        // For a control tracked in responsiveLayout, only its stored design rectangle changes here
        // and its second value is kept; any other control is moved at once.
        if (responsiveLayout.TryGetValue(control, out var original)) responsiveLayout[control] = (bounds, original.Item2);
        else control.Bounds = bounds;
    }
    void BindLauncherCatalog(Panel partnerCards)
    {
        // The deck stays hidden until a catalog is accepted. Preview mode stops before any file,
        // network or timer work.
        legacyPartnerCards = partnerCards;
        managedServerDeck = new SceneDeck(serverScene) { Bounds = new Rectangle(212, 190, 764, 340), WrapContents = true, AutoScroll = true,
            FlowDirection = FlowDirection.LeftToRight, BackColor = Background, Visible = false };
        managedServerDeck.SizeChanged += (_, _) => RenderManagedDeck();
        Controls.Add(managedServerDeck);
        if (previewMode) return;
        try
        {
            // A cache under 160,000 bytes is read at once, so the published deck can appear before
            // the first fetch finishes.
            if (File.Exists(ServerCatalogCache) && new FileInfo(ServerCatalogCache).Length < 160_000)
                AcceptCatalog(File.ReadAllText(ServerCatalogCache));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        serverCatalogTimer.Tick += async (_, _) => await RefreshManagedCatalogAsync();
        Shown += async (_, _) => { serverCatalogTimer.Start(); await RefreshManagedCatalogAsync(); };
        FormClosed += (_, _) => serverCatalogTimer.Dispose();
    }
    async Task RefreshManagedCatalogAsync()
    {
        // The flag keeps the timer and the Shown handler from running two fetches at the same
        // time.
        if (fetchingManagedCatalog || IsDisposed) return;
        fetchingManagedCatalog = true;
        try
        {
            string body = await ServerCatalogHttp.GetStringAsync(LauncherEndpoint.Url("https://game-panel.example/panel/api/public/launcher-servers"));
            if (IsDisposed) return;
            bool accepted = AcceptCatalog(body);
            // After a new body is accepted it equals managedCatalogBody, so this branch runs for
            // unchanged and newly accepted bodies; a rejected new body leaves the heartbeat time
            // alone.
            if (body == managedCatalogBody) { managedHeartbeatFetchedUtc = DateTimeOffset.UtcNow; PaintManagedStatuses(); }
            if (!accepted) return;
            // The body goes to a temp file with a unique name and is then moved over the cache, so
            // the cache file is replaced whole. If the write or move fails, finally deletes the
            // leftover temp file.
            string directory = Path.GetDirectoryName(ServerCatalogCache)!, temp = ServerCatalogCache + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(directory);
            try { File.WriteAllText(temp, body); File.Move(temp, ServerCatalogCache, overwrite: true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException) { return; }
        finally { fetchingManagedCatalog = false; }
    }
    /// <summary>
    /// Returns true only for a new, valid body. A body identical to the current one returns false
    /// without parsing, and a JSON error from Deserialize reaches the callers' catch blocks.
    /// </summary>
    bool AcceptCatalog(string body)
    {
        if (body == managedCatalogBody) return false;
        var catalog = JsonSerializer.Deserialize<PublishedCatalog>(body, ServerCatalogJson);
        // One bad server rejects the whole catalog. The rules are: at most 40 servers, a revision
        // present, names of 1–80 characters and not blank, a valid address, one of the four
        // profiles, rank 1–3, and a badge of at most 48 characters.
        if (catalog?.Servers == null || catalog.Servers.Length > 40 || string.IsNullOrWhiteSpace(catalog.Revision) ||
            catalog.Servers.Any(server => server is null || string.IsNullOrWhiteSpace(server.Name) || server.Name.Length > 80 || !IsServerAddress(server.Address) ||
            server.Profile is not ("main" or "aim" or "133" or "116") || server.Rank is < 1 or > 3 || server.Badge?.Length > 48))
            return false;
        // Only a new revision rebuilds the deck; the same revision with a different body just
        // repaints the statuses.
        bool changedShape = managedCatalog == null || managedCatalog.Revision != catalog.Revision;
        var keys = catalog.Servers.Select(server => (server.Address, server.QueryPort)).ToHashSet();
        // Statuses are queried again only when the set of address and query-port pairs changes.
        // Live statuses for pairs no longer listed are removed first.
        bool needsStatuses = managedCatalog == null || !keys.SetEquals(managedCatalog.Servers.Select(server => (server.Address, server.QueryPort)));
        foreach (var key in managedLiveStatus.Keys.Where(key => !keys.Contains(key)).ToArray()) managedLiveStatus.Remove(key);
        managedCatalog = catalog; managedCatalogBody = body;
        if (changedShape) { UpdateManagedDeckVisibility(); RenderManagedDeck(); } else PaintManagedStatuses();
        // No status query starts before the window handle exists or in preview mode.
        if (needsStatuses && IsHandleCreated && !previewMode) _ = RefreshManagedStatusesAsync();
        return true;
    }
    void UpdateManagedDeckVisibility()
    {
        if (managedServerDeck == null || legacyPartnerCards == null) return;
        // Home and servers both show cards, and a published catalog replaces the built-in ones.
        // Partner cards show only on the full servers page when no catalog is loaded and
        // serversHavePartners is set.
        bool home = activeSection is "home" or "servers";
        bool full = activeSection == "servers";
        bool managed = managedCatalog != null;
        managedServerDeck.Visible = home && managed;
        legacyPartnerCards.Visible = full && !managed && serversHavePartners;
        foreach (var card in serverCards) card.Panel.Visible = home && !managed;
        if (!home) return;
        // The deck is 764×340 on home and 1144×430 on the servers page. The wide layout is used
        // only on the servers page, with a catalog or without partner cards.
        SetDesignBounds(managedServerDeck, new Rectangle(212, 190, full ? 1144 : 764, full ? 430 : 340));
        PlaceServerDeck(full && (managed || !serversHavePartners));
    }
}
