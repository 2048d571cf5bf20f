/*
 * STAND-IN for Windows services (user32, gdi32, kernel32 and friends) that Peldera calls by P/Invoke and that do not exist
 * under Mono on Linux. Peldera.exe.config (src/App.config) sends only the entry points listed there to this library; each
 * answers as Windows does for the desktop this program runs on (the X display: its keyboard state, its keys as raw
 * input, its screen), or as Windows does when there is nothing to report.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <string.h>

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

/* Raw input. The X display's keyboard is the one keyboard here: each key going down or up on it (XInput2's raw key
 * events, which every keyboard of the display sends, xdotool's too) becomes a raw keyboard record, and WM_INPUT with
 * the record's handle is posted to the window registered for the keyboard (usage page 1, usage 6). Under Mono's X11
 * driver a window handle is its X window, and a ClientMessage of type "_SWF_PostMessageAtom" (hwnd, message, wParam,
 * lParam) sent to it becomes that message on the window's thread, as the driver's own PostMessage makes it. */
typedef struct { uint16_t page, usage; uint32_t flags; void *target; } rawinputdevice;
typedef struct { uint32_t type, size; void *device; uintptr_t wparam;
    uint16_t make, flags, reserved, vkey; uint32_t message, extra; } rawinput;   /* RAWINPUTHEADER + RAWKEYBOARD */
/* The leading fields of Xlib's XClientMessageEvent, XGenericEventCookie and XIRawEvent, and XIEventMask. */
typedef struct { int type; unsigned long serial; int send_event; void *display; unsigned long window, message_type;
    int format; long l[5]; } xclient;
typedef struct { int type; unsigned long serial; int send_event; void *display; int extension, evtype; unsigned int cookie;
    void *data; } xcookie;
typedef struct { int type; unsigned long serial; int send_event; void *display; int extension, evtype; unsigned long time;
    int deviceid, sourceid, detail; } xiraw;
typedef struct { int deviceid, mask_len; unsigned char *mask; } xieventmask;
#define RECORDS 64
#define X_KEYBOARD ((void *)0x10001)   /* the device handle of the X display's keyboard */
static rawinput records[RECORDS];       /* the latest records; record n (from 1) is records[n % RECORDS] */
static uintptr_t made;                  /* records made so far; a record's handle is its number */
static uintptr_t target;                /* the window registered for the keyboard (0: none) */
static pthread_mutex_t raw_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t raw_once = PTHREAD_ONCE_INIT;
static void *raw_dpy;                   /* the watcher's own connection, NULL when raw key events cannot be had */
static int xi_opcode;

/* The virtual key (MAPVK_VSC_TO_VK_EX) of each set-1 scan code without E0 (US layout, the keypad as with Num Lock off),
 * and the E0 keys: evdev code, scan code, virtual key. */
static const unsigned char plain_vk[0x59] = "\0\x1b" "1234567890" "\xbd\xbb\b\t" "QWERTYUIOP" "\xdb\xdd\r\xa2" "ASDFGHJKL"
    "\xba\xde\xc0\xa0\xdc" "ZXCVBNM" "\xbc\xbe\xbf\xa1\x6a\xa4 \x14" "\x70\x71\x72\x73\x74\x75\x76\x77\x78\x79"
    "\x90\x91\x24\x26\x21\x6d\x25\x0c\x27\x6b\x23\x28\x22\x2d\x2e\x2c\0\xe2\x7a\x7b";
static const unsigned char e0_keys[][3] = {
    {96, 0x1C, 0x0D}, {97, 0x1D, 0xA3}, {98, 0x35, 0x6F}, {99, 0x37, 0x2C}, {100, 0x38, 0xA5}, {102, 0x47, 0x24},
    {103, 0x48, 0x26}, {104, 0x49, 0x21}, {105, 0x4B, 0x25}, {106, 0x4D, 0x27}, {107, 0x4F, 0x23}, {108, 0x50, 0x28},
    {109, 0x51, 0x22}, {110, 0x52, 0x2D}, {111, 0x53, 0x2E}, {125, 0x5B, 0x5B}, {126, 0x5C, 0x5C}, {127, 0x5D, 0x5D}};

/* MapVirtualKey: MAPVK_VSC_TO_VK_EX (3) gives the virtual key of a scan code (E0 in the high byte) from the tables
 * above; other translations are not kept here (0, as Windows answers for a code it cannot translate). */
unsigned int MapVirtualKeyW(unsigned int code, unsigned int type)
{
    if (type != 3) return 0;
    if (code < sizeof plain_vk) return plain_vk[code];
    for (size_t i = 0; i < sizeof e0_keys / sizeof *e0_keys; i++) if (code == (0xE000u | e0_keys[i][1])) return e0_keys[i][2];
    return 0;
}

/* A key of the X keyboard (X keycode = evdev code + 8) went down or up: a record is made and WM_INPUT (0x00FF) posted
 * to the registered window. Evdev codes 1-88 are the set-1 scan codes, the E0 keys come from the table, a key with no
 * set-1 code is left out. VKey holds Shift, Ctrl and Alt in their generic form, as Windows gives them. */
static void key_event(int keycode, int up, unsigned long post_atom)
{
    int code = keycode - 8, scan = code >= 1 && code <= 0x58 ? code : 0, e0 = 0;
    for (size_t i = 0; !scan && i < sizeof e0_keys / sizeof *e0_keys; i++) if (e0_keys[i][0] == code) scan = e0_keys[i][1], e0 = 1;
    if (!scan) return;
    int vk = (int)MapVirtualKeyW((unsigned)scan | (e0 ? 0xE000u : 0), 3);
    if (vk >= 0xA0 && vk <= 0xA5) vk = 0x10 + (vk - 0xA0) / 2;
    pthread_mutex_lock(&raw_lock);
    uintptr_t window = target, n = window ? ++made : 0;
    if (n)
        records[n % RECORDS] = (rawinput){ 1, sizeof(rawinput), X_KEYBOARD, 1 /* RIM_INPUTSINK */, (uint16_t)scan,
            (uint16_t)(up | e0 << 1), 0, (uint16_t)vk, up ? 0x101u : 0x100u, 0 };
    pthread_mutex_unlock(&raw_lock);
    if (!n) return;
    xclient m = { 33 /* ClientMessage */, 0, 1, raw_dpy, window, post_atom, 32, { (long)window, 0x00FF, 1, (long)n, 0 } };
    long event[24] = { 0 };                                             /* the size of an XEvent */
    memcpy(event, &m, sizeof m);
    ((int (*)(void *, unsigned long, int, long, void *))x("XSendEvent"))(raw_dpy, window, 0, 0, event);
    ((int (*)(void *))x("XFlush"))(raw_dpy);
}

/* The watcher: its own connection to the X display, waiting for XInput2's raw key presses and releases of every
 * keyboard (XIAllMasterDevices), each handed to key_event. */
static void *watch(void *unused)
{
    (void)unused;
    unsigned long atom = ((intern_atom_fn)x("XInternAtom"))(raw_dpy, "_SWF_PostMessageAtom", 0);
    int (*next_event)(void *, void *) = (int (*)(void *, void *))x("XNextEvent");
    int (*get_data)(void *, xcookie *) = (int (*)(void *, xcookie *))x("XGetEventData");
    void (*free_data)(void *, xcookie *) = (void (*)(void *, xcookie *))x("XFreeEventData");
    for (long event[24];;)
    {
        xcookie *c = (xcookie *)event;
        next_event(raw_dpy, event);
        if (c->type != 35 /* GenericEvent */ || c->extension != xi_opcode || !get_data(raw_dpy, c)) continue;
        xiraw *r = c->data;
        if (r->evtype == 13 || r->evtype == 14) key_event(r->detail, r->evtype == 14, atom);   /* XI_RawKeyPress/Release */
        free_data(raw_dpy, c);
    }
    return NULL;
}

/* The raw-input source, started once: the connection, XInput 2.0, the raw key events of the root window, the watcher. */
static void raw_start(void)
{
    void *xi = dlopen("libXi.so.6", RTLD_NOW | RTLD_LOCAL);
    int (*query_version)(void *, int *, int *) = xi ? (int (*)(void *, int *, int *))dlsym(xi, "XIQueryVersion") : NULL;
    int (*select_events)(void *, unsigned long, xieventmask *, int) =
        xi ? (int (*)(void *, unsigned long, xieventmask *, int))dlsym(xi, "XISelectEvents") : NULL;
    open_display_fn open_display = (open_display_fn)x("XOpenDisplay");
    void *d = open_display && query_version && select_events ? open_display(NULL) : NULL;
    int event, error, major = 2, minor = 0;
    unsigned char mask[4] = { 0, 1 << 5 | 1 << 6 };                    /* XI_RawKeyPress (13), XI_RawKeyRelease (14) */
    xieventmask all = { 1 /* XIAllMasterDevices */, sizeof mask, mask };
    pthread_t thread;
    if (!d || !((int (*)(void *, const char *, int *, int *, int *))x("XQueryExtension"))(d, "XInputExtension", &xi_opcode, &event, &error)
        || query_version(d, &major, &minor) != 0) return;
    select_events(d, ((root_fn)x("XDefaultRootWindow"))(d), &all, 1);
    raw_dpy = d;
    if (pthread_create(&thread, NULL, watch, NULL) == 0) pthread_detach(thread); else raw_dpy = NULL;
}

/* RegisterRawInputDevices: succeeds (TRUE) when the X display's raw key events can be had, else fails (FALSE) as with
 * no raw-input source. The last registration of the keyboard (usage page 1, usage 6) names its target window;
 * RIDEV_REMOVE (1) takes it away. Other devices are registered with nothing to report. */
int RegisterRawInputDevices(const rawinputdevice *devices, unsigned int count, unsigned int size)
{
    pthread_once(&raw_once, raw_start);
    if (!raw_dpy) return 0;
    pthread_mutex_lock(&raw_lock);
    for (unsigned int i = 0; i < count; i++, devices = (const rawinputdevice *)((const char *)devices + size))
        if (devices->page == 1 && devices->usage == 6) target = devices->flags & 1 ? 0 : (uintptr_t)devices->target;
    pthread_mutex_unlock(&raw_lock);
    return 1;
}

/* GetRawInputData(RID_INPUT): with no buffer the size of the record (0 returned), else the record, header and
 * keyboard, its size returned; (UINT)-1 for another command or header size, a record no longer kept, or a buffer too
 * small (the size needed is then given). */
unsigned int GetRawInputData(void *raw, unsigned int command, void *data, unsigned int *size, unsigned int header)
{
    uintptr_t n = (uintptr_t)raw;
    unsigned int answer = (unsigned int)-1;
    if (command != 0x10000003 || header != offsetof(rawinput, make) || !size) return answer;
    pthread_mutex_lock(&raw_lock);
    if (n && n <= made && made - n < RECORDS)
    {
        if (data && *size >= sizeof(rawinput)) memcpy(data, &records[n % RECORDS], answer = sizeof(rawinput));
        else if (!data) answer = 0;
        *size = sizeof(rawinput);
    }
    pthread_mutex_unlock(&raw_lock);
    return answer;
}

/* GetRawInputDeviceInfo(RIDI_DEVICENAME), size in characters: the X keyboard is named as Windows names a HID keyboard,
 * by the path of its HID device with the keyboard interface class ({884b96c3-...}) after it; that device is the
 * stand-in device whose "keys" line says it types into the display (stubs/hid/peldera_hid.c's phid_keys), so the name
 * less its class is the path HidSharp gives that device, as on Windows. With none, a keyboard no board owns. With no
 * buffer the size needed (0 returned), else the name and its length; (UINT)-1 for another device or command, or a
 * buffer too small. */
void *peldera_hid_library(void);
unsigned int GetRawInputDeviceInfoW(void *device, unsigned int command, uint16_t *data, unsigned int *size)
{
    static void *hid;
    const char *(*keys)(void) = (hid || (hid = peldera_hid_library())) ? (const char *(*)(void))dlsym(hid, "phid_keys") : NULL;
    const char *path = keys ? keys() : NULL;
    char name[192];
    if (device != X_KEYBOARD || command != 0x20000007 || !size) return (unsigned int)-1;
    if (path) snprintf(name, sizeof name, "%s#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}", path);
    else snprintf(name, sizeof name, "\\\\?\\ROOT#KEYBOARD#0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}");
    unsigned int length = (unsigned int)strlen(name) + 1;
    if (!data) { *size = length; return 0; }
    if (*size < length) { *size = length; return (unsigned int)-1; }
    for (unsigned int i = 0; i < length; i++) data[i] = (uint16_t)(unsigned char)name[i];
    return length;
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
