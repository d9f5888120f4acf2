/* Stand-in written for this project: user32's low-level keyboard hook (SetWindowsHookExW with
 * WH_KEYBOARD_LL, UnhookWindowsHookEx, CallNextHookEx) for DeviceService's keyboard scanner.
 * The keys pressed on the X display ($DISPLAY) are caught with the RECORD extension on a thread
 * of their own and handed to the hook procedure as WM_KEYDOWN/WM_KEYUP with a KBDLLHOOKSTRUCT
 * whose vkCode is the Windows virtual-key code of the key's first keysym.
 * libX11 and libXtst are opened with dlopen, so libwin32.so needs them only when a hook is set. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

struct hook {
    HOOKPROC proc;
    Display *ctrl, *data;
    XRecordContext ctx;
    pthread_t thread;
    KeySym keysyms[256];
};

static Display *(*x_open)(const char *);
static int (*x_close)(Display *);
static int (*x_sync)(Display *, Bool);
static KeySym *(*x_mapping)(Display *, KeyCode, int, int *);
static int (*x_free)(void *);
static XRecordRange *(*r_alloc)(void);
static XRecordContext (*r_create)(Display *, int, XRecordClientSpec *, int, XRecordRange **, int);
static Status (*r_enable)(Display *, XRecordContext, XRecordInterceptProc, XPointer);
static Status (*r_disable)(Display *, XRecordContext);
static Status (*r_free_ctx)(Display *, XRecordContext);
static void (*r_free_data)(XRecordInterceptData *);

static int load(void)
{
    void *x11 = dlopen("libX11.so.6", RTLD_NOW), *xtst = dlopen("libXtst.so.6", RTLD_NOW);
    if (!x11 || !xtst) return 0;
    x_open = dlsym(x11, "XOpenDisplay"); x_close = dlsym(x11, "XCloseDisplay");
    x_sync = dlsym(x11, "XSync"); x_mapping = dlsym(x11, "XGetKeyboardMapping"); x_free = dlsym(x11, "XFree");
    r_alloc = dlsym(xtst, "XRecordAllocRange"); r_create = dlsym(xtst, "XRecordCreateContext");
    r_enable = dlsym(xtst, "XRecordEnableContext"); r_disable = dlsym(xtst, "XRecordDisableContext");
    r_free_ctx = dlsym(xtst, "XRecordFreeContext"); r_free_data = dlsym(xtst, "XRecordFreeData");
    return x_open && r_enable;
}

static uint32_t vk_of(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 0x41 + (k - XK_a);
    if (k >= XK_A && k <= XK_Z) return 0x41 + (k - XK_A);
    if (k >= XK_0 && k <= XK_9) return 0x30 + (k - XK_0);
    if (k >= XK_KP_0 && k <= XK_KP_9) return 0x60 + (k - XK_KP_0);
    if (k >= XK_F1 && k <= XK_F24) return 0x70 + (k - XK_F1);
    switch (k) {
    case XK_Return: case XK_KP_Enter: return 0x0D;
    case XK_BackSpace: return 0x08;
    case XK_Tab: return 0x09;
    case XK_Escape: return 0x1B;
    case XK_space: return 0x20;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: return 0xA5;
    case XK_Caps_Lock: return 0x14;
    case XK_semicolon: return 0xBA;
    case XK_equal: return 0xBB;
    case XK_comma: return 0xBC;
    case XK_minus: return 0xBD;
    case XK_period: return 0xBE;
    case XK_slash: return 0xBF;
    case XK_grave: return 0xC0;
    case XK_bracketleft: return 0xDB;
    case XK_backslash: return 0xDC;
    case XK_bracketright: return 0xDD;
    case XK_apostrophe: return 0xDE;
    }
    return 0;
}

static void intercept(XPointer closure, XRecordInterceptData *d)
{
    struct hook *h = (struct hook *)closure;
    if (d->category == XRecordFromServer && d->data_len > 0) {
        int type = d->data[0] & 0x7f;
        if (type == KeyPress || type == KeyRelease) {
            struct timespec ts;
            clock_gettime(CLOCK_MONOTONIC, &ts);
            KBDLLHOOKSTRUCT s = { vk_of(h->keysyms[d->data[1]]), d->data[1], type == KeyRelease ? 0x80 : 0,
                                  (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000), 0 };
            h->proc(0, type == KeyPress ? 0x100 : 0x101, (intptr_t)&s);
        }
    }
    r_free_data(d);
}

static void *run(void *arg)
{
    struct hook *h = arg;
    r_enable(h->data, h->ctx, intercept, (XPointer)h);
    return NULL;
}

void *SetWindowsHookExW(int idHook, HOOKPROC proc, void *hMod, uint32_t threadId)
{
    struct hook *h;
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range;
    int per, i;
    KeySym *map;
    if (idHook != 13 || !load()) return NULL;
    h = calloc(1, sizeof *h);
    h->proc = proc;
    h->ctrl = x_open(NULL);
    h->data = x_open(NULL);
    if (!h->ctrl || !h->data) { if (h->ctrl) x_close(h->ctrl); if (h->data) x_close(h->data); free(h); return NULL; }
    map = x_mapping(h->ctrl, 8, 248, &per);
    for (i = 0; map && i < 248; i++) h->keysyms[8 + i] = map[i * per];
    if (map) x_free(map);
    range = r_alloc();
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    h->ctx = r_create(h->ctrl, 0, &all, 1, &range, 1);
    x_free(range);
    x_sync(h->ctrl, False);
    if (!h->ctx || pthread_create(&h->thread, NULL, run, h)) { x_close(h->ctrl); x_close(h->data); free(h); return NULL; }
    return h;
}

int UnhookWindowsHookEx(void *hhk)
{
    struct hook *h = hhk;
    if (!h) return 0;
    r_disable(h->ctrl, h->ctx);
    x_sync(h->ctrl, False);
    pthread_join(h->thread, NULL);
    r_free_ctx(h->ctrl, h->ctx);
    x_close(h->data);
    x_close(h->ctrl);
    free(h);
    return 1;
}

intptr_t CallNextHookEx(void *hhk, int code, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}
