/*
 * Stand-in for SITDSA.dll, the report signing library (libSITDSA.so under Mono).
 *
 * Real Ed25519 signatures with libcrypto. The key pair is made by the build (src/VeldaFen.csproj,
 * openssl genpkey) into obj/native/sitdsa_key.h and compiled in; it is never committed. The
 * signature is the 64 signature bytes as 128 lower-case hex characters, so SITDSAVerifyXML,
 * which gets no signature length, knows how much to read. 0 means success.
 */
#include <stdint.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

#define SITDSA_RESULT_OK 0
#define SITDSA_RESULT_NOT_SET 1
#define SITDSA_RESULT_NO_KEY 2
#define SITDSA_RESULT_BAD_SIGNATURE 3
#define SIGNATURE_BYTES 64

static const char key_pem[] =
#include "sitdsa_key.h"
;

static EVP_PKEY *load_key(void)
{
    BIO *bio = BIO_new_mem_buf(key_pem, -1);
    EVP_PKEY *key = bio ? PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL) : NULL;
    BIO_free(bio);
    return key;
}

int SITDSASignXML(const unsigned char *data, uint32_t szdata, unsigned char *sign, uint32_t *szsign)
{
    static const char hex[] = "0123456789abcdef";
    unsigned char sig[SIGNATURE_BYTES];
    size_t siglen = sizeof sig;
    *szsign = 0;
    EVP_PKEY *key = load_key();
    if (!key)
        return SITDSA_RESULT_NO_KEY;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = EVP_DigestSignInit(ctx, NULL, NULL, NULL, key) == 1 && EVP_DigestSign(ctx, sig, &siglen, data, szdata) == 1;
    EVP_MD_CTX_free(ctx);
    EVP_PKEY_free(key);
    if (!ok || siglen != SIGNATURE_BYTES)
        return SITDSA_RESULT_NOT_SET;
    for (size_t i = 0; i < siglen; i++) {
        sign[2 * i] = hex[sig[i] >> 4];
        sign[2 * i + 1] = hex[sig[i] & 15];
    }
    *szsign = 2 * SIGNATURE_BYTES;
    return SITDSA_RESULT_OK;
}

static int hex_value(unsigned char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

int SITDSAVerifyXML(const unsigned char *data, uint32_t szdata, const unsigned char *sign)
{
    unsigned char sig[SIGNATURE_BYTES];
    for (int i = 0; i < SIGNATURE_BYTES; i++) {
        int hi = hex_value(sign[2 * i]);
        int lo = hi < 0 ? -1 : hex_value(sign[2 * i + 1]);
        if (lo < 0)
            return SITDSA_RESULT_BAD_SIGNATURE;
        sig[i] = (unsigned char)(hi << 4 | lo);
    }
    EVP_PKEY *key = load_key();
    if (!key)
        return SITDSA_RESULT_NO_KEY;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = EVP_DigestVerifyInit(ctx, NULL, NULL, NULL, key) == 1 && EVP_DigestVerify(ctx, sig, sizeof sig, data, szdata) == 1;
    EVP_MD_CTX_free(ctx);
    EVP_PKEY_free(key);
    return ok ? SITDSA_RESULT_OK : SITDSA_RESULT_BAD_SIGNATURE;
}
