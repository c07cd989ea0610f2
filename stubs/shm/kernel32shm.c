/*
 * Stand-in for the four kernel32 calls of the control's shared-memory publication that Mono does
 * not serve on Linux: CreateFileMapping, MapViewOfFile, UnmapViewOfFile and CloseHandle, over
 * POSIX shared memory. The named block appears as /dev/shm/<name>, where another process can read
 * it; CloseHandle removes the name, as Windows drops a named mapping with its last handle. Mono is pointed
 * here by FBTrafficMonitorLib.dll.config.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct { int fd; size_t size; char name[256]; } Mapping;
typedef struct { void *addr; size_t size; } View;
static View views[16];

void *CreateFileMapping(void *hFile, void *attributes, uint32_t protect, uint32_t sizeHigh, uint32_t sizeLow, const uint16_t *name)
{
    Mapping *m = calloc(1, sizeof(Mapping));
    size_t n = 1;
    m->name[0] = '/';
    for (; name && *name && n < sizeof(m->name) - 4; name++)  /* UTF-16 to UTF-8 */
        if (*name < 0x80) m->name[n++] = (char)*name;
        else if (*name < 0x800) { m->name[n++] = 0xC0 | (*name >> 6); m->name[n++] = 0x80 | (*name & 0x3F); }
        else { m->name[n++] = 0xE0 | (*name >> 12); m->name[n++] = 0x80 | ((*name >> 6) & 0x3F); m->name[n++] = 0x80 | (*name & 0x3F); }
    m->size = ((size_t)sizeHigh << 32) | sizeLow;
    m->fd = shm_open(m->name, O_RDWR | O_CREAT, 0666);
    if (m->fd < 0 || ftruncate(m->fd, m->size) != 0) { if (m->fd >= 0) close(m->fd); free(m); return NULL; }
    return m;
}

void *MapViewOfFile(void *handle, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t bytes)
{
    Mapping *m = handle;
    if (!m) return NULL;
    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    size_t size = bytes ? bytes : m->size - offset;
    void *addr = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, m->fd, offset);
    if (addr == MAP_FAILED) return NULL;
    for (int i = 0; i < 16; i++)
        if (!views[i].addr) { views[i].addr = addr; views[i].size = size; return addr; }
    munmap(addr, size);
    return NULL;
}

int UnmapViewOfFile(void *addr)
{
    for (int i = 0; i < 16; i++)
        if (addr && views[i].addr == addr) { views[i].addr = NULL; return munmap(addr, views[i].size) == 0; }
    return 0;
}

int CloseHandle(void *handle)
{
    Mapping *m = handle;
    if (!m) return 0;
    close(m->fd);
    shm_unlink(m->name);
    free(m);
    return 1;
}
