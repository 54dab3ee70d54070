/*
 * Holds the launcher window's palette, controls, timers and lookup tables, and the small painted
 * controls the window is built from. The card factories give each card the shared ServerScene.
 * Each card paints its own slice of the whole client area behind its content, so
 * InvalidateServerScene repaints every child together and the cards line up as one picture.
 * GuardIcons draws every icon from scaled vector shapes in a square fitted to the given bounds,
 * and it also renders the 32-pixel window icon. SetVersionBanner keeps the banner's source text
 * and shows only its Tr translation.
 */
using System.Drawing.Drawing2D;

namespace SysaNia;

internal enum LauncherLanguage { Russian, Belarusian, Ukrainian, English }

/// <summary>The window's own state: its colours, controls, timers and section tables.</summary>
internal sealed partial class LauncherForm
{
    private const string GuardFont = "Segoe UI";
    private const float DesignWidth = 1372f, DesignHeight = 680f;
    private static readonly Color Background = Color.FromArgb(13, 14, 17);
    private static readonly Color Surface = Color.FromArgb(22, 24, 29);
    private static readonly Color SurfaceRaised = Color.FromArgb(34, 37, 44);
    private static readonly Color FoxOrange = Color.FromArgb(255, 106, 36);
    private static readonly Color Muted = Color.FromArgb(150, 156, 168);
    private static readonly Color TopRankGold = Color.FromArgb(255, 206, 84);

    private readonly bool previewMode;
    private readonly string clientPath;
    private string? mainClientDirectory, aimClientDirectory, devblog133ClientDirectory, devblog116ClientDirectory;
    private string devblog116ExecutableName = "RustClient.exe";
    private readonly ServerScene serverScene;
    private string _versionState = $"ЛАУНЧЕР  v{LocalVersionText}";

    private readonly Button guardVersion = new();
    private Button? supportHeaderButton;
    private readonly Button launcherUpdateButton = new(), downloadCheckerButton = new();
    private readonly Label updateCaption = new();
    private readonly ProgressBar updateProgress = new();
    private readonly RichTextBox updateConsole = new();
    private readonly Label footer = new();
    private readonly Label steamState = new(), steamCheck = new(), antiCheatStatus = new(), steamAccount = new(), steamId = new();
    private readonly Label mainServerStatus = new(), aimServerStatus = new(), devblog133ServerStatus = new(), devblog116ServerStatus = new(), rustVibeServerStatus = new();
    private readonly Label mainClientFolderLabel = new(), aimClientFolderLabel = new(), devblog133FolderLabel = new(), devblog116FolderLabel = new(), rustVibeFolderLabel = new();
    private readonly Button mainPlayButton = new GuardButton(), aimPlayButton = new GuardButton(), devblog133PlayButton = new GuardButton(), devblog116PlayButton = new GuardButton(), rustVibePlayButton = new GuardButton();
    private readonly FlowLayoutPanel newsItems = new();
    private readonly PictureBox announcementPicture = new();
    // Counts the times the picture was cleared for a new announcement, so an older image load
    // that ends late is dropped.
    private int announcementImageLoads;
    private readonly Label announcementState = new(), announcementTitle = new(), announcementDescription = new(), announcementDate = new();
    private readonly Button announcementDetails = new();
    private readonly FlowLayoutPanel announcementList = new();
    private string? announcementLink;
    /// <summary>
    /// The null! values are assigned when the layout is built; reading them before then gives null.
    /// </summary>
    private Panel navSidebar = null!, navSummary = null!, navNews = null!;
    private Control? navHero;
    private readonly List<FlagLanguageButton> languageButtons = new();
    private readonly ToolTip languageToolTip = new();
    private readonly List<ServerCardView> serverCards = new();

    private readonly Dictionary<Control, (Rectangle, Font)> responsiveLayout = new();
    private readonly Dictionary<Control, string> originalControlTexts = new();
    private readonly Dictionary<string, Button> sectionButtons = new();
    private readonly Dictionary<string, Control[]> sectionContent = new();
    private bool sectionInitialized;
    private string? activeSection;

    /// <summary>
    /// Intervals are in milliseconds: 5000 is 5 s, 300_000 is 5 min and 60_000 is 1 min. WinForms
    /// timers tick on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 5000 };
    private readonly System.Windows.Forms.Timer newsRefreshTimer = new() { Interval = 300_000 };
    private readonly System.Windows.Forms.Timer announcementTimer = new() { Interval = 60_000 };
    private readonly System.Windows.Forms.Timer serverStatusTimer = new() { Interval = 60_000 };
    private readonly System.Windows.Forms.Timer gameTitleTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer manualGameDetectionTimer = new() { Interval = 5000 };
    private bool serverStatusRefreshInProgress;

    private sealed record ServerCardView(Panel Panel, Label Category, Label Title, Label Description, Label Folder, Button Group, Button Play);

    /// <summary>
    /// Mixes each channel, alpha included, linearly, with amount clamped to 0..1 and each result
    /// rounded. For example, black to FoxOrange at 0.5 gives 127.5, 53 and 18; 127.5 rounds to
    /// even, giving (128, 53, 18).
    /// </summary>
    private static Color Blend(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        int Mix(int a, int b) => (int)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(Mix(from.A, to.A), Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }

    /// <summary>
    /// The corner diameter is twice the radius, capped by the shorter side and never below 1. A
    /// radius too large therefore gives a pill or circle, not overlapping arcs; radius 8 on a
    /// 10-high box gives diameter 10. The arcs go clockwise from the top-left, and CloseFigure
    /// joins them with straight edges. The caller must dispose the path.
    /// </summary>
    private static GraphicsPath RoundRectangle(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        float diameter = Math.Max(1f, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>The whole client area: every scene-painted control shows its slice of it.</summary>
    private Rectangle ServerSceneBounds => ClientRectangle;

    /// <summary>
    /// Invalidate(true) also invalidates every child, so each scene-painted control redraws its
    /// slice.
    /// </summary>
    private void InvalidateServerScene() => Invalidate(true);

    /// <summary>
    /// Client width, less the scroll-bar width while the vertical bar shows, less 2 more, never
    /// below 1. For example, 400 wide with a 17-pixel bar gives 381.
    /// </summary>
    private static int FeedWidth(FlowLayoutPanel feed) =>
        Math.Max(1, feed.ClientSize.Width - (feed.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - 2);

    private static void FitFeedWidth(FlowLayoutPanel feed)
    {
        int width = FeedWidth(feed);
        foreach (Control item in feed.Controls) item.Width = width;
    }

    private void SetVersionBanner(string text, Color fore, Color back)
    {
        // _versionState keeps the untranslated text; only the button shows the Tr result.
        _versionState = text;
        guardVersion.Text = Tr(text);
        guardVersion.ForeColor = fore;
        guardVersion.BackColor = back;
    }

    /// <summary>Opens only absolute http or https addresses in the browser.</summary>
    private void OpenGuardLink(string? url)
    {
        // Null, relative paths, file: and any other scheme are dropped silently; the normalised
        // AbsoluteUri is what gets opened.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
        OpenWebLink(link.AbsoluteUri);
    }

    /// <summary>
    /// Tint alpha runs from 214 at the top to 196 at the bottom, so the scene shows slightly more
    /// toward the bottom.
    /// </summary>
    private Panel TintedSceneCard(int x, int y, int width, int height) => new SceneTintPanel
    {
        Scene = serverScene, TintTop = 214, TintBottom = 196, BackColor = Surface, Location = new(x, y), Size = new(width, height)
    };

    /// <summary>
    /// Right and bottom margins of 12 give the gap between cards when a layout panel places them.
    /// </summary>
    private Panel SceneCard(int width, int height, bool ranked) => new SceneServerCard(serverScene, ranked)
    {
        Size = new(width, height), BackColor = Color.Transparent, Margin = new Padding(0, 0, 12, 12)
    };

    /// <summary>Paints its slice of the server scene under a vertical dark tint from TintTop to TintBottom alpha.</summary>
    private class SceneTintPanel : Panel
    {
        /// <summary>
        /// With no scene only the tint is painted over the base background.
        /// </summary>
        public ServerScene? Scene { get; set; }
        public int TintTop { get; set; } = 220;
        public int TintBottom { get; set; } = 180;
        public SceneTintPanel() { DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Order matters: base clears to BackColor, then the scene slice is painted, then a
            // semi-transparent gradient of BackColor goes over both.
            base.OnPaintBackground(e);
            Scene?.Paint(e.Graphics, this);
            // LinearGradientBrush cannot be built for an empty rectangle, so a zero-size panel
            // skips the tint.
            if (Width < 1 || Height < 1) return;
            var bounds = new Rectangle(0, 0, Width, Height);
            // FromArgb(alpha, BackColor) replaces BackColor's own alpha with TintTop and
            // TintBottom.
            using var tint = new LinearGradientBrush(bounds, Color.FromArgb(TintTop, BackColor), Color.FromArgb(TintBottom, BackColor), LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(tint, bounds);
        }
    }

    private sealed class FoxHeroPanel : Panel
    {
        public FoxHeroPanel() { DoubleBuffered = true; ResizeRedraw = true; BackColor = Surface; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Below 2 pixels in either direction nothing is painted, not even the background.
            // Otherwise the panel gets a horizontal gradient from dark orange-brown to Surface
            // with a 4-pixel FoxOrange bar on the left edge.
            if (Width < 2 || Height < 2) return;
            var bounds = new Rectangle(0, 0, Width, Height);
            using var fill = new LinearGradientBrush(bounds, Color.FromArgb(74, 34, 18), Surface, LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(fill, bounds);
            using var accent = new SolidBrush(FoxOrange);
            e.Graphics.FillRectangle(accent, 0, 0, 4, Height);
        }
    }

    /// <summary>A flat rounded card.</summary>
    private sealed class GuardSurface : Panel
    {
        public GuardSurface() { DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing to the parent's colour first makes the corners outside the rounded path
            // match what is behind them; with no parent, Background is used.
            e.Graphics.Clear(Parent?.BackColor ?? Background);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset and the 1.5 shrink keep the 1-pixel antialiased rim inside the
            // control on every side.
            using var path = RoundRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8);
            using var fill = new SolidBrush(BackColor);
            e.Graphics.FillPath(fill, path);
            using var rim = new Pen(Color.FromArgb(48, 52, 60));
            e.Graphics.DrawPath(rim, path);
        }
    }

    private sealed class GlyphView : Control
    {
        private readonly GuardGlyph glyph;
        public GlyphView(GuardGlyph glyph)
        {
            this.glyph = glyph;
            // The transparent back colour lets the parent show around the glyph.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e) => GuardIcons.Draw(e.Graphics, glyph, ClientRectangle);
    }

    /// <summary>A small flag per language; the selected one is outlined.</summary>
    private sealed class FlagLanguageButton : Control
    {
        public LauncherLanguage Language { get; }
        public bool Selected { get; set; }

        public FlagLanguageButton(LauncherLanguage language)
        {
            Language = language;
            Size = new Size(30, 22);
            Cursor = Cursors.Hand;
            AccessibleName = language.ToString();
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The 3-pixel inset leaves room for the outline drawn last.
            var flag = new Rectangle(3, 3, Width - 6, Height - 6);
            // Stripes run from top to bottom. Belarusian repeats red, so red takes twice the
            // green's height. English has no case of its own: it falls to the default and gets a
            // cross drawn over three stripes.
            Color[] stripes = Language switch
            {
                LauncherLanguage.Russian => new[] { Color.White, Color.FromArgb(0, 57, 166), Color.FromArgb(213, 43, 30) },
                LauncherLanguage.Belarusian => new[] { Color.FromArgb(200, 49, 62), Color.FromArgb(200, 49, 62), Color.FromArgb(77, 153, 69) },
                LauncherLanguage.Ukrainian => new[] { Color.FromArgb(0, 87, 183), Color.FromArgb(255, 215, 0) },
                _ => new[] { Color.FromArgb(1, 33, 105), Color.FromArgb(200, 16, 46), Color.FromArgb(1, 33, 105) }
            };
            for (int i = 0; i < stripes.Length; i++)
            {
                // Stripe edges come from integer division, so the stripes meet with no gaps. For
                // example, a 16-high flag at top 3 with 3 stripes gives edges 3, 8, 13 and 19.
                int top = flag.Top + flag.Height * i / stripes.Length, bottom = flag.Top + flag.Height * (i + 1) / stripes.Length;
                using var brush = new SolidBrush(stripes[i]);
                e.Graphics.FillRectangle(brush, flag.Left, top, flag.Width, bottom - top);
            }
            if (Language == LauncherLanguage.English)
            {
                using var cross = new Pen(Color.White, 3);
                e.Graphics.DrawLine(cross, flag.Left + flag.Width / 2, flag.Top, flag.Left + flag.Width / 2, flag.Bottom);
                e.Graphics.DrawLine(cross, flag.Left, flag.Top + flag.Height / 2, flag.Right, flag.Top + flag.Height / 2);
            }
            // Selected gives a 2-pixel orange outline, otherwise a 1-pixel grey one. Setting
            // Selected does not repaint, so the caller must invalidate.
            using var outline = new Pen(Selected ? FoxOrange : Color.FromArgb(70, 74, 82), Selected ? 2 : 1);
            e.Graphics.DrawRectangle(outline, 1, 1, Width - 3, Height - 3);
        }
    }

    /// <summary>Simple vector icons, one per glyph.</summary>
    private static class GuardIcons
    {
        public static void Draw(Graphics graphics, GuardGlyph glyph, Rectangle bounds)
        {
            if (bounds.Width < 4 || bounds.Height < 4) return;
            // Save and Restore undo the antialias setting, so the caller's Graphics comes back
            // unchanged.
            var state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // s is the shorter side, and the square is centred. Every point is a fraction of s:
            // bounds of 40x20 at the origin give s 20, x 10 and y 0, so P(.5f, .5f) is (20, 10).
            float s = Math.Min(bounds.Width, bounds.Height), x = bounds.Left + (bounds.Width - s) / 2, y = bounds.Top + (bounds.Height - s) / 2;
            PointF P(float px, float py) => new(x + px * s, y + py * s);
            RectangleF R(float px, float py, float w, float h) => new(x + px * s, y + py * s, w * s, h * s);
            // The stroke is s/11 wide, at least 1.5; for example, s 28 gives about 2.5.
            using var pen = new Pen(FoxOrange, Math.Max(1.5f, s / 11)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var fill = new SolidBrush(FoxOrange);
            switch (glyph)
            {
                case GuardGlyph.Play: graphics.FillPolygon(fill, new[] { P(.28f, .18f), P(.82f, .5f), P(.28f, .82f) }); break;
                case GuardGlyph.Folder: graphics.DrawPolygon(pen, new[] { P(.1f, .25f), P(.4f, .25f), P(.48f, .35f), P(.9f, .35f), P(.9f, .8f), P(.1f, .8f) }); break;
                // Group and Account share the head-and-shoulders drawing. Security and Privacy
                // share the shield, and only Security adds the tick.
                case GuardGlyph.Group: case GuardGlyph.Account:
                    graphics.DrawEllipse(pen, R(.33f, .12f, .34f, .34f)); graphics.DrawArc(pen, R(.15f, .52f, .7f, .6f), 180, 180); break;
                case GuardGlyph.Steam: graphics.DrawEllipse(pen, R(.12f, .12f, .76f, .76f)); graphics.FillEllipse(fill, R(.5f, .28f, .2f, .2f)); graphics.DrawLine(pen, P(.55f, .4f), P(.25f, .68f)); break;
                case GuardGlyph.Security: case GuardGlyph.Privacy:
                    graphics.DrawPolygon(pen, new[] { P(.5f, .08f), P(.86f, .22f), P(.8f, .62f), P(.5f, .92f), P(.2f, .62f), P(.14f, .22f) });
                    if (glyph == GuardGlyph.Security) graphics.DrawLines(pen, new[] { P(.34f, .5f), P(.46f, .62f), P(.68f, .38f) }); break;
                case GuardGlyph.Home: graphics.DrawLines(pen, new[] { P(.1f, .5f), P(.5f, .14f), P(.9f, .5f) }); graphics.DrawRectangle(pen, x + .22f * s, y + .46f * s, .56f * s, .42f * s); break;
                case GuardGlyph.Servers: graphics.DrawRectangle(pen, x + .16f * s, y + .16f * s, .68f * s, .28f * s); graphics.DrawRectangle(pen, x + .16f * s, y + .56f * s, .68f * s, .28f * s); break;
                // Eight spokes every 45 degrees, running from radius .3 to .42 around the centre.
                case GuardGlyph.Settings: graphics.DrawEllipse(pen, R(.3f, .3f, .4f, .4f)); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; graphics.DrawLine(pen, P(.5f + (float)Math.Cos(a) * .3f, .5f + (float)Math.Sin(a) * .3f), P(.5f + (float)Math.Cos(a) * .42f, .5f + (float)Math.Sin(a) * .42f)); } break;
                case GuardGlyph.News: graphics.DrawRectangle(pen, x + .14f * s, y + .18f * s, .72f * s, .64f * s); graphics.DrawLine(pen, P(.26f, .38f), P(.74f, .38f)); graphics.DrawLine(pen, P(.26f, .6f), P(.62f, .6f)); break;
                case GuardGlyph.Info: graphics.DrawEllipse(pen, R(.1f, .1f, .8f, .8f)); graphics.DrawLine(pen, P(.5f, .45f), P(.5f, .72f)); graphics.FillEllipse(fill, R(.45f, .24f, .1f, .1f)); break;
                case GuardGlyph.Support: graphics.DrawArc(pen, R(.16f, .14f, .68f, .68f), 180, 180); graphics.DrawRectangle(pen, x + .12f * s, y + .46f * s, .16f * s, .26f * s); graphics.DrawRectangle(pen, x + .72f * s, y + .46f * s, .16f * s, .26f * s); break;
                case GuardGlyph.Fox: graphics.FillPolygon(fill, new[] { P(.1f, .1f), P(.35f, .3f), P(.65f, .3f), P(.9f, .1f), P(.84f, .55f), P(.5f, .9f), P(.16f, .55f) }); break;
                case GuardGlyph.Update: graphics.DrawArc(pen, R(.16f, .16f, .68f, .68f), 30, 300); graphics.FillPolygon(fill, new[] { P(.86f, .2f), P(.9f, .48f), P(.64f, .4f) }); break;
                case GuardGlyph.Download: graphics.DrawLine(pen, P(.5f, .12f), P(.5f, .66f)); graphics.DrawLines(pen, new[] { P(.28f, .46f), P(.5f, .68f), P(.72f, .46f) }); graphics.DrawLine(pen, P(.16f, .86f), P(.84f, .86f)); break;
                case GuardGlyph.Cloud: graphics.DrawArc(pen, R(.14f, .36f, .36f, .36f), 90, 180); graphics.DrawArc(pen, R(.32f, .2f, .42f, .42f), 180, 180); graphics.DrawArc(pen, R(.54f, .38f, .34f, .34f), 270, 180); graphics.DrawLine(pen, P(.32f, .72f), P(.71f, .72f)); break;
                case GuardGlyph.Key: graphics.DrawEllipse(pen, R(.1f, .3f, .36f, .36f)); graphics.DrawLines(pen, new[] { P(.46f, .48f), P(.9f, .48f), P(.9f, .64f) }); graphics.DrawLine(pen, P(.74f, .48f), P(.74f, .62f)); break;
                // Online and Offline use fixed green and red brushes instead of FoxOrange.
                case GuardGlyph.Online: graphics.FillEllipse(Brushes.MediumSeaGreen, R(.25f, .25f, .5f, .5f)); break;
                case GuardGlyph.Offline: graphics.FillEllipse(Brushes.IndianRed, R(.25f, .25f, .5f, .5f)); break;
                case GuardGlyph.Maintenance: graphics.DrawLine(pen, P(.2f, .8f), P(.62f, .38f)); graphics.DrawArc(pen, R(.5f, .12f, .38f, .38f), 120, 270); break;
                // A glyph without a case draws an upward chevron.
                default: graphics.DrawLines(pen, new[] { P(.2f, .62f), P(.5f, .3f), P(.8f, .62f) }); break;
            }
            graphics.Restore(state);
        }

        /// <summary>Draws the window icon: the fox glyph on a dark tile.</summary>
        public static Icon? CreateWindowIcon()
        {
            // The argument, external and not-implemented exceptions caught below give null, so
            // callers must handle a missing icon.
            try
            {
                using var bitmap = new Bitmap(32, 32);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Background);
                    Draw(graphics, GuardGlyph.Fox, new Rectangle(2, 2, 28, 28));
                }
                IntPtr handle = bitmap.GetHicon();
                using var owned = Icon.FromHandle(handle);
                // The clone is returned so the caller gets an Icon of its own while the FromHandle
                // wrapper is disposed here.
                return (Icon)owned.Clone();
            }
            catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.ExternalException or NotImplementedException) { return null; }
        }
    }
}
