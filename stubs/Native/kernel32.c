/* Stand-in for kernel32's LoadLibrary, GetProcAddress and FreeLibrary, over dlopen, dlsym and
 * dlclose, so that the provider's native access layers (NxDLLDB64, NxDLLDB32) can load their
 * connector under Mono. ZenlaRio.ADOProvider.dll.config maps "kernel32.dll" to this library.
 * A bare file name that dlopen does not find is looked for beside this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    void *handle = dlopen(name, RTLD_NOW);
    Dl_info self;
    if (!handle && !strchr(name, '/') && dladdr((void *)LoadLibrary, &self) && self.dli_fname) {
        char path[4096];
        const char *slash = strrchr(self.dli_fname, '/');
        int dir = slash ? (int)(slash - self.dli_fname) : 1;
        snprintf(path, sizeof path, "%.*s/%s", dir, slash ? self.dli_fname : ".", name);
        handle = dlopen(path, RTLD_NOW);
    }
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
