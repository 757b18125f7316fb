/* Stand-in for Windows' crypt32.dll and advapi32.dll with the CryptoPro CSP, for running the
 * project's code and tests on Linux. Shared helpers: all state is files under $DBO_WINAPI_ROOT;
 * a failing call sets errno, which .NET reads as the Win32 error (SetLastError = true). */
#ifndef DBO_WINAPI_H
#define DBO_WINAPI_H

#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FAIL(err, ret) do { errno = (int)(err); return ret; } while (0)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_TYPE 0x8009000Au
#define NTE_NO_KEY 0x8009000Du
#define NTE_BAD_KEYSET 0x80090016u
#define NTE_KEYSET_NOT_DEF 0x80090019u
#define CRYPT_E_NOT_FOUND 0x80092004u
#define CRYPT_E_ASN1_BADTAG 0x8009310Bu

/* Path under $DBO_WINAPI_ROOT, or NULL (errno = err) when the variable is unset or empty. */
static inline char *root_path(const char *rel, unsigned err)
{
    const char *root = getenv("DBO_WINAPI_ROOT");
    if (!root || !*root) { errno = (int)err; return NULL; }
    char *p = malloc(strlen(root) + strlen(rel) + 2);
    sprintf(p, "%s/%s", root, rel);
    return p;
}

/* NUL-terminated UTF-16 (as .NET passes CharSet.Unicode strings) to a malloc'd UTF-8 string. */
static inline char *utf8_from_utf16(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* A single path component: no slash, not empty, not "." or "..". */
static inline int plain_name(const char *s)
{
    return s && *s && !strchr(s, '/') && strcmp(s, ".") && strcmp(s, "..");
}

static inline int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Whole file into a malloc'd buffer (with one spare byte); NULL when it cannot be read. */
static inline unsigned char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    unsigned char *buf = NULL;
    long n = -1;
    if (fseek(f, 0, SEEK_END) == 0 && (n = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        buf = malloc((size_t)n + 1);
        if (fread(buf, 1, (size_t)n, f) != (size_t)n) { free(buf); buf = NULL; }
    }
    fclose(f);
    *len = (size_t)n;
    return buf;
}

#endif
