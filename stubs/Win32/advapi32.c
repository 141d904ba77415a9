/*
 * STAND-IN for advapi32.dll (and kernel32's CloseHandle) in libWin32.so: the process token and its
 * shutdown privilege, as Win32api.GetUserShutdownCapabilities calls them.
 * Windows grants SeShutdownPrivilege ("Shut down the system") by policy; here the process holds it
 * when it runs as root (the Administrators' part) or has the Linux capability that allows a
 * reboot, CAP_SYS_BOOT, in its permitted set. Enabling it with AdjustTokenPrivileges is what
 * ExitWindowsEx (user32.c) then asks for. Only the privilege the program uses is known.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include "win32.h"

#define SE_SHUTDOWN_PRIVILEGE 19
#define SE_PRIVILEGE_ENABLED 0x2
#define TOKEN_TAG 0x4e4b4f54u /* "TOKN" */
#define CAP_SYS_BOOT 22

typedef struct {
    DWORD LowPart;
    int32_t HighPart;
} LUID;

typedef struct {
    LUID Luid;
    DWORD Attributes;
} LUID_AND_ATTRIBUTES;

typedef struct {
    DWORD PrivilegeCount;
    LUID_AND_ATTRIBUTES Privileges[1];
} TOKEN_PRIVILEGES;

typedef struct {
    uint32_t tag;
    DWORD access;
} token;

/* The token of a process is one for all its handles: its enabled privilege lives here. */
static volatile int shutdown_enabled;

int win32_shutdown_held(void)
{
    char line[256];
    unsigned long long permitted = 0;
    FILE *file;
    if (geteuid() == 0)
        return 1;
    file = fopen("/proc/self/status", "r");
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "CapPrm: %llx", &permitted) == 1)
            break;
    fclose(file);
    return (permitted >> CAP_SYS_BOOT) & 1;
}

int win32_shutdown_enabled(void)
{
    return shutdown_enabled;
}

/* A handle to this process's token (any process handle stands for this process). */
BOOL OpenProcessToken(void *process, DWORD access, void **handle)
{
    token *t;
    if (!handle) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    t = calloc(1, sizeof *t);
    if (!t)
        return FALSE;
    t->tag = TOKEN_TAG;
    t->access = access;
    *handle = t;
    errno = ERROR_SUCCESS;
    return TRUE;
}

BOOL CloseHandle(void *handle)
{
    token *t = handle;
    if (!t || t->tag != TOKEN_TAG) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    t->tag = 0;
    free(t);
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* The LUID of a privilege of this machine (system NULL or empty). */
BOOL LookupPrivilegeValue(const char *system, const char *name, LUID *luid)
{
    if (!name || !luid || (system && *system)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    if (strcasecmp(name, "SeShutdownPrivilege") != 0) {
        errno = ERROR_NO_SUCH_PRIVILEGE;
        return FALSE;
    }
    luid->LowPart = SE_SHUTDOWN_PRIVILEGE;
    luid->HighPart = 0;
    errno = ERROR_SUCCESS;
    return TRUE;
}

/* TRUE when done; then the last error is ERROR_NOT_ALL_ASSIGNED if a privilege asked for is not
   held, as on Windows. The previous state is not reported (the program passes NULL). */
BOOL AdjustTokenPrivileges(void *handle, BOOL disable_all, const TOKEN_PRIVILEGES *state, DWORD length,
    void *previous, DWORD *return_length)
{
    token *t = handle;
    int all_assigned = 1;
    DWORD i;
    if (!t || t->tag != TOKEN_TAG) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    if (return_length)
        *return_length = 0;
    if (disable_all) {
        shutdown_enabled = 0;
    } else {
        if (!state) {
            errno = ERROR_INVALID_PARAMETER;
            return FALSE;
        }
        for (i = 0; i < state->PrivilegeCount; i++) {
            const LUID_AND_ATTRIBUTES *p = &state->Privileges[i];
            if (p->Luid.LowPart == SE_SHUTDOWN_PRIVILEGE && p->Luid.HighPart == 0 && win32_shutdown_held())
                shutdown_enabled = (p->Attributes & SE_PRIVILEGE_ENABLED) != 0;
            else
                all_assigned = 0;
        }
    }
    errno = all_assigned ? ERROR_SUCCESS : ERROR_NOT_ALL_ASSIGNED;
    return TRUE;
}
