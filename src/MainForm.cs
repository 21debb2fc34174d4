using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AbyssLauncher
{
    /// <summary>
    /// The borderless launcher window: title bar on top, the rail on the left and one page at a
    /// time in the rest. It owns the settings, the running games and the effects engine.
    /// </summary>
    internal class MainForm : Form
    {
        public static bool Bench;

        public readonly AppSettings Settings;
        public readonly Dictionary<string, Process> Running = new Dictionary<string, Process>();
        public readonly TitleBar Title;
        readonly Panel rail = new BufferedPanel();
        readonly Panel host = new BufferedPanel();
        public readonly HomePage Home;
        public readonly DiscoverPage Discover;
        public readonly SettingsPage SettingsView;
        public readonly InstancePage InstanceView;
        readonly List<RailItem> railItems = new List<RailItem>();
        readonly HashSet<string> launching = new HashSet<string>();
        readonly ToolTip tips = new ToolTip();
        ToastPopup toast;
        Timer toastTimer;
        FxEngine fx;

        public Page Current { get; private set; }

        public MainForm(AppSettings settings)
        {
            Settings = settings;
            Fx.Enabled = settings.Effects;
            Fx.Fps = settings.EffectsFps;
            Text = "Abyss Launcher";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            MinimumSize = new Size(Theme.S(960), Theme.S(640));
            Size = new Size(Theme.S(1240), Theme.S(800));

            Title = new TitleBar(this);
            Title.Dock = DockStyle.Top;
            rail.Dock = DockStyle.Left;
            rail.Width = Theme.S(64);
            rail.BackColor = Theme.Rail;
            host.Dock = DockStyle.Fill;
            host.BackColor = Theme.Page;
            Controls.Add(host);
            Controls.Add(rail);
            Controls.Add(Title);

            Home = new HomePage(this);
            Discover = new DiscoverPage(this);
            SettingsView = new SettingsPage(this);
            InstanceView = new InstancePage(this);
            foreach (Page p in new Page[] { Home, Discover, SettingsView, InstanceView })
            {
                p.Dock = DockStyle.Fill;
                p.Visible = false;
                host.Controls.Add(p);
            }
            BuildRail();
            ShowPage(Home);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            fx = new FxEngine(this);
            fx.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (fx != null) fx.Dispose();
            base.OnFormClosed(e);
        }

        // ------------------------------------------------------------ pages --

        public void ShowPage(Page p)
        {
            Current = p;
            foreach (Control c in host.Controls) if (c != p) c.Visible = false;
            p.Visible = true;
            p.BringToFront();
            Title.PageTitle = p.Title;
            Title.PageGlyph = p.TitleGlyph;
            Title.Invalidate();
            MarkRail();
            p.OnShown();
            Fx.PageChanged(host.RectangleToScreen(p.Bounds));
        }

        public void ShowInstance(Instance inst)
        {
            InstanceView.Instance = inst;
            ShowPage(InstanceView);
        }

        /// <summary>Discover with an instance chosen as the install target.</summary>
        public void ShowDiscover(Instance target)
        {
            if (target != null) Discover.Target = target;
            ShowPage(Discover);
        }

        void BuildRail()
        {
            foreach (RailItem old in railItems) old.Dispose();
            railItems.Clear();
            Add(new RailItem("\uE80F", null, "Home", delegate { ShowPage(Home); }));
            Add(new RailItem("\uE909", null, "Discover", delegate { ShowPage(Discover); }));
            Add(new RailItem(null, null, null, null) { IsSeparator = true });
            foreach (Instance inst in Instances.Recent().Take(5))
            {
                Instance i = inst;
                Add(new RailItem(null, i, i.Name, delegate { ShowInstance(i); }));
            }
            Add(new RailItem("\uE713", null, "Settings", delegate { ShowPage(SettingsView); }));
            LayoutRail();
            MarkRail();
        }

        void Add(RailItem item)
        {
            railItems.Add(item);
            rail.Controls.Add(item);
            if (item.Label != null) SetTip(item, item.Label);
        }

        void LayoutRail()
        {
            int y = Theme.S(10);
            foreach (RailItem item in railItems)
            {
                if (item.IsSeparator) item.Height = Theme.S(10);
                item.Location = new Point(Theme.S(8), y);
                y += item.Height + Theme.S(6);
            }
            // Settings sits at the foot of the rail.
            RailItem last = railItems[railItems.Count - 1];
            last.Top = Math.Max(y - last.Height - Theme.S(6), rail.Height - last.Height - Theme.S(12));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (railItems.Count > 0) LayoutRail();
        }

        void MarkRail()
        {
            foreach (RailItem item in railItems)
            {
                bool active = item.Instance != null
                    ? Current == InstanceView && InstanceView.Instance == item.Instance
                    : (item.Label == "Home" && Current == Home) || (item.Label == "Discover" && Current == Discover)
                      || (item.Label == "Settings" && Current == SettingsView);
                bool running = item.Instance != null && IsRunning(item.Instance);
                if (active != item.Active || running != item.Running)
                {
                    item.Active = active;
                    item.Running = running;
                    item.Invalidate();
                }
            }
        }

        /// <summary>Rail, title bar and the visible page follow the instances and running games.</summary>
        public void RefreshAll()
        {
            BuildRail();
            if (Current == InstanceView && !Instances.All.Contains(InstanceView.Instance)) { ShowPage(Home); return; }
            if (Current == Home || Current == InstanceView)
            {
                Title.PageTitle = Current.Title;
                Current.OnShown();
            }
            Title.Invalidate();
        }

        public Rectangle LogoScreenRect { get { return Title.RectangleToScreen(TitleBar.LogoRect); } }

        public Rectangle ActiveRailScreenRect
        {
            get
            {
                RailItem a = railItems.FirstOrDefault(delegate(RailItem i) { return i.Active; });
                return a != null && !a.IsDisposed ? rail.RectangleToScreen(a.Bounds) : Rectangle.Empty;
            }
        }

        // ------------------------------------------------------------ window --

        public void ToggleMaximize()
        {
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            Title.Invalidate();
        }

        /// <summary>Moves the window with the mouse until the left button is let go.</summary>
        public void DragWindow()
        {
            if (WindowState == FormWindowState.Maximized) return;
            Point grab = Cursor.Position, start = Location;
            Timer t = new Timer();
            t.Interval = 10;
            t.Tick += delegate
            {
                if ((MouseButtons & MouseButtons.Left) == 0 || IsDisposed) { t.Stop(); t.Dispose(); return; }
                Point now = Cursor.Position;
                Location = new Point(start.X + now.X - grab.X, start.Y + now.Y - grab.Y);
            };
            t.Start();
        }

        public void SetTip(Control c, string text) { tips.SetToolTip(c, text); }

        public void Toast(string text, bool error)
        {
            if (toast != null) toast.Dispose();
            if (toastTimer != null) toastTimer.Dispose();
            toast = new ToastPopup(text, error);
            toast.Location = new Point(ClientSize.Width - toast.Width - Theme.S(24), ClientSize.Height - toast.Height - Theme.S(24));
            toast.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(toast);
            toast.BringToFront();
            ToastPopup shown = toast;
            toastTimer = new Timer();
            toastTimer.Interval = error ? 6000 : 3500;
            toastTimer.Tick += delegate
            {
                toastTimer.Stop();
                shown.Visible = false;
            };
            toastTimer.Start();
        }

        // ------------------------------------------------------------ games --

        public bool IsRunning(Instance inst) { return inst != null && Running.ContainsKey(inst.Id); }

        public async void Play(Instance inst)
        {
            if (IsRunning(inst) || !launching.Add(inst.Id)) return;
            try
            {
                Process p = await Launcher.Start(inst, Settings, delegate(string text, float done)
                {
                    BeginInvoke((Action)delegate { Title.ProgressText = text; Title.Progress = done; Title.Invalidate(); });
                });
                DateTime started = DateTime.UtcNow;
                Running[inst.Id] = p;
                inst.LastPlayed = Instances.Now();
                inst.Save();
                Settings.LastInstance = inst.Id;
                Settings.Save();
                p.EnableRaisingEvents = true;
                p.Exited += delegate { BeginInvoke((Action)delegate { Ended(inst, p, started); }); };
                if (p.HasExited) Ended(inst, p, started);
                RefreshAll();
            }
            catch (Exception ex)
            {
                Toast(ex.Message, true);
            }
            finally
            {
                launching.Remove(inst.Id);
                // Queued behind the last progress report, which also comes through BeginInvoke.
                BeginInvoke((Action)delegate { Title.ProgressText = null; Title.Progress = 0; Title.Invalidate(); });
            }
        }

        void Ended(Instance inst, Process p, DateTime started)
        {
            Process cur;
            // Exited and the HasExited check may both land; only the first one counts.
            if (!Running.TryGetValue(inst.Id, out cur) || cur != p) return;
            Running.Remove(inst.Id);
            inst.PlaySeconds += (DateTime.UtcNow - started).TotalSeconds;
            inst.Save();
            RefreshAll();
        }

        public void Stop(Instance inst)
        {
            Process p;
            if (!Running.TryGetValue(inst.Id, out p)) return;
            try { p.Kill(); } catch (InvalidOperationException) { }
        }

        public void NewInstance()
        {
            Instance inst;
            using (NewInstanceDialog d = new NewInstanceDialog())
            {
                if (DarkDialog.Run(this, d) != DialogResult.OK) return;
                inst = Instances.Create(d.InstanceName, d.Version, d.Loader);
            }
            RefreshAll();
            ShowInstance(inst);
        }

        // ------------------------------------------------------------ preview --

        /// <summary>The window and, over it, the effects as one picture (the --screenshot start).</summary>
        public void SavePreview(string file)
        {
            using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    PaintTree(this, g, Point.Empty, ClientRectangle);
                    using (FxEngine preview = new FxEngine(this))
                        preview.RenderPreview(g, ClientSize, new Point(ClientSize.Width / 2, ClientSize.Height / 3), null);
                }
                bmp.Save(file, ImageFormat.Png);
            }
        }

        static void PaintTree(Control c, Graphics g, Point at, Rectangle clip)
        {
            foreach (Control child in c.Controls.Cast<Control>().Reverse())
            {
                if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
                Point p = new Point(at.X + child.Left, at.Y + child.Top);
                Rectangle r = Rectangle.Intersect(clip, new Rectangle(p, child.Size));
                if (r.Width <= 0 || r.Height <= 0) continue;
                using (Bitmap one = new Bitmap(child.Width, child.Height))
                {
                    child.DrawToBitmap(one, new Rectangle(Point.Empty, child.Size));
                    g.SetClip(r);
                    g.DrawImageUnscaled(one, p);
                    g.ResetClip();
                }
                PaintTree(child, g, p, r);
            }
        }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            List<string> a = args.ToList();
            int i = a.IndexOf("--icon");
            if (i >= 0 && i + 1 < a.Count) { Logo.WriteIcon(a[i + 1]); return; }
            i = a.IndexOf("--logo");
            if (i >= 0 && i + 1 < a.Count)
            {
                int size;
                Logo.WritePreview(a[i + 1], i + 2 < a.Count && int.TryParse(a[i + 2], out size) ? size : 256);
                return;
            }
            MainForm.Bench = a.Contains("--bench");
            i = a.IndexOf("--screenshot");
            string shot = i >= 0 && i + 1 < a.Count ? a[i + 1] : null;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.AddMessageFilter(new WheelRouter());
            Application.AddMessageFilter(new ClickWatcher());
            Images.CacheDir = Path.Combine(Paths.Cache, "icons");
            Instances.Load();
            MainForm form = new MainForm(AppSettings.Load());
            if (shot == null) { Application.Run(form); return; }

            // The screenshot needs no paint threads: RenderPreview draws the effects itself.
            form.Shown += delegate
            {
                Timer t = new Timer();
                t.Interval = 1500;
                t.Tick += delegate { t.Stop(); form.SavePreview(shot); form.Close(); };
                t.Start();
            };
            Application.Run(form);
        }
    }
}
