/*
 * STAND-IN for Windows services (user32, gdi32, kernel32 and friends) that Peldera calls by P/Invoke and that do not exist
 * under Mono on Linux. Peldera.exe.config (src/App.config) sends only the entry points listed there to this library; each
 * answers as Windows does for the desktop this program runs on (the X display: its keyboard state, its screen), or as
 * Windows does when there is nothing to report.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stddef.h>

typedef void *(*open_display_fn)(const char *);
typedef unsigned long (*intern_atom_fn)(void *, const char *, int);
typedef unsigned long (*selection_owner_fn)(void *, unsigned long);
typedef unsigned char (*keycode_fn)(void *, unsigned long);
typedef int (*keymap_fn)(void *, char[32]);
typedef int (*named_indicator_fn)(void *, unsigned long, int *, int *, void *, int *);
typedef unsigned long (*root_fn)(void *);
/* The leading fields of Xlib's XImage, as XGetImage hands it out. */
typedef struct { int width, height, xoffset, format; char *data; int byte_order, bitmap_unit, bitmap_bit_order,
    bitmap_pad, depth, bytes_per_line, bits_per_pixel; unsigned long red_mask, green_mask, blue_mask; } ximage;
typedef ximage *(*get_image_fn)(void *, unsigned long, int, int, unsigned int, unsigned int, unsigned long, int);
typedef int (*destroy_image_fn)(ximage *);

/* One connection to the X display serves every thread, one call at a time. */
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static void *x11, *dpy;

/* A function of libX11 (NULL when the library is missing). */
static void *x(const char *name)
{
    if (!x11) x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    return x11 ? dlsym(x11, name) : NULL;
}

/* The X display this program runs on, opened on first use; the caller holds x_lock. */
static void *display(void)
{
    open_display_fn open_display = (open_display_fn)x("XOpenDisplay");
    if (!dpy && open_display) dpy = open_display(NULL);
    return dpy;
}

static int same(const uint16_t *w, const char *a)
{
    if (!w) return 0;
    while (*a && *w == (uint16_t)(unsigned char)*a) { w++; a++; }
    return *w == 0 && *a == 0;
}

/* The window of the system tray: on X11 the owner of the _NET_SYSTEM_TRAY_S0 selection, where NotifyIcon docks. */
static uintptr_t tray_window(void)
{
    intern_atom_fn intern_atom = (intern_atom_fn)x("XInternAtom");
    selection_owner_fn owner = (selection_owner_fn)x("XGetSelectionOwner");
    uintptr_t w = 0;
    pthread_mutex_lock(&x_lock);
    if (intern_atom && owner && display()) w = owner(dpy, intern_atom(dpy, "_NET_SYSTEM_TRAY_S0", 0));
    pthread_mutex_unlock(&x_lock);
    return w;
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

/* The X keysym of a Windows virtual key (0 when the key has none here). */
static unsigned long keysym_of(int vk)
{
    static const uint16_t named[][2] = {
        {8, 0xFF08}, {9, 0xFF09}, {13, 0xFF0D}, {19, 0xFF13}, {20, 0xFFE5}, {27, 0xFF1B}, {32, ' '}, {33, 0xFF55},
        {34, 0xFF56}, {35, 0xFF57}, {36, 0xFF50}, {37, 0xFF51}, {38, 0xFF52}, {39, 0xFF53}, {40, 0xFF54}, {44, 0xFF61},
        {45, 0xFF63}, {46, 0xFFFF}, {0x5B, 0xFFEB}, {0x5C, 0xFFEC}, {0x5D, 0xFF67}, {0x6A, 0xFFAA}, {0x6B, 0xFFAB},
        {0x6C, 0xFFAC}, {0x6D, 0xFFAD}, {0x6E, 0xFFAE}, {0x6F, 0xFFAF}, {0x90, 0xFF7F}, {0x91, 0xFF14}, {0xA0, 0xFFE1},
        {0xA1, 0xFFE2}, {0xA2, 0xFFE3}, {0xA3, 0xFFE4}, {0xA4, 0xFFE9}, {0xA5, 0xFFEA}, {0xBA, ';'}, {0xBB, '='},
        {0xBC, ','}, {0xBD, '-'}, {0xBE, '.'}, {0xBF, '/'}, {0xC0, '`'}, {0xDB, '['}, {0xDC, '\\'}, {0xDD, ']'},
        {0xDE, '\''}, {0xE2, '<'}};
    if (vk >= '0' && vk <= '9') return vk;
    if (vk >= 'A' && vk <= 'Z') return vk + 32;               /* X names a letter key by its small letter */
    if (vk >= 0x60 && vk <= 0x69) return 0xFFB0 + vk - 0x60;   /* numeric keypad 0-9 */
    if (vk >= 0x70 && vk <= 0x87) return 0xFFBE + vk - 0x70;   /* F1-F24 */
    for (size_t i = 0; i < sizeof named / sizeof *named; i++) if (named[i][0] == vk) return named[i][1];
    return 0;
}

/* Whether the key of a virtual key is down on the X display's keyboard now (XQueryKeymap); the generic Shift, Ctrl and
 * Alt are down when either side is. */
static int key_down(int vk)
{
    if (vk >= 16 && vk <= 18) return key_down(0xA0 + 2 * (vk - 16)) || key_down(0xA1 + 2 * (vk - 16));
    keycode_fn keycode = (keycode_fn)x("XKeysymToKeycode");
    keymap_fn keymap = (keymap_fn)x("XQueryKeymap");
    unsigned long ks = keysym_of(vk);
    char keys[32];
    int down = 0;
    pthread_mutex_lock(&x_lock);
    if (ks && keycode && keymap && display())
    {
        unsigned char code = keycode(dpy, ks);
        down = code && keymap(dpy, keys) && (keys[code / 8] >> (code % 8) & 1);
    }
    pthread_mutex_unlock(&x_lock);
    return down;
}

/* GetAsyncKeyState: the high bit is set while the key is down on the X display's keyboard. */
short GetAsyncKeyState(int vk) { return key_down(vk) ? (short)0x8000 : 0; }

/* GetKeyState: the high bit as GetAsyncKeyState; the low bit is the toggle of Caps, Num and Scroll Lock, read from the
 * X keyboard's indicator of that name (other keys' toggles are not kept here). */
short GetKeyState(int vk)
{
    const char *name = vk == 20 ? "Caps Lock" : vk == 144 ? "Num Lock" : vk == 145 ? "Scroll Lock" : NULL;
    intern_atom_fn intern_atom = (intern_atom_fn)x("XInternAtom");
    named_indicator_fn indicator = (named_indicator_fn)x("XkbGetNamedIndicator");
    int on = 0;
    pthread_mutex_lock(&x_lock);
    if (name && intern_atom && indicator && display() && !indicator(dpy, intern_atom(dpy, name, 0), NULL, &on, NULL, NULL))
        on = 0;
    pthread_mutex_unlock(&x_lock);
    return (short)((key_down(vk) ? 0x8000 : 0) | (on ? 1 : 0));
}

/* GetDC: the device context of the whole screen (hwnd NULL) is the X display's root window; a window's own context
 * is not had here (NULL). ReleaseDC lets it go (1). */
void *GetDC(void *hwnd)
{
    root_fn root = (root_fn)x("XDefaultRootWindow");
    void *dc = NULL;
    pthread_mutex_lock(&x_lock);
    if (!hwnd && root && display()) dc = (void *)root(dpy);
    pthread_mutex_unlock(&x_lock);
    return dc;
}
int ReleaseDC(void *hwnd, void *dc) { (void)hwnd; return dc != NULL; }

/* SetWindowDisplayAffinity: every window on the X display can be captured, so WDA_NONE (0) holds (TRUE); keeping a
 * window out of a capture cannot be had (FALSE). */
int SetWindowDisplayAffinity(void *hwnd, unsigned int affinity) { (void)hwnd; return affinity == 0; }

/* SetStretchBltMode: StretchBlt here stretches by COLORONCOLOR (3), deleting or repeating whole rows and columns; that
 * mode is the one a context is in (answered as the previous one), and another is refused (0). */
int SetStretchBltMode(void *dc, int mode) { (void)dc; return mode == 3 ? 3 : 0; }

/* The leading fields of libgdiplus' graphics object, which Mono's Graphics.GetHdc hands out as the device context:
 * backend 0 draws through a cairo context. */
typedef struct { int backend; void *cairo; } gdip_graphics;

/* StretchBlt(SRCCOPY) from the screen's context (GetDC(NULL)) into a context of Graphics.GetHdc: the rectangle of the
 * X screen is read (XGetImage, 24-bit colour) and written, stretched, into the pixels of the image the graphics draws
 * on, opaque. FALSE when the source, the target or the raster operation is another. */
int StretchBlt(void *dst, int x0, int y0, int w, int h, void *src, int sx, int sy, int sw, int sh, unsigned int rop)
{
    static void *cairo;
    if (!cairo) cairo = dlopen("libcairo.so.2", RTLD_NOW | RTLD_LOCAL);
    gdip_graphics *g = dst;
    if (!cairo || !g || g->backend != 0 || !src || rop != 0x00CC0020 || w <= 0 || h <= 0 || sw <= 0 || sh <= 0) return 0;
    void *surface = ((void *(*)(void *))dlsym(cairo, "cairo_get_target"))(g->cairo);
    ((void (*)(void *))dlsym(cairo, "cairo_surface_flush"))(surface);
    uint8_t *pixels = ((uint8_t *(*)(void *))dlsym(cairo, "cairo_image_surface_get_data"))(surface);
    int width = ((int (*)(void *))dlsym(cairo, "cairo_image_surface_get_width"))(surface);
    int height = ((int (*)(void *))dlsym(cairo, "cairo_image_surface_get_height"))(surface);
    int stride = ((int (*)(void *))dlsym(cairo, "cairo_image_surface_get_stride"))(surface);
    get_image_fn get_image = (get_image_fn)x("XGetImage");
    destroy_image_fn destroy_image = (destroy_image_fn)x("XDestroyImage");
    ximage *img = NULL;
    pthread_mutex_lock(&x_lock);
    if (pixels && get_image && destroy_image && display()) img = get_image(dpy, (uintptr_t)src, sx, sy, sw, sh, ~0UL, 2);
    pthread_mutex_unlock(&x_lock);
    if (!img) return 0;
    int ok = img->bits_per_pixel == 32 && img->red_mask == 0xFF0000 && img->green_mask == 0xFF00 && img->blue_mask == 0xFF;
    for (int y = 0; ok && y < h; y++)
        for (int i = 0; i < w; i++)
            if (x0 + i >= 0 && x0 + i < width && y0 + y >= 0 && y0 + y < height)
                ((uint32_t *)(pixels + (y0 + y) * stride))[x0 + i] = 0xFF000000u |
                    ((uint32_t *)(img->data + (size_t)(y * sh / h) * img->bytes_per_line))[i * sw / w];
    destroy_image(img);
    ((void (*)(void *))dlsym(cairo, "cairo_surface_mark_dirty"))(surface);
    return ok;
}

/* CreateWaitableTimerExW (kernel32): no high-resolution waitable timer is had here, so none is made (NULL), as
 * Windows answers when a timer cannot be created; the callers then wait by their own fallback. */
void *CreateWaitableTimerExW(const void *attributes, const uint16_t *name, unsigned int flags, unsigned int access)
{
    (void)attributes; (void)name; (void)flags; (void)access;
    return NULL;
}
