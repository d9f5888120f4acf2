/*
 * certificate.c - the certificate and certificate request handles of the stand-in for
 * torvovia-crypto-c.dll, written for this project (see crypto.c).
 *
 * Certificate_* read the fields of an X.509 certificate; the Russian subject fields are the
 * standard OIDs (INN 1.2.643.3.131.1.1, INNLE 1.2.643.100.4, OGRN 1.2.643.100.1, OGRNIP
 * 1.2.643.100.5, SNILS 1.2.643.100.3, FSS 1.2.643.3.141.1.1 and .2, subjectSignTool
 * 1.2.643.100.111), EDRPOU is 1.2.804.2.1.1.1.11.1.4.2.1. Dates are local time,
 * "YYYY-MM-DD HH:MM:SS"; ID is the SHA-1 thumbprint, and key IDs, serial number and public key
 * are upper-case hex. CertificateRequest_* fill a PKCS#10 request; C_CreateCertificateRequest
 * makes its key container (crypto.c).
 */
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/conf.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>
#include "crypto.h"

/* ---- certificates ---- */

void Certificate_Init(cert_t **out) { *out = calloc(1, sizeof(cert_t)); }

void Certificate_Free(cert_t *c)
{
    if (!c)
        return;
    X509_free(c->x);
    EVP_PKEY_free(c->key);
    free(c->container);
    free(c);
}

int32_t *Certificate_Load(cert_t *c, const unsigned char *data, int size)
{
    X509 *x = load_x509(data, size);
    if (!x) {
        fail("The data is not an X.509 certificate (DER, PEM or base64).");
        return ret_bool(0);
    }
    X509_free(c->x);
    EVP_PKEY_free(c->key);
    free(c->container);
    c->x = x;
    c->key = NULL;
    c->container = NULL;
    return ret_bool(1);
}

int32_t *Certificate_IsLoaded(cert_t *c) { return ret_bool(c->x != NULL); }

int32_t *Certificate_Store(cert_t *c, void **data, int32_t *size)
{
    unsigned char *der = NULL;
    int n = c->x ? i2d_X509(c->x, &der) : 0;
    if (n > 0)
        out_bytes(der, n, data, size);
    else
        fail("The certificate is not loaded.");
    OPENSSL_free(der);
    return ret_bool(n > 0);
}

static uint16_t *owned(char *s)
{
    uint16_t *r = utf16(s);
    free(s);
    return r;
}

static uint16_t *name_text(X509_NAME *name)
{
    BIO *b = BIO_new(BIO_s_mem());
    char *p;
    long n;
    uint16_t *r;
    X509_NAME_print_ex(b, name, 0, XN_FLAG_SEP_CPLUS_SPC | XN_FLAG_DN_REV | XN_FLAG_FN_SN | (ASN1_STRFLGS_RFC2253 & ~ASN1_STRFLGS_ESC_MSB));
    BIO_write(b, "", 1);
    n = BIO_get_mem_data(b, &p);
    r = utf16(n > 0 ? p : "");
    BIO_free(b);
    return r;
}

static uint16_t *date_text(const ASN1_TIME *t)
{
    struct tm tm;
    time_t utc;
    char s[32] = "";
    if (t && ASN1_TIME_to_tm(t, &tm)) {
        utc = timegm(&tm);
        localtime_r(&utc, &tm);
        strftime(s, sizeof s, "%Y-%m-%d %H:%M:%S", &tm);
    }
    return utf16(s);
}

static uint16_t *octets_hex(const ASN1_OCTET_STRING *s)
{
    return s ? owned(hex(ASN1_STRING_get0_data(s), ASN1_STRING_length(s))) : utf16("");
}

static X509_NAME *subject(cert_t *c) { return c->x ? X509_get_subject_name(c->x) : NULL; }

#define CERT_FIELD(name, nid) \
    uint16_t *Certificate_##name(cert_t *c) { return name_field(subject(c), nid); }
CERT_FIELD(CommonName, NID_commonName)
CERT_FIELD(SurName, NID_surname)
CERT_FIELD(GivenName, NID_givenName)
CERT_FIELD(Title, NID_title)
CERT_FIELD(OrganizationName, NID_organizationName)
CERT_FIELD(OrganizationalUnitName, NID_organizationalUnitName)
CERT_FIELD(RDNValueINN, NID_INN)
CERT_FIELD(OGRN, NID_OGRN)
CERT_FIELD(OGRNIP, NID_OGRNIP)
CERT_FIELD(SNILS, NID_SNILS)
CERT_FIELD(FSSRegNum, NID_FSS_REG_NUM)
CERT_FIELD(FSSSubdivCode, NID_FSS_SUBDIV_CODE)
CERT_FIELD(UnstructuredName, NID_pkcs9_unstructuredName)
CERT_FIELD(CountryName, NID_countryName)
CERT_FIELD(StateOrProvinceName, NID_stateOrProvinceName)
CERT_FIELD(LocalityName, NID_localityName)
CERT_FIELD(StreetAddress, NID_streetAddress)
CERT_FIELD(EDRPOU, NID_EDRPOU)

uint16_t *Certificate_Subject(cert_t *c) { return c->x ? name_text(X509_get_subject_name(c->x)) : utf16(""); }
uint16_t *Certificate_Issuer(cert_t *c) { return c->x ? name_text(X509_get_issuer_name(c->x)) : utf16(""); }
uint16_t *Certificate_IssueDateTime(cert_t *c) { return date_text(c->x ? X509_get0_notBefore(c->x) : NULL); }
uint16_t *Certificate_ExpirationDateTime(cert_t *c) { return date_text(c->x ? X509_get0_notAfter(c->x) : NULL); }

/* The person's INN; an organisation's certificate may carry only the INNLE of the organisation. */
uint16_t *Certificate_INN(cert_t *c)
{
    int nid = X509_NAME_get_index_by_NID(subject(c), NID_INN, -1) >= 0 ? NID_INN : NID_INNLE;
    return name_field(subject(c), nid);
}

/* Surname and given names, or the common name when the certificate has no surname. */
uint16_t *Certificate_FIO(cert_t *c)
{
    uint16_t *sn = Certificate_SurName(c), *gn, *r;
    char *s, *g, *t;
    if (!*sn) {
        free(sn);
        return Certificate_CommonName(c);
    }
    gn = Certificate_GivenName(c);
    s = utf8(sn, -1);
    g = utf8(gn, -1);
    t = malloc(strlen(s) + strlen(g) + 2);
    sprintf(t, *g ? "%s %s" : "%s", s, g);
    r = utf16(t);
    free(t);
    free(g);
    free(s);
    free(gn);
    free(sn);
    return r;
}

uint16_t *Certificate_EMail(cert_t *c)
{
    uint16_t *r = name_field(subject(c), NID_pkcs9_emailAddress);
    STACK_OF(OPENSSL_STRING) *emails;
    if (*r || !c->x)
        return r;
    emails = X509_get1_email(c->x);
    if (sk_OPENSSL_STRING_num(emails) > 0) {
        free(r);
        r = utf16(sk_OPENSSL_STRING_value(emails, 0));
    }
    X509_email_free(emails);
    return r;
}

uint16_t *Certificate_SubjectSignTool(cert_t *c)
{
    int i = c->x ? X509_get_ext_by_NID(c->x, NID_subjectSignTool, -1) : -1;
    const unsigned char *p;
    ASN1_STRING *s;
    ASN1_OCTET_STRING *value;
    unsigned char *text = NULL;
    uint16_t *r;
    if (i < 0)
        return utf16("");
    value = X509_EXTENSION_get_data(X509_get_ext(c->x, i));
    p = ASN1_STRING_get0_data(value);
    s = d2i_ASN1_UTF8STRING(NULL, &p, ASN1_STRING_length(value));
    r = utf16(s && ASN1_STRING_to_UTF8(&text, s) >= 0 ? (char *)text : "");
    OPENSSL_free(text);
    ASN1_STRING_free(s);
    return r;
}

uint16_t *Certificate_ID(cert_t *c)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n = 0;
    if (!c->x || !X509_digest(c->x, EVP_sha1(), md, &n))
        return utf16("");
    return owned(hex(md, n));
}

uint16_t *Certificate_SerialNumber(cert_t *c)
{
    BIGNUM *bn = c->x ? ASN1_INTEGER_to_BN(X509_get0_serialNumber(c->x), NULL) : NULL;
    char *s = bn ? BN_bn2hex(bn) : NULL;
    uint16_t *r = utf16(s ? s : "");
    OPENSSL_free(s);
    BN_free(bn);
    return r;
}

uint16_t *Certificate_SubjectKeyID(cert_t *c) { return octets_hex(c->x ? X509_get0_subject_key_id(c->x) : NULL); }
uint16_t *Certificate_AuthorityKeyID(cert_t *c) { return octets_hex(c->x ? X509_get0_authority_key_id(c->x) : NULL); }
uint16_t *Certificate_PublicKeyValue(cert_t *c) { return octets_hex(c->x ? X509_get0_pubkey_bitstr(c->x) : NULL); }

/* The key usage bits, as CertGetIntendedKeyUsage gives them (0x80 digital signature, ...). */
int32_t *Certificate_GetIntendedKeyUsage(cert_t *c, int32_t *usage)
{
    int ok = c->x && (X509_get_extension_flags(c->x) & EXFLAG_KUSAGE);
    if (ok)
        *usage = (int32_t)X509_get_key_usage(c->x);
    else
        fail("The certificate has no key usage extension.");
    return ret_bool(ok);
}

static int32_t *oid_list(STACK_OF(ASN1_OBJECT) *oids, int count, uint16_t ***out, int32_t *size)
{
    char text[128];
    int i;
    *out = malloc((count ? count : 1) * sizeof **out);
    for (i = 0; i < count; i++) {
        OBJ_obj2txt(text, sizeof text, sk_ASN1_OBJECT_value(oids, i), 1);
        (*out)[i] = utf16(text);
    }
    *size = count;
    return ret_bool(1);
}

int32_t *Certificate_GetEnhancedKeyUsage(cert_t *c, uint16_t ***out, int32_t *size)
{
    EXTENDED_KEY_USAGE *eku = c->x ? X509_get_ext_d2i(c->x, NID_ext_key_usage, NULL, NULL) : NULL;
    int32_t *r = oid_list(eku, sk_ASN1_OBJECT_num(eku) > 0 ? sk_ASN1_OBJECT_num(eku) : 0, out, size);
    EXTENDED_KEY_USAGE_free(eku);
    return r;
}

int32_t *Certificate_GetPolicies(cert_t *c, uint16_t ***out, int32_t *size)
{
    CERTIFICATEPOLICIES *policies = c->x ? X509_get_ext_d2i(c->x, NID_certificate_policies, NULL, NULL) : NULL;
    STACK_OF(ASN1_OBJECT) *oids = sk_ASN1_OBJECT_new_null();
    int i;
    int32_t *r;
    for (i = 0; i < sk_POLICYINFO_num(policies); i++)
        sk_ASN1_OBJECT_push(oids, sk_POLICYINFO_value(policies, i)->policyid);
    r = oid_list(oids, sk_ASN1_OBJECT_num(oids), out, size);
    sk_ASN1_OBJECT_free(oids);
    CERTIFICATEPOLICIES_free(policies);
    return r;
}

int32_t *Certificate_IsRoot(cert_t *c) { return ret_bool(c->x && X509_self_signed(c->x, 1) == 1); }

/* A cross certificate is a CA certificate issued to a CA by another one with the same key owner;
 * none is recognised here. */
int32_t *Certificate_IsCross(cert_t *c) { return ret_bool(0); }

/* A qualified certificate carries the signing tools of its owner and of its issuer (63-FZ). */
int32_t *Certificate_IsQualified(cert_t *c)
{
    return ret_bool(c->x && X509_get_ext_by_NID(c->x, NID_subjectSignTool, -1) >= 0
                    && X509_get_ext_by_NID(c->x, NID_issuerSignTool, -1) >= 0);
}

/* Keys made by the maker's own provider do not exist here. */
int32_t *Certificate_IssuedByTensor(cert_t *c) { return ret_bool(0); }

int32_t *Certificate_IsSignatureOnly(cert_t *c)
{
    uint32_t ku = c->x && (X509_get_extension_flags(c->x) & EXFLAG_KUSAGE) ? X509_get_key_usage(c->x) : 0;
    return ret_bool((ku & (KU_DIGITAL_SIGNATURE | KU_NON_REPUDIATION))
                    && !(ku & (KU_KEY_ENCIPHERMENT | KU_DATA_ENCIPHERMENT | KU_KEY_AGREEMENT)));
}

int32_t *Certificate_ShowWindow(cert_t *c)
{
    fail("The crypto library has no certificate window on this system.");
    return ret_bool(0);
}

/* ---- certificate requests ---- */

typedef struct {
    X509_REQ *req;
    STACK_OF(ASN1_OBJECT) *eku, *policies;
    char *extensions;
    int days, loaded;
} req_t;

void CertificateRequest_Init(req_t **out)
{
    req_t *r = calloc(1, sizeof *r);
    r->req = X509_REQ_new();
    r->eku = sk_ASN1_OBJECT_new_null();
    r->policies = sk_ASN1_OBJECT_new_null();
    r->days = 365;
    *out = r;
}

void CertificateRequest_Free(req_t *r)
{
    if (!r)
        return;
    X509_REQ_free(r->req);
    sk_ASN1_OBJECT_pop_free(r->eku, ASN1_OBJECT_free);
    sk_ASN1_OBJECT_pop_free(r->policies, ASN1_OBJECT_free);
    free(r->extensions);
    free(r);
}

static int add_oid(STACK_OF(ASN1_OBJECT) *list, const char *text)
{
    ASN1_OBJECT *oid = OBJ_txt2obj(text, 0);
    if (!oid)
        return fail("\"%s\" is not an object identifier.", text);
    sk_ASN1_OBJECT_push(list, oid);
    return 1;
}

/* A request from DER, PEM or base64; its requested key usages and policies fill the lists. */
int32_t *CertificateRequest_Load(req_t *r, const unsigned char *data, int size)
{
    BIO *b = BIO_new_mem_buf(data, size);
    const unsigned char *p = data;
    X509_REQ *req = PEM_read_bio_X509_REQ(b, NULL, NULL, NULL);
    STACK_OF(X509_EXTENSION) *exts;
    int i;
    BIO_free(b);
    if (!req)
        req = d2i_X509_REQ(NULL, &p, size);
    ERR_clear_error();
    if (!req) {
        fail("The data is not a PKCS#10 certificate request.");
        return ret_bool(0);
    }
    X509_REQ_free(r->req);
    r->req = req;
    r->loaded = 1;
    sk_ASN1_OBJECT_pop_free(r->eku, ASN1_OBJECT_free);
    sk_ASN1_OBJECT_pop_free(r->policies, ASN1_OBJECT_free);
    r->eku = sk_ASN1_OBJECT_new_null();
    r->policies = sk_ASN1_OBJECT_new_null();
    exts = X509_REQ_get_extensions(req);
    for (i = 0; i < sk_X509_EXTENSION_num(exts); i++) {
        X509_EXTENSION *ext = sk_X509_EXTENSION_value(exts, i);
        int nid = OBJ_obj2nid(X509_EXTENSION_get_object(ext)), k;
        if (nid == NID_ext_key_usage) {
            EXTENDED_KEY_USAGE *eku = X509V3_EXT_d2i(ext);
            for (k = 0; k < sk_ASN1_OBJECT_num(eku); k++)
                sk_ASN1_OBJECT_push(r->eku, OBJ_dup(sk_ASN1_OBJECT_value(eku, k)));
            EXTENDED_KEY_USAGE_free(eku);
        } else if (nid == NID_certificate_policies) {
            CERTIFICATEPOLICIES *policies = X509V3_EXT_d2i(ext);
            for (k = 0; k < sk_POLICYINFO_num(policies); k++)
                sk_ASN1_OBJECT_push(r->policies, OBJ_dup(sk_POLICYINFO_value(policies, k)->policyid));
            CERTIFICATEPOLICIES_free(policies);
        }
    }
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    return ret_bool(1);
}

int32_t *CertificateRequest_IsLoaded(req_t *r) { return ret_bool(r->loaded); }

int32_t *CertificateRequest_Store(req_t *r, void **data, int32_t *size)
{
    unsigned char *der = NULL;
    int n = r->loaded ? i2d_X509_REQ(r->req, &der) : 0;
    if (n > 0)
        out_bytes(der, n, data, size);
    else
        fail("The certificate request is not made or loaded yet.");
    OPENSSL_free(der);
    return ret_bool(n > 0);
}

static int set_field(X509_REQ *req, int nid, const char *value)
{
    X509_NAME *name = X509_REQ_get_subject_name(req);
    int i;
    while ((i = X509_NAME_get_index_by_NID(name, nid, -1)) >= 0)
        X509_NAME_ENTRY_free(X509_NAME_delete_entry(name, i));
    if (!*value || X509_NAME_add_entry_by_NID(name, nid, MBSTRING_UTF8, (const unsigned char *)value, -1, 0, 0))
        return 1;
    return fail("Could not set %s to \"%s\".", OBJ_nid2sn(nid), value);
}

static int32_t *set_field16(req_t *r, int nid, const uint16_t *value, int size)
{
    char *v = utf8(value, size);
    int ok = set_field(r->req, nid, v);
    free(v);
    return ret_bool(ok);
}

#define REQ_FIELD(name, nid) \
    uint16_t *CertificateRequest_##name(req_t *r) { return name_field(X509_REQ_get_subject_name(r->req), nid); } \
    int32_t *CertificateRequest_Set##name(req_t *r, const uint16_t *v, int n) { return set_field16(r, nid, v, n); }
REQ_FIELD(CommonName, NID_commonName)
REQ_FIELD(SurName, NID_surname)
REQ_FIELD(GivenName, NID_givenName)
REQ_FIELD(Title, NID_title)
REQ_FIELD(OrganizationName, NID_organizationName)
REQ_FIELD(OrganizationalUnitName, NID_organizationalUnitName)
REQ_FIELD(INN, NID_INN)
REQ_FIELD(UnstructuredName, NID_pkcs9_unstructuredName)
REQ_FIELD(FSSRegNum, NID_FSS_REG_NUM)
REQ_FIELD(FSSSubdivCode, NID_FSS_SUBDIV_CODE)
REQ_FIELD(CountryName, NID_countryName)
REQ_FIELD(StateOrProvinceName, NID_stateOrProvinceName)
REQ_FIELD(LocalityName, NID_localityName)
REQ_FIELD(StreetAddress, NID_streetAddress)
REQ_FIELD(EMail, NID_pkcs9_emailAddress)
REQ_FIELD(SNILS, NID_SNILS)
REQ_FIELD(OGRNIP, NID_OGRNIP)
REQ_FIELD(OGRN, NID_OGRN)

uint16_t *CertificateRequest_Subject(req_t *r) { return name_text(X509_REQ_get_subject_name(r->req)); }

static int32_t *add_oid16(STACK_OF(ASN1_OBJECT) *list, const uint16_t *value, int size)
{
    char *v = utf8(value, size);
    int ok = add_oid(list, v);
    free(v);
    return ret_bool(ok);
}

int32_t *CertificateRequest_AddPolicy(req_t *r, const uint16_t *v, int n) { return add_oid16(r->policies, v, n); }
int32_t *CertificateRequest_AddEnhancedKeyUsage(req_t *r, const uint16_t *v, int n) { return add_oid16(r->eku, v, n); }
int32_t *CertificateRequest_GetPolicies(req_t *r, uint16_t ***out, int32_t *size) { return oid_list(r->policies, sk_ASN1_OBJECT_num(r->policies), out, size); }
int32_t *CertificateRequest_GetEnhancedKeyUsage(req_t *r, uint16_t ***out, int32_t *size) { return oid_list(r->eku, sk_ASN1_OBJECT_num(r->eku), out, size); }

/* The validity of the self-signed certificate made with the request, in days. */
int32_t *CertificateRequest_SetDuration(req_t *r, int32_t days)
{
    if (days > 0)
        r->days = days;
    else
        fail("The duration must be a positive number of days.");
    return ret_bool(days > 0);
}

/* Keys here can always be exported (ExportContainerKey). */
int32_t *CertificateRequest_SetExportable(req_t *r, int32_t exportable) { return ret_bool(1); }

static uint16_t *request_key_hex(req_t *r, int key_id)
{
    X509_PUBKEY *pub = X509_REQ_get_X509_PUBKEY(r->req);
    const unsigned char *bits;
    unsigned char md[SHA_DIGEST_LENGTH];
    int n;
    if (!pub || !X509_PUBKEY_get0_param(NULL, &bits, &n, NULL, pub) || n == 0)
        return utf16("");
    if (!key_id)
        return owned(hex(bits, n));
    SHA1(bits, n, md);
    return owned(hex(md, sizeof md));
}

uint16_t *CertificateRequest_SubjectKeyID(req_t *r) { return request_key_hex(r, 1); }
uint16_t *CertificateRequest_PublicKeyValue(req_t *r) { return request_key_hex(r, 0); }

/* dn: "CN=..., O=..., C=RU", as Subject gives it (commas inside a value escaped as "\,");
 * eku and policies: OIDs separated by commas, semicolons or spaces; extensions: lines
 * "name = value" of an OpenSSL extension section (for example "subjectAltName = email:a@b.example"). */
int32_t *CertificateRequest_SetAllAttributes(req_t *r, const uint16_t *dn16, int dn_size, const uint16_t *eku16, int eku_size,
                                             const uint16_t *pol16, int pol_size, const uint16_t *ext16, int ext_size, int32_t exportable)
{
    char *dn = utf8(dn16, dn_size), *eku = utf8(eku16, eku_size), *pol = utf8(pol16, pol_size), *s, *o, *part, end;
    X509_NAME *name = X509_NAME_new();
    int ok = 1;
    for (s = o = part = dn; ok; s++) {
        if (*s == '\\' && s[1]) {
            *o++ = *++s;
            continue;
        }
        if (*s && *s != ',') {
            *o++ = *s;
            continue;
        }
        end = *s;
        for (*o = 0; o > part && o[-1] == ' '; )
            *--o = 0;
        while (*part == ' ')
            part++;
        if (*part) {
            char *eq = strchr(part, '='), *v;
            ok = eq != NULL;
            if (ok) {
                *eq = 0;
                for (v = eq - 1; v > part && *v == ' '; v--)
                    *v = 0;
                for (v = eq + 1; *v == ' '; v++) ;
                ok = X509_NAME_add_entry_by_txt(name, part, MBSTRING_UTF8, (unsigned char *)v, -1, 0, 0);
            }
            if (!ok)
                fail("\"%s\" is not a name field \"type=value\" known here.", part);
        }
        if (!end)
            break;
        part = o = s + 1;
    }
    if (ok) {
        X509_REQ_set_subject_name(r->req, name);
        sk_ASN1_OBJECT_pop_free(r->eku, ASN1_OBJECT_free);
        sk_ASN1_OBJECT_pop_free(r->policies, ASN1_OBJECT_free);
        r->eku = sk_ASN1_OBJECT_new_null();
        r->policies = sk_ASN1_OBJECT_new_null();
        for (s = strtok(eku, ",; "); ok && s; s = strtok(NULL, ",; "))
            ok = add_oid(r->eku, s);
        for (s = strtok(pol, ",; "); ok && s; s = strtok(NULL, ",; "))
            ok = add_oid(r->policies, s);
        free(r->extensions);
        r->extensions = utf8(ext16, ext_size);
    }
    X509_NAME_free(name);
    free(dn);
    free(eku);
    free(pol);
    return ret_bool(ok);
}

/* The extensions of the request and of its self-signed certificate. */
static STACK_OF(X509_EXTENSION) *extensions(req_t *r, X509V3_CTX *ctx)
{
    STACK_OF(X509_EXTENSION) *exts = sk_X509_EXTENSION_new_null();
    int i, ok = 1;
    sk_X509_EXTENSION_push(exts, X509V3_EXT_conf_nid(NULL, ctx, NID_key_usage, "critical,digitalSignature,nonRepudiation,keyEncipherment,dataEncipherment"));
    if (sk_ASN1_OBJECT_num(r->eku) > 0)
        sk_X509_EXTENSION_push(exts, X509V3_EXT_i2d(NID_ext_key_usage, 0, r->eku));
    if (sk_ASN1_OBJECT_num(r->policies) > 0) {
        CERTIFICATEPOLICIES *policies = sk_POLICYINFO_new_null();
        for (i = 0; i < sk_ASN1_OBJECT_num(r->policies); i++) {
            POLICYINFO *policy = POLICYINFO_new();
            ASN1_OBJECT_free(policy->policyid);
            policy->policyid = OBJ_dup(sk_ASN1_OBJECT_value(r->policies, i));
            sk_POLICYINFO_push(policies, policy);
        }
        sk_X509_EXTENSION_push(exts, X509V3_EXT_i2d(NID_certificate_policies, 0, policies));
        CERTIFICATEPOLICIES_free(policies);
    }
    if (r->extensions && *r->extensions) {
        CONF *conf = NCONF_new(NULL);
        BIO *b = BIO_new(BIO_s_mem());
        BIO_printf(b, "[extensions]\n%s\n", r->extensions);
        X509V3_set_nconf(ctx, conf);
        ok = (NCONF_load_bio(conf, b, NULL) > 0 && X509V3_EXT_add_nconf_sk(conf, ctx, "extensions", &exts))
             || fail("Could not make the extensions \"%s\".", r->extensions);
        X509V3_set_nconf(ctx, NULL);
        BIO_free(b);
        NCONF_free(conf);
    }
    if (!ok) {
        sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
        return NULL;
    }
    return exts;
}

static X509 *self_signed(req_t *r, EVP_PKEY *key)
{
    X509 *x = X509_new();
    X509V3_CTX ctx;
    STACK_OF(X509_EXTENSION) *exts = NULL;
    unsigned char serial[16];
    BIGNUM *bn = BN_new();
    int i, ok;
    RAND_bytes(serial, sizeof serial);
    serial[0] &= 0x7f;
    BN_bin2bn(serial, sizeof serial, bn);
    ok = X509_set_version(x, 2) && BN_to_ASN1_INTEGER(bn, X509_get_serialNumber(x))
         && X509_set_subject_name(x, X509_REQ_get_subject_name(r->req)) && X509_set_issuer_name(x, X509_REQ_get_subject_name(r->req))
         && X509_gmtime_adj(X509_getm_notBefore(x), 0) && X509_time_adj_ex(X509_getm_notAfter(x), r->days, 0, NULL)
         && X509_set_pubkey(x, key);
    X509V3_set_ctx(&ctx, x, x, NULL, NULL, 0);
    ok = ok && (exts = extensions(r, &ctx)) != NULL;
    for (i = 0; ok && i < sk_X509_EXTENSION_num(exts); i++)
        ok = X509_add_ext(x, sk_X509_EXTENSION_value(exts, i), -1);
    ok = ok && X509_add_ext(x, X509V3_EXT_conf_nid(NULL, &ctx, NID_subject_key_identifier, "hash"), -1)
         && X509_sign(x, key, EVP_sha256());
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    BN_free(bn);
    if (!ok) {
        fail("Could not make the self-signed certificate of the request.");
        X509_free(x);
        return NULL;
    }
    return x;
}

/* Makes the key container (a new RSA 2048 key) with the request's self-signed certificate and
 * gives the signed PKCS#10 request as base64 DER, "" on failure. An empty name makes one. */
uint16_t *C_CreateCertificateRequest(req_t *r, const uint16_t *name16, int32_t name_size, int32_t silent, int32_t use_provider)
{
    char *name = utf8(name16, name_size), *b64 = NULL;
    EVP_PKEY *key = NULL;
    X509 *x = NULL;
    X509V3_CTX ctx;
    STACK_OF(X509_EXTENSION) *exts = NULL;
    unsigned char *der = NULL;
    uint16_t *result;
    int n = 0, ok;
    if (!*name) {
        unsigned char id[8];
        free(name);
        RAND_bytes(id, sizeof id);
        name = hex(id, sizeof id);
    }
    X509V3_set_ctx(&ctx, NULL, NULL, r->req, NULL, 0);
    ok = (key = EVP_RSA_gen(2048)) != NULL || fail("Could not make the key of the request.");
    ok = ok && (exts = extensions(r, &ctx)) != NULL;
    ok = ok && ((X509_REQ_set_version(r->req, 0) && X509_REQ_set_pubkey(r->req, key) && X509_REQ_add_extensions(r->req, exts)
                 && X509_REQ_sign(r->req, key, EVP_sha256()) && (n = i2d_X509_REQ(r->req, &der)) > 0)
                || fail("Could not make the certificate request."));
    ok = ok && (x = self_signed(r, key)) != NULL && container_create(name, key, x);
    if (ok) {
        r->loaded = 1;
        b64 = malloc(4 * ((n + 2) / 3) + 1);
        EVP_EncodeBlock((unsigned char *)b64, der, n);
    }
    result = utf16(b64 ? b64 : "");
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    OPENSSL_free(der);
    X509_free(x);
    EVP_PKEY_free(key);
    free(b64);
    free(name);
    return result;
}
