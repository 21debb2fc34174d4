/*
 * Shows one instance: a header card, then one ContentRow per installed mod, resource pack or
 * shader, found by scanning the instance's folders. Build recreates every child each time the page
 * is shown, and LayoutRows stacks the rows in the scroll area. Identify hashes the files in the
 * background and asks Modrinth to name them. A generation counter shared by Build and Identify
 * drops results that belong to an older build. The static Shell helper is also used by the sign-in
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AbyssLauncher
{
    /// <summary>One instance: its header with play and folder actions, then everything installed in it.</summary>
    class InstancePage : Page
    {
        // Folder under the game directory, row kind, file ending.
        static readonly string[,] Kinds = { { "mods", "mod", ".jar" }, { "resourcepacks", "resourcepack", ".zip" }, { "shaderpacks", "shader", ".zip" } };

        /// <summary>
        /// Set by the caller before the page is shown; when it is null, Build leaves the page
        /// empty.
        /// </summary>
        public Instance Instance;
        readonly ScrollHost scroll = new ScrollHost();
        readonly List<ContentRow> rows = new List<ContentRow>();
        /// <summary>
        /// Created by each Build and placed after the last row; LayoutRows treats it as missing or
        /// disposed to mean there is nothing to place.
        /// </summary>
        Caption empty;
        /// <summary>
        /// The y of the first row, under the Content heading; Build computes it and every relayout
        /// reuses it.
        /// </summary>
        int rowsTop;
        /// <summary>
        /// Bumped by each Build; an Identify that finishes after a newer Build compares its own
        /// number and gives up.
        /// </summary>
        int generation;

        public InstancePage(MainForm app) : base(app)
        {
            scroll.Dock = DockStyle.Fill;
            Controls.Add(scroll);
            // Rows are relaid on resize only while the page is visible; the page is rebuilt on its
            // next show anyway.
            scroll.Resize += (s, e) => { if (Visible) LayoutRows(); };
        }

        public override string Title { get { return Instance != null ? Instance.Name : "Instance"; } }
        public override string TitleGlyph { get { return "\uE7FC"; } }

        public override void OnShown() { Build(); }

        /// <summary>The content files of an instance with their kinds, disabled ones included.</summary>
        public static List<KeyValuePair<string, string>> ContentFiles(Instance inst)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            for (int k = 0; k < Kinds.GetLength(0); k++)
            {
                // Each kind's folder sits under GameDir; folders that do not exist are skipped,
                // not created.
                string dir = Path.Combine(inst.GameDir, Kinds[k, 0]);
                if (!Directory.Exists(dir)) continue;
                string ext = Kinds[k, 2];
                // Files are sorted case-insensitively by full path, so kinds appear in the order
                // mods, resource packs, shaders, each sorted by name. A file counts if it ends in
                // the kind's extension or that extension plus .disabled, so a.jar and
                // a.jar.disabled both list as mods.
                foreach (string f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    if (f.EndsWith(ext, StringComparison.OrdinalIgnoreCase) || f.EndsWith(ext + ".disabled", StringComparison.OrdinalIgnoreCase))
                        list.Add(new KeyValuePair<string, string>(f, Kinds[k, 1]));
            }
            return list;
        }

        void Build()
        {
            Control c = scroll.Content;
            c.SuspendLayout();
            // The children are copied to a list first because disposing a child removes it from
            // the collection being walked.
            foreach (Control ch in c.Controls.Cast<Control>().ToList()) ch.Dispose();
            rows.Clear();
            // The increment comes before the null check, so even an empty rebuild makes any
            // running Identify give up.
            int gen = ++generation;
            if (Instance == null) { c.ResumeLayout(); return; }

            int pad = Theme.S(34);
            // Content width minus S(34) of padding on each side; the header, heading and rows all
            // share this width.
            int w = c.Width - pad * 2;
            int y = Theme.S(24);
            InstanceHeader header = new InstanceHeader(App, this, Instance);
            header.SetBounds(pad, y, w, Theme.S(168));
            c.Controls.Add(header);
            y += header.Height + Theme.S(22);

            Heading h = new Heading("Content", 18f);
            h.SetBounds(pad, y, w, h.Height);
            c.Controls.Add(h);
            rowsTop = y + h.Height + Theme.S(8);

            foreach (KeyValuePair<string, string> f in ContentFiles(Instance))
            {
                ContentRow row = new ContentRow(App, this, Instance, f.Key, f.Value);
                rows.Add(row);
                c.Controls.Add(row);
            }
            // Always added; LayoutRows shows it only when there are no rows.
            empty = new Caption("Nothing installed yet. Add content finds mods, resource packs and shaders on Modrinth.");
            c.Controls.Add(empty);
            c.ResumeLayout();
            // Rows are positioned after ResumeLayout by LayoutRows, which the Resize handler
            // reuses.
            LayoutRows();
            // Identify gets a copy of rows, so RemoveRow changing the list meanwhile does not
            // disturb its enumeration.
            Identify(rows.ToList(), gen);
        }

        void LayoutRows()
        {
            // There is nothing to place before the first Build, or after Build has disposed the
            // old caption.
            if (empty == null || empty.IsDisposed) return;
            int pad = Theme.S(34);
            int w = scroll.Content.Width - pad * 2;
            int y = rowsTop;
            foreach (ContentRow row in rows)
            {
                // Rows are a fixed S(68) apart with no gap; with three rows the caption lands at
                // rowsTop + S(204).
                row.SetBounds(pad, y, w, Theme.S(68));
                y += Theme.S(68);
            }
            empty.Visible = rows.Count == 0;
            empty.SetBounds(pad, y, w, Theme.S(40));
            // The scroll height covers the S(40) caption plus S(20) below it.
            scroll.SetContentHeight(y + Theme.S(60));
        }

        /// <summary>Gives each row its Modrinth title, version and icon; unknown files keep their names.</summary>
        async void Identify(List<ContentRow> list, int gen)
        {
            try
            {
                // Hashing reads every file, so it runs on the thread pool; the result maps each
                // row to its SHA-1.
                Dictionary<ContentRow, string> hashes = await Task.Run(() => list.ToDictionary(r => r, r => Net.Sha1(r.Path)));
                // Identical files share a hash, so each hash is sent once.
                Dictionary<string, ContentInfo> infos = await Modrinth.Identify(hashes.Values.Distinct().ToList());
                // A newer Build has replaced these rows, so their results are dropped.
                if (gen != generation) return;
                ContentInfo info;
                // Rows removed meanwhile are disposed and skipped; rows whose hash Modrinth does
                // not know keep their file names.
                foreach (KeyValuePair<ContentRow, string> kv in hashes)
                    if (!kv.Key.IsDisposed && infos.TryGetValue(kv.Value, out info)) kv.Key.SetInfo(info);
            }
            catch (Exception)
            {
                // Offline or a file in use: the rows stay as they are, named by their files.
            }
        }

        public void RemoveRow(ContentRow row)
        {
            rows.Remove(row);
            // Disposing also takes the row off the scroll content. LayoutRows then closes the gap,
            // and shows the empty caption once the last row is gone.
            row.Dispose();
            LayoutRows();
        }

        public static void OpenFolder(string path)
        {
            // The folder is created first (a no-op when it exists), so a fresh instance's folder
            // can still be opened.
            Directory.CreateDirectory(path);
            Shell(path);
        }

        /// <summary>
        /// Hands a folder or web address to the desktop shell. Mono on Linux cannot shell-execute
        /// either (seen: "Cannot find the specified file"), so there it goes to xdg-open itself.
        /// </summary>
        internal static void Shell(string target)
        {
            // The target is quoted on the xdg-open command line, so a path with spaces stays one
            // argument.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", Launcher.Quote(target));
            else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        internal void Delete()
        {
            ConfirmDialog d = new ConfirmDialog("Delete " + Instance.Name + "?",
                "Its folder, with worlds, mods and settings, is removed from this computer.", "Delete");
            // The dialog is disposed either way, and only OK goes on to the delete.
            using (d) if (DarkDialog.Run(App, d) != DialogResult.OK) return;
            try
            {
                Instances.Delete(Instance);
                // On success the page switches to Home before the refresh, since this instance no
                // longer exists.
                App.ShowPage(App.Home);
                App.RefreshAll();
            }
            catch (Exception ex)
            {
                // Any failure keeps the user on this page and shows the message.
                App.Toast("Could not delete it (is the game open?): " + ex.Message, true);
            }
        }
    }

    /// <summary>The instance page's header card: icon, name, version, play time and actions.</summary>
    class InstanceHeader : UiControl
    {
        readonly Instance inst;
        readonly Btn play, add, open, delete;

        public InstanceHeader(MainForm app, InstancePage page, Instance inst)
        {
            this.inst = inst;
            // The label, glyph and style reflect the state when the header is built. The click
            // handler checks IsRunning again, so it acts on the current state.
            bool running = app.IsRunning(inst);
            play = new Btn(running ? "Stop" : "Play", running ? "\uE71A" : "\uE768", running ? BtnStyle.Danger : BtnStyle.Primary);
            play.Click += (s, e) => { if (app.IsRunning(inst)) app.Stop(inst); else app.Play(inst); };
            add = new Btn("Add content", "\uE710", BtnStyle.Secondary);
            add.Click += (s, e) => app.ShowDiscover(inst);
            open = new Btn("Open folder", "\uE8B7", BtnStyle.Secondary);
            open.Click += (s, e) => InstancePage.OpenFolder(inst.GameDir);
            delete = new Btn("Delete", "\uE74D", BtnStyle.Ghost);
            delete.Click += (s, e) => page.Delete();
            // The buttons get the card's Surface color behind them, since UiControl leaves
            // BackColor ambient.
            foreach (Btn b in new[] { play, add, open, delete })
            {
                b.BackColor = Theme.Surface;
                Controls.Add(b);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The buttons share one row S(24) above the bottom, starting at S(150), the same x as
            // the name text.
            int x = Theme.S(150), y = Height - Theme.S(24) - play.Height;
            foreach (Btn b in new[] { play, add, open })
            {
                b.Location = new Point(x, y);
                // Each button starts S(10) after the previous one's right edge, so the widths Fit
                // gave them set the spacing.
                x = b.Right + Theme.S(10);
            }
            // Delete stands alone at the right edge, with an S(24) margin.
            delete.Location = new Point(Width - Theme.S(24) - delete.Width, y);
        }

        protected override void Draw(Graphics g)
        {
            Theme.FillCard(g, Bounds0, Theme.S(16), Theme.Surface);
            // The icon is an S(104) square at (S(24), S(24)), so text starting at S(150) leaves
            // S(22) between them.
            Theme.DrawInstanceIcon(g, inst, new RectangleF(Theme.S(24), Theme.S(24), Theme.S(104), Theme.S(104)), Theme.S(18));
            float x = Theme.S(150), w = Width - x - Theme.S(24);
            Theme.GradientText(g, inst.Name, Theme.Font(20f, true), new RectangleF(x, Theme.S(18), w, Theme.S(40)),
                StringAlignment.Near, StringAlignment.Center);
            // "last played " is added only when LastPlayed is positive; Ago decides what is shown
            // for zero.
            Theme.DrawText(g, inst.LoaderLabel + " " + inst.Version + "   ·   " + (inst.LastPlayed > 0 ? "last played " : "") + Instances.Ago(inst.LastPlayed)
                + "   ·   played " + Instances.Hours(inst.PlaySeconds),
                Theme.Font(10f), Theme.Dim, new RectangleF(x, Theme.S(58), w, Theme.S(24)));
        }
    }
}
