/*
 * STAND-IN part shared by the Windows DLL stand-ins libWin32.so (gdi32, shell32, user32) and
 * libServerNetworkInterface.so: what Windows' GDI keeps behind an HBITMAP, and the GDI+ flat API
 * of libgdiplus (Mono's System.Drawing engine) that both call.
 *
 * An HBITMAP of the stand-ins points to a gdi_bitmap: the BITMAP that gdi32 GetObject hands out
 * (32 bits per pixel, bmBits pointing to the pixels that follow) and a tag by which gdi32 tells
 * its bitmaps from other handles. An HICON is, as in Mono on Unix, a libgdiplus bitmap (GpBitmap *):
 * Icon.FromHandle clones it with GdipCreateBitmapFromHICON, and user32 DestroyIcon disposes of it.
 */
#ifndef STUBS_GDIOBJ_H
#define STUBS_GDIOBJ_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* wingdi.h BITMAP */
typedef struct {
    int32_t bmType;
    int32_t bmWidth;
    int32_t bmHeight;
    int32_t bmWidthBytes;
    uint16_t bmPlanes;
    uint16_t bmBitsPixel;
    void *bmBits;
} BITMAP;

#define GDI_BITMAP_TAG 0x50414d42u /* "BMAP" */

typedef struct {
    uint32_t tag;
    BITMAP bitmap;
    uint32_t pixels[];
} gdi_bitmap;

/* A width x height bitmap of 32-bit pixels (0xAARRGGBB, i.e. B,G,R,A in memory), all clear. */
static inline gdi_bitmap *gdi_bitmap_new(int width, int height)
{
    gdi_bitmap *b = calloc(1, sizeof(gdi_bitmap) + (size_t)width * (size_t)height * 4);
    if (!b)
        return NULL;
    b->tag = GDI_BITMAP_TAG;
    b->bitmap.bmWidth = width;
    b->bitmap.bmHeight = height;
    b->bitmap.bmWidthBytes = width * 4;
    b->bitmap.bmPlanes = 1;
    b->bitmap.bmBitsPixel = 32;
    b->bitmap.bmBits = b->pixels;
    return b;
}

/* The plain icon of the stand-ins, drawn at any size into rows of `stride` pixels, top row first:
   a folder (yellow, with a tab) or a document (a white page with a folded corner and text lines). */
static inline void plain_icon(uint32_t *px, int w, int h, int stride, int folder)
{
    int x, y;
    memset(px, 0, (size_t)stride * (size_t)h * 4);
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++) {
            uint32_t c = 0;
            if (folder) {
                int top = h / 5, tab = h / 10;
                int inside = x >= w / 16 && x < w - w / 16 && y >= top && y < h - h / 8;
                int in_tab = x >= w / 16 && x < w / 2 && y >= top - tab && y < top;
                if (inside || in_tab) {
                    int edge = x == w / 16 || x == w - w / 16 - 1 || y == h - h / 8 - 1 || y == top - tab;
                    c = edge ? 0xffb08a1eu : (y < top + h / 8 ? 0xffe8c050u : 0xfff5d26au);
                }
            } else {
                int left = w / 6, right = w - w / 6, fold = w / 4;
                int inside = x >= left && x < right && y >= h / 16 && y < h - h / 16;
                int cut = x - (right - fold) > y - h / 16; /* above the fold's diagonal */
                if (inside && !cut) {
                    int edge = x == left || x == right - 1 || y == h / 16 || y == h - h / 16 - 1
                        || x - (right - fold) == y - h / 16;
                    int text = x > left + w / 10 && x < right - w / 10 && y > h / 3 && (y - h / 3) % (h / 8 > 1 ? h / 8 : 2) == 0;
                    c = edge ? 0xff6e7a86u : text ? 0xffa0aab4u : 0xffffffffu;
                }
            }
            px[(size_t)y * (size_t)stride + (size_t)x] = c;
        }
}

/* GDI+ flat API (gdiplusflat.h), as libgdiplus serves it */
typedef void GpImage;
typedef void GpBitmap;
typedef struct {
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;
typedef struct {
    int X, Y, Width, Height;
} GpRect;
/* libgdiplus writes more than GDI+'s BitmapData: palette, properties, resolution, flags, origin
   follow (Mono's BitmapData class has them too), so room is left for them. */
typedef struct {
    uint32_t Width, Height;
    int32_t Stride;
    int32_t PixelFormat;
    void *Scan0;
    uintptr_t Reserved;
    char libgdiplus_fields[128];
} BitmapData;

#define GDIP_OK 0
#define PixelFormat32bppARGB 0x26200a
#define ImageLockModeRead 1
#define ImageLockModeWrite 2
#define ImageTypeBitmap 1

int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipLoadImageFromFile(const uint16_t *filename, GpImage **image);
int GdipGetImageType(GpImage *image, int *type);
int GdipGetImageWidth(GpImage *image, uint32_t *width);
int GdipGetImageHeight(GpImage *image, uint32_t *height);
int GdipGetImageThumbnail(GpImage *image, uint32_t width, uint32_t height, GpImage **thumb, void *callback, void *data);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, GpBitmap **bitmap);
int GdipBitmapLockBits(GpBitmap *bitmap, const GpRect *rect, uint32_t flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(GpBitmap *bitmap, BitmapData *data);
int GdipDisposeImage(GpImage *image);

/* GDI+ must be started before its first use; starting it again is harmless (Mono's System.Drawing
   starts it too). It is never shut down here: the process's System.Drawing goes on using it. */
static inline void gdiplus_start(void)
{
    static int started;
    if (!started) {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        void *output[2] = { NULL, NULL }; /* GdiplusStartupOutput */
        uintptr_t token;
        started = GdiplusStartup(&token, &input, output) == GDIP_OK;
    }
}

#endif
