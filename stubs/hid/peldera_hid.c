/*
 * STAND-IN KEYBOARD: virtual HID devices for HidSharp under Mono. No keyboard exists on this machine; this small
 * library stands in for one or more, so that the program's own device code (Present, MakeLink, its links) runs.
 *
 * HidSharp.dll.config (beside HidSharp.dll) sends HidSharp's libudev.so.1 calls here, and renames its libc calls
 * open/close/read/write/poll/ioctl/eventfd to phid_*; nothing else in the process is touched.
 *
 * PELDERA_HID_DEVICES names a plain file, one device a line:   VID PID DESCRIPTOR_HEX PRODUCT NAME ...
 *   (VID and PID in hex, the HID report descriptor in hex, the rest of the line is the product name; # starts a comment)
 * Lines under a device give its answers; every answer comes from this file:
 *   reply PREFIX_HEX REPORT_HEX  an output or feature report starting with PREFIX queues REPORT (the whole input
 *                                report) and a feature read of REPORT's first byte (its id) returns REPORT; every
 *                                matching rule answers, in file order
 *   echo                         every output report no reply answers comes back as an input report
 *   feature REPORT_HEX           a feature read of REPORT's first byte (its id) returns REPORT until that report
 *                                is written or replied (the report the device holds before any write)
 *   interface N                  the node's path carries "&mi_NN#" (N in two digits), as a Windows HID path does
 *   keys                         this device is the keyboard that types into the X display: phid_keys gives its node's
 *                                path to libpelderawin.so, which names the raw-input keyboard after it
 *   Reports are the bytes on the node, as the log shows them: a written report starts with its report id (00 on a
 *   device without report ids), an input report of such a device carries none. Spaces may stand between REPORT's bytes.
 * Lines of one VID and PID are the interfaces of one USB device: their nodes share its usb_device parent (the first
 * such line's product name and serial). A node's path carries "vid_VVVV&pid_PPPP#" (with "&mi_NN" when its interface
 * is given), as a Windows HID path does.
 * With the variable unset, every udev call goes on to the real libudev.so.1 and every libc call to libc: the run is
 * an ordinary one.
 * PELDERA_HID_LOG names the log file (default: the devices file + ".log"). Every output and feature report the
 * program sends is appended to it: "<devnode> <vid>:<pid> output|feature <hex bytes>".
 * A feature read returns the last feature report written (or replied, or preset) with that report id, else zeros. The
 * node is readable while input reports are queued for it (each open node has its own queue, as with hidraw).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <unistd.h>
#include <linux/hidraw.h>
#include <pthread.h>

#define MAX_DEVICES 32
#define MAX_OPEN 64
#define MAX_RULES 128
#define MAX_QUEUE 32
#define MAX_REPORT 256

typedef struct dev {
    int kind;                     /* 1 = hidraw node, 2 = its usb_device parent */
    struct dev *parent;
    int index, vid, pid;
    char product[128], serial[32], syspath[128], devnode[64], vidhex[8], pidhex[8];
    unsigned char desc[HID_MAX_DESCRIPTOR_SIZE];
    int desclen;
    unsigned char feature[256][256]; /* last feature report written, by report id */
    int featurelen[256];
    int echo, mi;                 /* mi: interface number, -1 when none is given */
} dev;

typedef struct rule { dev *d; unsigned char when[MAX_REPORT], reply[MAX_REPORT]; int whenlen, replylen; } rule;

typedef struct entry { const char *name; struct entry *next; } entry;

static dev devices[MAX_DEVICES], parents[MAX_DEVICES];
static entry entries[MAX_DEVICES];
static int ndevices = -1;         /* -1: not read yet, -2: variable unset (pass through) */
static struct { int fd; dev *d; unsigned char q[MAX_QUEUE][MAX_REPORT]; int qlen[MAX_QUEUE], head, count; } opened[MAX_OPEN];
static rule rules[MAX_RULES];
static int nrules;
static char logpath[512];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int fake_udev;             /* handles we give out when standing in */
static dev *keys;                 /* the device with the "keys" line */

static int hexval(int c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }

/* hex bytes, spaces between them allowed; stops at anything else */
static int unhex(const char *s, unsigned char *out, int max)
{
    int n = 0;
    for (; *s && n < max; s++) {
        if (*s == ' ' || *s == '\t') continue;
        if (hexval(s[0]) < 0 || hexval(s[1]) < 0) break;
        out[n++] = (unsigned char)(hexval(s[0]) * 16 + hexval(s[1])); s++;
    }
    return n;
}

/* the node's sysfs path, under its USB device, carrying its VID, PID and interface as a Windows HID path does */
static void place(dev *d)
{
    char mi[16] = "";
    if (d->mi >= 0) snprintf(mi, sizeof mi, "&mi_%02d", d->mi);
    snprintf(d->syspath, sizeof d->syspath, "%s/vid_%04x&pid_%04x%s#/hidraw/hidraw%d", d->parent->syspath, d->vid, d->pid, mi, d->index);
}

static void load(void)
{
    if (ndevices != -1) return;
    const char *path = getenv("PELDERA_HID_DEVICES");
    if (!path || !*path) { ndevices = -2; return; }
    const char *lp = getenv("PELDERA_HID_LOG");
    snprintf(logpath, sizeof logpath, "%s", lp && *lp ? lp : path);
    if (!(lp && *lp)) strncat(logpath, ".log", sizeof logpath - strlen(logpath) - 1);
    ndevices = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    char line[4096];
    while (ndevices < MAX_DEVICES && fgets(line, sizeof line, f)) {
        char *p = line; while (*p == ' ' || *p == '\t') p++;
        if (*p == '#' || *p == '\n' || !*p) continue;
        unsigned vid, pid; int used = 0;
        char word[16], when[2 * MAX_REPORT + 1];
        if (sscanf(p, "%15s %n", word, &used) == 1 && (!strcmp(word, "reply") || !strcmp(word, "echo") || !strcmp(word, "interface") || !strcmp(word, "keys") || !strcmp(word, "feature"))) {
            if (!ndevices) continue;
            dev *d = &devices[ndevices - 1]; int n = 0;
            if (!strcmp(word, "echo")) d->echo = 1;
            else if (!strcmp(word, "keys")) keys = d;
            else if (!strcmp(word, "interface") && sscanf(p + used, "%d", &d->mi) == 1) place(d);
            else if (!strcmp(word, "feature")) {
                unsigned char b[MAX_REPORT]; int len = unhex(p + used, b, MAX_REPORT);
                if (len) { memcpy(d->feature[b[0]], b, (size_t)len); d->featurelen[b[0]] = len; }
            }
            else if (!strcmp(word, "reply") && nrules < MAX_RULES && sscanf(p + used, "%512s %n", when, &n) == 1) {
                rule *r = &rules[nrules++]; r->d = d;
                r->whenlen = unhex(when, r->when, MAX_REPORT);
                r->replylen = unhex(p + used + n, r->reply, MAX_REPORT);
            }
            continue;
        }
        used = 0;
        char hex[2 * HID_MAX_DESCRIPTOR_SIZE + 1];
        if (sscanf(p, "%x %x %8192s %n", &vid, &pid, hex, &used) < 3) continue;
        dev *d = &devices[ndevices], *u = &parents[ndevices];
        memset(d, 0, sizeof *d); memset(u, 0, sizeof *u);
        for (int i = 0; i < ndevices; i++) if (devices[i].vid == (int)vid && devices[i].pid == (int)pid) { u = devices[i].parent; break; }
        d->kind = 1; d->parent = u; d->index = ndevices; d->mi = -1;
        d->vid = (int)vid; d->pid = (int)pid;
        d->desclen = unhex(hex, d->desc, HID_MAX_DESCRIPTOR_SIZE);
        char *name = p + used; name[strcspn(name, "\r\n")] = 0;
        if (u == &parents[ndevices]) {
            u->kind = 2; u->index = ndevices; u->vid = (int)vid; u->pid = (int)pid;
            snprintf(u->product, sizeof u->product, "%s", *name ? name : "Stand-in keyboard");
            snprintf(u->serial, sizeof u->serial, "STANDIN%04d", ndevices);
            snprintf(u->vidhex, sizeof u->vidhex, "%04x", vid); snprintf(u->pidhex, sizeof u->pidhex, "%04x", pid);
            snprintf(u->syspath, sizeof u->syspath, "/sys/devices/peldera-standin/usb%d", ndevices);
        }
        place(d);
        snprintf(d->devnode, sizeof d->devnode, "/dev/peldera-standin-hidraw%d", ndevices);
        entries[ndevices].name = d->syspath;
        if (ndevices > 0) entries[ndevices - 1].next = &entries[ndevices];
        ndevices++;
    }
    fclose(f);
}

static int standing_in(void) { load(); return ndevices >= 0; }

/* The device whose keyboard types into the X display (its "keys" line): its node's path (HidSharp's device path), NULL
 * when no device has that line. */
const char *phid_keys(void) { return standing_in() && keys ? keys->syspath : NULL; }

/* ---------- the real libudev, for an ordinary run ---------- */
static void *real(const char *name)
{
    static void *h;
    if (!h) h = dlopen("libudev.so.1", RTLD_NOW | RTLD_LOCAL);
    return h ? dlsym(h, name) : NULL;
}
#define PASS(ret, name, ...) do { ret (*fn)() = (ret (*)())real(#name); return fn ? fn(__VA_ARGS__) : (ret)0; } while (0)
#define PASSV(name, ...) do { void (*fn)() = (void (*)())real(#name); if (fn) fn(__VA_ARGS__); return; } while (0)

static dev *bysyspath(const char *p)
{
    for (int i = 0; i < ndevices; i++) {
        if (!strcmp(devices[i].syspath, p)) return &devices[i];
        if (!strcmp(parents[i].syspath, p)) return &parents[i];
    }
    return NULL;
}

void *udev_new(void) { if (standing_in()) return &fake_udev; PASS(void *, udev_new); }
void *udev_ref(void *u) { if (standing_in()) return u; PASS(void *, udev_ref, u); }
void udev_unref(void *u) { if (standing_in()) return; PASSV(udev_unref, u); }

/* hot-plug: the stand-in's devices never come or go, so the monitor's fd never becomes readable */
void *udev_monitor_new_from_netlink(void *u, const char *name) { if (standing_in()) return &fake_udev; PASS(void *, udev_monitor_new_from_netlink, u, name); }
void udev_monitor_unref(void *m) { if (standing_in()) return; PASSV(udev_monitor_unref, m); }
int udev_monitor_filter_add_match_subsystem_devtype(void *m, const char *s, const char *t) { if (standing_in()) return 0; PASS(int, udev_monitor_filter_add_match_subsystem_devtype, m, s, t); }
int udev_monitor_enable_receiving(void *m) { if (standing_in()) return 0; PASS(int, udev_monitor_enable_receiving, m); }
int udev_monitor_get_fd(void *m) { static int fd = -1; if (standing_in()) { if (fd < 0) fd = eventfd(0, EFD_NONBLOCK); return fd; } PASS(int, udev_monitor_get_fd, m); }
void *udev_monitor_receive_device(void *m) { if (standing_in()) return NULL; PASS(void *, udev_monitor_receive_device, m); }

void *udev_enumerate_new(void *u) { if (standing_in()) return &entries; PASS(void *, udev_enumerate_new, u); }
void *udev_enumerate_ref(void *e) { if (standing_in()) return e; PASS(void *, udev_enumerate_ref, e); }
void udev_enumerate_unref(void *e) { if (standing_in()) return; PASSV(udev_enumerate_unref, e); }
int udev_enumerate_add_match_parent(void *e, void *d) { if (standing_in()) return 0; PASS(int, udev_enumerate_add_match_parent, e, d); }
int udev_enumerate_add_match_subsystem(void *e, const char *s) { if (standing_in()) return 0; PASS(int, udev_enumerate_add_match_subsystem, e, s); }
int udev_enumerate_scan_devices(void *e) { if (standing_in()) return 0; PASS(int, udev_enumerate_scan_devices, e); }
void *udev_enumerate_get_list_entry(void *e) { if (standing_in()) return ndevices > 0 ? &entries[0] : NULL; PASS(void *, udev_enumerate_get_list_entry, e); }
void *udev_list_entry_get_next(void *e) { if (standing_in()) return ((entry *)e)->next; PASS(void *, udev_list_entry_get_next, e); }
const char *udev_list_entry_get_name(void *e) { if (standing_in()) return ((entry *)e)->name; PASS(const char *, udev_list_entry_get_name, e); }

void *udev_device_new_from_syspath(void *u, const char *p) { if (standing_in()) return bysyspath(p); PASS(void *, udev_device_new_from_syspath, u, p); }
void *udev_device_new_from_subsystem_sysname(void *u, const char *s, const char *n)
{
    if (standing_in()) { for (int i = 0; i < ndevices; i++) if (!strcmp(strrchr(devices[i].syspath, '/') + 1, n)) return &devices[i]; return NULL; }
    PASS(void *, udev_device_new_from_subsystem_sysname, u, s, n);
}
void *udev_device_ref(void *d) { if (standing_in()) return d; PASS(void *, udev_device_ref, d); }
void udev_device_unref(void *d) { if (standing_in()) return; PASSV(udev_device_unref, d); }
const char *udev_device_get_devnode(void *d) { if (standing_in()) return ((dev *)d)->kind == 1 ? ((dev *)d)->devnode : NULL; PASS(const char *, udev_device_get_devnode, d); }
const char *udev_device_get_syspath(void *d) { if (standing_in()) return ((dev *)d)->syspath; PASS(const char *, udev_device_get_syspath, d); }
void *udev_device_get_parent(void *d) { if (standing_in()) return ((dev *)d)->parent; PASS(void *, udev_device_get_parent, d); }
void *udev_device_get_parent_with_subsystem_devtype(void *d, const char *s, const char *t)
{
    if (standing_in()) return s && !strcmp(s, "usb") && (!t || !strcmp(t, "usb_device")) ? ((dev *)d)->parent : NULL;
    PASS(void *, udev_device_get_parent_with_subsystem_devtype, d, s, t);
}
const char *udev_device_get_sysattr_value(void *d, const char *a)
{
    if (!standing_in()) PASS(const char *, udev_device_get_sysattr_value, d, a);
    dev *u = (dev *)d; if (u->kind != 2) return NULL;
    if (!strcmp(a, "idVendor")) return u->vidhex;
    if (!strcmp(a, "idProduct")) return u->pidhex;
    if (!strcmp(a, "version")) return " 2.00";
    if (!strcmp(a, "bcdDevice")) return "0100";
    if (!strcmp(a, "manufacturer")) return "Peldera stand-in";
    if (!strcmp(a, "product")) return u->product;
    if (!strcmp(a, "serial")) return u->serial;
    return NULL;
}
int udev_device_get_is_initialized(void *d) { if (standing_in()) return 1; PASS(int, udev_device_get_is_initialized, d); }

/* ---------- libc entries for the stand-in's own device nodes; everything else goes on to libc ---------- */
static dev *byfd(int fd)
{
    dev *d = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_OPEN; i++) if (opened[i].d && opened[i].fd == fd) { d = opened[i].d; break; }
    pthread_mutex_unlock(&lock);
    return d;
}

static void logreport(dev *d, const char *type, const unsigned char *b, size_t n)
{
    FILE *f = fopen(logpath, "a");
    if (!f) return;
    fprintf(f, "%s %04x:%04x %s", d->devnode, d->vid, d->pid, type);
    for (size_t i = 0; i < n; i++) fprintf(f, " %02x", b[i]);
    fputc('\n', f);
    fclose(f);
}

/* an input report for every open node of d; the node's eventfd makes it readable (poll) while its queue holds one */
static void queue(dev *d, const unsigned char *b, size_t n)
{
    for (int i = 0; i < MAX_OPEN; i++)
        if (opened[i].d == d && opened[i].count < MAX_QUEUE) {
            int k = (opened[i].head + opened[i].count++) % MAX_QUEUE;
            opened[i].qlen[k] = (int)(n < MAX_REPORT ? n : MAX_REPORT);
            memcpy(opened[i].q[k], b, (size_t)opened[i].qlen[k]);
            eventfd_write(opened[i].fd, 1);
        }
}

/* whether the descriptor numbers its reports (has a Report ID item); hidraw frames the reports of one that does not
 * with a 00 byte when written, and without it when read */
static int numbered(const dev *d)
{
    for (int i = 0; i < d->desclen; i += 1 + ((d->desc[i] & 3) == 3 ? 4 : d->desc[i] & 3))
        if ((d->desc[i] & 0xfc) == 0x84) return 1;
    return 0;
}

/* the device's answers to a report it was sent (the lock held): its reply rules, else the echo */
static void answer(dev *d, const unsigned char *b, size_t n, int output)
{
    int answered = 0;
    for (int i = 0; i < nrules; i++) {
        rule *r = &rules[i];
        if (r->d != d || (size_t)r->whenlen > n || memcmp(r->when, b, (size_t)r->whenlen)) continue;
        answered = 1;
        if (!r->replylen) continue;
        queue(d, r->reply, (size_t)r->replylen);
        memcpy(d->feature[r->reply[0]], r->reply, (size_t)r->replylen); d->featurelen[r->reply[0]] = r->replylen;
    }
    if (output && d->echo && !answered) { int skip = n && !numbered(d); queue(d, b + skip, n - skip); }
}

int phid_open(const char *path, int flags, ...)
{
    mode_t mode = 0;
    if (flags & O_CREAT) { va_list ap; va_start(ap, flags); mode = (mode_t)va_arg(ap, int); va_end(ap); }
    if (standing_in())
        for (int i = 0; i < ndevices; i++)
            if (!strcmp(path, devices[i].devnode)) {
                /* a real descriptor, readable (poll) only while input reports are queued for it */
                int fd = eventfd(0, EFD_NONBLOCK | EFD_CLOEXEC);
                if (fd < 0) return -1;
                pthread_mutex_lock(&lock);
                for (int k = 0; k < MAX_OPEN; k++) if (!opened[k].d) { opened[k].fd = fd; opened[k].d = &devices[i]; opened[k].count = 0; break; }
                pthread_mutex_unlock(&lock);
                return fd;
            }
    return open(path, flags, mode);
}

int phid_close(int fd)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_OPEN; i++) if (opened[i].d && opened[i].fd == fd) opened[i].d = NULL;
    pthread_mutex_unlock(&lock);
    return close(fd);
}

/* the oldest queued input report, cut to n bytes; EAGAIN when none is queued */
ssize_t phid_read(int fd, void *buf, size_t n)
{
    if (!byfd(fd)) return read(fd, buf, n);
    ssize_t got = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_OPEN; i++)
        if (opened[i].d && opened[i].fd == fd && opened[i].count) {
            int k = opened[i].head;
            got = (ssize_t)((size_t)opened[i].qlen[k] < n ? (size_t)opened[i].qlen[k] : n);
            memcpy(buf, opened[i].q[k], (size_t)got);
            opened[i].head = (k + 1) % MAX_QUEUE;
            if (!--opened[i].count) { eventfd_t v; eventfd_read(fd, &v); }
            break;
        }
    pthread_mutex_unlock(&lock);
    if (got < 0) errno = EAGAIN;
    return got;
}

ssize_t phid_write(int fd, const void *buf, size_t n)
{
    dev *d = byfd(fd);
    if (!d) return write(fd, buf, n);
    logreport(d, "output", buf, n);
    pthread_mutex_lock(&lock);
    answer(d, buf, n, 1);
    pthread_mutex_unlock(&lock);
    return (ssize_t)n;
}

int phid_poll(struct pollfd *fds, nfds_t n, int timeout) { return poll(fds, n, timeout); }

int phid_eventfd(unsigned int initval, int flags) { return eventfd(initval, flags); }

int phid_ioctl(int fd, unsigned long req, void *arg)
{
    dev *d = byfd(fd);
    if (!d) return ioctl(fd, req, arg);
    unsigned nr = _IOC_NR(req), size = _IOC_SIZE(req);
    if (_IOC_TYPE(req) != 'H') { errno = ENOTTY; return -1; }
    unsigned char *b = arg;
    switch (nr) {
    case 0x01: *(int *)arg = d->desclen; return 0;                                   /* HIDIOCGRDESCSIZE */
    case 0x02: {                                                                      /* HIDIOCGRDESC */
        struct hidraw_report_descriptor *r = arg;
        memcpy(r->value, d->desc, (size_t)(r->size < (unsigned)d->desclen ? r->size : (unsigned)d->desclen));
        return 0;
    }
    case 0x03: {                                                                      /* HIDIOCGRAWINFO */
        struct hidraw_devinfo *i = arg; i->bustype = 3; i->vendor = (short)d->vid; i->product = (short)d->pid;
        return 0;
    }
    case 0x06:                                                                        /* HIDIOCSFEATURE */
        if (size == 0) { errno = EINVAL; return -1; }
        logreport(d, "feature", b, size);
        pthread_mutex_lock(&lock);
        memcpy(d->feature[b[0]], b, size > 256 ? 256 : size); d->featurelen[b[0]] = (int)(size > 256 ? 256 : size);
        answer(d, b, size, 0);
        pthread_mutex_unlock(&lock);
        return (int)size;
    case 0x07: {                                                                      /* HIDIOCGFEATURE */
        if (size == 0) { errno = EINVAL; return -1; }
        int id = b[0];
        pthread_mutex_lock(&lock);
        memset(b + 1, 0, size - 1);
        if (d->featurelen[id]) memcpy(b, d->feature[id], (size_t)d->featurelen[id] < size ? (size_t)d->featurelen[id] : size);
        pthread_mutex_unlock(&lock);
        b[0] = (unsigned char)id;
        return (int)size;
    }
    default: errno = EINVAL; return -1;
    }
}
