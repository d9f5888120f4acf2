/*
 * user32_bringtotop.c - stand-in for the kernel32 and user32 entry points that Lib's
 * Helpers.BringToTop calls (MethodCaller runs it before a plug-in method marked [BringToTop],
 * such as AltaLia's signing calls), written for this project. Lib.dll.config maps "kernel32.dll"
 * and "user32.dll" to libwin32.so.
 *
 * The thread id is the calling thread's own. Mono's windows are not seen by this library, so a
 * thread has no windows to enumerate: the call answers FALSE, as Windows does when it finds none.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

int EnumThreadWindows(uint32_t threadId, int (*callback)(void *hwnd, intptr_t lParam), intptr_t lParam)
{
    return 0;
}
