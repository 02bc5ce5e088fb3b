/* Stand-in for the Windows desktop shell (user32, shell32, gdi32, uxtheme), used only under Mono
 * off Windows. ZenraNex.exe.config maps those DLLs here. It exports just the functions that src/
 * imports: a desktop whose icon view can be hidden and shown, a recycle bin folder for
 * SHFileOperation, and success for the window calls that Mono's X11 windows do not need.
 * With CharSet.Unicode, strings arrive as UTF-16 (2 bytes a character). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

/* The stand-in desktop's windows: Progman > SHELLDLL_DefView > SysListView32 (its icon view). */
#define PROGMAN ((void *)0x10)
#define DEFVIEW ((void *)0x20)
#define ICONVIEW ((void *)0x30)
static int icons_visible = 1;

static int same(const wchar16 *w, const char *s)
{
    if (!w) return 0;
    while (*s && *w == (unsigned char)*s) { w++; s++; }
    return *w == 0 && *s == 0;
}

void *FindWindow(const wchar16 *cls, const wchar16 *name)
{
    (void)name;
    return same(cls, "Progman") ? PROGMAN : NULL;
}

void *FindWindowEx(void *parent, void *after, const wchar16 *cls, const wchar16 *name)
{
    (void)after; (void)name;
    if (parent == PROGMAN && same(cls, "SHELLDLL_DefView")) return DEFVIEW;
    if (parent == DEFVIEW && same(cls, "SysListView32")) return ICONVIEW;
    return NULL;
}

/* Returns whether the window was visible before; 0 is SW_HIDE. */
int ShowWindow(void *h, int cmd)
{
    if (h != ICONVIEW) return 0;
    int was = icons_visible;
    icons_visible = cmd != 0;
    fprintf(stderr, icons_visible ? "desktop icons shown\n" : "desktop icons hidden\n");
    return was;
}

void *SetWindowLongPtr(void *h, int index, void *value) { (void)h; (void)index; return value; }
int SetWindowLong(void *h, int index, int value) { (void)h; (void)index; return value; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)h; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}
int SetProcessDpiAwarenessContext(void *context) { (void)context; return 0; }
int DeleteObject(void *h) { (void)h; return 1; }
int SetWindowTheme(void *h, const wchar16 *app, const wchar16 *id) { (void)h; (void)app; (void)id; return 0; }

/* No shell icons here: E_NOTIMPL, and the box keeps its blank placeholder. */
int SHCreateItemFromParsingName(const wchar16 *path, void *bc, const void *riid, void **out)
{
    (void)path; (void)bc; (void)riid;
    if (out) *out = NULL;
    return (int)0x80004001u;
}

/* UTF-16 to UTF-8, surrogate pairs included; the caller frees the result. */
static char *utf8(const wchar16 *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return s;
}

static int mkdirs(char *dir)
{
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
    return mkdir(dir, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

/* The recycle bin: $XDG_DATA_HOME/Trash/files, by default ~/.local/share/Trash/files. */
static int to_trash(const char *path)
{
    char bin[4096], dest[4096];
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(bin, sizeof bin, "%s/Trash/files", xdg);
    else snprintf(bin, sizeof bin, "%s/.local/share/Trash/files", home ? home : "");
    if (mkdirs(bin) != 0) return -1;
    const char *slash = strrchr(path, '/');
    const char *name = slash ? slash + 1 : path;
    struct stat st;
    snprintf(dest, sizeof dest, "%s/%s", bin, name);
    for (int i = 2; lstat(dest, &st) == 0; i++) snprintf(dest, sizeof dest, "%s/%s.%d", bin, name, i);
    return rename(path, dest);
}

typedef struct {
    void *hwnd;
    uint32_t func;
    const wchar16 *from;
    const wchar16 *to;
    uint16_t flags;
    int32_t aborted;
    void *map;
    const wchar16 *title;
} SHFILEOPSTRUCT;

/* Only FO_DELETE (3) is used: every path of the double-NUL-terminated list goes to the bin.
 * Returns nonzero when one of them fails. */
int SHFileOperation(SHFILEOPSTRUCT *op)
{
    if (op->func != 3 || !op->from) return 1;
    int failed = 0;
    for (const wchar16 *p = op->from; *p; ) {
        size_t n = 0;
        while (p[n]) n++;
        char *path = utf8(p);
        if (to_trash(path) != 0) failed = 1;
        free(path);
        p += n + 1;
    }
    return failed;
}
