/* Stands in for the Windows API the agent calls through DllImport (ole32, kernel32, user32, gdi32,
 * iphlpapi) when it runs under Mono on Linux; App.config's dllmap entries send those imports here.
 * There is no Windows desktop: window functions answer as a desktop with no windows would, and the
 * input functions write every call they get, decoded, to standard error so injected input can be
 * seen. The screen is the X display's (DISPLAY), or 1920x1080 when no display can be opened. */
#include <dirent.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

/* ---- ole32 / kernel32 ---- */
int CoInitializeEx(void *reserved, DWORD coinit) { return 0; }        /* S_OK */
BOOL AttachConsole(int pid) { return 0; }                              /* no Windows console here */

/* ---- gdi32: Mono's Region.FromHrgn clones the handle as a libgdiplus GpRegion*, so the region is
 * made by libgdiplus. It is the rectangle without the rounded corners. ---- */
typedef struct { int X, Y, Width, Height; } GpRect;
HANDLE CreateRoundRectRgn(int left, int top, int right, int bottom, int w, int h)
{
    static int (*create)(const GpRect *, void **);
    void *region = NULL;
    if (!create) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (lib) create = (int (*)(const GpRect *, void **))dlsym(lib, "GdipCreateRegionRectI");
    }
    GpRect r = { left, top, right - left, bottom - top };
    if (!create || create(&r, &region) != 0) return 0;
    return (HANDLE)region;
}

BOOL DeleteObject(HANDLE region)   /* the regions made above, once Region.FromHrgn has cloned them */
{
    static int (*delete)(void *);
    if (!delete) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (lib) delete = (int (*)(void *))dlsym(lib, "GdipDeleteRegion");
    }
    return delete && delete((void *)region) == 0;
}

/* ---- user32: windows. None exist, so lookups find nothing and window calls fail. ---- */
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef BOOL (*WNDENUMPROC)(HANDLE, HANDLE);
BOOL EnumThreadWindows(DWORD tid, WNDENUMPROC fn, HANDLE lp) { return 0; }
BOOL IsWindowVisible(HANDLE h) { return 0; }
BOOL IsIconic(HANDLE h) { return 0; }
BOOL ShowWindow(HANDLE h, int cmd) { return 0; }
BOOL GetClientRect(HANDLE h, RECT *r) { return 0; }
BOOL GetWindowRect(HANDLE h, RECT *r) { return 0; }
BOOL ClientToScreen(HANDLE h, POINT *p) { return 0; }
BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, DWORD flags) { return 0; }
BOOL BringWindowToTop(HANDLE h) { return 0; }
BOOL SetForegroundWindow(HANDLE h) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
int GetWindowLongW(HANDLE h, int index) { return 0; }
int GetWindowTextW(HANDLE h, uint16_t *buf, int max) { if (max > 0) buf[0] = 0; return 0; }
int SetWindowRgn(HANDLE h, HANDLE rgn, BOOL redraw) { return 0; }
BOOL ReleaseCapture(void) { return 1; }
HANDLE SendMessage(HANDLE h, DWORD msg, HANDLE wp, HANDLE lp) { return 0; }
/* WebView2's control answers WM_PAINT itself: no window exists, so there is no display context to give. */
typedef struct { HANDLE hdc; BOOL fErase; RECT rcPaint; BOOL fRestore, fIncUpdate; uint8_t reserved[32]; } PAINTSTRUCT;
HANDLE BeginPaint(HANDLE h, PAINTSTRUCT *ps) { memset(ps, 0, sizeof *ps); return 0; }
BOOL EndPaint(HANDLE h, const PAINTSTRUCT *ps) { return 1; }

/* ---- user32: screen and input ---- */
static int screen_w, screen_h, cursor_x, cursor_y;

static void screen_size(void)
{
    if (screen_w) return;
    screen_w = 1920, screen_h = 1080;
    void *x11 = dlopen("libX11.so.6", RTLD_NOW);
    if (!x11) return;
    void *(*open)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*dflt)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    int (*width)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
    int (*height)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
    int (*close)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    void *d = open && dflt && width && height && close ? open(NULL) : NULL;
    if (!d) return;
    screen_w = width(d, dflt(d)), screen_h = height(d, dflt(d));
    close(d);
}

int GetSystemMetrics(int index)   /* SM_CXSCREEN 0, SM_CYSCREEN 1 */
{
    screen_size();
    return index == 0 ? screen_w : index == 1 ? screen_h : 0;
}

BOOL SetCursorPos(int x, int y)
{
    cursor_x = x, cursor_y = y;
    fprintf(stderr, "win32: SetCursorPos (%d,%d)\n", x, y);
    return 1;
}

/* One UTF-16 unit as text: printable ASCII/BMP characters as UTF-8, surrogates as nothing. */
static const char *utf8(unsigned c, char *s)
{
    if (c < 0x20 || (c >= 0xD800 && c < 0xE000)) s[0] = 0;
    else if (c < 0x80) s[0] = c, s[1] = 0;
    else if (c < 0x800) s[0] = 0xC0 | c >> 6, s[1] = 0x80 | (c & 63), s[2] = 0;
    else s[0] = 0xE0 | c >> 12, s[1] = 0x80 | (c >> 6 & 63), s[2] = 0x80 | (c & 63), s[3] = 0;
    return s;
}

typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static void mouse_input(const MOUSEINPUT *m)
{
    static const struct { DWORD flag; const char *name; } buttons[] = {
        { 0x2, "left down" }, { 0x4, "left up" }, { 0x8, "right down" }, { 0x10, "right up" },
        { 0x20, "middle down" }, { 0x40, "middle up" } };
    if (m->dwFlags & 0x8000) {        /* MOUSEEVENTF_ABSOLUTE: 0..65535 over the primary screen */
        screen_size();
        cursor_x = (int)((m->dx * (int64_t)(screen_w - 1) + 32767) / 65535);
        cursor_y = (int)((m->dy * (int64_t)(screen_h - 1) + 32767) / 65535);
    } else if (m->dwFlags & 0x1) {
        cursor_x += m->dx, cursor_y += m->dy;
    }
    fprintf(stderr, "win32: SendInput mouse at (%d,%d)%s", cursor_x, cursor_y, m->dwFlags & 0x1 ? " move" : "");
    for (size_t i = 0; i < sizeof buttons / sizeof *buttons; i++)
        if (m->dwFlags & buttons[i].flag) fprintf(stderr, " %s", buttons[i].name);
    fputc('\n', stderr);
}

/* Virtual-key code as text: letters and digits are themselves, a few keys have names. */
static const char *vk_name(unsigned vk, char *s)
{
    static const struct { unsigned vk; const char *name; } names[] = {
        { 0x08, "BACK" }, { 0x09, "TAB" }, { 0x0D, "RETURN" }, { 0x10, "SHIFT" }, { 0x11, "CONTROL" },
        { 0x12, "MENU" }, { 0x1B, "ESCAPE" }, { 0x20, "SPACE" }, { 0x25, "LEFT" }, { 0x26, "UP" },
        { 0x27, "RIGHT" }, { 0x28, "DOWN" }, { 0x2E, "DELETE" } };
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (names[i].vk == vk) return names[i].name;
    if (vk >= 0x70 && vk <= 0x7B) return sprintf(s, "F%u", vk - 0x6F), s;
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return s[0] = vk, s[1] = 0, s;
    return "";
}

static void key_input(const KEYBDINPUT *k)
{
    char s[4];
    const char *dir = k->dwFlags & 0x2 ? "up" : "down";      /* KEYEVENTF_KEYUP */
    if (k->dwFlags & 0x4)                                      /* KEYEVENTF_UNICODE */
        fprintf(stderr, "win32: SendInput unicode U+%04X '%s' %s\n", k->wScan, utf8(k->wScan, s), dir);
    else
        fprintf(stderr, "win32: SendInput key vk=0x%02X %s %s\n", k->wVk, vk_name(k->wVk, s), dir);
}

DWORD SendInput(DWORD count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) {
        fprintf(stderr, "win32: SendInput refused: cbSize %d, expected %zu\n", size, sizeof(INPUT));
        return 0;
    }
    for (DWORD i = 0; i < count; i++) {
        if (inputs[i].type == 0) mouse_input(&inputs[i].u.mi);
        else if (inputs[i].type == 1) key_input(&inputs[i].u.ki);
    }
    return count;
}

BOOL PostMessageW(HANDLE h, DWORD msg, uintptr_t wp, intptr_t lp)
{
    static const char *mouse[] = { "WM_MOUSEMOVE", "WM_LBUTTONDOWN", "WM_LBUTTONUP", "WM_LBUTTONDBLCLK",
                                   "WM_RBUTTONDOWN", "WM_RBUTTONUP" };
    char s[4];
    fprintf(stderr, "win32: PostMessage hwnd=0x%lX ", (unsigned long)h);
    if (msg >= 0x200 && msg <= 0x205)    /* lParam holds client coordinates, wParam the MK_ buttons */
        fprintf(stderr, "%s client (%d,%d) buttons=0x%lX\n", mouse[msg - 0x200],
                (int16_t)(lp & 0xFFFF), (int16_t)(lp >> 16 & 0xFFFF), (unsigned long)wp);
    else if (msg == 0x100 || msg == 0x101)
        fprintf(stderr, "%s vk=0x%02lX %s\n", msg == 0x100 ? "WM_KEYDOWN" : "WM_KEYUP",
                (unsigned long)wp, vk_name((unsigned)wp, s));
    else if (msg == 0x102)
        fprintf(stderr, "WM_CHAR U+%04lX '%s'\n", (unsigned long)wp, utf8((unsigned)wp, s));
    else
        fprintf(stderr, "msg=0x%X wParam=0x%lX lParam=0x%lX\n", msg, (unsigned long)wp, (unsigned long)lp);
    return 1;
}

/* ---- iphlpapi: the IPv4 TCP table with owning PIDs (TCP_TABLE_OWNER_PID_ALL), read from
 * /proc/net/tcp; a socket's owner is the process whose /proc/PID/fd holds its inode. ---- */
typedef struct { DWORD state, localAddr, localPort, remoteAddr, remotePort, owningPid; } MIB_TCPROW_OWNER_PID;

/* Sets each row's owningPid from one pass over /proc/PID/fd; inodes[i] is row i's socket inode. */
static void socket_owners(MIB_TCPROW_OWNER_PID *rows, const unsigned long *inodes, DWORD count)
{
    char path[600], link[64];
    unsigned long inode;
    DIR *proc = opendir("/proc");
    struct dirent *p, *f;
    while (proc && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        while (fds && (f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0 || (link[n] = 0, sscanf(link, "socket:[%lu]", &inode) != 1)) continue;
            for (DWORD i = 0; i < count; i++)
                if (inodes[i] == inode) rows[i].owningPid = (DWORD)atoi(p->d_name);
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
}

DWORD GetExtendedTcpTable(void *table, DWORD *size, BOOL order, DWORD af, int tableClass, DWORD reserved)
{
    /* Linux TCP states (1..11) as MIB_TCP_STATE values (ESTABLISHED 1 -> 5, LISTEN 10 -> 2, ...). */
    static const DWORD states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    if (!size || af != 2 || tableClass != 5) return 87;                /* ERROR_INVALID_PARAMETER */
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 1;
    MIB_TCPROW_OWNER_PID *rows = NULL;
    unsigned long *inodes = NULL;
    DWORD count = 0;
    char line[512];
    unsigned la, lp, ra, rp, st;
    unsigned long inode;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*d %*d %lu", &la, &lp, &ra, &rp, &st, &inode) == 6) {
            rows = realloc(rows, (count + 1) * sizeof *rows);
            inodes = realloc(inodes, (count + 1) * sizeof *inodes);
            /* The hex addresses are the in-memory (network order) words, ports are host numbers. */
            rows[count] = (MIB_TCPROW_OWNER_PID){ st < 12 ? states[st] : 0, la, htons(lp), ra, htons(rp), 0 };
            inodes[count++] = inode;    /* 0 for sockets no process holds (TIME_WAIT) */
        }
    fclose(f);
    socket_owners(rows, inodes, count);
    DWORD need = sizeof(DWORD) + count * sizeof *rows, result = 0;
    if (!table || *size < need) result = 122;                           /* ERROR_INSUFFICIENT_BUFFER */
    else {
        *(DWORD *)table = count;
        memcpy((char *)table + sizeof(DWORD), rows, count * sizeof *rows);
    }
    *size = need;
    free(rows);
    free(inodes);
    return result;
}
