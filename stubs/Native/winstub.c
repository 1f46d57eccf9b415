/* Stand-in for the Windows calls the driver makes through DllImport (kernel32: WTSGetActiveConsoleSessionId,
   LoadLibrary, FreeLibrary; user32: EnumDisplayDevices): the screens of the X display are the display
   adapters, each with one monitor; libraries load from this library's folder (the program's) first. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <X11/Xlib.h>

/* Mono gives every process Process.SessionId 0, so the console session is 0 as well. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 0;
}

void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[4096];
    const char *slash;
    void *h;
    if (!strchr(name, '/') && !strchr(name, '\\') && dladdr((void *)LoadLibrary, &self)
        && (slash = strrchr(self.dli_fname, '/')))
    {
        snprintf(path, sizeof path, "%.*s/%s", (int)(slash - self.dli_fname), self.dli_fname, name);
        if ((h = dlopen(path, RTLD_NOW)))
            return h;
    }
    return dlopen(name, RTLD_NOW);
}

int FreeLibrary(void *h)
{
    return h && dlclose(h) == 0;
}

/* Copies ASCII s into a field of n chars, c bytes each (1: UTF-8, 2: UTF-16LE), zero filled. */
static void put(char *f, int c, int n, const char *s)
{
    memset(f, 0, (size_t)n * c);
    for (int i = 0; s[i] && i < n - 1; i++)
        f[i * c] = s[i];
}

/* DISPLAY_DEVICE: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128], DeviceKey[128];
   cb is 424 for 1-byte chars, 840 for UTF-16. */
int EnumDisplayDevices(const char *device, uint32_t num, char *dd, uint32_t flags)
{
    int c = *(int32_t *)dd == 424 ? 1 : *(int32_t *)dd == 840 ? 2 : 0;
    int screen = device ? (num == 0 && !strncmp(device, "\\\\.\\DISPLAY", 11) ? atoi(device + 11) - 1 : -1) : (int)num;
    char name[32], text[128], id[128], key[128];
    uint32_t state;
    Display *d;
    (void)flags;
    if (!c || screen < 0 || !(d = XOpenDisplay(NULL)))
        return 0;
    if (screen >= ScreenCount(d))
    {
        XCloseDisplay(d);
        return 0;
    }
    snprintf(text, sizeof text, "X screen %d %dx%d", screen, DisplayWidth(d, screen), DisplayHeight(d, screen));
    XCloseDisplay(d);
    snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Class\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", screen);
    if (device)
    {
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%d\\Monitor0", screen + 1);
        snprintf(id, sizeof id, "MONITOR\\XVFB%d\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", screen, screen);
        state = 3; /* active, attached */
    }
    else
    {
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", screen + 1);
        snprintf(id, sizeof id, "X11\\SCREEN%d", screen);
        state = screen == 0 ? 5 : 1; /* attached to desktop (+ primary) */
    }
    put(dd + 4, c, 32, name);
    put(dd + 4 + 32 * c, c, 128, text);
    memcpy(dd + 4 + 160 * c, &state, 4);
    put(dd + 8 + 160 * c, c, 128, id);
    put(dd + 8 + 288 * c, c, 128, key);
    return 1;
}
