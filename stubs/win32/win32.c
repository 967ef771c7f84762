/* STAND-IN for the user32.dll and kernel32.dll entry points NorreTix reaches under Mono on
   Linux, which has neither. src/App.config maps both names to this library (built by
   NorreTix.csproj when not building on Windows). The folder scan runs over the directory
   API, the monitors are read from the X server; the window calls give plain answers. */
#include <dirent.h>
#include <iconv.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xinerama.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ATTR_DIRECTORY 0x10
#define ATTR_NORMAL 0x80
#define ATTR_REPARSE 0x400
#define TAG_SYMLINK 0xA000000Cu

/* WIN32_FIND_DATAW as src/FolderScan.cs declares it. */
typedef struct {
    uint32_t attributes;
    uint32_t times[6];
    uint32_t size_high, size_low, reserved0, reserved1;
    uint16_t name[260];
    uint16_t short_name[14];
} find_data;

typedef struct {
    DIR *dir;
    char path[4096];
} find_handle;

typedef struct { int32_t left, top, right, bottom; } rect;
typedef int (*monitor_proc)(void *monitor, void *dc, rect *r, void *data);

/* UTF-16 to UTF-8 and back; 0 when the text does not fit. */
static int convert(const char *to, const char *from, char *in, size_t in_len, char *out, size_t out_len)
{
    iconv_t cd = iconv_open(to, from);
    size_t room = out_len;
    int ok;
    if (cd == (iconv_t)-1) return 0;
    ok = iconv(cd, &in, &in_len, &out, &room) != (size_t)-1;
    iconv_close(cd);
    return ok ? (int)(out_len - room) : 0;
}

/* Fills data from the next entry of the folder; 0 when there is none. */
static int next_entry(find_handle *h, find_data *data)
{
    struct dirent *e = readdir(h->dir);
    struct stat st;
    char full[8192];
    int n;
    if (!e) return 0;
    memset(data, 0, sizeof *data);
    snprintf(full, sizeof full, "%s/%s", h->path, e->d_name);
    if (lstat(full, &st) == 0 && S_ISLNK(st.st_mode)) {
        data->attributes = ATTR_REPARSE;
        data->reserved0 = TAG_SYMLINK;
        if (stat(full, &st) == 0 && S_ISDIR(st.st_mode)) data->attributes |= ATTR_DIRECTORY;
    } else {
        data->attributes = S_ISDIR(st.st_mode) ? ATTR_DIRECTORY : ATTR_NORMAL;
        data->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
        data->size_low = (uint32_t)st.st_size;
    }
    n = convert("UTF-16LE", "UTF-8", e->d_name, strlen(e->d_name), (char *)data->name, sizeof data->name - 2);
    data->name[n / 2] = 0;
    return 1;
}

/* The pattern is the folder, a separator and a star: the folder is what is listed. */
void *FindFirstFileExW(uint16_t *pattern, int level, find_data *data, int op, void *filter, int flags)
{
    size_t len = 0;
    int n;
    char *star;
    find_handle *h = calloc(1, sizeof *h);
    while (pattern[len]) len++;
    n = convert("UTF-8", "UTF-16LE", (char *)pattern, len * 2, h->path, sizeof h->path - 1);
    h->path[n] = 0;
    star = strrchr(h->path, '*');
    if (star && star > h->path) star[-1] = 0;
    if (!n || !(h->dir = opendir(h->path)) || !next_entry(h, data)) {
        if (h->dir) closedir(h->dir);
        free(h);
        return INVALID_HANDLE;
    }
    return h;
}

int FindNextFileW(find_handle *h, find_data *data) { return next_entry(h, data); }

int FindClose(find_handle *h)
{
    closedir(h->dir);
    free(h);
    return 1;
}

/* One call a screen: Xinerama's screens where the server has them, else the default screen. */
int EnumDisplayMonitors(void *dc, void *clip, monitor_proc proc, void *data)
{
    Display *d = XOpenDisplay(NULL);
    XineramaScreenInfo *screens;
    int count = 0, i, go = 1;
    rect r;
    if (!d) return 0;
    screens = XineramaIsActive(d) ? XineramaQueryScreens(d, &count) : NULL;
    for (i = 0; i < count && go; i++) {
        r.left = screens[i].x_org; r.top = screens[i].y_org;
        r.right = r.left + screens[i].width; r.bottom = r.top + screens[i].height;
        go = proc((void *)(intptr_t)(i + 1), dc, &r, data);
    }
    if (!screens) {
        r.left = 0; r.top = 0;
        r.right = DisplayWidth(d, DefaultScreen(d)); r.bottom = DisplayHeight(d, DefaultScreen(d));
        proc((void *)(intptr_t)1, dc, &r, data);
    }
    if (screens) XFree(screens);
    XCloseDisplay(d);
    return 1;
}

/* Mono's window already has the monitor's bounds. */
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

/* The keyboard check after a lost activation: no foreground window is known here, so the
   show goes on waiting rather than closing. */
void *GetForegroundWindow(void) { return NULL; }
int GetWindowThreadProcessId(void *h, int *pid) { *pid = 0; return 0; }
int SetForegroundWindow(void *h) { return 1; }
