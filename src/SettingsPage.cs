/*
 * Shows and edits the launcher's global settings, writing each change into App.Settings and saving
 * it immediately rather than waiting for a save button. The input controls are fields created
 * once, with their change handlers wired in the constructor. OnShown copies the stored values into
 * those controls and then calls Build to lay out the page. Build throws away and recreates the
 * cards and headings on every call. It runs again after a resize, an account switch, a sign-in or
 * a removal, so the account list and widths stay current. Section stacks the cards downward by
 * advancing a shared y offset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace AbyssLauncher
{
    /// <summary>Global settings page: accounts, Java, memory, effects and folders.</summary>
    class SettingsPage : Page
    {
        readonly ScrollHost scroll = new ScrollHost();
        readonly TextInput user = new TextInput("Username", null);
        readonly TextInput java = new TextInput("java", null);
        readonly Dropdown ram = new Dropdown("");
        readonly Toggle effects = new Toggle();
        readonly Dropdown fps = new Dropdown("");
        /// <summary>
        /// Each index here matches the fps dropdown entry with the same index; the Changed handler
        /// maps back through it.
        /// </summary>
        static readonly int[] FpsSteps = { 60, 120, 144, 165, 240 };
        readonly Caption userNote = new Caption(
            "Used when no Microsoft account is selected. 3-16 letters, numbers or _. Offline names cannot join online servers.");
        readonly TextInput clientId = new TextInput("Application (client) ID", null);
        readonly Caption clientNote = new Caption(
            "The Azure app that Microsoft sign-in runs through. Only needed once.");

        /// <summary>
        /// Same index mapping for the memory dropdown; values are megabytes shown as GB with the
        /// 0.# format, so 6144 becomes 6 GB.
        /// </summary>
        static readonly int[] RamSteps = { 2048, 3072, 4096, 6144, 8192, 12288, 16384 };

        public SettingsPage(MainForm app) : base(app)
        {
            scroll.Dock = DockStyle.Fill;
            Controls.Add(scroll);
            foreach (int m in RamSteps) ram.Items.Add((m / 1024.0).ToString("0.#") + " GB");
            user.Fill = Theme.Raised;
            java.Fill = Theme.Raised;
            // Caps typing at 16 characters, the upper bound stated in userNote.
            user.Box.MaxLength = 16;
            user.Box.TextChanged += (s, e) =>
            {
                // Every keystroke is checked; only a valid name is stored and saved, while an
                // invalid one just turns the note red and leaves the last valid name in settings.
                var ok = AppSettings.ValidName(user.Text);
                userNote.Color = ok ? Theme.Dim : Theme.Danger;
                userNote.Invalidate();
                if (ok) { App.Settings.Username = user.Text; App.Settings.Save(); }
            };
            clientId.Fill = Theme.Raised;
            clientId.Box.TextChanged += (s, e) =>
            {
                var t = clientId.Text.Trim();
                // Only keep an ID that is the right shape, so a half-typed one never sticks.
                bool ok = t.Length == 0 || Auth.ValidClientId(t);
                clientNote.Color = ok ? Theme.Dim : Theme.Danger;
                clientNote.Invalidate();
                if (ok) { App.Settings.MsClientId = t; App.Settings.Save(); }
            };
            java.Box.TextChanged += (s, e) =>
            {
                // A blank box falls back to plain java; otherwise the trimmed text is stored.
                App.Settings.Java = string.IsNullOrWhiteSpace(java.Text) ? "java" : java.Text.Trim();
                App.Settings.Save();
            };
            // SelectedIndex indexes RamSteps directly, so the dropdown items must stay in the same
            // order as the array they were built from.
            ram.Changed += (s, e) => { App.Settings.RamMb = RamSteps[ram.SelectedIndex]; App.Settings.Save(); };
            effects.Changed += (s, e) =>
            {
                App.Settings.Effects = effects.Checked;
                Fx.Enabled = effects.Checked;
                App.Settings.Save();
                // The title bar's logo and the rail's accent bar are drawn by the window itself
                // only while effects are off, so everything repaints now.
                App.Invalidate(true);
            };
            foreach (int f in FpsSteps) fps.Items.Add(f + " fps");
            fps.Changed += (s, e) =>
            {
                App.Settings.EffectsFps = FpsSteps[fps.SelectedIndex];
                // The frame rate is pushed to Fx at once as well as saved.
                Fx.Fps = App.Settings.EffectsFps;
                App.Settings.Save();
            };
            // Layout depends on the content width, so a resize rebuilds the page, but only while
            // it is visible; OnShown builds it when it appears.
            scroll.Resize += (s, e) => { if (Visible) Build(); };
        }

        public override string Title { get { return "Settings"; } }
        public override string TitleGlyph { get { return "\uE713"; } }

        public override void OnShown()
        {
            user.Text = App.Settings.Username;
            clientId.Text = App.Settings.MsClientId;
            java.Text = App.Settings.Java;
            // A stored value not found in the steps falls back to index 2, which is 4096 MB shown
            // as 4 GB; for fps, index 1 is 120.
            int idx = Array.IndexOf(RamSteps, App.Settings.RamMb);
            ram.SetSilently(idx >= 0 ? idx : 2);
            effects.Checked = App.Settings.Effects;
            int fi = Array.IndexOf(FpsSteps, App.Settings.EffectsFps);
            fps.SetSilently(fi >= 0 ? fi : 1);
            Build();
        }

        void Build()
        {
            var c = scroll.Content;
            c.SuspendLayout();
            // Only cards and headings are cleared, and anything else in the content area stays.
            // The old ones are removed before the new ones are added, and they are disposed only
            // after ResumeLayout.
            var old = new List<Control>();
            foreach (Control x in c.Controls)
                if (x is Card || x is Heading) old.Add(x);
            foreach (var o in old) c.Controls.Remove(o);

            int pad = Theme.S(34);
            // Content is inset by pad on both sides and capped at Theme.S(860) wide.
            int w = Math.Min(c.Width - pad * 2, Theme.S(860));
            int y = Theme.S(26);

            var h = new Heading("Settings", 18);
            h.SetBounds(pad, y, w, h.Height);
            c.Controls.Add(h);
            y += h.Height + Theme.S(12);

            var accounts = App.Settings.Accounts;
            int rowH = Theme.S(60);
            // One row for each saved Microsoft account plus the offline row; addY is where the
            // controls below the list start, so the card grows with the number of accounts.
            int rows = accounts.Count + 1;
            int rowsW = w - Theme.S(44);
            int addY = Theme.S(56) + rows * rowH;
            var acct = Section(c, "Account", pad, ref y, w, addY + Theme.S(150 + 158));
            var intro = acct.Put(new Caption(
                "Pick who plays. A Microsoft account can join online servers; the offline name cannot."),
                Theme.S(22), Theme.S(40));
            intro.FontSize = 9.5f;
            intro.Width = rowsW;
            int ry = Theme.S(66);
            foreach (var acc in accounts)
            {
                // Copying Id into a local gives each row's click delegate its own account id.
                var id = acc.Id;
                bool on = App.Settings.ActiveAccount == id;
                // Choosing a row makes it the active account, saves, and rebuilds so the playing
                // label moves, then refreshes the rest of the window.
                var row = new AccountRow(acc.Name,
                    on ? "Microsoft account  ·  playing" : "Microsoft account",
                    "https://mc-heads.net/avatar/" + id + "/64", on,
                    delegate { App.Settings.ActiveAccount = id; App.Settings.Save(); Build(); App.RefreshAll(); },
                    delegate { RemoveAccount(acc); });
                row.SetBounds(Theme.S(22), ry, rowsW, rowH - Theme.S(8));
                acct.Controls.Add(row);
                ry += rowH;
            }
            // The offline row shows as playing when Settings.Active is null; choosing it stores an
            // empty ActiveAccount, and it has no remove action.
            bool offlineOn = App.Settings.Active == null;
            var off = new AccountRow(App.Settings.Username,
                offlineOn ? "Offline name  ·  playing" : "Offline name", null, offlineOn,
                delegate { App.Settings.ActiveAccount = ""; App.Settings.Save(); Build(); App.RefreshAll(); }, null);
            off.SetBounds(Theme.S(22), ry, rowsW, rowH - Theme.S(8));
            acct.Controls.Add(off);

            var add = acct.Put(new Btn("Add Microsoft account", "\uE710", BtnStyle.Primary),
                Theme.S(22), addY + Theme.S(16));
            add.Click += (s, e) => AddMicrosoft();
            var un = acct.Put(new Caption("Offline name"), Theme.S(22), addY + Theme.S(72));
            un.FontSize = 9.5f;
            un.Width = rowsW;
            // The username box is capped at Theme.S(360) and the client ID box at Theme.S(520), or
            // at the row width if that is narrower.
            acct.Put(user, Theme.S(22), addY + Theme.S(96)).Width =
                Math.Min(Theme.S(360), rowsW);
            acct.Put(userNote, Theme.S(22), addY + Theme.S(144)).Width = rowsW;
            userNote.Height = Theme.S(36);
            var cl = acct.Put(new Caption("Microsoft sign-in app ID"), Theme.S(22), addY + Theme.S(194));
            cl.FontSize = 9.5f;
            cl.Width = rowsW;
            acct.Put(clientId, Theme.S(22), addY + Theme.S(218)).Width =
                Math.Min(Theme.S(520), rowsW);
            acct.Put(clientNote, Theme.S(22), addY + Theme.S(264)).Width = rowsW;

            var jr = Section(c, "Java and memory", pad, ref y, w, Theme.S(214));
            var jLabel = jr.Put(new Caption(
                "Java to run the game with (Minecraft 1.21 needs Java 21 or newer)"), Theme.S(22), Theme.S(54));
            jLabel.FontSize = 9.5f;
            jLabel.Width = w - Theme.S(44);
            // The java box stops Theme.S(132) short of the card's right edge and Browse starts
            // Theme.S(122) from it, leaving a Theme.S(10) gap.
            jr.Put(java, Theme.S(22), Theme.S(80)).Width = w - Theme.S(44) - Theme.S(110);
            var browse = jr.Put(new Btn("Browse", "\uE8B7", BtnStyle.Secondary),
                w - Theme.S(22) - Theme.S(100), Theme.S(81));
            browse.Click += (s, e) =>
            {
                using (var fd = new OpenFileDialog())
                {
                    fd.Filter = "Java (java.exe, javaw.exe)|java.exe;javaw.exe";
                    fd.Title = "Choose java.exe";
                    // Only a confirmed pick is written into the box, and that write goes through
                    // the box's TextChanged handler, which saves it.
                    if (fd.ShowDialog(this) == DialogResult.OK) java.Text = fd.FileName;
                }
            };
            var rl = jr.Put(new Caption("Default memory for instances"), Theme.S(22), Theme.S(136));
            rl.FontSize = 9.5f;
            rl.Width = w - Theme.S(44);
            jr.Put(ram, Theme.S(22), Theme.S(160)).Width = Theme.S(180);

            var ar = Section(c, "Appearance", pad, ref y, w, Theme.S(166));
            ar.Put(effects, Theme.S(22), Theme.S(62));
            var el = ar.Put(new Caption(
                "Ambient lighting, floating particles, cursor glow and blue hover glow"),
                Theme.S(72), Theme.S(62));
            el.FontSize = 10;
            el.Color = Theme.Text;
            el.Width = w - Theme.S(100);
            var fl = ar.Put(new Caption("Effects frame rate"), Theme.S(22), Theme.S(100));
            fl.FontSize = 9.5f;
            fl.Width = w - Theme.S(44);
            ar.Put(fps, Theme.S(22), Theme.S(122)).Width = Theme.S(180);

            var folders = Section(c, "Folders", pad, ref y, w, Theme.S(116));
            var open = folders.Put(new Btn("Open launcher folder", "\uE8B7", BtnStyle.Secondary),
                Theme.S(22), Theme.S(58));
            open.Click += (s, e) => InstancePage.OpenFolder(Paths.Root);
            var open2 = folders.Put(new Btn("Open instances folder", "\uE8B7", BtnStyle.Secondary),
                open.Right + Theme.S(10), Theme.S(58));
            open2.Click += (s, e) => InstancePage.OpenFolder(Paths.Instances);

            var about = Section(c, "About", pad, ref y, w, Theme.S(150));
            var logo = about.Put(new LogoView(), Theme.S(22), Theme.S(54));
            logo.Size = new Size(Theme.S(72), Theme.S(72));
            var line = about.Put(new Caption(
                "Abyss Launcher 1.0  ·  Right Shift opens the Abyss menu in game (Fabric 1.21.11)."),
                Theme.S(110), Theme.S(66));
            line.FontSize = 10;
            line.Width = w - Theme.S(132);
            var note = about.Put(new Caption(
                "Mods, packs and icons come from Modrinth (modrinth.com). Inter font under the SIL Open Font License."),
                Theme.S(110), Theme.S(94));
            note.FontSize = 9.5f;
            note.Color = Theme.Faint;
            note.Width = w - Theme.S(132);

            c.ResumeLayout();
            // The scroll range is the y reached after the last section plus a bottom margin.
            scroll.SetContentHeight(y + Theme.S(30));
            foreach (var o in old) o.Dispose();
        }

        void AddMicrosoft()
        {
            var d = new MicrosoftSignInDialog(App.Settings);
            DialogResult r;
            using (d) r = DarkDialog.Run(App, d);
            // A cancelled dialog, or one that produced no account, leaves the account list
            // untouched.
            if (r == DialogResult.OK && d.Result != null)
            {
                var fresh = d.Result;
                // Signing in again with an account already in the list replaces its entry instead
                // of adding a duplicate, and the new sign-in becomes the active account.
                App.Settings.Accounts.RemoveAll(x => x.Id == fresh.Id);
                App.Settings.Accounts.Add(fresh);
                App.Settings.ActiveAccount = fresh.Id;
                App.Settings.Save();
                App.Toast("Signed in as " + fresh.Name, false);
                App.RefreshAll();
            }
            // The box is reloaded from settings whatever the outcome, because the dialog was
            // handed the settings object; the page is rebuilt either way.
            clientId.Text = App.Settings.MsClientId;
            Build();
        }

        void RemoveAccount(Account acc)
        {
            var c = new ConfirmDialog("Remove " + acc.Name + "?",
                "This signs the account out of the launcher. You can add it again any time.", "Remove");
            using (c) if (DarkDialog.Run(App, c) != DialogResult.OK) return;
            App.Settings.Accounts.Remove(acc);
            // Removing the account that is currently playing falls back to the offline name by
            // clearing ActiveAccount.
            if (App.Settings.ActiveAccount == acc.Id) App.Settings.ActiveAccount = "";
            App.Settings.Save();
            Build();
            App.RefreshAll();
        }

        /// <summary>
        /// Adds a card with its heading at the current y, then moves y past the card plus a
        /// Theme.S(16) gap, so successive calls stack the sections top to bottom in call order.
        /// </summary>
        Card Section(Control parent, string title, int x, ref int y, int w, int h)
        {
            var card = new Card();
            card.SetBounds(x, y, w, h);
            parent.Controls.Add(card);
            var l = card.Put(new Heading(title, 12.5f), Theme.S(22), Theme.S(14));
            l.Width = w - Theme.S(44);
            y += h + Theme.S(16);
            return card;
        }
    }
}
