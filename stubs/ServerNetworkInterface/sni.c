/*
 * STAND-IN for ServerNetworkInterface.dll, the product's native helper library on Windows, which
 * wraps the shell's thumbnails and icons (IconHelper.cs), the OS edition (Utility.IsOSHomeEdition)
 * and Remote Desktop virtual channels (VirtualChannel.cs).
 *   GetThumbnail  a real thumbnail of an image file, decoded and scaled with libgdiplus; 0 (NULL)
 *                 for every file it cannot decode as an image (text, folders, missing files).
 *   GetIcon       the plain icon (gdiobj.h) of a folder or of any other file, at the size asked.
 *   Both return an HBITMAP of the gdi32 stand-in (libWin32.so, gdiobj.h), 32 bits per pixel, that
 *   the caller reads with GetObject and frees with DeleteObject. The thumbnail comes top row first.
 *   The icon comes bottom row first, as from the Windows DLL, for IconHelper.CopyHBitmapToBitmap
 *   turns it over (RotateFlip). libgdiplus 6.1 loses that flip (it ignores flips of a bitmap that a
 *   Graphics has drawn into): where a test at CreateIconHelperObject finds the flip lost, the
 *   icon comes top row first, so that it arrives upright either way.
 *   IsOSHomeEdition  writes the OS name (PRETTY_NAME of /etc/os-release, else uname) and answers 0:
 *                 not a home edition, so Remote Desktop counts as supported.
 *   The Remote Desktop channel calls find no Remote Desktop session: they fail (-1) and tell the
 *   debug handler given with SetDebugHandler; IsConsoleSession answers 1 (the console session).
 */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include "../Win32/gdiobj.h"

#define ICON_HELPER_TAG 0x48434f49u /* "IOCH" */

typedef struct {
    uint32_t tag;
} icon_helper;

typedef void GpGraphics;
int GdipGetImageGraphicsContext(GpImage *image, GpGraphics **graphics);
int GdipDeleteGraphics(GpGraphics *graphics);
int GdipImageRotateFlip(GpImage *image, int type);
int GdipBitmapGetPixel(GpBitmap *bitmap, int x, int y, uint32_t *color);
#define RotateNoneFlipY 6

/* 1 when libgdiplus flips a bitmap that a Graphics was made for, as IconHelper asks it to */
static int flip_works = 1;

static void test_flip(void)
{
    GpBitmap *bitmap = NULL;
    GpGraphics *graphics = NULL;
    GpRect rect = { 0, 0, 1, 2 };
    BitmapData data;
    uint32_t top = 0;
    if (GdipCreateBitmapFromScan0(1, 2, 0, PixelFormat32bppARGB, NULL, &bitmap) != GDIP_OK)
        return;
    if (GdipBitmapLockBits(bitmap, &rect, ImageLockModeWrite, PixelFormat32bppARGB, &data) == GDIP_OK) {
        ((uint32_t *)data.Scan0)[0] = 0xffff0000u;
        ((uint32_t *)((char *)data.Scan0 + data.Stride))[0] = 0xff0000ffu;
        GdipBitmapUnlockBits(bitmap, &data);
        if (GdipGetImageGraphicsContext(bitmap, &graphics) == GDIP_OK)
            GdipDeleteGraphics(graphics);
        if (GdipImageRotateFlip(bitmap, RotateNoneFlipY) == GDIP_OK && GdipBitmapGetPixel(bitmap, 0, 0, &top) == GDIP_OK)
            flip_works = top == 0xff0000ffu;
    }
    GdipDisposeImage(bitmap);
}

typedef void (*debug_proc)(const char *message);
static debug_proc debugproc;

static void debug(const char *format, ...)
{
    char text[512];
    va_list args;
    if (!debugproc)
        return;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    debugproc(text);
}

void SetDebugHandler(debug_proc func)
{
    debugproc = func;
}

void *CreateIconHelperObject(void)
{
    icon_helper *helper = calloc(1, sizeof *helper);
    static int tested;
    if (helper)
        helper->tag = ICON_HELPER_TAG;
    gdiplus_start();
    if (!tested) {
        test_flip();
        tested = 1;
    }
    return helper;
}

void DestroyIconHelper(void *obj)
{
    icon_helper *helper = obj;
    if (helper && helper->tag == ICON_HELPER_TAG) {
        helper->tag = 0;
        free(helper);
    }
}

static int valid_helper(void *obj)
{
    return obj && ((icon_helper *)obj)->tag == ICON_HELPER_TAG;
}

/* The caller's UTF-8 name (length bytes, no terminator) as a NUL-terminated string. */
static char *utf8_name(const char *name, int length)
{
    char *s;
    if (!name || length < 0)
        return NULL;
    s = malloc((size_t)length + 1);
    if (s) {
        memcpy(s, name, (size_t)length);
        s[length] = 0;
    }
    return s;
}

/* UTF-8 to the UTF-16 (WCHAR) that GDI+ takes for file names; NULL for broken UTF-8. */
static uint16_t *utf16_name(const char *s)
{
    size_t n = strlen(s), i = 0, o = 0;
    uint16_t *w = malloc((n * 2 + 1) * sizeof *w);
    if (!w)
        return NULL;
    while (i < n) {
        unsigned char c = (unsigned char)s[i];
        uint32_t cp;
        int more = c < 0x80 ? 0 : (c & 0xe0) == 0xc0 ? 1 : (c & 0xf0) == 0xe0 ? 2 : (c & 0xf8) == 0xf0 ? 3 : -1;
        if (more < 0 || i + (size_t)more >= n)
            goto bad;
        cp = more == 0 ? c : more == 1 ? (c & 0x1fu) : more == 2 ? (c & 0x0fu) : (c & 0x07u);
        for (i++; more > 0; more--, i++) {
            if (((unsigned char)s[i] & 0xc0) != 0x80)
                goto bad;
            cp = (cp << 6) | ((unsigned char)s[i] & 0x3fu);
        }
        if (cp >= 0x10000) {
            cp -= 0x10000;
            w[o++] = (uint16_t)(0xd800 + (cp >> 10));
            w[o++] = (uint16_t)(0xdc00 + (cp & 0x3ff));
        } else {
            w[o++] = (uint16_t)cp;
        }
    }
    w[o] = 0;
    return w;
bad:
    free(w);
    return NULL;
}

/* Copies a libgdiplus bitmap into a new HBITMAP, top row first. */
static gdi_bitmap *copy_to_hbitmap(GpBitmap *image, int width, int height)
{
    GpRect rect = { 0, 0, width, height };
    BitmapData data;
    gdi_bitmap *result;
    int y;
    if (GdipBitmapLockBits(image, &rect, ImageLockModeRead, PixelFormat32bppARGB, &data) != GDIP_OK)
        return NULL;
    result = gdi_bitmap_new(width, height);
    if (result)
        for (y = 0; y < height; y++)
            memcpy(result->pixels + (size_t)y * (size_t)width, (char *)data.Scan0 + (size_t)y * (size_t)data.Stride, (size_t)width * 4);
    GdipBitmapUnlockBits(image, &data);
    return result;
}

/* A thumbnail of the image file that fits width x height, its proportions kept, never enlarged. */
void *GetThumbnail(void *obj, const char *filename, int length, int width, int height)
{
    char *name = utf8_name(filename, length);
    uint16_t *wname = name ? utf16_name(name) : NULL;
    GpImage *image = NULL, *thumb = NULL;
    gdi_bitmap *result = NULL;
    struct stat st;
    uint32_t iw = 0, ih = 0;
    int type = 0, tw, th;
    if (!valid_helper(obj) || !wname || width <= 0 || height <= 0 || stat(name, &st) != 0 || !S_ISREG(st.st_mode))
        goto done;
    gdiplus_start();
    if (GdipLoadImageFromFile(wname, &image) != GDIP_OK || GdipGetImageType(image, &type) != GDIP_OK
        || type != ImageTypeBitmap || GdipGetImageWidth(image, &iw) != GDIP_OK
        || GdipGetImageHeight(image, &ih) != GDIP_OK || iw == 0 || ih == 0)
        goto done;
    tw = (int)iw;
    th = (int)ih;
    if (tw > width || th > height) {
        if ((double)width / iw < (double)height / ih) {
            tw = width;
            th = (int)((double)ih * width / iw + 0.5);
        } else {
            th = height;
            tw = (int)((double)iw * height / ih + 0.5);
        }
        if (tw < 1)
            tw = 1;
        if (th < 1)
            th = 1;
    }
    if (GdipGetImageThumbnail(image, (uint32_t)tw, (uint32_t)th, &thumb, NULL, NULL) == GDIP_OK)
        result = copy_to_hbitmap(thumb, tw, th);
done:
    if (thumb)
        GdipDisposeImage(thumb);
    if (image)
        GdipDisposeImage(image);
    free(wname);
    free(name);
    return result;
}

/* The plain icon of a folder or a file, bottom row first as in a Windows DIB (see the top). */
void *GetIcon(void *obj, const char *filename, int length, int width, int height)
{
    char *name = utf8_name(filename, length);
    gdi_bitmap *result = NULL;
    struct stat st;
    int y;
    if (valid_helper(obj) && name && width > 0 && height > 0 && (result = gdi_bitmap_new(width, height))) {
        uint32_t *rows = malloc((size_t)width * (size_t)height * 4);
        if (!rows) {
            free(result);
            result = NULL;
        } else {
            plain_icon(rows, width, height, width, stat(name, &st) == 0 && S_ISDIR(st.st_mode));
            for (y = 0; y < height; y++)
                memcpy(result->pixels + (size_t)y * (size_t)width, rows + (size_t)(flip_works ? height - 1 - y : y) * (size_t)width,
                    (size_t)width * 4);
            free(rows);
        }
    }
    free(name);
    return result;
}

int IsOSHomeEdition(char *osname)
{
    char line[512], name[256] = "";
    FILE *file = fopen("/etc/os-release", "r");
    if (file) {
        while (fgets(line, sizeof line, file))
            if (strncmp(line, "PRETTY_NAME=", 12) == 0) {
                char *value = line + 12, *end;
                if (*value == '"' || *value == '\'')
                    value++;
                end = value + strcspn(value, "\"'\n");
                snprintf(name, sizeof name, "%.*s", (int)(end - value), value);
            }
        fclose(file);
    }
    if (!name[0]) {
        struct utsname u;
        if (uname(&u) == 0)
            snprintf(name, sizeof name, "%s %s", u.sysname, u.release);
    }
    if (osname)
        strcpy(osname, name);
    return 0;
}

/* Remote Desktop virtual channels: there is no Remote Desktop session here. */
int InitializeNetworkServer(const char *vc_name, int usage, int port, int *session_id)
{
    if (session_id)
        *session_id = -1;
    debug("ServerNetworkInterface: no Remote Desktop session, virtual channel %s (usage %d, port %d) not opened",
        vc_name ? vc_name : "", usage, port);
    return -1;
}

int DestroyNetworkServer(int session_id)
{
    debug("ServerNetworkInterface: no Remote Desktop session %d to close", session_id);
    return -1;
}

int SendVCCommand(int session_id, void *header, void *data, int timeout)
{
    debug("ServerNetworkInterface: no Remote Desktop session %d, command not sent", session_id);
    return -1;
}

int SetWindowHandle(int session_id, void *window)
{
    return -1;
}

int IsConsoleSession(void)
{
    return 1;
}

int RegisterSessionNotification(void *window)
{
    debug("ServerNetworkInterface: no Remote Desktop sessions to report");
    return -1;
}

int UnRegisterSessionNotification(void *window)
{
    return -1;
}
