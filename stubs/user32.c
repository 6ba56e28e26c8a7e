/* Stand-in for the two user32.dll calls SollaBexFrm makes (GetForegroundWindow and
   GetWindowThreadProcessId), on X11. Mono finds DllImport("user32.dll") in libuser32.so beside
   the exe. The foreground window is the one that has the X input focus; its process is the one of
   the X client that owns it, asked of the X-Resource extension. X knows no threads: the thread id
   returned is the owner's pid, which is its main thread's id on Linux.
   Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXRes */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

void *GetForegroundWindow(void)
{
    Display *display = XOpenDisplay(NULL);
    Window focus = None;
    int revert;
    if (!display)
        return 0;
    XGetInputFocus(display, &focus, &revert);
    XCloseDisplay(display);
    return focus == None || focus == PointerRoot ? 0 : (void *)(uintptr_t)focus;
}

int GetWindowThreadProcessId(void *handle, int *processId)
{
    Display *display = XOpenDisplay(NULL);
    XResClientIdSpec spec = { (XID)(uintptr_t)handle, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    int pid = 0;
    if (!display)
        return 0;
    if (handle && XResQueryClientIds(display, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count && pid <= 0; i++)
            pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    XCloseDisplay(display);
    if (pid < 0)
        pid = 0;
    if (processId)
        *processId = pid;
    return pid;
}
