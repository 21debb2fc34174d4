using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AbyssLauncher
{
    // Shared effect toggles and the hover target.
    internal static class Fx
    {
        /// <summary>
        /// These are volatile so other threads can read them without a lock.
        /// </summary>
        public static volatile bool Enabled = true;   // every effect
        public static volatile bool Paused  = false;  // effects stand still
        public static volatile int  Fps     = 120;    // effect frame rate

        public static UiControl  Hovered;             // set on Enter for controls that glow
        public static void Enter(UiControl c) { if (c.Glows) Hovered = c; }
        public static void Leave(UiControl c) { }

        // Clicks as screen point and Stopwatch timestamp.
        public static readonly List<KeyValuePair<Point, long>> Clicks = new List<KeyValuePair<Point, long>>();

        public static void Click(Point screen)
        {
            // Clicks is locked on itself, so anything reading the list must lock it too.
            lock (Clicks) Clicks.Add(new KeyValuePair<Point, long>(screen, Stopwatch.GetTimestamp()));
        }

        // A page change records its rect and time; PageVeil reports the age in seconds.
        static long pageChangedAt;
        static Rectangle pageRect;
        static readonly object pageLock = new object();

        public static void PageChanged(Rectangle screenRect)
        {
            lock (pageLock) { pageRect = screenRect; pageChangedAt = Stopwatch.GetTimestamp(); }
        }

        public static void PageVeil(out Rectangle rect, out float age)
        {
            lock (pageLock)
            {
                rect = pageRect;
                // Before any page change, age reads 99 s, so the veil counts as long finished. A
                // gap of Frequency / 2 ticks gives 0.5 s.
                age  = pageChangedAt == 0 ? 99f : (float)(Stopwatch.GetTimestamp() - pageChangedAt) / Stopwatch.Frequency;
            }
        }
    }

    // Any left click in the app, seen as a message filter.
    internal class ClickWatcher : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x0201 /* WM_LBUTTONDOWN */ && Fx.Enabled && !Fx.Paused)
                Fx.Click(Cursor.Position);
            // Returning false lets the click still reach its control.
            return false;
        }
    }

    // A transparent, click-through layer. Frames are drawn with GDI+ into a DIB and
    // handed to UpdateLayeredWindow, premultiplied per pixel.
    internal class FxLayer : Form
    {
        public FxLayer()
        {
            FormBorderStyle  = FormBorderStyle.None;
            ShowInTaskbar    = false;
            StartPosition    = FormStartPosition.Manual;
            Hwnd             = Handle;                  // create the handle now, not on show
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // Layered plus transparent lets mouse input pass through to the windows beneath.
                cp.ExStyle |= 524288 /* WS_EX_LAYERED */ | 32 /* WS_EX_TRANSPARENT */
                            | 134217728 /* WS_EX_NOACTIVATE */ | 128 /* toolwindow: off the Alt-Tab and taskbar */;
                return cp;
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }   // never steal focus

        // ---- the drawing surface ------------------------------------------------
        // A top-down 32bpp DIB with alpha. The frame is drawn here and then handed to
        // UpdateLayeredWindow.
        public Bitmap  Frame;
        public IntPtr  Bits;        // pixel pointer; the bitmap wraps it, nothing copies
        public IntPtr  Hwnd;

        IntPtr memDc, dib, dibOld;

        [StructLayout(LayoutKind.Sequential)]
        struct BMIH { public int Size,Width,Height; public short Planes,BitCount; public int Compression,SizeImage,XPels,YPels,ClrUsed,ClrImportant; }
        [StructLayout(LayoutKind.Sequential)]
        struct PT { public int X, Y; public PT(int x,int y){X=x;Y=y;} }
        [StructLayout(LayoutKind.Sequential)]
        struct SZ { public int W, H; public SZ(int w,int h){W=w;H=h;} }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        struct BLEND { public byte Op,Flags,Alpha,Format; }

        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref PT pos, ref SZ size,
            IntPtr src, ref PT srcPos, int key, ref BLEND blend, int flags);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool   DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] static extern bool   DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr dc, ref BMIH bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        public void Ensure(int w, int h)
        {
            // The same size reuses the surface; any other size frees it and builds a new one.
            if (Frame != null && Frame.Width == w && Frame.Height == h) return;
            Release();

            var bmi = new BMIH();
            bmi.Size     = Marshal.SizeOf(typeof(BMIH));
            bmi.Width    =  w;
            bmi.Height   = -h;                     // negative height: top-down, row 0 first
            bmi.Planes   = 1;
            // At 32 bits per pixel, rows need no padding, so the stride of w * 4 matches the DIB.
            // For example, 300x200 gives 1200-byte rows and 240,000 bytes.
            bmi.BitCount = 32;

            memDc  = CreateCompatibleDC(IntPtr.Zero);
            IntPtr bits;
            dib    = CreateDIBSection(memDc, ref bmi, 0, out bits, IntPtr.Zero, 0);
            dibOld = SelectObject(memDc, dib);
            Bits   = bits;

            // Premultiplied ARGB over the DIB itself, so GDI+ writes straight into it.
            Frame = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, bits);
        }

        public void Push(int x, int y)
        {
            if (Frame == null) return;
            PT pos = new PT(x, y), src = new PT(0, 0);
            SZ sz  = new SZ(Frame.Width, Frame.Height);
            // Format 1 takes each pixel's own alpha, and it expects colours already multiplied by
            // alpha, which is why Frame is Format32bppPArgb. Alpha 255 leaves that per-pixel alpha
            // unscaled.
            var blend = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };   // AC_SRC_ALPHA
            UpdateLayeredWindow(Hwnd, IntPtr.Zero, ref pos, ref sz, memDc, ref src, 0, ref blend, 0x2 /* ULW_ALPHA */);
        }

        public void Release()
        {
            // Frame wraps the DIB's pixels, so it is disposed before the DIB is freed.
            if (Frame != null) { Frame.Dispose(); Frame = null; }
            // The previous object is selected back in before the DIB is deleted, because a bitmap
            // still selected into a DC cannot be deleted.
            if (memDc != IntPtr.Zero) { SelectObject(memDc, dibOld); DeleteObject(dib); DeleteDC(memDc); memDc = IntPtr.Zero; }
        }
    }
}
