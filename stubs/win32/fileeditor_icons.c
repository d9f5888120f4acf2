/*
 * fileeditor_icons.c - stand-in for shell32 ExtractIconEx and user32 DestroyIcon, which the
 * IconReader of 021 (plug-in FileEditor) calls, written for this project. FileEditor.dll.config
 * maps "shell32.dll" and "user32.dll" to libwin32.so; the import is CharSet.Auto, which Mono
 * passes as UTF-8 to ExtractIconExA.
 *
 * This machine has no icon resources of Windows programs, so every file and index named by an
 * extension's DefaultIcon gives the icon that Windows gives a file without one of its own: the
 * blank document, 16x16 for the small icon and 32x32 for the large one (a 96-dpi screen). A HICON
 * under Mono is a GDI+ bitmap of libgdiplus (what Bitmap.GetHicon makes and Icon.FromHandle
 * reads), so the icon is drawn into one (GDI+ started first); DestroyIcon disposes of it.
 */
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>

enum { PixelFormat32bppARGB = 0x26200a };

static int (*create_bitmap)(int, int, int, int, void *, void **);
static int (*set_pixel)(void *, int, int, uint32_t);
static int (*dispose_image)(void *);

/* GdiplusStartupInput: version 1, no debug callback, the background thread and codecs as usual. */
static struct { uint32_t version; void *callback; int suppress_thread, suppress_codecs; } startup_input = { 1, NULL, 0, 0 };

static int gdiplus(void)
{
    static void *lib;
    uintptr_t token;
    int (*startup)(uintptr_t *, const void *, void *);
    if (!lib && (lib = dlopen("libgdiplus.so.0", RTLD_NOW))) {
        /* GDI+ answers nothing before its start-up, which Mono's System.Drawing may not have done
         * yet; Windows counts the start-ups, so one more does no harm. */
        startup = (int (*)(uintptr_t *, const void *, void *))dlsym(lib, "GdiplusStartup");
        if (startup)
            startup(&token, &startup_input, NULL);
        create_bitmap = (int (*)(int, int, int, int, void *, void **))dlsym(lib, "GdipCreateBitmapFromScan0");
        set_pixel = (int (*)(void *, int, int, uint32_t))dlsym(lib, "GdipBitmapSetPixel");
        dispose_image = (int (*)(void *))dlsym(lib, "GdipDisposeImage");
    }
    return create_bitmap && set_pixel && dispose_image;
}

/* The blank document: a white page with a grey outline and a folded top right corner. */
static void *document_icon(int size)
{
    void *bitmap = NULL;
    int x, y, left = size / 8, right = size - size / 8 - 1, fold = size / 4;
    if (!gdiplus() || create_bitmap(size, size, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0)
        return NULL;
    for (y = 0; y < size; y++)
        for (x = 0; x < size; x++) {
            uint32_t argb = 0;
            int inside = x >= left && x <= right && y <= size - 1 && x - (right - fold) <= y;
            if (inside)
                argb = (x == left || x == right || y == 0 || y == size - 1 || x - (right - fold) == y
                        || (x == right - fold && y <= fold) || (y == fold && x >= right - fold)) ? 0xff808080 : 0xffffffff;
            set_pixel(bitmap, x, y, argb);
        }
    return bitmap;
}

uint32_t ExtractIconExA(const char *file, int index, void **large, void **small, uint32_t icons)
{
    uint32_t n;
    (void)file; (void)index;
    for (n = 0; n < icons && (large || small); n++) {
        if (large && !(large[n] = document_icon(32)))
            break;
        if (small && !(small[n] = document_icon(16)))
            break;
    }
    return n;
}

int DestroyIcon(void *icon)
{
    return icon && gdiplus() && dispose_image(icon) == 0;
}
