/* Stand-in for kernel32.dll on Linux: the three calls the plug-in makes, VirtualProtect through mprotect. */
#include <stdint.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>

/* Windows page protections and their Linux bits. */
static const struct { uint32_t windows; int posix; } Protections[] = {
    {0x01, PROT_NONE}, {0x02, PROT_READ}, {0x04, PROT_READ | PROT_WRITE}, {0x10, PROT_EXEC},
    {0x20, PROT_READ | PROT_EXEC}, {0x40, PROT_READ | PROT_WRITE | PROT_EXEC}};

/* The protection that /proc/self/maps shows for the page holding the address. */
static int current(uintptr_t address)
{
    FILE *maps = fopen("/proc/self/maps", "r");
    unsigned long start, end;
    char perms[5];
    int found = -1;
    while (maps && found < 0 && fscanf(maps, "%lx-%lx %4s%*[^\n]", &start, &end, perms) == 3)
        if (address >= start && address < end)
            found = (perms[0] == 'r' ? PROT_READ : 0) | (perms[1] == 'w' ? PROT_WRITE : 0)
                    | (perms[2] == 'x' ? PROT_EXEC : 0);
    if (maps) fclose(maps);
    return found;
}

int VirtualProtect(void *address, size_t size, uint32_t protect, uint32_t *old)
{
    uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE);
    uintptr_t start = (uintptr_t)address & ~(page - 1);
    int now = current(start), wanted = -1;
    for (size_t i = 0; i < sizeof Protections / sizeof *Protections; i++) {
        if (Protections[i].posix == now) *old = Protections[i].windows;
        if (Protections[i].windows == protect) wanted = Protections[i].posix;
    }
    if (now < 0 || wanted < 0) return 0;
    return mprotect((void *)start, (uintptr_t)address + size - start, wanted) == 0;
}

int FlushInstructionCache(void *process, void *address, size_t size)
{
    /* A no-op on x86-64, whose instruction cache follows writes; kept for other CPUs. */
    __builtin___clear_cache((char *)address, (char *)address + size);
    return 1;
}

void *GetCurrentProcess(void)
{
    /* Windows hands back the pseudo handle -1 for the calling process. */
    return (void *)(intptr_t)-1;
}
