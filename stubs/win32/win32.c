/*
 * win32.c - stand-in for the Win32 entry points that the project calls and Mono does not
 * provide, written for this project. Assemblies map "kernel32.dll" (and later others) to
 * libwin32.so with a <dllmap> in their .config.
 *
 * Named file mappings (kernel32 CreateFileMappingW, OpenFileMappingW, MapViewOfFile,
 * UnmapViewOfFile, CloseHandle) are POSIX shared memory objects, so they are shared between
 * processes as on Windows. A handle is a pointer to a small record of the object's descriptor.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int fd; } mapping_t;

/* Views made by MapViewOfFile, so that UnmapViewOfFile knows their length. */
typedef struct view { void *addr; size_t len; struct view *next; } view_t;
static view_t *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

/* "/" followed by the UTF-16 name with path separators replaced, as shm_open wants it. */
void shm_name(const uint16_t *name, char *out, size_t size)
{
    size_t n = 0;
    out[n++] = '/';
    for (; *name && n + 1 < size; name++)
        out[n++] = (*name == '/' || *name == '\\' || *name > 0x7e) ? '_' : (char)*name;
    out[n] = 0;
}

static void *new_mapping(int fd)
{
    mapping_t *m;
    if (fd < 0)
        return NULL;
    m = malloc(sizeof *m);
    m->fd = fd;
    return m;
}

void *CreateFileMappingW(void *file, void *attributes, uint32_t protect, uint32_t sizeHigh,
                         uint32_t sizeLow, const uint16_t *name)
{
    char path[256];
    struct stat st;
    off_t size = ((off_t)sizeHigh << 32) | sizeLow;
    int fd;
    (void)file; (void)attributes; (void)protect;
    if (!name)
        return NULL;
    shm_name(name, path, sizeof path);
    fd = shm_open(path, O_CREAT | O_RDWR, 0600);
    /* An existing mapping keeps its size unless it is smaller than asked. */
    if (fd >= 0 && fstat(fd, &st) == 0 && st.st_size < size && ftruncate(fd, size) != 0) {
        close(fd);
        return NULL;
    }
    return new_mapping(fd);
}

void *OpenFileMappingW(uint32_t access, int inherit, const uint16_t *name)
{
    char path[256];
    (void)inherit;
    shm_name(name, path, sizeof path);
    return new_mapping(shm_open(path, (access & 0x2) ? O_RDWR : O_RDONLY, 0));
}

void *MapViewOfFile(void *handle, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t bytes)
{
    mapping_t *m = handle;
    struct stat st;
    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    void *addr;
    view_t *v;
    if (!m || fstat(m->fd, &st) != 0)
        return NULL;
    if (bytes == 0)
        bytes = st.st_size - offset;
    if (bytes == 0 || offset + (off_t)bytes > st.st_size)
        return NULL;
    addr = mmap(NULL, bytes, (access & 0x2) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, m->fd, offset);
    if (addr == MAP_FAILED)
        return NULL;
    v = malloc(sizeof *v);
    v->addr = addr;
    v->len = bytes;
    pthread_mutex_lock(&views_lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&views_lock);
    return addr;
}

int UnmapViewOfFile(void *addr)
{
    view_t **p, *v;
    int done = 0;
    pthread_mutex_lock(&views_lock);
    for (p = &views; *p; p = &(*p)->next) {
        if ((*p)->addr == addr) {
            v = *p;
            *p = v->next;
            done = munmap(v->addr, v->len) == 0;
            free(v);
            break;
        }
    }
    pthread_mutex_unlock(&views_lock);
    return done;
}

int CloseHandle(void *handle)
{
    mapping_t *m = handle;
    if (!m)
        return 0;
    close(m->fd);
    free(m);
    return 1;
}
