/*
 * STAND-IN for the Windows system DLLs user32, gdi32, shell32, wininet, advapi32 (and kernel32's
 * CloseHandle), all served by libWin32.so (dllmap entries of build/App.config): what the library's
 * parts share, the Win32 types and error numbers, the log and the files beside the library.
 */
#ifndef STUBS_WIN32_H
#define STUBS_WIN32_H

#include <stdint.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
#define TRUE 1
#define FALSE 0

/* GetLastError values. Mono's Marshal.GetLastWin32Error reads errno after a call declared with
   SetLastError = true, so the stand-in sets errno last. */
#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314

/* Path of a file beside this library, or the one the environment variable names. */
void win32_file(const char *env, const char *name, char *path, int size);

/* One line "<time> <text>" in the log: $WIN32_LOG, else Win32Calls.log beside the library. */
void win32_log(const char *format, ...);

/* The shutdown privilege of this process's token (advapi32.c): held, and enabled. */
int win32_shutdown_held(void);
int win32_shutdown_enabled(void);

#endif
