/*
 * STAND-IN for shell32.dll (libWin32.so): SHGetFileInfo with SHGFI_ICON, as IconHelper calls it.
 * There are no shell file associations here: a folder gets the plain folder icon, anything else
 * the plain document icon (gdiobj.h), 32x32 (SHGFI_LARGEICON) or 16x16 (SHGFI_SMALLICON). The
 * HICON is a libgdiplus bitmap, which Mono's Icon.FromHandle takes (GdipCreateBitmapFromHICON
 * clones it) and user32 DestroyIcon disposes of.
 */
#include <errno.h>
#include <sys/stat.h>
#include "gdiobj.h"
#include "win32.h"

#define SHGFI_SMALLICON 0x1
#define SHGFI_USEFILEATTRIBUTES 0x10
#define SHGFI_ICON 0x100
#define FILE_ATTRIBUTE_DIRECTORY 0x10

/* shellapi.h SHFILEINFO, the 8-bit form: Mono hands CharSet.Auto strings over as UTF-8 on Unix */
typedef struct {
    void *hIcon;
    int iIcon;
    DWORD dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

/* An icon of size x size as a libgdiplus bitmap; NULL when it cannot be made. */
static void *make_icon(int size, int folder)
{
    GpBitmap *bitmap = NULL;
    GpRect rect = { 0, 0, size, size };
    BitmapData data;
    gdiplus_start();
    if (GdipCreateBitmapFromScan0(size, size, 0, PixelFormat32bppARGB, NULL, &bitmap) != GDIP_OK)
        return NULL;
    if (GdipBitmapLockBits(bitmap, &rect, ImageLockModeWrite, PixelFormat32bppARGB, &data) != GDIP_OK) {
        GdipDisposeImage(bitmap);
        return NULL;
    }
    plain_icon(data.Scan0, size, size, data.Stride / 4, folder);
    GdipBitmapUnlockBits(bitmap, &data);
    return bitmap;
}

/* With SHGFI_USEFILEATTRIBUTES the icon follows the attributes given and the file need not exist;
   without it the path must exist. Nonzero on success. */
uintptr_t SHGetFileInfo(const char *path, DWORD attributes, SHFILEINFO *info, unsigned int size, unsigned int flags)
{
    struct stat st;
    int folder;
    if (!path || !info || size < sizeof(SHFILEINFO)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    /* as Windows does, whatever the flags */
    info->hIcon = NULL;
    info->szDisplayName[0] = 0;
    info->szTypeName[0] = 0;
    if (flags & SHGFI_USEFILEATTRIBUTES) {
        folder = (attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
    } else {
        if (stat(path, &st) != 0)
            return 0;
        folder = S_ISDIR(st.st_mode);
    }
    /* the index of the system image list: 0 the document, 3 the closed folder */
    info->iIcon = folder ? 3 : 0;
    if (flags & SHGFI_ICON) {
        info->hIcon = make_icon(flags & SHGFI_SMALLICON ? 16 : 32, folder);
        if (!info->hIcon)
            return 0;
    }
    return 1;
}
