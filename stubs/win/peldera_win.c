/*
 * STAND-IN for Windows services (user32, kernel32 and friends) that Peldera calls by P/Invoke and that do not exist under
 * Mono on Linux. Peldera.exe.config (src/App.config) sends only the entry points listed there to this library; each
 * answers as Windows does for the desktop this program runs on, or as Windows does when there is nothing to report.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stddef.h>

typedef void *(*open_display_fn)(const char *);
typedef unsigned long (*intern_atom_fn)(void *, const char *, int);
typedef unsigned long (*selection_owner_fn)(void *, unsigned long);

static int same(const uint16_t *w, const char *a)
{
    if (!w) return 0;
    while (*a && *w == (uint16_t)(unsigned char)*a) { w++; a++; }
    return *w == 0 && *a == 0;
}

/* The window of the system tray: on X11 the owner of the _NET_SYSTEM_TRAY_S0 selection, where NotifyIcon docks. */
static uintptr_t tray_window(void)
{
    static void *x11, *dpy;
    if (!x11) x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    if (!x11) return 0;
    open_display_fn open_display = (open_display_fn)dlsym(x11, "XOpenDisplay");
    intern_atom_fn intern_atom = (intern_atom_fn)dlsym(x11, "XInternAtom");
    selection_owner_fn owner = (selection_owner_fn)dlsym(x11, "XGetSelectionOwner");
    if (!open_display || !intern_atom || !owner) return 0;
    if (!dpy) dpy = open_display(NULL);
    if (!dpy) return 0;
    return (uintptr_t)owner(dpy, intern_atom(dpy, "_NET_SYSTEM_TRAY_S0", 0));
}

/* FindWindow(class, title): the taskbar ("Shell_TrayWnd") is the system tray's window; no other window of another
 * program is known here, so every other search finds none (NULL), as Windows answers when no window matches. */
void *FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    (void)title;
    if (same(cls, "Shell_TrayWnd")) return (void *)tray_window();
    return NULL;
}
void *FindWindow(const uint16_t *cls, const uint16_t *title) { return FindWindowW(cls, title); }

/* RegisterRawInputDevices: there is no raw-input source on this desktop, so registration fails (FALSE); the
 * callers' own failure path runs. */
int RegisterRawInputDevices(const void *devices, unsigned int count, unsigned int size)
{
    (void)devices; (void)count; (void)size;
    return 0;
}

/* GetKeyState / GetAsyncKeyState: no key of a Windows keyboard is down or toggled here (0). */
short GetKeyState(int vk) { (void)vk; return 0; }
short GetAsyncKeyState(int vk) { (void)vk; return 0; }

/* CreateWaitableTimerExW (kernel32): no high-resolution waitable timer is had here, so none is made (NULL), as
 * Windows answers when a timer cannot be created; the callers then wait by their own fallback. */
void *CreateWaitableTimerExW(const void *attributes, const uint16_t *name, unsigned int flags, unsigned int access)
{
    (void)attributes; (void)name; (void)flags; (void)access;
    return NULL;
}
