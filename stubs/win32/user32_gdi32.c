/*
 * user32_gdi32.c - stand-in for the user32 and gdi32 entry points that the launcher (023) calls
 * while it starts and shows its windows, written for this project. Launcher.exe.config maps
 * "user32.dll" and "gdi32.dll" to libwin32.so; NormeVio.dll.config maps "user32.dll" for the
 * screenshot hotkeys of 031, which the launcher's main window registers.
 *
 * The screen is one of 96 dpi. Window handles are Mono's own, which this library cannot look
 * into: it knows no window above or below another and no window's rectangle, so it answers as
 * Windows does when there is nothing to report. No system-wide hotkey can be had here: a
 * registration is refused as Windows refuses a combination that another program holds.
 */
#include <stddef.h>

typedef struct { int left, top, right, bottom; } rect_t;

enum { LOGPIXELSX = 88, LOGPIXELSY = 90 };

/* gdi32: only the screen resolution is known. */
int GetDeviceCaps(void *hdc, int index)
{
    return (index == LOGPIXELSX || index == LOGPIXELSY) ? 96 : 0;
}

int IsWindow(void *hwnd)
{
    return hwnd != NULL;
}

/* No window is known next to another in the z-order. */
void *GetWindow(void *hwnd, unsigned int cmd)
{
    return NULL;
}

int IsWindowVisible(void *hwnd)
{
    return 0;
}

/* The rectangle is unknown: the call fails with an empty rectangle. */
int GetWindowRect(void *hwnd, rect_t *rect)
{
    if (rect)
        rect->left = rect->top = rect->right = rect->bottom = 0;
    return 0;
}

int IntersectRect(rect_t *dst, const rect_t *a, const rect_t *b)
{
    rect_t r;
    r.left = a->left > b->left ? a->left : b->left;
    r.top = a->top > b->top ? a->top : b->top;
    r.right = a->right < b->right ? a->right : b->right;
    r.bottom = a->bottom < b->bottom ? a->bottom : b->bottom;
    if (r.left >= r.right || r.top >= r.bottom)
    {
        dst->left = dst->top = dst->right = dst->bottom = 0;
        return 0;
    }
    *dst = r;
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    return 0;
}

/* Nothing was registered, so there is nothing to unregister. */
int UnregisterHotKey(void *hwnd, int id)
{
    return 0;
}
