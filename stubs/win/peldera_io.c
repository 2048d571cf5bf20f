/*
 * STAND-IN for the Windows HID I/O that Peldera's drivers reach by P/Invoke and that does not exist under Mono on Linux:
 * kernel32's CreateFile, DeviceIoControl (IOCTL_HID_SET_FEATURE / IOCTL_HID_GET_FEATURE), CancelIoEx and the event
 * calls around them, hid.dll's HidD_SetFeature, HidD_GetFeature, HidD_SetOutputReport, and cfgmgr32's
 * CM_Locate_DevNodeW and CM_Get_DevNode_PropertyW (a device's container id). Built into libpelderawin.so
 * with peldera_win.c; Peldera.exe.config (src/App.config) sends only these entry points here.
 *
 * The work is done through hidraw: the node of the device path HidSharp gives is opened, feature reports go through
 * the HIDIOCSFEATURE / HIDIOCGFEATURE ioctls, output reports through write. The stand-in keyboard's nodes
 * (stubs/hid/peldera_hid.c) exist only inside libpelderahid.so, so these calls go through its phid_* entries, which hand
 * every other path and descriptor on to libc; without that library beside this one, libc is called directly.
 * Failures answer with Windows error codes, which Mono hands to Marshal.GetLastWin32Error from errno.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <unistd.h>
#include <linux/hidraw.h>

#define IOCTL_HID_SET_FEATURE 0xB0191
#define IOCTL_HID_GET_FEATURE 0xB0192
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

static int (*h_open)(const char *, int, ...);
static int (*h_ioctl)(int, unsigned long, void *);
static ssize_t (*h_write)(int, const void *, size_t);
static int (*h_close)(int);
static void *(*u_from_syspath)(void *, const char *);
static const char *(*u_devnode)(void *);
static void *(*u_usb_parent)(void *, const char *, const char *);
static const char *(*u_syspath)(void *);
static void (*u_unref)(void *);
static void *udev;
static int sys_ioctl(int fd, unsigned long req, void *arg) { return ioctl(fd, req, arg); }
static void *sym(void *lib, const char *name, void *fallback) { void *f = lib ? dlsym(lib, name) : NULL; return f ? f : fallback; }

/* libpelderahid.so lies beside this library (both are copied next to Peldera.exe); HidSharp has loaded it already,
 * and dlopen hands back that same copy, whose devices HidSharp enumerated. Its udev entries, like HidSharp's own,
 * go on to the real libudev when it is not standing in. */
void *peldera_hid_library(void)
{
    Dl_info self;
    char path[4096] = "";
    if (dladdr((void *)peldera_hid_library, &self) && self.dli_fname) snprintf(path, sizeof path, "%s", self.dli_fname);
    char *slash = strrchr(path, '/');
    if (!slash) return NULL;
    snprintf(slash + 1, sizeof path - (size_t)(slash + 1 - path), "libpelderahid.so");
    return dlopen(path, RTLD_NOW);
}

static void bind(void)
{
    void *lib = peldera_hid_library();
    h_open = (int (*)(const char *, int, ...))sym(lib, "phid_open", (void *)open);
    h_ioctl = (int (*)(int, unsigned long, void *))sym(lib, "phid_ioctl", (void *)sys_ioctl);
    h_write = (ssize_t (*)(int, const void *, size_t))sym(lib, "phid_write", (void *)write);
    h_close = (int (*)(int))sym(lib, "phid_close", (void *)close);
    void *u = lib ? lib : dlopen("libudev.so.1", RTLD_NOW | RTLD_LOCAL);
    void *(*u_new)(void) = (void *(*)(void))sym(u, "udev_new", NULL);
    u_from_syspath = (void *(*)(void *, const char *))sym(u, "udev_device_new_from_syspath", NULL);
    u_devnode = (const char *(*)(void *))sym(u, "udev_device_get_devnode", NULL);
    u_unref = (void (*)(void *))sym(u, "udev_device_unref", NULL);
    u_usb_parent = (void *(*)(void *, const char *, const char *))sym(u, "udev_device_get_parent_with_subsystem_devtype", NULL);
    u_syspath = (const char *(*)(void *))sym(u, "udev_device_get_syspath", NULL);
    udev = u_new && u_from_syspath && u_devnode && u_unref ? u_new() : NULL;
}

/* Handles given out: a device's descriptor with its path, or an event (empty path). Mono closes a SafeFileHandle through
 * its own file table, which never sees these descriptors, so a device stays open and each CreateFile of its path hands
 * back the same handle while the node still answers. */
static struct { int used, fd; char path[256]; } handles[128];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static int fail(int code) { errno = code; return 0; }
static int win_error(int e) { return e == ENOENT ? 2 : e == EACCES || e == EPERM ? 5 : e == ENODEV ? 1167 : 31; }

static int add(int fd, const char *path)
{
    for (int i = 0; i < (int)(sizeof handles / sizeof handles[0]); i++)
        if (!handles[i].used) { handles[i].used = 1; handles[i].fd = fd; snprintf(handles[i].path, sizeof handles[i].path, "%s", path); return 1; }
    return 0;
}

/* The index of handle h when it is one of ours of that kind (device or event), else -1. */
static int find(void *h, int device)
{
    for (int i = 0; i < (int)(sizeof handles / sizeof handles[0]); i++)
        if (handles[i].used && (intptr_t)handles[i].fd == (intptr_t)h && !handles[i].path[0] == !device) return i;
    return -1;
}

static int device_fd(void *h)
{
    pthread_mutex_lock(&lock);
    int i = find(h, 1), fd = i < 0 ? -1 : handles[i].fd;
    pthread_mutex_unlock(&lock);
    return fd;
}

/* CreateFile of a HidSharp device path: on Linux that is the hidraw device's sysfs path, whose node udev names, as
 * HidSharp finds it; a node path itself is opened as given. */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    char path[256], node[256];
    size_t n = 0;
    for (; name && name[n] && n < sizeof path - 1; n++) { if (name[n] > 0x7F) break; path[n] = (char)name[n]; }
    if (!name || !n || name[n]) { errno = 2; return INVALID_HANDLE_VALUE; }   /* no such device path here */
    path[n] = 0;
    pthread_once(&once, bind);
    void *d = udev ? u_from_syspath(udev, path) : NULL;
    const char *dn = d ? u_devnode(d) : NULL;
    snprintf(node, sizeof node, "%s", dn ? dn : path);
    if (d) u_unref(d);
    struct hidraw_devinfo info;
    pthread_mutex_lock(&lock);
    int fd = -1;
    for (int i = 0; i < (int)(sizeof handles / sizeof handles[0]); i++)
        if (handles[i].used && !strcmp(handles[i].path, path)) {
            if (h_ioctl(handles[i].fd, HIDIOCGRAWINFO, &info) >= 0) fd = handles[i].fd;
            else { h_close(handles[i].fd); handles[i].used = 0; }   /* the device went away: open its node afresh */
            break;
        }
    if (fd < 0 && (fd = h_open(node, O_RDWR | O_CLOEXEC)) >= 0 && !add(fd, path)) { h_close(fd); fd = -1; errno = EMFILE; }
    int e = errno;
    pthread_mutex_unlock(&lock);
    if (fd < 0) { errno = win_error(e); return INVALID_HANDLE_VALUE; }
    return (void *)(intptr_t)fd;
}

/* Each request completes before the call returns (TRUE), so the caller's overlapped pending path (ERROR_IO_PENDING,
 * WaitForSingleObject, GetOverlappedResult) is never taken. */
int DeviceIoControl(void *h, uint32_t code, void *in, uint32_t in_len, void *out, uint32_t out_len, uint32_t *returned,
                    void *overlapped)
{
    (void)overlapped;
    int fd = device_fd(h), n;
    if (fd < 0) return fail(6);   /* ERROR_INVALID_HANDLE */
    if (code == IOCTL_HID_SET_FEATURE && in_len) n = h_ioctl(fd, HIDIOCSFEATURE(in_len), in);
    else if (code == IOCTL_HID_GET_FEATURE && out_len) {
        if (in && in_len && in != out) *(uint8_t *)out = *(uint8_t *)in;   /* the report id asked for */
        n = h_ioctl(fd, HIDIOCGFEATURE(out_len), out);
    }
    else return fail(1);          /* ERROR_INVALID_FUNCTION */
    if (n < 0) return fail(win_error(errno));
    if (returned) *returned = code == IOCTL_HID_GET_FEATURE ? (uint32_t)n : 0;
    return 1;
}

/* No request of this stand-in is ever pending, so there is nothing to cancel: ERROR_NOT_FOUND, as Windows answers. */
int CancelIoEx(void *h, void *overlapped) { (void)overlapped; return fail(device_fd(h) < 0 ? 6 : 1168); }

int HidD_SetFeature(void *h, void *report, uint32_t len)
{
    int fd = device_fd(h);
    if (fd < 0) return fail(6);
    return h_ioctl(fd, HIDIOCSFEATURE(len), report) < 0 ? fail(win_error(errno)) : 1;
}

int HidD_GetFeature(void *h, void *report, uint32_t len)
{
    int fd = device_fd(h);
    if (fd < 0) return fail(6);
    return h_ioctl(fd, HIDIOCGFEATURE(len), report) < 0 ? fail(win_error(errno)) : 1;
}

int HidD_SetOutputReport(void *h, const void *report, uint32_t len)
{
    int fd = device_fd(h);
    if (fd < 0) return fail(6);
    return h_write(fd, report, len) != (ssize_t)len ? fail(win_error(errno)) : 1;
}

/* Events: an eventfd each, signalled while it holds a count. Only unnamed events are asked for. */
void *CreateEventW(void *security, int manual_reset, int initial_state, const void *name)
{
    (void)security; (void)manual_reset; (void)name;
    int fd = eventfd(initial_state ? 1 : 0, EFD_CLOEXEC | EFD_NONBLOCK);
    if (fd < 0) { errno = 1450; return NULL; }   /* ERROR_NO_SYSTEM_RESOURCES */
    pthread_mutex_lock(&lock);
    int ok = add(fd, "");
    pthread_mutex_unlock(&lock);
    if (!ok) { close(fd); errno = 1450; return NULL; }
    return (void *)(intptr_t)fd;
}

int ResetEvent(void *h)
{
    uint64_t count;
    pthread_mutex_lock(&lock);
    int i = find(h, 0);
    if (i >= 0) (void)!read(handles[i].fd, &count, sizeof count);
    pthread_mutex_unlock(&lock);
    return i < 0 ? fail(6) : 1;
}

/* CloseHandle closes the events made here; any other handle is not one this stand-in knows (ERROR_INVALID_HANDLE). */
int CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    int i = find(h, 0);
    if (i >= 0) { close(handles[i].fd); handles[i].used = 0; }
    pthread_mutex_unlock(&lock);
    return i < 0 ? fail(6) : 1;
}

/* Configuration manager (cfgmgr32). Here a device's instance id is its udev sysfs path (HidSharp's device path);
 * located devices are numbered from 1 (their DEVINST). Answers are CONFIGRET codes. */
static char located[64][256];
static int nlocated;

/* CM_Locate_DevNodeW: the DEVINST of a device present now, CR_NO_SUCH_DEVNODE (0x0D) for one that is not. */
int CM_Locate_DevNodeW(uint32_t *inst, const uint16_t *id, uint32_t flags)
{
    (void)flags;
    char path[256];
    size_t n = 0;
    for (; id && id[n] && n < sizeof path - 1; n++) { if (id[n] > 0x7F) break; path[n] = (char)id[n]; }
    if (!id || !n || id[n]) return 0x0D;
    path[n] = 0;
    pthread_once(&once, bind);
    void *d = udev ? u_from_syspath(udev, path) : NULL;
    if (!d) return 0x0D;
    u_unref(d);
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < nlocated && strcmp(located[i], path)) i++;
    if (i == nlocated && nlocated < 64) snprintf(located[nlocated++], sizeof located[0], "%s", path);
    pthread_mutex_unlock(&lock);
    if (i == 64) return 0x03;   /* CR_OUT_OF_MEMORY */
    *inst = (uint32_t)i + 1;
    return 0;
}

/* CM_Get_DevNode_PropertyW(DEVPKEY_Device_ContainerId): the container of a device is its USB device (udev's usb_device
 * parent), so all interfaces of one USB device share it: a GUID made from that parent's path (two 64-bit FNV-1a hashes).
 * Type DEVPROP_TYPE_GUID (0x0D), 16 bytes; CR_BUFFER_SMALL (0x1A) with the size needed; CR_NO_SUCH_VALUE (0x25) for
 * another property or a device with no USB device above it; CR_INVALID_DEVNODE (0x05) for an unknown DEVINST,
 * CR_NO_SUCH_DEVNODE for a device gone. */
int CM_Get_DevNode_PropertyW(uint32_t inst, const uint8_t *key, uint32_t *type, uint8_t *buffer, uint32_t *size, uint32_t flags)
{
    static const uint8_t container[20] = { 0x06, 0xd2, 0x7e, 0x8c, 0x8a, 0x3f, 0x27, 0x48, 0xb3, 0xab, 0xae, 0x9e, 0x1f, 0xae,
                                           0xfc, 0x6c, 2, 0, 0, 0 };   /* {8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c}, 2 */
    (void)flags;
    char path[256];
    pthread_mutex_lock(&lock);
    int known = inst >= 1 && (int)inst <= nlocated;
    if (known) snprintf(path, sizeof path, "%s", located[inst - 1]);
    pthread_mutex_unlock(&lock);
    if (!known) return 0x05;
    if (!key || !size || memcmp(key, container, sizeof container)) return 0x25;
    pthread_once(&once, bind);
    void *d = udev ? u_from_syspath(udev, path) : NULL;
    if (!d) return 0x0D;
    void *usb = u_usb_parent ? u_usb_parent(d, "usb", "usb_device") : NULL;
    const char *p = usb && u_syspath ? u_syspath(usb) : NULL;
    uint64_t id[2] = { 0xcbf29ce484222325ull, 0x84222325cbf29ce4ull };
    for (int k = 0; p && k < 2; k++) for (const char *c = p; *c; c++) id[k] = (id[k] ^ (uint8_t)*c) * 0x100000001b3ull;
    u_unref(d);
    if (!p) return 0x25;
    if (type) *type = 0x0D;
    if (!buffer || *size < sizeof id) { *size = sizeof id; return 0x1A; }
    memcpy(buffer, id, sizeof id);
    *size = sizeof id;
    return 0;
}
