/* Stand-in for the kernel32 loader calls of Siemens.Common.Trace (see README): LoadLibrary,
 * GetProcAddress and FreeLibrary over dlopen, dlsym and dlclose. Siemens.Common.Trace.dll.config
 * maps kernel32.dll to this library. As on Windows, FreeLibrary calls the library's DllMain,
 * where it has one, with DLL_PROCESS_DETACH before the library is unloaded. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

#define DLL_PROCESS_DETACH 0

typedef int (*DllMainFn)(void *module, unsigned reason, void *reserved);

/* Takes a Windows path: backslashes become '/'. */
void *LoadLibrary(const char *dllname)
{
    char *path = strdup(dllname);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';

    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *procname)
{
    return dlsym(module, procname);
}

int FreeLibrary(void *module)
{
    DllMainFn dll_main = (DllMainFn)dlsym(module, "DllMain");
    if (dll_main != NULL)
        dll_main(module, DLL_PROCESS_DETACH, NULL);
    return dlclose(module) == 0;
}
