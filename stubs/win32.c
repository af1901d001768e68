/* Stand-in for the Windows user32.dll, gdi32.dll and kernel32.dll calls in
   src/Native.cs, on X11 and /proc; built as libuser32.so (+ libgdi32.so,
   libkernel32.so links). FindWindow(L"Shell_TrayWnd") gives a grey X window
   along one screen edge (TBC_TASKBAR_EDGE bottom|top|left|right, thickness
   TBC_TASKBAR_SIZE, buttons TBC_TASKBAR_BUTTONS "x,y,w,h;...") with a
   "TrayNotifyWnd" child at its far end. A Mono HWND is its X client window;
   its top-level is the parent under the root. UpdateLayeredWindow shows the
   DIB blended over the bar grey in a child window's background pixmap, so
   the server (not Mono's painting) keeps it on screen. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uintptr_t H;
#define GREY 0x20
static Display *d;
static Window root, bar, tray;
static XContext ctx;
static XErrorHandler prev;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

/* X errors on this connection are ignored; others go to whoever had them. */
static int onerr(Display *x, XErrorEvent *e) { return x == d || !prev ? 0 : prev(x, e); }

static Display *lk(void) {
  pthread_mutex_lock(&mu);
  XErrorHandler h = XSetErrorHandler(onerr);
  if (h != onerr) prev = h;
  if (!d && (d = XOpenDisplay(NULL))) { root = DefaultRootWindow(d); ctx = XUniqueContext(); }
  return d;
}
static void ul(void) { if (d) XFlush(d); pthread_mutex_unlock(&mu); }

static int attrs(H w, XWindowAttributes *a) { return w && XGetWindowAttributes(d, w, a); }
static Window top(Window w) {
  Window r, p, *c; unsigned n;
  while (XQueryTree(d, w, &r, &p, &c, &n)) { if (c) XFree(c); if (!p || p == root) break; w = p; }
  return w;
}
static int weq(const uint16_t *w, const char *s) {
  if (!w) return 0;
  while (*s && *w == (unsigned char)*s) w++, s++;
  return !*s && !*w;
}

static Window mk(Window p, int x, int y, int w, int h, int g) {
  XSetWindowAttributes a; a.override_redirect = True; a.background_pixel = g * 0x10101;
  Window r = XCreateWindow(d, p, x, y, w, h, 0, CopyFromParent, InputOutput, CopyFromParent,
                           CWOverrideRedirect | CWBackPixel, &a);
  XMapWindow(d, r);
  return r;
}
static void mkbar(void) {
  if (bar) return;
  int W = DisplayWidth(d, DefaultScreen(d)), Ht = DisplayHeight(d, DefaultScreen(d));
  const char *e = getenv("TBC_TASKBAR_EDGE"), *z = getenv("TBC_TASKBAR_SIZE"), *p = getenv("TBC_TASKBAR_BUTTONS");
  int s = z && atoi(z) > 0 ? atoi(z) : 48, x = 0, y = 0, w = W, h = s, bx, by, bw, bh;
  char c = e ? e[0] : 'b';
  if (c == 'l' || c == 'r') { w = s; h = Ht; if (c == 'r') x = W - s; }
  else if (c != 't') y = Ht - s;
  bar = mk(root, x, y, w, h, GREY);
  XStoreName(d, bar, "Shell_TrayWnd");
  tray = w > h ? mk(bar, w - 4 * s, 0, 4 * s, h, 0x2c) : mk(bar, 0, h - 4 * s, w, 4 * s, 0x2c);
  for (; p && *p; p = strchr(p, ';') ? strchr(p, ';') + 1 : "")
    if (sscanf(p, "%d,%d,%d,%d", &bx, &by, &bw, &bh) == 4 && bw > 0 && bh > 0)
      mk(bar, bx - x, by - y, bw, bh, 0x3c);
}

/* ---- user32 ---- */
H FindWindow(const uint16_t *cls, const uint16_t *name) {
  H r = 0;
  if (lk() && weq(cls, "Shell_TrayWnd")) { mkbar(); r = bar; }
  ul(); return r;
}
H FindWindowEx(H parent, H after, const uint16_t *cls, const uint16_t *name) {
  H r = 0;
  if (lk() && parent && parent == bar && !after && weq(cls, "TrayNotifyWnd")) r = tray;
  ul(); return r;
}
BOOL GetWindowRect(H w, int *r) {
  XWindowAttributes a; Window c; int x, y, ok = 0;
  if (lk() && attrs(w, &a) && XTranslateCoordinates(d, w, root, 0, 0, &x, &y, &c)) {
    r[0] = x; r[1] = y; r[2] = x + a.width; r[3] = y + a.height; ok = 1;
  }
  ul(); return ok;
}
BOOL IsWindow(H w) { XWindowAttributes a; int ok = lk() && attrs(w, &a); ul(); return ok; }
BOOL ShowWindow(H w, int cmd) {
  XWindowAttributes a; int was = 0;
  if (lk() && attrs(w, &a)) {
    Window t = top(w);
    XGetWindowAttributes(d, t, &a); was = a.map_state != IsUnmapped;
    if (cmd) { XMapWindow(d, w); XMapWindow(d, t); } else XUnmapWindow(d, t);
  }
  ul(); return was;
}
BOOL SetWindowPos(H w, H after, int x, int y, int cx, int cy, unsigned f) {
  XWindowAttributes a; int ok = 0;
  if (lk() && attrs(w, &a)) {
    Window t = top(w); ok = 1;
    if (!(f & 1) && cx > 0 && cy > 0) XResizeWindow(d, t, cx, cy);     /* SWP_NOSIZE */
    if (!(f & 2)) XMoveWindow(d, t, x, y);                              /* SWP_NOMOVE */
    if (!(f & 4) && (after == (H)-1 || !after)) XRaiseWindow(d, t);     /* TOPMOST/TOP */
  }
  ul(); return ok;
}
unsigned GetDpiForWindow(H w) { return 96; }
H GetForegroundWindow(void) {
  Window f = 0; int rv;
  if (lk()) XGetInputFocus(d, &f, &rv);
  ul(); return f == PointerRoot ? 0 : f;
}
BOOL SetForegroundWindow(H w) {
  XWindowAttributes a; int ok = 0;
  if (lk() && attrs(w, &a)) { XRaiseWindow(d, top(w)); XSetInputFocus(d, w, RevertToPointerRoot, CurrentTime); ok = 1; }
  ul(); return ok;
}
H GetDesktopWindow(void) { lk(); ul(); return root; }
H GetShellWindow(void) { return 0; }
unsigned GetMessagePos(void) {
  Window r, c; int x = 0, y = 0, wx, wy; unsigned m;
  if (lk()) XQueryPointer(d, root, &r, &c, &x, &y, &wx, &wy, &m);
  ul(); return (uint16_t)x | (unsigned)(uint16_t)y << 16;
}
unsigned GetTickCount(void);
BOOL GetLastInputInfo(uint32_t *li) {
  XScreenSaverInfo *i; int e, b, ok = 0;
  if (!li || li[0] != 8) return 0;
  if (lk() && XScreenSaverQueryExtension(d, &e, &b) && (i = XScreenSaverAllocInfo())) {
    if ((ok = XScreenSaverQueryInfo(d, root, i) != 0)) li[1] = GetTickCount() - (uint32_t)i->idle;
    XFree(i);
  }
  ul(); return ok;
}

/* ---- gdi32: DCs and 32-bit DIB sections in process memory ---- */
typedef struct O { int dc, w, h, up; uint8_t *bits; struct O *sel; } O;
static O stock;   /* the bitmap a new DC starts with */

H CreateCompatibleDC(H hdc) {
  O *o = calloc(1, sizeof *o);
  if (o) { o->dc = 1; o->sel = &stock; }
  return (H)o;
}
H CreateDIBSection(H hdc, const int32_t *bi, unsigned usage, void **bits, H sec, unsigned off) {
  int w = bi[1], h = bi[2];
  O *o;
  if (bits) *bits = 0;
  if (w <= 0 || !h || ((const int16_t *)bi)[7] != 32 || sec || !(o = calloc(1, sizeof *o))) return 0;
  o->w = w; o->h = h < 0 ? -h : h; o->up = h > 0;
  if (!(o->bits = calloc((size_t)w * o->h, 4))) { free(o); return 0; }
  if (bits) *bits = o->bits;
  return (H)o;
}
H SelectObject(O *dc, O *o) {
  O *p;
  if (!dc || !o || !dc->dc || o->dc) return 0;
  p = dc->sel; dc->sel = o; return (H)p;
}
BOOL DeleteObject(O *o) { if (!o || o == &stock || o->dc) return 0; free(o->bits); free(o); return 1; }
BOOL DeleteDC(O *o) { if (!o || !o->dc) return 0; free(o); return 1; }

BOOL UpdateLayeredWindow(H w, H hdst, const int *pt, const int *sz, O *src, const int *ps,
                         int key, const uint8_t *bf, int flags) {
  XWindowAttributes a; int ok = 0;
  if (lk() && attrs(w, &a)) {
    Window t = top(w), c;
    int W = sz ? sz[0] : a.width, Hh = sz ? sz[1] : a.height, sx = ps ? ps[0] : 0, sy = ps ? ps[1] : 0;
    int ca = bf ? bf[2] : 255, x, y, k;
    O *b = src ? src->sel : 0;
    ok = W > 0 && Hh > 0;
    if (ok && pt) XMoveResizeWindow(d, t, pt[0], pt[1], W, Hh); else if (ok) XResizeWindow(d, t, W, Hh);
    if (ok && t != w) XMoveResizeWindow(d, w, 0, 0, W, Hh);
    uint32_t *px = ok && b && b->bits ? malloc((size_t)W * Hh * 4) : 0;
    if (px) {
      for (y = 0; y < Hh; y++)
        for (x = 0; x < W; x++) {
          int r = sy + y, col = sx + x, v[3] = { GREY, GREY, GREY };
          if (r < b->h && col < b->w) {
            const uint8_t *s = b->bits + 4 * ((size_t)(b->up ? b->h - 1 - r : r) * b->w + col);
            int al = s[3] * ca / 255;
            for (k = 0; k < 3; k++) v[k] = s[k] * ca / 255 + GREY * (255 - al) / 255;
          }
          px[y * W + x] = 0xff000000u | v[2] << 16 | v[1] << 8 | v[0];
        }
      XImage *im = XCreateImage(d, a.visual, a.depth, ZPixmap, 0, (char *)px, W, Hh, 32, 0);
      im->byte_order = LSBFirst;
      Pixmap pm = XCreatePixmap(d, w, W, Hh, a.depth);
      GC gc = XCreateGC(d, pm, 0, 0);
      XPutImage(d, pm, gc, im, 0, 0, 0, 0, W, Hh);
      XFreeGC(d, gc); XDestroyImage(im);
      if (XFindContext(d, w, ctx, (XPointer *)&c)) {
        c = XCreateSimpleWindow(d, w, 0, 0, W, Hh, 0, 0, 0);
        XSaveContext(d, w, ctx, (XPointer)c); XMapWindow(d, c);
      }
      XSetWindowBackgroundPixmap(d, c, pm); XFreePixmap(d, pm);
      XMoveResizeWindow(d, c, 0, 0, W, Hh); XClearWindow(d, c);
    }
  }
  ul(); return ok;
}

/* ---- kernel32 ---- */
unsigned GetTickCount(void) {
  struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
  return (unsigned)(t.tv_sec * 1000ULL + t.tv_nsec / 1000000);
}
BOOL GlobalMemoryStatusEx(uint32_t *m) {
  char k[64]; unsigned long long v, tot = 0, av = 0, st = 0, sf = 0;
  FILE *f;
  if (!m || m[0] != 64 || !(f = fopen("/proc/meminfo", "r"))) return 0;
  while (fscanf(f, "%63s %llu kB", k, &v) == 2)
    if (!strcmp(k, "MemTotal:")) tot = v; else if (!strcmp(k, "MemAvailable:")) av = v;
    else if (!strcmp(k, "SwapTotal:")) st = v; else if (!strcmp(k, "SwapFree:")) sf = v;
  fclose(f);
  if (!tot) return 0;
  uint64_t *q = (uint64_t *)(m + 2);
  m[1] = (uint32_t)(100 * (tot - av) / tot);
  q[0] = tot * 1024; q[1] = av * 1024; q[2] = (tot + st) * 1024; q[3] = (av + sf) * 1024;
  q[4] = q[5] = 1ULL << 47; q[6] = 0;
  return 1;
}
BOOL GetSystemTimes(int64_t *idle, int64_t *kern, int64_t *user) {
  unsigned long long u, n, s, i, w, q, sq;
  FILE *f = fopen("/proc/stat", "r");
  int ok = f && fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq) == 7;
  long t = 10000000 / sysconf(_SC_CLK_TCK);   /* 100-ns units per tick */
  if (f) fclose(f);
  if (!ok) return 0;
  if (idle) *idle = (i + w) * t;
  if (kern) *kern = (s + q + sq + i + w) * t;   /* kernel time includes idle */
  if (user) *user = (u + n) * t;
  return 1;
}
