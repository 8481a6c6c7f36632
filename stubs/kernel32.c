/* Stand-in for Windows' kernel32.dll: the library-loading calls that the two Steam tools declare,
   done over dlopen / dlsym / dlclose so that Mono can load the Steam client stand-in here. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* LoadLibraryEx is declared with CharSet.Unicode, so the path arrives as UTF-16. */
void *LoadLibraryEx(const uint16_t *file, void *reserved, uint32_t flags)
{
    size_t length = 0, out = 0;
    while (file[length]) length++;
    char *path = malloc(length * 3 + 1);
    if (!path) return 0;
    for (size_t index = 0; index < length; index++) {
        uint32_t code = file[index];
        if (code >= 0xD800 && code < 0xDC00 && index + 1 < length) {
            code = 0x10000 + ((code - 0xD800) << 10) + (file[++index] - 0xDC00);
        }
        if (code < 0x80) path[out++] = (char)code;
        else if (code < 0x800) { path[out++] = (char)(0xC0 | code >> 6); path[out++] = (char)(0x80 | (code & 0x3F)); }
        else if (code < 0x10000) { path[out++] = (char)(0xE0 | code >> 12); path[out++] = (char)(0x80 | (code >> 6 & 0x3F)); path[out++] = (char)(0x80 | (code & 0x3F)); }
        else { path[out++] = (char)(0xF0 | code >> 18); path[out++] = (char)(0x80 | (code >> 12 & 0x3F)); path[out++] = (char)(0x80 | (code >> 6 & 0x3F)); path[out++] = (char)(0x80 | (code & 0x3F)); }
    }
    path[out] = 0;
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

void *LoadLibrary(const char *file) { return dlopen(file, RTLD_NOW | RTLD_LOCAL); }

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : 0; }

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }
