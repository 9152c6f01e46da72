/* Stand-in for the Windows functions (user32, gdi32, kernel32) that the program imports.
 * Under Mono the executable's .config maps those DLL names to this library. Each function does
 * the plain work the code needs here; drawing layered windows is the host's and is not done. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int BOOL;
typedef void *HANDLE;

/* libgdiplus, which Mono's System.Drawing runs on: a region made there is what Region.FromHrgn
 * and a bitmap from Bitmap.GetHbitmap are. */
static void *gdip(const char *name) {
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_NOW | RTLD_GLOBAL);
    return lib ? dlsym(lib, name) : NULL;
}

/* gdi32 */

/* A rounded rectangle from (l,t) to (r,b) with corner ellipses w by h, as a GDI+ region. */
HANDLE CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) {
    int (*createPath)(int, void **) = gdip("GdipCreatePath");
    int (*addArc)(void *, float, float, float, float, float, float) = gdip("GdipAddPathArc");
    int (*closeFigure)(void *) = gdip("GdipClosePathFigure");
    int (*regionPath)(void *, void **) = gdip("GdipCreateRegionPath");
    int (*deletePath)(void *) = gdip("GdipDeletePath");
    void *path = NULL, *region = NULL;
    float x = l, y = t, cw = r - l, ch = b - t, ew = w, eh = h;
    if (!createPath || !addArc || !closeFigure || !regionPath || createPath(0, &path) != 0) return NULL;
    if (ew > cw) ew = cw;
    if (eh > ch) eh = ch;
    addArc(path, x, y, ew, eh, 180, 90);
    addArc(path, x + cw - ew, y, ew, eh, 270, 90);
    addArc(path, x + cw - ew, y + ch - eh, ew, eh, 0, 90);
    addArc(path, x, y + ch - eh, ew, eh, 90, 90);
    closeFigure(path);
    regionPath(path, &region);
    if (deletePath) deletePath(path);
    return region;
}

HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; return (HANDLE)(intptr_t)1; }
HANDLE SelectObject(HANDLE dc, HANDLE obj) { (void)dc; (void)obj; return NULL; }
BOOL DeleteDC(HANDLE dc) { (void)dc; return 1; }

/* The objects deleted here are the bitmaps from Bitmap.GetHbitmap, which are GDI+ images. */
BOOL DeleteObject(HANDLE obj) {
    int (*dispose)(void *) = gdip("GdipDisposeImage");
    if (obj && dispose) dispose(obj);
    return 1;
}

/* user32 */

HANDLE GetDC(HANDLE hwnd) { (void)hwnd; return (HANDLE)(intptr_t)1; }
int ReleaseDC(HANDLE hwnd, HANDLE dc) { (void)hwnd; (void)dc; return 1; }
BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, void *pt, void *size, HANDLE src, void *srcPt,
                         uint32_t key, void *blend, uint32_t flags) {
    (void)hwnd; (void)dst; (void)pt; (void)size; (void)src; (void)srcPt; (void)key; (void)blend; (void)flags;
    return 1;
}
BOOL FlashWindowEx(void *info) { (void)info; return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HANDLE h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

/* This desktop has one program in front: the one asking. */
HANDLE GetForegroundWindow(void) { return (HANDLE)(intptr_t)1; }
uint32_t GetWindowThreadProcessId(HANDLE h, uint32_t *pid) {
    (void)h;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)syscall(SYS_gettid);
}

/* The last input is now, on the clock Environment.TickCount reads under Mono (the coarse monotonic
 * one): the fine clock runs a few ms ahead of it, and Usage's unsigned subtraction then wraps to
 * days of idle time. */
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
BOOL GetLastInputInfo(LASTINPUTINFO *li) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    li->dwTime = (uint32_t)(ts.tv_sec * 1000ULL + ts.tv_nsec / 1000000);
    return 1;
}

/* 0 and 1 are the screen's width and height, read from the X display. */
int GetSystemMetrics(int i) {
    static void *x;
    static void *display;
    if (!x) x = dlopen("libX11.so.6", RTLD_NOW);
    if (x && !display) {
        void *(*open)(const char *) = dlsym(x, "XOpenDisplay");
        if (open) display = open(NULL);
    }
    if (!display) return 0;
    int (*defaultScreen)(void *) = dlsym(x, "XDefaultScreen");
    int (*width)(void *, int) = dlsym(x, "XDisplayWidth");
    int (*height)(void *, int) = dlsym(x, "XDisplayHeight");
    if (!defaultScreen || !width || !height) return 0;
    if (i == 0) return width(display, defaultScreen(display));
    if (i == 1) return height(display, defaultScreen(display));
    return 0;
}

/* kernel32 */

/* Loads a library by its UTF-16 path. */
HANDLE LoadLibraryW(const uint16_t *path) {
    char buf[4096];
    size_t n = 0;
    for (; *path && n + 4 < sizeof buf; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00); path++; }
        if (c < 0x80) buf[n++] = (char)c;
        else if (c < 0x800) { buf[n++] = (char)(0xC0 | c >> 6); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { buf[n++] = (char)(0xE0 | c >> 12); buf[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else { buf[n++] = (char)(0xF0 | c >> 18); buf[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); buf[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    buf[n] = 0;
    return dlopen(buf, RTLD_NOW | RTLD_GLOBAL);
}
