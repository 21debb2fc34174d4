/*
 * Implements a page that searches Modrinth for mods, resource packs or shaders and installs a
 * chosen result into a local instance. DiscoverPage builds a header of tabs, search box, target
 * and sort dropdowns and paging buttons, and each of these funnels into Search, which fetches one
 * page of 20 hits plus the target's installed ids and rebuilds the results as ModCard controls. A
 * generation counter discards any response that was overtaken by a newer search. Each ModCard
 * paints its own hit and raises InstallRequested, which the page answers by calling
 * Modrinth.Install for the captured target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AbyssLauncher
{
    class DiscoverPage : Page
    {
        /// <summary>
        /// Indexed by the tab position, so the order must match the Segmented labels: Mods,
        /// Resource Packs, Shaders.
        /// </summary>
        static readonly string[] Types = { "mod", "resourcepack", "shader" };
        /// <summary>
        /// Parallel to the sort dropdown items added in the constructor; the same index picks both
        /// the label and the key.
        /// </summary>
        static readonly string[] SortKeys = { "relevance", "downloads", "follows", "newest", "updated" };

        public Instance Target;

        readonly Panel header = new BufferedPanel();
        readonly Segmented tabs = new Segmented("Mods", "Resource Packs", "Shaders");
        readonly TextInput search = new TextInput("Search Modrinth...", "\uE721");
        readonly Dropdown target = new Dropdown("Install to:  ");
        readonly Dropdown sort = new Dropdown("Sort by:  ");
        readonly IconBtn prev = new IconBtn("\uE76B", BtnStyle.Secondary, 38);
        readonly IconBtn next = new IconBtn("\uE76C", BtnStyle.Secondary, 38);
        readonly Caption pageInfo = new Caption("");
        readonly Caption note = new Caption("");
        readonly ScrollHost results = new ScrollHost();
        readonly Timer debounce = new Timer();

        /// <summary>
        /// Instances shown in the target dropdown, in the same order as its items, so a dropdown
        /// index maps straight into this list.
        /// </summary>
        List<Instance> targets = new List<Instance>();
        /// <summary>
        /// Zero-based page; Search requests offset page * 20.
        /// </summary>
        int page;
        int totalPages = 1;
        /// <summary>
        /// Incremented by every Search call; an awaited result is applied only if the counter has
        /// not moved since it started.
        /// </summary>
        int generation;
        bool loadedOnce;

        public DiscoverPage(MainForm app) : base(app)
        {
            header.Dock = DockStyle.Top;
            header.Height = Theme.S(178);
            results.Dock = DockStyle.Fill;
            Controls.Add(results);
            Controls.Add(header);

            sort.Items.AddRange(new[] { "Relevance", "Downloads", "Follows", "Newest", "Recently updated" });
            sort.SetSilently(0);
            pageInfo.Color = Theme.Dim;
            note.Color = Theme.Danger;

            foreach (Control c in new Control[] { tabs, search, target, sort, prev, next, pageInfo, note })
                header.Controls.Add(c);

            header.Resize += (s, e) => LayoutHeader();
            tabs.Changed += (s, e) => { page = 0; Search(); };
            sort.Changed += (s, e) => { page = 0; Search(); };
            target.Changed += (s, e) =>
            {
                if (target.SelectedIndex >= 0 && target.SelectedIndex < targets.Count) Target = targets[target.SelectedIndex];
                page = 0;
                Search();
            };
            prev.Click += (s, e) => { if (page > 0) { page--; Search(); } };
            next.Click += (s, e) => { if (page + 1 < totalPages) { page++; Search(); } };

            // Typing restarts this 380 ms timer, so a search runs only after a pause, while Return
            // skips the wait and searches at once.
            debounce.Interval = 380;
            debounce.Tick += (s, e) => { debounce.Stop(); page = 0; Search(); };
            search.Box.TextChanged += (s, e) => { debounce.Stop(); debounce.Start(); };
            search.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; debounce.Stop(); page = 0; Search(); }
            };
            results.Resize += (s, e) => LayoutCards();
        }

        public override string Title { get { return "Discover content"; } }
        public override string TitleGlyph { get { return "\uE909"; } }

        void LayoutHeader()
        {
            // The header has three rows: tabs at the top, search and target side by side, then
            // sort, note and paging. The target dropdown takes a fixed width of 300 on the right,
            // and the search box fills the rest minus a gap of 12.
            int pad = Theme.S(34);
            int w = header.Width - pad * 2;
            tabs.Location = new Point(pad, Theme.S(22));
            int dd = Theme.S(300);
            search.SetBounds(pad, Theme.S(78), w - dd - Theme.S(12), search.Height);
            target.SetBounds(pad + w - dd, Theme.S(78), dd, target.Height);

            sort.SetBounds(pad, Theme.S(128), Theme.S(250), sort.Height);
            // The paging controls are placed from the right edge inward: next first, then
            // pageInfo, then prev. The note fills whatever is left between sort and prev, and is
            // clamped to zero width when the header is narrow.
            next.Location = new Point(pad + w - next.Width, Theme.S(128));
            pageInfo.SetBounds(next.Left - Theme.S(150), Theme.S(138), Theme.S(140), Theme.S(22));
            prev.Location = new Point(pageInfo.Left - Theme.S(8) - prev.Width, Theme.S(128));
            note.SetBounds(sort.Right + Theme.S(16), Theme.S(138), Math.Max(0, prev.Left - sort.Right - Theme.S(28)), Theme.S(22));
        }

        public override void OnShown()
        {
            // Reloads the instance list each time the page is shown. A Target that is no longer
            // listed is replaced by the last used instance, or by the first recent one.
            targets = Instances.Recent();
            target.Items.Clear();
            foreach (var i in targets) target.Items.Add(i.Name + "  (" + i.LoaderLabel + " " + i.Version + ")");
            if (Target == null || !targets.Contains(Target))
                Target = Instances.Find(App.Settings.LastInstance) ?? targets.FirstOrDefault();
            target.SetSilently(Target != null ? targets.IndexOf(Target) : -1);

            LayoutHeader();
            if (!loadedOnce)
            {
                loadedOnce = true;
                Search();
            }
            else Search();
        }

        async void Search()
        {
            // The current value is captured before any await, so a later call makes this one's
            // results stale.
            int gen = ++generation;
            ShowMessage("Loading...");

            string type = Types[tabs.Selected];
            note.Text = type == "mod" && Target != null && !Target.IsFabric
                ? "Mods need a Fabric instance. Pick one in “Install to”."
                : "";
            try
            {
                // The Fabric flag is true when no target is chosen, so without a target the query
                // is not limited to non-Fabric content. The sort index is clamped to 0 so a
                // selection of -1 still picks relevance.
                var r = await Modrinth.Search(search.Text.Trim(), type, Target != null ? Target.Version : null,
                    Target == null || Target.IsFabric, SortKeys[Math.Max(0, sort.SelectedIndex)], page * 20);
                var installed = Target != null ? await ContentScan.Installed(Target) : new HashSet<string>();
                if (gen != generation) return;

                // Ceiling division by the page size, with at least one page. For example, 45 total
                // hits give (45 + 19) / 20 = 3 pages, and 0 hits still give 1.
                totalPages = Math.Max(1, (r.Value + 19) / 20);
                pageInfo.Text = "Page " + (page + 1) + " of " + totalPages.ToString("N0");
                prev.Enabled = page > 0;
                next.Enabled = page + 1 < totalPages;
                ShowResults(r.Key, type, installed);
            }
            catch (Exception ex)
            {
                // Errors from a superseded search are dropped silently, so they do not overwrite
                // the newer search's output.
                if (gen == generation) ShowMessage("Could not reach Modrinth: " + ex.Message);
            }
        }

        void Clear()
        {
            // Works from a copied list because disposing a WinForms control removes it from its
            // parent's Controls, which would break a live enumeration.
            foreach (Control c in results.Content.Controls.Cast<Control>().ToList()) c.Dispose();
        }

        void ShowMessage(string text)
        {
            Clear();
            var c = new Caption(text);
            c.SetBounds(Theme.S(34), Theme.S(10), Math.Max(100, results.Content.Width - Theme.S(68)), Theme.S(40));
            results.Content.Controls.Add(c);
            results.ScrollToTop();
            results.SetContentHeight(0);
        }

        void ShowResults(List<ModHit> hits, string type, HashSet<string> installed)
        {
            Clear();
            // Install buttons are enabled only with a target, and for mods only when that target
            // is Fabric.
            bool canInstall = Target != null && (type != "mod" || Target.IsFabric);
            results.Content.SuspendLayout();
            foreach (var h in hits)
            {
                var card = new ModCard(App, h, installed.Contains(h.Id), canInstall);
                card.InstallRequested += c => Install(c, type);
                results.Content.Controls.Add(card);
            }
            // With no hits, ShowMessage clears the (empty) results and shows a caption;
            // LayoutCards then finds no cards to place.
            if (hits.Count == 0) ShowMessage("Nothing found for this version. Try another search.");
            results.Content.ResumeLayout();
            results.ScrollToTop();
            LayoutCards();
        }

        void LayoutCards()
        {
            int pad = Theme.S(34);
            int w = results.Content.Width - pad * 2;
            // Only ModCards are stacked, each 136 tall with a 12 gap. For example, three cards end
            // at y = 4 + 3 × 148 = 448, giving a content height of 472 in the units passed to
            // Theme.S.
            int y = Theme.S(4);
            foreach (Control c in results.Content.Controls)
            {
                if (c is ModCard)
                {
                    c.SetBounds(pad, y, w, Theme.S(136));
                    y += Theme.S(136) + Theme.S(12);
                }
            }
            results.SetContentHeight(y + Theme.S(24));
        }

        async void Install(ModCard card, string type)
        {
            // Target is copied first, so changing the dropdown during the await does not change
            // the instance named in the toast.
            var t = Target;
            if (t == null) return;
            card.SetBusy();
            try
            {
                await Modrinth.Install(card.Hit.Id, t, type, null, new HashSet<string>());
                card.SetInstalled();
                App.Toast("Added " + card.Hit.Title + " to " + t.Name, false);
            }
            catch (Exception ex)
            {
                // On failure the button returns to its normal Install state so the user can retry.
                card.SetIdle();
                App.Toast(ex.Message, true);
            }
        }
    }

    class ModCard : UiControl
    {
        public readonly ModHit Hit;
        readonly Btn install;
        Image icon;

        public event Action<ModCard> InstallRequested;

        public ModCard(MainForm app, ModHit hit, bool installed, bool canInstall)
        {
            Hit = hit;
            install = new Btn("Install", "\uE896", BtnStyle.Outline);
            install.BackColor = Theme.Surface;
            install.Click += (s, e) => { if (InstallRequested != null) InstallRequested(this); };
            Controls.Add(install);

            // An already installed hit shows the disabled Installed state whatever canInstall is.
            if (installed) SetInstalled();
            else install.Enabled = canInstall;
            LoadIcon();
        }

        async void LoadIcon()
        {
            var img = await Images.Get(Hit.IconUrl);
            // Cards are disposed whenever results are replaced. The check stops a late icon load
            // from touching a card that has already been thrown away.
            if (!IsDisposed) { icon = img; Invalidate(); }
        }

        public override bool Glows { get { return true; } }
        public override float GlowRadius { get { return Theme.S(16); } }

        public void SetBusy() { install.Text = "Installing..."; install.Glyph = "\uE72C"; install.Enabled = false; install.Fit(); PerformLayout(); }
        public void SetInstalled() { install.Text = "Installed"; install.Glyph = "\uE73E"; install.Style = BtnStyle.Ghost; install.Enabled = false; install.Fit(); PerformLayout(); }
        public void SetIdle() { install.Text = "Install"; install.Glyph = "\uE896"; install.Style = BtnStyle.Outline; install.Enabled = true; install.Fit(); PerformLayout(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Keeps the install button pinned to the top-right corner after Fit changes its width.
            install.Location = new Point(Width - Theme.S(20) - install.Width, Theme.S(18));
        }

        protected override void Draw(Graphics g)
        {
            Theme.FillCard(g, Bounds0, Theme.S(16), Theme.Surface, hover);

            float iconSize = Theme.S(100);
            Theme.DrawIcon(g, icon, Hit.Title, new RectangleF(Theme.S(18), (Height - iconSize) / 2f, iconSize, iconSize), Theme.S(16));

            float x = Theme.S(136);
            // Text and chips stop 190 short of the right edge, leaving room for the button and the
            // stats.
            float rightLimit = Width - Theme.S(190);

            Font title = Theme.Font(13.5f, true);
            float titleW = Theme.Measure(g, Hit.Title, title).Width;
            // The title is drawn no wider than the space up to rightLimit. The author line starts
            // right after it and takes whatever width is left, never below zero.
            float titleDraw = Math.Min(titleW + Theme.S(4), rightLimit - x);
            Theme.DrawText(g, Hit.Title, title, Theme.Text, new RectangleF(x, Theme.S(16), titleDraw, Theme.S(28)), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawText(g, "by " + Hit.Author, Theme.Font(10f, false), Theme.Dim,
                new RectangleF(x + titleDraw + Theme.S(6), Theme.S(18), Math.Max(0f, rightLimit - x - titleDraw), Theme.S(26)), StringAlignment.Near, StringAlignment.Center);

            Theme.DrawWrapped(g, Hit.Description, Theme.Font(10f, false), Theme.Dim, new RectangleF(x, Theme.S(48), rightLimit - x + Theme.S(60), Theme.S(40)));

            float cx = x;
            Font chip = Theme.Font(8.5f, true);
            // At most five category chips are drawn, left to right. The loop stops at the first
            // chip that would pass rightLimit, so later, shorter chips are not fitted in.
            foreach (string cat in Hit.Categories.Take(5))
            {
                string label = char.ToUpperInvariant(cat[0]) + cat.Substring(1);
                float tw = Theme.Measure(g, label, chip).Width + Theme.S(18);
                if (cx + tw > rightLimit) break;
                var r = new RectangleF(cx, Height - Theme.S(40), tw, Theme.S(24));
                Color tint = Theme.ColorFor(cat);
                Theme.FillRound(g, r, r.Height / 2, Theme.Mix(tint, Theme.Surface, 0.84f));
                Theme.StrokeRound(g, r, r.Height / 2, Color.FromArgb(50, tint));
                Theme.DrawText(g, label, chip, Theme.Mix(tint, Color.White, 0.35f), r, StringAlignment.Center, StringAlignment.Center);
                cx += tw + Theme.S(6);
            }

            Font stat = Theme.Font(10.5f, true);
            string downloads = Modrinth.Count(Hit.Downloads), follows = Modrinth.Count(Hit.Follows);
            float followsW = Theme.Measure(g, follows, stat).Width + Theme.S(4);
            float downloadsW = Theme.Measure(g, downloads, stat).Width + Theme.S(4);
            float statY = Height - Theme.S(42);
            // Stats are laid out right to left: follows sit at the right margin with their glyph
            // 24 to its left. Then statX moves past that glyph, an 18 gap and the downloads width
            // to place downloads and their glyph.
            float statX = Width - Theme.S(20) - followsW;
            Theme.DrawText(g, follows, stat, Theme.Text, new RectangleF(statX, statY, followsW, Theme.S(26)), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawGlyph(g, "\uEB51", 10, Theme.Dim, new RectangleF(statX - Theme.S(24), statY, Theme.S(20), Theme.S(26)));
            statX -= Theme.S(24) + Theme.S(18) + downloadsW;
            Theme.DrawText(g, downloads, stat, Theme.Text, new RectangleF(statX, statY, downloadsW, Theme.S(26)), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawGlyph(g, "\uE896", 10, Theme.Dim, new RectangleF(statX - Theme.S(24), statY, Theme.S(20), Theme.S(26)));
        }
    }
}
