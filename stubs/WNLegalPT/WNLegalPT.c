/*
 * Stand-in for the vendor's native Portuguese legal-signature library WNLegalPT.dll, which can't
 * be had here. It exports WNLegalPTSignMsg with the output layout that the C# caller marshals and
 * signs for real through OpenSSL's libcrypto: an RSA/SHA-1 signature of the text with a 1024-bit
 * private key, Base64-encoded. The key (PEM) is read from the file that WNLEGALPT_KEY names, or
 * else from WNLegalPT.pem beside this library; the build makes it with openssl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

typedef struct
{
    unsigned char Signature[172];
    char PrintChars[8];
    char PrintText[64];
    char KeyVersion[8];
} WNLegalPT_OUT;

static EVP_PKEY *load_key(void)
{
    char path[4096];
    const char *setting = getenv("WNLEGALPT_KEY");
    Dl_info info;

    if (setting != NULL && setting[0] != '\0')
        snprintf(path, sizeof path, "%s", setting);
    else if (dladdr((void *)load_key, &info) != 0 && info.dli_fname != NULL)
    {
        const char *slash = strrchr(info.dli_fname, '/');
        int dir = slash != NULL ? (int)(slash - info.dli_fname + 1) : 0;
        snprintf(path, sizeof path, "%.*sWNLegalPT.pem", dir, info.dli_fname);
    }
    else
        return NULL;

    FILE *file = fopen(path, "r");
    if (file == NULL)
        return NULL;
    EVP_PKEY *key = PEM_read_PrivateKey(file, NULL, NULL, NULL);
    fclose(file);
    return key;
}

/* The first seven hex digits of the SHA-1 of the public key: which key signed. */
static int key_version(EVP_PKEY *key, char *out)
{
    unsigned char *der = NULL, digest[EVP_MAX_MD_SIZE];
    unsigned int digestLength = 0;
    int length = i2d_PUBKEY(key, &der);
    int ok = length > 0 && EVP_Digest(der, length, digest, &digestLength, EVP_sha1(), NULL);

    if (ok)
        snprintf(out, 8, "%02X%02X%02X%X", digest[0], digest[1], digest[2], digest[3] >> 4);
    OPENSSL_free(der);
    return ok;
}

/* Returns 0, or a negative value when there is no text (-1), no key (-2) or signing fails or the
 * key is not 1024 bits long (-3). */
int WNLegalPTSignMsg(const char *text, WNLegalPT_OUT *result)
{
    unsigned char signature[256], encoded[4 * sizeof signature / 3 + 4];
    size_t signatureLength = sizeof signature;
    int status = -3;

    if (text == NULL || text[0] == '\0' || result == NULL)
        return -1;

    EVP_PKEY *key = load_key();
    if (key == NULL)
        return -2;

    EVP_MD_CTX *context = EVP_MD_CTX_new();
    if (context != NULL &&
        EVP_DigestSignInit(context, NULL, EVP_sha1(), NULL, key) == 1 &&
        EVP_DigestSign(context, signature, &signatureLength,
                       (const unsigned char *)text, strlen(text)) == 1 &&
        EVP_EncodeBlock(encoded, signature, (int)signatureLength) == sizeof result->Signature &&
        key_version(key, result->KeyVersion))
    {
        memcpy(result->Signature, encoded, sizeof result->Signature);
        snprintf(result->PrintChars, sizeof result->PrintChars, "%c%c%c%c",
                 encoded[0], encoded[10], encoded[20], encoded[30]);
        snprintf(result->PrintText, sizeof result->PrintText,
                 "%s-Processado por programa certificado", result->PrintChars);
        status = 0;
    }

    EVP_MD_CTX_free(context);
    EVP_PKEY_free(key);
    return status;
}
