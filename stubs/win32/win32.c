/*
 * Stand-in for the few Windows calls the launcher makes through P/Invoke (user32, gdi32,
 * winmm), so it runs under Mono on Linux. Built as libabysswin32.so; abyss-mono.config maps
 * the Windows DLL names to it. It is not Windows: it answers from X11 where there is a real
 * answer (pointer, focus, window under the pointer) and keeps the pixel memory the effects
 * layer draws into. With no compositor here, UpdateLayeredWindow cannot show a frame: it gives
 * the layer window an empty shape instead, so it covers nothing and lets clicks through.
 */
#include <X11/Xlib.h>
#include <X11/extensions/shape.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int32_t x, y; } POINT;

typedef struct {
    uint32_t size; int32_t width, height; uint16_t planes, bit_count;
    uint32_t compression, size_image; int32_t xpels, ypels; uint32_t clr_used, clr_important;
} BITMAPINFOHEADER;

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* One connection of our own, apart from Mono's, guarded because the UI and paint threads share it. */
static Display *open_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* The top-level window (a child of the root) holding w: Mono's frame around a form. */
static Window top_level(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (w && w != DefaultRootWindow(d)) {
        if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

/* Mono's Form.Handle names the client window inside that frame (seen: frame 0x600011, Handle 0x600012). */
static Window form_handle(Display *d, Window top)
{
    Window root, parent, *children, w = top;
    unsigned int n;
    if (top && XQueryTree(d, top, &root, &parent, &children, &n)) {
        if (n > 0) w = children[0];
        if (children) XFree(children);
    }
    return w;
}

static int pointer(Display *d, Window *child, int *x, int *y)
{
    Window root;
    int wx, wy;
    unsigned int mask;
    return XQueryPointer(d, DefaultRootWindow(d), &root, child, x, y, &wx, &wy, &mask);
}

int GetCursorPos(POINT *p)
{
    int ok = 0, x = 0, y = 0;
    Window child;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) ok = pointer(d, &child, &x, &y);
    pthread_mutex_unlock(&lock);
    p->x = x; p->y = y;
    return ok;
}

/* Mono hands WM_MOUSEWHEEL client coordinates, so the point is not trusted: the deepest
 * window under the pointer is what the wheel is over. */
uintptr_t WindowFromPoint(POINT p)
{
    Window w = 0, child;
    int x, y;
    (void)p;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d && pointer(d, &child, &x, &y)) {
        while (child) {
            Window root, next;
            int rx, ry, wx, wy;
            unsigned int mask;
            w = child;
            if (!XQueryPointer(d, w, &root, &next, &rx, &ry, &wx, &wy, &mask)) break;
            child = next;
        }
    }
    pthread_mutex_unlock(&lock);
    return w;
}

/* The focused form; with no window manager X says PointerRoot, and then focus follows the
 * pointer, so the form under it is the foreground one. */
uintptr_t GetForegroundWindow(void)
{
    Window w = 0, focus, child;
    int revert, x, y;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) {
        XGetInputFocus(d, &focus, &revert);
        if (focus == PointerRoot || focus == None) {
            if (pointer(d, &child, &x, &y)) w = form_handle(d, child);
        } else {
            w = form_handle(d, top_level(d, focus));
        }
    }
    pthread_mutex_unlock(&lock);
    return w;
}

/* Without the empty shape Mono paints the layer as a plain 300x300 form over the launcher. */
int UpdateLayeredWindow(uintptr_t h, void *dst, POINT *pos, void *size, void *src, POINT *src_pos,
                        uint32_t key, void *blend, uint32_t flags)
{
    static uintptr_t shaped[16];
    int i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < 16 && shaped[i] && shaped[i] != h; i++) ;
    Display *d = open_display();
    if (d && i < 16 && !shaped[i]) {
        /* The handle may name Mono's inner client window; the frame around it is shaped too. */
        Window top = top_level(d, h);
        shaped[i] = h;
        XShapeCombineRectangles(d, top ? top : h, ShapeBounding, 0, 0, NULL, 0, ShapeSet, Unsorted);
        XShapeCombineRectangles(d, top ? top : h, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- gdi32: a memory "DC" and top-down 32-bit DIB sections ---- */

typedef struct { void *bits; } Dib;

void *CreateCompatibleDC(void *dc) { return calloc(1, 16); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *obj) { return NULL; }

int DeleteObject(void *obj)
{
    Dib *dib = obj;
    if (!dib) return 0;
    free(dib->bits);
    free(dib);
    return 1;
}

void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *bmi, uint32_t usage, void **bits,
                       void *section, uint32_t offset)
{
    int64_t h = bmi->height < 0 ? -(int64_t)bmi->height : bmi->height;
    Dib *dib = calloc(1, sizeof(Dib));
    dib->bits = calloc((size_t)bmi->width * (size_t)h, bmi->bit_count / 8);
    *bits = dib->bits;
    return dib;
}

/* ---- winmm: the timer resolution is already fine here ---- */
uint32_t timeBeginPeriod(uint32_t ms) { return 0; }
uint32_t timeEndPeriod(uint32_t ms) { return 0; }
