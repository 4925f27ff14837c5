/* Stand-in for Windows CryptoAPI (advapi32) with a card provider, for the five functions that
   Idrix.Capi declares. Acquiring a context opens the card (card.h); with no card it fails and
   sets the last error, which Mono reads from errno, to SCARD_E_NOT_READY. */
#include <errno.h>
#include "card.h"

#define AT_SIGNATURE 2
#define KP_CERTIFICATE 26
#define ERROR_MORE_DATA 234
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_NO_KEY ((int)0x8009000D)
#define SCARD_E_NOT_READY ((int)0x80100010)

typedef struct {
    unsigned char *cert;
    unsigned int len;
} card_context;

int CryptAcquireContext(card_context **phProv, const char *pszContainer, const char *pszProvider,
    unsigned int dwProvType, unsigned int dwFlags)
{
    card_context *ctx = malloc(sizeof(card_context));

    if ((ctx->cert = card_read("cert.der", &ctx->len)) == NULL) {
        free(ctx);
        errno = SCARD_E_NOT_READY;
        return 0;
    }
    *phProv = ctx;
    return 1;
}

/* The signature key is a handle on the context's certificate. */
int CryptGetUserKey(card_context *hProv, unsigned int dwKeySpec, card_context **phKey)
{
    if (dwKeySpec != AT_SIGNATURE) {
        errno = NTE_NO_KEY;
        return 0;
    }
    *phKey = malloc(sizeof(card_context));
    **phKey = *hProv;
    return 1;
}

int CryptGetKeyParam(card_context *hKey, unsigned int dwParam, unsigned char *pbData,
    unsigned int *pdwDataLen, unsigned int dwFlags)
{
    if (dwParam != KP_CERTIFICATE) {
        errno = NTE_BAD_TYPE;
        return 0;
    }
    if (pbData != NULL && *pdwDataLen < hKey->len) {
        *pdwDataLen = hKey->len;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    if (pbData != NULL)
        memcpy(pbData, hKey->cert, hKey->len);
    *pdwDataLen = hKey->len;
    return 1;
}

int CryptDestroyKey(card_context *hKey)
{
    free(hKey);
    return 1;
}

int CryptReleaseContext(card_context *hProv, unsigned int dwFlags)
{
    free(hProv->cert);
    free(hProv);
    return 1;
}
