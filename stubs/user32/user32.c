/*
 * Stand-in for Windows' user32.dll on X11 systems: a small native library (libuser32.so, which
 * Mono loads for user32.dll) serving the user32 calls the program makes from the windows of the
 * X display (Xvfb). A window handle is the X window id. Calls with no X11 meaning (hot keys,
 * thread input, synthetic key presses, window messages) answer as failed.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*enum_proc)(intptr_t hwnd, intptr_t param);
typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *display(void) {
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}
static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static int attributes(intptr_t hwnd, XWindowAttributes *a) {
    Display *d = display();
    if (!d || !hwnd) return 0;
    XErrorHandler old = XSetErrorHandler(ignore_errors);
    int ok = XGetWindowAttributes(d, (Window)hwnd, a);
    XSync(d, False);
    XSetErrorHandler(old);
    return ok;
}
static unsigned char *property(intptr_t hwnd, const char *name, Atom type, unsigned long *count) {
    Display *d = display();
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    XErrorHandler old = XSetErrorHandler(ignore_errors);
    int rc = XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, name, False), 0, 4096, False, type, &actual, &format, count, &after, &data);
    XSetErrorHandler(old);
    return rc == Success && actual != None ? data : NULL;
}

int IsWindow(intptr_t hwnd) { XWindowAttributes a; return attributes(hwnd, &a); }
int IsWindowVisible(intptr_t hwnd) { XWindowAttributes a; return attributes(hwnd, &a) && a.map_state == IsViewable; }
int IsIconic(intptr_t hwnd) {
    unsigned long n; unsigned char *state = property(hwnd, "WM_STATE", AnyPropertyType, &n);
    int iconic = state && n > 0 && ((long *)state)[0] == IconicState;
    if (state) XFree(state);
    XWindowAttributes a;
    return iconic || (attributes(hwnd, &a) && a.map_state != IsViewable && !state);
}

int EnumWindows(enum_proc proc, intptr_t param) {
    Display *d = display();
    if (!d) return 0;
    Window root, parent, *children = NULL; unsigned int n = 0;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    for (unsigned int i = n; i-- > 0;) if (!proc((intptr_t)children[i], param)) break;
    if (children) XFree(children);
    return 1;
}

/* The title as UTF-16: _NET_WM_NAME (UTF-8) or WM_NAME. */
static int title(intptr_t hwnd, uint16_t *buf, int max) {
    Display *d = display();
    unsigned long n;
    unsigned char *s = property(hwnd, "_NET_WM_NAME", XInternAtom(d, "UTF8_STRING", False), &n);
    if (!s) s = property(hwnd, "WM_NAME", AnyPropertyType, &n);
    int len = 0;
    for (unsigned long i = 0; s && i < n;) {
        unsigned c = s[i++];
        if (c >= 0xE0 && i + 1 < n) { c = ((c & 0x0F) << 12) | ((s[i] & 0x3F) << 6) | (s[i + 1] & 0x3F); i += 2; }
        else if (c >= 0xC0 && i < n) { c = ((c & 0x1F) << 6) | (s[i] & 0x3F); i += 1; }
        if (len < max - 1) buf[len] = (uint16_t)c;
        len++;
    }
    buf[len < max - 1 ? len : max - 1] = 0;
    if (s) XFree(s);
    return len > max - 1 ? max - 1 : len;
}
int GetWindowTextW(intptr_t hwnd, uint16_t *buf, int max) { return max > 0 ? title(hwnd, buf, max) : 0; }

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid) {
    unsigned long n; unsigned char *p = property(hwnd, "_NET_WM_PID", XA_CARDINAL, &n);
    uint32_t value = p && n > 0 ? (uint32_t)((long *)p)[0] : 0;
    if (p) XFree(p);
    if (pid) *pid = value;
    return value;
}

int GetWindowRect(intptr_t hwnd, RECT *r) {
    XWindowAttributes a; Window child; int x, y;
    if (!attributes(hwnd, &a)) return 0;
    XTranslateCoordinates(display(), (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

intptr_t GetForegroundWindow(void) {
    Window focus; int revert;
    if (!display()) return 0;
    XGetInputFocus(display(), &focus, &revert);
    return focus > PointerRoot ? (intptr_t)focus : 0;
}
int ShowWindow(intptr_t hwnd, int cmd) {
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    if (cmd == 0) XUnmapWindow(display(), (Window)hwnd);
    else if (cmd == 2 || cmd == 6 || cmd == 7) XIconifyWindow(display(), (Window)hwnd, DefaultScreen(display()));
    else XMapRaised(display(), (Window)hwnd);
    XFlush(display());
    return a.map_state == IsViewable;
}
int BringWindowToTop(intptr_t hwnd) {
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    XRaiseWindow(display(), (Window)hwnd);
    XFlush(display());
    return 1;
}
int SetForegroundWindow(intptr_t hwnd) {
    XWindowAttributes a;
    if (!attributes(hwnd, &a) || a.map_state != IsViewable) return 0;
    XRaiseWindow(display(), (Window)hwnd);
    XSetInputFocus(display(), (Window)hwnd, RevertToParent, CurrentTime);
    XFlush(display());
    return 1;
}
int ReleaseCapture(void) {
    if (!display()) return 0;
    XUngrabPointer(display(), CurrentTime);
    XFlush(display());
    return 1;
}
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { (void)a; (void)b; (void)attach; return 0; }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { (void)vk; (void)scan; (void)flags; (void)extra; }
int RegisterHotKey(intptr_t hwnd, int id, uint32_t mods, uint32_t vk) { (void)hwnd; (void)id; (void)mods; (void)vk; return 0; }
int UnregisterHotKey(intptr_t hwnd, int id) { (void)hwnd; (void)id; return 0; }
/* Only minimize (WM_SYSCOMMAND SC_MINIMIZE) has an X11 meaning. */
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t w, intptr_t l) {
    (void)l;
    XWindowAttributes a;
    if (msg == 0x0112 && w == 0xF020 && attributes(hwnd, &a)) { XIconifyWindow(display(), (Window)hwnd, DefaultScreen(display())); XFlush(display()); }
    return 0;
}
