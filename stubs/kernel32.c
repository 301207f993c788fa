/* Stand-in for the two kernel32.dll loader functions that Pkcs11Card imports, so that the agent
 * can load a PKCS#11 module under Mono on Linux. Preloaded with LD_PRELOAD. */
#include <dlfcn.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
