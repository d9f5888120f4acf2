/* Stand-in written for this project: kernel32 CreateFileA for DeviceService's HID reader
 * (MightyHID's HIDDev), opening a device path - here the FIFO a run feeds HID reports into -
 * for reading and writing. The handle is a record whose first member is the descriptor, as
 * win32.c's CloseHandle expects. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int fd; } hidfile_t;

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *attributes,
                  uint32_t disposition, uint32_t flags, void *templ)
{
    hidfile_t *h;
    int fd = open(name, O_RDWR);
    if (fd < 0)
        return (void *)-1;
    h = malloc(sizeof *h);
    h->fd = fd;
    return h;
}
