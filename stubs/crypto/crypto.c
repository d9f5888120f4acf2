/*
 * crypto.c - stand-in for the native torvovia-crypto-c.dll, written for this project.
 *
 * 028_Plugin (AltaLia) P/Invokes torvovia-crypto-c.dll, its maker's library over a GOST
 * cryptographic provider, which no registry serves. This library (libtorvovia-crypto-c.so) stands
 * in for it on Linux over OpenSSL's libcrypto, with the entry points that AltaLia calls and their
 * conventions: cdecl, UTF-16 strings with their length in code units, "bool" results as a
 * malloc'd int32 that the caller frees with C_FreePtr, output buffers and strings malloc'd and
 * freed by C_FreePtr / C_FreeArray, string arrays freed by C_FreeArrayArray, certificates and
 * certificate requests as handles from Certificate_Init / CertificateRequest_Init (certificate.c).
 *
 * Standard algorithms stand for the provider's GOST ones: RSA 2048 keys, SHA-256 hashes,
 * CMS (PKCS#7) SignedData for signatures (CAdES-BES with signingCertificateV2; a timestamp token
 * from an RFC 3161 service as the unsigned signatureTimeStampToken attribute), CMS EnvelopedData
 * with RSA key transport and AES-256-CBC for encryption.
 *
 * Key containers are folders under $TORVOVIA_CRYPTO_DIR, else $XDG_DATA_HOME/torvovia-crypto,
 * else ~/.local/share/torvovia-crypto: one folder per container, named after the container
 * (bytes of its UTF-8 name outside [A-Za-z0-9._-], and a leading dot, written as %XX), holding
 * key.pem (the PKCS#8 private key, mode 0600) and cert.pem (its certificate).
 * C_CreateCertificateRequest makes the key, the PKCS#10 request and, until a certificate issued
 * for the request is installed, a self-signed certificate of the request's subject (as Windows
 * keeps a placeholder certificate for a pending request).
 *
 * There is no hardware token (Rutoken) here, and no XML signature or encryption.
 */
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/rand.h>
#include <openssl/ts.h>
#include "crypto.h"

static __thread char last_error[2048];
static char *log_path;

/* ---- results and text ---- */

int32_t *ret_bool(int value)
{
    int32_t *p = malloc(sizeof *p);
    *p = value ? 1 : 0;
    return p;
}

uint16_t *utf16(const char *s)
{
    const unsigned char *u = (const unsigned char *)(s ? s : "");
    uint16_t *out = malloc((strlen((const char *)u) + 1) * sizeof *out), *o = out;
    while (*u) {
        uint32_t c = *u++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= more ? 0x3f >> more : 0x7f;
        for (; more && (*u & 0xc0) == 0x80; more--)
            c = c << 6 | (*u++ & 0x3f);
        if (c >= 0x10000) {
            *o++ = 0xd800 | ((c - 0x10000) >> 10);
            *o++ = 0xdc00 | (c & 0x3ff);
        } else
            *o++ = c;
    }
    *o = 0;
    return out;
}

char *utf8(const uint16_t *s, int length)
{
    char *out, *o;
    int i;
    if (length < 0)
        for (length = 0; s && s[length]; length++) ;
    out = o = malloc(length * 3 + 1);
    for (i = 0; i < length; i++) {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < length && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800) {
            *o++ = 0xc0 | c >> 6;
            *o++ = 0x80 | (c & 0x3f);
        } else if (c < 0x10000) {
            *o++ = 0xe0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3f);
            *o++ = 0x80 | (c & 0x3f);
        } else {
            *o++ = 0xf0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3f);
            *o++ = 0x80 | (c >> 6 & 0x3f);
            *o++ = 0x80 | (c & 0x3f);
        }
    }
    *o = 0;
    return out;
}

int out_bytes(const void *data, long size, void **out, int32_t *out_size)
{
    *out = malloc(size ? size : 1);
    memcpy(*out, data, size);
    *out_size = (int32_t)size;
    return 1;
}

static int out_cms(CMS_ContentInfo *cms, void **out, int32_t *out_size)
{
    unsigned char *der = NULL;
    int n = i2d_CMS_ContentInfo(cms, &der);
    if (n <= 0)
        return fail("Could not encode the CMS message.");
    out_bytes(der, n, out, out_size);
    OPENSSL_free(der);
    return 1;
}

int fail(const char *format, ...)
{
    va_list ap;
    unsigned long e;
    size_t n;
    va_start(ap, format);
    vsnprintf(last_error, sizeof last_error, format, ap);
    va_end(ap);
    while ((e = ERR_get_error()) != 0) {
        n = strlen(last_error);
        snprintf(last_error + n, sizeof last_error - n, " (%s)", ERR_reason_error_string(e) ? ERR_reason_error_string(e) : "OpenSSL error");
    }
    if (log_path) {
        FILE *f = fopen(log_path, "a");
        if (f) {
            fprintf(f, "ERROR %s\n", last_error);
            fclose(f);
        }
    }
    return 0;
}

char *hex(const unsigned char *data, int size)
{
    char *s = malloc(size * 2 + 1);
    int i;
    for (i = 0; i < size; i++)
        sprintf(s + i * 2, "%02X", data[i]);
    s[size * 2] = 0;
    return s;
}

int nid_of(const char *oid)
{
    int nid = OBJ_txt2nid(oid);
    return nid != NID_undef ? nid : OBJ_create(oid, oid, oid);
}

uint16_t *name_field(X509_NAME *name, int nid)
{
    int i = name ? X509_NAME_get_index_by_NID(name, nid, -1) : -1;
    unsigned char *s = NULL;
    uint16_t *r;
    if (i < 0 || ASN1_STRING_to_UTF8(&s, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(name, i))) < 0)
        return utf16("");
    r = utf16((char *)s);
    OPENSSL_free(s);
    return r;
}

X509 *load_x509(const unsigned char *data, int size)
{
    BIO *b = BIO_new_mem_buf(data, size);
    X509 *x = PEM_read_bio_X509(b, NULL, NULL, NULL);
    const unsigned char *p = data;
    BIO_free(b);
    if (!x)
        x = d2i_X509(NULL, &p, size);
    if (!x) {
        /* base64 text, as Certificate.Save writes it */
        unsigned char *der = malloc(size + 1);
        int n = 0, tail = 0;
        EVP_ENCODE_CTX *ctx = EVP_ENCODE_CTX_new();
        EVP_DecodeInit(ctx);
        if (EVP_DecodeUpdate(ctx, der, &n, data, size) >= 0 && EVP_DecodeFinal(ctx, der + n, &tail) > 0) {
            p = der;
            x = d2i_X509(NULL, &p, n + tail);
        }
        EVP_ENCODE_CTX_free(ctx);
        free(der);
    }
    ERR_clear_error();
    return x;
}

/* ---- containers ---- */

static void store_dir(char *out, size_t size)
{
    const char *dir = getenv("TORVOVIA_CRYPTO_DIR"), *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    if (dir && *dir)
        snprintf(out, size, "%s", dir);
    else if (data && *data)
        snprintf(out, size, "%s/torvovia-crypto", data);
    else
        snprintf(out, size, "%s/.local/share/torvovia-crypto", home ? home : "/tmp");
}

static void container_dir(const char *name, char *out, size_t size)
{
    size_t n;
    const unsigned char *c;
    store_dir(out, size);
    n = strlen(out);
    out[n++] = '/';
    for (c = (const unsigned char *)name; *c && n + 4 < size; c++) {
        if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9')
            || *c == '_' || *c == '-' || (*c == '.' && c != (const unsigned char *)name))
            out[n++] = *c;
        else
            n += sprintf(out + n, "%%%02X", *c);
    }
    out[n] = 0;
}

static void container_file(const char *name, const char *file, char *out, size_t size)
{
    container_dir(name, out, size);
    strncat(out, file, size - strlen(out) - 1);
}

static int mkdirs(const char *path)
{
    char p[4096];
    char *s;
    snprintf(p, sizeof p, "%s", path);
    for (s = p + 1; *s; s++)
        if (*s == '/') {
            *s = 0;
            mkdir(p, 0700);
            *s = '/';
        }
    return mkdir(p, 0700) == 0 || errno == EEXIST;
}

static int container_exists(const char *name)
{
    char path[4096];
    container_file(name, "/key.pem", path, sizeof path);
    return access(path, F_OK) == 0;
}

static EVP_PKEY *container_key(const char *name)
{
    char path[4096];
    BIO *b;
    EVP_PKEY *key = NULL;
    if (!container_exists(name)) {
        container_dir(name, path, sizeof path);
        fail("Key container \"%s\" does not exist (no key in %s).", name, path);
        return NULL;
    }
    container_file(name, "/key.pem", path, sizeof path);
    if ((b = BIO_new_file(path, "r")) != NULL)
        key = PEM_read_bio_PrivateKey(b, NULL, NULL, NULL);
    BIO_free(b);
    if (!key)
        fail("Could not read the key of container \"%s\" from %s.", name, path);
    return key;
}

static X509 *container_cert(const char *name)
{
    char path[4096];
    BIO *b;
    X509 *x = NULL;
    if (!container_exists(name)) {
        container_dir(name, path, sizeof path);
        fail("Key container \"%s\" does not exist (no key in %s).", name, path);
        return NULL;
    }
    container_file(name, "/cert.pem", path, sizeof path);
    if ((b = BIO_new_file(path, "r")) != NULL)
        x = PEM_read_bio_X509(b, NULL, NULL, NULL);
    BIO_free(b);
    if (!x)
        fail("Key container \"%s\" holds no certificate (%s).", name, path);
    return x;
}

static int container_set_cert(const char *name, X509 *x)
{
    char path[4096];
    BIO *b;
    int ok;
    container_file(name, "/cert.pem", path, sizeof path);
    ok = (b = BIO_new_file(path, "w")) != NULL && PEM_write_bio_X509(b, x);
    BIO_free(b);
    return ok ? 1 : fail("Could not write the certificate to %s.", path);
}

int container_create(const char *name, EVP_PKEY *key, X509 *x)
{
    char path[4096];
    BIO *b;
    int ok;
    if (container_exists(name))
        return fail("Key container \"%s\" already exists.", name);
    container_dir(name, path, sizeof path);
    if (!mkdirs(path))
        return fail("Could not make the folder %s of key container \"%s\": %s.", path, name, strerror(errno));
    strncat(path, "/key.pem", sizeof path - strlen(path) - 1);
    ok = (b = BIO_new_file(path, "w")) != NULL && chmod(path, 0600) == 0
         && PEM_write_bio_PrivateKey(b, key, NULL, NULL, 0, NULL, NULL);
    BIO_free(b);
    if (!ok)
        return fail("Could not write the key of container \"%s\" to %s.", name, path);
    return x ? container_set_cert(name, x) : 1;
}

/* Names of the containers, sorted; the count goes to *count. */
static char **container_names(int *count)
{
    char dir[4096], path[8192];
    struct dirent **list;
    char **names;
    int n, i, k = 0;
    store_dir(dir, sizeof dir);
    n = scandir(dir, &list, NULL, alphasort);
    names = malloc((n > 0 ? n : 1) * sizeof *names);
    for (i = 0; i < n; i++) {
        snprintf(path, sizeof path, "%s/%s/key.pem", dir, list[i]->d_name);
        if (list[i]->d_name[0] != '.' && access(path, F_OK) == 0) {
            char *name = malloc(strlen(list[i]->d_name) + 1), *o = name;
            const char *s;
            unsigned int c;
            for (s = list[i]->d_name; *s; s++)
                if (*s == '%' && sscanf(s + 1, "%2x", &c) == 1) {
                    *o++ = (char)c;
                    s += 2;
                } else
                    *o++ = *s;
            *o = 0;
            names[k++] = name;
        }
        free(list[i]);
    }
    if (n > 0)
        free(list);
    *count = k;
    return names;
}

static void free_names(char **names, int count)
{
    while (count > 0)
        free(names[--count]);
    free(names);
}

/* The container whose key belongs to the certificate, or NULL. */
static char *find_container(X509 *x)
{
    int n, i;
    char **names = container_names(&n), *found = NULL;
    for (i = 0; i < n && !found; i++) {
        EVP_PKEY *key = container_key(names[i]);
        if (key && X509_check_private_key(x, key))
            found = strdup(names[i]);
        EVP_PKEY_free(key);
    }
    free_names(names, n);
    ERR_clear_error();
    return found;
}

EVP_PKEY *cert_key(cert_t *c)
{
    if (!c || !c->x) {
        fail("The certificate is not loaded.");
        return NULL;
    }
    if (!c->key) {
        if (!c->container && !(c->container = find_container(c->x))) {
            fail("No key container holds the private key of this certificate.");
            return NULL;
        }
        if (!(c->key = container_key(c->container)))
            return NULL;
        if (!X509_check_private_key(c->x, c->key)) {
            EVP_PKEY_free(c->key);
            c->key = NULL;
            fail("The key in container \"%s\" does not belong to this certificate.", c->container);
            return NULL;
        }
    }
    return c->key;
}

static void cert_set(cert_t *c, X509 *x, const char *container)
{
    X509_free(c->x);
    free(c->container);
    EVP_PKEY_free(c->key);
    c->x = x;
    c->container = container ? strdup(container) : NULL;
    c->key = NULL;
}

/* ---- library ---- */

void C_FreePtr(void *p) { free(p); }
void C_FreeArray(void *p) { free(p); }

void C_FreeArrayArray(void **array, int size)
{
    while (size > 0)
        free(array[--size]);
    free(array);
}

uint16_t *C_LastErrorText(void) { return utf16(last_error); }

int32_t *C_SetConfig(const uint16_t *provider_class, int32_t size)
{
    /* There is one provider here; the class a page asks for changes nothing. */
    (void)provider_class; (void)size;
    return ret_bool(1);
}

int32_t *C_IsAnyProviderInstalled(void) { return ret_bool(1); }

static int32_t *string_list(const char *const *items, int count, uint16_t ***out, int32_t *size)
{
    int i;
    *out = malloc((count ? count : 1) * sizeof **out);
    for (i = 0; i < count; i++)
        (*out)[i] = utf16(items[i]);
    *size = count;
    return ret_bool(1);
}

int32_t *C_GetProviderNames(uint16_t ***names, int32_t *size)
{
    const char *name = "OpenSSL stand-in (RSA, SHA-256, CMS)";
    return string_list(&name, 1, names, size);
}

int32_t *C_GetExtendedProviderNames(uint16_t ***names, int32_t *size)
{
    char name[256];
    const char *p = name;
    snprintf(name, sizeof name, "OpenSSL stand-in (RSA, SHA-256, CMS), %s", OpenSSL_version(OPENSSL_VERSION));
    return string_list(&p, 1, names, size);
}

int32_t *C_GetContainerNames(uint16_t ***names, int32_t *size)
{
    int n;
    char **list = container_names(&n);
    int32_t *r = string_list((const char *const *)list, n, names, size);
    free_names(list, n);
    return r;
}

int32_t *C_ExportContainerKey(const uint16_t *name16, int32_t name_size, void **data, int32_t *data_size)
{
    char *name = utf8(name16, name_size);
    EVP_PKEY *key = container_key(name);
    unsigned char *der = NULL;
    int n = key ? i2d_PrivateKey(key, &der) : 0, ok = n > 0;
    if (ok)
        out_bytes(der, n, data, data_size);
    else if (key)
        fail("Could not export the key of container \"%s\".", name);
    OPENSSL_free(der);
    EVP_PKEY_free(key);
    free(name);
    return ret_bool(ok);
}

int32_t *C_DestroyContainer(const uint16_t *name16, int32_t name_size)
{
    char *name = utf8(name16, name_size), path[4096];
    int ok = container_exists(name);
    if (!ok) {
        container_dir(name, path, sizeof path);
        fail("Key container \"%s\" does not exist (no key in %s).", name, path);
    } else {
        container_file(name, "/cert.pem", path, sizeof path);
        unlink(path);
        container_file(name, "/key.pem", path, sizeof path);
        unlink(path);
        container_dir(name, path, sizeof path);
        if (rmdir(path) != 0)
            ok = fail("Could not remove the folder %s of key container \"%s\": %s.", path, name, strerror(errno));
    }
    free(name);
    return ret_bool(ok);
}

int32_t *C_InstallCertificateIntoContainer(cert_t *c, const uint16_t *name16, int32_t name_size)
{
    char *name = utf8(name16, name_size);
    int ok;
    if (*name) {
        free(c->container);
        c->container = strdup(name);
        EVP_PKEY_free(c->key);
        c->key = NULL;
    }
    ok = cert_key(c) && container_set_cert(c->container, c->x);
    free(name);
    return ret_bool(ok);
}

int32_t *C_CertificateGetPrivateKey(cert_t *c, const uint16_t *name16, int32_t name_size)
{
    return C_InstallCertificateIntoContainer(c, name16, name_size);
}

int32_t *C_CertificateHasPrivateKey(cert_t *c)
{
    int ok = cert_key(c) != NULL;
    ERR_clear_error();
    return ret_bool(ok);
}

int32_t *C_LoadCertificateFromContainer(const uint16_t *name16, int32_t name_size, cert_t *c)
{
    char *name = utf8(name16, name_size);
    X509 *x = container_cert(name);
    if (x)
        cert_set(c, x, name);
    free(name);
    return ret_bool(x != NULL);
}

int32_t *C_LoadCertificateFromContainerWithUsage(const uint16_t *name16, int32_t name_size, cert_t *c, int32_t usage)
{
    /* A container here holds one key for signing and encryption alike. */
    (void)usage;
    return C_LoadCertificateFromContainer(name16, name_size, c);
}

static int import(const char *name, EVP_PKEY *key, X509 **certs, int count)
{
    int i;
    if (!key)
        return fail("Could not read the private key to import into container \"%s\".", name);
    for (i = 0; i < count; i++)
        if (certs[i] && X509_check_private_key(certs[i], key))
            break;
    ERR_clear_error();
    if (count && i == count)
        return fail("None of the certificates belongs to the key imported into container \"%s\".", name);
    return container_create(name, key, count ? certs[i] : NULL);
}

int32_t *C_ImportContainer(const uint16_t *name16, int32_t name_size, const unsigned char *data, int32_t size, cert_t *c)
{
    char *name = utf8(name16, name_size);
    const unsigned char *p = data;
    EVP_PKEY *key = d2i_AutoPrivateKey(NULL, &p, size);
    int ok = import(name, key, &c->x, c->x ? 1 : 0);
    EVP_PKEY_free(key);
    free(name);
    return ret_bool(ok);
}

/* The key file of ImportContainerEx: PKCS#12, or a PEM or DER private key, with the password. */
int32_t *C_ImportContainerEx(const uint16_t *name16, int32_t name_size, const unsigned char *data, int32_t size,
                             cert_t **certs, int32_t count, const uint16_t *pass16, int32_t pass_size)
{
    char *name = utf8(name16, name_size), *pass = utf8(pass16, pass_size);
    const unsigned char *p = data;
    EVP_PKEY *key = NULL;
    X509 *p12cert = NULL, **xs = malloc((count + 1) * sizeof *xs);
    BIO *b = BIO_new_mem_buf(data, size);
    PKCS12 *p12 = d2i_PKCS12(NULL, &p, size);
    int i, n = 0, ok;
    if (p12)
        PKCS12_parse(p12, pass, &key, &p12cert, NULL);
    if (!key)
        key = PEM_read_bio_PrivateKey(b, NULL, NULL, pass);
    if (!key) {
        X509_SIG *sig;
        p = data;
        if ((sig = d2i_X509_SIG(NULL, &p, size)) != NULL) {
            PKCS8_PRIV_KEY_INFO *info = PKCS8_decrypt(sig, pass, strlen(pass));
            key = info ? EVP_PKCS82PKEY(info) : NULL;
            PKCS8_PRIV_KEY_INFO_free(info);
            X509_SIG_free(sig);
        }
    }
    if (!key) {
        p = data;
        key = d2i_AutoPrivateKey(NULL, &p, size);
    }
    ERR_clear_error();
    for (i = 0; i < count; i++)
        if (certs[i]->x)
            xs[n++] = certs[i]->x;
    if (p12cert)
        xs[n++] = p12cert;
    ok = import(name, key, xs, n);
    X509_free(p12cert);
    PKCS12_free(p12);
    BIO_free(b);
    EVP_PKEY_free(key);
    free(xs);
    free(name);
    free(pass);
    return ret_bool(ok);
}

/* ---- signatures ---- */

static CMS_ContentInfo *read_cms(const unsigned char *data, int size)
{
    const unsigned char *p = data;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, size);
    if (!cms)
        fail("The data is not a CMS (PKCS#7) message.");
    return cms;
}

static int32_t *sign(const unsigned char *data, int32_t size, cert_t *c, unsigned int flags, void **out, int32_t *out_size)
{
    EVP_PKEY *key = cert_key(c);
    BIO *in = BIO_new_mem_buf(data, size);
    CMS_ContentInfo *cms = key ? CMS_sign(c->x, key, NULL, in, flags | CMS_BINARY | CMS_NOSMIMECAP | CMS_CADES) : NULL;
    int ok = cms ? out_cms(cms, out, out_size) : key ? fail("Could not sign the data.") : 0;
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    return ret_bool(ok);
}

int32_t *C_CreateDetachedSign(const unsigned char *data, int32_t size, cert_t *c, void **out, int32_t *out_size)
{
    return sign(data, size, c, CMS_DETACHED, out, out_size);
}

int32_t *C_CreateAttachedSign(const unsigned char *data, int32_t size, cert_t *c, void **out, int32_t *out_size)
{
    return sign(data, size, c, 0, out, out_size);
}

static int verify(CMS_ContentInfo *cms, const unsigned char *data, int32_t size)
{
    BIO *in = data ? BIO_new_mem_buf(data, size) : NULL;
    /* The signature itself is checked; the signer's certificate is not checked against a CA. */
    int ok = cms && CMS_verify(cms, NULL, NULL, in, NULL, CMS_BINARY | CMS_NO_SIGNER_CERT_VERIFY) == 1;
    if (cms && !ok)
        fail("The signature is not valid.");
    BIO_free(in);
    CMS_ContentInfo_free(cms);
    return ok;
}

int32_t *C_DetachedSignIsValid(const unsigned char *data, int32_t size, const unsigned char *sign, int32_t sign_size)
{
    return ret_bool(verify(read_cms(sign, sign_size), data, size));
}

int32_t *C_AttachedSignIsValid(const unsigned char *sign, int32_t sign_size)
{
    return ret_bool(verify(read_cms(sign, sign_size), NULL, 0));
}

int32_t *C_GetSignerCertificate(const unsigned char *sign, int32_t sign_size, cert_t *c)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    STACK_OF(X509) *certs = cms ? CMS_get1_certs(cms) : NULL;
    X509 *found = NULL;
    int i;
    for (i = 0; sis && sk_CMS_SignerInfo_num(sis) > 0 && i < sk_X509_num(certs) && !found; i++)
        if (CMS_SignerInfo_cert_cmp(sk_CMS_SignerInfo_value(sis, 0), sk_X509_value(certs, i)) == 0)
            found = X509_dup(sk_X509_value(certs, i));
    if (found)
        cert_set(c, found, NULL);
    else if (cms)
        fail("The signature does not hold the signer's certificate.");
    sk_X509_pop_free(certs, X509_free);
    CMS_ContentInfo_free(cms);
    return ret_bool(found != NULL);
}

int32_t *C_HashData(const unsigned char *data, int32_t size, void **out, int32_t *out_size)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n;
    int ok = EVP_Digest(data, size, md, &n, EVP_sha256(), NULL);
    if (ok)
        out_bytes(md, n, out, out_size);
    else
        fail("Could not hash the data.");
    return ret_bool(ok);
}

int32_t *C_CreateSignOnHash(const unsigned char *hash, int32_t size, cert_t *c, void **out, int32_t *out_size)
{
    EVP_PKEY *key = cert_key(c);
    CMS_ContentInfo *cms = NULL;
    CMS_SignerInfo *si = NULL;
    int ok = 0;
    if (key && size != SHA256_DIGEST_LENGTH)
        fail("The hash is %d bytes long; a SHA-256 hash of %d bytes is expected.", size, SHA256_DIGEST_LENGTH);
    else if (key) {
        /* A detached signature whose messageDigest attribute is the given hash. */
        unsigned int flags = CMS_PARTIAL | CMS_DETACHED | CMS_BINARY | CMS_NOSMIMECAP | CMS_CADES;
        ok = (cms = CMS_sign(NULL, NULL, NULL, NULL, flags)) != NULL
             && (si = CMS_add1_signer(cms, c->x, key, EVP_sha256(), flags)) != NULL
             && CMS_signed_add1_attr_by_NID(si, NID_pkcs9_contentType, V_ASN1_OBJECT, OBJ_nid2obj(NID_pkcs7_data), -1)
             && CMS_signed_add1_attr_by_NID(si, NID_pkcs9_messageDigest, V_ASN1_OCTET_STRING, hash, size)
             && CMS_SignerInfo_sign(si) && out_cms(cms, out, out_size);
        if (!ok)
            fail("Could not sign the hash.");
    }
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

int32_t *C_DetachedSignIsValidByHash(const unsigned char *hash, int32_t size, const unsigned char *sign, int32_t sign_size)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    int i, ok = sis && sk_CMS_SignerInfo_num(sis) > 0 && CMS_set1_signers_certs(cms, NULL, 0) > 0;
    for (i = 0; ok && i < sk_CMS_SignerInfo_num(sis); i++) {
        CMS_SignerInfo *si = sk_CMS_SignerInfo_value(sis, i);
        ASN1_OCTET_STRING *md = CMS_signed_get0_data_by_OBJ(si, OBJ_nid2obj(NID_pkcs9_messageDigest), -3, V_ASN1_OCTET_STRING);
        ok = md && ASN1_STRING_length(md) == size && memcmp(ASN1_STRING_get0_data(md), hash, size) == 0
             && CMS_SignerInfo_verify(si) == 1;
    }
    if (cms && !ok)
        fail("The signature is not valid for this hash.");
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

/* Timestamps (CAdES-T): one RFC 3161 request per signer, on the SHA-256 of its signature value. */
int32_t *create_tsp_requests(const unsigned char *sign, int32_t sign_size, unsigned char ***requests, int32_t *count, int32_t **sizes)
    __asm__("\xD0\xA1_CreateTSPRequests"); /* the name begins with a Cyrillic capital Es */

int32_t *create_tsp_requests(const unsigned char *sign, int32_t sign_size, unsigned char ***requests, int32_t *count, int32_t **sizes)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    int i, n = sis ? sk_CMS_SignerInfo_num(sis) : 0, ok = n > 0;
    if (cms && !ok)
        fail("The CMS message has no signers to timestamp.");
    *requests = malloc((n ? n : 1) * sizeof **requests);
    *sizes = malloc((n ? n : 1) * sizeof **sizes);
    *count = 0;
    for (i = 0; ok && i < n; i++) {
        ASN1_OCTET_STRING *value = CMS_SignerInfo_get0_signature(sk_CMS_SignerInfo_value(sis, i));
        unsigned char md[SHA256_DIGEST_LENGTH], nonce[8];
        TS_REQ *req = TS_REQ_new();
        TS_MSG_IMPRINT *imprint = TS_MSG_IMPRINT_new();
        X509_ALGOR *alg = X509_ALGOR_new();
        BIGNUM *bn = BN_new();
        ASN1_INTEGER *nonce_int;
        unsigned char *der = NULL;
        SHA256(ASN1_STRING_get0_data(value), ASN1_STRING_length(value), md);
        RAND_bytes(nonce, sizeof nonce);
        BN_bin2bn(nonce, sizeof nonce, bn);
        nonce_int = BN_to_ASN1_INTEGER(bn, NULL);
        X509_ALGOR_set0(alg, OBJ_nid2obj(NID_sha256), V_ASN1_NULL, NULL);
        ok = TS_REQ_set_version(req, 1) && TS_MSG_IMPRINT_set_algo(imprint, alg)
             && TS_MSG_IMPRINT_set_msg(imprint, md, sizeof md) && TS_REQ_set_msg_imprint(req, imprint)
             && TS_REQ_set_nonce(req, nonce_int) && TS_REQ_set_cert_req(req, 1)
             && ((*sizes)[i] = i2d_TS_REQ(req, &der)) > 0;
        if (ok) {
            out_bytes(der, (*sizes)[i], (void **)&(*requests)[i], &(*sizes)[i]);
            *count = i + 1;
        } else
            fail("Could not make the timestamp request.");
        OPENSSL_free(der);
        ASN1_INTEGER_free(nonce_int);
        BN_free(bn);
        X509_ALGOR_free(alg);
        TS_MSG_IMPRINT_free(imprint);
        TS_REQ_free(req);
    }
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

int32_t *C_AddTSPAttributes(const unsigned char *sign, int32_t sign_size, int32_t count,
                            unsigned char **requests, int32_t *request_sizes,
                            unsigned char **responses, int32_t *response_sizes, void **out, int32_t *out_size)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    int i, ok = sis && sk_CMS_SignerInfo_num(sis) == count;
    if (cms && !ok)
        fail("%d timestamps are given for %d signers.", count, sis ? sk_CMS_SignerInfo_num(sis) : 0);
    for (i = 0; ok && i < count; i++) {
        const unsigned char *p = requests[i], *q = responses[i];
        TS_REQ *req = d2i_TS_REQ(NULL, &p, request_sizes[i]);
        TS_RESP *resp = d2i_TS_RESP(NULL, &q, response_sizes[i]);
        TS_VERIFY_CTX *ctx = req ? TS_REQ_to_TS_VERIFY_CTX(req, NULL) : NULL;
        unsigned char *der = NULL;
        int n = 0;
        /* The answer must be granted and match the request's imprint and nonce. */
        ok = resp && ctx && TS_RESP_verify_response(ctx, resp) == 1
             && (n = i2d_PKCS7(TS_RESP_get_token(resp), &der)) > 0
             && CMS_unsigned_add1_attr_by_NID(sk_CMS_SignerInfo_value(sis, i), NID_id_smime_aa_timeStampToken, V_ASN1_SEQUENCE, der, n);
        if (!ok)
            fail("The timestamp service's answer %d is not a valid timestamp for the signature.", i + 1);
        OPENSSL_free(der);
        TS_VERIFY_CTX_free(ctx);
        TS_RESP_free(resp);
        TS_REQ_free(req);
    }
    ok = ok && out_cms(cms, out, out_size);
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

/* A comment is the PKCS#9 signingDescription (1.2.840.113549.1.9.13), an unsigned attribute. */
static ASN1_OBJECT *comment_oid(void) { return OBJ_txt2obj("1.2.840.113549.1.9.13", 1); }

int32_t *C_AddCommentToDetachedSign(const unsigned char *sign, int32_t sign_size, const uint16_t *comment16, int32_t comment_size,
                                    int32_t position, void **out, int32_t *out_size)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    char *comment = utf8(comment16, comment_size);
    ASN1_OBJECT *oid = comment_oid();
    int ok = sis && position >= 0 && position < sk_CMS_SignerInfo_num(sis);
    if (cms && !ok)
        fail("The signature has no signer number %d.", position);
    ok = ok && CMS_unsigned_add1_attr_by_OBJ(sk_CMS_SignerInfo_value(sis, position), oid, V_ASN1_UTF8STRING, comment, (int)strlen(comment))
         && out_cms(cms, out, out_size);
    ASN1_OBJECT_free(oid);
    free(comment);
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

int32_t *C_GetCommentFromSign(const unsigned char *sign, int32_t sign_size, int32_t position, uint16_t **comment)
{
    CMS_ContentInfo *cms = read_cms(sign, sign_size);
    STACK_OF(CMS_SignerInfo) *sis = cms ? CMS_get0_SignerInfos(cms) : NULL;
    ASN1_OBJECT *oid = comment_oid();
    ASN1_UTF8STRING *s = NULL;
    unsigned char *text = NULL;
    int ok = sis && position >= 0 && position < sk_CMS_SignerInfo_num(sis);
    if (cms && !ok)
        fail("The signature has no signer number %d.", position);
    if (ok && !(s = CMS_unsigned_get0_data_by_OBJ(sk_CMS_SignerInfo_value(sis, position), oid, -3, V_ASN1_UTF8STRING)))
        ok = fail("Signer number %d of the signature has no comment.", position);
    if (ok && ASN1_STRING_to_UTF8(&text, s) >= 0)
        *comment = utf16((char *)text);
    OPENSSL_free(text);
    ASN1_OBJECT_free(oid);
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

/* ---- encryption ---- */

int32_t *C_EncryptData(const unsigned char *data, int32_t size, cert_t **certs, int32_t count, void **out, int32_t *out_size)
{
    STACK_OF(X509) *recipients = sk_X509_new_null();
    BIO *in = BIO_new_mem_buf(data, size);
    CMS_ContentInfo *cms = NULL;
    int i, ok = count > 0;
    for (i = 0; i < count && ok; i++)
        ok = certs[i]->x && sk_X509_push(recipients, certs[i]->x);
    if (!ok)
        fail(count ? "A recipient's certificate is not loaded." : "No recipients are given.");
    else if (!(cms = CMS_encrypt(recipients, in, EVP_aes_256_cbc(), CMS_BINARY)))
        ok = fail("Could not encrypt the data.");
    ok = ok && out_cms(cms, out, out_size);
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    sk_X509_free(recipients);
    return ret_bool(ok);
}

int32_t *C_DecryptData(const unsigned char *data, int32_t size, cert_t *c, void **out, int32_t *out_size)
{
    EVP_PKEY *key = cert_key(c);
    CMS_ContentInfo *cms = key ? read_cms(data, size) : NULL;
    BIO *plain = BIO_new(BIO_s_mem());
    char *p;
    long n;
    int ok = cms && CMS_decrypt(cms, key, c->x, NULL, plain, CMS_BINARY);
    if (cms && !ok)
        fail("Could not decrypt the data with this certificate's key.");
    if (ok) {
        n = BIO_get_mem_data(plain, &p);
        out_bytes(p, n, out, out_size);
    }
    BIO_free(plain);
    CMS_ContentInfo_free(cms);
    return ret_bool(ok);
}

/* ---- not available here ---- */

static int32_t *xml_unavailable(void)
{
    fail("XML signatures and XML encryption are not available in the OpenSSL stand-in of the crypto library.");
    return ret_bool(0);
}

int32_t *C_SignXML(const void *xml, int32_t size, cert_t *c, void **out, int32_t *out_size) { return xml_unavailable(); }
int32_t *C_SignXMLFMS(const void *xml, int32_t size, cert_t *c, void **out, int32_t *out_size) { return xml_unavailable(); }
int32_t *C_EncryptXML(const void *xml, int32_t size, cert_t *c, void **out, int32_t *out_size) { return xml_unavailable(); }

int32_t *C_ListRutokenECP(int32_t **slots, uint16_t ***names, int32_t *size)
{
    *slots = malloc(sizeof **slots);
    *names = malloc(sizeof **names);
    *size = 0;
    return ret_bool(1);
}

int32_t *C_ChangeRutokenECPPin(int32_t slot, const uint16_t *old_pin, int32_t old_size, const uint16_t *new_pin, int32_t new_size, int32_t admin)
{
    fail("No Rutoken ECP is connected in slot %d.", slot);
    return ret_bool(0);
}

int32_t *C_ChangeRutokenECPName(int32_t slot, const uint16_t *pin, int32_t pin_size, const uint16_t *name, int32_t name_size)
{
    fail("No Rutoken ECP is connected in slot %d.", slot);
    return ret_bool(0);
}

/* ---- logging: the errors of the library go to the file (by default cryptography.log in the
 * containers' folder) ---- */

int32_t *C_EnableCryptographyLogging(const uint16_t *path16, int32_t size)
{
    char *path = utf8(path16, size);
    FILE *f;
    if (!*path) {
        free(path);
        path = malloc(4096);
        store_dir(path, 4096 - 20);
        mkdirs(path);
        strcat(path, "/cryptography.log");
    }
    f = fopen(path, "a");
    if (f)
        fclose(f);
    free(log_path);
    log_path = f ? path : NULL;
    if (!f) {
        fail("Could not open the log file \"%s\".", path);
        free(path);
    }
    return ret_bool(f != NULL);
}

int32_t *C_DisableCryptographyLogging(void)
{
    free(log_path);
    log_path = NULL;
    return ret_bool(1);
}
