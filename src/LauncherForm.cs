/*
 * Builds two parts of the launcher window: a borderless consent dialog for optional evidence
 * sharing, and a side panel showing announcements from the web. The consent dialog returns
 * distinct results for allow (OK), decline (No) and close or Escape (Cancel), and its two
 * checkboxes start from a saved choice or off. The announcement panel is built once; each refresh
 * fetches items, picks one to feature, lists up to three more as cards and loads the featured
 * image in the background. A seen-ID file on disk makes the pop-up notice appear at most once per
 * announcement ID.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using static SysaNia.LauncherPrivacy;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Returns the dialog without showing it; the caller reads the two checkboxes through the out
    /// parameters after the dialog closes. A null saved choice leaves both boxes unchecked, because
    /// each is set only when the saved flag is exactly true.
    /// </summary>
    private Form CreateConsentDialog(Choice? saved, out CheckBox proof, out CheckBox device)
    {
        Form dialog = new()
        {
            Text = "FOXGuard — защита честной игры",
            Icon = Icon,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.None,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(628, 392),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Background
        };
        Panel header = Card(0, 0, 628, 84);
        // Icon.ToBitmap creates a new bitmap owned here, so it is disposed together with the
        // dialog rather than left to the PictureBox.
        Bitmap emblem = Icon.ToBitmap();
        dialog.Disposed += (_, _) => emblem.Dispose();
        header.Controls.Add(new PictureBox { Image = emblem, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(24, 21, 42, 42) });
        AddLabel(header, "FOXGuard — защита честной игры", 79, 23, 486, 44, 17, FontStyle.Bold, Color.White);
        Button close = MakeButton("×", 575, 23, 37, 36, SurfaceRaised, Color.White);
        close.AccessibleName = "Закрыть окно согласия";
        // The × button closes with Cancel, unlike the decline button's No, so the caller can tell
        // a dismissed dialog from an explicit refusal.
        close.DialogResult = DialogResult.Cancel;
        header.Controls.Add(close);
        dialog.Controls.Add(header);

        AddLabel(dialog, "Разрешить автоматическую фиксацию и передачу материалов о нарушениях правил проекта в защищённую панель администрации FOX RUST?", 24, 101, 580, 67, 10.5f, FontStyle.Bold, Color.White).AutoEllipsis = false;
        AddLabel(dialog, "Информация используется исключительно для проверки нарушений и подтверждения обоснованности блокировок. Поиск процессов работает в рамках запуска и игровой сессии.", 24, 173, 580, 57, 9.5f, FontStyle.Regular, Muted).AutoEllipsis = false;

        // Checked uses "== true" on a nullable bool, so a null saved choice or a false flag both
        // give an unchecked box.
        proof = new()
        {
            Text = "Разрешить передачу снимка игрового окна при подтверждённом нарушении",
            Font = new Font(GuardFont, 9f),
            ForeColor = Color.White,
            BackColor = Background,
            Bounds = new Rectangle(24, 236, 575, 26),
            Checked = saved?.Screenshot == true
        };
        device = new()
        {
            Text = "Разрешить передачу хэша HWID для проверки блокировок устройства",
            Font = new Font(GuardFont, 9f),
            ForeColor = Color.White,
            BackColor = Background,
            Bounds = new Rectangle(24, 268, 575, 26),
            Checked = saved?.HardwareId == true
        };
        LinkLabel policy = new()
        {
            Text = "Политика конфиденциальности · " + privacyPolicy.Version,
            LinkColor = FoxOrange,
            ActiveLinkColor = Color.White,
            Font = new Font(GuardFont, 9f, FontStyle.Bold),
            Bounds = new Rectangle(24, 338, 278, 31)
        };
        // The policy opens inside this same dialog by swapping its body controls, so no second
        // window is created.
        policy.LinkClicked += (_, _) => ShowPolicyInDialog(dialog);
        Button decline = MakeButton("Отказаться", 327, 326, 125, 44, SurfaceRaised, Color.White);
        Button allow = MakeButton("Разрешить", 463, 326, 141, 44, FoxOrange, Color.Black);
        allow.DialogResult = DialogResult.OK;
        decline.DialogResult = DialogResult.No;
        dialog.KeyPreview = true;
        dialog.KeyDown += (_, args) =>
        {
            // Escape must never approve or decline for the user.
            if (args.KeyCode == Keys.Escape) dialog.DialogResult = DialogResult.Cancel;
        };
        // Enter presses the decline button and initial focus is on decline, so keyboard defaults
        // never grant consent.
        dialog.AcceptButton = decline;
        dialog.Controls.AddRange(new Control[] { proof, device, policy, decline, allow });
        dialog.ActiveControl = decline;
        return dialog;
    }

    /// <summary>
    /// Renders the consent dialog to a PNG at the given path, after first checking that a dialog
    /// built with no saved choice has both optional boxes unchecked.
    /// </summary>
    internal void CaptureConsentPreview(string path)
    {
        using Form probe = CreateConsentDialog(null, out CheckBox proofProbe, out CheckBox deviceProbe);
        // Optional checkboxes stay in their explicit off state unless the user changes them.
        if (proofProbe.Checked || deviceProbe.Checked)
            throw new InvalidOperationException("Optional consent must default to off.");
        // The dialog is shown modelessly over this form before drawing and is closed after the
        // file is saved.
        probe.Show(this);
        using Bitmap preview = new(probe.Width, probe.Height);
        probe.DrawToBitmap(preview, new Rectangle(0, 0, probe.Width, probe.Height));
        preview.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        probe.Close();
    }

    /// <summary>
    /// Temporarily replaces the dialog body with the policy text and a back button. The header
    /// stays visible because it ends at y = 84, and only controls whose Top is below that are
    /// hidden.
    /// </summary>
    private void ShowPolicyInDialog(Form owner)
    {
        RichTextBox body = MakePolicyText(privacyPolicy.Body);
        body.SetBounds(18, 90, 592, 227);
        Button back = MakeButton("Вернуться к выбору", 412, 331, 192, 36, SurfaceRaised, Color.White);
        List<Control> controls = new();
        foreach (Control control in owner.Controls)
        {
            // Only controls that were visible are recorded, so anything already hidden stays
            // hidden when the back button restores the list.
            if (control.Top > 84 && control.Visible)
            {
                controls.Add(control);
                control.Hide();
            }
        }
        // Going back removes and disposes the policy controls, so each policy view builds fresh
        // ones.
        back.Click += (_, _) =>
        {
            owner.Controls.Remove(body); owner.Controls.Remove(back);
            body.Dispose(); back.Dispose();
            foreach (Control control in controls) control.Show();
        };
        owner.Controls.Add(body); owner.Controls.Add(back);
        back.Focus();
    }

    private static RichTextBox MakePolicyText(string body) => new()
    {
        Text = body,
        ReadOnly = true,
        BackColor = Surface,
        ForeColor = Color.White,
        BorderStyle = BorderStyle.None,
        DetectUrls = false,
        WordWrap = true,
        ScrollBars = RichTextBoxScrollBars.Vertical,
        Font = new Font(GuardFont, 10)
    };


    private static Version LocalLauncherVersion => typeof(Program).Assembly.GetName().Version ?? new Version(1, 2, 9);
    private static string LocalVersionText => LocalLauncherVersion.ToString(3);
    private static LauncherLanguage CurrentLanguage { get; set; } = LauncherLocalization.Load();

    /// <summary>
    /// Lays out the announcement panel's fixed child controls once and ends by showing a local
    /// placeholder item with online set to false.
    /// </summary>
    private void BuildAnnouncementPanel()
    {
        Panel panel = new SceneTintPanel { Scene = serverScene, TintTop = 218, TintBottom = 186, Location = new Point(992, 72), Size = new Size(360, 554), BackColor = Surface };
        Controls.Add(panel);

        Panel accent = new() { Dock = DockStyle.Top, Height = 3, BackColor = FoxOrange };
        panel.Controls.Add(accent);
        AddGlyph(panel, GuardGlyph.Info, 15, 16, 22);
        AddLabel(panel, "АКТУАЛЬНАЯ ИНФОРМАЦИЯ", 45, 16, 263, 26, 11, FontStyle.Bold, Color.White);
        Button refresh = MakeButton("", 315, 14, 30, 28, SurfaceRaised, Color.White, GuardGlyph.Update);
        refresh.AccessibleName = "Обновить объявления";
        refresh.Click += async (_, _) => await RefreshAnnouncementsAsync();
        panel.Controls.Add(refresh);

        // Keep every loaded image centered without cropping.
        announcementPicture.SetBounds(16, 53, 328, 169);
        announcementPicture.BackColor = Color.FromArgb(24, 25, 29);
        announcementPicture.SizeMode = PictureBoxSizeMode.Zoom;
        // The painted placeholder text appears only while no image is loaded; once Image is set,
        // the handler returns early.
        announcementPicture.Paint += (_, e) =>
        {
            if (announcementPicture.Image is not null) return;
            using Font font = new(GuardFont, 10, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, "FOX GUARD  •  НОВОСТИ ПРОЕКТА", font,
                announcementPicture.ClientRectangle, Color.FromArgb(112, 118, 128),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        panel.Controls.Add(announcementPicture);
        announcementState.SetBounds(16, 232, 328, 22);
        announcementState.ForeColor = FoxOrange;
        announcementState.Font = new Font(GuardFont, 8, FontStyle.Bold);
        panel.Controls.Add(announcementState);
        announcementTitle.SetBounds(16, 260, 328, 49);
        announcementTitle.Font = new Font(GuardFont, 12, FontStyle.Bold);
        announcementTitle.ForeColor = Color.White;
        announcementTitle.AutoEllipsis = false;
        announcementTitle.UseCompatibleTextRendering = true;
        panel.Controls.Add(announcementTitle);
        announcementDescription.SetBounds(16, 313, 328, 72);
        announcementDescription.Font = new Font(GuardFont, 9);
        announcementDescription.ForeColor = Muted;
        announcementDescription.AutoEllipsis = false;
        announcementDescription.UseCompatibleTextRendering = true;
        panel.Controls.Add(announcementDescription);
        announcementDate.SetBounds(16, 391, 328, 20);
        announcementDate.Font = new Font(GuardFont, 8);
        announcementDate.ForeColor = Muted;
        panel.Controls.Add(announcementDate);
        announcementDetails.Text = Tr("ПОДРОБНЕЕ  ↗");
        announcementDetails.SetBounds(16, 417, 328, 36);
        announcementDetails.FlatStyle = FlatStyle.Flat;
        announcementDetails.FlatAppearance.BorderSize = 0;
        announcementDetails.BackColor = FoxOrange;
        announcementDetails.ForeColor = Color.Black;
        announcementDetails.Font = new Font(GuardFont, 9, FontStyle.Bold);
        announcementDetails.Cursor = Cursors.Hand;
        announcementDetails.Click += (_, _) =>
        {
            // Keep the native browser contained to the two HTTP schemes.
            if (!Uri.TryCreate(announcementLink, UriKind.Absolute, out Uri? item) || (item.Scheme != Uri.UriSchemeHttps && item.Scheme != Uri.UriSchemeHttp)) return;
            Process.Start(new ProcessStartInfo(item.AbsoluteUri) { UseShellExecute = true });
        };
        panel.Controls.Add(announcementDetails);
        AddLabel(panel, Tr("ДРУГИЕ ОБЪЯВЛЕНИЯ"), 16, 460, 328, 19, 8, FontStyle.Bold, Muted);
        announcementList.SetBounds(16, 483, 328, 60);
        announcementList.AutoScroll = true;
        announcementList.BackColor = Color.Transparent;
        announcementList.WrapContents = false;
        announcementList.FlowDirection = FlowDirection.TopDown;
        // Keeps the card widths matched to the list whenever its size changes.
        announcementList.SizeChanged += (_, _) => FitFeedWidth(announcementList);
        panel.Controls.Add(announcementList);
        ShowAnnouncement(new FoxAnnouncement(Tr("НОВОСТИ ПРОЕКТА"), Tr("Объявления с сайта FOX"), Tr("Здесь будут отображаться новости, технические работы и вайпы."), null, null, null), false);
    }

    /// <summary>
    /// Fills the featured area from one item. The status label shows the item's Type (or a
    /// maintenance/announcement fallback) in upper case only when online; offline it shows a fixed
    /// local label.
    /// </summary>
    private void ShowAnnouncement(FoxAnnouncement item, bool online)
    {
        string status = CleanAnnouncementText(item.Type ?? (item.IsMaintenance == true ? "Технические работы" : "Объявление"));
        announcementState.Text = online ? "●  " + status.ToUpperInvariant() : Tr("●  FOX NETWORK • ЛОКАЛЬНАЯ ИНФОРМАЦИЯ");
        announcementTitle.Text = CleanAnnouncementText(item.Title ?? Tr("НОВОСТИ ПРОЕКТА"));
        announcementDescription.Text = ToAnnouncementPreview(item.Description ?? item.Body ?? Tr("Нет новых объявлений."));
        // A preformatted Date string wins over PublishedUtc; when both are null the label shows
        // the refresh-interval text instead.
        string? published = item.Date ?? item.PublishedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        announcementDate.Text = published is null ? "Обновление раз в 60 секунд" : "Опубликовано: " + published;
        announcementLink = item.Url;
        // The details button is visible only for an absolute http or https link, matching the
        // check its click handler repeats.
        announcementDetails.Visible = Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? url)
            && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Fetches server metrics and announcements, then rebuilds the panel. The featured item is the
    /// first maintenance item or one typed as an announcement, else the first item, else a
    /// placeholder.
    /// </summary>
    private async Task RefreshAnnouncementsAsync()
    {
        GameServerMetrics live = await ServerStats();
        IReadOnlyList<FoxAnnouncement> items = await FoxWeb.AnnouncementsAsync();
        announcementList.Controls.Clear();
        FoxAnnouncement? featured = items.FirstOrDefault(item =>
            item.Type == "Технические работы" || item.IsMaintenance == true || item.Type == "Объявление");
        ShowAnnouncement(featured ?? items.FirstOrDefault() ?? new FoxAnnouncement(
            Tr("НОВОСТИ ПРОЕКТА"), Tr("Объявления с сайта FOX"), Tr("Здесь будут отображаться новости, технические работы и вайпы."), null, null, null), true);
        foreach (Control orphan in announcementPicture.Controls) { announcementPicture.Controls.Remove(orphan); orphan.Dispose(); }
        ClearAnnouncementPicture();
        // The image load is started without awaiting, so a slow or failing image does not delay
        // the metrics and cards below.
        if (!string.IsNullOrWhiteSpace(featured?.ImageUrl))
            _ = LoadAnnouncementImageAsync(featured.ImageUrl);
        // Announcements stay first; the equal-sized Server Scene below reports metrics.
        await RefreshServerSceneAsync(live,
            applyReadout: value => announcementDate.Text = $"ОНЛАЙН: {value.Readout}",
            statusLiveState: (value, status) => announcementState.Text = $"●  {value}РОВЕРЯЕТСЯ • ПОСЛ. ПРОВЕРКА {DateTime.Now:HH:mm}");
        if (items.Count > 1)
        {
            bool hasUnnamedStatus = false;
            int ordinary = 0;
            // Cards cover at most items 2 to 4; ordinary counts 0, 1, 2, so only the first two
            // cards are passed to AddSeenAnnouncement.
            foreach (FoxAnnouncement item in items.Skip(1).Take(3))
            {
                Button card = MakeAnnouncementCard(item);
                card.Width = 318;
                announcementList.Controls.Add(card);
                hasUnnamedStatus |= !IsNamedStatus(item.Type ?? item.Category);
                if (ordinary++ < 2) AddSeenAnnouncement(item);
            }
            if (hasUnnamedStatus) await MarkPanelStateAsync("Announcements:active");
        }
        ShowNewAnnouncementOnce(items);
    }

    /// <summary>
    /// Considers only the first entry. It is shown when it has a non-blank ID that is not already
    /// in the seen file; otherwise nothing happens.
    /// </summary>
    private void ShowNewAnnouncementOnce(IReadOnlyList<FoxAnnouncement> entries)
    {
        string[] seen;
        // A missing or unreadable seen file counts as empty, so the notice is shown rather than
        // the refresh failing.
        try { seen = File.Exists(SeenAnnouncementPath) ? File.ReadAllLines(SeenAnnouncementPath) : Array.Empty<string>(); }
        catch { seen = Array.Empty<string>(); }
        FoxAnnouncement? item = entries.FirstOrDefault();
        if (item is not null && (string.IsNullOrWhiteSpace(item.Id) || seen.Contains(item.Id, StringComparer.Ordinal))) item = null;
        if (item is null || IsDisposed) return;
        string kind = item.Type ?? (item.IsMaintenance == true ? Tr("ТЕХНИЧЕСКИЕ РАБОТЫ") : Tr("ОБЪЯВЛЕНИЕ"));
        string title = CleanAnnouncementText(kind);
        string body = CleanAnnouncementText(item.Title ?? title), message = CleanAnnouncementText(item.Body ?? item.Description ?? "");
        // Dispose regardless of the modal result so the dialog cannot leak a native form handle.
        using AnnouncementNoticeDialog dialog = new(body, title, message, item.PublishedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        dialog.ShowDialog(this);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SeenAnnouncementPath)!);
            // After the notice, the IDs of every entry in this batch are appended, not just the
            // shown one, so later entries in the same batch will not trigger the pop-up either.
            File.AppendAllLines(SeenAnnouncementPath, entries.Where(item => !string.IsNullOrWhiteSpace(item.Id)).Select(item => item.Id));
        }
        catch { }
    }

    private static string CleanAnnouncementText(string value) => Regex.Replace(
        Regex.Replace(Regex.Replace(Regex.Replace(System.Net.WebUtility.HtmlDecode(value ?? ""),
            @"\[([^\]]+)\]\(https?://[^)]+\)", "$1"), @"<https?://[^>]+>", "").Replace("**", "").Replace("__", "").Replace("~~", "").Replace("`", ""),
            @"(?m)^\s{0,3}#{1,6}\s*", ""), @"(?m)^\s*[-*+]\s+", "• ").Trim();

    /// <summary>
    /// Collapses all whitespace runs to single spaces. Text of 150 characters or fewer is kept
    /// whole; a 200-character text becomes its first 149 characters, trimmed at the end, plus "…".
    /// </summary>
    private static string ToAnnouncementPreview(string value)
    {
        string text = Regex.Replace(CleanAnnouncementText(value), @"\s+", " ").Trim();
        return text.Length <= 150 ? text : text[..149].TrimEnd() + "…";
    }

    /// <summary>
    /// Loads one image over HTTPS and places it only if no newer load has started. The counter
    /// value captured at the start is compared after the download and again on failure.
    /// </summary>
    private async Task LoadAnnouncementImageAsync(string url)
    {
        int load = announcementImageLoads;
        // URLs that TryMediaUri rejects are ignored, and the current picture is left as it is.
        if (!FoxWeb.TryMediaUri(url, out Uri imageUri)) return;
        FoxWeb.RequireTls12OrNewer();
        using HttpClient client = new(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null && FoxSecure.PinnedServerCertificate(certificate)
        });
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"FOX Rust Launcher {LocalVersionText}");
        // A 12-second timeout bounds the whole request, and exceeding it lands in the catch below.
        client.Timeout = TimeSpan.FromSeconds(12);
        try
        {
            using HttpResponseMessage direct = await client.GetAsync(imageUri, HttpCompletionOption.ResponseHeadersRead);
            using HttpResponseMessage response = FoxWeb.IsForbiddenByMediaHost(direct)
                ? await client.GetAsync(FoxWeb.FoxHost(imageUri.AbsoluteUri), HttpCompletionOption.ResponseHeadersRead) : direct;
            response.EnsureSuccessStatusCode();
            // Only headers were awaited at first, so the full body is read here before decoding.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // The stream is left open, as the image reads from it for as long as it is used.
            MemoryStream stream = new(bytes);

            Image image = Image.FromStream(stream);
            // A load that a later refresh replaced drops its image.
            if (load != announcementImageLoads) { image.Dispose(); return; }
            announcementPicture.Image = image;
        }
        catch
        {
            // A failed load clears the picture only when it is still the latest load, so an older
            // failure cannot blank a newer image.
            if (load == announcementImageLoads) announcementPicture.Image = null;
        }
    }
}
