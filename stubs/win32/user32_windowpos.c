/*
 * user32_windowpos.c - stand-in for the user32 entry point that Lib's Helpers.SetWindowTop calls
 * (the file dialog of 014 raises its window with it), written for this project. Lib.dll.config
 * maps "user32.dll" to libwin32.so.
 *
 * Window handles are Mono's own, which this library cannot move or raise; Mono raises its
 * windows itself (the caller's TopMost). The call changes nothing and succeeds for a window, as
 * Windows does for a request that leaves the window where it is.
 */
#include <stddef.h>

int SetWindowPos(void *hwnd, int insertAfter, int x, int y, int cx, int cy, unsigned int flags)
{
    return hwnd != NULL;
}
