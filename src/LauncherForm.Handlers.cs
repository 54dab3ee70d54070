/*
 * Custom-painted buttons, a support-reply dialog, storage of a per-account support credential, and
 * the main form's lifecycle handlers. GuardButton draws a rounded gradient body blended by its
 * Hover value, with an optional icon placed beside its text. The reply dialog works from a
 * snapshot of supportReplies; marking them read sends a bearer-authenticated POST and then forces
 * an inbox refresh. The credential is kept per account as a DPAPI-encrypted file, and reads that
 * fail are treated as a missing credential. The form handlers start refreshes on Load and Shown,
 * tie timers to refresh methods, release resources on close, and ask before closing while the game
 * runs.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    private sealed record ServerLink(string Id, string Name, string Address, string ClientProfile, string ProjectUrl);

    /// <summary>
    /// Hover is the weight passed to Blend between the idle and highlighted colours; the
    /// OnMouseEnter and OnMouseLeave overrides ask Scene to change it.
    /// </summary>
    private sealed class GuardButton : Button, ISceneHover
    {
        public ServerScene? Scene { get; set; }
        public GuardGlyph? Glyph { get; set; }
        public float Hover { get; set; }

        protected override void OnMouseEnter(EventArgs args)
        {
            base.OnMouseEnter(args);
            // Only enabled buttons start the highlight, but leaving always animates back, so a
            // button disabled while hovered still returns to rest.
            if (Enabled) Scene?.Animate(this, true);
        }

        protected override void OnMouseLeave(EventArgs args)
        {
            base.OnMouseLeave(args);
            Scene?.Animate(this, false);
        }

        protected override void OnVisibleChanged(EventArgs args)
        {
            base.OnVisibleChanged(args);
            // Resetting Hover on hide means the button does not reappear already highlighted.
            if (!Visible) Hover = 0f;
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            // Without a scene or glyph, when not flat, or below 12 pixels, the stock button
            // painting is used.
            if ((Scene == null && Glyph == null) || FlatStyle != FlatStyle.Flat || Width < 12 || Height < 12)
            {
                base.OnPaint(args);
                return;
            }

            // A button counts as primary only while its BackColor equals FoxOrange; any other back
            // colour gets the dark palette.
            var primary = BackColor == FoxOrange;
            var hover = Enabled ? Hover : 0f;
            var top = primary
                ? Blend(Color.FromArgb(255, 134, 61), Color.FromArgb(255, 171, 98), hover)
                : Blend(Color.FromArgb(42, 46, 56), Color.FromArgb(67, 65, 70), hover);
            var bottom = primary
                ? Blend(Color.FromArgb(230, 73, 24), Color.FromArgb(255, 101, 38), hover)
                : Blend(Color.FromArgb(23, 26, 34), Color.FromArgb(34, 36, 43), hover);
            // A glyph-only secondary button has no scene, so its gradient comes from its own
            // BackColor instead of the fixed dark colours.
            if (Scene == null && !primary)
            {
                top = ControlPaint.Light(BackColor, 0.1f);
                bottom = BackColor;
            }
            // The disabled colours replace every earlier choice, including the primary palette.
            if (!Enabled)
            {
                top = Color.FromArgb(59, 55, 53);
                bottom = Color.FromArgb(40, 39, 39);
            }

            // The body is inset by one pixel so the outline pen stays inside the client area.
            var bounds = Rectangle.Inflate(ClientRectangle, -1, -1);
            using var path = RoundRectangle(bounds, 6f);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical);
            args.Graphics.FillPath(brush, path);
            using var outline = new Pen(primary && Enabled ? Color.FromArgb(205, 255, 174, 97) : Blend(Color.FromArgb(98, 105, 113), Color.FromArgb(178, 128, 102), hover));
            args.Graphics.DrawPath(outline, path);

            var text = new Rectangle(bounds.Left + Padding.Left + 2, bounds.Top + Padding.Top, Math.Max(1, bounds.Width - Padding.Horizontal - 4), Math.Max(1, bounds.Height - Padding.Vertical));
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
            // With mnemonics off, '&' is drawn literally; with them on but cues hidden, the
            // underline is suppressed.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            if (Glyph is { } glyph)
            {
                var textWidth = TextRenderer.MeasureText(args.Graphics, Text, Font, new Size(short.MaxValue, short.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                var requestedSize = TextAlign == ContentAlignment.MiddleLeft ? 25 : 21;
                // Example: a left-aligned button requests 25; with bounds height 38 and 200 pixels
                // of text area holding 120 pixels of text, the limits are 31 and 76, so the icon
                // is 25. If the text leaves under 10 pixels, the icon is skipped.
                var size = Math.Min(requestedSize, Math.Min(bounds.Height - 7, text.Width - textWidth - 4));
                // With no text only the height limits the icon, since there is nothing to leave
                // room for.
                if (string.IsNullOrEmpty(Text)) size = Math.Min(requestedSize, bounds.Height - 7);
                if (size >= 10)
                {
                    var left = text.Left;
                    // Centring treats icon, 3-pixel gap and text as one group: with a text area of
                    // 200, text 120 and icon 21, the icon starts 28 pixels in.
                    if (TextAlign != ContentAlignment.MiddleLeft) left += Math.Max(0, (text.Width - textWidth - size - 3) / 2);
                    GuardIcons.Draw(args.Graphics, glyph, new Rectangle(left, bounds.Top + (bounds.Height - size) / 2, size, size));
                    if (!string.IsNullOrEmpty(Text))
                    {
                        text = Rectangle.FromLTRB(left + size + 3, text.Top, text.Right, text.Bottom);
                        // The text then starts just after the icon and is drawn left-aligned
                        // without padding, so it matches the width measured above.
                        flags = (flags & ~TextFormatFlags.HorizontalCenter) | TextFormatFlags.Left | TextFormatFlags.NoPadding;
                    }
                }
            }
            TextRenderer.DrawText(args.Graphics, Text, Font, text, Enabled ? (primary ? Color.FromArgb(30, 13, 5) : ForeColor) : Color.FromArgb(169, 167, 165), flags);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(args.Graphics, Rectangle.Inflate(bounds, -3, -3));
        }

        protected override void OnResize(EventArgs args)
        {
            base.OnResize(args);
            if (Width < 12 || Height < 12) return;
            // The corner size is 14 pixels or half the height, whichever is smaller: a
            // 20-pixel-high button gets 10.
            var radius = Math.Min(14, Height / 2);
            using var path = new GraphicsPath();
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius, Height - radius, radius, radius, 0, 90);
            path.AddArc(0, Height - radius, radius, radius, 90, 90);
            path.CloseFigure();
            // The old region is disposed only after the new one is assigned, so the control never
            // holds a disposed region.
            var old = Region;
            Region = new Region(path);
            old?.Dispose();
        }
    }

    private void ShowSupportReplies()
    {
        using var window = new Form
        {
            Text = "Ответы поддержки FOX GUARD",
            BackColor = Background,
            ForeColor = Color.White,
            Font = new Font(GuardFont, 10f),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(750, 460),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = false,
            MaximizeBox = false,
            MinimizeBox = false
        };
        AddLabel(window, "Ответы поддержки", 20, 16, 700, 38, 20, FontStyle.Bold, Color.White);
        var list = new ListBox { Bounds = new Rectangle(20, 71, 710, 144), BackColor = SurfaceRaised, ForeColor = Color.White, BorderStyle = BorderStyle.None, IntegralHeight = false, HorizontalScrollbar = true };
        var detail = new TextBox { Bounds = new Rectangle(20, 228, 710, 154), Multiline = true, ReadOnly = true, BackColor = Surface, ForeColor = Color.White, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical };
        var open = MakeButton("Открыть переписку на сайте", 20, 400, 266, 40, FoxOrange, Color.Black);
        var mark = MakeButton("Отметить все прочитанными", 299, 400, 242, 40, SurfaceRaised, Color.White);
        var close = MakeButton("Закрыть", 554, 400, 176, 40, SurfaceRaised, Color.White);
        // The dialog works on this snapshot, so replies that arrive later do not change the list
        // or the id sent when marking.
        var rows = supportReplies.ToArray();
        list.Items.AddRange(rows);
        // Empty or all-read lists leave marking disabled, so rows.Max below never runs on an empty
        // array.
        mark.Enabled = rows.Any(reply => reply.Unread);
        detail.Text = "Ответов пока нет.";
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is not SupportReply reply) return;
            detail.Text = reply.Message + (reply.HasImage ? Environment.NewLine + Environment.NewLine + "Скриншот доступен в переписке на сайте." : "");
        };
        open.Click += (_, _) =>
        {
            // A report id is put into the link fragment only when it parses as a 32-hex-digit
            // Guid; otherwise the plain cabinet page opens.
            var path = list.SelectedItem is SupportReply reply && Guid.TryParseExact(reply.ReportId, "N", out _) ? "/cabinet.html#report-" + reply.ReportId : "/cabinet.html";
            OpenGuardLink(SupportSite + path);
        };
        // Account and credential are captured when the dialog opens; the click does nothing if the
        // account field has changed since.
        var account = supportAccount;
        var credential = supportCredential;
        mark.Click += async (_, _) =>
        {
            if (credential is null || account != steamId.Text) return;
            mark.Enabled = false;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, SupportSite + "/api/support/launcher/read");
                // Every shown reply up to the highest id is marked read in one request.
                request.Content = JsonContent.Create(new { through = rows.Max(reply => reply.Id) });
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
                using var response = await SupportHttp.SendAsync(request);
                response.EnsureSuccessStatusCode();
                // The dialog is closed before the forced inbox refresh.
                if (!window.IsDisposed) window.Close();
                await RefreshSupportInboxAsync(force: true);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                // On a network failure or timeout the dialog, if still open, shows the error and
                // re-enables the button for a retry.
                if (!window.IsDisposed) { detail.Text = "Не удалось обновить статус. Повтори попытку."; mark.Enabled = true; }
            }
        };
        close.Click += (_, _) => window.Close();
        window.Controls.AddRange(new Control[] { list, detail, open, mark, close });
        window.CancelButton = close;
        // Selecting the first row raises SelectedIndexChanged, which replaces the placeholder with
        // that reply.
        if (rows.Length > 0) list.SelectedIndex = 0;
        window.ShowDialog(this);
    }

    private static string SupportCredentialPath(string steam) => Path.Combine(LauncherData, "support", steam + ".bin");

    private static string? ReadSupportCredential(string steam)
    {
        var path = SupportCredentialPath(steam);
        try
        {
            // Missing files and files over 4096 bytes return null without being decrypted.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            // CurrentUser scope means only the same Windows user can decrypt the file.
            var value = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            // Only a 64-character hex string is accepted; anything else counts as no credential.
            return value.Length == 64 && value.All(Uri.IsHexDigit) ? value : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    private static void SaveSupportCredential(string steam, string value)
    {
        var path = SupportCredentialPath(steam);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.ASCII.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    private void LauncherForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // Cancellation is signalled before the source is disposed, so pending work sees the
        // cancel.
        antiCheatCancellation?.Cancel();
        antiCheatCancellation?.Dispose();
        refreshTimer.Dispose();
        newsRefreshTimer.Dispose();
        announcementTimer.Dispose();
        announcementPicture.Image?.Dispose();
        serverStatusTimer.Dispose();
        gameTitleTimer.Stop();
        gameTitleTimer.Dispose();
        manualGameDetectionTimer.Stop();
        manualGameDetectionTimer.Dispose();
        CloseStartupOverlay();
        rustProcess?.Dispose();
        rustProcess = null;
    }

    /// <summary>
    /// The server scene is released on Disposed rather than in FormClosed.
    /// </summary>
    private void LauncherForm_Disposed(object? sender, EventArgs e) => serverScene.Dispose();

    private void LauncherForm_Resize(object? sender, EventArgs e)
    {
        ApplyResponsiveLayout();
        InvalidateServerScene();
    }

    private void GameTitleTimer_Tick(object? sender, EventArgs e) => SetRunningGameWindowTitle();

    private void ManualGameDetectionTimer_Tick(object? sender, EventArgs e) => DetectManuallyStartedGame();

    /// <summary>
    /// These async void handlers let a timer tick start an awaited refresh.
    /// </summary>
    private async void ServerStatusTimer_Tick(object? sender, EventArgs e) => await RefreshServerStatusesAsync();

    private void RefreshTimer_Tick(object? sender, EventArgs e) => RefreshSteamDetails();

    private async void NewsRefreshTimer_Tick(object? sender, EventArgs e) => await RefreshTelegramNewsAsync();

    private async void AnnouncementTimer_Tick(object? sender, EventArgs e) => await RefreshAnnouncementsAsync();

    private void LauncherForm_Shown(object? sender, EventArgs e)
    {
        // The status refresh is started without waiting, so the detection timer starts at once.
        _ = RefreshServerStatusesAsync();
        manualGameDetectionTimer.Start();
    }

    private async void LauncherForm_Load(object? sender, EventArgs e)
    {
        // The update check finishes before news and announcements, which then load in parallel.
        await CheckLauncherUpdatesAsync(showNoUpdate: false);
        await Task.WhenAll(RefreshTelegramNewsAsync(), RefreshAnnouncementsAsync());
    }

    private void LauncherForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // If the game is running, Yes cancels the anti-cheat work and kills the game's process
        // tree before closing goes on; No cancels the close.
        if (!IsGameRunning()) return;
        var result = MessageBox.Show(this, Tr("Rust ещё запущен. Закрыть игру вместе с лаунчером?"), Tr("FOX GUARD — игра запущена"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result == DialogResult.Yes)
        {
            antiCheatCancellation?.Cancel();
            // Any failure to find or kill the process is ignored, and the launcher still closes.
            try { using var process = Process.GetProcessById(runningGamePid!.Value); process.Kill(entireProcessTree: true); }
            catch { }
            return;
        }
        e.Cancel = true;
    }

    /// <summary>
    /// Returns null when the key is null or the SteamPath value is missing or not a string.
    /// </summary>
    internal static string? GetSteamPath(RegistryKey? key) => key?.GetValue("SteamPath") as string;

    private sealed record LauncherRelease(Version Version, string Sha256, long SizeBytes);
    private sealed record TelegramPost(string Url, DateTimeOffset? PublishedAt, string Text);
}
