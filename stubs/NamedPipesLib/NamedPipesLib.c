/*
 * NamedPipesLib.c - stand-in for the native NamedPipesLib.dll, written for this project.
 *
 * 025_NamedPipe (NamedPipe.NamedPipesDispatcher) P/Invokes NamedPipesLib.dll, a native
 * Windows named-pipe library that no registry serves. This file stands in for it on Linux and
 * exports the same nine cdecl entry points, with the same signatures:
 *
 *   int32_t CreateClient(const uint16_t *pipeName)                    LPWStr, so UTF-16
 *   int     ClientSend(int32_t clientID, int32_t waitMs, void *req, uint64_t reqSize,
 *                      void **respData, uint64_t *respSize)
 *   int     RemoveClient(int32_t clientID)
 *   int32_t CreateServer(const uint16_t *pipeName, int32_t countOfListener,
 *                        MessageCallback onMessage, NotifyCallback onError,
 *                        NotifyCallback onClose)
 *   int     StartServer(int32_t serverID)
 *   int     StopServer(int32_t serverID)
 *   int     RemoveServer(int32_t serverID)
 *   int     ServerSend(int32_t serverID, uint32_t listenerID, void *data, uint64_t size)
 *   int     FreeResponseData(void **responseData)
 *
 *   MessageCallback: void (uint32_t listener, void *data, uint64_t size)
 *   NotifyCallback:  void (uint32_t listener, int32_t errorType)
 *
 * The C# "bool" results are marshalled as 4-byte Win32 BOOLs, so they are int here (1 or 0).
 *
 * Transport: a Unix domain stream socket stands for the pipe. The socket's path comes from the
 * pipe name. The leading "\\.\PIPE\" is dropped (case-insensitive). Every byte of what is left
 * (UTF-8) outside [A-Za-z0-9._-] is written as %XX. The result goes into the directory
 * $NAMEDPIPESLIB_DIR if that is set, else into /tmp/NamedPipesLib-<uid>/ (made with mode 0700).
 * For example, \\.\PIPE\SBISPLUGINPIPE0 becomes /tmp/NamedPipesLib-0/SBISPLUGINPIPE0 for root.
 * A fixed directory, not $XDG_RUNTIME_DIR, is used on purpose. A Windows pipe name is
 * machine-wide, so a launcher started by a service and a client started from a desktop must
 * find the same socket even when their environments differ.
 *
 * Every message in either direction is one frame: an 8-byte little-endian length, then that
 * many bytes. The library does not look at the bytes; 025 sends UTF-16LE text.
 *
 * Client: CreateClient only records the name. ClientSend connects on first use and keeps the
 * connection for later sends. It sends one frame, then blocks until one frame comes back or
 * waitMs runs out (-1 waits forever; 0 does not wait and returns true with an empty answer).
 * The answer is malloc'd here and handed over through *respData. The caller gives it back with
 * FreeResponseData. The request buffer stays the caller's. If an answer times out, the
 * connection is dropped, so a late answer cannot be taken as the answer to the next request.
 * Anything that arrives unasked between sends is also thrown away by reconnecting.
 *
 * Server: each accepted connection is a "listener". It gets a listener ID, unique within the
 * server and starting at 1. It also gets its own worker thread, which reads frames and passes
 * each one to onMessage(listener, data, size). The data is only valid during the call. The
 * callback returns nothing. The server answers later, from any thread, with
 * ServerSend(serverID, listener, data, size), which writes one frame to that connection. This
 * is how 023's NamedPipeListener.Send answers a request, and it can also push unasked messages.
 * At most countOfListener connections are served at once. Further clients wait in the listen
 * queue until a slot frees, as a client of a busy Windows pipe waits for an instance. When a
 * connection ends, for any reason including StopServer, onClose(listener, 0) is called on its
 * worker thread. Errors call onError(listener, type) first; see NP_ERR_* below.
 *
 * Build: gcc -shared -fPIC -O2 -o libNamedPipesLib.so NamedPipesLib.c -lpthread
 *        (or: make -C stubs/NamedPipesLib OUT=<output folder>)
 * Mono resolves DllImport("NamedPipesLib.dll") to libNamedPipesLib.so in the assembly's folder.
 */

#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define NP_EXPORT __attribute__((visibility("default")))

/* errorType values passed to the error callback. */
#define NP_ERR_ACCEPT   1   /* accepting a connection failed */
#define NP_ERR_READ     2   /* a connection broke in the middle of a message, or sent a bad frame */
#define NP_ERR_MEMORY   3   /* no memory for an incoming message */
#define NP_ERR_WRITE    4   /* ServerSend could not write to the connection */

#define NP_MAX_FRAME    ((uint64_t)INT32_MAX)  /* 025 copies answers with an Int32 length */
#define NP_SEND_TIMEOUT_SEC 30                 /* a server write to a stuck client gives up */

typedef void (*MessageCallback)(uint32_t listener, void *data, uint64_t size);
typedef void (*NotifyCallback)(uint32_t listener, int32_t errorType);

/* ------------------------------------------------------------------------------------------ */
/* Small I/O helpers. Mono suspends attached threads with signals, so every call retries EINTR. */

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Waits until fd is readable. deadline < 0 means no limit. 1 = ready, 0 = timed out, -1 = error. */
static int wait_readable(int fd, int64_t deadline)
{
    for (;;) {
        int timeout = -1;
        if (deadline >= 0) {
            int64_t left = deadline - now_ms();
            if (left <= 0)
                left = 0;
            timeout = left > INT32_MAX ? INT32_MAX : (int)left;
        }
        struct pollfd p = { .fd = fd, .events = POLLIN };
        int r = poll(&p, 1, timeout);
        if (r > 0)
            return 1;
        if (r == 0) {
            if (deadline >= 0 && now_ms() >= deadline)
                return 0;
            continue;
        }
        if (errno != EINTR)
            return -1;
    }
}

/* Reads exactly n bytes. 1 = done, 0 = clean EOF before the first byte, -1 = error or EOF
 * mid-way, -2 = deadline passed. */
static int read_full(int fd, void *buf, size_t n, int64_t deadline)
{
    size_t got = 0;
    while (got < n) {
        int w = wait_readable(fd, deadline);
        if (w == 0)
            return -2;
        if (w < 0)
            return -1;
        ssize_t r = recv(fd, (char *)buf + got, n - got, 0);
        if (r > 0) {
            got += (size_t)r;
            continue;
        }
        if (r == 0)
            return got == 0 ? 0 : -1;
        if (errno == EINTR || errno == EAGAIN || errno == EWOULDBLOCK)
            continue;
        /* A peer that closes with unread data in its socket resets the connection. Between
         * messages that is an ordinary hang-up. */
        if (errno == ECONNRESET && got == 0)
            return 0;
        return -1;
    }
    return 1;
}

static int write_full(int fd, const void *buf, size_t n)
{
    size_t put = 0;
    while (put < n) {
        ssize_t r = send(fd, (const char *)buf + put, n - put, MSG_NOSIGNAL);
        if (r > 0) {
            put += (size_t)r;
            continue;
        }
        if (r < 0 && errno == EINTR)
            continue;
        return -1;
    }
    return 0;
}

static int write_frame(int fd, const void *data, uint64_t size)
{
    unsigned char hdr[8];
    for (int i = 0; i < 8; i++)
        hdr[i] = (unsigned char)(size >> (8 * i));
    if (write_full(fd, hdr, sizeof hdr) < 0)
        return -1;
    if (size > 0 && write_full(fd, data, (size_t)size) < 0)
        return -1;
    return 0;
}

/* Reads one frame into a malloc'd buffer (at least 1 byte, so it is never NULL).
 * 1 = got it, 0 = clean EOF, -1 = I/O or protocol error, -2 = deadline, -3 = no memory. */
static int read_frame(int fd, int64_t deadline, void **out, uint64_t *outSize)
{
    unsigned char hdr[8];
    int r = read_full(fd, hdr, sizeof hdr, deadline);
    if (r <= 0 || r == -2)
        return r;
    uint64_t size = 0;
    for (int i = 0; i < 8; i++)
        size |= (uint64_t)hdr[i] << (8 * i);
    if (size > NP_MAX_FRAME)
        return -1;
    void *buf = malloc(size > 0 ? (size_t)size : 1);
    if (!buf)
        return -3;
    if (size > 0) {
        r = read_full(fd, buf, (size_t)size, deadline);
        if (r != 1) {
            free(buf);
            return r == 0 ? -1 : r;
        }
    }
    *out = buf;
    *outSize = size;
    return 1;
}

/* ------------------------------------------------------------------------------------------ */
/* Pipe name -> socket path. */

static int append_char(char *out, size_t cap, size_t *len, char c)
{
    if (*len + 1 >= cap)
        return -1;
    out[(*len)++] = c;
    out[*len] = 0;
    return 0;
}

static int append_utf8_escaped(char *out, size_t cap, size_t *len, uint32_t cp)
{
    unsigned char b[4];
    int n;
    if (cp < 0x80) {
        if ((cp >= 'A' && cp <= 'Z') || (cp >= 'a' && cp <= 'z') || (cp >= '0' && cp <= '9')
            || cp == '.' || cp == '_' || cp == '-')
            return append_char(out, cap, len, (char)cp);
        b[0] = (unsigned char)cp; n = 1;
    } else if (cp < 0x800) {
        b[0] = 0xC0 | (cp >> 6); b[1] = 0x80 | (cp & 0x3F); n = 2;
    } else if (cp < 0x10000) {
        b[0] = 0xE0 | (cp >> 12); b[1] = 0x80 | ((cp >> 6) & 0x3F);
        b[2] = 0x80 | (cp & 0x3F); n = 3;
    } else {
        b[0] = 0xF0 | (cp >> 18); b[1] = 0x80 | ((cp >> 12) & 0x3F);
        b[2] = 0x80 | ((cp >> 6) & 0x3F); b[3] = 0x80 | (cp & 0x3F); n = 4;
    }
    static const char hex[] = "0123456789ABCDEF";
    for (int i = 0; i < n; i++) {
        if (append_char(out, cap, len, '%') < 0
            || append_char(out, cap, len, hex[b[i] >> 4]) < 0
            || append_char(out, cap, len, hex[b[i] & 15]) < 0)
            return -1;
    }
    return 0;
}

/* Makes (if needed) and checks the socket directory. Returns 0 and fills dir, or -1. */
static int socket_dir(char *dir, size_t cap)
{
    const char *env = getenv("NAMEDPIPESLIB_DIR");
    if (env && *env) {
        if ((size_t)snprintf(dir, cap, "%s", env) >= cap)
            return -1;
    } else {
        if ((size_t)snprintf(dir, cap, "/tmp/NamedPipesLib-%u", (unsigned)getuid()) >= cap)
            return -1;
    }
    if (mkdir(dir, 0700) < 0 && errno != EEXIST)
        return -1;
    struct stat st;
    if (lstat(dir, &st) < 0 || !S_ISDIR(st.st_mode))
        return -1;
    if (!(env && *env) && st.st_uid != getuid())
        return -1;   /* someone else's directory under /tmp: do not use it */
    return 0;
}

static int pipe_path(const uint16_t *name, char *out, size_t cap)
{
    if (!name)
        return -1;
    size_t n = 0;
    while (name[n])
        n++;

    /* Drop "\\.\pipe\" (any case). */
    static const char prefix[] = "\\\\.\\pipe\\";
    size_t plen = sizeof prefix - 1, start = 0;
    if (n >= plen) {
        size_t i;
        for (i = 0; i < plen; i++) {
            uint16_t c = name[i];
            if (c >= 'A' && c <= 'Z')
                c = (uint16_t)(c - 'A' + 'a');
            if (c != (unsigned char)prefix[i])
                break;
        }
        if (i == plen)
            start = plen;
    }
    if (start >= n)
        return -1;

    size_t len = 0;
    if (socket_dir(out, cap) < 0)
        return -1;
    len = strlen(out);
    if (append_char(out, cap, &len, '/') < 0)
        return -1;
    for (size_t i = start; i < n; i++) {
        uint32_t cp = name[i];
        if (cp >= 0xD800 && cp <= 0xDBFF && i + 1 < n && name[i + 1] >= 0xDC00 && name[i + 1] <= 0xDFFF) {
            cp = 0x10000 + ((cp - 0xD800) << 10) + (name[i + 1] - 0xDC00);
            i++;
        }
        if (append_utf8_escaped(out, cap, &len, cp) < 0)
            return -1;
    }
    return 0;
}

static int fill_addr(struct sockaddr_un *a, const char *path)
{
    memset(a, 0, sizeof *a);
    a->sun_family = AF_UNIX;
    if (strlen(path) >= sizeof a->sun_path)
        return -1;
    strcpy(a->sun_path, path);
    return 0;
}

/* ------------------------------------------------------------------------------------------ */
/* Objects and their tables. */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct client {
    struct client *next;
    int32_t id;
    int refs;                 /* under g_lock */
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    pthread_mutex_t mu;       /* one ClientSend at a time */
    int fd;                   /* under mu; -1 when not connected */
} client;

struct server;

typedef struct conn {
    struct conn *next;        /* under server->mu */
    struct server *srv;
    uint32_t id;
    int fd;
    int refs;                 /* under server->mu */
    int dead;                 /* under server->mu: its thread has ended, ServerSend skips it */
    pthread_mutex_t wmu;      /* one writer at a time */
} conn;

typedef struct server {
    struct server *next;
    int32_t id;
    int refs;                 /* under g_lock */
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    int maxConns;
    MessageCallback onMessage;
    NotifyCallback onError;
    NotifyCallback onClose;

    pthread_mutex_t mu;
    pthread_cond_t cv;
    int running;              /* under mu */
    int listenFd;             /* under mu */
    int wake[2];              /* self-pipe that wakes the accept thread */
    int threads;              /* live accept + connection threads, under mu */
    int activeConns;          /* under mu */
    uint32_t nextListener;    /* under mu */
    conn *conns;              /* under mu */
} server;

static client *g_clients;
static server *g_servers;
static int32_t g_nextClient = 1;
static int32_t g_nextServer = 1;

/* The server whose thread is running the current code, so StopServer called from inside a
 * callback does not wait for its own thread. */
static __thread server *t_serverThread;

static client *client_get(int32_t id)
{
    pthread_mutex_lock(&g_lock);
    client *c = g_clients;
    while (c && c->id != id)
        c = c->next;
    if (c)
        c->refs++;
    pthread_mutex_unlock(&g_lock);
    return c;
}

static void client_put(client *c)
{
    pthread_mutex_lock(&g_lock);
    int last = --c->refs == 0;
    pthread_mutex_unlock(&g_lock);
    if (last) {
        if (c->fd >= 0)
            close(c->fd);
        pthread_mutex_destroy(&c->mu);
        free(c);
    }
}

static server *server_get(int32_t id)
{
    pthread_mutex_lock(&g_lock);
    server *s = g_servers;
    while (s && s->id != id)
        s = s->next;
    if (s)
        s->refs++;
    pthread_mutex_unlock(&g_lock);
    return s;
}

static void server_ref(server *s)
{
    pthread_mutex_lock(&g_lock);
    s->refs++;
    pthread_mutex_unlock(&g_lock);
}

static void server_put(server *s)
{
    pthread_mutex_lock(&g_lock);
    int last = --s->refs == 0;
    pthread_mutex_unlock(&g_lock);
    if (last) {
        if (s->wake[0] >= 0)
            close(s->wake[0]);
        if (s->wake[1] >= 0)
            close(s->wake[1]);
        pthread_mutex_destroy(&s->mu);
        pthread_cond_destroy(&s->cv);
        free(s);
    }
}

/* Drops one reference to a connection; s->mu must be held. Frees it after the last one. */
static void conn_put_locked(conn *c)
{
    if (--c->refs > 0)
        return;
    server *s = c->srv;
    for (conn **pp = &s->conns; *pp; pp = &(*pp)->next) {
        if (*pp == c) {
            *pp = c->next;
            break;
        }
    }
    close(c->fd);
    pthread_mutex_destroy(&c->wmu);
    free(c);
}

/* ------------------------------------------------------------------------------------------ */
/* Client */

NP_EXPORT int32_t CreateClient(const uint16_t *pipeName)
{
    client *c = calloc(1, sizeof *c);
    if (!c)
        return -1;
    if (pipe_path(pipeName, c->path, sizeof c->path) < 0) {
        free(c);
        return -1;
    }
    pthread_mutex_init(&c->mu, NULL);
    c->fd = -1;
    c->refs = 1;
    pthread_mutex_lock(&g_lock);
    c->id = g_nextClient++;
    c->next = g_clients;
    g_clients = c;
    pthread_mutex_unlock(&g_lock);
    return c->id;
}

static int client_connect(client *c)
{
    struct sockaddr_un a;
    if (fill_addr(&a, c->path) < 0)
        return -1;
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
        return -1;
    int r;
    do
        r = connect(fd, (struct sockaddr *)&a, sizeof a);
    while (r < 0 && errno == EINTR);
    if (r < 0) {
        close(fd);
        return -1;
    }
    c->fd = fd;
    return 0;
}

static void client_disconnect(client *c)
{
    if (c->fd >= 0) {
        close(c->fd);
        c->fd = -1;
    }
}

NP_EXPORT int ClientSend(int32_t clientID, int32_t waitResponseInMilSec, void *requestData,
                         uint64_t requestSize, void **responseData, uint64_t *responseSize)
{
    if (responseData)
        *responseData = NULL;
    if (responseSize)
        *responseSize = 0;
    if (!responseData || !responseSize || (!requestData && requestSize > 0)
        || requestSize > NP_MAX_FRAME)
        return 0;

    client *c = client_get(clientID);
    if (!c)
        return 0;
    int ok = 0;
    pthread_mutex_lock(&c->mu);

    /* Data waiting before we have asked anything is a stale or unasked message; a readable
     * socket may also mean the server hung up. Either way, start on a fresh connection. */
    if (c->fd >= 0) {
        struct pollfd p = { .fd = c->fd, .events = POLLIN };
        int r;
        do
            r = poll(&p, 1, 0);
        while (r < 0 && errno == EINTR);
        if (r != 0)
            client_disconnect(c);
    }

    int sent = 0;
    for (int attempt = 0; attempt < 2 && !sent; attempt++) {
        int reused = c->fd >= 0;
        if (!reused && client_connect(c) < 0)
            break;
        if (write_frame(c->fd, requestData, requestSize) == 0)
            sent = 1;
        else {
            client_disconnect(c);
            if (!reused)
                break;   /* a fresh connection failed: the server is gone */
        }
    }

    if (sent) {
        if (waitResponseInMilSec == 0) {
            /* No wait asked for: the request is delivered, the answer is empty. */
            void *empty = malloc(1);
            if (empty) {
                *responseData = empty;
                ok = 1;
            }
        } else {
            int64_t deadline = waitResponseInMilSec < 0 ? -1 : now_ms() + waitResponseInMilSec;
            void *buf = NULL;
            uint64_t size = 0;
            int r = read_frame(c->fd, deadline, &buf, &size);
            if (r == 1) {
                *responseData = buf;
                *responseSize = size;
                ok = 1;
            } else {
                client_disconnect(c);   /* a late answer must not meet the next request */
            }
        }
    }

    pthread_mutex_unlock(&c->mu);
    client_put(c);
    return ok;
}

NP_EXPORT int RemoveClient(int32_t clientID)
{
    pthread_mutex_lock(&g_lock);
    client **pp = &g_clients, *c = NULL;
    while (*pp && (*pp)->id != clientID)
        pp = &(*pp)->next;
    if (*pp) {
        c = *pp;
        *pp = c->next;
    }
    pthread_mutex_unlock(&g_lock);
    if (!c)
        return 0;
    client_put(c);   /* the table's reference; a ClientSend in progress holds its own */
    return 1;
}

NP_EXPORT int FreeResponseData(void **responseData)
{
    if (!responseData)
        return 0;
    free(*responseData);
    *responseData = NULL;
    return 1;
}

/* ------------------------------------------------------------------------------------------ */
/* Server */

NP_EXPORT int32_t CreateServer(const uint16_t *pipeName, int32_t countOfListener,
                               MessageCallback messageCallback, NotifyCallback errorCallback,
                               NotifyCallback closeCallback)
{
    server *s = calloc(1, sizeof *s);
    if (!s)
        return -1;
    if (pipe_path(pipeName, s->path, sizeof s->path) < 0) {
        free(s);
        return -1;
    }
    s->maxConns = countOfListener > 0 ? countOfListener : 1;
    s->onMessage = messageCallback;
    s->onError = errorCallback;
    s->onClose = closeCallback;
    s->listenFd = -1;
    s->wake[0] = s->wake[1] = -1;
    s->nextListener = 1;
    s->refs = 1;
    pthread_mutex_init(&s->mu, NULL);
    pthread_cond_init(&s->cv, NULL);
    pthread_mutex_lock(&g_lock);
    s->id = g_nextServer++;
    s->next = g_servers;
    g_servers = s;
    pthread_mutex_unlock(&g_lock);
    return s->id;
}

static void notify(NotifyCallback cb, uint32_t listener, int32_t type)
{
    if (cb)
        cb(listener, type);
}

/* Ends a server thread: counts it out and wakes StopServer. */
static void server_thread_exit(server *s)
{
    pthread_mutex_lock(&s->mu);
    s->threads--;
    pthread_cond_broadcast(&s->cv);
    pthread_mutex_unlock(&s->mu);
    server_put(s);
}

static void *conn_thread(void *arg)
{
    conn *c = arg;
    server *s = c->srv;
    t_serverThread = s;

    for (;;) {
        void *buf = NULL;
        uint64_t size = 0;
        int r = read_frame(c->fd, -1, &buf, &size);
        if (r == 1) {
            if (s->onMessage)
                s->onMessage(c->id, buf, size);
            free(buf);
            continue;
        }
        if (r == -3) {
            notify(s->onError, c->id, NP_ERR_MEMORY);
        } else if (r != 0) {
            pthread_mutex_lock(&s->mu);
            int stopping = !s->running;
            pthread_mutex_unlock(&s->mu);
            if (!stopping)
                notify(s->onError, c->id, NP_ERR_READ);
        }
        break;
    }

    /* Take it out of service before telling the owner, so a ServerSend to it now fails. */
    pthread_mutex_lock(&s->mu);
    shutdown(c->fd, SHUT_RDWR);
    c->dead = 1;
    s->activeConns--;
    pthread_cond_broadcast(&s->cv);
    char one = 1;
    if (s->wake[1] >= 0)
        (void)!write(s->wake[1], &one, 1);   /* a slot is free: wake the accept thread */
    pthread_mutex_unlock(&s->mu);

    notify(s->onClose, c->id, 0);

    pthread_mutex_lock(&s->mu);
    conn_put_locked(c);
    pthread_mutex_unlock(&s->mu);
    t_serverThread = NULL;
    server_thread_exit(s);
    return NULL;
}

static int spawn_detached(void *(*fn)(void *), void *arg)
{
    pthread_attr_t at;
    pthread_t t;
    pthread_attr_init(&at);
    pthread_attr_setdetachstate(&at, PTHREAD_CREATE_DETACHED);
    int r = pthread_create(&t, &at, fn, arg);
    pthread_attr_destroy(&at);
    return r;
}

static void *accept_thread(void *arg)
{
    server *s = arg;
    t_serverThread = s;
    int lfd, wfd;
    pthread_mutex_lock(&s->mu);
    lfd = s->listenFd;
    wfd = s->wake[0];
    pthread_mutex_unlock(&s->mu);

    for (;;) {
        pthread_mutex_lock(&s->mu);
        int running = s->running, full = s->activeConns >= s->maxConns;
        pthread_mutex_unlock(&s->mu);
        if (!running)
            break;

        /* While every slot is taken, watch only the wake pipe; new clients wait in the queue. */
        struct pollfd p[2] = { { .fd = wfd, .events = POLLIN }, { .fd = lfd, .events = POLLIN } };
        int r = poll(p, full ? 1 : 2, -1);
        if (r < 0) {
            if (errno == EINTR)
                continue;
            notify(s->onError, 0, NP_ERR_ACCEPT);
            break;
        }
        if (p[0].revents) {
            char drain[64];
            (void)!read(wfd, drain, sizeof drain);
            continue;
        }
        if (full || !p[1].revents)
            continue;

        int fd = accept4(lfd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0) {
            if (errno == EINTR || errno == EAGAIN || errno == EWOULDBLOCK || errno == ECONNABORTED)
                continue;
            pthread_mutex_lock(&s->mu);
            running = s->running;
            pthread_mutex_unlock(&s->mu);
            if (running) {
                notify(s->onError, 0, NP_ERR_ACCEPT);
                usleep(100 * 1000);   /* e.g. out of descriptors: do not spin */
            }
            continue;
        }
        struct timeval tv = { .tv_sec = NP_SEND_TIMEOUT_SEC, .tv_usec = 0 };
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);

        conn *c = calloc(1, sizeof *c);
        if (!c) {
            close(fd);
            notify(s->onError, 0, NP_ERR_MEMORY);
            continue;
        }
        c->srv = s;
        c->fd = fd;
        c->refs = 1;   /* the connection thread's */
        pthread_mutex_init(&c->wmu, NULL);

        server_ref(s);
        pthread_mutex_lock(&s->mu);
        if (!s->running) {
            pthread_mutex_unlock(&s->mu);
            server_put(s);
            close(fd);
            pthread_mutex_destroy(&c->wmu);
            free(c);
            break;
        }
        c->id = s->nextListener++;
        if (s->nextListener == 0)
            s->nextListener = 1;
        c->next = s->conns;
        s->conns = c;
        s->activeConns++;
        s->threads++;
        if (spawn_detached(conn_thread, c) != 0) {
            s->activeConns--;
            s->threads--;
            conn_put_locked(c);
            pthread_mutex_unlock(&s->mu);
            server_put(s);
            notify(s->onError, 0, NP_ERR_ACCEPT);
            continue;
        }
        pthread_mutex_unlock(&s->mu);
    }

    t_serverThread = NULL;
    server_thread_exit(s);
    return NULL;
}

NP_EXPORT int StartServer(int32_t serverID)
{
    server *s = server_get(serverID);
    if (!s)
        return 0;
    int ok = 0;
    pthread_mutex_lock(&s->mu);
    if (s->running) {
        ok = 1;
        goto out;
    }
    /* Wait for threads of an earlier run that is still winding down. */
    while (s->threads > (t_serverThread == s ? 1 : 0))
        pthread_cond_wait(&s->cv, &s->mu);

    struct sockaddr_un a;
    if (fill_addr(&a, s->path) < 0)
        goto out;
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
        goto out;
    if (bind(fd, (struct sockaddr *)&a, sizeof a) < 0) {
        if (errno != EADDRINUSE) {
            close(fd);
            goto out;
        }
        /* The path exists. If a server answers there, the pipe is taken; otherwise it is a
         * leftover of a process that died, and is replaced. */
        int probe = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        int live = probe >= 0 && connect(probe, (struct sockaddr *)&a, sizeof a) == 0;
        if (probe >= 0)
            close(probe);
        if (live) {
            close(fd);
            goto out;
        }
        unlink(s->path);
        if (bind(fd, (struct sockaddr *)&a, sizeof a) < 0) {
            close(fd);
            goto out;
        }
    }
    if (s->wake[0] >= 0) {   /* left open by a StopServer called from a callback */
        close(s->wake[0]);
        close(s->wake[1]);
        s->wake[0] = s->wake[1] = -1;
    }
    if (listen(fd, SOMAXCONN) < 0 || pipe2(s->wake, O_CLOEXEC | O_NONBLOCK) < 0) {
        close(fd);
        unlink(s->path);
        s->wake[0] = s->wake[1] = -1;
        goto out;
    }
    s->listenFd = fd;
    s->running = 1;
    s->threads++;
    server_ref(s);   /* the accept thread's */
    if (spawn_detached(accept_thread, s) != 0) {
        s->threads--;
        s->running = 0;
        close(fd);
        unlink(s->path);
        close(s->wake[0]);
        close(s->wake[1]);
        s->wake[0] = s->wake[1] = -1;
        s->listenFd = -1;
        pthread_mutex_unlock(&s->mu);
        server_put(s);   /* the accept thread's reference, never used */
        server_put(s);
        return 0;
    }
    ok = 1;
out:
    pthread_mutex_unlock(&s->mu);
    server_put(s);
    return ok;
}

static void server_stop(server *s)
{
    pthread_mutex_lock(&s->mu);
    if (!s->running) {
        pthread_mutex_unlock(&s->mu);
        return;
    }
    s->running = 0;
    unlink(s->path);
    if (s->listenFd >= 0)
        shutdown(s->listenFd, SHUT_RDWR);
    char one = 1;
    (void)!write(s->wake[1], &one, 1);
    for (conn *c = s->conns; c; c = c->next)
        shutdown(c->fd, SHUT_RDWR);   /* wakes each connection thread */

    /* Wait for the accept and connection threads, except this one if it is one of them. */
    int self = t_serverThread == s ? 1 : 0;
    while (s->threads > self)
        pthread_cond_wait(&s->cv, &s->mu);

    if (s->listenFd >= 0)
        close(s->listenFd);
    s->listenFd = -1;
    if (!self) {
        /* No server thread is left to use the wake pipe. When stopping from a callback, the
         * calling thread still may; it is closed at the next start or at removal instead. */
        close(s->wake[0]);
        close(s->wake[1]);
        s->wake[0] = s->wake[1] = -1;
    }
    pthread_mutex_unlock(&s->mu);
}

NP_EXPORT int StopServer(int32_t serverID)
{
    server *s = server_get(serverID);
    if (!s)
        return 0;
    server_stop(s);
    server_put(s);
    return 1;
}

NP_EXPORT int RemoveServer(int32_t serverID)
{
    pthread_mutex_lock(&g_lock);
    server **pp = &g_servers, *s = NULL;
    while (*pp && (*pp)->id != serverID)
        pp = &(*pp)->next;
    if (*pp) {
        s = *pp;
        *pp = s->next;
    }
    pthread_mutex_unlock(&g_lock);
    if (!s)
        return 0;
    server_stop(s);
    server_put(s);   /* the table's reference; a thread still running holds its own */
    return 1;
}

NP_EXPORT int ServerSend(int32_t serverID, uint32_t listenerID, void *requestData,
                         uint64_t responseSize)
{
    if ((!requestData && responseSize > 0) || responseSize > NP_MAX_FRAME)
        return 0;
    server *s = server_get(serverID);
    if (!s)
        return 0;
    conn *c = NULL;
    pthread_mutex_lock(&s->mu);
    if (s->running) {
        for (c = s->conns; c && (c->dead || c->id != listenerID); c = c->next)
            ;
        if (c)
            c->refs++;
    }
    pthread_mutex_unlock(&s->mu);

    int ok = 0;
    if (c) {
        pthread_mutex_lock(&c->wmu);
        ok = write_frame(c->fd, requestData, responseSize) == 0;
        pthread_mutex_unlock(&c->wmu);
        if (!ok) {
            /* The connection is broken; its thread will see that and report the close. */
            notify(s->onError, listenerID, NP_ERR_WRITE);
            shutdown(c->fd, SHUT_RDWR);
        }
        pthread_mutex_lock(&s->mu);
        conn_put_locked(c);
        pthread_mutex_unlock(&s->mu);
    }
    server_put(s);
    return ok;
}
