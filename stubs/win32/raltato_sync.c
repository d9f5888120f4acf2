/*
 * raltato_sync.c - stand-in for the kernel32 named mutexes and events and the ANSI file-mapping
 * calls that 027 RaltaTo and its peer process use, written for this project. RaltaTo.dll.config
 * (and the peer's RaltaToPeer.exe.config) map "kernel32.dll" to libwin32.so.
 *
 * Mono keeps the names of its Mutex and EventWaitHandle within one process; Windows shares them
 * between processes. Here a named mutex or event is a POSIX shared memory object (/dev/shm/<name>,
 * named as win32.c names file mappings) holding its state, so two processes see the same object:
 *
 *   CreateMutexW, OpenMutexW, ReleaseMutex: a process-shared, robust, recursive pthread mutex with
 *     priority inheritance, so that a release hands the mutex to a waiting thread (as Windows does)
 *     rather than to the releasing thread's next wait; an owner that died leaves it abandoned
 *     (WAIT_ABANDONED), as on Windows.
 *   CreateEventW, OpenEventW, SetEvent, ResetEvent: a flag and a sequence number, waited for with
 *     a futex; manual-reset events stay set, auto-reset ones are reset by the wait they release.
 *   WaitForSingleObject on either, with a timeout in milliseconds or INFINITE.
 *   CreateFileMappingA, OpenFileMappingA: the ANSI (here UTF-8) forms of win32.c's calls.
 *
 * A handle is a record whose first member is the object's descriptor, as win32.c's CloseHandle
 * expects; closing it leaves the object's page mapped. The objects outlive the processes (until
 * `rm /dev/shm/Global_*` or a reboot); Windows drops an object with its last handle.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <linux/futex.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

enum { KIND_MUTEX = 1, KIND_EVENT = 2 };
enum { WAIT_OBJECT_0 = 0, WAIT_ABANDONED = 0x80, WAIT_TIMEOUT = 0x102, WAIT_FAILED = 0xffffffff, INFINITE = 0xffffffff };

typedef struct {
    int kind;                 /* 0 while its creator sets it up */
    pthread_mutex_t mutex;
    int manual, signaled, seq;
} shared_t;

typedef struct { int fd; shared_t *s; } sync_t;

void *CreateFileMappingW(void *file, void *attributes, uint32_t protect, uint32_t sizeHigh,
                         uint32_t sizeLow, const uint16_t *name);
void *OpenFileMappingW(uint32_t access, int inherit, const uint16_t *name);
void shm_name(const uint16_t *name, char *out, size_t size);

static uint16_t *widen(const char *name, uint16_t *out, size_t size)
{
    size_t n = 0;
    for (; name && *name && n + 1 < size; name++)
        out[n++] = (unsigned char)*name;
    out[n] = 0;
    return name ? out : NULL;
}

void *CreateFileMappingA(void *file, void *attributes, uint32_t protect, uint32_t sizeHigh,
                         uint32_t sizeLow, const char *name)
{
    uint16_t wide[256];
    return CreateFileMappingW(file, attributes, protect, sizeHigh, sizeLow, widen(name, wide, 256));
}

void *OpenFileMappingA(uint32_t access, int inherit, const char *name)
{
    uint16_t wide[256];
    return name ? OpenFileMappingW(access, inherit, widen(name, wide, 256)) : NULL;
}

/* Opens (create: or makes) the named object of this kind; NULL if it is missing or of another kind. */
static sync_t *open_object(const uint16_t *name, int kind, int create, int manual, int signaled)
{
    char path[256];
    int fd, made = 0, i;
    struct stat st;
    shared_t *s;
    sync_t *h;
    if (!name)
        return NULL;
    shm_name(name, path, sizeof path);
    fd = create ? shm_open(path, O_CREAT | O_EXCL | O_RDWR, 0600) : -1;
    if (fd >= 0)
        made = ftruncate(fd, sizeof(shared_t)) == 0;
    else if ((fd = shm_open(path, O_RDWR, 0)) >= 0)
        for (i = 0; i < 1000 && fstat(fd, &st) == 0 && st.st_size < (off_t)sizeof(shared_t); i++)
            usleep(1000);
    if (fd < 0)
        return NULL;
    s = mmap(NULL, sizeof(shared_t), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (s == MAP_FAILED) {
        close(fd);
        return NULL;
    }
    if (made) {
        pthread_mutexattr_t a;
        pthread_mutexattr_init(&a);
        pthread_mutexattr_setpshared(&a, PTHREAD_PROCESS_SHARED);
        pthread_mutexattr_setrobust(&a, PTHREAD_MUTEX_ROBUST);
        pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
        pthread_mutexattr_setprotocol(&a, PTHREAD_PRIO_INHERIT);
        pthread_mutex_init(&s->mutex, &a);
        pthread_mutexattr_destroy(&a);
        s->manual = manual;
        s->signaled = signaled;
        __atomic_store_n(&s->kind, kind, __ATOMIC_RELEASE);
    }
    for (i = 0; i < 1000 && !__atomic_load_n(&s->kind, __ATOMIC_ACQUIRE); i++)
        usleep(1000);
    if (s->kind != kind) {
        munmap(s, sizeof(shared_t));
        close(fd);
        return NULL;
    }
    h = malloc(sizeof *h);
    h->fd = fd;
    h->s = s;
    return h;
}

void *CreateMutexW(void *attributes, int initialOwner, const uint16_t *name)
{
    sync_t *h = open_object(name, KIND_MUTEX, 1, 0, 0);
    (void)attributes;
    if (h && initialOwner && pthread_mutex_lock(&h->s->mutex) == EOWNERDEAD)
        pthread_mutex_consistent(&h->s->mutex);
    return h;
}

void *OpenMutexW(uint32_t access, int inherit, const uint16_t *name)
{
    (void)access; (void)inherit;
    return open_object(name, KIND_MUTEX, 0, 0, 0);
}

int ReleaseMutex(void *handle)
{
    sync_t *h = handle;
    return h && h->s->kind == KIND_MUTEX && pthread_mutex_unlock(&h->s->mutex) == 0;
}

void *CreateEventW(void *attributes, int manualReset, int initialState, const uint16_t *name)
{
    (void)attributes;
    return open_object(name, KIND_EVENT, 1, manualReset, initialState);
}

void *OpenEventW(uint32_t access, int inherit, const uint16_t *name)
{
    (void)access; (void)inherit;
    return open_object(name, KIND_EVENT, 0, 0, 0);
}

int SetEvent(void *handle)
{
    sync_t *h = handle;
    if (!h || h->s->kind != KIND_EVENT)
        return 0;
    __atomic_store_n(&h->s->signaled, 1, __ATOMIC_SEQ_CST);
    __atomic_add_fetch(&h->s->seq, 1, __ATOMIC_SEQ_CST);
    syscall(SYS_futex, &h->s->seq, FUTEX_WAKE, INT_MAX, NULL, NULL, 0);
    return 1;
}

int ResetEvent(void *handle)
{
    sync_t *h = handle;
    if (!h || h->s->kind != KIND_EVENT)
        return 0;
    __atomic_store_n(&h->s->signaled, 0, __ATOMIC_SEQ_CST);
    return 1;
}

/* The time left until the deadline, or -1 when it has passed. */
static int time_left(const struct timespec *deadline, struct timespec *left)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    left->tv_sec = deadline->tv_sec - now.tv_sec;
    left->tv_nsec = deadline->tv_nsec - now.tv_nsec;
    if (left->tv_nsec < 0) {
        left->tv_sec--;
        left->tv_nsec += 1000000000L;
    }
    return left->tv_sec < 0 ? -1 : 0;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    sync_t *h = handle;
    struct timespec deadline, left;
    int r, seq, one = 1;
    if (!h)
        return WAIT_FAILED;
    if (h->s->kind == KIND_MUTEX) {
        if (milliseconds == INFINITE)
            r = pthread_mutex_lock(&h->s->mutex);
        else {
            clock_gettime(CLOCK_REALTIME, &deadline);
            deadline.tv_sec += milliseconds / 1000;
            deadline.tv_nsec += (milliseconds % 1000) * 1000000L;
            if (deadline.tv_nsec >= 1000000000L) {
                deadline.tv_sec++;
                deadline.tv_nsec -= 1000000000L;
            }
            r = pthread_mutex_timedlock(&h->s->mutex, &deadline);
        }
        if (r == EOWNERDEAD) {
            pthread_mutex_consistent(&h->s->mutex);
            return WAIT_ABANDONED;
        }
        return r == 0 ? WAIT_OBJECT_0 : r == ETIMEDOUT ? WAIT_TIMEOUT : WAIT_FAILED;
    }
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    while (1) {
        seq = __atomic_load_n(&h->s->seq, __ATOMIC_SEQ_CST);
        if (h->s->manual ? __atomic_load_n(&h->s->signaled, __ATOMIC_SEQ_CST)
                         : __atomic_compare_exchange_n(&h->s->signaled, &one, 0, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST))
            return WAIT_OBJECT_0;
        one = 1;
        if (milliseconds != INFINITE && time_left(&deadline, &left) < 0)
            return WAIT_TIMEOUT;
        syscall(SYS_futex, &h->s->seq, FUTEX_WAIT, seq, milliseconds == INFINITE ? NULL : &left, NULL, 0);
    }
}
