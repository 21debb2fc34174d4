/*
 * Draws and drives one row of an instance's content list, where the row's file path holds its
 * state and a trailing .disabled means switched off. The switch renames the file to add or drop
 * that suffix. Remove deletes the file, drops its entry from the instance's content index and asks
 * the page to take the row out. Metadata passed in later through SetInfo replaces the name taken
 * from the file, supplies the version and starts an icon download. The built-in client row gets
 * neither the switch nor the remove button.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.Http;

namespace AbyssLauncher
{
    /// <summary>
    /// One installed thing in an instance (mod, shader or resource pack): icon, name,
    /// version, on/off switch and remove. The Abyss client is locked on.
    /// </summary>
    class ContentRow : UiControl
    {
        readonly MainForm app;
        readonly InstancePage page;
        readonly Instance inst;
        /// <summary>
        /// Path is reassigned after every successful rename, so FileName and the disabled state are
        /// read from it each time rather than cached.
        /// </summary>
        public string Path;
        public readonly string Kind;
        public readonly bool BuiltIn;
        /// <summary>
        /// Stays null until SetInfo is called; drawing then falls back to the file name and an
        /// Unknown version.
        /// </summary>
        ContentInfo info;
        Image icon;
        readonly Toggle toggle = new Toggle();
        readonly IconBtn delete = new IconBtn("\uE74D", BtnStyle.Ghost, 36);

        public ContentRow(MainForm app, InstancePage page, Instance inst, string path, string kind)
        {
            this.app = app; this.page = page; this.inst = inst;
            this.Path = path; this.Kind = kind;
            var name = FileName.ToLowerInvariant();
            // Only an enabled file with exactly this name, in an instance that HasAbyss, counts as
            // built in; a .disabled copy becomes an ordinary row.
            BuiltIn = name == "abyss-launcher.jar" && inst.HasAbyss;
            // The switch starts from the file name: a .disabled suffix means off.
            toggle.Checked = !path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            toggle.Changed += (s, e) => SetEnabled(toggle.Checked);
            delete.Click += (s, e) => Delete();
            app.SetTip(delete, "Remove");
            // Built-in rows never get the switch or remove button, so they cannot be turned off or
            // deleted from this row.
            if (!BuiltIn) { Controls.Add(toggle); Controls.Add(delete); }
        }

        public string FileName { get { return System.IO.Path.GetFileName(Path); } }
        public override bool Glows { get { return true; } }
        public override RectangleF GlowRect
        {
            get { return new RectangleF(0, Theme.S(2), Width, Height - Theme.S(4)); }
        }

        public string DisplayName
        {
            get
            {
                if (BuiltIn) return "Abyss Client";
                if (info != null && info.Title != null) return info.Title;
                var n = FileName;
                // Suffixes are stripped in this order so stacked ones all come off:
                // sodium.jar.disabled loses .disabled, then .jar, giving sodium; checking .jar
                // first would miss it.
                foreach (var e in new[] { ".disabled", ".jar", ".zip" })
                    if (n.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                        n = n.Substring(0, n.Length - e.Length);
                return n;
            }
        }

        /// <summary>
        /// Repaints at once so the title and version show, then fetches the icon; the IsDisposed
        /// check covers a row that was removed while the download was awaited.
        /// </summary>
        public async void SetInfo(ContentInfo i)
        {
            info = i;
            Invalidate();
            if (i.IconUrl != null)
            {
                var img = await Images.Get(i.IconUrl);
                if (IsDisposed) return;
                icon = img;
                Invalidate();
            }
        }

        void SetEnabled(bool on)
        {
            // Turning on cuts the trailing .disabled off the path; turning off appends it, so
            // mods/a.jar becomes mods/a.jar.disabled.
            var want = on
                ? Path.Substring(0, Path.Length - ".disabled".Length)
                : Path + ".disabled";
            try
            {
                File.Move(Path, want);
                Path = want;
                Invalidate();
            }
            catch (Exception ex)
            {
                // On failure Path keeps its old value and the switch is flipped back so it matches
                // the file still on disk.
                toggle.Checked = !on;
                app.Toast("Could not change it (is the game open?): " + ex.Message, true);
            }
        }

        void Delete()
        {
            var c = new ConfirmDialog("Remove " + DisplayName + "?",
                "The file is deleted from this instance.", "Remove");
            // Nothing is deleted unless the confirm dialog returns OK.
            using (c) if (DarkDialog.Run(app, c) != DialogResult.OK) return;
            try
            {
                File.Delete(Path);
                var index = inst.ContentIndex();
                // The index key is the kind's folder plus the file name with .disabled removed, so
                // a disabled file maps to the same key as its enabled form.
                var live = Modrinth.FolderFor(Kind) + "/" + FileName.Replace(".disabled", "");
                // The index is only written back when an entry was actually removed.
                if (index.Remove(live)) inst.SaveContentIndex(index);
                page.RemoveRow(this);
            }
            catch (Exception ex)
            {
                app.Toast("Could not remove it (is the game open?): " + ex.Message, true);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The remove button is pinned near the right edge and the switch sits to its left,
            // both centred vertically.
            delete.Location = new Point(Width - Theme.S(18) - delete.Width, (Height - delete.Height) / 2);
            toggle.Location = new Point(delete.Left - Theme.S(12) - toggle.Width,
                (Height - toggle.Height) / 2);
        }

        protected override void Draw(Graphics g)
        {
            if (hover)
                Theme.FillRound(g, new RectangleF(0, Theme.S(2), Width - 1, Height - Theme.S(4)),
                    Theme.S(10), Theme.Surface);
            using (var p = new Pen(Theme.Border))
                g.DrawLine(p, Theme.S(16), Height - 1, Width - Theme.S(16), Height - 1);

            float sz = Theme.S(40);
            // The icon tile sits at the left; name and kind fill up to the middle, and version and
            // file name start at the middle.
            var box = new RectangleF(Theme.S(16), (Height - sz) / 2f, sz, sz);
            if (BuiltIn)
                Logo.DrawTile(g, box);
            else
                Theme.DrawIcon(g, icon, DisplayName, box, Theme.S(10));

            bool off = Path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            float left = Theme.S(70), mid = Width * 0.5f;
            Theme.DrawText(g, DisplayName, Theme.Font(11, true),
                off ? Theme.Faint : Theme.Text, new RectangleF(left, Theme.S(12), mid - left - Theme.S(12), Theme.S(22)));
            string kind = BuiltIn ? "Built in  ·  always on"
                : (Kind == "mod" ? "Mod" : Kind == "shader" ? "Shader" : "Resource pack")
                  + (off ? "  ·  disabled" : "");
            Theme.DrawText(g, kind, Theme.Font(9.5f),
                BuiltIn ? Theme.Accent : Theme.Dim,
                new RectangleF(left, Theme.S(34), mid - left - Theme.S(12), Theme.S(20)));

            // The version comes from metadata when present; otherwise built-in rows show 1.0.0 and
            // all others Unknown.
            string ver = info != null && info.VersionNumber != null ? info.VersionNumber
                : BuiltIn ? "1.0.0" : "Unknown";
            // The version column stops Theme.S(150) short of the right edge so its text does not
            // run under the switch and remove button.
            float vw = Width - mid - Theme.S(150);
            Theme.DrawText(g, ver, Theme.Font(10.5f, true), off ? Theme.Faint : Theme.Text,
                new RectangleF(mid, Theme.S(12), vw, Theme.S(22)));
            Theme.DrawText(g, FileName, Theme.Font(9.5f), Theme.Faint,
                new RectangleF(mid, Theme.S(34), vw, Theme.S(20)));

            if (BuiltIn)
                Theme.DrawGlyph(g, "\uE72E", 10, Theme.Accent,
                    new RectangleF(Width - Theme.S(54), 0, Theme.S(30), Height));
        }
    }
}
