/* Stand-in for the JPKI card's PKCS#11 module (a device), with the Windows ABI that
   Pkcs11Interop's LowLevelAPI41 expects: 4-byte CK_ULONG, structures packed to 1 byte.
   One removable slot (0); the card's objects are its certificate (label USERCERT) and, after
   login, its private key. Digests and CKM_RSA_PKCS signing go to OpenSSL's libcrypto.
   Every other PKCS#11 v2.20 function answers CKR_FUNCTION_NOT_SUPPORTED. */
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include "card.h"

typedef unsigned int CK_ULONG;
typedef CK_ULONG CK_RV;
typedef unsigned char CK_BBOOL;

#pragma pack(push, 1)
typedef struct { unsigned char major, minor; } CK_VERSION;
typedef struct {
    unsigned char slotDescription[64], manufacturerID[32];
    CK_ULONG flags;
    CK_VERSION hardwareVersion, firmwareVersion;
} CK_SLOT_INFO;
typedef struct {
    unsigned char label[32], manufacturerID[32], model[16], serialNumber[16];
    CK_ULONG flags, ulMaxSessionCount, ulSessionCount, ulMaxRwSessionCount, ulRwSessionCount,
        ulMaxPinLen, ulMinPinLen, ulTotalPublicMemory, ulFreePublicMemory,
        ulTotalPrivateMemory, ulFreePrivateMemory;
    CK_VERSION hardwareVersion, firmwareVersion;
    unsigned char utcTime[16];
} CK_TOKEN_INFO;
typedef struct { CK_ULONG type; void *pValue; CK_ULONG ulValueLen; } CK_ATTRIBUTE;
typedef struct { CK_ULONG mechanism; void *pParameter; CK_ULONG ulParameterLen; } CK_MECHANISM;
#pragma pack(pop)

#define CKR_OK 0x0
#define CKR_SLOT_ID_INVALID 0x3
#define CKR_GENERAL_ERROR 0x5
#define CKR_ARGUMENTS_BAD 0x7
#define CKR_ATTRIBUTE_TYPE_INVALID 0x12
#define CKR_DATA_LEN_RANGE 0x21
#define CKR_FUNCTION_NOT_SUPPORTED 0x54
#define CKR_KEY_HANDLE_INVALID 0x60
#define CKR_MECHANISM_INVALID 0x70
#define CKR_OBJECT_HANDLE_INVALID 0x82
#define CKR_OPERATION_ACTIVE 0x90
#define CKR_OPERATION_NOT_INITIALIZED 0x91
#define CKR_PIN_INCORRECT 0xA0
#define CKR_SESSION_HANDLE_INVALID 0xB3
#define CKR_SESSION_PARALLEL_NOT_SUPPORTED 0xB4
#define CKR_TOKEN_NOT_PRESENT 0xE0
#define CKR_USER_ALREADY_LOGGED_IN 0x100
#define CKR_USER_NOT_LOGGED_IN 0x101
#define CKR_BUFFER_TOO_SMALL 0x150
#define CKR_CRYPTOKI_NOT_INITIALIZED 0x190
#define CKR_CRYPTOKI_ALREADY_INITIALIZED 0x191

#define CKF_TOKEN_PRESENT 0x1
#define CKF_REMOVABLE_DEVICE 0x2
#define CKF_HW_SLOT 0x4
#define CKF_WRITE_PROTECTED 0x2
#define CKF_LOGIN_REQUIRED 0x4
#define CKF_USER_PIN_INITIALIZED 0x8
#define CKF_TOKEN_INITIALIZED 0x400
#define CKF_SERIAL_SESSION 0x4

#define CKA_CLASS 0x0
#define CKA_TOKEN 0x1
#define CKA_LABEL 0x3
#define CKA_VALUE 0x11
#define CKO_CERTIFICATE 1
#define CKO_PRIVATE_KEY 3
#define CKM_RSA_PKCS 0x1
#define CKM_SHA_1 0x220
#define CKM_SHA256 0x250

#define SESSION 1
#define CERT_OBJECT 1
#define KEY_OBJECT 2

static int initialized, session_open, logged_in;
static unsigned char *cert;
static unsigned int cert_len;
static EVP_PKEY *key;
static EVP_MD_CTX *digest;
static CK_ULONG found[2], found_count, found_next;
static int finding, signing;

/* Checks the module state and the session handle, as every session call starts. */
#define CHECK_SESSION(h) \
    if (!initialized) return CKR_CRYPTOKI_NOT_INITIALIZED; \
    if (!session_open || (h) != SESSION) return CKR_SESSION_HANDLE_INVALID;

static void close_session(void)
{
    free(cert);
    cert = NULL;
    EVP_PKEY_free(key);
    key = NULL;
    EVP_MD_CTX_free(digest);
    digest = NULL;
    session_open = logged_in = finding = signing = 0;
}

CK_RV C_Initialize(void *pInitArgs)
{
    if (initialized)
        return CKR_CRYPTOKI_ALREADY_INITIALIZED;
    initialized = 1;
    return CKR_OK;
}

CK_RV C_Finalize(void *pReserved)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    close_session();
    initialized = 0;
    return CKR_OK;
}

CK_RV C_GetSlotList(CK_BBOOL tokenPresent, CK_ULONG *pSlotList, CK_ULONG *pulCount)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (pSlotList != NULL) {
        if (*pulCount < 1) {
            *pulCount = 1;
            return CKR_BUFFER_TOO_SMALL;
        }
        pSlotList[0] = 0;
    }
    *pulCount = 1;
    return CKR_OK;
}

static int card_present(void)
{
    unsigned int len;
    unsigned char *data = card_read("cert.der", &len);
    free(data);
    return data != NULL;
}

CK_RV C_GetSlotInfo(CK_ULONG slotID, CK_SLOT_INFO *pInfo)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slotID != 0)
        return CKR_SLOT_ID_INVALID;
    memset(pInfo, ' ', sizeof(*pInfo));
    memcpy(pInfo->slotDescription, "JPKI card reader", 16);
    pInfo->flags = CKF_REMOVABLE_DEVICE | CKF_HW_SLOT | (card_present() ? CKF_TOKEN_PRESENT : 0);
    pInfo->hardwareVersion.major = pInfo->firmwareVersion.major = 1;
    pInfo->hardwareVersion.minor = pInfo->firmwareVersion.minor = 0;
    return CKR_OK;
}

CK_RV C_GetTokenInfo(CK_ULONG slotID, CK_TOKEN_INFO *pInfo)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slotID != 0)
        return CKR_SLOT_ID_INVALID;
    if (!card_present())
        return CKR_TOKEN_NOT_PRESENT;
    memset(pInfo, 0, sizeof(*pInfo));
    memset(pInfo->label, ' ', 96);
    memcpy(pInfo->label, "JPKI", 4);
    memset(pInfo->utcTime, ' ', 16);
    pInfo->flags = CKF_WRITE_PROTECTED | CKF_LOGIN_REQUIRED | CKF_USER_PIN_INITIALIZED | CKF_TOKEN_INITIALIZED;
    pInfo->ulMaxSessionCount = pInfo->ulMaxRwSessionCount = 1;
    pInfo->ulMaxPinLen = 16;
    pInfo->ulMinPinLen = 4;
    return CKR_OK;
}

CK_RV C_OpenSession(CK_ULONG slotID, CK_ULONG flags, void *pApplication, void *Notify, CK_ULONG *phSession)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slotID != 0)
        return CKR_SLOT_ID_INVALID;
    if (!(flags & CKF_SERIAL_SESSION))
        return CKR_SESSION_PARALLEL_NOT_SUPPORTED;
    close_session();
    if ((cert = card_read("cert.der", &cert_len)) == NULL)
        return CKR_TOKEN_NOT_PRESENT;
    session_open = 1;
    *phSession = SESSION;
    return CKR_OK;
}

CK_RV C_CloseSession(CK_ULONG hSession)
{
    CHECK_SESSION(hSession);
    close_session();
    return CKR_OK;
}

CK_RV C_Login(CK_ULONG hSession, CK_ULONG userType, unsigned char *pPin, CK_ULONG ulPinLen)
{
    unsigned int len;
    unsigned char *pin, *pem;
    BIO *bio;
    CK_RV rv = CKR_PIN_INCORRECT;

    CHECK_SESSION(hSession);
    if (logged_in)
        return CKR_USER_ALREADY_LOGGED_IN;
    if ((pin = card_read("pin", &len)) == NULL)
        return CKR_TOKEN_NOT_PRESENT;
    while (len > 0 && (pin[len - 1] == '\n' || pin[len - 1] == '\r'))
        len--;
    if (pPin != NULL && len == ulPinLen && memcmp(pin, pPin, len) == 0) {
        rv = CKR_GENERAL_ERROR;
        if ((pem = card_read("key.pem", &len)) != NULL) {
            bio = BIO_new_mem_buf(pem, (int)len);
            key = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
            BIO_free(bio);
            free(pem);
        }
        if (key != NULL) {
            logged_in = 1;
            rv = CKR_OK;
        }
    }
    free(pin);
    return rv;
}

CK_RV C_Logout(CK_ULONG hSession)
{
    CHECK_SESSION(hSession);
    if (!logged_in)
        return CKR_USER_NOT_LOGGED_IN;
    EVP_PKEY_free(key);
    key = NULL;
    logged_in = signing = 0;
    return CKR_OK;
}

/* The value of one attribute of a card object; 0 when the object has no such attribute. */
static int object_attribute(CK_ULONG object, CK_ULONG type, const void **value, CK_ULONG *len)
{
    static const CK_ULONG cert_class = CKO_CERTIFICATE, key_class = CKO_PRIVATE_KEY;
    static const CK_BBOOL token = 1;

    switch (type) {
    case CKA_CLASS:
        *value = object == CERT_OBJECT ? &cert_class : &key_class;
        *len = sizeof(CK_ULONG);
        return 1;
    case CKA_TOKEN:
        *value = &token;
        *len = 1;
        return 1;
    case CKA_LABEL:
        *value = object == CERT_OBJECT ? "USERCERT" : "USERKEY";
        *len = (CK_ULONG)strlen(*value);
        return 1;
    case CKA_VALUE:
        *value = cert;
        *len = cert_len;
        return object == CERT_OBJECT;
    }
    return 0;
}

static int object_visible(CK_ULONG object)
{
    return object == CERT_OBJECT || (object == KEY_OBJECT && logged_in);
}

CK_RV C_GetAttributeValue(CK_ULONG hSession, CK_ULONG hObject, CK_ATTRIBUTE *pTemplate, CK_ULONG ulCount)
{
    CK_ULONG i, len;
    const void *value;
    CK_RV rv = CKR_OK;

    CHECK_SESSION(hSession);
    if (!object_visible(hObject))
        return CKR_OBJECT_HANDLE_INVALID;
    for (i = 0; i < ulCount; i++) {
        if (!object_attribute(hObject, pTemplate[i].type, &value, &len)) {
            pTemplate[i].ulValueLen = (CK_ULONG)-1;
            rv = CKR_ATTRIBUTE_TYPE_INVALID;
        } else if (pTemplate[i].pValue == NULL) {
            pTemplate[i].ulValueLen = len;
        } else if (pTemplate[i].ulValueLen < len) {
            pTemplate[i].ulValueLen = (CK_ULONG)-1;
            rv = CKR_BUFFER_TOO_SMALL;
        } else {
            memcpy(pTemplate[i].pValue, value, len);
            pTemplate[i].ulValueLen = len;
        }
    }
    return rv;
}

CK_RV C_FindObjectsInit(CK_ULONG hSession, CK_ATTRIBUTE *pTemplate, CK_ULONG ulCount)
{
    CK_ULONG object, i, len;
    const void *value;

    CHECK_SESSION(hSession);
    if (finding)
        return CKR_OPERATION_ACTIVE;
    found_count = found_next = 0;
    for (object = CERT_OBJECT; object <= KEY_OBJECT; object++) {
        if (!object_visible(object))
            continue;
        for (i = 0; i < ulCount; i++)
            if (!object_attribute(object, pTemplate[i].type, &value, &len)
                || len != pTemplate[i].ulValueLen || memcmp(value, pTemplate[i].pValue, len) != 0)
                break;
        if (i == ulCount)
            found[found_count++] = object;
    }
    finding = 1;
    return CKR_OK;
}

CK_RV C_FindObjects(CK_ULONG hSession, CK_ULONG *phObject, CK_ULONG ulMaxObjectCount, CK_ULONG *pulObjectCount)
{
    CHECK_SESSION(hSession);
    if (!finding)
        return CKR_OPERATION_NOT_INITIALIZED;
    *pulObjectCount = 0;
    while (found_next < found_count && *pulObjectCount < ulMaxObjectCount)
        phObject[(*pulObjectCount)++] = found[found_next++];
    return CKR_OK;
}

CK_RV C_FindObjectsFinal(CK_ULONG hSession)
{
    CHECK_SESSION(hSession);
    if (!finding)
        return CKR_OPERATION_NOT_INITIALIZED;
    finding = 0;
    return CKR_OK;
}

CK_RV C_DigestInit(CK_ULONG hSession, CK_MECHANISM *pMechanism)
{
    const EVP_MD *md;

    CHECK_SESSION(hSession);
    if (digest != NULL)
        return CKR_OPERATION_ACTIVE;
    if (pMechanism->mechanism == CKM_SHA_1)
        md = EVP_sha1();
    else if (pMechanism->mechanism == CKM_SHA256)
        md = EVP_sha256();
    else
        return CKR_MECHANISM_INVALID;
    digest = EVP_MD_CTX_new();
    EVP_DigestInit_ex(digest, md, NULL);
    return CKR_OK;
}

CK_RV C_DigestUpdate(CK_ULONG hSession, unsigned char *pPart, CK_ULONG ulPartLen)
{
    CHECK_SESSION(hSession);
    if (digest == NULL)
        return CKR_OPERATION_NOT_INITIALIZED;
    EVP_DigestUpdate(digest, pPart, ulPartLen);
    return CKR_OK;
}

CK_RV C_DigestFinal(CK_ULONG hSession, unsigned char *pDigest, CK_ULONG *pulDigestLen)
{
    CK_ULONG size;

    CHECK_SESSION(hSession);
    if (digest == NULL)
        return CKR_OPERATION_NOT_INITIALIZED;
    size = (CK_ULONG)EVP_MD_CTX_get_size(digest);
    if (pDigest == NULL || *pulDigestLen < size) {
        CK_RV rv = pDigest == NULL ? CKR_OK : CKR_BUFFER_TOO_SMALL;
        *pulDigestLen = size;
        return rv;
    }
    EVP_DigestFinal_ex(digest, pDigest, NULL);
    *pulDigestLen = size;
    EVP_MD_CTX_free(digest);
    digest = NULL;
    return CKR_OK;
}

CK_RV C_SignInit(CK_ULONG hSession, CK_MECHANISM *pMechanism, CK_ULONG hKey)
{
    CHECK_SESSION(hSession);
    if (signing)
        return CKR_OPERATION_ACTIVE;
    if (!logged_in)
        return CKR_USER_NOT_LOGGED_IN;
    if (pMechanism->mechanism != CKM_RSA_PKCS)
        return CKR_MECHANISM_INVALID;
    if (hKey != KEY_OBJECT)
        return CKR_KEY_HANDLE_INVALID;
    signing = 1;
    return CKR_OK;
}

CK_RV C_Sign(CK_ULONG hSession, unsigned char *pData, CK_ULONG ulDataLen, unsigned char *pSignature, CK_ULONG *pulSignatureLen)
{
    CK_ULONG size;
    size_t out;
    EVP_PKEY_CTX *ctx;
    int ok;

    CHECK_SESSION(hSession);
    if (!signing)
        return CKR_OPERATION_NOT_INITIALIZED;
    size = (CK_ULONG)EVP_PKEY_get_size(key);
    if (pSignature == NULL || *pulSignatureLen < size) {
        CK_RV rv = pSignature == NULL ? CKR_OK : CKR_BUFFER_TOO_SMALL;
        *pulSignatureLen = size;
        return rv;
    }
    signing = 0;
    if (ulDataLen > size - 11)
        return CKR_DATA_LEN_RANGE;
    out = size;
    ctx = EVP_PKEY_CTX_new(key, NULL);
    ok = ctx != NULL && EVP_PKEY_sign_init(ctx) > 0
        && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
        && EVP_PKEY_sign(ctx, pSignature, &out, pData, ulDataLen) > 0;
    EVP_PKEY_CTX_free(ctx);
    *pulSignatureLen = (CK_ULONG)out;
    return ok ? CKR_OK : CKR_GENERAL_ERROR;
}

#define NOT_SUPPORTED(name) CK_RV name(void) { return CKR_FUNCTION_NOT_SUPPORTED; }
NOT_SUPPORTED(C_GetInfo) NOT_SUPPORTED(C_GetFunctionList) NOT_SUPPORTED(C_GetMechanismList)
NOT_SUPPORTED(C_GetMechanismInfo) NOT_SUPPORTED(C_InitToken) NOT_SUPPORTED(C_InitPIN)
NOT_SUPPORTED(C_SetPIN) NOT_SUPPORTED(C_CloseAllSessions) NOT_SUPPORTED(C_GetSessionInfo)
NOT_SUPPORTED(C_GetOperationState) NOT_SUPPORTED(C_SetOperationState) NOT_SUPPORTED(C_CreateObject)
NOT_SUPPORTED(C_CopyObject) NOT_SUPPORTED(C_DestroyObject) NOT_SUPPORTED(C_GetObjectSize)
NOT_SUPPORTED(C_SetAttributeValue) NOT_SUPPORTED(C_EncryptInit) NOT_SUPPORTED(C_Encrypt)
NOT_SUPPORTED(C_EncryptUpdate) NOT_SUPPORTED(C_EncryptFinal) NOT_SUPPORTED(C_DecryptInit)
NOT_SUPPORTED(C_Decrypt) NOT_SUPPORTED(C_DecryptUpdate) NOT_SUPPORTED(C_DecryptFinal)
NOT_SUPPORTED(C_Digest) NOT_SUPPORTED(C_DigestKey) NOT_SUPPORTED(C_SignUpdate)
NOT_SUPPORTED(C_SignFinal) NOT_SUPPORTED(C_SignRecoverInit) NOT_SUPPORTED(C_SignRecover)
NOT_SUPPORTED(C_VerifyInit) NOT_SUPPORTED(C_Verify) NOT_SUPPORTED(C_VerifyUpdate)
NOT_SUPPORTED(C_VerifyFinal) NOT_SUPPORTED(C_VerifyRecoverInit) NOT_SUPPORTED(C_VerifyRecover)
NOT_SUPPORTED(C_DigestEncryptUpdate) NOT_SUPPORTED(C_DecryptDigestUpdate)
NOT_SUPPORTED(C_SignEncryptUpdate) NOT_SUPPORTED(C_DecryptVerifyUpdate) NOT_SUPPORTED(C_GenerateKey)
NOT_SUPPORTED(C_GenerateKeyPair) NOT_SUPPORTED(C_WrapKey) NOT_SUPPORTED(C_UnwrapKey)
NOT_SUPPORTED(C_DeriveKey) NOT_SUPPORTED(C_SeedRandom) NOT_SUPPORTED(C_GenerateRandom)
NOT_SUPPORTED(C_GetFunctionStatus) NOT_SUPPORTED(C_CancelFunction) NOT_SUPPORTED(C_WaitForSlotEvent)
