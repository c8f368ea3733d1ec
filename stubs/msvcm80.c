/* Stand-in for msvcm80.dll, the Visual C++ 2005 runtime's managed support. Under Mono a native
 * library can't call a managed EventHandler back, as its object and EventArgs parameters can't be
 * marshalled, so RegisterModuleUninitializer records the handler and returns.
 * Its entry point's name holds '<' and '>', which Mono's reading of src/App.config leaves as XML
 * entities, so the binding is made here instead, through Mono's mono_dllmap_insert, when the
 * library is loaded: the MSVCR80 and KERNEL32 calls of the start-up load it before it is needed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stddef.h>

static void *module_uninitializer;

void RegisterModuleUninitializer(void *handler)
{
    module_uninitializer = handler;
}

__attribute__((constructor)) static void msvcm80_map(void)
{
    void (*insert)(void *, const char *, const char *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_dllmap_insert");
    if (insert != NULL)
        insert(NULL, "msvcm80.dll", "?RegisterModuleUninitializer@<CrtImplementationDetails>@@YAXP$AAVEventHandler@System@@@Z",
               "libstubs.so", "RegisterModuleUninitializer");
}
