/*
 * Stand-in for Windows' kernel32: only VirtualAlloc and VirtualFree, which ImageGrabber.getImage in
 * src/FlexDll/FlexDll/FlexPy.cs uses for the raw frame. Built by the project (stubs/Stubs.targets) into
 * libkernel32.so, to which FlexDll.dll.config maps kernel32.dll under Mono.
 */
#include <stdint.h>
#include <stdlib.h>

#define MEM_RELEASE 0x8000

void *VirtualAlloc(void *address, size_t size, uint32_t allocationType, uint32_t protect)
{
    return calloc(1, size);
}

int VirtualFree(void *address, size_t size, uint32_t freeType)
{
    if (freeType & MEM_RELEASE)
        free(address);
    return 1;
}
