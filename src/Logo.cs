/*
 * Draws the launcher logo with GDI+ and exports it. DrawMark strokes two spiral arms built by
 * Spiral in one shared gradient, with an optional glow and a bright core. DrawTile places that
 * mark on a rounded dark tile. WriteIcon renders the tile at seven sizes and packs the PNGs into
 * an .ico file, WritePreview saves one PNG on the theme background, and LogoView paints the tile
 * inside a control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace AbyssLauncher
{
    internal static class Logo
    {
        public static readonly Color Light = Color.FromArgb(150, 228, 255);
        public static readonly Color Mid = Color.FromArgb(77, 184, 255);
        public static readonly Color Deep = Color.FromArgb(52, 96, 235);

        // Spiral arm from the outer to the inner radius (startDeg: -30 = upper-right, 150 = opposite).
        private static PointF[] Spiral(float cx, float cy, float outer, float inner,
                                       float turns, float startDeg)
        {
            // 160 points evenly spaced in t from 0 to 1; the radius falls from outer to inner
            // along t^0.9, slightly faster at the start, while the angle sweeps 360 * turns
            // degrees, so 0.9 turns covers 324 degrees.
            int n = 160;
            var pts = new PointF[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                float rr = outer - (outer - inner) * (float)Math.Pow(t, 0.9);
                double a = (startDeg + 360.0 * turns * t) * Math.PI / 180.0;
                pts[i] = new PointF(cx + (float)(Math.Cos(a) * rr), cy + (float)(Math.Sin(a) * rr));
            }
            return pts;
        }

        public static void DrawMark(Graphics g, RectangleF box) { DrawMark(g, box, true); }
        /// <summary>
        /// Every size is derived from d, the shorter side, so the mark stays round and scales with
        /// the box; both exits put back the caller's smoothing mode.
        /// </summary>
        public static void DrawMark(Graphics g, RectangleF box, bool withCore)
        {
            float d = Math.Min(box.Width, box.Height);
            float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
            float sw = d * 0.105f;
            // Keeps the round-capped stroke plus a 2% margin inside the box; for d = 100, sw =
            // 10.5 and outer = 50 - 5.25 - 2 = 42.75, with both arms ending near 10.26.
            float outer = d / 2f - sw / 2f - d * 0.02f;
            var arm = Spiral(cx, cy, outer, outer * 0.24f, 0.9f, -30f);
            // The second arm starts 180 degrees away and slightly further in, giving two
            // interleaved arms.
            var arm2 = Spiral(cx, cy, outer * 0.86f, outer * 0.24f, 0.9f, 150f);
            RectangleF gb = new RectangleF(cx - d / 2f, cy - d / 2f, d, d);

            var smooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // soft multi-layer bloom
            if (d >= 40)
            {
                // Ten wide pens of alpha 9 each, widest first; they overlap most near the stroke,
                // so the glow builds toward the arm. Marks under 40 px skip it.
                for (int i = 10; i >= 1; i--)
                {
                    using (var glow = new Pen(Color.FromArgb(9, Mid), sw + d * 0.018f * i))
                    { glow.StartCap = glow.EndCap = LineCap.Round; glow.LineJoin = LineJoin.Round;
                      g.DrawCurve(glow, arm, 0.4f); g.DrawCurve(glow, arm2, 0.4f); }
                }
            }

            // crisp gradient strokes (one gradient brush swept along both arms)
            using (var br = new LinearGradientBrush(gb, Light, Deep, 50f))
            {
                // The brush spans the whole square gb, so both arms sample one colour field: light
                // at one corner, mid at 45%, deep at the other.
                var cb = new ColorBlend(); cb.Colors = new[] { Light, Mid, Deep };
                cb.Positions = new[] { 0f, 0.45f, 1f }; br.InterpolationColors = cb;
                using (var p = new Pen(br, sw)) { p.StartCap = p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round; g.DrawCurve(p, arm, 0.4f); }
                // The inner arm is drawn at 78% width to read as secondary.
                using (var p = new Pen(br, sw * 0.78f)) { p.StartCap = p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round; g.DrawCurve(p, arm2, 0.4f); }
            }

            if (!withCore) { g.SmoothingMode = smooth; return; }

            // luminous core: radial falloff + bright hot center
            float cr = d * 0.17f;
            using (var gp = new GraphicsPath())
            {
                // The halo is 2.6 times the core diameter and fades from semi-opaque Light at the
                // centre to fully transparent Mid at its rim; a near-white dot of diameter cr is
                // painted on top.
                float h = cr * 2.6f;
                gp.AddEllipse(cx - h / 2f, cy - h / 2f, h, h);
                using (var pg = new PathGradientBrush(gp))
                {
                    pg.CenterColor = Color.FromArgb(170, Light);
                    pg.SurroundColors = new[] { Color.FromArgb(0, Mid) };
                    g.FillPath(pg, gp);
                }
                using (var hot = new SolidBrush(Color.FromArgb(248, 252, 255)))
                    g.FillEllipse(hot, cx - cr / 2f, cy - cr / 2f, cr, cr);
            }
            g.SmoothingMode = smooth;
        }

        /// <summary>Rounded deep-sky bookmark tile + centered spiral mark.</summary>
        public static void DrawTile(Graphics g, RectangleF r)
        {
            // Corner radius is 24% of the width, so it scales with tile size.
            float rad = r.Width * 0.24f;
            using (var path = Theme.Round(r, rad))
            {
                using (var bg = new LinearGradientBrush(r, Color.FromArgb(24, 34, 58),
                                                        Color.FromArgb(8, 11, 20), 70f))
                    g.FillPath(bg, path);
                // A top-to-bottom overlay fading from translucent Mid to transparent brightens the
                // upper part of the tile.
                using (var shine = new LinearGradientBrush(r, Color.FromArgb(55, Mid),
                                                           Color.FromArgb(0, Mid), 90f))
                    g.FillPath(shine, path);
                // The outline width grows with tile size but never drops below 1 px.
                using (var pen = new Pen(Color.FromArgb(70, 120, 200, 255), Math.Max(1f, r.Width / 128f)))
                    g.DrawPath(pen, path);
            }
            // A 17% inset on each side leaves the mark 66% of the tile.
            float pad = r.Width * 0.17f;
            DrawMark(g, new RectangleF(r.X + pad, r.Y + pad, r.Width - pad * 2, r.Height - pad * 2));
        }

        // ---- icon file generation ----
        public static void WriteIcon(string path)
        {
            // Each size is drawn afresh rather than scaled, so small icons keep crisp strokes.
            int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
            var pngs = new List<byte[]>();
            foreach (int s in sizes)
            {
                using (var bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb))
                {
                    using (var gg = Graphics.FromImage(bmp))
                    {
                        gg.SmoothingMode = SmoothingMode.AntiAlias;
                        gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        gg.Clear(Color.Transparent);
                        // The half-pixel offset and one-pixel-smaller rectangle keep the
                        // anti-aliased edge inside the bitmap.
                        DrawTile(gg, new RectangleF(0.5f, 0.5f, s - 1f, s - 1f));
                    }
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        pngs.Add(ms.ToArray());
                    }
                }
            }
            using (var fs = File.Create(path))
            using (var bw = new BinaryWriter(fs))
            {
                // ICONDIR
                bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)sizes.Length);
                // Image data starts after the 6-byte header and 16-byte entries, at 118 for seven
                // sizes, and each entry's offset then advances by the previous PNG's length.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    int s = sizes[i];
                    // A width or height byte of 0 means 256 in the ICO format.
                    bw.Write((byte)(s >= 256 ? 0 : s));
                    bw.Write((byte)(s >= 256 ? 0 : s));
                    bw.Write((byte)0); bw.Write((byte)0);
                    // Each entry lists colour count 0, reserved 0, one plane and 32 bits per
                    // pixel.
                    bw.Write((ushort)1); bw.Write((ushort)32);
                    bw.Write((uint)pngs[i].Length);
                    bw.Write((uint)offset);
                    offset += pngs[i].Length;
                }
                // PNG bytes are written in entry order, matching the offsets computed above.
                foreach (var png in pngs) bw.Write(png);
            }
        }

        public static void WritePreview(string path, int size)
        {
            using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var gg = Graphics.FromImage(bmp))
                {
                    gg.SmoothingMode = SmoothingMode.AntiAlias;
                    gg.Clear(Theme.Bg);   // opaque background behind the tile
                    // A 5% margin each side leaves the tile 90% of the image.
                    DrawTile(gg, new RectangleF(size * 0.05f, size * 0.05f, size * 0.9f, size * 0.9f));
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }

    internal class LogoView : UiControl
    {
        protected override void Draw(Graphics g)
        {
            // The half-pixel inset with a 1.5 px shrink keeps the outline inside the control's
            // visible area.
            Logo.DrawTile(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f));
        }
    }
}
