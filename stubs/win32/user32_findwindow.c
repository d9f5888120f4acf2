/*
 * user32_findwindow.c - stand-in for the user32 entry point that Lib's Helpers.IsWindowExist
 * calls (033's Scanner looks for its proxy window by caption), written for this project.
 * Lib.dll.config maps "user32" (the name of that DllImport) to libwin32.so.
 *
 * Mono's windows are not seen by this library, so no top-level window has the caption: the call
 * answers NULL, as Windows does when it finds none.
 */
#include <stddef.h>

void *FindWindow(const char *className, const char *windowName)
{
    return NULL;
}
