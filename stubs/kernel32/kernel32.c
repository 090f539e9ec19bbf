/*
 * Stand-in for the Windows system library kernel32.dll, for the parts that call it through
 * [DllImport("kernel32.dll")] / [DllImport("Kernel32.dll")] when they run under Mono on Linux.
 * Built by stubs/Native.targets to libkernel32.so beside the calling assembly. Mono's own
 * /etc/mono/config maps "i:kernel32.dll" to __Internal, so the calling assembly's .dll.config
 * (or .exe.config) maps it here: <dllmap dll="i:kernel32.dll" target="libkernel32.so" os="!windows"/>
 * ("i:" covers both spellings). Only the functions the parts call, doing on Linux what they do:
 *
 *   SetDllDirectory(path)        029 DriverHelper, 005 DriverProxy, 008 App, 046 CANET: remembers
 *                                the folder (NULL or "" forgets it) and succeeds. LoadLibrary below
 *                                searches it first; Mono's own [DllImport] look-up does not.
 *   SetThreadUILanguage(langid)  008, 016, 017: native code on Linux has no per-thread UI language
 *                                (the callers set CurrentUICulture themselves); returns langid.
 *   LoadLibrary(path)            036 WDFFileAccess: dlopen. "x.dll" is also tried as "libx.so" and
 *                                "x.so"; a bare name is looked for in the SetDllDirectory folder,
 *                                then by the system's search.
 *   GetProcAddress(lib, name)    dlsym.
 *   FreeLibrary(lib)             dlclose.
 *   GetLastError()               the Windows error code of the last failed call on this thread:
 *                                126 module not found, 127 procedure not found, 6 invalid handle.
 *
 * BOOL results are 4-byte ints (Mono marshals bool that way). Strings arrive as UTF-8 (Mono
 * marshals CharSet.Auto and CharSet.Ansi as UTF-8 on Linux).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MOD_NOT_FOUND  126
#define ERROR_PROC_NOT_FOUND 127

static __thread unsigned int last_error;
static __thread unsigned short ui_language;

static pthread_mutex_t dll_dir_lock = PTHREAD_MUTEX_INITIALIZER;
static char dll_dir[PATH_MAX];

static void set_error(unsigned int code)
{
    last_error = code;
    errno = (int)code; /* [DllImport(SetLastError = true)] under Mono reads errno */
}

/* Windows paths use '\'; Linux needs '/'. */
static void to_slashes(char *s)
{
    for (; *s; s++)
        if (*s == '\\')
            *s = '/';
}

static int ends_with_dll(const char *s)
{
    size_t n = strlen(s);
    return n > 4 && strcasecmp(s + n - 4, ".dll") == 0;
}

/* dlopen dir/name, then dir/lib<base>.so and dir/<base>.so (base: name without ".dll"). */
static void *open_variants(const char *dir, const char *name)
{
    char base[PATH_MAX], path[PATH_MAX];
    const char *forms[] = { "%s%s%s", "%s%slib%s.so", "%s%s%s.so" };
    const char *sep = (dir[0] && dir[strlen(dir) - 1] != '/') ? "/" : "";
    size_t i;

    snprintf(base, sizeof base, "%s", name);
    if (ends_with_dll(base))
        base[strlen(base) - 4] = '\0';
    for (i = 0; i < sizeof forms / sizeof forms[0]; i++)
    {
        void *h;
        if (i == 0)
            snprintf(path, sizeof path, forms[i], dir, sep, name);
        else
            snprintf(path, sizeof path, forms[i], dir, sep, base);
        if ((h = dlopen(path, RTLD_NOW | RTLD_LOCAL)) != NULL)
            return h;
    }
    return NULL;
}

int SetDllDirectory(const char *path)
{
    pthread_mutex_lock(&dll_dir_lock);
    if (path == NULL)
        dll_dir[0] = '\0';
    else
    {
        snprintf(dll_dir, sizeof dll_dir, "%s", path);
        to_slashes(dll_dir);
    }
    pthread_mutex_unlock(&dll_dir_lock);
    return 1;
}

unsigned short SetThreadUILanguage(unsigned short langid)
{
    ui_language = langid;
    return langid;
}

void *LoadLibrary(const char *path)
{
    char name[PATH_MAX], dir[PATH_MAX];
    char *slash;
    void *h = NULL;

    if (path == NULL || path[0] == '\0')
    {
        set_error(ERROR_MOD_NOT_FOUND);
        return NULL;
    }
    snprintf(name, sizeof name, "%s", path);
    to_slashes(name);

    slash = strrchr(name, '/');
    if (slash != NULL)
    {
        /* a path: only that folder */
        *slash = '\0';
        h = open_variants(name[0] ? name : "/", slash + 1);
    }
    else
    {
        pthread_mutex_lock(&dll_dir_lock);
        snprintf(dir, sizeof dir, "%s", dll_dir);
        pthread_mutex_unlock(&dll_dir_lock);
        if (dir[0])
            h = open_variants(dir, name);
        if (h == NULL)
            h = open_variants("", name); /* the system's search (LD_LIBRARY_PATH, ld.so.cache) */
    }
    if (h == NULL)
        set_error(ERROR_MOD_NOT_FOUND);
    return h;
}

void *GetProcAddress(void *lib, const char *name)
{
    void *p = NULL;
    if (lib != NULL && name != NULL)
    {
        dlerror();
        p = dlsym(lib, name);
    }
    if (p == NULL)
        set_error(lib == NULL ? ERROR_INVALID_HANDLE : ERROR_PROC_NOT_FOUND);
    return p;
}

int FreeLibrary(void *lib)
{
    if (lib == NULL || dlclose(lib) != 0)
    {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    return 1;
}

unsigned int GetLastError(void)
{
    return last_error;
}
