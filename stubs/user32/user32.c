/*
 * STAND-IN for the five Win32 user32.dll calls of RadialMenuController, answered from the X server.
 * Built as libuser32.so beside GHRadialDrawer.gha, where Mono looks for "user32.dll".
 * Window handles are X window ids; a window's process id comes from the X-Resource extension.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>

typedef struct { int x, y; } POINT;

static Display *display(void)
{
    static Display *dpy;
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

/* A window may close between two calls: its BadWindow error is dropped, not fatal. Errors are
 * flushed with XSync before the caller's handler comes back. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static XErrorHandler previous;
static void guard(void) { previous = XSetErrorHandler(ignore_error); }
static void unguard(Display *d) { XSync(d, False); XSetErrorHandler(previous); }

/* High bit set while down: the ~ and Esc keys from the keymap, the buttons from the pointer. */
short GetAsyncKeyState(int vk)
{
    Display *d = display();
    if (!d) return 0;
    if (vk == 0x01 || vk == 0x02) {
        Window root, child;
        int rx, ry, wx, wy;
        unsigned int mask = 0;
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
        return (mask & (vk == 0x01 ? Button1Mask : Button3Mask)) ? (short)0x8000 : 0;
    }
    KeySym sym = vk == 0xC0 ? XK_grave : vk == 0x1B ? XK_Escape : NoSymbol;
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(d, sym);
    if (!code) return 0;
    char keys[32];
    XQueryKeymap(d, keys);
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}

/* The deepest mapped window under the point, or 0 over the bare root. */
unsigned long WindowFromPoint(POINT p)
{
    Display *d = display();
    if (!d) return 0;
    Window root = DefaultRootWindow(d), w = root, child;
    int x, y;
    guard();
    while (XTranslateCoordinates(d, root, w, p.x, p.y, &x, &y, &child) && child != None) w = child;
    unguard(d);
    return w == root ? 0 : w;
}

/* The input focus; where focus follows the pointer, the window under the pointer. */
unsigned long GetForegroundWindow(void)
{
    Display *d = display();
    if (!d) return 0;
    Window focus;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    if (focus != None && focus != PointerRoot) return focus;
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    POINT p = { rx, ry };
    return WindowFromPoint(p);
}

/* Only GA_ROOT (2) is asked for: the top-level window, the child of the root that holds hwnd. */
unsigned long GetAncestor(unsigned long hwnd, unsigned int flags)
{
    Display *d = display();
    if (!d || !hwnd || flags != 2) return 0;
    Window w = hwnd, root, parent, *children, top = 0;
    unsigned int n;
    guard();
    while (XQueryTree(d, w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root || parent == None) { top = w; break; }
        w = parent;
    }
    unguard(d);
    return top;
}

/* The PID of the client that made the window; that PID also stands for the thread id. */
unsigned int GetWindowThreadProcessId(unsigned long hwnd, unsigned int *pid)
{
    Display *d = display();
    *pid = 0;
    if (!d || !hwnd) return 0;
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    long count = 0;
    XResClientIdValue *ids = NULL;
    guard();
    if (XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count; i++) {
            pid_t value = XResGetClientPid(&ids[i]);
            if (value != (pid_t)-1) *pid = (unsigned int)value;
        }
        XResClientIdsDestroy(count, ids);
    }
    unguard(d);
    return *pid;
}
