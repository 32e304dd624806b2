/* Stand-in for Windows' kernel32.dll: RtlLookupFunctionEntry finds the function that covers an
   address. Here that function is the ELF symbol covering it, found with dladdr1. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stddef.h>
#include <stdint.h>

/* Begin and end (exclusive) as offsets from the image base, as in Windows' unwind tables. */
typedef struct { uint32_t BeginAddress, EndAddress, UnwindData; } RUNTIME_FUNCTION;

static __thread RUNTIME_FUNCTION found;

RUNTIME_FUNCTION *RtlLookupFunctionEntry(uint64_t pc, uint64_t *image_base, void *history)
{
    Dl_info info;
    const ElfW(Sym) *sym = NULL;
    (void)history;
    if (!dladdr1((void *)(uintptr_t)pc, &info, (void **)&sym, RTLD_DL_SYMENT) || sym == NULL ||
        info.dli_saddr == NULL || ELF64_ST_TYPE(sym->st_info) != STT_FUNC)
        return NULL;
    uintptr_t start = (uintptr_t)info.dli_saddr;
    if (pc >= start + sym->st_size) return NULL;   /* past the nearest function's end */
    *image_base = (uintptr_t)info.dli_fbase;
    found.BeginAddress = (uint32_t)(start - *image_base);
    found.EndAddress = (uint32_t)(start + sym->st_size - *image_base);
    return &found;
}
