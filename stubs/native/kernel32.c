/* Stand-in for kernel32's LoadLibrary and FreeLibrary, over dlopen and dlclose. */
#include <dlfcn.h>
#include <stddef.h>

void *LoadLibrary(const char *file_name) { return dlopen(file_name, RTLD_NOW | RTLD_LOCAL); }

int FreeLibrary(void *module) { return module != NULL && dlclose(module) == 0; }
