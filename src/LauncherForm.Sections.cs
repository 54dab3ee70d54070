/*
 * Runs the anti-cheat session for a launched game process and builds the launcher's section pages.
 * StartAntiCheatSession stores the process in shared fields and creates an AntiCheatClient whose
 * status messages reach the UI through SetAntiCheatStatus. It then starts RunAntiCheatSessionAsync
 * without awaiting it; that method's finally block clears the shared fields only while they still
 * belong to its own session. BindSectionNavigation moves the sidebar's update controls into a
 * settings page, builds the other pages, and fills sectionContent. SelectSection uses that map to
 * show one entry's controls and hide every other mapped control.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Takes ownership of process. If another session's process is still alive, process is disposed
    /// at once. Otherwise it becomes rustProcess, and the previous rustProcess is disposed, so
    /// callers must not dispose it themselves.
    /// </summary>
    private void StartAntiCheatSession(Process process, bool manuallyDetected, string? address = null)
    {
        // A recorded session pid whose process is gone does not block a new session; the fields
        // below simply overwrite it.
        if (antiCheatSessionPid is { } existingSession && IsProcessAlive(existingSession))
        {
            process.Dispose();
            return;
        }
        // The old token source is cancelled before it is disposed, so a session loop still running
        // on it sees cancellation. Its finally block then finds antiCheatCancellation replaced and
        // leaves the new one alone.
        antiCheatCancellation?.Cancel();
        antiCheatCancellation?.Dispose();
        // The SteamID is captured once, so the client callbacks and the session keep the account
        // that was entered when the session began, even if the text box changes later.
        var currentSteam = steamId.Text;
        if (manuallyDetected)
        {
            // Only manually detected processes reload the stored privacy choice here; the volatile
            // write makes the new value visible to reads on other threads.
            Volatile.Write(ref privacyChoice,
                LauncherPrivacy.Load(currentSteam));
        }
        antiCheatCancellation = new CancellationTokenSource();
        antiCheatSessionPid = process.Id;
        runningGamePid = process.Id;
        rustProcess?.Dispose();
        rustProcess = process;
        SetAntiCheatStatus(Tr("● АНТИЧИТ: ОЖИДАЕТ СОГЛАСИЯ В ИГРЕ"),
            Color.FromArgb(255, 185, 104));
        if (manuallyDetected)
        {
            footer.Text = "Игра обнаружена. Подключаем античит…";
            footer.ForeColor = Color.FromArgb(103, 220, 151);
        }

        // These locals pin this session's pid and token source. The async run and its cleanup
        // compare against them, not against fields that a later session may replace.
        var sessionId = process.Id;
        var sessionCancellation = antiCheatCancellation;
        // Status messages containing the word "активен" are shown in green and all others in
        // amber; matching ignores case.
        var client = new AntiCheatClient(
            message => SetAntiCheatStatus(
                message,
                message.Contains("активен", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromArgb(103, 220, 151)
                    : Color.FromArgb(255, 185, 104)),
            () => ChoiceFor(currentSteam),
            ConfirmProcessInventoryAsync);
        currentGuardClient = client;
        currentGuardAddress = address;
        // A detector prepared in advance is used once: it moves into activeDetector and
        // preparedDetector is cleared, so the next session without a prepared one creates a fresh
        // ProcessDetection.
        var detector = preparedDetector ?? new ProcessDetection();
        activeDetector = detector;
        preparedDetector = null;
        // The task is discarded, so nothing here observes an exception from RunAsync; cleanup
        // depends on the finally block inside the method.
        _ = RunAntiCheatSessionAsync(client, sessionId, sessionCancellation, address,
            detector, currentSteam);
        // SetRunningGameWindowTitle stops this timer again once rustProcess is gone, exited or
        // unusable.
        gameTitleTimer.Start();
    }

    /// <summary>
    /// Awaits the client until it returns or throws. Cleanup then runs either way, keyed on the
    /// values this session captured at start.
    /// </summary>
    private async Task RunAntiCheatSessionAsync(AntiCheatClient client, int processId,
        CancellationTokenSource sessionCancellation, string? address,
        ProcessDetection detector, string currentSteam)
    {
        try
        {
            await client.RunAsync(currentSteam, processId, address, detector,
                sessionCancellation.Token);
        }
        finally
        {
            // Only the live session owns these shared fields.
            if (ReferenceEquals(currentGuardClient, client)) currentGuardClient = null;
            // Suppose session A (pid 100) ends after session B (pid 200) has started.
            // antiCheatSessionPid is 200, so A's cleanup skips this block and B's pid, game pid
            // and token source stay intact.
            if (antiCheatSessionPid == processId)
            {
                antiCheatSessionPid = null;
                if (runningGamePid == processId) runningGamePid = null;
                if (ReferenceEquals(antiCheatCancellation, sessionCancellation))
                {
                    antiCheatCancellation.Dispose();
                    antiCheatCancellation = null;
                }
            }
        }
    }

    /// <summary>
    /// Any exception, such as no process with that id, counts as not alive; the Process handle is
    /// released either way.
    /// </summary>
    internal static bool IsProcessAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each tick refreshes the cached process data, stops and releases the process once it has
    /// exited, and otherwise sets the main window's title.
    /// </summary>
    private void SetRunningGameWindowTitle()
    {
        if (rustProcess is null || IsDisposed)
        {
            gameTitleTimer.Stop();
            return;
        }

        try
        {
            // Process caches HasExited and MainWindowHandle state, so Refresh is needed for each
            // tick to see current values.
            rustProcess.Refresh();
            if (rustProcess.HasExited)
            {
                gameTitleTimer.Stop();
                rustProcess.Dispose();
                rustProcess = null;
                return;
            }

            // The handle stays zero until the game creates its main window, so early ticks do
            // nothing. Because the title is set on every tick, a title the game changes is set
            // back.
            var handle = rustProcess.MainWindowHandle;
            if (handle != IntPtr.Zero)
                SetWindowText(handle, "FOX GUARD");
        }
        catch (InvalidOperationException)
        {
            // This ends retitling but keeps rustProcess; only the exit path above disposes it and
            // clears the field.
            gameTitleTimer.Stop();
        }
        catch (Win32Exception)
        {
            // Elevated Rust may reject weaker process rights. The next tick retries.
        }
    }

    /// <summary>
    /// Runs the executable directly from its own folder with a connect argument. For example,
    /// "D:\Game\Client.exe" and "host:port" give working directory "D:\Game" and arguments
    /// "+connect host:port".
    /// </summary>
    internal static ProcessStartInfo BuildGameStartInfo(string executable,
        string address) => new()
    {
        FileName = executable,
        WorkingDirectory = Path.GetDirectoryName(executable)!,
        Arguments = "+connect " + address,
        UseShellExecute = false
    };

    /// <summary>
    /// Shows the splash only when the image exists in the client's plugins folder. Otherwise the
    /// method returns early, and startupReadyMarker and the overlay fields stay unchanged.
    /// </summary>
    private void ShowStartupOverlay(string selectedClientPath)
    {
        var root = Path.GetDirectoryName(selectedClientPath)!;
        var source = Path.Combine(root, "BepInEx", "plugins", "FOX_Startup.png");
        if (!File.Exists(source)) return;
        startupReadyMarker = Path.Combine(root, "BepInEx", "config",
            "fox-startup-ready.flag");
        // Any existing marker is deleted first, so a marker found afterwards was created after
        // this point; a failed delete is ignored and the launch continues.
        try { if (File.Exists(startupReadyMarker)) File.Delete(startupReadyMarker); }
        catch { /* launch still proceeds without a stale overlay cue */ }

        startupOverlay = new StartupSplashForm(source);
        startupOverlayStarted = DateTime.UtcNow;
        startupOverlay.Show();
        startupOverlay.BringToFront();
        // Pending window messages are pumped here so the splash paints before control returns to
        // the caller.
        System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>
    /// Can be called repeatedly: each member is stopped or closed, disposed and nulled only when it
    /// is still set.
    /// </summary>
    private void CloseStartupOverlay()
    {
        if (startupOverlayTimer is not null)
        {
            startupOverlayTimer.Stop();
            startupOverlayTimer.Dispose();
            startupOverlayTimer = null;
        }
        if (startupOverlay is not null)
        {
            startupOverlay.Close();
            startupOverlay.Dispose();
            startupOverlay = null;
        }
    }

    /// <summary>
    /// Reads runningGamePid. It is null when no game is recorded, and any lookup failure is also
    /// reported as not running.
    /// </summary>
    private bool IsGameRunning()
    {
        if (runningGamePid is not { } processId) return false;

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread the call posts itself back with BeginInvoke
    /// and returns, and the posted call checks disposal again before touching the label.
    /// </summary>
    private void SetAntiCheatStatus(string text, Color color)
    {
        if (IsDisposed || Disposing) return;
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(() => SetAntiCheatStatus(text, color));
                return;
            }
            antiCheatStatus.Text = Tr(text);
            antiCheatStatus.ForeColor = color;
        }
        catch
        {
            // The form may be closing while a background notification arrives.
        }
    }

    /// <summary>
    /// The glyph view is square: size is used for both width and height.
    /// </summary>
    private static GlyphView AddGlyph(Control parent, GuardGlyph glyph, int x, int y,
        int size)
    {
        var view = new GlyphView(glyph) { Bounds = new Rectangle(x, y, size, size) };
        parent.Controls.Add(view);
        return view;
    }

    private void BindSectionNavigation(Panel sidebar, Control hero, Panel summary, Panel news, Control? announcement)
    {
        (string Key, GuardGlyph Glyph, string Title)[] items =
        {
            ("home", GuardGlyph.Home, "Главная"), ("servers", GuardGlyph.Servers, "Серверы"),
            ("security", GuardGlyph.Security, "Античит"), ("account", GuardGlyph.Account, "Мой аккаунт"),
            ("news", GuardGlyph.News, "Новости проекта"),
            ("settings", GuardGlyph.Settings, "Настройки"),
            ("privacy", GuardGlyph.Privacy, "Политика"),
            ("support", GuardGlyph.Support, "Поддержка")
        };
        var settings = MakeSection("Настройки", "Игровые папки, ярлыки и обновления");
        // The sidebar's controls are copied to an array first, because moving a control to
        // settings or disposing it removes it from sidebar.Controls during the loop. Only the
        // update controls and a button whose text contains "ЯРЛЫК" survive; everything else is
        // disposed.
        foreach (var control in sidebar.Controls.Cast<Control>().ToArray())
        {
            if (control == updateCaption || control == updateConsole ||
                control == updateProgress || control == launcherUpdateButton ||
                control == downloadCheckerButton || control.Text.Contains("ЯРЛЫК",
                    StringComparison.OrdinalIgnoreCase))
                settings.Controls.Add(control);
            else control.Dispose();
        }
        // These bounds are in the settings panel's coordinates, below the folder buttons at y 91.
        launcherUpdateButton.SetBounds(22, 144, 218, 42);
        updateCaption.SetBounds(22, 194, 720, 25);
        updateProgress.SetBounds(22, 228, 670, 14);
        updateConsole.SetBounds(22, 278, 1052, 204); updateConsole.Font = new Font("Consolas", 10F);
        updateConsole.BorderStyle = BorderStyle.None; updateConsole.BackColor = Background;
        updateConsole.ForeColor = Muted;
        downloadCheckerButton.SetBounds(255, 144, 184, 42);
        settings.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Contains("ЯРЛЫК",
            StringComparison.OrdinalIgnoreCase))
            ?.SetBounds(452, 144, 185, 42);
        AddLabel(settings, "Журнал обновлений", 22, 249, 750, 26, 11, FontStyle.Bold, Color.White);
        (string Folder, string Label)[] folders =
                {
            ("main", "Основной клиент"), ("aim", "AIM"),
            ("133", "Devblog 133"), ("116", "Devblog 116"), ("116", "RUSTVIBE 116")
        };
        // Folder buttons are 181 pixels apart, so the fifth (i = 4) sits at x 746. Two entries
        // share the folder "116", so both of those buttons pick the same folder.
        for (var i = 0; i < folders.Length; i++)
        {
            var folder = folders[i];
            var button = MakeButton(folder.Label, 22 + i * 181, 91, 170, 37,
                SurfaceRaised, Color.White, GuardGlyph.Folder);
            button.Click += (_, _) => SelectGameFolder(folder.Folder);
            settings.Controls.Add(button);
        }
        sidebar.BackColor = Background;
        AddLabel(sidebar, "FOX GUARD", 16, 14, 170, 30, 14, FontStyle.Bold, FoxOrange);
        // Nav buttons are 49 pixels apart starting at y 54, so the eighth (support) is at y 397.
        // sectionButtons keeps them by key so SelectSection can highlight the active one.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var button = MakeButton(item.Title, 10, 54 + i * 49, 171, 41,
                Surface, Color.White, item.Glyph);
            button.Font = new Font(GuardFont, 9F, FontStyle.Bold);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(9, 0, 0, 0);
            button.AccessibleName = item.Key == "privacy" ? "Политика конфиденциальности" : item.Title;
            sidebar.Controls.Add(button);
            sectionButtons[item.Key] = button;
            // Each closure captures its own loop-local item, so every button selects its own key.
            button.Click += (_, _) => SelectSection(item.Key);
        }

        var partnerCard = TintedSceneCard(992, 72, 360, 458);
        Controls.Add(partnerCard);
        AddLabel(partnerCard, "Серверы партнёров", 20, 11, 320, 27, 14,
            FontStyle.Bold, Color.White);
        var partnerList = new FlowLayoutPanel
        {
            Bounds = new Rectangle(14, 47, 332, 395), FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true
        };
        partnerCard.Controls.Add(partnerList);
        // The partner card appears only when at least one partner card was added. Without partners
        // it is also left out of sectionContent, so SelectSection never shows it.
        serversHavePartners = FillPartnerList(partnerList);
        partnerCard.Visible = serversHavePartners;

        var security = MakeSection("Центр безопасности", "Состояние игровой сессии и разрешений");
        securityInfo = AddLabel(security, "", 25, 108, 1060, 375, 13, FontStyle.Regular, Color.White);
        var securityManage = MakeButton("Управление разрешениями", 22, 480, 250, 39, SurfaceRaised, Color.White);
        securityManage.Click += (_, _) => SelectSection("privacy");
        security.Controls.Add(securityManage);

        var account = MakeSection("Мой аккаунт", "Steam и статус входа на серверы FOX");
        account.Height = 425;
        var steamCard = Card(22, 103, 510, 295); var gateCard = Card(545, 103, 577, 295);
        steamCard.BackColor = gateCard.BackColor = Background;
        account.Controls.AddRange(new Control[] { steamCard, gateCard });
        AddGlyph(steamCard, GuardGlyph.Steam, 20, 16, 27);
        AddLabel(steamCard, "Профиль Steam", 55, 17, 425, 26, 14, FontStyle.Bold, Color.White);
        steamAvatar = new PictureBox
        {
            Bounds = new Rectangle(20, 61, 72, 72), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = SurfaceRaised
        };
        // With no avatar image, the paint handler draws the first text element of the display name
        // in upper case, or "S" when the name is blank. GetNextTextElement keeps surrogate pairs
        // and combining marks whole; "  ana" gives "A".
        steamAvatar.Paint += (_, args) =>
        {
            if (steamAvatar.Image is not null) return;
            var initial = string.IsNullOrWhiteSpace(displaySteamName) ? "S"
                : StringInfo.GetNextTextElement(displaySteamName.TrimStart()).ToUpperInvariant();
            using var font = new Font(GuardFont, 19F, FontStyle.Bold);
            TextRenderer.DrawText(args.Graphics, initial, font, steamAvatar.ClientRectangle,
                Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // The avatar image is disposed together with the picture box.
        steamAvatar.Disposed += (_, _) => steamAvatar.Image?.Dispose();
        steamCard.Controls.Add(steamAvatar);
        accountSteamName = AddLabel(steamCard, "", 106, 60, 384, 34, 18,
            FontStyle.Bold, Color.White);
        accountSteamOnline = AddLabel(steamCard, "", 108, 99, 382, 24, 10, FontStyle.Bold, Muted);
        AddLabel(steamCard, "SteamID64", 20, 150, 460, 22, 9.5F, FontStyle.Bold, Muted);
        accountSteamId = AddLabel(steamCard, "", 20, 177, 460, 29, 13, FontStyle.Regular, Color.White);
        accountCopy = MakeButton("Скопировать SteamID", 20, 227, 210, 42, SurfaceRaised, Color.White, GuardGlyph.Key);
        accountCopy.Font = new Font(GuardFont, 10F, FontStyle.Bold);
        accountCopy.Click += (_, _) => CopySteamId(); steamCard.Controls.Add(accountCopy);

        AddLabel(gateCard, "Доступ к серверам", 20, 17, 530, 26, 14, FontStyle.Bold, Color.White);
        accountGateStatus = AddLabel(gateCard, "", 20, 61, 537, 34, 13, FontStyle.Bold, Muted);
        accountInfo = AddLabel(gateCard, "", 20, 104, 537, 108, 11, FontStyle.Regular, Muted);
        accountInfo.UseCompatibleTextRendering = true;
        // With AutoEllipsis off, overflowing account text is clipped without a trailing ellipsis.
        accountInfo.AutoEllipsis = false;
        var accountSupport = MakeButton("Служба поддержки ↗", 20, 227, 224, 42, FoxOrange, Color.Black, GuardGlyph.Support);
        accountSupport.Font = new Font(GuardFont, 10F, FontStyle.Bold);
        accountSupport.Click += (_, _) => OpenGuardLink(SupportUrl); gateCard.Controls.Add(accountSupport);

        privacyPage = MakeSection("Политика конфиденциальности", "Версия документа и настройки согласия");
        privacyInfo = AddLabel(privacyPage, "", 22, 92, 1080, 34, 11, FontStyle.Regular, Muted);
        privacyText = MakePolicyText(privacyPolicy.Body);
        privacyText.SetBounds(22, 137, 1090, 315);
        privacyPage.Controls.Add(privacyText);
        var privacyManage = MakeButton("Изменить разрешения", 22, 473, 241, 42,
            FoxOrange, Color.Black);
        // Without a valid SteamID, only the footer message changes. Otherwise the handler
        // refreshes the policy, forces a new consent choice and then refills the page from
        // whatever LauncherPrivacy.Load now returns.
        privacyManage.Click += async (_, _) =>
        {
            if (!LauncherPrivacy.ValidSteam(steamId.Text))
            {
                footer.Text = "Войдите в Steam, чтобы изменить разрешения аккаунта.";
                return;
            }
            await RefreshPrivacyAsync();
            ConfirmPrivacy(steamId.Text, forceChoice: true);
            FillPrivacyPage();
        };
        privacyPage.Controls.Add(privacyManage);

        var support = MakeSection("Поддержка FOX GUARD",
            "Помощь с подключением, аккаунтом и обработкой данных");
        var supportButton = MakeButton("Открыть службу поддержки", 22, 105, 287, 45,
            FoxOrange, Color.Black, GuardGlyph.Support);
        supportButton.Click += (_, _) => OpenGuardLink(SupportUrl);
        var telegramButton = MakeButton("Telegram проекта", 327, 105, 216, 45, SurfaceRaised, Color.White);
        telegramButton.Click += (_, _) => OpenGuardLink("https://t.me/example_channel");
        support.Controls.AddRange(new Control[] { supportButton, telegramButton });
        BindSupportInbox(support);

        // The news panel takes the left part of the content area, leaving room for the partner
        // card at x 992.
        news.SetBounds(212, 72, 764, 551);
        newsItems.Height = 496;

        BindLauncherCatalog(partnerCard);

        // hero and managedServerDeck belong to both home and servers, so they stay visible when
        // switching between those two. The news section also shows the announcement when one was
        // passed in.
        var homeSection = new List<Control> { hero };
        homeSection.AddRange(serverCards.Select(card => card.Panel));
        homeSection.Add(managedServerDeck);
        homeSection.Add(summary);
        if (announcement is not null) homeSection.Add(announcement);
        sectionContent["home"] = homeSection.ToArray();
        var serverSection = serverCards.Select(card => card.Panel)
            .Prepend(hero).ToList();
        if (serversHavePartners) serverSection.Add(partnerCard);
        serverSection.Add(managedServerDeck);
        sectionContent["servers"] = serverSection.ToArray();
        sectionContent["news"] = announcement is null ? new[] { news } : new[] { news, announcement };
        sectionContent["security"] = new Control[] { security };
        sectionContent["account"] = new Control[] { account };
        sectionContent["privacy"] = new Control[] { privacyPage };
        sectionContent["settings"] = new Control[] { settings };
        sectionContent["support"] = new Control[] { support };
        // sectionInitialized is still false, so this first call runs even if activeSection already
        // holds "home".
        SelectSection("home");
    }

    /// <summary>
    /// Every section panel gets the same bounds, so only the visibility set by SelectSection keeps
    /// them from overlapping on screen.
    /// </summary>
    private Panel MakeSection(string title, string subtitle)
    {
        var panel = TintedSceneCard(212, 72, 1144, 551);
        AddLabel(panel, title, 22, 19, 1097, 40, 24, FontStyle.Bold, Color.White);
        AddLabel(panel, subtitle, 23, 62, 1070, 25, 11, FontStyle.Regular, Muted);
        Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// Filters the server links down to non-built-in entries that have a name, one of four known
    /// client profiles and a valid address, up to 40 of them. Each gets a card, and the method
    /// returns whether any card was added.
    /// </summary>
    private bool FillPartnerList(FlowLayoutPanel list)
    {
        string[] builtInIds = { "main", "aim", "133", "116", "rustvibe116" };
        var partnerServers = ReadServerLinks()
            .Where(item => item != null && !builtInIds.Contains(item.Id)
                && !string.IsNullOrWhiteSpace(item.Name)
                && item.ClientProfile is "main" or "aim" or "133" or "116"
                && IsServerAddress(item.Address)).Take(40).ToList();
        foreach (var server in partnerServers)
        {
            var card = Card(0, 0, 305, 103);
            card.BackColor = SurfaceRaised;
            card.Margin = new Padding(0, 0, 0, 9);
            var title = AddLabel(card, server.Name, 12, 8, 281, 23, 12, FontStyle.Bold, Color.White);
            title.AutoEllipsis = false;
            AddLabel(card, server.Address, 12, 35, 281, 21, 10, FontStyle.Regular, Muted);
            var group = MakeButton("Группа ↗", 12, 63, 126, 31,
                Background, Color.White, GuardGlyph.Group);
            // When a server has no project link, the button opens the project's own channel link.
            group.Click += (_, _) => OpenGuardLink(server.ProjectUrl ?? "https://t.me/example_channel");
            var play = MakeButton("Играть", 147, 63, 146, 31, FoxOrange, Color.Black, GuardGlyph.Play);
            // If the profile has no client directory yet, SelectGameFolder is called and the
            // directory is read again; the game launches only when a directory is now known.
            play.Click += (_, _) =>
            {
                string profile = server.ClientProfile;
                if (GetClientDirectory(profile) is null) SelectGameFolder(profile);
                var root = GetClientDirectory(profile);
                if (root != null) LaunchGame(server.Address, server.Name, root, GetClientExecutableName(profile));
            };
            card.Controls.AddRange(new Control[] { group, play });
            list.Controls.Add(card);
        }
        return partnerServers.Count > 0;
    }

    /// <summary>
    /// Ignores unknown keys, a disposed form, and a reselect of the active section once the first
    /// selection has run.
    /// </summary>
    private void SelectSection(string key)
    {
        if (!sectionContent.TryGetValue(key, out var visible) || IsDisposed ||
            sectionInitialized && activeSection == key)
            return;

        sectionInitialized = true;
        activeSection = key;
        var visibleSet = visible.ToHashSet();
        SuspendLayout();
        // Distinct sets each control once, even when it belongs to several sections; it ends
        // visible if the chosen section lists it. Layout is suspended so these changes are applied
        // in a single pass.
        foreach (var control in sectionContent.Values.SelectMany(x => x).Distinct())
            control.Visible = visibleSet.Contains(control);
        foreach (var button in sectionButtons)
        {
            button.Value.BackColor = button.Key == key ? Color.FromArgb(74, 40, 29) : Surface;
            button.Value.ForeColor = button.Key == key ? Color.FromArgb(255, 164, 125)
                : Color.White;
        }

        UpdateManagedDeckVisibility();
        ResumeLayout(true);
        // The privacy page is refilled only when it is selected, so it shows the currently stored
        // choice.
        if (key == "privacy") FillPrivacyPage();
        UpdateLiveSections();
    }

    internal void ShowSectionPreview(string key) => SelectSection(key);

    /// <summary>
    /// Returns before the privacy page has been built or after disposal. The body text is
    /// reassigned only when it differs from the policy body.
    /// </summary>
    private void FillPrivacyPage()
    {
        if (privacyText is null || privacyInfo is null || IsDisposed) return;

        if (privacyText.Text != privacyPolicy.Body)
            privacyText.Text = privacyPolicy.Body;
        var choice = LauncherPrivacy.Load(steamId.Text);
        // Without a stored choice, or when its consent revision differs from the policy's, the
        // page shows "Нужен выбор". Otherwise it lists accepted or declined, the screenshot and
        // HWID flags, and the decision time in local short format, e.g. "Проверка разрешена ·
        // снимок: да · HWID: нет · <time>".
        var state = choice is null || choice.ConsentRevision != privacyPolicy.ConsentRevision
            ? "Нужен выбор" : (choice.Accepted ? "Проверка разрешена" : "Проверка отклонена") +
            " · снимок: " + (choice.Screenshot ? "да" : "нет") +
            " · HWID: " + (choice.HardwareId ? "да" : "нет") + " · " +
            choice.DecidedUtc.LocalDateTime.ToString("g");
        // When privacyOnline is false, a local-copy suffix is appended after the state.
        privacyInfo.Text = $"Версия {privacyPolicy.Version} · " +
            $"{privacyPolicy.PublishedUtc:dd.MM.yyyy} · {state}" +
            (privacyOnline ? "" : " · локальная копия");
    }
}
