/*
 * Stand-in for the Windows API functions that src/Native.cs declares (user32, gdi32, dwmapi,
 * kernel32), for Linux: Mono maps those DLLs to this library (ExecDesktop.exe.config) and it
 * answers them over the X server, with or without a window manager. Not Windows: no compositor,
 * no input swallowing. Mono's Control.Handle is the X id of a form's client window, a child of the
 * top-level X window, which a window manager puts in a frame of its own.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef intptr_t (*HOOKPROC)(int, intptr_t, void *);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { uint32_t vkCode, scanCode, flags, time; void *extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; void *extra; } MSLLHOOKSTRUCT;
typedef struct { int n; XRectangle *r; } REGION;

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int xerror;

static int trap(Display *d, XErrorEvent *e) { (void)d; (void)e; xerror = 1; return 0; }

/* One connection of our own, guarded by our lock (not XInitThreads: Mono opened its display first);
 * X errors are trapped, never fatal. */
static Display *X(void) {
    pthread_mutex_lock(&lock);
    if (!dpy) { dpy = XOpenDisplay(NULL); XSetErrorHandler(trap); }
    xerror = 0;
    return dpy;
}
static void done(void) { pthread_mutex_unlock(&lock); }

static Window parent_of(Display *d, Window w, Window *root) {
    Window r, p, *kids = NULL; unsigned n;
    if (!XQueryTree(d, w, &r, &p, &kids, &n)) return 0;
    if (kids) XFree(kids);
    if (root) *root = r;
    return p;
}

static Atom atom(Display *d, const char *name) { return XInternAtom(d, name, False); }

/* A window manager runs when the root names its check window (EWMH). */
static int managed(Display *d) {
    Atom t = None; int f; unsigned long n = 0, left; unsigned char *v = NULL;
    XGetWindowProperty(d, DefaultRootWindow(d), atom(d, "_NET_SUPPORTING_WM_CHECK"), 0, 1, False, XA_WINDOW, &t, &f, &n, &left, &v);
    if (v) XFree(v);
    return n == 1;
}

static int has_wm_state(Display *d, Window w) {
    Atom t = None; int f; unsigned long n, left; unsigned char *v = NULL;
    XGetWindowProperty(d, w, atom(d, "WM_STATE"), 0, 0, False, AnyPropertyType, &t, &f, &n, &left, &v);
    if (v) XFree(v);
    return t != None;
}

/* The top-level that holds w: the window that carries WM_STATE, or the child of the root where
 * none does (no window manager, or a window it does not manage). */
static Window toplevel(Display *d, Window w) {
    Window root = 0, p;
    while (w && !has_wm_state(d, w) && (p = parent_of(d, w, &root)) && p != root) w = p;
    return xerror ? 0 : w;
}

/* Asks the window manager for a change of a top-level, as a pager does (EWMH client message). */
static void ask_wm(Display *d, Window t, const char *type, long a, long b) {
    XEvent e = { 0 };
    e.xclient.type = ClientMessage; e.xclient.window = t; e.xclient.format = 32;
    e.xclient.message_type = atom(d, type);
    e.xclient.data.l[0] = a; e.xclient.data.l[1] = b;
    XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
}

/* The handle Mono uses for a top-level's form: its client window, the first child. */
static Window client_of(Display *d, Window top) {
    Window r, p, *kids = NULL, c = top; unsigned n;
    if (XQueryTree(d, top, &r, &p, &kids, &n) && n > 0) c = kids[0];
    if (kids) XFree(kids);
    return c;
}

BOOL IsWindow(void *h) {
    Display *d = X(); XWindowAttributes a; BOOL ok = 0;
    if (d && h) ok = XGetWindowAttributes(d, (Window)h, &a) && !xerror;
    done(); return ok;
}

BOOL IsIconic(void *h) {
    Display *d = X(); XWindowAttributes a; BOOL ic = 0;
    if (d && XGetWindowAttributes(d, (Window)h, &a) && !xerror) ic = a.map_state != IsViewable;
    done(); return ic;
}

BOOL GetClientRect(void *h, RECT *rc) {
    Display *d = X(); XWindowAttributes a; BOOL ok = 0;
    if (d && XGetWindowAttributes(d, (Window)h, &a) && !xerror) {
        rc->left = rc->top = 0; rc->right = a.width; rc->bottom = a.height; ok = 1;
    }
    done(); return ok;
}

BOOL ClientToScreen(void *h, POINT *pt) {
    Display *d = X(); Window child; int x, y; BOOL ok = 0;
    if (d && XTranslateCoordinates(d, (Window)h, DefaultRootWindow(d), pt->x, pt->y, &x, &y, &child) && !xerror) {
        pt->x = x; pt->y = y; ok = 1;
    }
    done(); return ok;
}

/* Raises the top-level; ShowWindow maps it too, SetWindowPos (no SWP_SHOWWINDOW) does not. */
static BOOL raise_top(void *h, int map) {
    Display *d = X(); Window t = d ? toplevel(d, (Window)h) : 0;
    if (t) { if (map) XMapRaised(d, t); else XRaiseWindow(d, t); XFlush(d); }
    done(); return t != 0;
}

BOOL ShowWindow(void *h, int cmd) { (void)cmd; return raise_top(h, 1); }

/* Topmost windows: with no window manager to keep them up, a thread raises them again whenever
 * another window was raised above them. */
static Window topmost[32];
static int ntop;

static void *keep_topmost(void *arg) {
    (void)arg;
    for (;;) {
        Display *d = X(); Window r, p, *kids = NULL; unsigned n = 0; int high = -1;
        if (d && XQueryTree(d, DefaultRootWindow(d), &r, &p, &kids, &n)) {
            for (unsigned i = 0; i < n; i++) {
                XWindowAttributes a; int top = 0;
                for (int k = 0; k < ntop; k++) top |= topmost[k] == kids[i];
                if (!top && XGetWindowAttributes(d, kids[i], &a) && a.map_state == IsViewable) high = (int)i;
            }
            for (unsigned i = 0; i < n && high >= 0; i++)
                for (int k = 0; k < ntop; k++) if (topmost[k] == kids[i] && (int)i < high) XRaiseWindow(d, kids[i]);
            XFlush(d);
        }
        if (kids) XFree(kids);
        done();
        usleep(50000);
    }
    return NULL;
}

/* HWND_TOPMOST: a window manager keeps the window above (_NET_WM_STATE_ABOVE); without one, the
 * thread above does. A window kept topmost without activation (SWP_NOACTIVATE), as the program's
 * WS_EX_NOACTIVATE windows are, takes no focus from a click: only SetForegroundWindow gives it the
 * keyboard. */
BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags) {
    (void)x; (void)y; (void)cx; (void)cy;
    Display *d = X(); Window t = d ? toplevel(d, (Window)h) : 0; int known = 0;
    if (t && after == (void *)-1 && (flags & 0x10)) {
        XWMHints *old = XGetWMHints(d, t), none = { 0 }, *w = old ? old : &none;
        w->flags |= InputHint; w->input = False;
        XSetWMHints(d, t, w);
        if (old) XFree(old);
    }
    for (int k = 0; k < ntop; k++) known |= topmost[k] == t;
    if (t && after == (void *)-1 && managed(d)) ask_wm(d, t, "_NET_WM_STATE", 1, (long)atom(d, "_NET_WM_STATE_ABOVE"));
    else if (t && after == (void *)-1 && !known && ntop < 32) {
        topmost[ntop++] = t;
        if (ntop == 1) { pthread_t th; pthread_create(&th, NULL, keep_topmost, NULL); }
    }
    done();
    return raise_top(h, 0);
}

/* The window with the input focus or, while focus follows the pointer, the top-level under it. */
void *GetForegroundWindow(void) {
    Display *d = X(); Window f = 0, r, c = 0; int rev, rx, ry, wx, wy; unsigned m;
    if (d) {
        XGetInputFocus(d, &f, &rev);
        if (f == PointerRoot || f == None) {
            f = 0;
            if (XQueryPointer(d, DefaultRootWindow(d), &r, &c, &rx, &ry, &wx, &wy, &m)) f = c;
        }
        if (f) f = toplevel(d, f);
        if (f) f = client_of(d, f);
    }
    done(); return (void *)(uintptr_t)f;
}

/* A window manager is asked to activate the top-level (source: pager, which it always honours). */
BOOL SetForegroundWindow(void *h) {
    Display *d = X(); Window t = d ? toplevel(d, (Window)h) : 0;
    if (t && managed(d)) ask_wm(d, t, "_NET_ACTIVE_WINDOW", 2, CurrentTime);
    else if (t) XRaiseWindow(d, t);
    if (t) { XSetInputFocus(d, (Window)h, RevertToPointerRoot, CurrentTime); XFlush(d); }
    done(); return t != 0 && !xerror;
}

BOOL AttachThreadInput(unsigned a, unsigned b, BOOL on) { (void)a; (void)b; (void)on; return 1; }

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

void *GetModuleHandle(const WCHAR *name) { (void)name; return (void *)1; }

/* The pid of the X client owning the window (X-Resource); the pid also serves as thread id. */
unsigned GetWindowThreadProcessId(void *h, unsigned *pid) {
    Display *d = X(); XResClientIdSpec spec = { (XID)(uintptr_t)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL; long n = 0; pid_t p = -1;
    if (d && h && XResQueryClientIds(d, 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n && p < 0; i++) p = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    done();
    if (pid) *pid = p > 0 ? (unsigned)p : 0;
    return p > 0 ? (unsigned)p : 0;
}

void *OpenProcess(unsigned access, BOOL inherit, unsigned pid) {
    char path[64]; struct stat st; (void)access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid && stat(path, &st) == 0 ? (void *)(uintptr_t)pid : NULL;
}

BOOL CloseHandle(void *h) { (void)h; return 1; }

/* The image of a process; for a Mono process the .exe it runs, so RobloxPlayerBeta.exe is named so. */
BOOL QueryFullProcessImageName(void *h, int flags, WCHAR *buf, int *size) {
    char path[64], cmd[4096], name[4096] = ""; (void)flags;
    snprintf(path, sizeof path, "/proc/%u/cmdline", (unsigned)(uintptr_t)h);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t len = fread(cmd, 1, sizeof cmd - 1, f); fclose(f);
    cmd[len] = 0;
    for (size_t i = 0; i < len; i += strlen(cmd + i) + 1) {
        const char *a = cmd + i; size_t l = strlen(a);
        if (i == 0) snprintf(name, sizeof name, "%s", a);
        if (l > 4 && strcmp(a + l - 4, ".exe") == 0) { snprintf(name, sizeof name, "%s", a); break; }
    }
    int n = (int)strlen(name);
    if (n == 0 || n >= *size) return 0;
    for (int i = 0; i <= n; i++) buf[i] = (unsigned char)name[i];
    *size = n;
    return 1;
}

/* \\.\pipe\NAME exists when Mono's NamedPipeServerStream made its Unix socket for NAME. */
BOOL WaitNamedPipe(const WCHAR *wname, int timeout) {
    char name[512], path[1024]; int i = 0; struct stat st; (void)timeout;
    for (; wname[i] && i < (int)sizeof name - 1; i++) name[i] = (char)wname[i];
    name[i] = 0;
    const char *p = strrchr(name, '\\'), *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/CoreFxPipe_%s", tmp && *tmp ? tmp : "/tmp", p ? p + 1 : name);
    return stat(path, &st) == 0;
}

/* Keys the program asks about, by virtual-key code. */
static const struct { int vk; KeySym a, b; } keys[] = {
    { 0x09, XK_Tab, XK_Tab }, { 0x10, XK_Shift_L, XK_Shift_R }, { 0x11, XK_Control_L, XK_Control_R },
    { 0x12, XK_Alt_L, XK_Alt_R }, { 0x5B, XK_Super_L, XK_Super_L }, { 0x5C, XK_Super_R, XK_Super_R },
};
#define NKEYS (int)(sizeof keys / sizeof keys[0])

static int down_in(Display *d, const char map[32], int vk) {
    for (int i = 0; i < NKEYS; i++) if (keys[i].vk == vk) {
        KeyCode a = XKeysymToKeycode(d, keys[i].a), b = XKeysymToKeycode(d, keys[i].b);
        return (a && (map[a / 8] >> (a % 8) & 1)) || (b && (map[b / 8] >> (b % 8) & 1));
    }
    return 0;
}

static void deliver(void);

short GetAsyncKeyState(int vk) {
    deliver();
    Display *d = X(); char map[32] = { 0 }; int on = 0;
    if (d) { XQueryKeymap(d, map); on = down_in(d, map, vk); }
    done(); return on ? (short)0x8000 : 0;
}

unsigned GetDpiForWindow(void *h) { (void)h; return 96; }

/* Low-level hooks: a thread polls keyboard and pointer every 10 ms and queues what changed; as on
 * Windows, the thread that installed the hook makes the calls, here when it next asks for a key's
 * state (OverlayWindow's 30 ms ring timer does). Under X the input has already gone to its window:
 * a non-zero return swallows nothing. */
typedef struct { intptr_t msg; KBDLLHOOKSTRUCT kb; MSLLHOOKSTRUCT ms; } EVENT;
typedef struct { int id; HOOKPROC proc; volatile int run; pthread_t t; pid_t tid; EVENT q[64]; int head, tail; } HOOK;
static HOOK *hooks[8];
static pthread_mutex_t qlock = PTHREAD_MUTEX_INITIALIZER;

static void post(HOOK *k, intptr_t msg, KBDLLHOOKSTRUCT *kb, MSLLHOOKSTRUCT *ms) {
    pthread_mutex_lock(&qlock);
    if ((k->tail + 1) % 64 != k->head) {
        EVENT *e = &k->q[k->tail];
        e->msg = msg;
        if (kb) e->kb = *kb;
        if (ms) e->ms = *ms;
        k->tail = (k->tail + 1) % 64;
    }
    pthread_mutex_unlock(&qlock);
}

/* Calls this thread's hook procedures with what was queued for them, not again from inside one. */
static void deliver(void) {
    static __thread int busy;
    pid_t me = (pid_t)syscall(SYS_gettid);
    if (busy) return;
    busy = 1;
    for (int i = 0; i < 8; i++) {
        for (;;) {
            EVENT e; HOOK *k;
            pthread_mutex_lock(&qlock);
            k = hooks[i];
            int any = k && k->tid == me && k->head != k->tail;
            if (any) { e = k->q[k->head]; k->head = (k->head + 1) % 64; }
            pthread_mutex_unlock(&qlock);
            if (!any) break;
            k->proc(0, e.msg, k->id == 13 ? (void *)&e.kb : (void *)&e.ms);
        }
    }
    busy = 0;
}

static void *poll_hook(void *arg) {
    HOOK *k = arg; char map[32]; int was[NKEYS] = { 0 }; int px = -1, py = -1, pb = 0;
    while (k->run) {
        Display *d = X(); Window r, c; int rx = 0, ry = 0, wx, wy; unsigned m = 0; int alt = 0;
        if (d) {
            XQueryKeymap(d, map);
            alt = down_in(d, map, 0x12);
            if (k->id == 14) XQueryPointer(d, DefaultRootWindow(d), &r, &c, &rx, &ry, &wx, &wy, &m);
        }
        int now[NKEYS];
        for (int i = 0; i < NKEYS; i++) now[i] = d && down_in(d, map, keys[i].vk);
        done();
        if (k->id == 13) {
            for (int i = 0; i < NKEYS; i++) if (now[i] != was[i]) {
                KBDLLHOOKSTRUCT s = { (uint32_t)keys[i].vk, 0, (alt ? 0x20u : 0u) | (now[i] ? 0u : 0x80u), 0, NULL };
                was[i] = now[i];
                post(k, now[i] ? 0x0100 : 0x0101, &s, NULL);   /* WM_KEYDOWN / WM_KEYUP */
            }
        } else {
            MSLLHOOKSTRUCT s = { { rx, ry }, 0, 0, 0, NULL };
            int b = (m & Button1Mask) != 0;
            if (rx != px || ry != py) { px = rx; py = ry; post(k, 0x0200, NULL, &s); }   /* WM_MOUSEMOVE */
            if (b != pb) { pb = b; post(k, b ? 0x0201 : 0x0202, NULL, &s); }          /* WM_LBUTTONDOWN / UP */
        }
        usleep(10000);
    }
    return NULL;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *mod, unsigned tid) {
    (void)mod; (void)tid;
    if (id != 13 && id != 14) return NULL;
    HOOK *k = calloc(1, sizeof *k);
    k->id = id; k->proc = proc; k->run = 1; k->tid = (pid_t)syscall(SYS_gettid);
    pthread_mutex_lock(&qlock);
    int i = 0;
    while (i < 8 && hooks[i]) i++;
    if (i < 8) hooks[i] = k;
    pthread_mutex_unlock(&qlock);
    if (i == 8) { free(k); return NULL; }
    pthread_create(&k->t, NULL, poll_hook, k);
    return k;
}

BOOL UnhookWindowsHookEx(void *h) {
    HOOK *k = h;
    if (!k) return 0;
    pthread_mutex_lock(&qlock);
    for (int i = 0; i < 8; i++) if (hooks[i] == k) hooks[i] = NULL;
    pthread_mutex_unlock(&qlock);
    k->run = 0;
    pthread_join(k->t, NULL);
    free(k);
    return 1;
}

intptr_t CallNextHookEx(void *h, int code, intptr_t w, void *l) { (void)h; (void)code; (void)w; (void)l; return 0; }

/* Window moves are followed by the overlay's own 250 ms timer; this hook never calls back. */
void *SetWinEventHook(unsigned a, unsigned b, void *m, void *proc, unsigned pid, unsigned tid, unsigned flags) {
    (void)a; (void)b; (void)m; (void)proc; (void)pid; (void)tid; (void)flags;
    return (void *)1;
}
BOOL UnhookWinEvent(void *h) { (void)h; return 1; }

/* Regions are lists of rectangles. */
static REGION *region(int n) { REGION *g = calloc(1, sizeof *g); g->r = calloc(n ? n : 1, sizeof(XRectangle)); g->n = n; return g; }

static void set_rect(XRectangle *x, int l, int t, int r, int b) {
    x->x = l; x->y = t; x->width = r > l ? r - l : 0; x->height = b > t ? b - t : 0;
}

void *CreateRectRgn(int l, int t, int r, int b) {
    REGION *g = region(r > l && b > t ? 1 : 0);
    if (g->n) set_rect(&g->r[0], l, t, r, b);
    return g;
}

/* Rounded corners as one row of pixels each within the corner height, a rectangle between. */
void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) {
    int ry = h / 2, rx = w / 2;
    if (ry > (b - t) / 2) ry = (b - t) / 2;
    if (rx > (r - l) / 2) rx = (r - l) / 2;
    if (ry <= 0 || rx <= 0) return CreateRectRgn(l, t, r, b);
    REGION *g = region(2 * ry + 1);
    for (int i = 0; i < ry; i++) {
        double dy = (ry - i - 0.5) / ry;
        int in = (int)(rx - rx * __builtin_sqrt(1 - dy * dy) + 0.5);
        set_rect(&g->r[2 * i], l + in, t + i, r - in, t + i + 1);
        set_rect(&g->r[2 * i + 1], l + in, b - i - 1, r - in, b - i);
    }
    set_rect(&g->r[2 * ry], l, t + ry, r, b - ry);
    return g;
}

/* Only RGN_OR (2) is used: dst = a + b. Returns NULLREGION 1, SIMPLEREGION 2, COMPLEXREGION 3. */
int CombineRgn(void *dst, void *a, void *b, int mode) {
    REGION *ra = a, *rb = b, *rd = dst;
    if (mode != 2 || !rd) return 0;
    int n = ra->n + rb->n;
    XRectangle *all = calloc(n ? n : 1, sizeof(XRectangle));
    memcpy(all, ra->r, ra->n * sizeof(XRectangle));
    memcpy(all + ra->n, rb->r, rb->n * sizeof(XRectangle));
    free(rd->r);
    rd->r = all; rd->n = n;
    return n == 0 ? 1 : n == 1 ? 2 : 3;
}

BOOL DeleteObject(void *h) { REGION *g = h; if (g) free(g->r); free(g); return 1; }

/* The region each top-level was given, and whether it is left out of captures; the newest 32. */
static struct { Window t; REGION *g; int excluded; } shapes[32];
static int nshapes;

static int shape_of(Window t) {
    int i = 0;
    while (i < 32 && shapes[i].t != t) i++;
    if (i == 32) { i = nshapes++ % 32; DeleteObject(shapes[i].g); shapes[i].t = t; shapes[i].g = NULL; shapes[i].excluded = 0; }
    return i;
}

/* Shapes the top-level (drawing and input): no region shows it whole, an empty one hides it and
 * lets clicks through. */
static void apply_shape(Display *d, Window t, REGION *g) {
    if (!g) { XShapeCombineMask(d, t, ShapeBounding, 0, 0, None, ShapeSet); XShapeCombineMask(d, t, ShapeInput, 0, 0, None, ShapeSet); }
    else {
        XShapeCombineRectangles(d, t, ShapeBounding, 0, 0, g->r, g->n, ShapeSet, Unsorted);
        XShapeCombineRectangles(d, t, ShapeInput, 0, 0, g->r, g->n, ShapeSet, Unsorted);
    }
    XFlush(d);
}

/* The region belongs to the system afterwards. */
int SetWindowRgn(void *h, void *rgn, BOOL redraw) {
    REGION *g = rgn; (void)redraw;
    Display *d = X(); Window t = d ? toplevel(d, (Window)h) : 0;
    if (t) {
        int i = shape_of(t);
        DeleteObject(shapes[i].g);
        shapes[i].g = g;
        if (!shapes[i].excluded) apply_shape(d, t, g);
    } else DeleteObject(g);
    done();
    return t != 0;
}

/* No compositor to leave a window out of screen copies: WDA_EXCLUDEFROMCAPTURE (0x11) gives the
 * top-level an empty shape while it lasts, 0 gives its region back. The window stays mapped, so a
 * window manager neither drops it nor moves the focus. */
BOOL SetWindowDisplayAffinity(void *h, unsigned affinity) {
    Display *d = X(); Window t = d ? toplevel(d, (Window)h) : 0;
    REGION none = { 0, NULL };
    if (t) {
        int i = shape_of(t);
        shapes[i].excluded = affinity != 0;
        apply_shape(d, t, affinity ? &none : shapes[i].g);
    }
    done(); return t != 0;
}

int DwmSetWindowAttribute(void *h, int attr, void *value, int size) { (void)h; (void)attr; (void)value; (void)size; return 0; }
int DwmExtendFrameIntoClientArea(void *h, void *margins) { (void)h; (void)margins; return 0; }
