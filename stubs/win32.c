/*
 * Stand-in for the Windows shell's user32.dll and dwmapi.dll, built twice with gcc, into
 * libuser32.so and libdwmapi.so, so that Mono finds the entry points the app imports through
 * LD_LIBRARY_PATH. There is no window manager to talk to: each call does nothing and reports
 * success, and RegisterWindowMessage hands out a new id per name, as Windows does.
 */
#include <string.h>

static char names[64][128];
static int count;

/* Registered ids lie in 0xC000..0xFFFF; the same name always gives the same id. */
static int register_name(const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0) return 0xC000 + i;
    if (count == 64) return 0;
    strncpy(names[count], name, 127);
    return 0xC000 + count++;
}

int RegisterWindowMessageW(const unsigned short *name)
{
    char ascii[128];
    int i = 0;
    for (; name[i] && i < 127; i++) ascii[i] = (char)name[i];
    ascii[i] = 0;
    return register_name(ascii);
}

int RegisterWindowMessage(const unsigned short *name) { return RegisterWindowMessageW(name); }
int ReleaseCapture(void) { return 1; }
long SendMessage(long hwnd, int msg, int wparam, int lparam) { return 0; }
int SetProcessDpiAwarenessContext(long value) { return 1; }
int DwmSetWindowAttribute(long hwnd, int attr, const int *value, int size) { return 0; }
