/* Stand-in for Windows' crypt32.dll (with the CryptoPro CSP installed), for running the project's
 * code and tests on Linux. Only what NativeMethods declares. A system store is the folder
 * $DBO_WINAPI_ROOT/stores/{CurrentUser|LocalMachine}/NAME with one file per certificate, named by
 * the FNV-1a 64 hash of its DER bytes: HHHHHHHHHHHHHHHH.cer. A certificate added with a
 * CERT_KEY_PROV_INFO property gets HHHHHHHHHHHHHHHH.keyprov beside it, three lines: container,
 * provider, key spec. */
#include "winapi.h"
#include <dirent.h>
#include <stddef.h>
#include <unistd.h>

#define CERT_KEY_PROV_INFO_PROP_ID 2u
#define CERT_STORE_PROV_SYSTEM_REGISTRY 13
#define CERT_SYSTEM_STORE_LOCATION_MASK 0x00FF0000u
#define CERT_SYSTEM_STORE_CURRENT_USER 0x00010000u
#define CERT_SYSTEM_STORE_LOCAL_MACHINE 0x00020000u
#define CERT_STORE_OPEN_EXISTING_FLAG 0x00004000u
#define CERT_STORE_READONLY_FLAG 0x00008000u

/* NativeMethods.CertContext and NativeMethods.CryptKeyProvInfo (64-bit, natural alignment). */
typedef struct {
    uint32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    int32_t cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

typedef struct {
    uint16_t *pwszContainerName;
    uint16_t *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

_Static_assert(sizeof(CERT_CONTEXT) == 40 && offsetof(CERT_CONTEXT, hCertStore) == 32, "CERT_CONTEXT layout");
_Static_assert(sizeof(CRYPT_KEY_PROV_INFO) == 48 && offsetof(CRYPT_KEY_PROV_INFO, dwKeySpec) == 40, "CRYPT_KEY_PROV_INFO layout");

/* The caller sees only the CERT_CONTEXT at the front. */
typedef struct {
    CERT_CONTEXT c;
    int index;              /* position in the store's enumeration */
    int bound;              /* CERT_KEY_PROV_INFO set */
    char *container, *provider;
    uint32_t keySpec;
} Cert;

typedef struct { char *dir; int readonly; struct dirent **names; int count; } Store;

static int is_cer(const struct dirent *d)
{
    size_t n = strlen(d->d_name);
    return d->d_name[0] != '.' && n > 4 && strcmp(d->d_name + n - 4, ".cer") == 0;
}

static void free_names(Store *s)
{
    for (int i = 0; i < s->count; i++) free(s->names[i]);
    free(s->names);
    s->names = NULL;
    s->count = 0;
}

static int mkdir_p(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0777); *p = '/'; }
    mkdir(path, 0777);
    return is_dir(path);
}

static Cert *new_cert(uint32_t enc, const unsigned char *der, size_t n, void *store, int index)
{
    Cert *c = calloc(1, sizeof *c);
    c->c.dwCertEncodingType = enc;
    c->c.pbCertEncoded = malloc(n ? n : 1);
    memcpy(c->c.pbCertEncoded, der, n);
    c->c.cbCertEncoded = (int32_t)n;
    c->c.hCertStore = store;
    c->index = index;
    return c;
}

static void clear_binding(Cert *c)
{
    free(c->container);
    free(c->provider);
    c->container = c->provider = NULL;
    c->bound = 0;
}

Store *CertOpenStore(intptr_t lpszStoreProvider, uint32_t dwEncodingType, intptr_t hCryptProv,
                     uint32_t dwFlags, const uint16_t *pvPara)
{
    (void)dwEncodingType; (void)hCryptProv;
    uint32_t loc = dwFlags & CERT_SYSTEM_STORE_LOCATION_MASK;
    const char *where = loc == CERT_SYSTEM_STORE_CURRENT_USER ? "CurrentUser"
                      : loc == CERT_SYSTEM_STORE_LOCAL_MACHINE ? "LocalMachine" : NULL;
    char *name = utf8_from_utf16(pvPara);
    for (char *p = name; p && *p; p++) if (*p >= 'a' && *p <= 'z') *p -= 32;
    if (lpszStoreProvider != CERT_STORE_PROV_SYSTEM_REGISTRY || !where || !plain_name(name)) {
        free(name);
        FAIL(ERROR_INVALID_PARAMETER, NULL);
    }
    char *rel = malloc(strlen(name) + 32);
    sprintf(rel, "stores/%s/%s", where, name);
    free(name);
    char *dir = root_path(rel, ERROR_FILE_NOT_FOUND);
    free(rel);
    if (!dir) return NULL;
    if (!is_dir(dir)) {
        unsigned err = (dwFlags & CERT_STORE_OPEN_EXISTING_FLAG) ? ERROR_FILE_NOT_FOUND
                     : mkdir_p(dir) ? 0 : ERROR_ACCESS_DENIED;
        if (err) { free(dir); FAIL(err, NULL); }
    }
    Store *s = calloc(1, sizeof *s);
    s->dir = dir;
    s->readonly = (dwFlags & CERT_STORE_READONLY_FLAG) != 0;
    return s;
}

Store *CertOpenSystemStore(intptr_t hProv, const uint16_t *szSubsystemProtocol)
{
    (void)hProv;
    return CertOpenStore(CERT_STORE_PROV_SYSTEM_REGISTRY, 0, 0, CERT_SYSTEM_STORE_CURRENT_USER, szSubsystemProtocol);
}

int CertCloseStore(Store *hCertStore, uint32_t dwFlags)
{
    (void)dwFlags;
    if (!hCertStore) return 1;
    free_names(hCertStore);
    free(hCertStore->dir);
    free(hCertStore);
    return 1;
}

Cert *CertCreateCertificateContext(uint32_t dwCertEncodingType, const unsigned char *pbCertEncoded, int32_t cbCertEncoded)
{
    char *root = root_path("", ERROR_FILE_NOT_FOUND);
    if (!root) return NULL;
    free(root);
    /* No ASN.1 parsing: just refuse what cannot be a DER SEQUENCE. */
    if (!pbCertEncoded || cbCertEncoded <= 0 || pbCertEncoded[0] != 0x30) FAIL(CRYPT_E_ASN1_BADTAG, NULL);
    return new_cert(dwCertEncodingType, pbCertEncoded, (size_t)cbCertEncoded, NULL, -1);
}

int CertFreeCertificateContext(Cert *pCertContext)
{
    if (!pCertContext) return 1;
    clear_binding(pCertContext);
    free(pCertContext->c.pbCertEncoded);
    free(pCertContext);
    return 1;
}

/* Passing the previous context frees it; NULL restarts the walk over the store's files (sorted). */
Cert *CertEnumCertificatesInStore(Store *hCertStore, Cert *pPrevCertContext)
{
    if (!hCertStore) FAIL(ERROR_INVALID_PARAMETER, NULL);
    int i = 0;
    if (pPrevCertContext) {
        i = pPrevCertContext->index + 1;
        CertFreeCertificateContext(pPrevCertContext);
    } else {
        free_names(hCertStore);
        hCertStore->count = scandir(hCertStore->dir, &hCertStore->names, is_cer, alphasort);
        if (hCertStore->count < 0) hCertStore->count = 0, hCertStore->names = NULL;
    }
    for (; i < hCertStore->count; i++) {
        char *path = malloc(strlen(hCertStore->dir) + strlen(hCertStore->names[i]->d_name) + 2);
        sprintf(path, "%s/%s", hCertStore->dir, hCertStore->names[i]->d_name);
        size_t n;
        unsigned char *der = read_file(path, &n);
        free(path);
        if (!der) continue; /* removed meanwhile */
        Cert *c = new_cert(1 | 0x00010000, der, n, hCertStore, i); /* X509_ASN | PKCS7_ASN */
        free(der);
        return c;
    }
    FAIL(CRYPT_E_NOT_FOUND, NULL);
}

/* Only CERT_KEY_PROV_INFO_PROP_ID; null pvData removes the binding. */
int CertSetCertificateContextProperty(Cert *pCertContext, uint32_t dwPropId, uint32_t dwFlags,
                                      const CRYPT_KEY_PROV_INFO *pvData)
{
    (void)dwFlags;
    if (!pCertContext || dwPropId != CERT_KEY_PROV_INFO_PROP_ID) FAIL(ERROR_INVALID_PARAMETER, 0);
    clear_binding(pCertContext);
    if (!pvData) return 1;
    pCertContext->container = pvData->pwszContainerName ? utf8_from_utf16(pvData->pwszContainerName) : strdup("");
    pCertContext->provider = pvData->pwszProvName ? utf8_from_utf16(pvData->pwszProvName) : strdup("");
    pCertContext->keySpec = pvData->dwKeySpec;
    pCertContext->bound = 1;
    return 1;
}

/* Any disposition replaces an equal certificate (same bytes, same file name) with its properties. */
int CertAddCertificateContextToStore(Store *hCertStore, const Cert *pCertContext, uint32_t dwAddDisposition,
                                     void *ppStoreContext)
{
    (void)dwAddDisposition; (void)ppStoreContext;
    if (!hCertStore || !pCertContext) FAIL(ERROR_INVALID_PARAMETER, 0);
    if (hCertStore->readonly) FAIL(ERROR_ACCESS_DENIED, 0);
    uint64_t h = 0xcbf29ce484222325ull; /* FNV-1a 64 */
    for (int32_t i = 0; i < pCertContext->c.cbCertEncoded; i++)
        h = (h ^ pCertContext->c.pbCertEncoded[i]) * 0x100000001b3ull;
    char *path = malloc(strlen(hCertStore->dir) + 32);
    int n = sprintf(path, "%s/%016llx", hCertStore->dir, (unsigned long long)h);
    strcpy(path + n, ".cer");
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(pCertContext->c.pbCertEncoded, 1, (size_t)pCertContext->c.cbCertEncoded, f)
                  == (size_t)pCertContext->c.cbCertEncoded;
    if (f && fclose(f) != 0) ok = 0;
    strcpy(path + n, ".keyprov");
    if (ok && pCertContext->bound) {
        f = fopen(path, "w");
        ok = f && fprintf(f, "%s\n%s\n%u\n", pCertContext->container, pCertContext->provider, pCertContext->keySpec) > 0;
        if (f && fclose(f) != 0) ok = 0;
    } else if (ok) {
        unlink(path);
    }
    free(path);
    if (!ok) FAIL(ERROR_ACCESS_DENIED, 0);
    return 1;
}
