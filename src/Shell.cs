/*
 * Draws the launcher's custom window chrome and small widgets, and defines a base page type plus
 * two plain data holders for project hits and installed content. TitleBar works out its three
 * window-button rectangles during Draw, and its mouse handlers test against whatever the last
 * paint stored. The status pill text is picked by priority: progress text, then status, then a
 * running instance, then an idle message. RailItem runs a caller-supplied action on click, and
 * ToastPopup sizes itself to its message and hides when clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AbyssLauncher {
    internal class TitleBar : UiControl {
        private readonly MainForm form;
        public string Status;
        public string ProgressLabel;
        public string ProgressText;
        public float Progress;
        public static Rectangle LogoRect { get { return new Rectangle(Theme.S(16), Theme.S(11), Theme.S(30), Theme.S(30)); } }

        public TitleBar(MainForm f) { form = f; Height = Theme.S(52); BackColor = Theme.Rail; }
        public string PageTitle = "Home"; public string PageGlyph = "\uE80F";
        /// <summary>
        /// These hit areas are assigned only in Draw. Until the first paint they are empty, so
        /// Contains is false and every left press becomes a drag or a maximize toggle.
        /// </summary>
        Rectangle minR, maxR, closeR;

        /// <summary>
        /// Repaints on every move so the hover fill follows the cursor from one window button to
        /// the next.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Presses on the window buttons are ignored here so that OnMouseClick handles them
            // instead of a drag starting.
            if (closeR.Contains(e.Location) || maxR.Contains(e.Location) || minR.Contains(e.Location)) return;
            // A second press within the double-click time reports Clicks == 2 and toggles
            // maximize; a single press hands off to the form's drag.
            if (e.Clicks == 2) form.ToggleMaximize();
            else form.DragWindow();
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (closeR.Contains(e.Location)) form.Close();
            else if (maxR.Contains(e.Location)) form.ToggleMaximize();
            else if (minR.Contains(e.Location)) form.WindowState = FormWindowState.Minimized;
        }
        protected override void Draw(Graphics g) {
            // The mark is painted here only when Fx.Enabled is false.
            if (!Fx.Enabled) Logo.DrawMark(g, LogoRect);
            Theme.DrawText(g, "abyss", Theme.Font(14, true), Theme.Text, new RectangleF(Theme.S(52), 0, Theme.S(80), Height));
            int sep = Theme.S(140);
            using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, sep, Theme.S(16), sep, Height - Theme.S(16));
            Theme.DrawGlyph(g, PageGlyph ?? "", 10, Theme.Dim, new RectangleF(sep + Theme.S(14), 0, Theme.S(20), Height));
            Theme.DrawText(g, PageTitle, Theme.Font(10.5f, true), Theme.Text, new RectangleF(sep + Theme.S(40), 0, Theme.S(400), Height));

            // Buttons are packed from the right edge. With Width 1000 and bw 46, close starts at
            // 954, maximize at 908 and minimize at 862, each spanning the full bar height.
            int bw = Theme.S(46);
            closeR = new Rectangle(Width - bw, 0, bw, Height);
            maxR = new Rectangle(Width - bw * 2, 0, bw, Height);
            minR = new Rectangle(Width - bw * 3, 0, bw, Height);
            // Draw gets no mouse arguments, so hover is tested against the live cursor converted
            // to client coordinates.
            Point cursor = PointToClient(Cursor.Position);
            if (hover && closeR.Contains(cursor)) using (SolidBrush sb = new SolidBrush(Color.FromArgb(196, 43, 28))) g.FillRectangle(sb, closeR);
            else if (hover && maxR.Contains(cursor)) using (SolidBrush sb = new SolidBrush(Theme.Raised)) g.FillRectangle(sb, maxR);
            else if (hover && minR.Contains(cursor)) using (SolidBrush sb = new SolidBrush(Theme.Raised)) g.FillRectangle(sb, minR);
            Theme.DrawGlyph(g, "\uE8BB", 8, Theme.Text, closeR);
            // The maximize button shows a different glyph while the form is maximized.
            Theme.DrawGlyph(g, form.WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922", 8, Theme.Text, maxR);
            Theme.DrawGlyph(g, "\uE921", 8, Theme.Text, minR);

            string st; Color stColor;
            // Progress text outranks status, and both use the accent colour. Only when neither is
            // set does the running-instance check apply.
            if (ProgressText != null) { st = ProgressText; stColor = Theme.Accent; }
            else if (Status != null) { st = Status; stColor = Theme.Accent; }
            else if (form.Running.Count > 0) { Instance r = Instances.Find(form.Running.Keys.First()); st = "Playing " + (r != null ? r.Name : "Minecraft"); stColor = Theme.Success; }
            else { st = "No instances running"; stColor = Theme.Faint; }

            Font sf = Theme.Font(9.5f, true);
            // The text width is capped at S(360), so long statuses are clipped inside the pill
            // rather than widening it.
            float tw = Math.Min(Theme.Measure(g, st, sf).Width, Theme.S(360));
            // The pill ends S(16) left of the minimize button and is S(40) wider than the text to
            // fit the dot and padding. At scale 1, with minR.Left 862 and tw 100, X is 706 and the
            // width is 140.
            RectangleF pill = new RectangleF(minR.Left - Theme.S(16) - tw - Theme.S(40), Theme.S(11), tw + Theme.S(40), Height - Theme.S(22));
            Theme.FillRound(g, pill, pill.Height / 2, Theme.Surface);
            if (ProgressText != null && Progress > 0) {
                // The fill is at least pill.Height wide, so a tiny fraction still shows a full
                // round cap. With Progress 0.5 and a pill 140 wide and 30 high, the bar is 70
                // wide.
                RectangleF bar = new RectangleF(pill.X, pill.Y, Math.Max(pill.Height, pill.Width * Progress), pill.Height);
                Theme.FillRound(g, bar, pill.Height / 2, Theme.AccentDark);
            }
            // An 8-pixel dot sits S(14) in and is centred vertically; its colour marks which
            // status case was chosen.
            using (SolidBrush dot = new SolidBrush(stColor)) g.FillEllipse(dot, pill.X + Theme.S(14), pill.Y + pill.Height / 2 - Theme.S(4), Theme.S(8), Theme.S(8));
            Theme.DrawText(g, st, sf, Theme.Dim, new RectangleF(pill.X + Theme.S(30), pill.Y, tw + Theme.S(6), pill.Height));
        }
    }

    internal class RailItem : UiControl {
        public readonly string Glyph;
        public readonly Instance Instance;
        public readonly string Label;
        /// <summary>
        /// Active and Running are only read in Draw, so whoever sets them must call Invalidate.
        /// </summary>
        public bool Active, Running;
        public bool IsSeparator;
        private readonly Action action;
        public RailItem(string glyph, Instance inst, string label, Action action) {
            Glyph = glyph; Instance = inst; Label = label; this.action = action; Size = new Size(Theme.S(48), Theme.S(48)); Cursor = Cursors.Hand;
        }
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (action != null) action(); }
        public override bool Glows { get { return !IsSeparator; } }
        public override RectangleF GlowRect { get { return new RectangleF(Theme.S(3), Theme.S(3), Width - Theme.S(6), Height - Theme.S(6)); } }
        /// <summary>
        /// Instance items glow as a rounded square of radius 12; glyph items glow as a full circle
        /// of half the inner width.
        /// </summary>
        public override float GlowRadius { get { return Instance != null ? Theme.S(12f) : (Width - Theme.S(6)) / 2f; } }
        protected override void Draw(Graphics g) {
            if (IsSeparator) {
                // A separator resets its own height to S(10) whenever it paints.
                if (Height != Theme.S(10)) Height = Theme.S(10);
                using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, Theme.S(12), Height / 2f, Width - Theme.S(12), Height / 2f);
                return;
            }
            RectangleF box = new RectangleF(Theme.S(3), Theme.S(3), Width - Theme.S(6), Height - Theme.S(6));
            if (Instance != null) {
                RectangleF ir = new RectangleF(Theme.S(9), Theme.S(9), Width - Theme.S(18), Height - Theme.S(18));
                if (Active || hover) Theme.FillRound(g, box, Theme.S(12), Active ? Theme.AccentDark : Theme.Surface);
                Theme.DrawInstanceIcon(g, Instance, ir, Theme.S(8));
                if (Running) using (SolidBrush dot = new SolidBrush(Theme.Success)) g.FillEllipse(dot, Width - Theme.S(14), Height - Theme.S(14), Theme.S(9), Theme.S(9));
                return;
            }
            if (Active) Theme.FillRound(g, box, box.Width / 2, Theme.AccentDark);
            else if (hover) Theme.FillRound(g, box, box.Width / 2, Theme.Surface);
            // The left accent bar spans the middle half of the height and is drawn only when Fx is
            // disabled.
            if (Active && !Fx.Enabled) Theme.FillRound(g, new RectangleF(0, Height * 0.25f, Theme.S(3), Height * 0.5f), Theme.S(1.5f), Theme.Accent);
            Theme.DrawGlyph(g, Glyph, 13, Active ? Theme.Accent : (hover ? Theme.Text : Theme.Dim), new RectangleF(0, 0, Width, Height));
        }
    }

    // Lightweight popup toast.
    internal class ToastPopup : UiControl {
        readonly bool error;
        public ToastPopup(string message, bool error) {
            this.error = error; Text = message; BackColor = Theme.Page;
            // The width is the message measured in bold 10, capped at S(420), plus S(64) for the
            // icon and margins. A 200-wide message at scale 1 gives 264 × 54.
            using (Graphics g = CreateGraphics()) { float w = Math.Min(Theme.Measure(g, message, Theme.Font(10, true)).Width, Theme.S(420)); Size = new Size((int)w + Theme.S(64), Theme.S(54)); }
        }
        /// <summary>
        /// A click only hides the toast; it does not dispose it.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Visible = false; }
        protected override void Draw(Graphics g) {
            Theme.FillRound(g, Bounds0, Theme.S(12), Theme.Raised);
            Theme.StrokeRound(g, Bounds0, Theme.S(12), Theme.Border);
            Color iconColor = error ? Theme.Danger : Theme.Success;
            Theme.DrawGlyph(g, error ? "\uE783" : "\uE73E", 11, iconColor, new RectangleF(Theme.S(12), 0, Theme.S(28), Height));
            Theme.DrawText(g, Text, Theme.Font(10, true), Theme.Text, new RectangleF(Theme.S(46), 0, Width - Theme.S(58), Height));
        }
    }

    /// <summary>
    /// Base for the switchable pages. Subclasses override OnShown, Title and TitleGlyph, whose
    /// defaults do nothing or return empty strings.
    /// </summary>
    internal class Page : BufferedPanel {
        protected readonly MainForm App;
        public Page(MainForm app) { App = app; BackColor = Theme.Page; }
        public virtual void OnShown() { }
        public virtual string Title { get { return ""; } }
        public virtual string TitleGlyph { get { return ""; } }
    }

    /// <summary>
    /// Categories starts as an empty list, so it is not null after construction, unlike the string
    /// fields.
    /// </summary>
    internal class ModHit {
        public string Id, Slug, Title, Author, Description, IconUrl, ProjectType;
        public long Downloads, Follows;
        public List<string> Categories = new List<string>();
    }

    internal class ContentInfo {
        public string ProjectId, Title, IconUrl, VersionNumber, ProjectType;
    }
}
