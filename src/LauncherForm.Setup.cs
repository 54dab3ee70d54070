/*
 * Builds and wires the launcher window. The constructor resolves the stored game client folders
 * and executable names, styles the window and builds the interface. It then records each control's
 * design-time bounds, font and text, and hooks up the timers and lifecycle events. Responsive
 * scaling and localization both work from that one-time capture. Server status refresh queries
 * five servers in parallel into their labels, guarded by a flag so overlapping ticks don't stack.
 * In preview mode only placeholder texts are set: no timer is started and no update check runs.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Setup order matters here: the interface must exist before layout and text capture, and
    /// capture must happen before the first resize or language pass.
    /// </summary>
    public LauncherForm(bool preview = false)
    {
        previewMode = preview;
        clientPath = Path.Combine(AppContext.BaseDirectory, "RustClient.exe");
        // A RustClient.exe next to the launcher makes the launcher's own folder the fallback for
        // the main and aim clients only; the devblog clients get no such fallback.
        var legacyClientDirectory = File.Exists(clientPath) ? AppContext.BaseDirectory : null;
        mainClientDirectory = ReadClientDirectory(MainClientPathFile, "RustClient.exe") ?? legacyClientDirectory;
        aimClientDirectory = ReadClientDirectory(AimClientPathFile, "RustClient.exe") ?? legacyClientDirectory;
        devblog133ClientDirectory = ReadClientDirectory(Devblog133PathFile, "Rust DirectX11.exe");
        // The devblog 116 folder is looked up first with RustClient.exe, then with Rust
        // DirectX11.exe.
        devblog116ClientDirectory = ReadClientDirectory(Devblog116PathFile, "RustClient.exe") ?? ReadClientDirectory(Devblog116PathFile, "Rust DirectX11.exe");
        try
        {
            // A stored name is honoured only if it is exactly one of the two known executables.
            // Otherwise Rust DirectX11.exe is chosen when it exists in the folder, else
            // RustClient.exe. If reading the file throws, the field keeps whatever value it had.
            var storedExecutable = File.Exists(Devblog116ExeFile) ? File.ReadAllText(Devblog116ExeFile).Trim() : "";
            devblog116ExecutableName = storedExecutable is "RustClient.exe" or "Rust DirectX11.exe"
                ? storedExecutable
                : devblog116ClientDirectory is not null && File.Exists(Path.Combine(devblog116ClientDirectory, "Rust DirectX11.exe"))
                    ? "Rust DirectX11.exe"
                    : "RustClient.exe";
        }
        catch
        {
        }

        // Stops a stale stored name from pointing at a file that is gone: the choice is re-derived
        // from what actually exists in the folder.
        if (devblog116ClientDirectory is not null && !File.Exists(Path.Combine(devblog116ClientDirectory, devblog116ExecutableName)))
        {
            devblog116ExecutableName = File.Exists(Path.Combine(devblog116ClientDirectory, "Rust DirectX11.exe"))
                ? "Rust DirectX11.exe"
                : "RustClient.exe";
        }

        Text = "FOX GUARD • v" + LocalVersionText;
        // Uses the embedded icon resource when present, or the system application icon otherwise.
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("FoxIcon"))
        {
            Icon = stream is null ? SystemIcons.Application : new Icon(stream);
        }
        ShowIcon = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(1280, 640);
        MinimumSize = new(1180, 640);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        BackColor = Background;
        ForeColor = Color.White;
        Font = new(GuardFont, 10f);
        // When GuardIcons supplies an icon, the one set above is disposed right away and the new
        // one is disposed along with the form.
        var updatedIcon = GuardIcons.CreateWindowIcon();
        if (updatedIcon is not null)
        {
            var previousIcon = Icon;
            Icon = updatedIcon;
            previousIcon.Dispose();
            Disposed += (_, _) => updatedIcon.Dispose();
        }
        serverScene = new(this);
        Disposed += (_, _) => serverScene.Dispose();

        // The announcement panel and its navigation are built before the layout capture, so their
        // controls are included in the scaling baseline; controls added later are not rescaled.
        BuildInterface();
        BuildAnnouncementPanel();
        BindSectionNavigation(navSidebar, navHero, navSummary, navNews,
            announcementPicture.Parent);
        CaptureResponsiveLayout(this);
        Resize += (_, _) =>
        {
            ApplyResponsiveLayout();
            InvalidateServerScene();
        };
        // Applied once immediately so the starting size already uses the scaled layout.
        ApplyResponsiveLayout();
        // Texts are captured before the first ApplyLanguage, so the stored originals stay the
        // untranslated keys passed to Tr.
        CaptureOriginalControlTexts(this);
        ApplyLanguage();
        gameTitleTimer.Tick += (_, _) => SetRunningGameWindowTitle();
        manualGameDetectionTimer.Tick += (_, _) => DetectManuallyStartedGame();
        serverStatusTimer.Tick += async (_, _) => await RefreshServerStatusesAsync();
        // Preview only fills in static sample texts and returns, leaving the timers unstarted and
        // skipping update, news and Steam work.
        if (preview)
        {
            steamState.Text = Tr("●  STEAM OFFLINE");
            steamState.ForeColor = Muted;
            steamCheck.Text = Tr("Проверка Steam при запуске лаунчера");
            steamAccount.Text = Tr("АККАУНТ STEAM  •  SteamID64");
            steamId.Text = Tr("Не выбран");
            antiCheatStatus.Text = Tr("● АНТИЧИТ: ОЖИДАЕТ ЗАПУСКА ИГРЫ");
            footer.Text = "";
            return;
        }
        ShowPreviousUpdateResult();
        RefreshSteamDetails();
        refreshTimer.Tick += (_, _) => RefreshSteamDetails();
        refreshTimer.Start();
        newsRefreshTimer.Tick += async (_, _) => await RefreshTelegramNewsAsync();
        newsRefreshTimer.Start();
        announcementTimer.Tick += async (_, _) => await RefreshAnnouncementsAsync();
        announcementTimer.Start();
        serverStatusTimer.Start();
        BindLauncherPresence();
        // Status refresh and manual game detection begin once the window is first shown. In the
        // second handler, the update check finishes before news and announcements load together.
        Shown += (_, _) =>
        {
            _ = RefreshServerStatusesAsync();
            manualGameDetectionTimer.Start();
        };
        Shown += async (_, _) =>
        {
            await CheckLauncherUpdatesAsync(false);
            await Task.WhenAll(RefreshTelegramNewsAsync(), RefreshAnnouncementsAsync());
        };
        // While the game runs, closing asks first. Yes cancels the anti-cheat token and kills the
        // game's whole process tree, ignoring any failure. No cancels the close.
        FormClosing += (_, e) =>
        {
            if (IsGameRunning())
            {
                if (MessageBox.Show(this, Tr("Rust ещё запущен. Закрыть игру вместе с лаунчером?"), Tr("FOX GUARD — игра запущена"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    antiCheatCancellation?.Cancel();
                    try { using var process = Process.GetProcessById(runningGamePid!.Value); process.Kill(true); }
                    catch { }
                }
                else e.Cancel = true;
            }
        };
        // Releases everything the constructor started: the anti-cheat token, timers, announcement
        // image, startup overlay and the Rust process handle.
        FormClosed += (_, _) =>
        {
            antiCheatCancellation?.Cancel();
            antiCheatCancellation?.Dispose();
            refreshTimer.Dispose(); newsRefreshTimer.Dispose(); announcementTimer.Dispose();
            announcementPicture.Image?.Dispose();
            serverStatusTimer.Dispose(); gameTitleTimer.Stop(); gameTitleTimer.Dispose();
            manualGameDetectionTimer.Stop(); manualGameDetectionTimer.Dispose();
            CloseStartupOverlay();
            rustProcess?.Dispose();
            rustProcess = null;
        };
    }

    /// <summary>
    /// Walks the control tree recursively and stores each control's bounds and font as its unscaled
    /// baseline; a repeat call overwrites earlier entries.
    /// </summary>
    private void CaptureResponsiveLayout(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            responsiveLayout[child] = (child.Bounds, child.Font);
            CaptureResponsiveLayout(child);
        }
    }

    private void ApplyResponsiveLayout()
    {
        // Skips the pass when nothing was captured or the client area is empty, as happens when
        // the window is minimised.
        if (responsiveLayout.Count == 0 || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        // The smaller of the width and height ratios wins, clamped to 0.82–1.35. For example,
        // ratios of 1.5 and 1.2 give 1.2, while a ratio of 0.7 is raised to 0.82.
        var scale = Math.Clamp(Math.Min(ClientSize.Width / DesignWidth, ClientSize.Height / DesignHeight), .82f, 1.35f);
        SuspendLayout();
        foreach (var (control, baseline) in responsiveLayout)
        {
            if (control.IsDisposed) continue;
            // Every scaled edge is rounded from the baseline, never from the current bounds, so
            // repeated resizes don't build up error. Width and height stay at least 1.
            var target = new Rectangle((int)Math.Round(baseline.Item1.X * scale),
                (int)Math.Round(baseline.Item1.Y * scale),
                Math.Max(1, (int)Math.Round(baseline.Item1.Width * scale)),
                Math.Max(1, (int)Math.Round(baseline.Item1.Height * scale)));
            if (control.Bounds != target) control.Bounds = target;
            // A new font is made only when the size differs by more than 0.1 pt, with a floor of 7
            // pt. For example, a 10 pt baseline at scale 0.82 becomes 8.2 pt.
            if (Math.Abs(control.Font.Size - baseline.Item2.Size * scale) > .1f)
            {
                var previous = control.Font;
                control.Font = new(baseline.Item2.FontFamily, Math.Max(7f, baseline.Item2.Size * scale),
                    baseline.Item2.Style, baseline.Item2.Unit);
                // The baseline font is never disposed, because every later rescale builds from it.
                if (!ReferenceEquals(previous, baseline.Item2)) previous.Dispose();
            }
        }
        ResumeLayout(true);
    }

    /// <summary>
    /// Flag buttons, blank texts and runtime-updated controls are skipped. TryAdd keeps the first
    /// text seen for a control.
    /// </summary>
    private void CaptureOriginalControlTexts(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is not FlagLanguageButton && !IsDynamicLocalizedControl(child)
                && !string.IsNullOrWhiteSpace(child.Text)) originalControlTexts.TryAdd(child, child.Text);
            CaptureOriginalControlTexts(child);
        }
    }

    private void ApplyLanguage()
    {
        // Static texts are always translated from their captured original, so switching languages
        // repeatedly never feeds an already translated string back in.
        foreach (var (control, text) in originalControlTexts) if (!control.IsDisposed) control.Text = Tr(text);
        // These controls get their text reassigned at runtime, so their current text is passed
        // through Tr instead of a captured original.
        foreach (var control in new Control[] { steamState, steamCheck, steamAccount, steamId, antiCheatStatus, footer,
                 mainServerStatus, aimServerStatus, devblog133ServerStatus, devblog116ServerStatus,
                 updateCaption, launcherUpdateButton, downloadCheckerButton, mainClientFolderLabel,
                 aimClientFolderLabel, devblog133FolderLabel, devblog116FolderLabel })
            if (!control.IsDisposed && !string.IsNullOrWhiteSpace(control.Text)) control.Text = Tr(control.Text);
        foreach (var flag in languageButtons) { flag.Selected = flag.Language == CurrentLanguage; flag.Invalidate(); }
        guardVersion.Text = Tr(_versionState);
        // Steam details are refreshed only once a status has been shown, so their wording follows
        // the new language.
        if (steamState.Text.Length > 0) RefreshSteamDetails(); // refresh language-dependent status text
        UpdateGameFolderUi("main"); UpdateGameFolderUi("aim"); UpdateGameFolderUi("133"); UpdateGameFolderUi("116");
        _ = RefreshServerStatusesAsync();
    }

    /// <summary>
    /// Lists the controls whose text is set at runtime; CaptureOriginalControlTexts leaves them
    /// out.
    /// </summary>
    private bool IsDynamicLocalizedControl(Control control) =>
        ReferenceEquals(control, steamState) || ReferenceEquals(control, steamCheck) || ReferenceEquals(control, steamAccount)
        || ReferenceEquals(control, steamId) || ReferenceEquals(control, antiCheatStatus) || ReferenceEquals(control, footer)
        || ReferenceEquals(control, mainServerStatus) || ReferenceEquals(control, aimServerStatus)
        || ReferenceEquals(control, devblog133ServerStatus) || ReferenceEquals(control, devblog116ServerStatus)
        || ReferenceEquals(control, updateCaption) || ReferenceEquals(control, launcherUpdateButton)
        || ReferenceEquals(control, downloadCheckerButton) || ReferenceEquals(control, mainClientFolderLabel)
        || ReferenceEquals(control, aimClientFolderLabel) || ReferenceEquals(control, devblog133FolderLabel)
        || ReferenceEquals(control, devblog116FolderLabel) || ReferenceEquals(control, rustVibeFolderLabel) || ReferenceEquals(control, rustVibeServerStatus);

    /// <summary>
    /// The choice is saved before being applied, so it persists across launches.
    /// </summary>
    private void SelectLanguage(LauncherLanguage language)
    {
        CurrentLanguage = language; LauncherLocalization.Save(language); ApplyLanguage();
    }

    /// <summary>
    /// When a managed catalog exists, it fully replaces the fixed server list. Otherwise the
    /// in-progress flag drops overlapping calls, every label shows "checking", and the five queries
    /// run in parallel. Result indexes follow the order the queries are passed in. Any exception
    /// marks every server as not responding.
    /// </summary>
    private async Task RefreshServerStatusesAsync()
    {
        if (previewMode) return;
        if (managedCatalog is not null) { await RefreshManagedStatusesAsync(); return; }
        if (serverStatusRefreshInProgress || IsDisposed) return;
        serverStatusRefreshInProgress = true;
        SetServerStatus(mainServerStatus, null, true); SetServerStatus(aimServerStatus, null, true);
        SetServerStatus(devblog133ServerStatus, null, true); SetServerStatus(devblog116ServerStatus, null, true); SetServerStatus(rustVibeServerStatus, null, true);
        try
        {
            var results = await Task.WhenAll(RustServerQuery.QueryAsync(ServerQueryHost, MainServerQueryPort),
                RustServerQuery.QueryAsync(ServerQueryHost, AimServerQueryPort),
                QueryDevblog133StatusAsync(), QueryDevblog116StatusAsync(),
                RustServerQuery.QueryAsync(RustVibeHost, RustVibeGamePort));
            if (!IsDisposed) { SetServerStatus(mainServerStatus, results[0]); SetServerStatus(aimServerStatus, results[1]); SetServerStatus(devblog133ServerStatus, results[2]); SetServerStatus(devblog116ServerStatus, results[3]); SetServerStatus(rustVibeServerStatus, results[4]); }
        }
        catch
        {
            if (!IsDisposed) { SetServerStatus(mainServerStatus, null); SetServerStatus(aimServerStatus, null); SetServerStatus(devblog133ServerStatus, null); SetServerStatus(devblog116ServerStatus, null); SetServerStatus(rustVibeServerStatus, null); }
        }
        finally { serverStatusRefreshInProgress = false; }
    }

    /// <summary>
    /// Tries the query port first and falls back to the game port only when the first answer is
    /// null.
    /// </summary>
    private static async Task<RustServerInfo?> QueryDevblog133StatusAsync()
    {
        return await RustServerQuery.QueryAsync(ServerQueryHost, Devblog133QueryPort)
            ?? await RustServerQuery.QueryAsync(ServerQueryHost, Devblog133GamePort);
    }

    private static async Task<RustServerInfo?> QueryDevblog116StatusAsync()
    {
        return await RustServerQuery.QueryAsync(ServerQueryHost, Devblog116QueryPort)
            ?? await RustServerQuery.QueryAsync(ServerQueryHost, Devblog116GamePort);
    }

    /// <summary>
    /// Covers three states: checking (muted), no answer (orange, with an explanatory accessible
    /// description), and online (green, with name and map as the description).
    /// </summary>
    private static void SetServerStatus(Label label, RustServerInfo? info, bool checking = false)
    {
        if (checking)
        {
            label.Text = "◌ " + Tr("Проверка…"); label.ForeColor = Muted;
            return;
        }
        if (info is null)
        {
            label.Text = Tr("● Нет ответа");
            label.ForeColor = Color.FromArgb(255, 181, 98);
            label.AccessibleDescription = Tr("Не получен ответ от query-порта сервера.");
            return;
        }
        // Player counts fill the translated format. For example, 12 of 100 players gives "● В сети
        // 12/100" before translation.
        label.Text = string.Format(Tr("● В сети {0}/{1}"), info.Players, info.MaxPlayers);
        label.ForeColor = Color.FromArgb(103, 220, 151);
        label.AccessibleDescription = info.Name + " • " + info.Map;
    }

    private static Panel Card(int x, int y, int width, int height) => new GuardSurface
    {
        BackColor = Surface,
        Location = new(x, y),
        Size = new(width, height)
    };

    /// <summary>
    /// Builds the label with transparent background and ellipsis, adds it to the parent, and
    /// returns it so callers can keep a reference.
    /// </summary>
    private static Label AddLabel(Control parent, string text, int x, int y, int width, int height,
        float size, FontStyle style, Color color)
    {
        var label = new Label
        {
            Text = text, Font = new(GuardFont, size, style), ForeColor = color,
            BackColor = Color.Transparent, Location = new(x, y), Size = new(width, height), AutoEllipsis = true
        };
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// The hover colour is the back colour lightened by 12%, and the border is removed.
    /// </summary>
    private static Button MakeButton(string text, int x, int y, int width, int height, Color back, Color fore, GuardGlyph? glyph = null) => new GuardButton
    {
        Glyph = glyph, Text = text, Location = new(x, y), Size = new(width, height), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0, MouseOverBackColor = ControlPaint.Light(back, .12f) }
    };

    private static HttpClient CreateTelegramClient()
    {
        // A request that takes longer than 12 seconds is abandoned.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) FOX-Rust-Launcher/1.0");
        return client;
    }

    private static HttpClient CreateUpdateClient()
    {
        // Has no overall timeout, so a long download is never cut short by the client's own timer.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FOX-Rust-Launcher-Updater/2.0.0");
        return client;
    }

    /// <summary>
    /// Calls from other threads are re-posted to the console's UI thread, but only once its handle
    /// exists.
    /// </summary>
    private void AppendUpdateLog(string message, Color? color = null)
    {
        if (IsDisposed || updateConsole.IsDisposed) return;
        if (updateConsole.IsHandleCreated && updateConsole.InvokeRequired)
        {
            updateConsole.BeginInvoke(new Action(() => AppendUpdateLog(message, color)));
            return;
        }
        updateConsole.SelectionStart = updateConsole.TextLength;
        updateConsole.SelectionLength = 0;
        updateConsole.SelectionColor = color ?? Muted;
        updateConsole.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        updateConsole.SelectionColor = updateConsole.ForeColor;
        // Trims the log once it passes 1200 characters, keeping the newest 800. For example, at
        // 1250 characters the first 450 are removed.
        if (updateConsole.TextLength > 1200)
        {
            updateConsole.Select(0, updateConsole.TextLength - 800);
            updateConsole.SelectedText = string.Empty;
        }

        updateConsole.SelectionStart = updateConsole.TextLength;
        updateConsole.ScrollToCaret();
    }

    /// <summary>
    /// Reads the installer's result file: a first line of SUCCESS means the second line is the new
    /// version, and any other first line means the second line is the error. With fewer than two
    /// lines nothing is shown. The file is deleted in every case.
    /// </summary>
    private void ShowPreviousUpdateResult()
    {
        if (!File.Exists(UpdateResultPath)) return;
        try
        {
            var lines = File.ReadAllLines(UpdateResultPath);
            if (lines.Length >= 2 && lines[0].Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                updateCaption.Text = "Обновлено: " + lines[1];
                footer.Text = "Лаунчер успешно обновлён до версии " + lines[1] + ".";
                footer.ForeColor = Color.FromArgb(103, 220, 151);
                AppendUpdateLog("Успешно обновлено до " + lines[1], Color.FromArgb(103, 220, 151));
            }
            else if (lines.Length >= 2)
            {
                updateCaption.Text = "Ошибка установки обновления";
                footer.Text = "Обновление не установлено: " + lines[1];
                footer.ForeColor = Color.FromArgb(255, 116, 112);
                AppendUpdateLog("ОШИБКА установки: " + lines[1], Color.FromArgb(255, 116, 112));
            }
        }
        catch (Exception exception)
        {
            AppendUpdateLog("Не удалось прочитать результат установки: " + exception.Message, Color.FromArgb(255, 116, 112));
        }
        finally
        {
            try { File.Delete(UpdateResultPath); } catch { /* next launch retries this */ }
        }
    }
}
