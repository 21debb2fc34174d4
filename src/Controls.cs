/*
 * Owner-drawn WinForms widgets share one base class. It turns on double-buffered user painting,
 * tracks hover, repaints on hover and text changes, and hands painting to a virtual Draw after
 * Theme.Prepare. Btn, Toggle and TextInput each override Draw. Btn sizes itself from its text,
 * Toggle animates a knob value between 0 and 1, and TextInput lays a borderless TextBox over its
 * own rounded frame. Subclasses opt into the glow by overriding Glows, GlowRadius and GlowRect;
 * the base reports no glow.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AbyssLauncher
{
    /// <summary>
    /// Base of every custom widget: double-buffered user paint through Draw, hover tracking, and
    /// the hover hand-off to the effects layer. BackColor stays ambient, so a widget blends into
    /// whatever it sits on unless the caller sets the fill behind it.
    /// </summary>
    internal class UiControl : Control
    {
        /// <summary>
        /// Set on mouse enter and cleared on leave; subclasses read it in Draw to pick their hover
        /// colors.
        /// </summary>
        protected bool hover;

        public UiControl()
        {
            // UserPaint with AllPaintingInWmPaint sends all painting through OnPaint, and
            // OptimizedDoubleBuffer draws it off screen first. ResizeRedraw repaints the whole
            // control on every resize, so drawings that depend on Width and Height stay correct.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// The client area at the origin, as a float rectangle for the Theme drawing calls.
        /// </summary>
        public RectangleF Bounds0 { get { return new RectangleF(0, 0, Width, Height); } }
        public virtual bool Glows { get { return false; } }
        public virtual float GlowRadius { get { return Theme.S(10); } }
        public virtual RectangleF GlowRect { get { return Bounds0; } }

        protected virtual void Draw(Graphics g) { }

        // Captions, headings and buttons draw their Text, so a new text repaints.
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Theme.Prepare runs on the Graphics before any subclass draws, so every Draw starts
            // from the same settings.
            Theme.Prepare(e.Graphics);
            Draw(e.Graphics);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hover = true;
            // Fx is told on both enter and leave, paired with the hover flag and before the
            // repaint.
            Fx.Enter(this);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = false;
            Fx.Leave(this);
            Invalidate();
        }
    }

    // Filled is the primary style under the name the effects layer uses for its shimmer.
    internal enum BtnStyle { Primary, Secondary, Outline, Ghost, Danger, Filled = Primary }

    internal class Btn : UiControl
    {
        public string Glyph;
        public BtnStyle Style;
        public float FontSize = 10f;

        /// <summary>
        /// Height is set before Fit because a button without text takes its width from its height.
        /// </summary>
        public Btn(string text, string glyph, BtnStyle style)
        {
            Text = text; Glyph = glyph; Style = style;
            Height = Theme.S(38);
            Cursor = Cursors.Hand;
            // Fit runs once here, so changing Text, Glyph or FontSize later leaves the width as it
            // was until Fit is called again.
            Fit();
        }

        public override bool Glows { get { return true; } }
        public override float GlowRadius { get { return Theme.S(9); } }

        /// <summary>Width from the text and glyph; a button without text is square.</summary>
        public void Fit()
        {
            bool glyph = !string.IsNullOrEmpty(Glyph);
            if (string.IsNullOrEmpty(Text)) { Width = Height; Invalidate(); return; }
            using (Graphics g = CreateGraphics())
            {
                float w = Theme.Measure(g, Text, Theme.Font(FontSize, true)).Width;
                // The width is the text width plus S(36) of padding, plus S(24) more for a glyph
                // column, rounded up to whole pixels.
                Width = (int)Math.Ceiling(w + Theme.S(36) + (glyph ? Theme.S(24) : 0));
            }
            Invalidate();
        }

        protected override void Draw(Graphics g)
        {
            RectangleF r = Bounds0;
            float rad = Theme.S(9);
            Color fg;
            // A disabled button ignores its style and hover: it gets faint text and a Surface
            // fill, except Ghost, which stays bare.
            if (!Enabled)
            {
                if (Style != BtnStyle.Ghost) Theme.FillRound(g, r, rad, Theme.Surface);
                fg = Theme.Faint;
            }
            else if (Style == BtnStyle.Primary)
            {
                // The gradient is vertical (90 degrees) with the lighter color at the top, and
                // hover moves both ends one step brighter. The brush rectangle reaches one pixel
                // beyond the top and bottom edges.
                using (GraphicsPath p = Theme.Round(r, rad))
                using (LinearGradientBrush b = new LinearGradientBrush(RectangleF.Inflate(r, 0, 1),
                    hover ? Theme.AccentHi : Theme.Accent, hover ? Theme.Accent : Logo.Deep, 90f))
                    g.FillPath(b, p);
                // A fixed dark text color, independent of the theme colors.
                fg = Color.FromArgb(6, 16, 32);
            }
            else if (Style == BtnStyle.Danger)
            {
                // Hover lightens the danger color by mixing in 15% white.
                Theme.FillRound(g, r, rad, hover ? Theme.Mix(Theme.Danger, Color.White, 0.15f) : Theme.Danger);
                fg = Color.White;
            }
            else if (Style == BtnStyle.Outline)
            {
                if (hover) Theme.FillRound(g, r, rad, Theme.AccentDark);
                // The outline is drawn at alpha 220 on hover and at alpha 140 otherwise.
                Theme.StrokeRound(g, r, rad, Color.FromArgb(hover ? 220 : 140, Theme.Accent));
                fg = Theme.Accent;
            }
            else if (Style == BtnStyle.Secondary)
            {
                Theme.FillRound(g, r, rad, hover ? Theme.RaisedHi : Theme.Raised);
                fg = Theme.Text;
            }
            else
            {
                // Ghost, the only style left in this branch, draws no fill until hovered.
                if (hover) Theme.FillRound(g, r, rad, Theme.Raised);
                fg = hover ? Theme.Text : Theme.Dim;
            }

            bool glyph = !string.IsNullOrEmpty(Glyph);
            // With no text, the glyph (if any) is drawn into the whole button rectangle, as for
            // IconBtn.
            if (string.IsNullOrEmpty(Text))
            {
                if (glyph) Theme.DrawGlyph(g, Glyph, FontSize, fg, r);
                return;
            }
            float x = Theme.S(18);
            if (glyph)
            {
                // The glyph gets an S(16)-wide column starting at S(18). The text then starts
                // S(24) further right and stops S(14) short of the right edge.
                Theme.DrawGlyph(g, Glyph, FontSize, fg, new RectangleF(x, 0, Theme.S(16), Height));
                x += Theme.S(24);
            }
            Theme.DrawText(g, Text, Theme.Font(FontSize, true), fg, new RectangleF(x, 0, Width - x - Theme.S(14), Height));
        }
    }

    internal class IconBtn : Btn
    {
        public IconBtn(string glyph, BtnStyle style, int size) : base(null, glyph, style)
        {
            // This square size replaces the S(38) square the base constructor set through Fit.
            Size = new Size(Theme.S(size), Theme.S(size));
        }
    }

    /// <summary>On/off switch. Only a click raises Changed; setting Checked in code is silent.</summary>
    internal class Toggle : UiControl
    {
        /// <summary>
        /// on holds the state, while knob is the drawn position from 0 (off) to 1 (on) and lags
        /// behind on during the click animation.
        /// </summary>
        bool on;
        float knob;
        public event EventHandler Changed;

        public Toggle()
        {
            Size = new Size(Theme.S(44), Theme.S(24));
            Cursor = Cursors.Hand;
        }

        public override bool Glows { get { return true; } }
        /// <summary>
        /// Half the height equals the corner radius of the pill-shaped track drawn in Draw.
        /// </summary>
        public override float GlowRadius { get { return Height / 2f; } }

        public bool Checked
        {
            get { return on; }
            // Setting Checked moves the knob straight to its end, with no animation and no Changed
            // event.
            set { on = value; knob = on ? 1 : 0; Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            on = !on;
            float from = knob, to = on ? 1 : 0;
            // The animation starts from wherever the knob is, so a second click mid-way reverses
            // from that point. Each step sets knob = from + (to - from) * k, so k = 0 gives from
            // and k = 1 gives to.
            Anim.Run(120, delegate(float k) { knob = from + (to - from) * k; Invalidate(); });
            // Changed fires at once, before the animation ends, so handlers already see the new
            // Checked value.
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        protected override void Draw(Graphics g)
        {
            RectangleF r = Bounds0;
            // The track blends from Raised toward Accent as the knob moves, reaching 85% accent
            // when fully on.
            Theme.FillRound(g, r, r.Height / 2, Theme.Mix(Theme.Raised, Theme.Accent, knob * 0.85f));
            float d = r.Height - Theme.S(6);
            // A knob of diameter d travels from S(3) at knob 0 to Width - d - S(3) at knob 1,
            // keeping an S(3) margin at both ends.
            float x = Theme.S(3) + (r.Width - d - Theme.S(6)) * knob;
            using (SolidBrush b = new SolidBrush(Theme.Mix(Theme.Dim, Color.White, knob)))
                g.FillEllipse(b, x, Theme.S(3), d, d);
        }
    }

    /// <summary>
    /// A rounded text field: the TextBox inside does the typing. While it is empty and not
    /// focused the box is hidden and the placeholder is drawn in its place.
    /// </summary>
    internal class TextInput : UiControl
    {
        /// <summary>
        /// Does the actual editing; whether it is visible decides whether the placeholder is drawn.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        public Color Fill = Theme.Surface;
        readonly string placeholder, glyph;

        public TextInput(string placeholder, string glyph)
        {
            this.placeholder = placeholder; this.glyph = glyph;
            Height = Theme.S(42);
            Cursor = Cursors.IBeam;
            Box.BorderStyle = BorderStyle.None;
            Box.ForeColor = Theme.Text;
            Box.Font = Theme.Font(10.5f);
            // Hidden at first so the placeholder shows; a click or non-empty text makes it
            // visible.
            Box.Visible = false;
            // Text changes and focus loss both re-decide visibility, so an empty box that loses
            // focus hides again and the placeholder returns.
            Box.TextChanged += delegate { ShowBox(); Invalidate(); };
            Box.LostFocus += delegate { ShowBox(); Invalidate(); };
            Box.GotFocus += delegate { Invalidate(); };
            Controls.Add(Box);
        }

        /// <summary>
        /// Reads and writes go straight to the TextBox, with null stored as empty. Setting text
        /// raises the TextBox's TextChanged, which shows the box when the text is non-empty.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value ?? ""; } }

        void ShowBox() { Box.Visible = Box.Text.Length > 0 || Box.Focused; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The box is made visible before Focus because a hidden TextBox cannot take focus.
            Box.Visible = true;
            Box.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int left = glyph != null ? Theme.S(42) : Theme.S(14);
            // Box.BackColor follows Fill only here, so a change to Fill reaches the box at the
            // next layout.
            Box.BackColor = Fill;
            // The box is centred vertically at its own height and starts after the glyph column
            // (S(42)) or a plain S(14) margin. Its width never drops below 10 pixels.
            Box.SetBounds(left, (Height - Box.Height) / 2, Math.Max(10, Width - left - Theme.S(14)), Box.Height);
        }

        protected override void Draw(Graphics g)
        {
            Theme.FillRound(g, Bounds0, Theme.S(10), Fill);
            // The border turns accent while the box has focus; the GotFocus and LostFocus handlers
            // invalidate so this is redrawn.
            Theme.StrokeRound(g, Bounds0, Theme.S(10), Box.Focused ? Color.FromArgb(160, Theme.Accent) : Theme.Border);
            if (glyph != null)
                Theme.DrawGlyph(g, glyph, 10, Theme.Dim, new RectangleF(Theme.S(12), 0, Theme.S(22), Height));
            // The placeholder starts at Box.Left, so it sits where typed text will appear.
            if (!Box.Visible)
                Theme.DrawText(g, placeholder, Theme.Font(10.5f), Theme.Faint,
                    new RectangleF(Box.Left, 0, Width - Box.Left - Theme.S(14), Height));
        }
    }
}
