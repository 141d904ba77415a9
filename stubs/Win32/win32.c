/*
 * STAND-IN for the Windows system DLLs (libWin32.so): the log and the files beside the library
 * that its user32, gdi32, shell32, wininet and advapi32 parts share.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "win32.h"

void win32_file(const char *env, const char *name, char *path, int size)
{
    const char *value = getenv(env);
    Dl_info info;
    if (value && *value) {
        snprintf(path, (size_t)size, "%s", value);
        return;
    }
    snprintf(path, (size_t)size, "%s", name);
    if (dladdr((void *)win32_file, &info) && info.dli_fname) {
        const char *slash = strrchr(info.dli_fname, '/');
        if (slash)
            snprintf(path, (size_t)size, "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
    }
}

void win32_log(const char *format, ...)
{
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    char path[1024], stamp[32];
    int saved = errno;
    time_t now = time(NULL);
    struct tm tm;
    va_list args;
    FILE *file;
    win32_file("WIN32_LOG", "Win32Calls.log", path, sizeof path);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime_r(&now, &tm));
    pthread_mutex_lock(&lock);
    file = fopen(path, "a");
    if (file) {
        fprintf(file, "%s ", stamp);
        va_start(args, format);
        vfprintf(file, format, args);
        va_end(args);
        fputc('\n', file);
        fclose(file);
    }
    pthread_mutex_unlock(&lock);
    errno = saved;
}
