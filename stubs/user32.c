/* Stand-in for Windows' user32.dll under Mono (libuser32.dll.so): the calls of Native and
   HotkeyWindow on the X display. A hotkey is a key grab on the root window. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

typedef struct { Window hwnd; int id, code, mods; } Hotkey;
static Hotkey keys[16];
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;
static int failed;

/* This Xlib doesn't lock for threads, so the display is used under the lock. Mono hands the
   message to WndProc as WM_HOTKEY. */
static void *pump(void *unused) {
    for (XEvent e;; pthread_mutex_unlock(&lock), usleep(50000))
        for (pthread_mutex_lock(&lock); XPending(dpy) && !XNextEvent(dpy, &e);)
            for (Hotkey *k = keys; e.type == KeyPress && k < keys + 16; k++)
                if (k->hwnd && k->code == e.xkey.keycode && k->mods == (e.xkey.state & 0x4D)) {
                    XEvent m = { .xclient = { ClientMessage, .window = k->hwnd, .format = 32, .data.l = { k->hwnd, 0x312, k->id },
                        .message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", 0) } };
                    XSendEvent(dpy, k->hwnd, 0, 0, &m);
                    XFlush(dpy);
                }
    return unused;
}

static int onError(Display *d, XErrorEvent *e) { return failed = 1; }

/* Between begin and end X errors are caught. */
static void begin(void) {
    pthread_mutex_lock(&lock);
    if (!dpy) { pthread_t t; dpy = XOpenDisplay(0); pthread_create(&t, 0, pump, 0); }
    XSync(dpy, failed = 0);
    previous = XSetErrorHandler(onError);
}

static int end(void) { XSync(dpy, 0); XSetErrorHandler(previous); pthread_mutex_unlock(&lock); return !failed; }

/* Mono's handle is a child of the top-level window. */
static void lift(Window w) {
    Window root, parent, *kids;
    unsigned n;
    while (XQueryTree(dpy, w, &root, &parent, &kids, &n) && (XFree(kids), parent != root)) w = parent;
    XRaiseWindow(dpy, w);
}

Window GetForegroundWindow(void) { Window w; int r; begin(); XGetInputFocus(dpy, &w, &r); end(); return w == PointerRoot ? 0 : w; }
int IsWindow(Window w) { XWindowAttributes a; begin(); XGetWindowAttributes(dpy, w, &a); return end(); }
int BringWindowToTop(Window w) { begin(); lift(w); return end(); }
int SetWindowPos(Window w) { return BringWindowToTop(w); } /* only HWND_TOPMOST is asked for */
int SetForegroundWindow(Window w) { begin(); lift(w); XSetInputFocus(dpy, w, RevertToParent, 0); return end(); }
int GetWindowThreadProcessId(void) { return 1; }
int AttachThreadInput(void) { return 1; }

/* X idle time on the clock of Environment.TickCount. */
int GetLastInputInfo(unsigned *info) {
    struct timespec now;
    XScreenSaverInfo *s = XScreenSaverAllocInfo();
    begin();
    int ok = XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), s);
    clock_gettime(CLOCK_MONOTONIC, &now);
    info[1] = now.tv_sec * 1000 + now.tv_nsec / 1000000 - s->idle;
    XFree(s);
    return end() && ok;
}

/* Letters, digits and F-keys; taken here or by another client (BadAccess) fails. */
int RegisterHotKey(Window w, int id, unsigned mods, unsigned vk) {
    KeySym s = vk - 'A' < 26 ? XK_a + vk - 'A' : vk - '0' < 10 ? vk : vk - 0x70 < 24 ? XK_F1 + vk - 0x70 : 0;
    Hotkey k = { w, id, 0, (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0) }, *slot = 0;
    begin();
    k.code = s ? XKeysymToKeycode(dpy, s) : 0;
    for (Hotkey *o = keys; o < keys + 16; o++)
        if (!o->hwnd) slot = o;
        else if (o->code == k.code && o->mods == k.mods) k.code = 0;
    if (k.code && slot) XGrabKey(dpy, k.code, k.mods, DefaultRootWindow(dpy), 0, 1, 1);
    if (!end() || !k.code || !slot) return 0;
    *slot = k;
    return 1;
}

int UnregisterHotKey(Window w, int id) {
    for (Hotkey *k = keys; k < keys + 16; k++)
        if (k->hwnd == w && k->id == id) { begin(); XUngrabKey(dpy, k->code, k->mods, DefaultRootWindow(dpy)); k->hwnd = 0; return end(); }
    return 0;
}
