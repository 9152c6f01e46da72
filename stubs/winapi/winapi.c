/* Stand-in for the Windows functions (user32, gdi32, kernel32) that the program imports.
 * Under Mono the executable's .config maps those DLL names to this library. Each function does
 * the plain work the code needs here. A layered window's picture is drawn into the window over
 * the page colour: a plain X window has no per-pixel transparency. */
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

/* libX11, and this library's own connection to the display Mono's windows are on. */
static void *x11(const char *name) {
    static void *lib;
    if (!lib) lib = dlopen("libX11.so.6", RTLD_NOW);
    return lib ? dlsym(lib, name) : NULL;
}
static void *display(void) {
    static void *d;
    void *(*open)(const char *) = x11("XOpenDisplay");
    if (!d && open) d = open(NULL);
    return d;
}

/* libgdiplus, which Mono's System.Drawing runs on: a region made there is what Region.FromHrgn
 * and a bitmap from Bitmap.GetHbitmap are. */
static void *gdip(const char *name) {
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_NOW | RTLD_GLOBAL);
    return lib ? dlsym(lib, name) : NULL;
}

/* gdi32 */

/* The regions handed out and not yet deleted, so DeleteObject can tell them from bitmaps. */
static HANDLE regions[32];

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
    for (int i = 0; i < 32 && region; i++) if (!regions[i]) { regions[i] = region; break; }
    return region;
}

/* A memory DC holds the one object selected into it; selecting another hands back the old one. */
HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; return calloc(1, sizeof(HANDLE)); }
HANDLE SelectObject(HANDLE dc, HANDLE obj) { HANDLE old = *(HANDLE *)dc; *(HANDLE *)dc = obj; return old; }
BOOL DeleteDC(HANDLE dc) { free(dc); return 1; }

/* The objects deleted here are the regions made above (Region.FromHrgn keeps its own copy) and
 * the bitmaps from Bitmap.GetHbitmap, which are GDI+ images. */
BOOL DeleteObject(HANDLE obj) {
    int (*dispose)(void *) = gdip("GdipDisposeImage");
    int (*deleteRegion)(void *) = gdip("GdipDeleteRegion");
    for (int i = 0; i < 32 && obj; i++)
        if (regions[i] == obj) { regions[i] = NULL; if (deleteRegion) deleteRegion(obj); return 1; }
    if (obj && dispose) dispose(obj);
    return 1;
}

/* user32 */

HANDLE GetDC(HANDLE hwnd) { (void)hwnd; return (HANDLE)(intptr_t)1; }
int ReleaseDC(HANDLE hwnd, HANDLE dc) { (void)hwnd; (void)dc; return 1; }
/* Draws the bitmap selected into src into the window, size w by h, over the page colour (Theme.Bg).
 * Under Mono's X11 driver a form's Handle is its X client window. */
BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, void *pt, int *size, HANDLE src, void *srcPt,
                         uint32_t key, void *blend, uint32_t flags) {
    int (*fromDrawable)(unsigned long, void *, void **) = gdip("GdipCreateFromXDrawable_linux");
    int (*clear)(void *, uint32_t) = gdip("GdipGraphicsClear");
    int (*drawImage)(void *, void *, int, int, int, int) = gdip("GdipDrawImageRectI");
    int (*deleteGraphics)(void *) = gdip("GdipDeleteGraphics");
    int (*flush)(void *) = x11("XFlush");
    void *d = display(), *g = NULL, *image = src ? *(HANDLE *)src : NULL;
    (void)dst; (void)pt; (void)srcPt; (void)key; (void)blend; (void)flags;
    if (!d || !image || !fromDrawable || !clear || !drawImage || !deleteGraphics || !flush
        || fromDrawable((unsigned long)(uintptr_t)hwnd, d, &g) != 0) return 0;
    clear(g, 0xFF10131A);
    drawImage(g, image, 0, 0, size[0], size[1]);
    deleteGraphics(g);
    flush(d);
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
    void *d = display();
    int (*defaultScreen)(void *) = x11("XDefaultScreen");
    int (*width)(void *, int) = x11("XDisplayWidth");
    int (*height)(void *, int) = x11("XDisplayHeight");
    if (!d || !defaultScreen || !width || !height) return 0;
    if (i == 0) return width(d, defaultScreen(d));
    if (i == 1) return height(d, defaultScreen(d));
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
