/*
 * Paints one shared background picture across the launcher's server area and animates card hover
 * states. ServerScene crops and caches the artwork at the size of the owner's ServerSceneBounds.
 * Each control that paints through it offsets that cache by its own position in the form, so a
 * SceneDeck and the cards inside it show one continuous image. Cards report mouse entry and exit
 * to Animate, which queues them and runs a 20 ms timer that moves each Hover value between 0 and
 * 1; cards repaint with colours blended by Hover.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace SysaNia;

internal sealed partial class LauncherForm
{
    private sealed class ServerScene : IDisposable
    {
        private readonly LauncherForm owner;
        private readonly Image? artwork;
        private Bitmap? background;
        private long lastFrame;
        private readonly System.Windows.Forms.Timer pulse = new() { Interval = 20 };
        /// <summary>
        /// Controls still animating, mapped to their direction: true moves Hover toward 1, false
        /// toward 0.
        /// </summary>
        private readonly Dictionary<Control, bool> transitions = new();

        public ServerScene(LauncherForm owner)
        {
            this.owner = owner;
            // A missing resource leaves artwork null, and Paint then draws nothing.
            using var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("FoxServerScene");
            if (stream is not null)
            {
                using var source = Image.FromStream(stream);
                // Copied into a Bitmap so the image stays usable after the stream and source image
                // are disposed.
                artwork = new Bitmap(source);
            }
            pulse.Tick += (_, _) => Advance();
        }

        public void Paint(Graphics graphics, Control surface)
        {
            var target = owner.ServerSceneBounds;
            if (target.IsEmpty || artwork is null) return;
            // The cache is rebuilt only when the target size changes; a null cache compares
            // unequal, so the first paint builds it.
            if (background?.Size != target.Size)
            {
                background?.Dispose();
                background = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppPArgb);
                using var sceneGraphics = Graphics.FromImage(background);
                sceneGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Scale to cover, so the larger ratio fills both dimensions and crops the other.
                // For example, a 2000×1000 artwork into an 800×600 target gives max(0.4, 0.6)=0.6.
                // That yields a 1333×1000 source rectangle starting at x≈(2000−1333)×0.57≈380.
                float scale = Math.Max((float)target.Width / artwork.Width, (float)target.Height / artwork.Height);
                float sourceW = target.Width / scale, sourceH = target.Height / scale;
                var source = new RectangleF((artwork.Width - sourceW) * 0.57f, (artwork.Height - sourceH) * 0.47f, sourceW, sourceH);
                sceneGraphics.DrawImage(artwork, new Rectangle(Point.Empty, target.Size), source, GraphicsUnit.Pixel);
                using var shade = new LinearGradientBrush(new Rectangle(Point.Empty, target.Size),
                                                         Color.FromArgb(56, 12, 14, 18), Color.FromArgb(74, 12, 14, 18), LinearGradientMode.Vertical);
                sceneGraphics.FillRectangle(shade, new Rectangle(Point.Empty, target.Size));
            }
            var surfaceOrigin = Point.Empty;
            // Sums Left/Top up the parent chain to place the surface in owner coordinates; a
            // surface outside the owner draws nothing.
            for (Control? current = surface; !ReferenceEquals(current, owner); current = current.Parent)
            {
                if (current is null) return;
                surfaceOrigin.Offset(current.Left, current.Top);
            }
            var destination = new Rectangle(target.Left - surfaceOrigin.X, target.Top - surfaceOrigin.Y, target.Width, target.Height);
            // Copies only the part of the cache inside the clip, offset so the image lines up with
            // the form.
            var visible = Rectangle.Intersect(destination, Rectangle.Ceiling(graphics.VisibleClipBounds));
            if (visible.Width > 0 && visible.Height > 0)
                graphics.DrawImage(background, visible, visible.X - destination.X, visible.Y - destination.Y,
                                   visible.Width, visible.Height, GraphicsUnit.Pixel);
        }

        public void Animate(Control control, bool entered)
        {
            if (control.IsDisposed || control.Disposing || owner.IsDisposed || control is not ISceneHover state) return;
            // Skips a control already at its target with nothing pending. A pending control is
            // re-queued, so it can reverse direction mid-animation.
            if (state.Hover == (entered ? 1F : 0F) && !transitions.ContainsKey(control)) return;
            transitions[control] = entered;
            // The timestamp is reset on start so the first tick does not count idle time.
            if (!pulse.Enabled) { lastFrame = Stopwatch.GetTimestamp(); pulse.Start(); }
        }

        private void Advance()
        {
            var now = Stopwatch.GetTimestamp();
            // Progress is time-based: 140 ms covers the full 0–1 range, so a 20 ms tick adds about
            // 0.14 however late it fires.
            float frames = (float)(Stopwatch.GetElapsedTime(lastFrame, now).TotalMilliseconds / 140);
            lastFrame = now;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (var (control, entered) in transitions.ToArray())
            {
                // Hidden or disposed controls are reset to rest and dropped.
                if (control.IsDisposed || !control.Visible) { if (control is ISceneHover cancelled) cancelled.Hover = 0; transitions.Remove(control); continue; }
                var state = (ISceneHover)control; state.Hover = Math.Clamp(state.Hover + (entered ? frames : -frames), 0, 1);
                control.Invalidate();
                if (state.Hover == (entered ? 1F : 0F)) transitions.Remove(control);
            }
            // The timer runs only while at least one control is animating.
            if (transitions.Count == 0) pulse.Stop();
        }

        public void Dispose()
        {
            pulse.Dispose(); transitions.Clear(); background?.Dispose(); artwork?.Dispose();
        }
    }

    private sealed class SceneDeck : FlowLayoutPanel
    {
        private readonly ServerScene scene;
        /// <summary>
        /// Double buffering avoids flicker, since the whole scene is redrawn behind the flowed
        /// children on each background paint.
        /// </summary>
        internal SceneDeck(ServerScene scene) { this.scene = scene; DoubleBuffered = true; }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            scene.Paint(e.Graphics, this);
        }
    }

    private sealed class SceneServerCard : Panel, ISceneHover
    {
        private readonly ServerScene scene;
        private readonly bool ranked;
        public float Hover { get; set; }
        public SceneServerCard(ServerScene scene, bool ranked)
        {
            this.scene = scene; this.ranked = ranked;
            DoubleBuffered = true; ResizeRedraw = true;
            MouseEnter += EnterCard; MouseLeave += LeaveCard;
            VisibleChanged += (_, _) => { if (!Visible) Hover = 0; };
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Child GuardButtons get the scene too. Children forward mouse events, so hovering a
            // child keeps the card highlighted.
            if (e.Control is GuardButton normal) normal.Scene = scene;
            e.Control.MouseEnter += EnterCard;
            e.Control.MouseLeave += LeaveCard;
        }
        private void EnterCard(object? _, EventArgs __) { scene.Animate(this, true); }
        /// <summary>
        /// MouseLeave also fires when the pointer moves onto a child; checking the cursor position
        /// keeps the card entered in that case.
        /// </summary>
        private void LeaveCard(object? _, EventArgs __) { scene.Animate(this, ClientRectangle.Contains(PointToClient(MousePosition))); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            var g = e.Graphics;
            scene.Paint(g, this);
            // Cards under 18 px in either dimension show only the scene.
            if (Width < 18 || Height < 18) return;
            // The 4 px inset leaves room for the ranked glow, drawn up to 3 px outside the card.
            var cardRect = new RectangleF(4, 4, Width - 9, Height - 9);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Outer rings are fainter. At Hover 0, alpha is 21, 28 and 35 for glow 3 to 1, and
            // full hover adds 19 to each.
            if (ranked)
                for (int glow = 3; glow >= 1; glow--)
                    using (var path = RoundRectangle(RectangleF.Inflate(cardRect, glow, glow), 11 + glow))
                    using (var soft = new Pen(Color.FromArgb((int)(42 + Hover * 19) - glow * 7, 255, 202, 81)))
                        g.DrawPath(soft, path);
            using var card = RoundRectangle(cardRect, 11);
            using var background = new LinearGradientBrush(cardRect,
                Blend(Color.FromArgb(193, 14, 17, 23), Color.FromArgb(177, 32, 29, 30), Hover),
                Blend(Color.FromArgb(230, 10, 12, 17), Color.FromArgb(221, 26, 21, 23), Hover), LinearGradientMode.Vertical);
            g.FillPath(background, card);
            using var rim = new Pen(ranked ? Blend(Color.FromArgb(246, 239, 183, 63), TopRankGold, Hover) : Blend(Color.FromArgb(165, 81, 78, 80), Color.FromArgb(225, 179, 101, 65), Hover), ranked ? 1.6F : 1F);
            g.DrawPath(rim, card);
        }
    }

    /// <summary>
    /// ToString shows an unread marker, the local short date, then the message on one line, or a
    /// fixed label when the message is blank.
    /// </summary>
    private sealed record SupportReply(long Id, string ReportId, string Message, DateTimeOffset CreatedUtc, bool HasImage, bool Unread)
    {
        public override string ToString()
            => (Unread ? "● " : "") + CreatedUtc.LocalDateTime.ToString("g") + " · " +
               (string.IsNullOrWhiteSpace(Message) ? "Скриншот от поддержки" : Message.ReplaceLineEndings(" "));
    }

    private enum GuardGlyph
    {
        Top,
        Play,
        Folder,
        Group,
        Steam,
        Account,
        Security,
        Home,
        Servers,
        Settings,
        News,
        Info,
        Support,
        Privacy,
        Fox,
        Update,
        Download,
        Cloud,
        Key,
        Online,
        Maintenance,
        Offline,
    }

    /// <summary>
    /// Controls that ServerScene can animate; Hover runs from 0 at rest to 1 when fully hovered.
    /// </summary>
    private interface ISceneHover
    {
        float Hover { get; set; }
    }
}
