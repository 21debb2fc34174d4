/*
 * Supplies the launcher's dark-themed widgets and its on-disk data model. DarkRenderer styles the
 * Dropdown's pop-up menu. ScrollHost eases a Content panel toward a wheel- or drag-set target, and
 * WheelRouter sends wheel messages to the host under the pointer rather than the focused control.
 * AppSettings persists launcher options in launcher-settings.json under Paths.Root. Instances
 * keeps a shared static list of Instance objects, each backed by a folder holding instance.json
 * and an optional content.json. Instances.Load must run before Recent or Find, since those only
 * read the list it fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AbyssLauncher
{
/* ======================================================================== *
 *  Theme
 * ======================================================================== */
internal class DarkColors : ProfessionalColorTable
{
    /// <summary>
    /// Selected and pressed items use Raised at both gradient ends, so they get a flat highlight
    /// rather than a gradient.
    /// </summary>
    public override Color MenuItemSelected { get { return Theme.Raised; } }
    public override Color MenuItemBorder { get { return Theme.Raised; } }
    public override Color MenuBorder { get { return Theme.Border; } }
    public override Color ToolStripDropDownBackground { get { return Theme.Surface; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Surface; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Surface; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Surface; } }
    public override Color MenuItemSelectedGradientBegin { get { return Theme.Raised; } }
    public override Color MenuItemSelectedGradientEnd { get { return Theme.Raised; } }
    public override Color MenuItemPressedGradientBegin { get { return Theme.Raised; } }
    public override Color MenuItemPressedGradientEnd { get { return Theme.Raised; } }
    public override Color SeparatorDark { get { return Theme.Border; } }
    public override Color SeparatorLight { get { return Theme.Border; } }
    public override Color CheckBackground { get { return Theme.AccentDark; } }
    public override Color CheckSelectedBackground { get { return Theme.AccentDark; } }
    public override Color CheckPressedBackground { get { return Theme.AccentDark; } }
}

internal class DarkRenderer : ToolStripProfessionalRenderer
{
    public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        ToolStripMenuItem item = e.Item as ToolStripMenuItem;
        // A checked item is the Dropdown's current choice; accent-coloured text marks it, because
        // the check glyph is suppressed below.
        e.TextColor = item != null && item.Checked ? Theme.Accent : Theme.Text;
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// Left empty so no check mark is drawn; the text colour above shows the checked item instead.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Dim;
        base.OnRenderArrow(e);
    }
}

/* ======================================================================== *
 *  Custom-drawn widgets
 * ======================================================================== */
internal class Dropdown : UiControl
{
    public List<string> Items = new List<string>();
    public string Prefix = "";
    public event EventHandler Changed;
    /// <summary>
    /// A value of -1 means nothing is chosen; SelectedItem then returns null and Draw shows empty
    /// text.
    /// </summary>
    private int selected = -1;

    public Dropdown(string prefix)
    {
        Prefix = prefix;
        Height = Theme.S(38);
        Cursor = Cursors.Hand;
    }

    public override bool Glows { get { return true; } }
    public override float GlowRadius { get { return Theme.S(9); } }

    public int SelectedIndex
    {
        get { return selected; }
        // Changed is raised on every assignment, even when the index does not change.
        set {
            selected = value;
            Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Lets code set the index without running Changed handlers; it only repaints.
    /// </summary>
    public void SetSilently(int index) { selected = index; Invalidate(); }

    public string SelectedItem
    {
        // Any index outside Items, including -1 or one left stale after Items shrank, yields null.
        get { return selected >= 0 && selected < Items.Count ? Items[selected] : null; }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // With nothing to pick, no menu is opened.
        if (Items.Count == 0) return;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Renderer = new DarkRenderer();
        menu.ShowImageMargin = false;
        menu.ShowCheckMargin = false;
        menu.Font = Theme.Font(10f, false);
        menu.ForeColor = Theme.Text;
        // The menu is at least as wide as the control or S(200), whichever is larger, and its
        // height is capped at S(420).
        menu.MaximumSize = new Size(Math.Max(Width, Theme.S(200)), Theme.S(420));
        for (int i = 0; i < Items.Count; i++)
        {
            // Each handler captures its own copy of the index; the for-loop variable is shared, so
            // capturing i would give every handler Items.Count.
            int idx = i;
            ToolStripMenuItem m = new ToolStripMenuItem(Items[i]);
            m.Checked = i == selected;
            m.Padding = new Padding(Theme.S(4), Theme.S(4), Theme.S(4), Theme.S(4));
            // Goes through the SelectedIndex setter so Changed fires for user picks.
            m.Click += delegate(object s, EventArgs a) { SelectedIndex = idx; };
            menu.Items.Add(m);
        }
        // Starts invisible. The Anim.Run callback sets Opacity to k and skips a menu already
        // disposed because it closed during the 140 ms run.
        menu.Opacity = 0;
        // A fresh menu is made for each click, so each one is disposed once it has closed (after
        // the item's Click has run).
        menu.Closed += delegate(object s, ToolStripDropDownClosedEventArgs a) { menu.BeginInvoke((Action)menu.Dispose); };
        // Opens directly below the control with an S(4) gap.
        menu.Show(this, new Point(0, Height + Theme.S(4)));
        Anim.Run(140, delegate(float k) { if (!menu.IsDisposed) menu.Opacity = k; }, null);
    }

    protected override void Draw(Graphics g)
    {
        Theme.FillRound(g, Bounds0, Theme.S(9), hover ? Theme.RaisedHi : Theme.Raised);
        float x = Theme.S(14);
        if (!string.IsNullOrEmpty(Prefix))
        {
            Font f = Theme.Font(10f, false);
            float w = Theme.Measure(g, Prefix, f).Width;
            Theme.DrawText(g, Prefix, f, Theme.Dim, new RectangleF(x, 0, w + 4, Height),
                StringAlignment.Near, StringAlignment.Center);
            // The value text starts after the prefix width plus a gap. Its width leaves the
            // rightmost S(30) free for the chevron glyph.
            x += w + Theme.S(4);
        }
        Theme.DrawText(g, SelectedItem ?? "", Theme.Font(10f, true), Theme.Text,
            new RectangleF(x, 0, Width - x - Theme.S(30), Height), StringAlignment.Near, StringAlignment.Center);
        Theme.DrawGlyph(g, "\uE70D", 8f, Theme.Dim,
            new RectangleF(Width - Theme.S(30), 0, Theme.S(22), Height));
    }
}

/* Segmented picker — a DPI-independent replacement for RadioButton */
internal class Segmented : UiControl
{
    /// <summary>
    /// Items and cells are parallel: cells[i] is the hit and draw rectangle of Items[i], built only
    /// by Fit. Changing Items, FontSize or Height needs a new Fit.
    /// </summary>
    public readonly List<string> Items = new List<string>();
    private readonly List<RectangleF> cells = new List<RectangleF>();
    public float FontSize = 10f;
    /// <summary>
    /// Defaults to 0, so the first segment starts selected.
    /// </summary>
    private int selected;
    public event EventHandler Changed;

    public Segmented(params string[] items)
    {
        Items.AddRange(items);
        Height = Theme.S(42);
        Cursor = Cursors.Hand;
        Fit();
    }

    public int Selected
    {
        get { return selected; }
        // Unlike a click, setting Selected raises no Changed event.
        set { selected = value; Invalidate(); }
    }

    /// <summary>
    /// Labels are measured in bold at FontSize and laid out left to right, each cell inset
    /// vertically and separated by a small gap. For example, with label widths 40 and 60 and
    /// padding, start and gap values of 28, 4 and 2, cells sit at x 4 (width 68) and x 74 (width
    /// 88), and Width becomes 166.
    /// </summary>
    public void Fit()
    {
        using (Graphics g = CreateGraphics())
        {
            float x = Theme.S(4);
            cells.Clear();
            foreach (string s in Items)
            {
                float w = Theme.Measure(g, s, Theme.Font(FontSize, true)).Width + Theme.S(28);
                cells.Add(new RectangleF(x, Theme.S(4), w, Height - Theme.S(8)));
                x += w + Theme.S(2);
            }
            Width = (int)Math.Ceiling(x + Theme.S(2));
        }
    }

    /// <summary>
    /// Repaints on every move so the hover highlight follows the pointer between cells.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Invalidate(); }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Clicking the already selected cell changes nothing and raises no event.
        for (int i = 0; i < cells.Count; i++)
            if (cells[i].Contains(e.Location) && i != selected)
            {
                selected = i;
                Invalidate();
                if (Changed != null) Changed(this, EventArgs.Empty);
            }
    }

    protected override void Draw(Graphics g)
    {
        Theme.FillRound(g, Bounds0, Height / 2f, Theme.Surface);
        // The live cursor position decides which cell is hovered; the inherited hover flag gates
        // it.
        Point m = PointToClient(Cursor.Position);
        for (int i = 0; i < cells.Count; i++)
        {
            RectangleF r = cells[i];
            bool on = i == selected;
            bool h = hover && r.Contains(m);
            if (on)
            {
                // The selected cell gets a dark accent fill, a translucent accent outline and
                // accent text. A hovered cell gets a Raised fill and Text colour; the rest are
                // Dim.
                Theme.FillRound(g, r, r.Height / 2f, Theme.AccentDark);
                Theme.StrokeRound(g, r, r.Height / 2f, Color.FromArgb(110, Theme.Accent));
            }
            else if (h) Theme.FillRound(g, r, r.Height / 2f, Theme.Raised);
            Theme.DrawText(g, Items[i], Theme.Font(FontSize, true),
                on ? Theme.Accent : (h ? Theme.Text : Theme.Dim), r,
                StringAlignment.Center, StringAlignment.Center);
        }
    }
}

/* Double-buffered panel without scroll machinery of its own. */
internal class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        // Repaints on resize and paints through an off-screen buffer to avoid flicker while
        // Content is moved.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
    }
}

/// <summary>
/// Scrolling is done by moving the Content panel up by the scroll offset. A thin thumb is drawn in
/// the right gutter that Content leaves uncovered.
/// </summary>
internal class ScrollHost : UiControl
{
    public readonly BufferedPanel Content = new BufferedPanel();
    /// <summary>
    /// offset is the displayed scroll position in pixels and target is where it is heading. Both
    /// are kept within 0..Max.
    /// </summary>
    private float offset, target;
    private double lastTick;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so Apply can move Content directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private bool dragging;
    private float dragStartY, dragStartOffset;

    public ScrollHost()
    {
        Controls.Add(Content);
        anim.Interval = 8;
        anim.Tick += delegate
        {
            double now = clock.Elapsed.TotalSeconds;
            // dt is capped at 0.05 s so a late tick cannot jump. Each tick covers 1 - e^(-18·dt)
            // of the remaining distance, independent of tick rate. For example, dt 0.008 gives
            // about 0.134, so 100 px remaining becomes about 87 px.
            float dt = (float)Math.Min(0.05, now - lastTick);
            lastTick = now;
            offset += (target - offset) * (1 - (float)Math.Exp(-dt * 18));
            // Within half a pixel the offset snaps to target and the timer stops, so idle hosts
            // stop ticking.
            if (Math.Abs(target - offset) < 0.5f) { offset = target; anim.Stop(); }
            Apply();
        };
    }

    private int Gutter { get { return Theme.S(12); } }
    /// <summary>
    /// The farthest scroll distance; it is zero whenever content fits the viewport.
    /// </summary>
    private float Max { get { return Math.Max(0, Content.Height - Height); } }

    public void SetContentHeight(int h)
    {
        // Content is never shorter than the viewport. Both positions are clamped when content
        // shrinks below the current scroll.
        Content.Height = Math.Max(h, Height);
        target = Math.Min(target, Max);
        offset = Math.Min(offset, Max);
        Apply();
    }

    /// <summary>
    /// Jumps immediately without easing. A running animation sees no distance left and stops on its
    /// next tick.
    /// </summary>
    public void ScrollToTop() { target = offset = 0; Apply(); }

    /* Driven centrally by WheelRouter. */
    public void Wheel(int delta)
    {
        // One notch (delta 120) moves target by S(90) pixels. Positive delta (wheel away from the
        // user) scrolls up, and the result is clamped to 0..Max.
        target = Math.Max(0, Math.Min(Max, target - delta * Theme.S(90) / 120f));
        // Resets the clock when idle, so the first tick's dt measures from this wheel event and
        // not from the last animation.
        if (!anim.Enabled) lastTick = clock.Elapsed.TotalSeconds;
        anim.Start();
    }

    private void Apply()
    {
        Content.Top = -(int)Math.Round(offset);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        Content.Left = 0;
        // Content stops short of the gutter, leaving room for the thumb.
        Content.Width = Width - Gutter;
        if (Content.Height < Height) Content.Height = Height;
        target = Math.Min(target, Max);
        offset = Math.Min(offset, Max);
        Apply();
        base.OnResize(e);
    }

    /// <summary>
    /// Thumb height follows viewport/content, with a minimum of S(36), and its position follows
    /// offset/Max along the free track. For example, with Height 400 and content 1600, th is 100;
    /// at half of Max, y is 150.
    /// </summary>
    private RectangleF Thumb()
    {
        if (Max <= 0) return RectangleF.Empty;
        float th = Math.Max(Theme.S(36), Height * (Height / (float)Content.Height));
        float y = (Height - th) * (offset / Max);
        return new RectangleF(Width - Theme.S(8), y + Theme.S(2), Theme.S(4), th - Theme.S(4));
    }

    protected override void Draw(Graphics g)
    {
        RectangleF r = Thumb();
        // No thumb is drawn when the content fits.
        if (r.IsEmpty) return;
        // While dragging or hovered, the thumb gets a translucent halo and a brighter gradient.
        bool hot = dragging || hover;
        if (hot) Theme.FillRound(g, RectangleF.Inflate(r, Theme.S(2), Theme.S(2)), r.Width, Color.FromArgb(40, Theme.Accent));
        using (LinearGradientBrush b = new LinearGradientBrush(
            RectangleF.Inflate(r, 0, 1), hot ? Theme.AccentHi : Theme.Mix(Theme.Accent, Theme.Raised, 0.55f),
            hot ? Theme.Accent : Theme.Mix(Theme.Accent, Theme.Raised, 0.75f), 90))
            using (GraphicsPath p = Theme.Round(r, r.Width / 2f)) g.FillPath(b, p);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A drag only starts inside the gutter strip and only when there is something to scroll.
        if (e.X >= Width - Gutter && Max > 0)
        {
            dragging = true;
            dragStartY = e.Y;
            dragStartOffset = offset;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        RectangleF th = Thumb();
        float travel = Height - th.Height;
        if (travel <= 0) return;
        // Pointer travel across the free track maps to the whole of Max. For example, with travel
        // 300 and Max 1200, each pixel dragged scrolls 4 pixels. offset and target are set
        // together so no easing follows.
        offset = target = Math.Max(0, Math.Min(Max, dragStartOffset + (e.Y - dragStartY) / travel * Max));
        Apply();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button release ends the drag.
        dragging = false;
        Invalidate();
    }
}

/* Scroll events are cursor-relative, not focus-relative — route them to whatever
 * ScrollHost is under the pointer. */
internal class WheelRouter : IMessageFilter
{
    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point p);

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != 0x020A) return false;                                   // WM_MOUSEWHEEL
        long v = m.LParam.ToInt64();
        // WM_MOUSEWHEEL carries screen coordinates, x in the low word and y in the high word.
        // Casting to short keeps negative coordinates on monitors left of or above the primary
        // one.
        Point pos = new Point((short)(v & 0xffff), (short)((v >> 16) & 0xffff));
        // Walks from the control under the pointer up its parents, so wheeling over any child
        // inside a host's Content scrolls that host.
        Control c = Control.FromChildHandle(WindowFromPoint(pos));
        while (c != null && !(c is ScrollHost)) c = c.Parent;
        // When no ScrollHost is under the pointer, the message passes on untouched.
        if (c == null) return false;
        // The signed high word of wParam is the wheel delta: 120 per notch, positive away from the
        // user.
        int delta = (short)((m.WParam.ToInt64() >> 16) & 0xffff);
        ((ScrollHost)c).Wheel(delta);
        return true;               // consumed
    }
}

/* Title drawn with a gradient. */
internal class Heading : UiControl
{
    public float FontSize = 16f;
    /// <summary>
    /// Height scales with font size: 16 gives S(35), since 16 × 2.2 = 35.2 truncates to 35.
    /// </summary>
    public Heading(string text, float size) { Text = text; FontSize = size; Height = Theme.S((int)(size * 2.2f)); }
    protected override void Draw(Graphics g)
    {
        Theme.GradientText(g, Text, Theme.Font(FontSize, true), new RectangleF(0, 0, Width, Height),
            StringAlignment.Near, StringAlignment.Center);
    }
}

/* Multi-line note with an explicit height. */
internal class Caption : UiControl
{
    public Color Color = Theme.Dim;
    public float FontSize = 9.5f;
    /// <summary>
    /// Height is not derived from the text; callers set it to fit more lines.
    /// </summary>
    public Caption(string text) { Text = text; Height = Theme.S(22); }
    protected override void Draw(Graphics g)
    {
        Theme.DrawWrapped(g, Text, Theme.Font(FontSize, false), Color,
            new RectangleF(0, 0, Width, Height));
    }
}

/* ======================================================================== *
 *  Settings
 * ======================================================================== */
internal static class Paths
{
    /// <summary>
    /// ApplicationData is the roaming profile folder; every data path below is rooted there. AppDir
    /// and BundledClient point beside the executable instead.
    /// </summary>
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".abyss-mc");
    public static readonly string Instances = Path.Combine(Root, "instances");
    public static readonly string Libraries = Path.Combine(Root, "libraries");
    public static readonly string Assets = Path.Combine(Root, "assets");
    public static readonly string Versions = Path.Combine(Root, "versions");
    public static readonly string Cache = Path.Combine(Root, "cache");
    public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string BundledClient = Path.Combine(AppDir, "bundled", "abyss-launcher.jar");
}

internal class AppSettings
{
    /* Signed-in accounts; `ActiveAccount` is the id of the selected one. */
    public List<Account> Accounts = new List<Account>();
    /// <summary>
    /// An empty string means no account is chosen, and Active returns null.
    /// </summary>
    public string ActiveAccount = "";
    public string MsClientId = "";
    public string Username = "Player";
    public string Java = "java";
    public int RamMb = 4096;
    public string LastInstance = "";
    public bool Effects = true;
    public int EffectsFps = 120;

    public Account Active
    {
        // Linear search by Id. Returns null when no account matches, such as after the chosen
        // account was removed.
        get
        {
            foreach (Account a in Accounts) if (a.Id == ActiveAccount) return a;
            return null;
        }
    }

    /* Name of the active account, or the offline username when there is none. */
    public string PlayerName { get { Account a = Active; return a != null ? a.Name : Username; } }

    private static string FilePath { get { return Path.Combine(Paths.Root, "launcher-settings.json"); } }

    /// <summary>
    /// A missing file yields all defaults. Any parse or read failure is swallowed, keeping whatever
    /// fields were read before it. A key overrides its default only when valid: ramMb must be
    /// positive, effectsFps at least 30, and effects a JSON boolean.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings s = new AppSettings();
        try
        {
            if (!File.Exists(FilePath)) return s;
            Dictionary<string, object> o = Json.Obj(Json.Parse(File.ReadAllText(FilePath)));
            if (Json.Str(o, "username") != null) s.Username = Json.Str(o, "username");
            s.MsClientId = Json.Str(o, "msClientId") ?? "";
            s.ActiveAccount = Json.Str(o, "activeAccount") ?? "";
            foreach (object raw in Json.List(o, "accounts"))
            {
                Account a = Account.FromJson(Json.Obj(raw));
                // Entries that Account.FromJson rejects are skipped.
                if (a != null) s.Accounts.Add(a);
            }
            if (Json.Str(o, "java") != null) s.Java = Json.Str(o, "java");
            if (Json.Num(o, "ramMb") > 0) s.RamMb = (int)Json.Num(o, "ramMb");
            if (Json.Str(o, "lastInstance") != null) s.LastInstance = Json.Str(o, "lastInstance");
            if (Json.Get(o, "effects") is bool) s.Effects = (bool)Json.Get(o, "effects");
            if (Json.Num(o, "effectsFps") >= 30) s.EffectsFps = (int)Json.Num(o, "effectsFps");
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Re-reads the existing file and overwrites only its own keys, so other keys already in it are
    /// kept. An unreadable file starts from an empty map. The final write is not guarded, so I/O
    /// errors reach the caller.
    /// </summary>
    public void Save()
    {
        Dictionary<string, object> o = new Dictionary<string, object>();
        try { if (File.Exists(FilePath)) o = Json.Obj(Json.Parse(File.ReadAllText(FilePath))) ?? o; }
        catch { }
        List<object> list = new List<object>();
        foreach (Account a in Accounts) list.Add(a.ToJson());
        o["accounts"] = list; o["activeAccount"] = ActiveAccount;
        o["msClientId"] = MsClientId; o["username"] = Username;
        o["java"] = Java; o["ramMb"] = RamMb;
        o["lastInstance"] = LastInstance;
        o["effects"] = Effects; o["effectsFps"] = EffectsFps;
        Directory.CreateDirectory(Paths.Root);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(FilePath, Json.Write(o), new UTF8Encoding(false));
    }

    /// <summary>
    /// Accepts 3 to 16 ASCII letters, digits or underscores; null fails. For example, "ab" fails
    /// and "Steve_1" passes.
    /// </summary>
    public static bool ValidName(string n) { return n != null && Regex.IsMatch(n, "^[A-Za-z0-9_]{3,16}$"); }
}

/* ======================================================================== *
 *  Instances
 *
 *  Each instance folder holds an instance.json and, by default, its own
 *  game directory.
 * ======================================================================== */
internal class Instance
{
    /// <summary>
    /// Always the folder name, never read from instance.json.
    /// </summary>
    public string Id;
    public string Name;
    public string Version;
    public string Loader = "fabric";   // "fabric" or "vanilla"
    public string Dir;
    public string GameDir;
    public int RamMb;
    public long LastPlayed;
    public long Created;
    public double PlaySeconds;

    public bool IsFabric { get { return Loader == "fabric"; } }
    /// <summary>
    /// True only for the fabric loader on exactly version 1.21.11.
    /// </summary>
    public bool HasAbyss { get { return IsFabric && Version == "1.21.11"; } }
    public string LoaderLabel { get { return IsFabric ? "Fabric" : "Vanilla"; } }
    public string ModsDir { get { return Path.Combine(GameDir, "mods"); } }

    /// <summary>
    /// Missing name, version or loader fall back to the folder name, 1.21.11 and fabric. An absent
    /// or empty gameDir means dir\minecraft. A missing or unreadable instance.json throws;
    /// Instances.Load catches this.
    /// </summary>
    public static Instance Load(string dir)
    {
        Dictionary<string, object> o = Json.Obj(Json.Parse(File.ReadAllText(Path.Combine(dir, "instance.json"))));
        Instance i = new Instance();
        i.Dir = dir;
        i.Id = Path.GetFileName(dir);
        i.Name = Json.Str(o, "name") ?? i.Id;
        i.Version = Json.Str(o, "version") ?? "1.21.11";
        i.Loader = Json.Str(o, "loader") ?? "fabric";
        i.RamMb = (int)Json.Num(o, "ramMb");
        i.LastPlayed = Json.Num(o, "lastPlayed");
        i.Created = Json.Num(o, "created");
        i.PlaySeconds = Json.Dbl(o, "playSeconds");
        string gd = Json.Str(o, "gameDir");
        i.GameDir = string.IsNullOrEmpty(gd) ? Path.Combine(dir, "minecraft") : gd;
        return i;
    }

    public void Save()
    {
        Dictionary<string, object> o = new Dictionary<string, object>();
        o["name"] = Name; o["version"] = Version; o["loader"] = Loader; o["ramMb"] = RamMb;
        o["lastPlayed"] = LastPlayed; o["created"] = Created; o["playSeconds"] = PlaySeconds;
        // gameDir is stored only when it differs, case-insensitively, from dir\minecraft, so
        // Load's fallback recomputes the default from the folder.
        if (!string.Equals(GameDir, Path.Combine(Dir, "minecraft"), StringComparison.OrdinalIgnoreCase))
            o["gameDir"] = GameDir;
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "instance.json"), Json.Write(o), new UTF8Encoding(false));
    }

    /* ---- content.json: which project installed which file ---- */
    private string IndexPath { get { return Path.Combine(Dir, "content.json"); } }

    /// <summary>
    /// Maps a file path relative to GameDir to the project that installed it, with case-insensitive
    /// keys. A missing or unreadable content.json gives an empty map.
    /// </summary>
    public Dictionary<string, string> ContentIndex()
    {
        Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try { if (File.Exists(IndexPath)) foreach (var kv in Json.Obj(Json.Parse(File.ReadAllText(IndexPath)))) m[kv.Key] = Convert.ToString(kv.Value); }
        catch { }
        return m;
    }

    /// <summary>
    /// Replaces the whole file. Unlike Save, it creates no directory, so Dir must already exist.
    /// </summary>
    public void SaveContentIndex(Dictionary<string, string> m)
    {
        Dictionary<string, object> o = new Dictionary<string, object>();
        foreach (var kv in m) o[kv.Key] = kv.Value;
        File.WriteAllText(IndexPath, Json.Write(o), new UTF8Encoding(false));
    }

    /// <summary>
    /// A project counts as installed when its file exists as-is or with a ".disabled" suffix. Index
    /// entries whose files are gone are ignored but stay in content.json.
    /// </summary>
    public HashSet<string> InstalledProjects()
    {
        HashSet<string> s = new HashSet<string>();
        foreach (var kv in ContentIndex())
            if (File.Exists(Path.Combine(GameDir, kv.Key)) ||
                File.Exists(Path.Combine(GameDir, kv.Key + ".disabled"))) s.Add(kv.Value);
        return s;
    }
}

internal static class Instances
{
    /// <summary>
    /// Shared by the whole app; Load, Create and Delete all change it.
    /// </summary>
    public static List<Instance> All = new List<Instance>();

    /// <summary>
    /// Clears and rescans. Folders without instance.json are skipped, and ones that fail to load
    /// are silently dropped.
    /// </summary>
    public static void Load()
    {
        All.Clear();
        Directory.CreateDirectory(Paths.Instances);
        foreach (string dir in Directory.GetDirectories(Paths.Instances))
        {
            if (!File.Exists(Path.Combine(dir, "instance.json"))) continue;
            try { All.Add(Instance.Load(dir)); } catch { }
        }
        /* First-run upgrade: if the root folder already holds a game directory
         * (the old layout) and there are no instances at all, wrap it as the default
         * instance so saves/mods/options are preserved. */
        if (All.Count == 0)
        {
            // Create already adds this to All. In the old layout only GameDir is repointed at Root
            // and saved, which writes the gameDir key; the new empty minecraft folder stays.
            Instance def = Create("Abyss 1.21.11", "1.21.11", "fabric");
            if (File.Exists(Path.Combine(Paths.Root, "options.txt")) ||
                Directory.Exists(Path.Combine(Paths.Root, "saves")))
            { def.GameDir = Paths.Root; def.Save(); }
        }
    }

    public static List<Instance> Recent()
    {
        // Sorts by the later of LastPlayed and Created, so a never-played new instance ranks by
        // creation time.
        return All.OrderByDescending(delegate(Instance i) { return Math.Max(i.LastPlayed, i.Created); }).ToList();
    }

    public static Instance Find(string id)
    {
        // Returns null when no instance has this id.
        return All.FirstOrDefault(delegate(Instance i) { return i.Id == id; });
    }

    public static Instance Create(string name, string version, string loader)
    {
        // Lowercases the name and turns each run of other characters into one dash, trimmed at the
        // ends. "Abyss 1.21.11" becomes "abyss-1-21-11", and non-ASCII letters drop out, so
        // "Ünder" gives "nder".
        string baseId = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (baseId.Length == 0) baseId = "instance";
        string id = baseId; int n = 2;
        while (Directory.Exists(Path.Combine(Paths.Instances, id))) id = baseId + "-" + (n++);

        Instance i = new Instance();
        i.Id = id; i.Name = name; i.Version = version; i.Loader = loader;
        i.Dir = Path.Combine(Paths.Instances, id);
        i.GameDir = Path.Combine(i.Dir, "minecraft");
        // LastPlayed stays 0, which Ago reports as "never played".
        i.Created = Now();
        Directory.CreateDirectory(i.GameDir);
        i.Save();
        All.Add(i);
        return i;
    }

    public static void Delete(Instance i)
    {
        // Removed from the list before any files are touched, so a failing delete still drops it
        // from All.
        All.Remove(i);
        /* A custom GameDir (e.g. the pre-existing root folder) is wrapped in, not
         * owned by, the instance folder — only its own metadata is removed. */
        bool gameDirInside = i.GameDir.StartsWith(i.Dir, StringComparison.OrdinalIgnoreCase);
        // A prefix test decides ownership. A folder-local game directory is deleted recursively;
        // otherwise only instance.json goes, and Load then skips the leftover folder.
        if (gameDirInside) Directory.Delete(i.Dir, true);
        else File.Delete(Path.Combine(i.Dir, "instance.json"));
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC.
    /// </summary>
    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }

    public static string Ago(long ms)
    {
        // Buckets truncate downward. For example, 36 hours gives "yesterday", 20 days gives "2
        // weeks ago" and 90 days gives "3 months ago".
        if (ms <= 0) return "never played";
        TimeSpan d = TimeSpan.FromMilliseconds(Now() - ms);
        if (d.TotalMinutes < 1) return "just now";
        if (d.TotalHours < 1) return (int)d.TotalMinutes + " min ago";
        if (d.TotalDays < 1) return (int)d.TotalHours + " h ago";
        if (d.TotalDays < 2) return "yesterday";
        if (d.TotalDays < 14) return (int)d.TotalDays + " days ago";
        if (d.TotalDays < 60) return (int)(d.TotalDays / 7) + " weeks ago";
        return (int)(d.TotalDays / 30) + " months ago";
    }

    /* Formatted playtime — "47 min", "3.2 hours", "under a minute". */
    public static string Hours(double seconds)
    {
        // 3599 seconds gives "59 min", and 5400 gives "1.5 hours". The decimal uses the current
        // culture's separator.
        if (seconds < 60) return "under a minute";
        if (seconds < 3600) return (int)(seconds / 60) + " min";
        return (seconds / 3600.0).ToString("0.#") + " hours";
    }
}

}
