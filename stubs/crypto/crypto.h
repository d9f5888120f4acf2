/*
 * crypto.h - shared parts of the stand-in for the native torvovia-crypto-c.dll, written for this
 * project (see crypto.c for what it stands in for and how).
 */
#ifndef TORVOVIA_CRYPTO_H
#define TORVOVIA_CRYPTO_H

#include <stdint.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

/* A certificate handle (Certificate_Init): the certificate, and the key container it was found
 * in or loaded from, once known, with that container's key. */
typedef struct {
    X509 *x;
    char *container;
    EVP_PKEY *key;
} cert_t;

#pragma GCC visibility push(hidden)

/* Results: an int32 "bool" in malloc'd memory (Aids.getBool reads and frees it), UTF-16 text. */
int32_t *ret_bool(int value);
uint16_t *utf16(const char *utf8);
char *utf8(const uint16_t *text, int length);
int out_bytes(const void *data, long size, void **out, int32_t *out_size);

/* The error that C_LastErrorText reports: the message, then OpenSSL's queue of errors. */
int fail(const char *format, ...);

/* Hex text of bytes, upper case, malloc'd. */
char *hex(const unsigned char *data, int size);

/* A certificate from DER, PEM or base64 text. */
X509 *load_x509(const unsigned char *data, int size);

/* The key of the certificate: from its container, or from the container whose key matches. */
EVP_PKEY *cert_key(cert_t *cert);

/* Writes a new container: its key and, if given, its certificate. */
int container_create(const char *name, EVP_PKEY *key, X509 *cert);

/* Name field (by NID) of a certificate or request subject as UTF-16, "" when absent. */
uint16_t *name_field(X509_NAME *name, int nid);

/* NIDs of the subject fields that OpenSSL does not know by itself. */
int nid_of(const char *oid);
#define NID_FSS_REG_NUM nid_of("1.2.643.3.141.1.1")
#define NID_FSS_SUBDIV_CODE nid_of("1.2.643.3.141.1.2")
#define NID_EDRPOU nid_of("1.2.804.2.1.1.1.11.1.4.2.1")
#ifndef NID_INNLE
#define NID_INNLE nid_of("1.2.643.100.4")
#endif

#pragma GCC visibility pop

#endif
