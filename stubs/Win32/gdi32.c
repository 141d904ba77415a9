/*
 * STAND-IN for gdi32.dll (libWin32.so): GetObject and DeleteObject of the bitmaps (HBITMAP) that
 * the ServerNetworkInterface stand-in makes, as IconHelper.BitmapIntf calls them (gdiobj.h).
 */
#include <errno.h>
#include "gdiobj.h"
#include "win32.h"

static gdi_bitmap *as_bitmap(void *object)
{
    gdi_bitmap *b = object;
    return b && b->tag == GDI_BITMAP_TAG ? b : NULL;
}

/* Copies up to size bytes of the bitmap's BITMAP; the bytes copied, or the size of BITMAP when
   buffer is NULL; 0 for what is not a bitmap of the stand-ins. */
int GetObject(void *object, int size, void *buffer)
{
    gdi_bitmap *b = as_bitmap(object);
    if (!b) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!buffer)
        return (int)sizeof(BITMAP);
    if (size <= 0)
        return 0;
    if (size > (int)sizeof(BITMAP))
        size = (int)sizeof(BITMAP);
    memcpy(buffer, &b->bitmap, (size_t)size);
    return size;
}

BOOL DeleteObject(void *object)
{
    gdi_bitmap *b = as_bitmap(object);
    if (!b)
        return FALSE;
    b->tag = 0;
    free(b);
    return TRUE;
}
