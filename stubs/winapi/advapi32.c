/* Stand-in for Windows' advapi32.dll with the CryptoPro CSP, for running the project's code and
 * tests on Linux. Only what NativeMethods declares. The CSP is "installed" when
 * $DBO_WINAPI_ROOT/csp/ exists; key containers are folders csp/containers/NAME/ holding the key
 * certificates 1.cer (exchange key) and 2.cer (signature key); csp/license holds the serial number. */
#include "winapi.h"
#include <dirent.h>

#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define CRYPT_FIRST 1u
#define PP_ENUMCONTAINERS 2u
#define PP_LICENSE 158u
#define KP_CERTIFICATE 26u

/* CryptoProService.GostProviders */
static const struct { const char *name; uint32_t type; } providers[] = {
    { "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", 80 },
    { "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider", 81 },
    { "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", 75 },
    { "Crypto-Pro GOST R 34.10-2012 KC1 CSP", 80 },
    { "Crypto-Pro GOST R 34.10-2001 KC1 CSP", 75 },
};

typedef struct { char *csp, *container; struct dirent **names; int count, next; } Prov;
typedef struct { char *path; } Key;

static int container_dir(const struct dirent *d)
{
    return d->d_name[0] != '.' && (d->d_type == DT_DIR || d->d_type == DT_UNKNOWN);
}

static void free_names(Prov *p)
{
    for (int i = 0; i < p->count; i++) free(p->names[i]);
    free(p->names);
    p->names = NULL;
    p->count = p->next = 0;
}

/* Copies n bytes out the Win32 way: a null buffer asks for the size, a short one gets ERROR_MORE_DATA. */
static int give(unsigned char *buf, uint32_t *len, const void *data, size_t n)
{
    uint32_t room = *len;
    *len = (uint32_t)n;
    if (!buf) return 1;
    if (room < n) FAIL(ERROR_MORE_DATA, 0);
    memcpy(buf, data, n);
    return 1;
}

int CryptAcquireContext(Prov **phProv, const uint16_t *pszContainer, const uint16_t *pszProvider,
                        uint32_t dwProvType, uint32_t dwFlags)
{
    *phProv = NULL;
    char *csp = root_path("csp", NTE_KEYSET_NOT_DEF);
    if (!csp) return 0;
    char *prov = utf8_from_utf16(pszProvider), *cont = utf8_from_utf16(pszContainer);
    unsigned err = is_dir(csp) ? 0 : NTE_KEYSET_NOT_DEF;
    int known = 0;
    for (size_t i = 0; prov && i < sizeof providers / sizeof *providers; i++)
        known |= providers[i].type == dwProvType && strcmp(providers[i].name, prov) == 0;
    if (!err && !known) err = NTE_KEYSET_NOT_DEF;
    if (!err && cont && *cont) {
        char *dir = malloc(strlen(csp) + strlen(cont) + 16);
        sprintf(dir, "%s/containers/%s", csp, cont);
        if (!plain_name(cont) || !is_dir(dir)) err = NTE_BAD_KEYSET;
        free(dir);
    } else if (!err && !(dwFlags & CRYPT_VERIFYCONTEXT)) {
        err = NTE_BAD_KEYSET; /* no default container here */
    }
    free(prov);
    if (err) { free(cont); free(csp); FAIL(err, 0); }
    Prov *p = calloc(1, sizeof *p);
    p->csp = csp;
    p->container = cont && *cont ? cont : (free(cont), NULL);
    *phProv = p;
    return 1;
}

int CryptReleaseContext(Prov *hProv, uint32_t dwFlags)
{
    (void)dwFlags;
    if (!hProv) FAIL(ERROR_INVALID_PARAMETER, 0);
    free_names(hProv);
    free(hProv->csp);
    free(hProv->container);
    free(hProv);
    return 1;
}

int CryptGetProvParam(Prov *hProv, uint32_t dwParam, unsigned char *pbData, uint32_t *pdwDataLen, uint32_t dwFlags)
{
    if (!hProv || !pdwDataLen) FAIL(ERROR_INVALID_PARAMETER, 0);
    char *path = malloc(strlen(hProv->csp) + 16);
    if (dwParam == PP_ENUMCONTAINERS) {
        if ((dwFlags & CRYPT_FIRST) || !hProv->names) {
            free_names(hProv);
            sprintf(path, "%s/containers", hProv->csp);
            hProv->count = scandir(path, &hProv->names, container_dir, alphasort);
            if (hProv->count < 0) hProv->count = 0, hProv->names = NULL;
        }
        free(path);
        if (hProv->next >= hProv->count) FAIL(ERROR_NO_MORE_ITEMS, 0);
        const char *name = hProv->names[hProv->next]->d_name;
        if (!give(pbData, pdwDataLen, name, strlen(name) + 1)) return 0;
        if (pbData) hProv->next++;
        return 1;
    }
    if (dwParam == PP_LICENSE) {
        size_t n;
        sprintf(path, "%s/license", hProv->csp);
        unsigned char *text = read_file(path, &n);
        free(path);
        if (!text) FAIL(ERROR_FILE_NOT_FOUND, 0);
        text[n] = 0;
        int ok = give(pbData, pdwDataLen, text, n + 1);
        free(text);
        return ok;
    }
    free(path);
    FAIL(NTE_BAD_TYPE, 0);
}

int CryptGetUserKey(Prov *hProv, uint32_t dwKeySpec, Key **phUserKey)
{
    *phUserKey = NULL;
    if (!hProv) FAIL(ERROR_INVALID_PARAMETER, 0);
    if (!hProv->container || (dwKeySpec != 1 && dwKeySpec != 2)) FAIL(NTE_NO_KEY, 0);
    char *path = malloc(strlen(hProv->csp) + strlen(hProv->container) + 24);
    sprintf(path, "%s/containers/%s/%u.cer", hProv->csp, hProv->container, dwKeySpec);
    struct stat st;
    if (stat(path, &st) != 0 || !S_ISREG(st.st_mode)) { free(path); FAIL(NTE_NO_KEY, 0); }
    Key *k = malloc(sizeof *k);
    k->path = path;
    *phUserKey = k;
    return 1;
}

int CryptDestroyKey(Key *hKey)
{
    if (!hKey) FAIL(ERROR_INVALID_PARAMETER, 0);
    free(hKey->path);
    free(hKey);
    return 1;
}

int CryptGetKeyParam(Key *hKey, uint32_t dwParam, unsigned char *pbData, uint32_t *pdwDataLen, uint32_t dwFlags)
{
    (void)dwFlags;
    if (!hKey || !pdwDataLen) FAIL(ERROR_INVALID_PARAMETER, 0);
    if (dwParam != KP_CERTIFICATE) FAIL(NTE_BAD_TYPE, 0);
    size_t n;
    unsigned char *der = read_file(hKey->path, &n);
    if (!der) FAIL(NTE_NO_KEY, 0);
    int ok = give(pbData, pdwDataLen, der, n);
    free(der);
    return ok;
}
