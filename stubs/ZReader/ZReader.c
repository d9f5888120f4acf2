/* Stand-in written for this project: the Z-reader library (ZReader.dll) of DeviceService's card
 * reader (ProxReaderImpl), built as libZReader.so beside DeviceService.dll.
 * A reader on port P is the folder $ZREADER_DIR/P ($ZREADER_DIR is /tmp/zreader unless set); a card
 * lies on it while the file $ZREADER_DIR/P/card exists, holding an EM-Marine number as
 * "<series>,<number>" (e.g. 7,12345). Once ZR_Rd_SetNotification is called, a thread looks at the
 * file every 100 ms and calls the notify callback with 100 (card in) or 101 (card out) and the card
 * (ZR_CARD_INFO: type 1 = EM, number bytes [count, number low, number high, series]). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <dirent.h>

#define ZP_E_CANT_OPEN (-9)
#define ZP_E_INVALID_ARG (-2)
#define ZR_E_NO_CARD (-20)

typedef int (*NOTIFYPROC)(uint32_t msg, void *param, void *user);
typedef int (*ENUMPROC)(void *info, void *port, void *user);

typedef struct { int nType; uint16_t *szName; void *pAddress; int nRdType; void *pSocketRole; int nId; uint32_t nFlags; } OPEN_PARAMS;
typedef struct { uint32_t nNMask; NOTIFYPROC pfnCallback; void *pUserData; uint32_t nCheckCardPeriod; uint32_t nCheckInputPeriod; } NOTIFY_SETTINGS;
typedef struct { int nReplyTimeout; int nMaxTries; void *hAbortEvent; int nReplyTimeout0; int nCheckPeriod; } WAIT_SETTINGS;
typedef struct { int nType; uint8_t nNum[16]; } CARD_INFO;

struct reader {
    char dir[512];
    NOTIFYPROC proc;
    void *user;
    volatile int stop;
    pthread_t thread;
    int watching;
};

static const char *base(void)
{
    const char *d = getenv("ZREADER_DIR");
    return d ? d : "/tmp/zreader";
}

/* The card on the reader, 1 if there is one. */
static int card(struct reader *r, CARD_INFO *c)
{
    char path[600];
    int series = 0, number = 0;
    FILE *f;
    snprintf(path, sizeof path, "%s/card", r->dir);
    if (!(f = fopen(path, "r"))) return 0;
    if (fscanf(f, "%d,%d", &series, &number) < 1) { fclose(f); return 0; }
    fclose(f);
    memset(c, 0, sizeof *c);
    c->nType = 1;
    c->nNum[0] = 3;
    c->nNum[1] = number & 0xff;
    c->nNum[2] = (number >> 8) & 0xff;
    c->nNum[3] = series & 0xff;
    return 1;
}

static void *watch(void *arg)
{
    struct reader *r = arg;
    CARD_INFO last, now;
    int on = 0;
    while (!r->stop) {
        int present = card(r, &now);
        if (present && (!on || memcmp(&now, &last, sizeof now))) {
            if (on) r->proc(101, &last, r->user);
            r->proc(100, &now, r->user);
            last = now;
            on = 1;
        } else if (!present && on) {
            r->proc(101, &last, r->user);
            on = 0;
        }
        usleep(100000);
    }
    return NULL;
}

int ZR_Initialize(uint32_t flags) { return 0; }

int ZR_Finalyze(void) { return 0; }

int ZR_EnumReaders(int *types, int count, ENUMPROC proc, void *user, WAIT_SETTINGS wait, uint32_t flags)
{
    DIR *d = opendir(base());
    struct dirent *e;
    int n = 0;
    if (!d) return 0;
    while ((e = readdir(d))) {
        int type = 1, i;
        uint16_t port[128] = { 0 };
        if (e->d_name[0] == '.') continue;
        for (i = 0; e->d_name[i] && i < 127; i++) port[i] = (unsigned char)e->d_name[i];
        n++;
        if (!proc(&type, port, user)) break;
    }
    closedir(d);
    return n;
}

int ZR_Rd_Open(void **handle, OPEN_PARAMS *open, int *info)
{
    struct reader *r;
    struct stat st;
    char name[256];
    int i;
    if (!open || !open->szName) return ZP_E_INVALID_ARG;
    for (i = 0; open->szName[i] && i < 255; i++) name[i] = (char)open->szName[i];
    name[i] = 0;
    r = calloc(1, sizeof *r);
    snprintf(r->dir, sizeof r->dir, "%s/%s", base(), name);
    if (stat(r->dir, &st) || !S_ISDIR(st.st_mode)) { free(r); return ZP_E_CANT_OPEN; }
    if (info) *info = 1;
    *handle = r;
    return 0;
}

int ZR_Rd_FindCard(void *handle, int *type, uint8_t *number)
{
    CARD_INFO c;
    if (!handle) return ZP_E_INVALID_ARG;
    if (!card(handle, &c)) return 0;
    if (type) *type = c.nType;
    if (number) memcpy(number, c.nNum, 16);
    return 0;
}

int ZR_Rd_SetNotification(void *handle, NOTIFY_SETTINGS *settings)
{
    struct reader *r = handle;
    if (!r) return ZP_E_INVALID_ARG;
    if (r->watching) { r->stop = 1; pthread_join(r->thread, NULL); r->watching = 0; r->stop = 0; }
    if (!settings || !settings->nNMask || !settings->pfnCallback) return 0;
    r->proc = settings->pfnCallback;
    r->user = settings->pUserData;
    if (pthread_create(&r->thread, NULL, watch, r)) return -1;
    r->watching = 1;
    return 0;
}

int ZR_CloseHandle(void *handle)
{
    struct reader *r = handle;
    if (!r) return ZP_E_INVALID_ARG;
    if (r->watching) { r->stop = 1; pthread_join(r->thread, NULL); }
    free(r);
    return 0;
}
