/*
 * Builds the launcher window's entire control tree in code, with absolute pixel positions: a top
 * header, a left sidebar for updates and links, a hero banner, five server cards, an account card,
 * a news feed, a footer and a row of language flags. Field-held controls such as guardVersion,
 * launcherUpdateButton, updateConsole, steamId and newsItems are configured and parented here, so
 * their values can be changed after the form is built. BuildServerCard and BuildDevblogCard reduce
 * each card to a single RenderServerCard call. VerifyDesign then walks the finished tree to check
 * that every server address has exactly one play button and the right connect arguments.
 */
namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    private void BuildInterface()
    {
        // Layout is suspended while dozens of controls are added and is resumed at the end of the
        // method; ResumeLayout(false) does not force an immediate layout pass.
        SuspendLayout();
        // The header is docked to the top and is 56 pixels high; the sidebar below is placed at y
        // = 56 to sit just under it.
        var header = new SceneTintPanel
        {
            Scene = serverScene,
            TintTop = 243,
            TintBottom = 222,
            BackColor = Color.FromArgb(10, 11, 13),
            Dock = DockStyle.Top,
            Height = 56
        };
        Controls.Add(header);
        AddGlyph(header, GuardGlyph.Fox, 15, 7, 43);
        AddLabel(header, "FOX GUARD", 62, 9, 200, 41, 21F, FontStyle.Bold, Color.White);
        guardVersion.SetBounds(922, 10, 260, 36);
        guardVersion.Font = new Font(GuardFont, 9F, FontStyle.Bold);
        guardVersion.FlatStyle = FlatStyle.Flat;
        guardVersion.FlatAppearance.BorderSize = 0;
        guardVersion.Cursor = Cursors.Hand;
        guardVersion.UseVisualStyleBackColor = false;
        // The header version button and the sidebar update button both call OnUpdateClicked, so
        // either one starts the same update flow. The lambda is async void, so the click handler
        // returns at the first await.
        guardVersion.Click += async (_, _) => await OnUpdateClicked();
        // Paints the version button from the current _versionState before it is added to the
        // header.
        SetVersionBanner(_versionState, Color.White, SurfaceRaised);
        header.Controls.Add(guardVersion);
        var supportHeader = MakeButton("Поддержка", 1194, 10, 159, 36, Color.FromArgb(61, 37, 27), Color.FromArgb(255, 194, 162), GuardGlyph.Support);
        supportHeader.Font = new Font(GuardFont, 10F, FontStyle.Bold);
        supportHeader.Click += (_, _) => SelectSection("support");
        // The support button is also kept in a field, so other code in the form can reach it after
        // construction.
        supportHeaderButton = supportHeader;
        header.Controls.Add(supportHeader);

        var nav = new SceneTintPanel
        {
            BackColor = Color.FromArgb(14, 15, 17),
            Scene = serverScene,
            TintTop = 219,
            TintBottom = 153,
            Location = new Point(0, 56),
            Size = new Size(190, 624)
        };
        Controls.Add(nav);
        // Each section container (sidebar, hero, account card, news card) is stored in its own nav
        // field, so it can be reached after this method returns.
        navSidebar = nav;
        AddLabel(nav, "FOX NETWORK", 20, 26, 154, 18, 8F, FontStyle.Bold, Muted);
        var servers = MakeButton("ДРУГИЕ СЕРВЕРЫ", 16, 57, 158, 46, FoxOrange, Color.White);
        servers.Font = new Font(GuardFont, 8.5F, FontStyle.Bold);
        servers.Click += (_, _) => SelectSection("servers");
        nav.Controls.Add(servers);

        var shortcut = MakeButton("СОЗДАТЬ ЯРЛЫК", 16, 115, 158, 38, SurfaceRaised, Color.White);
        shortcut.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        shortcut.Click += (_, _) => CreateDesktopShortcut();
        nav.Controls.Add(shortcut);

        launcherUpdateButton.Text = "ПРОВЕРИТЬ ОБНОВЛЕНИЯ";
        launcherUpdateButton.SetBounds(16, 169, 158, 44);
        launcherUpdateButton.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        launcherUpdateButton.BackColor = SurfaceRaised;
        launcherUpdateButton.ForeColor = Color.White;
        launcherUpdateButton.FlatStyle = FlatStyle.Flat;
        launcherUpdateButton.FlatAppearance.BorderColor = Color.FromArgb(119, 61, 35);
        launcherUpdateButton.Cursor = Cursors.Hand;
        launcherUpdateButton.Click += async (_, _) => await OnUpdateClicked();
        nav.Controls.Add(launcherUpdateButton);
        updateCaption.SetBounds(18, 226, 154, 52);
        // ToString(3) gives major.minor.build, for example "v1.4.2". If the assembly has no
        // version, the null-conditional yields null and the caption reads just "v".
        updateCaption.Text = $"Установлена: v{typeof(Program).Assembly.GetName().Version?.ToString(3)}\nПроверяем обновления…";
        updateCaption.ForeColor = Muted;
        updateCaption.Font = new Font(GuardFont, 8F, FontStyle.Regular);
        nav.Controls.Add(updateCaption);
        updateProgress.SetBounds(18, 280, 154, 9);
        updateProgress.Style = ProgressBarStyle.Continuous;
        // The progress bar starts hidden and only takes its slot under the caption when it is made
        // visible.
        updateProgress.Visible = false;
        nav.Controls.Add(updateProgress);
        AddLabel(nav, "КОНСОЛЬ ОБНОВЛЕНИЯ", 18, 294, 154, 15, 7F, FontStyle.Bold, Muted);
        // The console is read-only and has no tab stop, so it acts as a scrolling log rather than
        // an input field. URL detection is turned off.
        updateConsole.SetBounds(18, 311, 154, 49);
        updateConsole.ReadOnly = true;
        updateConsole.DetectUrls = false;
        updateConsole.WordWrap = true;
        updateConsole.ScrollBars = RichTextBoxScrollBars.Vertical;
        updateConsole.BackColor = Surface;
        updateConsole.ForeColor = Muted;
        updateConsole.BorderStyle = BorderStyle.FixedSingle;
        updateConsole.Font = new Font("Consolas", 7F, FontStyle.Regular);
        updateConsole.TabStop = false;
        nav.Controls.Add(updateConsole);
        // Writes the first log line only after the console has been created and parented, so the
        // message lands in the visible box.
        AppendUpdateLog("Ожидаем проверки обновления…");

        AddLabel(nav, "СЕРВЕРЫ FOX", 20, 375, 150, 20, 8F, FontStyle.Bold, FoxOrange);
        AddLabel(nav, "Основной мир\nAIM Training / Combat\n133 Devblog\n116 Devblog", 20, 405, 154, 75, 9F, FontStyle.Regular, Muted);

        downloadCheckerButton.Text = "СКАЧАТЬ ЧЕКЕР";
        downloadCheckerButton.SetBounds(16, 484, 158, 32);
        downloadCheckerButton.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        downloadCheckerButton.BackColor = FoxOrange;
        downloadCheckerButton.ForeColor = Color.White;
        downloadCheckerButton.FlatStyle = FlatStyle.Flat;
        downloadCheckerButton.FlatAppearance.BorderSize = 0;
        downloadCheckerButton.Cursor = Cursors.Hand;
        downloadCheckerButton.AccessibleName = "Скачать FOX Rust Checker с сервера обновлений FOX";
        // Like the update buttons, the checker download runs as an async void click handler that
        // awaits DownloadCheckerAsync.
        downloadCheckerButton.Click += async (_, _) => await DownloadCheckerAsync();
        nav.Controls.Add(downloadCheckerButton);
        AddLabel(nav, $"FOX GUARD · v{LocalVersionText}", 20, 519, 154, 22, 8F, FontStyle.Bold, Muted);
        var telegram = MakeButton("НАШ TELEGRAM ↗", 16, 553, 158, 36, SurfaceRaised, Color.FromArgb(255, 178, 130));
        telegram.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        telegram.Click += (_, _) => OpenTelegram();
        nav.Controls.Add(telegram);

        var hero = new FoxHeroPanel { Location = new Point(212, 72), Size = new Size(764, 104) };
        Controls.Add(hero);
        navHero = hero;
        AddLabel(hero, "Игровые серверы", 22, 18, 470, 45, 27F, FontStyle.Bold, Color.White);
        AddLabel(hero, "Выберите сервер и нажмите «Играть»", 24, 66, 445, 25, 11F, FontStyle.Regular, Color.FromArgb(213, 216, 224));

        // The two aim-flag cards come first, followed by the three devblog-style cards. The last
        // call passes a project key and URL, so it renders as a partner server that still uses the
        // "116" client profile.
        BuildServerCard("MAIN", "FOX RUST • MAIN", "X2  •  NPC  •  RPG", ServerAddress, mainServerStatus, false);
        BuildServerCard("AIM", "FOX #2 • AIM", "AIM  •  COMBAT", AimServerAddress, aimServerStatus, true);
        BuildDevblog133Card();
        BuildDevblog116Card();
        BuildDevblogCard("DEVBLOG 116", "RUSTVIBE 116", RustVibeServerAddress, rustVibeServerStatus, rustVibeFolderLabel, rustVibePlayButton, "116", "rustvibe116", RustVibeProjectUrl);

        var account = TintedSceneCard(212, 544, 764, 82);
        Controls.Add(account);
        navSummary = account;
        AddGlyph(account, GuardGlyph.Steam, 17, 13, 21);
        steamState.SetBounds(44, 10, 230, 27);
        steamState.Font = new Font(GuardFont, 12.5F, FontStyle.Bold);
        account.Controls.Add(steamState);
        steamCheck.SetBounds(18, 39, 263, 20);
        steamCheck.Text = "Проверка: приложение Steam на этом ПК";
        steamCheck.Font = new Font(GuardFont, 8F, FontStyle.Regular);
        steamCheck.ForeColor = Muted;
        account.Controls.Add(steamCheck);
        antiCheatStatus.SetBounds(18, 60, 270, 17);
        antiCheatStatus.Font = new Font(GuardFont, 7.5F, FontStyle.Bold);
        antiCheatStatus.ForeColor = Color.FromArgb(255, 185, 104);
        antiCheatStatus.Text = "● АНТИЧИТ: ОЖИДАЕТ ЗАПУСКА ИГРЫ";
        account.Controls.Add(antiCheatStatus);
        steamAccount.SetBounds(294, 10, 445, 20);
        steamAccount.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        steamAccount.ForeColor = Muted;
        account.Controls.Add(steamAccount);
        steamId.SetBounds(294, 37, 308, 26);
        steamId.Font = new Font("Consolas", 12F, FontStyle.Bold);
        steamId.ForeColor = Color.White;
        account.Controls.Add(steamId);
        // Called after the Steam labels have been added to the account card, so the binding can
        // see them.
        BindAccountStatus(account);
        var copy = MakeButton("КОПИРОВАТЬ ID", 588, 34, 158, 33, SurfaceRaised, Color.White, GuardGlyph.Key);
        copy.Font = new Font(GuardFont, 8F, FontStyle.Bold);
        copy.Click += (_, _) => CopySteamId();
        account.Controls.Add(copy);

        var news = TintedSceneCard(212, 484, 764, 140);
        Controls.Add(news);
        navNews = news;
        AddLabel(news, "НОВОСТИ И ВАЙПЫ", 18, 10, 200, 21, 8.5F, FontStyle.Bold, Color.White);
        // The channel link and the sidebar Telegram button both call OpenTelegram.
        var channel = new LinkLabel { Text = "@example_channel ↗", Location = new Point(213, 11), Size = new Size(230, 20), Font = new Font(GuardFont, 8F, FontStyle.Bold), LinkColor = FoxOrange, ActiveLinkColor = Color.White, VisitedLinkColor = FoxOrange, LinkBehavior = LinkBehavior.HoverUnderline };
        channel.LinkClicked += (_, _) => OpenTelegram();
        news.Controls.Add(channel);
        var refresh = MakeButton("ОБНОВИТЬ ↻", 638, 7, 108, 24, SurfaceRaised, Muted);
        refresh.Font = new Font(GuardFont, 7.5F, FontStyle.Bold);
        refresh.Click += async (_, _) => await RefreshTelegramNewsAsync();
        news.Controls.Add(refresh);
        newsItems.SetBounds(18, 36, 728, 94);
        newsItems.FlowDirection = FlowDirection.TopDown;
        newsItems.WrapContents = false;
        newsItems.AutoScroll = true;
        newsItems.BackColor = Surface;
        newsItems.Margin = Padding.Empty;
        // Whenever the feed panel is resized, FitFeedWidth runs again so the feed items keep
        // matching its width.
        newsItems.SizeChanged += (_, _) => FitFeedWidth(newsItems);
        news.Controls.Add(newsItems);
        // A placeholder fills the feed until the news is loaded.
        ShowNewsPlaceholder("Загружаем публикации из Telegram…");

        footer.BackColor = Color.Transparent;
        footer.SetBounds(212, 631, 604, 32);
        footer.Font = new Font(GuardFont, 8F, FontStyle.Regular);
        footer.ForeColor = Muted;
        footer.TextAlign = ContentAlignment.MiddleLeft;
        // clientPath is checked once, while the interface is being built; nothing here refreshes
        // this text if the client file appears or disappears later.
        footer.Text = File.Exists(clientPath) ? "Клиент найден  •  Steam обновляется автоматически  •  Выберите FOX RUST, AIM Training или 133 Devblog" : "Положите SysaNia.exe рядом с RustClient.exe";
        Controls.Add(footer);
        // The language flags are added last, while layout is still suspended.
        BuildLanguageSelector();
        ResumeLayout(false);
    }

    /// <summary>
    /// Lays out one flag button per supported language along the footer row. Each one highlights if
    /// it matches CurrentLanguage and switches the language when clicked.
    /// </summary>
    private void BuildLanguageSelector()
    {
        var languages = new[] { LauncherLanguage.Russian, LauncherLanguage.Belarusian, LauncherLanguage.Ukrainian, LauncherLanguage.English };
        var names = new[] { "Русский", "Беларуская", "Українська", "English" };
        // languages and names are parallel arrays; index i of one matches index i of the other.
        for (var index = 0; index < languages.Length; index++)
        {
            var language = languages[index];
            // The x position steps by 36 pixels, giving 836, 872, 908 and 944 for the four flags,
            // all at y = 635.
            var button = new FlagLanguageButton(language)
            {
                Location = new Point(836 + index * 36, 635),
                Selected = language == CurrentLanguage
            };
            // The handler captures the loop-body local language, which is a new variable on each
            // iteration. Capturing the shared for-loop index instead would leave every button
            // seeing its final value.
            button.Click += (_, _) => SelectLanguage(language);
            languageToolTip.SetToolTip(button, names[index]);
            languageButtons.Add(button);
            Controls.Add(button);
        }
    }

    /// <summary>
    /// Maps the aim flag to the "aim" or "main" profile and to the matching folder label, play
    /// button and display name. The profile is passed both as the card's project key and as its
    /// client profile.
    /// </summary>
    private void BuildServerCard(string category, string title, string description, string address, Label status, bool aim)
    {
        var profile = aim ? "aim" : "main";
        // The "MAIN" category is shown as "Основной"; any other category text is shown unchanged.
        RenderServerCard(category == "MAIN" ? "Основной" : category, title, description, address, profile,
            "https://t.me/example_channel",
            status, aim ? aimClientFolderLabel : mainClientFolderLabel,
            aim ? aimPlayButton : mainPlayButton, profile, aim ? "FOX #2 AIM Training" : "FOX RUST MAIN");
    }

    private void BuildDevblog133Card() => BuildDevblogCard("DEVBLOG 133", "FOX RUST • 133", Devblog133ServerAddress, devblog133ServerStatus, devblog133FolderLabel, devblog133PlayButton, "133");
    private void BuildDevblog116Card() => BuildDevblogCard("DEVBLOG 116", "FOX RUST • 116", Devblog116ServerAddress, devblog116ServerStatus, devblog116FolderLabel, devblog116PlayButton, "116");

    /// <summary>
    /// With no projectKey, the card is a separate-client card keyed by profile and named by
    /// GetClientDisplayName(profile). With a projectKey, for example "rustvibe116", it is a partner
    /// card keyed by that value and named by its title, while profile "116" still selects the
    /// client.
    /// </summary>
    private void BuildDevblogCard(string category, string title, string address, Label status, Label folderLabel, Button playButton, string profile, string? projectKey = null, string projectUrl = "https://t.me/example_channel")
    {
        RenderServerCard(category, title,
            projectKey != null ? "Сервер партнёров" : "Отдельный игровой клиент",
            address, projectKey ?? profile, projectUrl, status, folderLabel, playButton,
            profile, projectKey == null ? GetClientDisplayName(profile) : title);
    }


    /// <summary>
    /// Collects the address of every play button under the form and requires exactly the five
    /// expected addresses. A missing, extra or wrong button throws InvalidOperationException.
    /// </summary>
    internal void VerifyDesign()
    {
        var endpoints = new List<string>();
        CollectPlayAddresses(this, endpoints);
        string[] expected = { ServerAddress, AimServerAddress, Devblog133ServerAddress, Devblog116ServerAddress, RustVibeServerAddress };
        // Both the count and the membership checks are needed: the count alone would accept a
        // wrong address, and membership alone would accept extra buttons.
        if (endpoints.Count != expected.Length || expected.Any(address => !endpoints.Contains(address)))
            throw new InvalidOperationException("Server connection buttons are not configured correctly.");
        if (expected.Any(address => GetPlayArguments(address) != $"+connect {address}"))
            throw new InvalidOperationException("Incorrect game connection arguments.");
    }

    /// <summary>
    /// The Russian text itself is the lookup key, and it is translated into CurrentLanguage at the
    /// moment of the call.
    /// </summary>
    private static string Tr(string russian) => LauncherLocalization.Translate(russian, CurrentLanguage);
}
