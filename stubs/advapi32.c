/*
 * Stand-in for the Windows registry calls of advapi32.dll (libadvapi32.so under Mono).
 *
 * Exactly the entry points that src/IxleTro/SITRegistryFunctions.cs declares. Keys are folders
 * below $GARROVIA_REGISTRY_DIR (default ~/.garrovia-registry), one folder per root key
 * (HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER); a value is a file in its key's folder:
 *   NAME.sz        REG_SZ, UTF-8 text
 *   NAME.dword     REG_DWORD, a number in decimal (or 0x hex)
 *   NAME.multi_sz  REG_MULTI_SZ, one string per line
 * so that values can be set by hand. Codes are Windows': 0 success, 2 not found.
 * Strings arrive as UTF-16 where the declaration says CharSet.Unicode, else as UTF-8.
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include "utf16.h"

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define REG_SZ 1
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define MAX_HANDLES 1024
#define HANDLE_BASE 0x1000

static char *handles[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* UTF-8 (len bytes) to UTF-16 code units in out (room for at least len units); returns the count. */
static long utf8_to_utf16(const char *s, long len, wchar16 *out)
{
    long i = 0, o = 0;
    while (i < len) {
        unsigned char c = s[i];
        uint32_t cp;
        if (c < 0x80) { cp = c; i += 1; }
        else if ((c & 0xE0) == 0xC0 && i + 1 < len) { cp = ((c & 0x1F) << 6) | (s[i + 1] & 0x3F); i += 2; }
        else if ((c & 0xF0) == 0xE0 && i + 2 < len) { cp = ((c & 0x0F) << 12) | ((s[i + 1] & 0x3F) << 6) | (s[i + 2] & 0x3F); i += 3; }
        else if (i + 3 < len) { cp = ((c & 0x07) << 18) | ((s[i + 1] & 0x3F) << 12) | ((s[i + 2] & 0x3F) << 6) | (s[i + 3] & 0x3F); i += 4; }
        else { cp = '?'; i += 1; }
        if (cp >= 0x10000) { cp -= 0x10000; out[o++] = 0xD800 + (cp >> 10); out[o++] = 0xDC00 + (cp & 0x3FF); }
        else out[o++] = cp;
    }
    return o;
}

static const char *root_dir(void)
{
    static char dir[4096];
    const char *env = getenv("GARROVIA_REGISTRY_DIR");
    if (env && *env)
        return env;
    snprintf(dir, sizeof dir, "%s/.garrovia-registry", getenv("HOME") ? getenv("HOME") : "/tmp");
    return dir;
}

/* Folder of a handle: a root key or an opened key. NULL when the handle is unknown. */
static char *handle_path(uintptr_t h)
{
    char buf[4096];
    if (h == 0x80000001u || h == 0x80000002u) {
        snprintf(buf, sizeof buf, "%s/%s", root_dir(), h == 0x80000001u ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE");
        return strdup(buf);
    }
    if (h >= HANDLE_BASE && h < HANDLE_BASE + MAX_HANDLES && handles[h - HANDLE_BASE])
        return strdup(handles[h - HANDLE_BASE]);
    return NULL;
}

/* Folder of a sub key below a handle; backslashes become folders, empty parts are dropped. */
static char *key_path(uintptr_t h, const char *sub)
{
    char *base = handle_path(h);
    if (!base)
        return NULL;
    size_t n = strlen(base);
    char *out = malloc(n + strlen(sub ? sub : "") + 2);
    strcpy(out, base);
    free(base);
    for (const char *p = sub; p && *p;) {
        while (*p == '\\') p++;
        const char *e = p;
        while (*e && *e != '\\') e++;
        if (e > p) {
            out[n++] = '/';
            memcpy(out + n, p, e - p);
            n += e - p;
        }
        p = e;
    }
    out[n] = 0;
    return out;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int mkdirs(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    }
    return mkdir(path, 0755) == 0 || errno == EEXIST ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

static uintptr_t new_handle(char *path)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!handles[i]) {
            handles[i] = path;
            pthread_mutex_unlock(&lock);
            return HANDLE_BASE + i;
        }
    }
    pthread_mutex_unlock(&lock);
    free(path);
    return 0;
}

static int open_key(char *path, uintptr_t *phkResult)
{
    if (!path)
        return ERROR_INVALID_HANDLE;
    if (!is_dir(path)) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = new_handle(path);
    return *phkResult ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

int RegOpenKeyEx(uintptr_t hKey, const wchar16 *subKey, uint32_t options, int sam, uintptr_t *phkResult)
{
    char *sub = utf16_to_utf8(subKey, -1);
    char *path = key_path(hKey, sub);
    free(sub);
    return open_key(path, phkResult);
}

int RegCreateKeyEx(uintptr_t hKey, const char *lpSubKey, int reserved, const char *lpClass, int options,
                   int samDesired, int lpSecurityAttributes, uintptr_t *phkResult, int lpdwDisposition)
{
    char *path = key_path(hKey, lpSubKey);
    if (!path)
        return ERROR_INVALID_HANDLE;
    int r = mkdirs(path);
    if (r != ERROR_SUCCESS) {
        free(path);
        return r;
    }
    return open_key(path, phkResult);
}

int RegCloseKey(uintptr_t hKey)
{
    if (hKey < HANDLE_BASE || hKey >= HANDLE_BASE + MAX_HANDLES)
        return ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    free(handles[hKey - HANDLE_BASE]);
    handles[hKey - HANDLE_BASE] = NULL;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

static const char *suffixes[] = { ".sz", ".dword", ".multi_sz" };
static const uint32_t types[] = { REG_SZ, REG_DWORD, REG_MULTI_SZ };

/* Reads a value into Windows' byte form; returns a new buffer, its size and type, or NULL. */
static unsigned char *read_value(const char *dir, const char *name, uint32_t *size, uint32_t *type)
{
    char file[4400];
    for (int t = 0; t < 3; t++) {
        snprintf(file, sizeof file, "%s/%s%s", dir, name, suffixes[t]);
        FILE *f = fopen(file, "rb");
        if (!f)
            continue;
        char *text = NULL;
        size_t cap = 0, len = 0, n;
        char chunk[4096];
        while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) {
            text = realloc(text, cap = len + n + 1);
            memcpy(text + len, chunk, n);
            len += n;
        }
        fclose(f);
        if (!text)
            text = calloc(1, 1);
        text[len] = 0;
        *type = types[t];
        if (types[t] == REG_DWORD) {
            uint32_t v = (uint32_t)strtoul(text, NULL, 0);
            free(text);
            unsigned char *out = malloc(4);
            memcpy(out, &v, 4);
            *size = 4;
            return out;
        }
        if (types[t] == REG_SZ && len > 0 && text[len - 1] == '\n')
            text[--len] = 0;
        if (types[t] == REG_MULTI_SZ)
            for (size_t i = 0; i < len; i++)
                if (text[i] == '\n') text[i] = 0;
        wchar16 *w = calloc(len + 2, sizeof(wchar16));
        long units = utf8_to_utf16(text, len, w);
        free(text);
        units += (types[t] == REG_MULTI_SZ && (units == 0 || w[units - 1] != 0)) ? 2 : 1;
        *size = units * sizeof(wchar16);
        return (unsigned char *)w;
    }
    return NULL;
}

static int query_value(uintptr_t hKey, const wchar16 *lpValueName, uint32_t *lpType, void *lpData, uint32_t *lpcbData)
{
    char *dir = handle_path(hKey);
    if (!dir)
        return ERROR_INVALID_HANDLE;
    char *name = utf16_to_utf8(lpValueName, -1);
    uint32_t size = 0, type = 0;
    unsigned char *data = read_value(dir, name, &size, &type);
    free(dir);
    free(name);
    if (!data)
        return ERROR_FILE_NOT_FOUND;
    int r = ERROR_SUCCESS;
    if (lpType)
        *lpType = type;
    if (lpData && lpcbData && *lpcbData < size)
        r = ERROR_MORE_DATA;
    else if (lpData)
        memcpy(lpData, data, size);
    if (lpcbData)
        *lpcbData = size;
    free(data);
    return r;
}

int RegQueryValueEx(uintptr_t hKey, const wchar16 *lpValueName, int lpReserved, uint32_t *lpType, void *lpData, uint32_t *lpcbData)
{
    return query_value(hKey, lpValueName, lpType, lpData, lpcbData);
}

int RegQueryValueExW(uintptr_t hKey, const wchar16 *lpValueName, int lpReserved, uint32_t *lpType, void *lpData, uint32_t *lpcbData)
{
    return query_value(hKey, lpValueName, lpType, lpData, lpcbData);
}

int RegSetValueExW(uintptr_t hKey, const wchar16 *lpValueName, int reserved, uint32_t dwType, const unsigned char *lpData, int cbData)
{
    int t;
    for (t = 0; t < 3 && types[t] != dwType; t++)
        ;
    if (t == 3)
        return ERROR_ACCESS_DENIED;
    char *dir = handle_path(hKey);
    if (!dir)
        return ERROR_INVALID_HANDLE;
    char *name = utf16_to_utf8(lpValueName, -1);
    char file[4400];
    for (int o = 0; o < 3; o++) {
        snprintf(file, sizeof file, "%s/%s%s", dir, name, suffixes[o]);
        unlink(file);
    }
    snprintf(file, sizeof file, "%s/%s%s", dir, name, suffixes[t]);
    free(dir);
    free(name);
    FILE *f = fopen(file, "wb");
    if (!f)
        return ERROR_ACCESS_DENIED;
    if (dwType == REG_DWORD) {
        uint32_t v = 0;
        memcpy(&v, lpData, cbData < 4 ? cbData : 4);
        fprintf(f, "%u", v);
    } else {
        long units = cbData / 2;
        while (units > 0 && ((const wchar16 *)lpData)[units - 1] == 0)
            units--;
        wchar16 *w = malloc((units + 1) * sizeof(wchar16));
        memcpy(w, lpData, units * sizeof(wchar16));
        for (long i = 0; i < units; i++)
            if (w[i] == 0) w[i] = '\n';
        char *text = utf16_to_utf8(w, units);
        fputs(text, f);
        free(text);
        free(w);
    }
    fclose(f);
    return ERROR_SUCCESS;
}

int RegDeleteKeyEx(uintptr_t hKey, const wchar16 *lpSubKey, int samDesired, uint32_t reserved)
{
    char *sub = utf16_to_utf8(lpSubKey, -1);
    char *path = key_path(hKey, sub);
    free(sub);
    if (!path)
        return ERROR_INVALID_HANDLE;
    DIR *d = opendir(path);
    if (!d) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    struct dirent *e;
    char file[4400];
    int r = ERROR_SUCCESS;
    /* Like Windows, a key that still has sub keys is not deleted. */
    while ((e = readdir(d)) != NULL) {
        if (e->d_name[0] == '.' && (!e->d_name[1] || (e->d_name[1] == '.' && !e->d_name[2])))
            continue;
        snprintf(file, sizeof file, "%s/%s", path, e->d_name);
        if (is_dir(file))
            r = ERROR_ACCESS_DENIED;
    }
    rewinddir(d);
    while (r == ERROR_SUCCESS && (e = readdir(d)) != NULL) {
        snprintf(file, sizeof file, "%s/%s", path, e->d_name);
        if (!is_dir(file))
            unlink(file);
    }
    closedir(d);
    if (r == ERROR_SUCCESS && rmdir(path) != 0)
        r = ERROR_ACCESS_DENIED;
    free(path);
    return r;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

int RegEnumKeyEx(uintptr_t hKey, uint32_t index, char *lpName, uint32_t *lpcbName, void *reserved,
                 void *lpClass, void *lpcbClass, int64_t *lpftLastWriteTime)
{
    char *dir = handle_path(hKey);
    if (!dir)
        return ERROR_INVALID_HANDLE;
    DIR *d = opendir(dir);
    if (!d) {
        free(dir);
        return ERROR_FILE_NOT_FOUND;
    }
    char **names = NULL, file[4400];
    size_t count = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        snprintf(file, sizeof file, "%s/%s", dir, e->d_name);
        if (e->d_name[0] != '.' && is_dir(file)) {
            names = realloc(names, (count + 1) * sizeof *names);
            names[count++] = strdup(e->d_name);
        }
    }
    closedir(d);
    free(dir);
    qsort(names, count, sizeof *names, compare_names);
    int r = ERROR_NO_MORE_ITEMS;
    if (index < count) {
        size_t len = strlen(names[index]);
        if (len + 1 > *lpcbName) {
            r = ERROR_MORE_DATA;
        } else {
            memcpy(lpName, names[index], len + 1);
            *lpcbName = len;
            r = ERROR_SUCCESS;
        }
        if (lpftLastWriteTime)
            *lpftLastWriteTime = 0;
    }
    for (size_t i = 0; i < count; i++)
        free(names[i]);
    free(names);
    return r;
}
