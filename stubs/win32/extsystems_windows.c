/*
 * extsystems_windows.c - stand-in for the user32 entry points of 019's WindowsHelper (Checker1C
 * looks for 1C's windows every 5 s), written for this project. ExtSystems.dll.config maps
 * "user32.dll" to libwin32.so.
 *
 * This machine shows no windows of another program: EnumWindows calls the callback for none and
 * succeeds, and the calls on a window answer what Windows answers for a handle that names none.
 */
#include <stdint.h>
#include <stddef.h>

int EnumWindows(int (*callback)(void *hwnd, intptr_t *lParam), intptr_t lParam)
{
    return 1;
}

int GetClassNameW(void *hwnd, uint16_t *name, int max)
{
    if (name != NULL && max > 0)
        name[0] = 0;
    return 0;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    if (text != NULL && max > 0)
        text[0] = 0;
    return 0;
}

void *FindWindowExW(void *parent, void *childAfter, const uint16_t *className, const uint16_t *windowName)
{
    return NULL;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    if (pid != NULL)
        *pid = 0;
    return 0;
}

int PostMessageW(void *hwnd, unsigned int msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}
