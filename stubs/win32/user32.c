/* Stands in for Windows on Linux: user32.dll's EnumWindows, IsWindowVisible and
 * GetWindowThreadProcessId, answered from the X display named by DISPLAY (Xlib and the
 * X-Resource extension).
 *
 * The top-level windows are the root window's children; a window is visible when its map state
 * is IsViewable; its process is the X client that created it, as XResQueryClientIds reports it
 * (Mono's windows carry no _NET_WM_PID). The process id is also returned as the thread id (the
 * main thread's id on Linux), and 0 when it is unknown. With no display to open there is no
 * desktop: EnumWindows calls back for nothing. The display is opened once and kept; X errors on
 * it (a window that has gone) are caught for the length of each call, and errors on any other
 * display go on to the handler that was set before. */
#define _GNU_SOURCE
#include "win32stub.h"

#include <pthread.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

typedef BOOL (*enum_windows_proc)(HANDLE window, void *parameter);

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *x_display;
static int x_failed;
static XErrorHandler x_previous;

static int x_error(Display *d, XErrorEvent *e) {
    if (d == x_display) { x_failed = 1; return 0; }
    return x_previous ? x_previous(d, e) : 0;
}

/* Takes the lock and catches errors on this library's display; NULL (lock released) when no
 * display can be opened. */
static Display *x_enter(void) {
    pthread_mutex_lock(&x_lock);
    if (!x_display) x_display = XOpenDisplay(NULL);
    if (!x_display) { pthread_mutex_unlock(&x_lock); return NULL; }
    x_failed = 0;
    x_previous = XSetErrorHandler(x_error);
    return x_display;
}

/* 1 when no X error came since x_enter; restores the previous handler and releases the lock. */
static int x_leave(void) {
    XSync(x_display, False);
    int ok = !x_failed;
    XSetErrorHandler(x_previous);
    pthread_mutex_unlock(&x_lock);
    return ok;
}

EXPORT BOOL EnumWindows(enum_windows_proc callback, void *parameter) {
    Display *d = x_enter();
    if (!d) return 1;
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) n = 0;
    x_leave();
    /* The lock is not held while calling back, as the callback asks about each window. */
    for (unsigned int i = 0; i < n; i++)
        if (!callback((HANDLE)(uintptr_t)children[i], parameter)) break;
    if (children) XFree(children);
    return 1;
}

EXPORT BOOL IsWindowVisible(HANDLE window) {
    Display *d = x_enter();
    if (!d) return 0;
    XWindowAttributes a;
    int viewable = XGetWindowAttributes(d, (Window)(uintptr_t)window, &a) && a.map_state == IsViewable;
    return x_leave() && viewable;
}

EXPORT uint32_t GetWindowThreadProcessId(HANDLE window, int32_t *pid) {
    int found = 0;
    Display *d = x_enter();
    if (d) {
        int event_base, error_base, major = 1, minor = 2;
        XResClientIdSpec spec = { (XID)(uintptr_t)window, XRES_CLIENT_ID_PID_MASK };
        long count = 0;
        XResClientIdValue *ids = NULL;
        if (XResQueryExtension(d, &event_base, &error_base) && XResQueryVersion(d, &major, &minor)
            && (major > 1 || (major == 1 && minor >= 2))
            && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && !found; i++) {
                pid_t p = XResGetClientPid(&ids[i]);
                if (p > 0) found = p;
            }
            XResClientIdsDestroy(count, ids);
        }
        if (!x_leave()) found = 0;
    }
    if (pid) *pid = found;
    return (uint32_t)found;
}
