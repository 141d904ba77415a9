/*
 * STAND-IN for user32.dll (libWin32.so): the desktop's windows, window activation, ExitWindowsEx
 * and DestroyIcon, as User32api, Win32api and User32 call them.
 * There is no Windows desktop here. The windows are the lines of a list file, $WIN32_WINDOWS or
 * else Win32Windows.txt beside the library, read at each call:
 *     handle visible processid left top right bottom title
 * (handle in hex with 0x or in decimal, visible 1 or 0, the title is the rest of the line, maybe
 * empty; lines starting with # are comments). ShowWindow, SetForegroundWindow, SetActiveWindow and
 * ExitWindowsEx are written to the log (win32.c) and never acted on: no window moves, nobody is
 * logged off and the machine is not shut down or restarted.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "gdiobj.h"
#include "win32.h"

typedef struct {
    int32_t left, top, right, bottom;
} RECT;

typedef struct {
    uintptr_t handle;
    int visible;
    DWORD pid;
    RECT rect;
    char title[256];
} window;

typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

#define MAX_WINDOWS 256

/* Reads the list file; the number of windows in it. */
static int load_windows(window *list, int max)
{
    char path[1024], line[1024];
    int count = 0;
    FILE *file;
    win32_file("WIN32_WINDOWS", "Win32Windows.txt", path, sizeof path);
    file = fopen(path, "r");
    if (!file)
        return 0;
    while (count < max && fgets(line, sizeof line, file)) {
        window *w = &list[count];
        char *p = line, *end;
        long values[6];
        int i;
        while (isspace((unsigned char)*p))
            p++;
        if (!*p || *p == '#')
            continue;
        w->handle = (uintptr_t)strtoull(p, &end, 0);
        if (end == p || w->handle == 0)
            continue;
        for (i = 0; i < 6; i++) {
            p = end;
            values[i] = strtol(p, &end, 10);
            if (end == p)
                break;
        }
        if (i < 6)
            continue;
        w->visible = values[0] != 0;
        w->pid = (DWORD)values[1];
        w->rect.left = (int32_t)values[2];
        w->rect.top = (int32_t)values[3];
        w->rect.right = (int32_t)values[4];
        w->rect.bottom = (int32_t)values[5];
        if (*end == ' ' || *end == '\t')
            end++;
        end[strcspn(end, "\r\n")] = 0;
        snprintf(w->title, sizeof w->title, "%s", end);
        count++;
    }
    fclose(file);
    return count;
}

static int find_window(void *hwnd, window *found)
{
    static window list[MAX_WINDOWS];
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    int i, n, result = 0;
    pthread_mutex_lock(&lock);
    n = load_windows(list, MAX_WINDOWS);
    for (i = 0; i < n && !result; i++)
        if (list[i].handle == (uintptr_t)hwnd) {
            *found = list[i];
            result = 1;
        }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Calls the callback for each window of the list, in its order, until the callback answers FALSE. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    window *list;
    int i, n;
    if (!proc) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    list = malloc(MAX_WINDOWS * sizeof *list);
    if (!list)
        return FALSE;
    n = load_windows(list, MAX_WINDOWS);
    for (i = 0; i < n; i++)
        if (!proc((void *)list[i].handle, lparam))
            break;
    free(list);
    errno = ERROR_SUCCESS;
    return TRUE;
}

BOOL IsWindowVisible(void *hwnd)
{
    window w;
    return find_window(hwnd, &w) && w.visible;
}

/* The title, cut to max - 1 bytes without splitting a UTF-8 character; its length. */
int GetWindowText(void *hwnd, char *text, int max)
{
    window w;
    int length;
    if (!text || max <= 0)
        return 0;
    text[0] = 0;
    if (!find_window(hwnd, &w)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    length = (int)strlen(w.title);
    if (length > max - 1) {
        length = max - 1;
        while (length > 0 && ((unsigned char)w.title[length] & 0xc0) == 0x80)
            length--;
    }
    memcpy(text, w.title, (size_t)length);
    text[length] = 0;
    return length;
}

/* The window's process; the thread answered is the process's main thread, whose id on Linux is the
   process id. */
DWORD GetWindowThreadProcessId(void *hwnd, DWORD *pid)
{
    window w;
    if (!find_window(hwnd, &w)) {
        if (pid)
            *pid = 0;
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (pid)
        *pid = w.pid;
    return w.pid;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    window w;
    if (!rect || !find_window(hwnd, &w)) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    *rect = w.rect;
    return TRUE;
}

static const char *show_name(int cmd)
{
    static const char *names[] = { "SW_HIDE", "SW_SHOWNORMAL", "SW_SHOWMINIMIZED", "SW_SHOWMAXIMIZED",
        "SW_SHOWNOACTIVATE", "SW_SHOW", "SW_MINIMIZE", "SW_SHOWMINNOACTIVE", "SW_SHOWNA", "SW_RESTORE",
        "SW_SHOWDEFAULT", "SW_FORCEMINIMIZE" };
    return cmd >= 0 && cmd < (int)(sizeof names / sizeof names[0]) ? names[cmd] : "?";
}

/* Logged only; answers whether the window was visible before, as ShowWindow does. */
BOOL ShowWindow(void *hwnd, int cmd)
{
    window w;
    int known = find_window(hwnd, &w);
    win32_log("user32 ShowWindow(0x%lx, %d %s)%s: logged, not done", (unsigned long)(uintptr_t)hwnd, cmd,
        show_name(cmd), known ? "" : " of an unknown window");
    return known && w.visible;
}

/* Logged only; answers TRUE for a window of the list. */
BOOL SetForegroundWindow(void *hwnd)
{
    window w;
    int known = find_window(hwnd, &w);
    win32_log("user32 SetForegroundWindow(0x%lx)%s: logged, not done", (unsigned long)(uintptr_t)hwnd,
        known ? "" : " of an unknown window");
    return known;
}

/* Logged only; answers the window that was active before (the last one asked for), NULL at first. */
void *SetActiveWindow(void *hwnd)
{
    static void *active;
    window w;
    void *previous = active;
    int known = find_window(hwnd, &w);
    win32_log("user32 SetActiveWindow(0x%lx)%s: logged, not done", (unsigned long)(uintptr_t)hwnd,
        known ? "" : " of an unknown window");
    if (!known) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    active = hwnd;
    return previous;
}

#define EWX_LOGOFF 0x0
#define EWX_SHUTDOWN 0x1
#define EWX_REBOOT 0x2
#define EWX_POWEROFF 0x8

/* Logged only. As on Windows, shutting down, restarting and powering off need the shutdown
   privilege enabled in the process token (advapi32 AdjustTokenPrivileges); logging off does not. */
BOOL ExitWindowsEx(unsigned int flags, DWORD reason)
{
    const char *action = flags & EWX_POWEROFF ? "EWX_POWEROFF" : flags & EWX_REBOOT ? "EWX_REBOOT"
        : flags & EWX_SHUTDOWN ? "EWX_SHUTDOWN" : "EWX_LOGOFF";
    if ((flags & (EWX_SHUTDOWN | EWX_REBOOT | EWX_POWEROFF)) && !win32_shutdown_enabled()) {
        win32_log("user32 ExitWindowsEx(0x%x %s, reason 0x%x): refused, SeShutdownPrivilege is not enabled",
            flags, action, reason);
        errno = ERROR_PRIVILEGE_NOT_HELD;
        return FALSE;
    }
    win32_log("user32 ExitWindowsEx(0x%x %s, reason 0x%x): logged, not done", flags, action, reason);
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* An HICON of the stand-ins is a libgdiplus bitmap (gdiobj.h). */
BOOL DestroyIcon(void *icon)
{
    return icon && GdipDisposeImage(icon) == GDIP_OK;
}
