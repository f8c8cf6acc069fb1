/* Stand-in for the Windows host's kernel32 calls that the control server makes
 * (SetThreadExecutionState, GetDiskFreeSpaceExA), built as libkernel32.so and mapped
 * with Mono's dllmap. Disk space comes from the real file system. */
#include <stdint.h>
#include <sys/statvfs.h>

static uint32_t execution_state = 0x80000000u;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}

long GetDiskFreeSpaceExA(const char *directory, int64_t *available, int64_t *total, int64_t *free_bytes)
{
    struct statvfs info;
    if (statvfs(directory, &info) != 0)
        return 0;
    *available = (int64_t)info.f_bavail * info.f_frsize;
    *total = (int64_t)info.f_blocks * info.f_frsize;
    *free_bytes = (int64_t)info.f_bfree * info.f_frsize;
    return 1;
}
