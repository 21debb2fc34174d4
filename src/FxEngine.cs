/*
 * Paints the launcher's visual effects on two background threads, over the main window, using
 * state gathered on the UI thread. A Windows Forms timer calls PublishSnapshot every 15 ms. That
 * call builds a Snapshot of window, logo, rail and hover geometry in screen coordinates, swaps it
 * in under snapLock, and shows or hides the two FxLayer overlays. Loop copies the latest snapshot,
 * advances particles, streaks, the rail spring, the hover glow and click ripples by elapsed time,
 * and pushes the effects layer each frame. AmbientLoop draws drifting blobs into a quarter-size
 * buffer and stretches it into the ambient layer about six times a second. Start must follow
 * construction, and Dispose stops both threads before releasing the layers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AbyssLauncher
{
    /// <summary>
    /// Platform effects on their own thread. The window belongs to the main UI thread,
    /// so this thread only paints: it fills the two layers sitting on top of the main
    /// window and pushes them to the screen. No WndProc is hooked on either window, so a
    /// paint error cannot freeze the launcher, and a crash shows up as the effects layer
    /// disappearing rather than as a hang.
    /// </summary>
    internal class FxEngine : IDisposable
    {
        /// <summary>
        /// Number of brightness steps baked for each particle sprite. Level l is baked at alpha (l
        /// + 1) / 8, so a computed alpha is snapped to one of eight prebuilt bitmaps instead of
        /// being faded at draw time.
        /// </summary>
        const int Levels = 8;
        /// <summary>
        /// Lifetime of a click ripple in seconds; DrawClicks removes entries older than this.
        /// </summary>
        const float ClickAge = 0.5f;

        readonly MainForm main;
        /// <summary>
        /// Read once here and compared with GetForegroundWindow in PublishSnapshot to decide
        /// whether the launcher is active.
        /// </summary>
        readonly IntPtr mainHandle;
        /// <summary>
        /// Only AmbientLoop fills ambientLayer and only Loop fills fxLayer; PublishSnapshot shows
        /// and hides the two together.
        /// </summary>
        readonly FxLayer ambientLayer = new FxLayer();
        readonly FxLayer fxLayer = new FxLayer();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread, where Capture can read
        /// controls and the form.
        /// </summary>
        readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Guards the snap reference and the ambient profiling counters. It is held only for
        /// reference swaps and counter updates, never while painting.
        /// </summary>
        readonly object snapLock = new object();
        /// <summary>
        /// Replaced whole on each publish and never modified afterwards, so a thread that copied
        /// the reference under the lock can read every field without locking again. The initial
        /// instance has Visible false, so both loops idle until a real snapshot arrives.
        /// </summary>
        Snapshot snap = new Snapshot();
        /// <summary>
        /// Gives each hovered control a small integer id, so the paint thread can spot a change of
        /// hover target by number without holding the control. Ids start at 1, and a HoverId of 0
        /// means nothing is hovered.
        /// </summary>
        readonly Dictionary<UiControl, int> ids = new Dictionary<UiControl, int>();
        int nextId = 1;

        readonly Random rnd = new Random();
        /// <summary>
        /// The particles, blobs, streaks, rail and glow fields below are advanced inside DrawFx,
        /// which Loop calls every frame and RenderPreview also drives.
        /// </summary>
        readonly List<Particle> particles = new List<Particle>();
        readonly List<Blob> blobs = new List<Blob>();
        readonly List<Streak> streaks = new List<Streak>();
        /// <summary>
        /// Seconds until the next streak. Starting at 3 delays the first streak by 3 s of painted
        /// time; later gaps are 5 to 12 s.
        /// </summary>
        float nextStreak = 3;

        Thread thread, ambientThread;
        /// <summary>
        /// Volatile, so both paint threads see the false written by Dispose on their next loop
        /// check.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Set by the first visible publish, which is the only call that passes main to Show; later
        /// toggles use Show() and Hide() with no arguments.
        /// </summary>
        bool layersShown;
        /// <summary>
        /// Profiling is on when ABYSS_FXPROF is exactly "1" or MainForm.Bench is set. It is read
        /// once, at construction.
        /// </summary>
        readonly bool profile = Environment.GetEnvironmentVariable("ABYSS_FXPROF") == "1" || MainForm.Bench;

        // sprites
        Bitmap[,,] sprites;
        /// <summary>
        /// sprites is indexed [tint, size, level] over Tints, Sizes and Levels; blobSprites holds
        /// one sprite per blob Tint value.
        /// </summary>
        Bitmap[] blobSprites;
        Bitmap logoSprite, cursorSprite, popSprite, logoGlow;

        // Ambient light is rendered into a small buffer at a quarter of the window
        // resolution and then stretched over the frame.
        Bitmap ambientSmall;
        /// <summary>
        /// Hover glow state kept between frames: the id being glowed, its current fade alpha, the
        /// cached ring bitmap with the size and radius it was baked for, and where and within which
        /// clip to draw it.
        /// </summary>
        int glowId = 0;
        float glowAlpha;
        Bitmap glowBitmap;
        SizeF glowBitmapFor;
        float glowBitmapRadius;
        RectangleF glowAt;
        Rectangle glowClip;
        bool glowShimmer;

        // The marker that slides along the navigation rail.
        float railY = -1;
        /// <summary>
        /// railY starts at -1 as a marker, so the first DrawRail snaps straight to its target
        /// instead of springing in from the top.
        /// </summary>
        float railH, railVel;

        /// <summary>
        /// Particle tints. Respawn picks index 0 half the time, 1 a quarter of the time, 2 for
        /// fifteen percent and 3 for ten percent. Index 2 also colours every streak head.
        /// </summary>
        static readonly Color[] Tints = {
            Theme.Accent, Color.FromArgb(120, 225, 255),
            Color.FromArgb(225, 240, 255), Color.FromArgb(140, 120, 255)
        };
        /// <summary>
        /// Base particle sprite sizes, passed through Theme.S before baking. Respawn picks the
        /// index from particle depth.
        /// </summary>
        static readonly int[] Sizes = { 10, 16, 24, 34 };

        public FxEngine(MainForm main)
        {
            this.main = main;
            mainHandle = main.Handle;
            // Three ambient blobs. Each sways around the buffer centre by Ax and Ay (fractions of
            // the buffer size, 0.25 to 0.45 and 0.20 to 0.40), at Fx and Fy radians per second,
            // starting at phase Ph. A rate of 0.035 gives a period of about 180 s. R is 320, 390
            // and 460, and Tint selects blobSprites[i].
            for (int i = 0; i < 3; i++)
            {
                var b = new Blob();
                b.Ax = 0.25f + 0.20f * (float)rnd.NextDouble();
                b.Ay = 0.20f + 0.20f * (float)rnd.NextDouble();
                b.Fx = 0.025f + 0.020f * (float)rnd.NextDouble();
                b.Fy = 0.020f + 0.020f * (float)rnd.NextDouble();
                b.Ph = (float)(rnd.NextDouble() * Math.PI * 2);
                b.R = 320 + i * 70;
                b.Tint = i;
                blobs.Add(b);
            }

            // Sprites must exist before Start, because both loops draw them from their first
            // frame.
            BuildSprites();

            // Delivers new snapshots on the UI thread.
            uiTimer.Interval = 15;
            // Each tick rebuilds the snapshot, so the geometry the paint threads see is at most
            // about one tick old.
            uiTimer.Tick += (s, e) => PublishSnapshot();
        }

        public void Start()
        {
            uiTimer.Start();
            // Publishing once before the threads start hands them a real snapshot for their first
            // read instead of the invisible default.
            PublishSnapshot();
            // running is set before the threads start, since each loop exits as soon as it reads
            // false.
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "Abyss effects" };
            thread.Start();
            // Below-normal priority, so the slow ambient pass yields to the effects thread and to
            // the UI.
            ambientThread = new Thread(AmbientLoop) { IsBackground = true, Name = "Abyss ambient light",
                Priority = ThreadPriority.BelowNormal };
            ambientThread.Start();
        }

        public void Dispose()
        {
            // Clearing running first lets both loops leave after their current pass. Each join
            // waits at most 500 ms, and the layers are released after that either way.
            running = false;
            uiTimer.Stop();
            if (thread != null) thread.Join(500);
            if (ambientThread != null) ambientThread.Join(500);
            // Layers are released only after both loops have been told to stop and joined, because
            // both loops push into them.
            ambientLayer.Release();
            fxLayer.Release();
            ambientLayer.Dispose();
            fxLayer.Dispose();
        }

        // ------------------------------------------------------------ snapshot --

        Snapshot Capture(UiControl hovered, bool active)
        {
            // Copies everything the paint threads need out of UI objects, so they never touch a
            // control. It reads controls and the form, so callers run it on the UI thread
            // (PublishSnapshot and RenderPreview).
            var s = new Snapshot();
            // Visible requires effects enabled and not paused, and the form shown and not
            // minimized. When it is false, both loops sleep and PublishSnapshot hides the layers.
            s.Visible = Fx.Enabled && !Fx.Paused && main.Visible
                        && main.WindowState != FormWindowState.Minimized;
            s.Active = active;
            s.Client = main.RectangleToScreen(main.ClientRectangle);
            s.Logo = main.LogoScreenRect;
            s.Rail = main.ActiveRailScreenRect;

            if (hovered != null)
            {
                int id;
                // An unseen control gets the next id. Once the map holds more than 400 entries it
                // is cleared, but nextId keeps counting, so a control seen again gets a fresh id
                // and DrawHoverGlow treats it as a new target.
                if (!ids.TryGetValue(hovered, out id))
                {
                    if (ids.Count > 400) ids.Clear();
                    id = nextId++;
                    ids[hovered] = id;
                }
                Rectangle sr = ScreenRect(hovered);
                RectangleF g = hovered.GlowRect;
                s.HoverId = id;
                // GlowRect is relative to the control and is shifted by its screen origin. A
                // control at screen (500, 300) with GlowRect (2, 2, 96, 28) gives HoverRect (502,
                // 302, 96, 28).
                s.HoverRect = new RectangleF(sr.X + g.X, sr.Y + g.Y, g.Width, g.Height);
                // The control's rectangle cut down by each ancestor's client area up to the form,
                // so the glow cannot spill past a parent that hides part of the control.
                s.HoverClip = VisibleRect(hovered);
                s.HoverRadius = hovered.GlowRadius;
                Btn b = hovered as Btn;
                // Shimmer applies only to a Btn in Filled or Outline style; any other control or
                // style gets the glow alone.
                s.HoverShimmer = b != null && (b.Style == BtnStyle.Filled || b.Style == BtnStyle.Outline);
            }
            return s;
        }

        void PublishSnapshot()
        {
            // The launcher counts as active when its main window is the foreground window, and
            // always when MainForm.Bench is set.
            bool active = GetForegroundWindow() == mainHandle || MainForm.Bench;

            UiControl hovered = Fx.Hovered;
            // A stale hover is dropped, both here and in Fx.Hovered, when the control is disposed,
            // hidden or disabled, is no longer under the cursor, or the window is inactive.
            if (hovered != null && (hovered.IsDisposed || !hovered.Visible || !hovered.Enabled
                                    || !ScreenRect(hovered).Contains(Cursor.Position) || !active))
            {
                Fx.Hovered = null;
                hovered = null;
            }

            Snapshot s = Capture(hovered, active);
            // Capture runs outside the lock; only the reference swap is locked.
            lock (snapLock) snap = s;

            // Three cases: the first visible publish shows both layers and passes main; a later
            // reappearance uses Show() with no arguments; turning invisible hides both.
            // ambientLayer.Visible stands for the state of both layers.
            if (s.Visible && !layersShown)
            {
                ambientLayer.Show(main);
                fxLayer.Show(main);
                layersShown = true;
            }
            else if (s.Visible && !ambientLayer.Visible)
            {
                ambientLayer.Show();
                fxLayer.Show();
            }
            else if (!s.Visible && layersShown && ambientLayer.Visible)
            {
                ambientLayer.Hide();
                fxLayer.Hide();
            }
        }

        static Rectangle ScreenRect(Control c)
        {
            // A control with no parent has its Bounds returned unconverted; otherwise the parent
            // converts them to screen coordinates.
            if (c.Parent == null) return c.Bounds;
            return c.Parent.RectangleToScreen(c.Bounds);
        }

        static Rectangle VisibleRect(Control c)
        {
            Rectangle r = ScreenRect(c);
            Control p = c.Parent;
            // Intersects with each ancestor's screen client area and stops after the first Form,
            // so containers above the form never narrow the clip.
            while (p != null)
            {
                r.Intersect(p.RectangleToScreen(p.ClientRectangle));
                if (p is Form) break;
                p = p.Parent;
            }
            return r;
        }

        // ----------------------------------------------------------- paint loop --

        void Loop()
        {
            // Raises the system timer resolution to 1 ms for this thread's lifetime, so
            // Thread.Sleep wakes close to the requested time. The finally block undoes it, even
            // when the loop ends on an exception.
            timeBeginPeriod(1);
            Stopwatch clock = Stopwatch.StartNew();
            // lastDrawn yields dt between painted frames; nextFrame is the scheduled time of the
            // next one.
            double lastDrawn = 0;
            double nextFrame = 0;
            profStart = Stopwatch.GetTimestamp();
            try
            {
                while (running)
                {
                    Snapshot s;
                    lock (snapLock) s = snap;
                    double now = clock.Elapsed.TotalSeconds;

                    // While hidden or zero-size, the loop polls every 50 ms and resets both
                    // clocks, so the first frame after reappearing gets a near-zero dt instead of
                    // a jump.
                    if (!s.Visible || s.Client.Width <= 0 || s.Client.Height <= 0)
                    {
                        Thread.Sleep(50);
                        lastDrawn = nextFrame = clock.Elapsed.TotalSeconds;
                        continue;
                    }

                    // Animation is time-based, so the rate never changes its speed.
                    int fps = s.Active ? Math.Max(30, Fx.Fps) : 60;
                    // While active, the target rate is Fx.Fps raised to at least 30; while
                    // inactive it is 60.
                    if (now < nextFrame)
                    {
                        // Sleep in 1 ms steps so the loop wakes right on the frame instead of
                        // overshooting on the scheduler quantum; spinwait the last step.
                        double wait = nextFrame - now;
                        // Sleeps to about 1 ms before the target, then loops again. A wait of 4.6
                        // ms sleeps (int)3.6 = 3 ms; under 1.5 ms left, the loop spins instead.
                        if (wait > 0.0015) Thread.Sleep((int)((wait - 0.001) * 1000));
                        else Thread.SpinWait(100);
                        continue;
                    }
                    // Advancing by one period keeps a steady cadence. If a frame ran so late that
                    // the next slot has already passed, the schedule restarts from now instead of
                    // painting a burst of catch-up frames.
                    nextFrame += 1.0 / fps;
                    if (nextFrame < now) nextFrame = now + 1.0 / fps;

                    float t = (float)now;
                    // dt is capped at 0.1 s, so after a stall every animation moves at most one
                    // tenth of a second.
                    float dt = (float)Math.Min(0.1, now - lastDrawn);
                    lastDrawn = now;
                    long t0 = Stopwatch.GetTimestamp();

                    int w = s.Client.Width, h = s.Client.Height;
                    // Ensure sizes the layer to the client area before anything is drawn into its
                    // Frame.
                    fxLayer.Ensure(w, h);

                    Point mouse;
                    GetCursorPos(out mouse);
                    // Converts the cursor to client coordinates. mouseIn also requires the window
                    // to be active, so an inactive launcher gets no cursor glow and no particle
                    // repulsion.
                    mouse.Offset(-s.Client.X, -s.Client.Y);
                    bool mouseIn = s.Active && mouse.X >= 0 && mouse.Y >= 0 && mouse.X < w && mouse.Y < h;

                    using (Graphics g = Graphics.FromImage(fxLayer.Frame))
                    {
                        // Under SourceCopy, Clear overwrites every pixel with transparent and
                        // wipes the last frame; DrawFx then switches back to SourceOver.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.Clear(Color.Transparent);
                        DrawFx(g, s, mouse, mouseIn, t, dt);
                    }
                    // Pushed at the client's current screen origin, so the layer follows a moved
                    // window on the next frame.
                    fxLayer.Push(s.Client.X, s.Client.Y);

                    if (profile)
                    {
                        profFrameMs += Ms(t0);
                        profFrames++;
                        WriteProfile();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the effects thread. It is appended to launcher-errors.log
                // under Paths.Root, and a failure to write that log is swallowed so nothing
                // escapes the thread.
                try
                {
                    File.AppendAllText(Path.Combine(Paths.Root, "launcher-errors.log"),
                        DateTime.Now + "  effects stopped: " + ex + Environment.NewLine);
                }
                catch { }
            }
            finally
            {
                timeEndPeriod(1);
            }
        }

        // --- ambient light ---------------------------------------------------------

        void AmbientLoop()
        {
            // Keeps its own clock and shares nothing with Loop except the brief snapLock reads, so
            // neither thread waits on the other's painting.
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                while (running)
                {
                    Snapshot s;
                    lock (snapLock) s = snap;
                    // Hidden or zero-size: poll every 80 ms.
                    if (!s.Visible || s.Client.Width <= 0 || s.Client.Height <= 0)
                    {
                        Thread.Sleep(80);
                        continue;
                    }

                    long t0 = Stopwatch.GetTimestamp();
                    int w = s.Client.Width, h = s.Client.Height;
                    ambientLayer.Ensure(w, h);
                    // Draws at quarter size, then upsamples straight into the layer's pixel
                    // buffer.
                    RenderAmbientSmall(w, h, (float)clock.Elapsed.TotalSeconds);
                    Stretch(ambientSmall, ambientLayer.Bits, w, h);
                    ambientLayer.Push(s.Client.X, s.Client.Y);

                    // About six frames a second: an ambient drift does not need more.
                    double procMs = Ms(t0);
                    if (profile) { lock (snapLock) { profAmbientMs += procMs; profAmbient++; } }
                    // Aims at a 166 ms period by subtracting the work time, with a 10 ms floor. 20
                    // ms of work sleeps 146 ms; 200 ms of work still sleeps 10.
                    Thread.Sleep(Math.Max(10, (int)(166 - procMs)));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Paths.Root, "launcher-errors.log"),
                        DateTime.Now + "  ambient light stopped: " + ex + Environment.NewLine);
                }
                catch { }
            }
        }

        static double Ms(long start)
        {
            // Milliseconds since a Stopwatch timestamp. With a Frequency of 10,000,000, 25,000
            // elapsed ticks gives 2.5 ms.
            return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        }

        // The ambient loop adds its counts under snapLock; the effects loop reports and
        // resets them every 3 seconds.
        long profStart;
        /// <summary>
        /// profFrames and profFrameMs are touched only by Loop, so they need no lock.
        /// </summary>
        int profFrames, profAmbient;
        double profFrameMs, profAmbientMs;

        void WriteProfile()
        {
            // Called after every profiled frame, but does nothing until 3 s have passed since
            // profStart. Then it appends one line and resets. For example, 180 frames totalling
            // 540 ms over 3.0 s log 60.0 fps and 3.00 ms/frame.
            double elapsed = (Stopwatch.GetTimestamp() - profStart) / (double)Stopwatch.Frequency;
            if (elapsed < 3) return;
            Snapshot s;
            // The ambient counts are taken and reset under the lock the ambient loop adds them under.
            int ambient; double ambientMs;
            lock (snapLock) { s = snap; ambient = profAmbient; ambientMs = profAmbientMs; profAmbient = 0; profAmbientMs = 0; }
            string line = string.Format("{0:T}  fx {1:0.0} fps, {2:0.00} ms/frame   ambient {3:0.0} fps, {4:0.00} ms/frame   active={5} hover={6}",
                DateTime.Now, profFrames / elapsed,
                profFrames > 0 ? profFrameMs / profFrames : 0.0,
                ambient / elapsed,
                ambient > 0 ? ambientMs / ambient : 0.0,
                s.Active, s.HoverId);
            try { File.AppendAllText(Path.Combine(Paths.Root, "fx-profile.log"), line + Environment.NewLine); }
            catch { }
            // The effects counters are reset even when the log write fails.
            profFrameMs = 0;
            profFrames = 0;
            profStart = Stopwatch.GetTimestamp();
        }

        void RenderAmbientSmall(int w, int h, float t)
        {
            // The buffer is a quarter of the window size, at least 1x1, so 1280x720 gives 320x180.
            // It is reallocated only when that size changes.
            int sw = Math.Max(1, w / 4), sh = Math.Max(1, h / 4);
            if (ambientSmall == null || ambientSmall.Width != sw || ambientSmall.Height != sh)
            {
                if (ambientSmall != null) ambientSmall.Dispose();
                ambientSmall = new Bitmap(sw, sh, PixelFormat.Format32bppPArgb);
            }
            using (Graphics g = Graphics.FromImage(ambientSmall))
            {
                // Clears under SourceCopy, then switches to SourceOver so overlapping blobs add up
                // instead of replacing each other.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                g.InterpolationMode = InterpolationMode.Bilinear;
                foreach (Blob b in blobs)
                {
                    // The radius is divided by 4 to match the quarter-size buffer. For the centre,
                    // Ax 0.3 with the sine at 1 puts cx at 0.8 of the buffer width.
                    float r = Theme.S(b.R) / 4f;
                    float cx = sw * (0.5f + b.Ax * (float)Math.Sin(t * b.Fx + b.Ph));
                    float cy = sh * (0.5f + b.Ay * (float)Math.Cos(t * b.Fy + b.Ph * 1.3f));
                    g.DrawImage(blobSprites[b.Tint], cx - r, cy - r, r * 2, r * 2);
                }
            }
        }

        // Horizontal pass: per destination column the two weighted source columns and
        // their blends — both depend on the column alone, never on the row.
        // Vertical pass: two rows blended per destination row.
        static unsafe void Stretch(Bitmap small, IntPtr dstBits, int dw, int dh)
        {
            // Precondition: dstBits points to dw*dh packed 32-bit premultiplied pixels with no row
            // padding, because destination rows are addressed as dy * dw. The source is read with
            // its real stride.
            int sw = small.Width, sh = small.Height;
            BitmapData sd = small.LockBits(new Rectangle(0, 0, sw, sh),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                uint* src = (uint*)sd.Scan0;
                uint* dst = (uint*)dstBits;
                int sStride = sd.Stride / 4;
                int[] c0 = new int[dw], c1 = new int[dw];
                uint[] cf = new uint[dw];
                for (int dx = 0; dx < dw; dx++)
                {
                    // Pixel-centre mapping, clamped to [0, sw - 1]. With sw 320 and dw 1280, dx 0
                    // gives -0.375 and clamps to 0; dx 5 gives 0.875, so columns 0 and 1 with
                    // weight 224/256 on column 1.
                    float sx = Math.Max(0, Math.Min(sw - 1f, (dx + 0.5f) * sw / dw - 0.5f));
                    c0[dx] = (int)sx;
                    // c1 stops at the last column, so the right edge never reads past the row.
                    c1[dx] = Math.Min(c0[dx] + 1, sw - 1);
                    cf[dx] = (uint)((sx - c0[dx]) * 256);
                }
                for (int dy = 0; dy < dh; dy++)
                {
                    float sy = Math.Max(0, Math.Min(sh - 1f, (dy + 0.5f) * sh / dh - 0.5f));
                    int r0 = (int)sy, r1 = Math.Min(r0 + 1, sh - 1);
                    // Row weight in 1/256 steps, the same scheme as cf; r1 is clamped at the last
                    // row.
                    uint rf = (uint)((sy - r0) * 256);
                    uint* row0 = src + r0 * sStride, row1 = src + r1 * sStride;
                    uint* drow = dst + dy * dw;
                    for (int dx = 0; dx < dw; dx++)
                    {
                        uint cfr = cf[dx];
                        uint top = Lerp(row0[c0[dx]], row0[c1[dx]], cfr);
                        uint bot = Lerp(row1[c0[dx]], row1[c1[dx]], cfr);
                        drow[dx] = Lerp(top, bot, rf);
                    }
                }
            }
            finally { small.UnlockBits(sd); }
        }

        static uint Lerp(uint p, uint q, uint f)
        {
            // Blends two premultiplied ARGB pixels, with f out of 256 as the weight on q, two
            // channels at a time: red and blue in the 0x00FF00FF lanes, and alpha and green
            // shifted down into the same lanes. Each product fits in 16 bits, so lanes never carry
            // into each other. With f 64, each channel becomes (p*192 + q*64) / 256.
            uint inv = 256 - f;
            uint b = ((p & 0x00FF00FFu) * inv + (q & 0x00FF00FFu) * f >> 8) & 0x00FF00FFu;
            // The alpha and green sums sit 8 bits up after the multiply, so the 0xFF00FF00 mask
            // both divides by 256 and puts them back in place.
            uint a = ((p >> 8 & 0x00FF00FFu) * inv + (q >> 8 & 0x00FF00FFu) * f) & 0xFF00FF00u;
            return a | b;
        }

        // ------------------------------------------------------------- drawing --

        void DrawFx(Graphics g, Snapshot s, Point mouse, bool mouseIn, float t, float dt)
        {
            // Draw order sets the stacking: veil lowest, then cursor glow, particles, streaks,
            // logo, rail, hover glow, and click ripples on top. Each call also advances its own
            // animation state by dt.
            int w = s.Client.Width, h = s.Client.Height;
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            DrawPageVeil(g, s);
            if (mouseIn)
                g.DrawImageUnscaled(cursorSprite, mouse.X - cursorSprite.Width / 2, mouse.Y - cursorSprite.Height / 2);
            DrawParticles(g, w, h, mouse, mouseIn, t, dt);
            DrawStreaks(g, w, h, dt);
            DrawLogo(g, s, t);
            DrawRail(g, s, dt);
            DrawHoverGlow(g, s, t, dt);
            DrawClicks(g, s);
        }

        void DrawPageVeil(Graphics g, Snapshot s)
        {
            Rectangle r;
            float p;
            Fx.PageVeil(out r, out p);
            // Runs only while p is below 0.30 and a rectangle with width is given; u maps that
            // window onto 0 to 1.
            if (p >= 0.30f || r.Width <= 0) return;

            float u = p / 0.30f;                            // 0 at press, 1 at end
            // Quadratic fade. p 0.15 gives u 0.5 and fade 0.25, so the dim alpha is (int)(235 *
            // 0.25) = 58.
            float fade = (1 - u) * (1 - u);
            r.Offset(-s.Client.X, -s.Client.Y);

            // Dims what lies behind the panel, so the head lands on the panel and not on the lid.
            using (SolidBrush dim = new SolidBrush(Color.FromArgb((int)(235 * fade), Theme.Page)))
                g.FillRectangle(dim, r);

            // A cyan wake that spreads to both sides while the page rises.
            float wy = r.Y + r.Height * (float)Math.Sqrt(u) * 0.35f;
            // The wake line sits at sqrt(u) * 0.35 of the rectangle height, fast at first and then
            // slowing; at u 0.25 it is 17.5 percent down. Its blend is transparent at both ends
            // and peaks in the middle.
            using (LinearGradientBrush lb = new LinearGradientBrush(
                new RectangleF(r.X, wy, r.Width, 2), Color.FromArgb(0, Theme.Accent), Color.FromArgb((int)(140 * fade), Theme.AccentHi), 0f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(0, Theme.Accent), Color.FromArgb((int)(150 * fade), Theme.AccentHi), Color.FromArgb(0, Theme.Accent) };
                cb.Positions = new[] { 0, 0.5f, 1 };
                lb.InterpolationColors = cb;
                g.FillRectangle(lb, r.X, wy, r.Width, Theme.S(1.5f));
            }
        }

        void DrawParticles(Graphics g, int w, int h, Point mouse, bool mouseIn, float t, float dt)
        {
            // The particle count follows the area, clamped to 28 to 80: 1280x720 gives 921600 /
            // 24000 = 38. Extra particles are dropped from the end, and missing ones spawn at any
            // height.
            int target = Math.Min(80, Math.Max(28, (w * h) / 24000));
            while (particles.Count < target) particles.Add(Spawn(w, h, true));
            while (particles.Count > target) particles.RemoveAt(particles.Count - 1);

            float radius = Theme.S(130);
            // Cursor offset from the centre as a fraction of the size, -0.5 to 0.5, used only for
            // parallax.
            float shiftX = mouseIn ? (mouse.X - w / 2f) / w : 0;
            float shiftY = mouseIn ? (mouse.Y - h / 2f) / h : 0;

            foreach (Particle p in particles)
            {
                // Z scales all motion, so near particles (Z close to 1) drift faster than far
                // ones; X also sways on a sine of amplitude Theme.S(6).
                p.X += (p.Vx + (float)Math.Sin(t * 0.7f + p.Phase) * Theme.S(6)) * dt * p.Z;
                p.Y += p.Vy * dt * p.Z;

                float lit = 0;
                if (mouseIn)
                {
                    float dx = p.X - mouse.X, dy = p.Y - mouse.Y;
                    float d2 = dx * dx + dy * dy;
                    // Inside radius, a particle is pushed straight away from the cursor and lit,
                    // both by f = 1 - d/radius; at a quarter of the radius f is 0.75. d2 > 0.01
                    // keeps the division away from a zero distance.
                    if (d2 < radius * radius && d2 > 0.01f)
                    {
                        float d = (float)Math.Sqrt(d2);
                        float f = 1 - d / radius;
                        lit = f;
                        p.X += dx / d * f * Theme.S(40) * dt;
                        p.Y += dy / d * f * Theme.S(40) * dt;
                    }
                }

                // Particles leave through the top or the sides; Respawn puts them back below the
                // bottom edge.
                if (p.Y < -Theme.S(30) || p.X < -Theme.S(40) || p.X > w + Theme.S(40))
                    Respawn(p, w, h);

                // pulse stays within 0.35 to 1. alpha mixes pulse and depth, adds up to 0.6 of
                // cursor light, and is capped at 1.
                float pulse = 0.35f + 0.65f * (0.5f + 0.5f * (float)Math.Sin(t * p.Speed + p.Phase));
                float alpha = Math.Min(1, (pulse * 0.55f + 0.20f) * (0.45f + 0.55f * p.Z) + lit * 0.6f);
                // Maps alpha to a sprite level. Alpha 0.5 gives (int)4 - 1 = 3, the sprite baked
                // at (3 + 1)/8 = 0.5; any alpha under 0.25 uses level 0.
                int lvl = Math.Max(0, Math.Min(Levels - 1, (int)(alpha * Levels) - 1));

                Bitmap bmp = sprites[p.Tint, p.Size, lvl];
                // Parallax offset. It is positive for Z above 0.6, so near particles shift against
                // the cursor offset and far ones with it. Only the drawn position moves; X and Y
                // stay unshifted for the repulsion test.
                float off = (p.Z - 0.6f) * Theme.S(26);
                g.DrawImage(bmp, new RectangleF(
                    p.X - shiftX * off - bmp.Width / 2f,
                    p.Y - shiftY * off - bmp.Height / 2f,
                    bmp.Width, bmp.Height));
            }
        }

        void DrawStreaks(Graphics g, int w, int h, float dt)
        {
            nextStreak -= dt;
            if (nextStreak <= 0)
            {
                // The next streak comes 5 to 12 s later. A streak starts 15 to 95 percent across
                // the width and 5 to 35 percent down the height.
                nextStreak = 5 + (float)rnd.NextDouble() * 7;
                Streak st = new Streak();
                st.X = w * (0.15f + 0.8f * (float)rnd.NextDouble());
                st.Y = h * (0.05f + 0.3f * (float)rnd.NextDouble());
                float speed = Theme.S(700f + 400f * (float)rnd.NextDouble());
                // The angle is π times 0.72 to 0.84, about 130 to 151 degrees. Cosine is negative
                // and sine positive, so streaks travel left and down the screen.
                double a = Math.PI * (0.72 + 0.12 * rnd.NextDouble());
                st.Vx = (float)Math.Cos(a) * speed;
                st.Vy = (float)Math.Sin(a) * speed;
                st.Life = 0.7f + 0.4f * (float)rnd.NextDouble();
                streaks.Add(st);
            }

            // Walks backwards so RemoveAt never skips the element after a removed one.
            for (int i = streaks.Count - 1; i >= 0; i--)
            {
                Streak s = streaks[i];
                s.Age += dt;
                if (s.Age >= s.Life) { streaks.RemoveAt(i); continue; }
                s.X += s.Vx * dt;
                s.Y += s.Vy * dt;

                float k = s.Age / s.Life;
                // sin(kπ) rises from 0 to 1 at mid-life and falls back, driving both opacity and
                // trail length (0.4 to 1 of Theme.S(150)).
                float fade = (float)Math.Sin(k * Math.PI);
                float len = Theme.S(150) * (0.4f + 0.6f * fade);
                float sp = (float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
                PointF head = new PointF(s.X, s.Y);
                // The tail lies len behind the head, along the unit velocity direction.
                PointF tail = new PointF(s.X - s.Vx / sp * len, s.Y - s.Vy / sp * len);

                using (LinearGradientBrush lb = new LinearGradientBrush(tail, head,
                    Color.FromArgb(0, 160, 220, 255), Color.FromArgb((int)(220 * fade), 235, 248, 255)))
                using (Pen p = new Pen(lb, Theme.S(1.6f)))
                {
                    p.StartCap = p.EndCap = LineCap.Round;
                    g.DrawLine(p, tail, head);
                }
                // The head dot uses the tint 2, size 2 sprite, with its level picked from fade by
                // the same mapping as particles.
                Bitmap core = sprites[2, 2, Math.Max(0, Math.Min(Levels - 1, (int)(fade * Levels) - 1))];
                g.DrawImageUnscaled(core, (int)(head.X - core.Width / 2f), (int)(head.Y - core.Height / 2f));
            }
        }

        void DrawLogo(Graphics g, Snapshot s, float t)
        {
            if (s.Logo.Width <= 0) return;
            float cx = s.Logo.X - s.Client.X + s.Logo.Width / 2f;
            float cy = s.Logo.Y - s.Client.Y + s.Logo.Height / 2f;

            // breathe runs 0.1 to 1, with a period of about 3.9 s. The glow is drawn at 0.865 to 1
            // of its baked width and at alpha 0.595 to 1.
            float breathe = 0.55f + 0.45f * (float)Math.Sin(t * 1.6f);
            int gs = (int)(logoGlow.Width * (0.85f + 0.15f * breathe));
            using (ImageAttributes ia = Fade(0.55f + 0.45f * breathe))
                g.DrawImage(logoGlow, new Rectangle((int)(cx - gs / 2f), (int)(cy - gs / 2f), gs, gs),
                    0, 0, logoGlow.Width, logoGlow.Height, GraphicsUnit.Pixel, ia);

            float sz = s.Logo.Width;
            // The transform is saved before rotating and assigned back afterwards, so later
            // drawing in DrawFx is not rotated.
            Matrix m = g.Transform;
            g.TranslateTransform(cx, cy);
            // One full turn every 14 s: at t 21, 21/14 % 1 is 0.5, which is 180 degrees.
            g.RotateTransform((t / 14f % 1f) * 360f);
            g.DrawImage(logoSprite, new RectangleF(-sz / 2, -sz / 2, sz, sz));
            g.Transform = m;
            m.Dispose();
        }

        void DrawRail(Graphics g, Snapshot s, float dt)
        {
            if (s.Rail.Height <= 0) return;
            // The target is the middle half of the active rail item: it starts a quarter of the
            // way down and is half as tall.
            float targetY = s.Rail.Y - s.Client.Y + s.Rail.Height * 0.25f;
            float targetH = s.Rail.Height * 0.5f;

            if (railY < 0) { railY = targetY; railH = targetH; }

            // Critically damped spring: it settles with no overshoot.
            const float stiffness = 380f;
            // Damping 2√380 is about 39. Each step updates velocity first, then position with the
            // new velocity.
            float damping = 2 * (float)Math.Sqrt(stiffness);   // critical damping
            railVel += ((targetY - railY) * stiffness - railVel * damping) * dt;
            railY += railVel * dt;
            // Height eases instead of springing, closing min(1, dt*14) of the gap per frame, about
            // 23 percent at 60 fps.
            railH += (targetH - railH) * Math.Min(1, dt * 14f);

            float x = s.Client.Width > 0 ? Theme.S(4) : 0;
            RectangleF bar = new RectangleF(x, railY, Theme.S(3), railH);

            // A soft wake behind it.
            for (int i = 4; i >= 1; i--)
            {
                // Four inflated rounded rectangles, widest first, each at alpha 14. Their overlap
                // makes the wake densest next to the bar.
                RectangleF r = RectangleF.Inflate(bar, Theme.S(i * 1.6f), Theme.S(i * 1.6f));
                using (GraphicsPath gp = Theme.Round(r, Theme.S(4 + i * 1.6f)))
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(14, Theme.Accent)))
                    g.FillPath(sb, gp);
            }
            using (GraphicsPath gp = Theme.Round(bar, Theme.S(1.5f)))
            using (LinearGradientBrush lb = new LinearGradientBrush(
                RectangleF.Inflate(bar, 0, 1), Theme.AccentHi, Color.FromArgb(52, 120, 240), 90f))
                g.FillPath(lb, gp);
        }

        void DrawHoverGlow(Graphics g, Snapshot s, float t, float dt)
        {
            if (s.HoverId != 0)
            {
                if (s.HoverId != glowId)
                {
                    glowId = s.HoverId;
                    // Switching targets caps alpha at 0.30, so the new glow fades in from dim.
                    // Fade-in at 7 per second takes 0.1 s from 0.30 to 1; fade-out at 6 per second
                    // takes about 0.17 s from 1.
                    glowAlpha = Math.Min(glowAlpha, 0.30f);
                }
                RectangleF r = new RectangleF(s.HoverRect.X - s.Client.X, s.HoverRect.Y - s.Client.Y,
                                              s.HoverRect.Width, s.HoverRect.Height);
                // The ring bitmap is rebaked only when the size changes by more than half a pixel
                // or the radius changes.
                if (glowBitmap == null || Math.Abs(glowBitmapFor.Width - r.Width) > 0.5f ||
                    Math.Abs(glowBitmapFor.Height - r.Height) > 0.5f || glowBitmapRadius != s.HoverRadius)
                    BuildGlow(r.Size, s.HoverRadius);

                glowAt = r;
                glowShimmer = s.HoverShimmer;
                glowClip = s.HoverClip;
                // The clip is converted to client coordinates and widened by Theme.S(10), so the
                // ring's falloff outside the control still shows.
                glowClip.Offset(-s.Client.X, -s.Client.Y);
                glowClip.Inflate(Theme.S(10), Theme.S(10));
                glowAlpha = Math.Min(1, glowAlpha + dt * 7f);
            }
            else
            {
                // With nothing hovered, the last glowAt and clip are kept and drawn while alpha
                // fades out.
                glowAlpha = Math.Max(0, glowAlpha - dt * 6f);
            }
            if (glowAlpha <= 0.01f || glowBitmap == null) return;

            // The bitmap is baked with its margin already added.
            int margin = GlowMargin;
            // glowClip limits both the ring and the shimmer below.
            g.SetClip(glowClip);
            int ox = (int)Math.Round(glowAt.X) - margin, oy = (int)Math.Round(glowAt.Y) - margin;
            // At full alpha the bitmap is blitted directly; otherwise it goes through a fade
            // colour matrix.
            if (glowAlpha >= 0.99f)
                g.DrawImageUnscaled(glowBitmap, ox, oy);
            else
            {
                using (ImageAttributes ia = Fade(glowAlpha))
                    g.DrawImage(glowBitmap, new Rectangle(ox, oy, glowBitmap.Width, glowBitmap.Height),
                        0, 0, glowBitmap.Width, glowBitmap.Height, GraphicsUnit.Pixel, ia);
            }

            // Light passing over a lit edge, about once every 1.7 s, only on hover. It is
            // clipped to the glow ring, so a button can never gain a second body.
            if (glowShimmer && glowAlpha > 0.5f)
            {
                const float period = 1.7f;
                const float sweep = 0.75f;
                // Within each 1.7 s period the band sweeps only during the first 0.75 s. p runs 0
                // to 1, carrying the band centre from one band width left of the glow to one band
                // width right; ph 0.375 gives p 0.5, which centres it.
                float ph = t % period;
                if (ph < sweep)
                {
                    float p = ph / sweep;
                    float band = Theme.S(46);
                    float x = glowAt.X - band + (glowAt.Width + band * 2) * p;
                    using (GraphicsPath ring = Theme.Round(glowAt, glowBitmapRadius))
                    {
                        // Intersects with the current clip, so the shimmer respects both the
                        // control clip and the ring shape.
                        g.SetClip(ring, CombineMode.Intersect);
                        RectangleF br = new RectangleF(x - band / 2, glowAt.Y, band, glowAt.Height);
                        using (LinearGradientBrush lb = new LinearGradientBrush(
                            new RectangleF(br.X - 1, br.Y, br.Width + 2, br.Height),
                            Color.Transparent, Color.Transparent, 20f))
                        {
                            ColorBlend cb = new ColorBlend();
                            cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255),
                                                Color.FromArgb((int)(95 * glowAlpha), 255, 255, 255),
                                                Color.FromArgb(0, 255, 255, 255) };
                            cb.Positions = new[] { 0, 0.5f, 1 };
                            lb.InterpolationColors = cb;
                            g.FillRectangle(lb, br);
                        }
                    }
                }
            }
            // Reset so drawing after this call is not clipped.
            g.ResetClip();
        }

        /// <summary>
        /// Border around the shape in the baked bitmap, leaving room for the outer strokes.
        /// </summary>
        int GlowMargin { get { return Theme.S(12); } }

        void BuildGlow(SizeF size, float radius)
        {
            if (glowBitmap != null) glowBitmap.Dispose();
            int margin = GlowMargin;
            int bw = (int)Math.Ceiling(size.Width) + margin * 2;
            int bh = (int)Math.Ceiling(size.Height) + margin * 2;
            // The bitmap is at least 1x1, even for an empty rectangle.
            glowBitmap = new Bitmap(Math.Max(1, bw), Math.Max(1, bh), PixelFormat.Format32bppPArgb);
            glowBitmapFor = size;
            glowBitmapRadius = radius;

            RectangleF shape = new RectangleF(margin, margin, size.Width, size.Height);
            using (Graphics bg = Graphics.FromImage(glowBitmap))
            using (GraphicsPath gp = Theme.Round(shape, radius))
            {
                bg.SmoothingMode = SmoothingMode.AntiAlias;
                // This is a ring, not a filled pill. Without the clip the outer stroke's inner
                // half covers the whole control body and the button reads as a second body.
                bg.SetClip(gp, CombineMode.Exclude);
                // A single stroke has a hard edge of its own. Soft rings underneath give an
                // exponential falloff, so the glow fades out instead of ending in a line.
                for (int i = 5; i >= 1; i--)
                {
                    // Five strokes, from widest and faintest (i 5: width Theme.S(9.5f), alpha 10)
                    // to narrowest and strongest (i 1: width Theme.S(1.9f), alpha 38). All are
                    // clipped to outside the shape.
                    using (Pen p = new Pen(Color.FromArgb(10 + (5 - i) * 7, Theme.Accent), Theme.S(i * 1.9f)))
                    {
                        p.LineJoin = LineJoin.Round;
                        bg.DrawPath(p, gp);
                    }
                }
                // The crisp edge is drawn with no clip, on top of the rings, using a vertical
                // gradient that is brighter at the top.
                bg.ResetClip();
                using (LinearGradientBrush lb = new LinearGradientBrush(
                    new RectangleF(shape.X, shape.Y - 1, shape.Width, shape.Height + 2), Color.FromArgb(220, Theme.AccentHi), Color.FromArgb(120, Theme.Accent), 90f))
                using (Pen p = new Pen(lb, Theme.S(1.1f)))
                    bg.DrawPath(p, gp);
            }
        }

        void DrawClicks(Graphics g, Snapshot s)
        {
            long now = Stopwatch.GetTimestamp();
            // Fx.Clicks is locked for the whole pass, because expired entries are removed from it
            // here, iterating backwards.
            lock (Fx.Clicks)
                for (int i = Fx.Clicks.Count - 1; i >= 0; i--)
                {
                    // Value is read as a Stopwatch timestamp, and Key as a point in screen
                    // coordinates that is shifted by the client origin.
                    float age = (now - Fx.Clicks[i].Value) / (float)Stopwatch.Frequency;
                    if (age > ClickAge) { Fx.Clicks.RemoveAt(i); continue; }
                    float u = age / ClickAge;
                    // Cubic ease-out: u 0.5 gives 0.875, so the pop and ring grow fast, then
                    // settle. The ring radius runs from Theme.S(5) up to Theme.S(5) + Theme.S(28)
                    // while its alpha and pen width shrink.
                    float ease = 1 - (1 - u) * (1 - u) * (1 - u);
                    Point at = Fx.Clicks[i].Key;
                    float cx = at.X - s.Client.X, cy = at.Y - s.Client.Y;
                    float size = Theme.S(54) * (0.6f + 0.4f * ease);
                    using (ImageAttributes ia = Fade(1 - u))
                        g.DrawImage(popSprite, new Rectangle((int)(cx - size / 2), (int)(cy - size / 2), (int)size, (int)size),
                            0, 0, popSprite.Width, popSprite.Height, GraphicsUnit.Pixel, ia);
                    float r = Theme.S(5) + Theme.S(28) * ease;
                    using (Pen p = new Pen(Color.FromArgb((int)(210 * (1 - u)), Theme.AccentHi), Theme.S(1.8f * (1 - u) + 0.6f)))
                        g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
                }
        }

        public void RenderPreview(Graphics g, Size client, Point mouse, UiControl hovered)
        {
            // Draws one still frame synchronously on the caller's thread. The position comes from
            // the live window and the size from client. It advances the same particle, streak,
            // rail and glow state that Loop uses.
            Snapshot s = Capture(hovered, true);
            Rectangle sr = s.Client;
            s.Client = new Rectangle(sr.X, sr.Y, client.Width, client.Height);

            // Ambient light, stretched over the whole client area.
            RenderAmbientSmall(client.Width, client.Height, 40);
            // The ambient buffer is drawn at a fixed time of 40 s.
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.DrawImage(ambientSmall, new Rectangle(0, 0, client.Width, client.Height));

            using (Bitmap layer = new Bitmap(client.Width, client.Height, PixelFormat.Format32bppPArgb))
            using (Graphics fg = Graphics.FromImage(layer))
            {
                // 90 steps of 1/60 s simulate 1.5 s from t 30, so particles, the rail spring and
                // the hover glow settle. Each of these frames is wiped by the next Clear.
                for (int i = 0; i < 90; i++)
                {
                    fg.Clear(Color.Transparent);
                    DrawFx(fg, s, mouse, true, 30f + i / 60f, 1 / 60f);
                }
                // Force a streak so the preview shows one in flight.
                nextStreak = 0;
                fg.Clear(Color.Transparent);
                DrawFx(fg, s, mouse, true, 31.75f, 1 / 60f);
                // Twelve more steps (0.2 s) carry the forced streak into flight; only the last
                // frame reaches g.
                for (int i = 0; i < 12; i++)
                {
                    fg.Clear(Color.Transparent);
                    DrawFx(fg, s, mouse, true, 31.77f + i / 60f, 1 / 60f);
                }
                g.DrawImageUnscaled(layer, 0, 0);
            }
        }

        // ----------------------------------------------------------- particles --

        Particle Spawn(int w, int h, bool anywhere)
        {
            Particle p = new Particle();
            // Respawn fills every field and places Y below the bottom; anywhere then replaces Y
            // with a random height for the initial fill.
            Respawn(p, w, h);
            if (anywhere) p.Y = (float)rnd.NextDouble() * h;
            return p;
        }

        void Respawn(Particle p, int w, int h)
        {
            p.X = (float)rnd.NextDouble() * w;
            p.Y = h + Theme.S(20);
            p.Z = 0.35f + 0.65f * (float)rnd.NextDouble();
            // Negative Vy, so particles rise.
            p.Vy = -Theme.S(8f + 18f * (float)rnd.NextDouble());
            p.Vx = Theme.S(-4f + 8f * (float)rnd.NextDouble());
            p.Phase = (float)(rnd.NextDouble() * Math.PI * 2);
            p.Speed = 0.6f + 1.6f * (float)rnd.NextDouble();
            // Size bucket from depth: Z 0.5 gives 0, 0.7 gives 1, 0.9 gives 2, 0.95 gives 3.
            p.Size = p.Z < 0.55f ? 0 : p.Z < 0.78f ? 1 : p.Z < 0.93f ? 2 : 3;
            int r = rnd.Next(100);
            p.Tint = r < 50 ? 0 : r < 75 ? 1 : r < 90 ? 2 : 3;
        }

        // ------------------------------------------------------------ sprites --

        static ImageAttributes Fade(float alpha)
        {
            ColorMatrix cm = new ColorMatrix();
            // Matrix33 scales the alpha channel, and the argument is clamped to 0 to 1. The caller
            // owns the returned ImageAttributes and disposes it.
            cm.Matrix33 = Math.Max(0, Math.Min(1, alpha));
            ImageAttributes ia = new ImageAttributes();
            ia.SetColorMatrix(cm);
            return ia;
        }

        static Bitmap Glow(int size, Color c, float alpha, bool core)
        {
            // Radial gradient from a centre alpha of 255 * alpha * 0.55 down to 0 at the edge.
            // With core, a dot of diameter max(2, 14 percent of size) is added at full alpha. At
            // size 24 and alpha 0.5, the centre alpha is 70 and the dot is 3.36 px at alpha 127.
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            using (GraphicsPath gp = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                gp.AddEllipse(0, 0, size - 1, size - 1);
                using (PathGradientBrush pg = new PathGradientBrush(gp))
                {
                    pg.CenterColor = Color.FromArgb((int)(255 * alpha * 0.55f), c);
                    pg.SurroundColors = new[] { Color.FromArgb(0, c) };
                    pg.FocusScales = new PointF(0.05f, 0.05f);
                    g.FillPath(pg, gp);
                }
                if (core)
                {
                    float cs = Math.Max(2, size * 0.14f);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(255 * alpha), Theme.Mix(c, Color.White, 0.6f))))
                        g.FillEllipse(b, (size - cs) / 2, (size - cs) / 2, cs, cs);
                }
            }
            return bmp;
        }

        void BuildSprites()
        {
            // 4 tints by 4 sizes by 8 levels: 128 particle bitmaps.
            sprites = new Bitmap[Tints.Length, Sizes.Length, Levels];
            for (int ti = 0; ti < Tints.Length; ti++)
                for (int si = 0; si < Sizes.Length; si++)
                    for (int l = 0; l < Levels; l++)
                        sprites[ti, si, l] = Glow(Theme.S(Sizes[si]), Tints[ti], (l + 1) / (float)Levels, true);

            blobSprites = new Bitmap[3];
            Color[] bc = { Color.FromArgb(60, 150, 255), Color.FromArgb(40, 90, 220), Color.FromArgb(120, 90, 255) };
            // Blob sprites are baked at 128 px and scaled to each blob's radius when drawn.
            for (int i = 0; i < 3; i++) blobSprites[i] = Glow(128, bc[i], 0.20f, false);

            cursorSprite = Glow(Theme.S(200), Theme.Accent, 0.17f, false);
            popSprite = Glow(128, Color.FromArgb(150, 220, 255), 0.9f, false);
            logoGlow = Glow(Theme.S(54), Theme.Accent, 0.55f, false);

            // The logo sprite's side is twice Theme.S(30).
            int ls = Theme.S(30) * 2;
            logoSprite = new Bitmap(ls, ls, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(logoSprite))
            {
                // The logo is drawn rotated, so dial up the quality modes to keep its edges
                // smooth as it spins.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Logo.DrawMark(g, new RectangleF(0, 0, ls, ls));
            }
        }

        /// <summary>
        /// Timer resolution calls from winmm, paired in Loop.
        /// </summary>
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")] static extern int timeEndPeriod(int ms);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);

        /// <summary>
        /// All rectangles are in screen coordinates; the drawing code subtracts the Client origin.
        /// </summary>
        class Snapshot
        {
            public bool Visible;
            public bool Active;
            public Rectangle Client;
            public int HoverId;
            public RectangleF HoverRect;
            public Rectangle HoverClip;
            public float HoverRadius;
            public bool HoverShimmer;
            public Rectangle Logo;
            public Rectangle Rail;
        }

        /// <summary>
        /// Z is depth, 0.35 to 1, scaling speed, parallax and size bucket; Size and Tint index
        /// sprites.
        /// </summary>
        class Particle { public float X, Y, Vx, Vy, Phase, Speed, Z; public int Size, Tint; }
        class Blob { public float Ax, Ay, Fx, Fy, Ph; public float R; public int Tint; }
        /// <summary>
        /// Age and Life are in seconds, and a streak is removed once Age reaches Life.
        /// </summary>
        class Streak { public float X, Y, Vx, Vy, Age, Life; }
    }
}
