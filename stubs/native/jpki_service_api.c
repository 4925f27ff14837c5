/* Stand-in for JPKIServiceAPI.dll, whose JPKIConfirm asks the card issuer's validation service
   about a certificate. The service's revocation list is the DER CRL file named by JPKI_CVS_CRL;
   without it the service can't be reached. */
#include <stdio.h>
#include <stdlib.h>
#include <openssl/x509.h>

#define JPKI_CONFIRM_OK 200
#define JPKI_SERVER_REVOKED_ERROR 607
#define JPKI_CLIENT_FALSE_DECODE_CERT 705
#define JPKI_CLIENT_HTTP_NOT_ACCESS 707

typedef struct {
    unsigned int len;
    unsigned char *data;
} JPKI_CertBinaryData;

int JPKIConfirm(JPKI_CertBinaryData *certData)
{
    const unsigned char *p = certData->data;
    const char *path = getenv("JPKI_CVS_CRL");
    X509 *cert = d2i_X509(NULL, &p, certData->len);
    X509_CRL *crl = NULL;
    X509_REVOKED *entry;
    FILE *f;
    int result = JPKI_CLIENT_HTTP_NOT_ACCESS;

    if (cert == NULL)
        return JPKI_CLIENT_FALSE_DECODE_CERT;
    if (path != NULL && *path != '\0' && (f = fopen(path, "rb")) != NULL) {
        crl = d2i_X509_CRL_fp(f, NULL);
        fclose(f);
    }
    if (crl != NULL)
        result = X509_CRL_get0_by_serial(crl, &entry, X509_get_serialNumber(cert)) == 1
            ? JPKI_SERVER_REVOKED_ERROR : JPKI_CONFIRM_OK;
    X509_CRL_free(crl);
    X509_free(cert);
    return result;
}
