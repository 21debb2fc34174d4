/*
 * Loads remote images through a per-URL task cache backed by 128-pixel PNG thumbnails on disk, and
 * builds the Home page from instance data. HomePage.Build disposes and recreates all of its child
 * controls on each show and on each resize while visible: a Hero card, up to four recent
 * InstanceRow entries, then a grid of InstanceTile cards sorted by name. Each card reads running
 * state from MainForm when it is built or drawn, and sends clicks back to MainForm to play, stop,
 * open or create instances. Images.CacheDir must be set before the first call to Images.Get,
 * because Load combines it into the cache file path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AbyssLauncher
{
    // ---------- Images (cached) ----------

    internal static class Images
    {
        public static string CacheDir;
        /// <summary>
        /// Each URL maps to one shared task, so callers asking for the same image at the same time
        /// await one download. A load that fails stays cached as a null result and is not tried
        /// again while the process runs.
        /// </summary>
        private static readonly Dictionary<string, Task<Image>> cache = new Dictionary<string, Task<Image>>();

        public static Task<Image> Get(string url)
        {
            // A null or empty URL completes at once with no image, and nothing is added to the
            // cache.
            if (string.IsNullOrEmpty(url)) return Task.FromResult<Image>(null);
            Task<Image> t;
            if (!cache.TryGetValue(url, out t)) { t = Load(url); cache[url] = t; }
            return t;
        }

        private static async Task<Image> Load(string url)
        {
            try
            {
                // The file name is the SHA-1 hex of the URL, so any URL gives a safe 40-character
                // name plus ".png".
                string file = Path.Combine(CacheDir, Hash(url) + ".png");
                if (File.Exists(file))
                {
                    // The bytes are read into memory and copied into a new Bitmap, so the returned
                    // image does not depend on the stream and the file stays unlocked. Files on
                    // disk are already thumbnails and are not scaled again.
                    byte[] cached = File.ReadAllBytes(file);
                    using (var ms = new MemoryStream(cached)) using (var src = Image.FromStream(ms)) return new Bitmap(src);
                }
                byte[] data = await Net.Http.GetByteArrayAsync(url);
                // Decoding runs on a worker thread, while the download and the cache lookup stay
                // on the caller's context.
                Image img = await Task.Run(() => Decode(data));
                if (img == null) return null;
                Image thumb = Thumb(img, 128);
                img.Dispose();
                // A failure to write the cache is ignored, so the thumbnail is still returned and
                // only the disk copy is lost.
                try { Directory.CreateDirectory(CacheDir); thumb.Save(file, ImageFormat.Png); } catch { }
                return thumb;
            }
            catch { return null; }
        }

        private static Image Decode(byte[] data)
        {
            // GDI+ is tried first. Formats it rejects throw, and those bytes then go to the WPF
            // path.
            try { using (var ms = new MemoryStream(data)) using (var src = Image.FromStream(ms)) return new Bitmap(src); }
            catch {}
            return DecodeWpf(data);
        }

        /// <summary>
        /// Kept apart from Decode because a method that names WPF types fails as a whole where
        /// PresentationCore is missing (Mono), before its first line runs.
        /// </summary>
        private static Image DecodeWpf(byte[] data)
        {
            // fall back to the WPF decoders and re-encode as PNG
            try
            {
                using (var ms = new MemoryStream(data))
                {
                    // OnLoad caching decodes the pixels before the stream is disposed. Only the
                    // first frame is kept, so an animated source becomes a still image.
                    var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
                    using (var outMs = new MemoryStream())
                    {
                        // The position is rewound so Image.FromStream reads the PNG from its
                        // start.
                        enc.Save(outMs); outMs.Position = 0;
                        using (var src = Image.FromStream(outMs)) return new Bitmap(src);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The image is always stretched to a size-by-size square, whatever its aspect ratio.
        /// </summary>
        private static Image Thumb(Image img, int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                // Sources 32 pixels wide or less are scaled with nearest-neighbour, so a 16-pixel
                // icon grows to 128 with crisp square pixels instead of blur. Larger sources use
                // bicubic smoothing.
                g.InterpolationMode = img.Width <= 32 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(img, new Rectangle(0, 0, size, size));
            }
            return bmp;
        }

        private static string Hash(string s)
        {
            using (var sha = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    // ---------- Home ----------

    internal class HomePage : Page
    {
        private readonly ScrollHost scroll = new ScrollHost();

        public HomePage(MainForm app) : base(app)
        {
            scroll.Dock = DockStyle.Fill;
            Controls.Add(scroll);
            // The whole page is rebuilt on each resize, but only while the page is visible.
            // OnShown rebuilds it when it is shown again.
            scroll.Resize += (s, e) => { if (Visible) Build(); };
        }

        public override string Title { get { return "Home"; } }
        public override string TitleGlyph { get { return "\uE80F"; } }

        public override void OnShown() { Build(); }

        private void Build()
        {
            Control c = scroll.Content;
            c.SuspendLayout();
            // The list is copied before disposing, because disposing a control removes it from the
            // collection being enumerated.
            foreach (Control ch in c.Controls.Cast<Control>().ToList()) ch.Dispose();

            int pad = Theme.S(34);
            int w = c.Width - pad * 2;
            int y = Theme.S(24);

            var hero = new Hero(App);
            hero.SetBounds(pad, y, w, Theme.S(196));
            c.Controls.Add(hero);
            y += hero.Height + Theme.S(22);

            var h1 = new Heading("Jump in", 18f);
            h1.SetBounds(pad, y, w, h1.Height);
            c.Controls.Add(h1);
            y += h1.Height + Theme.S(10);

            // recent instances
            foreach (var inst in Instances.Recent().Take(4))
            {
                var row = new InstanceRow(App, inst);
                row.SetBounds(pad, y, w, Theme.S(78));
                c.Controls.Add(row);
                y += Theme.S(78) + Theme.S(10);
            }

            y += Theme.S(20);
            var h2 = new Heading("Library", 18f);
            h2.SetBounds(pad, y, w / 2, h2.Height);
            c.Controls.Add(h2);
            var add = new Btn("New instance", "\uE710", BtnStyle.Primary);
            // The button is right-aligned to the content width and centred vertically on the
            // heading row.
            add.Location = new Point(pad + w - add.Width, y + (h2.Height - add.Height) / 2);
            add.Click += (s, e) => App.NewInstance();
            c.Controls.Add(add);
            y += h2.Height + Theme.S(14);

            // all-instances grid
            int tw = Theme.S(196), th = Theme.S(248), gap = Theme.S(16);
            // Worked example, taking Theme.S as identity: w=900 gives (900+16)/(196+16) = 4
            // columns. The extra gap in the numerator allows for the last tile having no trailing
            // gap. The Max keeps at least one column when the page is narrower than a tile.
            int cols = Math.Max(1, (w + gap) / (tw + gap));
            int idx = 0;
            foreach (var inst in Instances.All.OrderBy(x => x.Name))
            {
                var tile = new InstanceTile(App, inst);
                tile.SetBounds(pad + (idx % cols) * (tw + gap), y + (idx / cols) * (th + gap), tw, th);
                c.Controls.Add(tile);
                idx++;
            }
            // This is a ceiling division for the row count. For example, 9 tiles in 4 columns
            // gives (9+3)/4 = 3 rows. With no instances it adds only the bottom margin.
            y += ((idx + cols - 1) / cols) * (th + gap) + Theme.S(30);

            c.ResumeLayout();
            // The content height is set only after all children are placed, so the scroll range
            // covers the last tile row.
            scroll.SetContentHeight(y);
        }
    }

    // The big welcome card on Home
    internal class Hero : UiControl
    {
        private readonly MainForm app;
        private readonly Instance last;
        private readonly Btn play;
        // pre-rendered, dimmed copy of the logo mark used as a backdrop
        private Bitmap watermark;

        public Hero(MainForm app)
        {
            this.app = app;
            // The card targets the last played instance from settings. If there is none, or it no
            // longer resolves, it falls back to the most recent instance. If that is also null, it
            // offers to create one.
            last = Instances.Find(app.Settings.LastInstance) ?? Instances.Recent().FirstOrDefault();
            if (last != null)
            {
                bool running = app.IsRunning(last);
                // The label, icon and style reflect the running state only when the card is built.
                // The click handler checks IsRunning again, so it acts on the current state.
                play = new Btn(running ? "Stop " + last.Name : "Play " + last.Name, running ? "\uE71A" : "\uE768", running ? BtnStyle.Danger : BtnStyle.Primary);
                play.Height = Theme.S(44); play.FontSize = 11f; play.Fit();
                play.Click += (s, e) => { if (app.IsRunning(last)) app.Stop(last); else app.Play(last); };
            }
            else
            {
                play = new Btn("Create an instance", "\uE710", BtnStyle.Primary);
                play.Height = Theme.S(44); play.FontSize = 11f; play.Fit();
                play.Click += (s, e) => app.NewInstance();
            }
            // The fixed dark blue gives the button a backdrop that matches the card's gradient,
            // not the page background.
            play.BackColor = Color.FromArgb(24, 40, 70);
            Controls.Add(play);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The button is pinned to the bottom-left padding, so it follows the card height.
            play.Location = new Point(Theme.S(30), Height - Theme.S(28) - play.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (watermark != null) { watermark.Dispose(); watermark = null; }   // rebuild backdrop to fit
        }

        protected override void Dispose(bool disposing)
        {
            // Home disposes and rebuilds the hero on every resize; its watermark goes with it.
            if (disposing && watermark != null) { watermark.Dispose(); watermark = null; }
            base.Dispose(disposing);
        }

        protected override void Draw(Graphics g)
        {
            RectangleF r = Bounds0;
            float rad = Theme.S(20);
            using (GraphicsPath path = Theme.Round(r, rad))
            {
                using (var grad = new LinearGradientBrush(r, Color.FromArgb(28, 52, 98), Color.FromArgb(20, 23, 33), 0f))
                    g.FillPath(grad, path);

                // glow and enlarged, dimmed copy of the logo behind everything (subtle backdrop)
                Region prev = g.Clip;
                // Drawing is clipped to the rounded card so the glow and watermark, which both
                // reach past the bounds, are cut at the rounded edge. The earlier clip is saved
                // and restored afterwards.
                g.SetClip(path, CombineMode.Intersect);
                using (var glow = new GraphicsPath())
                {
                    // The ellipse starts left of and above the card and is twice its height. Only
                    // its lower-right part shows, as a soft light in the top-left corner.
                    glow.AddEllipse(-r.Width * 0.25f, -r.Height * 0.9f, r.Width * 0.9f, r.Height * 2f);
                    using (var pgb = new PathGradientBrush(glow))
                    {
                        pgb.CenterColor = Color.FromArgb(70, 90, 190, 255);
                        // The colour fades from partly transparent blue at the centre to the same
                        // blue at zero alpha, so the glow has no visible edge.
                        pgb.SurroundColors = new[] { Color.FromArgb(0, 90, 190, 255) };
                        g.FillPath(pgb, glow);
                    }
                }
                // The watermark is 1.5 times the card height and is cached until a resize clears
                // it, so it is rendered once per size and not on every paint.
                if (watermark == null) watermark = BuildWatermark((int)(r.Height * 1.5f));
                // The image starts at 82% of its width back from the right edge, so the right 18%
                // is clipped. Being taller than the card and centred, it is also cut at the top
                // and bottom.
                g.DrawImageUnscaled(watermark, (int)(r.Right - watermark.Width * 0.82f),
                                               (int)(r.Y + (r.Height - watermark.Height) / 2f));
                g.Clip = prev;
                prev.Dispose();

                // The gradient rectangle is one pixel larger above and below the path, so the top
                // and bottom border pixels fall inside the vertical 90-degree fade. The alpha
                // fades from 70 to 10, brighter at the top.
                using (var border = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
                    Color.FromArgb(70, 140, 210, 255), Color.FromArgb(10, 140, 210, 255), 90f))
                using (var pen = new Pen(border, 1f))
                    g.DrawPath(pen, path);
            }

            float x = Theme.S(30);
            Theme.DrawText(g, "WELCOME BACK", Theme.Font(8.5f, true), Theme.Accent,
                new RectangleF(x, Theme.S(24), Width * .6f, Theme.S(18)), StringAlignment.Near, StringAlignment.Center);
            Theme.GradientText(g, "Ready to play, " + app.Settings.PlayerName, Theme.Font(22f, true),
                new RectangleF(x, Theme.S(42), Width * .62f, Theme.S(44)), StringAlignment.Near, StringAlignment.Center);
            // "instance" is singular only for a count of exactly one. The last-played part is left
            // out when there is no instance.
            string sub = Instances.All.Count + (Instances.All.Count == 1 ? " instance" : " instances")
                + (last != null ? "   ·   " + last.Name + " last played " + Instances.Ago(last.LastPlayed) : "");
            Theme.DrawText(g, sub, Theme.Font(10f, false), Color.FromArgb(170, 195, 225),
                new RectangleF(x, Theme.S(86), Width * .62f, Theme.S(22)), StringAlignment.Near, StringAlignment.Center);
        }

        // Renders the logo mark fully opaque, then dims it so it reads as a background glow.
        private static Bitmap BuildWatermark(int size)
        {
            // The size is never below 16 pixels, even for a very short card.
            size = Math.Max(16, size);
            var src = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (Graphics sg = Graphics.FromImage(src))
            {
                sg.SmoothingMode = SmoothingMode.AntiAlias;
                // The mark is drawn opaque first and faded in a second pass. Fading the finished
                // image avoids overlapping shapes building up to different opacities.
                Logo.DrawMark(sg, new RectangleF(0, 0, size, size), false);        // fully opaque
            }
            var soft = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (Graphics fg = Graphics.FromImage(soft))
            using (var ia = new ImageAttributes())
            {
                // Matrix33 scales alpha alone, so colours are kept and every pixel's alpha is
                // multiplied by 0.16.
                var cm = new ColorMatrix { Matrix33 = 0.16f };     // ~16% opacity overall
                ia.SetColorMatrix(cm);
                fg.DrawImage(src, new Rectangle(0, 0, size, size), 0, 0, size, size, GraphicsUnit.Pixel, ia);
            }
            src.Dispose();
            return soft;
        }
    }

    // A row representing an instance on Home
    internal class InstanceRow : UiControl
    {
        private readonly MainForm app;
        private readonly Instance inst;
        private readonly Btn play;
        private readonly IconBtn open;

        public InstanceRow(MainForm app, Instance inst)
        {
            this.app = app; this.inst = inst;
            Cursor = Cursors.Hand;
            bool running = app.IsRunning(inst);
            // As on the hero, the label is chosen at construction and the click handler checks the
            // live state.
            play = new Btn(running ? "Stop" : "Play", running ? "\uE71A" : "\uE768", running ? BtnStyle.Danger : BtnStyle.Primary);
            play.BackColor = Theme.Surface;              // sit on the row, not the page
            play.Click += (s, e) => { if (app.IsRunning(inst)) app.Stop(inst); else app.Play(inst); };
            open = new IconBtn("\uE712", BtnStyle.Ghost, 38);
            open.BackColor = Theme.Surface;
            open.Click += (s, e) => app.ShowInstance(inst);
            app.SetTip(open, "Open instance");
            Controls.Add(play); Controls.Add(open);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The buttons are laid out right to left: the open button sits 18 pixels from the
            // right edge, and play sits 8 pixels to its left. Both are centred vertically.
            open.Location = new Point(Width - Theme.S(18) - open.Width, (Height - open.Height) / 2);
            play.Location = new Point(open.Left - Theme.S(8) - play.Width, (Height - play.Height) / 2);
        }

        protected override void OnClick(EventArgs e) { base.OnClick(e); app.ShowInstance(inst); }
        public override bool Glows { get { return true; } }
        public override float GlowRadius { get { return Theme.S(14); } }

        protected override void Draw(Graphics g)
        {
            Theme.FillCard(g, Bounds0, Theme.S(14), Theme.Surface, hover);
            int iconSize = Theme.S(50);
            Theme.DrawInstanceIcon(g, inst, new RectangleF(Theme.S(16), (Height - iconSize) / 2f, iconSize, iconSize), Theme.S(12));

            float tx = Theme.S(82);
            var nameFont = Theme.Font(12f, true);
            // The text width leaves 220 scaled pixels on the right for the buttons.
            Theme.DrawText(g, inst.Name, nameFont, Theme.Text, new RectangleF(tx, Theme.S(14), Width - tx - Theme.S(220), Theme.S(26)), StringAlignment.Near, StringAlignment.Center);
            // The metadata line is worked out on every paint, so it shows "playing now" while the
            // instance runs, even though the button label was fixed at construction.
            string meta = inst.LoaderLabel + " " + inst.Version + "   ·   " + (app.IsRunning(inst) ? "playing now" : Instances.Ago(inst.LastPlayed));
            Theme.DrawText(g, meta, Theme.Font(10f, false), Theme.Dim, new RectangleF(tx, Theme.S(40), Width - tx - Theme.S(220), Theme.S(22)), StringAlignment.Near, StringAlignment.Center);

            if (inst.HasAbyss)
            {
                // badge right after the name
                float nameW = Math.Min(Theme.Measure(g, inst.Name, nameFont).Width, Width - tx - Theme.S(300));
                RectangleF badge = new RectangleF(tx + nameW + Theme.S(12), Theme.S(17), Theme.S(54), Theme.S(20));
                Theme.FillRound(g, badge, badge.Height / 2, Theme.AccentDark);
                Theme.DrawText(g, "Abyss", Theme.Font(8.5f, true), Theme.Accent, badge, StringAlignment.Center, StringAlignment.Center);
            }
        }
    }

    // A card for the instance grid on Home
    internal class InstanceTile : UiControl
    {
        private readonly MainForm app;
        private readonly Instance inst;

        public InstanceTile(MainForm app, Instance inst)
        {
            this.app = app; this.inst = inst;
            Cursor = Cursors.Hand;
        }
        public override bool Glows { get { return true; } }
        public override float GlowRadius { get { return Theme.S(16); } }
        protected override void OnClick(EventArgs e) { base.OnClick(e); app.ShowInstance(inst); }

        protected override void Draw(Graphics g)
        {
            Theme.FillCard(g, Bounds0, Theme.S(16), Theme.Surface, hover);
            float margin = Theme.S(14);                       // icon margin
            // The icon is a square sized from the tile width, and its margins set the top and both
            // sides. The labels are placed from its bottom edge.
            RectangleF iconRect = new RectangleF(margin, margin, Width - margin * 2, Width - margin * 2);
            Theme.DrawInstanceIcon(g, inst, iconRect, Theme.S(14));
            if (app.IsRunning(inst))
            {
                // The running badge overlaps the icon's top-left corner on a mostly opaque dark
                // green pill. It is checked on each paint.
                RectangleF runBadge = new RectangleF(iconRect.X + Theme.S(10), iconRect.Y + Theme.S(10), Theme.S(74), Theme.S(24));
                Theme.FillRound(g, runBadge, runBadge.Height / 2, Color.FromArgb(200, 12, 40, 26));
                Theme.DrawText(g, "Playing", Theme.Font(9f, true), Theme.Success, runBadge, StringAlignment.Center, StringAlignment.Center);
            }
            // labels sit just below the icon
            Theme.DrawText(g, inst.Name, Theme.Font(11.5f, true), Theme.Text, new RectangleF(margin, iconRect.Bottom + Theme.S(10), Width - margin * 2, Theme.S(24)), StringAlignment.Near, StringAlignment.Center);
            // The loader and version line sits 34 pixels below the icon, 10 pixels more than the
            // name box is tall, so the two lines do not overlap.
            Theme.DrawText(g, inst.LoaderLabel + " " + inst.Version, Theme.Font(9.5f, false), Theme.Dim, new RectangleF(margin, iconRect.Bottom + Theme.S(34), Width - margin * 2, Theme.S(20)), StringAlignment.Near, StringAlignment.Center);
        }
    }

}
