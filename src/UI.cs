/*
 * Provides the rounded card panel, the saved-account row and the shared modal dialog chrome. Card
 * paints a rounded fill, and its Put gives each child that same fill as its background. AccountRow
 * builds on Card: it adds a Use button only for an inactive account and a × button only when a
 * remove callback is given, places them from the right edge, and keeps the text to their left. The
 * avatar loads in the background and repaints the row when it arrives. DarkDialog paints its own
 * heading, close circle and divider, and its Run method shows it over a dark shade form with fades
 * while Fx is paused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AbyssLauncher
{
    class Card : UiControl
    {
        /// <summary>
        /// Put also copies Fill into each child's BackColor, so set Fill before adding children.
        /// </summary>
        public Color Fill = Theme.Surface;
        public float Radius = 12;
        protected override void Draw(Graphics g)
        {
            Theme.FillCard(g, Bounds0, Theme.S(Radius), Fill);
        }

        /// <summary>
        /// Coordinates are used exactly as given, unlike DarkDialog.Put, which passes them through
        /// Theme.S; the control is returned so it can be stored in one line.
        /// </summary>
        public T Put<T>(T c, int x, int y) where T : Control
        {
            c.BackColor = Fill;
            c.Location = new Point(x, y);
            Controls.Add(c);
            return c;
        }
    }

    // One saved account: avatar + name + type, with Use / × actions
    class AccountRow : Card
    {
        string name, sub, avatarUrl;
        bool active;
        Image avatar;
        Btn use, remove;
        /// <summary>
        /// When active is true, onUse is never wired, because no Use button exists; a null onRemove
        /// leaves out the × button.
        /// </summary>
        public AccountRow(string name, string sub, string avatarUrl, bool active,
            Action onUse, Action onRemove)
        {
            this.name = name; this.sub = sub; this.avatarUrl = avatarUrl; this.active = active;
            Fill = Theme.Raised; Radius = 10;
            if (!active)
            {
                use = new Btn("Use", null, BtnStyle.Outline);
                use.Height = Theme.S(32);
                use.Fit();
                use.Click += (s, e) => onUse();
                // Buttons start at 0,0; OnLayout moves them to the right edge.
                Put(use, 0, 0);
            }
            if (onRemove != null)
            {
                remove = new IconBtn("\uE74D", BtnStyle.Ghost, 32);
                remove.Click += (s, e) => onRemove();
                Put(remove, 0, 0);
            }
            // LoadAvatar is async void, so the constructor returns before any image arrives, and
            // Draw gets a null avatar until then.
            LoadAvatar();
        }
        async void LoadAvatar()
        {
            if (string.IsNullOrEmpty(avatarUrl)) return;
            Image img = await Images.Get(avatarUrl);
            // The row may be disposed while the download is pending, so the image is kept only if
            // the row still exists.
            if (img != null && !IsDisposed) { avatar = img; Invalidate(); }
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Buttons are placed right to left. If Theme.S(12) and Theme.S(8) gave 12 and 8, a
            // 400-wide row with a 32-wide ×: × sits at x 356, right becomes 348, and Use ends at
            // 348.
            int right = Width - Theme.S(12);
            if (remove != null)
            {
                remove.Location = new Point(right - remove.Width, (Height - remove.Height) / 2);
                right = remove.Left - Theme.S(8);
            }
            if (use != null) use.Location = new Point(right - use.Width, (Height - use.Height) / 2);
        }
        protected override void Draw(Graphics g)
        {
            base.Draw(g);
            // The avatar is a 38-unit square, centred vertically.
            RectangleF avRect = new RectangleF(Theme.S(14), (Height - Theme.S(38)) / 2f, Theme.S(38), Theme.S(38));
            Theme.DrawIcon(g, avatar, name, avRect, Theme.S(9));
            float tx = avRect.Right + Theme.S(14);
            float rightEdge = Width - Theme.S(12);
            if (remove != null) rightEdge = remove.Left - Theme.S(8);
            // Use is checked last because it sits left of ×, so its edge limits the text.
            if (use != null) rightEdge = use.Left - Theme.S(8);
            // The floor of 10 keeps the text box at a positive width when the row is too narrow.
            float tw = Math.Max(10, rightEdge - tx);
            Theme.DrawText(g, name, Theme.Font(11f, true), Theme.Text, new RectangleF(tx, Theme.S(10), tw, Theme.S(22)));
            Theme.DrawText(g, sub, Theme.Font(9f), active ? Theme.Accent : Theme.Dim, new RectangleF(tx, Theme.S(32), tw, Theme.S(18)));
        }
    }

    // Modal dialog with the shared chrome: a dark shade over the launcher,
    // a rounded dark window, close-X header and a smooth fade — one
    // presentation for every dialog in the app.
    class DarkDialog : Form
    {
        /// <summary>
        /// closeR is set once from the size given in the constructor; a later resize does not move
        /// the close circle.
        /// </summary>
        string heading; Rectangle closeR;

        public DarkDialog(string heading, int w, int h)
        {
            this.heading = heading;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.Bg;
            ClientSize = new Size(Theme.S(w), Theme.S(h));
            KeyPreview = true; DoubleBuffered = true;
            closeR = new Rectangle(ClientSize.Width - Theme.S(56), Theme.S(16), Theme.S(36), Theme.S(36));
            // KeyPreview lets Escape reach the form even when a child control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }

        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ClassStyle |= 0x20000; return p; } }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int pref = 2, dark = 1;
            // Any exception from the native calls is swallowed, so the dialog still opens without
            // them.
            try { DwmSetWindowAttribute(Handle, 33, ref pref, 4); DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Prepare(g);
            Theme.DrawText(g, heading, Theme.Font(16f, true), Theme.Text,
                new RectangleF(Theme.S(28), Theme.S(18), ClientSize.Width - Theme.S(100), Theme.S(40)));
            Theme.FillRound(g, closeR, closeR.Width / 2f, Theme.Surface);
            Theme.DrawGlyph(g, "\uE8BB", 8f, Theme.Dim, closeR);
            using (var div = new Pen(Theme.Border)) g.DrawLine(div, 0, Theme.S(72), ClientSize.Width, Theme.S(72));
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The close circle is painted, not a control, so clicks on it are hit-tested here.
            if (closeR.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected T Put<T>(T c, int x, int y) where T : Control
        {
            c.Location = new Point(Theme.S(x), Theme.S(y));
            Controls.Add(c);
            return c;
        }

        // ShowDialog with fades: the launcher darkens behind a scrim while the
        // dialog lifts and fades in.
        public static DialogResult Run(Form owner, DarkDialog m)
        {
            // The previous value is restored in finally, so nested or failed runs leave Fx as they
            // found it.
            bool wasPaused = Fx.Paused;
            Fx.Paused = true;
            Fx.Hovered = null;
            try
            {
                using (var shade = new Form())
                {
                    shade.FormBorderStyle = FormBorderStyle.None; shade.ShowInTaskbar = false;
                    shade.StartPosition = FormStartPosition.Manual; shade.BackColor = Color.Black; shade.Opacity = 0;
                    // The shade is owned by owner and covers its bounds exactly.
                    shade.Bounds = owner.Bounds; shade.Show(owner);
                    Anim.Run(180, k => { if (!shade.IsDisposed) shade.Opacity = 0.55 * k; });

                    // This is the centred resting point; the dialog starts rise lower. At k = 0.5
                    // it is rise/2 below final and half opaque.
                    Point final = new Point(owner.Left + (owner.Width - m.Width) / 2, owner.Top + (owner.Height - m.Height) / 2);
                    int rise = Theme.S(16);
                    m.Location = new Point(final.X, final.Y + rise);
                    m.Opacity = 0;
                    // The slide starts on Shown because ShowDialog blocks until the dialog closes.
                    m.Shown += (s, e) => Anim.Run(200, k =>
                    {
                        if (m.IsDisposed) return;
                        m.Opacity = k;
                        m.Top = final.Y + (int)Math.Round(rise * (1 - k));
                    });
                    // Owning the dialog with the shade keeps it above the darkened layer.
                    var result = m.ShowDialog(shade);
                    shade.Close(); return result;
                }
            }
            finally { Fx.Paused = wasPaused; }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
    }
}
