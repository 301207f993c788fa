/* Stand-in for a PKCS#11 middleware, with the Windows cryptoki ABI that Pkcs11Card uses: CK_ULONG
 * as a 32-bit unsigned and structures packed to 1 byte. It holds only the functions that
 * Pkcs11Card calls; the function table's other entries are null. Its token is the card folder of
 * the reader's stand-in (card.h), read anew at each search: each `*.der` file is a certificate,
 * each `*.pem` file a private key, and an object's CKA_ID is its file name without extension. */
#include "card.h"
#include <dirent.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t CK_ULONG;
typedef CK_ULONG CK_RV;

#define CKR_OK 0x00
#define CKR_FUNCTION_FAILED 0x06
#define CKR_KEY_HANDLE_INVALID 0x60
#define CKR_MECHANISM_INVALID 0x70
#define CKR_OBJECT_HANDLE_INVALID 0x82
#define CKR_OPERATION_NOT_INITIALIZED 0x91
#define CKR_PIN_INCORRECT 0xA0
#define CKR_PIN_LOCKED 0xA4
#define CKR_USER_NOT_LOGGED_IN 0x101
#define CKR_ATTRIBUTE_TYPE_INVALID 0x12
#define CKR_BUFFER_TOO_SMALL 0x150
#define CKA_CLASS 0x00
#define CKA_VALUE 0x11
#define CKA_ID 0x102
#define CKO_CERTIFICATE 0x01
#define CKO_PRIVATE_KEY 0x03
#define CKM_RSA_PKCS 0x01

#pragma pack(push, 1)
typedef struct { CK_ULONG type; void *value; CK_ULONG len; } CK_ATTRIBUTE;
typedef struct { CK_ULONG mechanism; void *parameter; CK_ULONG len; } CK_MECHANISM;
typedef struct {
    unsigned char major, minor;
    void *fn[44];   /* C_Initialize to C_Sign, in the standard's order */
} CK_FUNCTION_LIST;
#pragma pack(pop)

#define MAX_OBJECTS 64
static struct { char file[256]; CK_ULONG cls; } objects[MAX_OBJECTS];  /* handle = index + 1 */
static CK_ULONG object_count, found[MAX_OBJECTS], found_count, found_next;
static int logged_in, wrong_pins, sign_key;

/* Lists the card folder's objects anew; returns their count. */
static CK_ULONG scan(void) {
    const char *d = card_dir();
    DIR *dir = d ? opendir(d) : NULL;
    struct dirent *e;
    CK_ULONG n = 0;
    while (dir && n < MAX_OBJECTS && (e = readdir(dir))) {
        const char *ext = strrchr(e->d_name, '.');
        CK_ULONG cls = !ext ? 0 : !strcmp(ext, ".der") ? CKO_CERTIFICATE : !strcmp(ext, ".pem") ? CKO_PRIVATE_KEY : 0;
        if (cls && strlen(e->d_name) < sizeof objects[n].file) {
            strcpy(objects[n].file, e->d_name);
            objects[n++].cls = cls;
        }
    }
    if (dir) closedir(dir);
    return n;
}

static CK_RV C_Initialize(void *args) { return CKR_OK; }
static CK_RV C_Finalize(void *reserved) { logged_in = 0; return CKR_OK; }

static CK_RV C_GetSlotList(unsigned char token_present, CK_ULONG *slots, CK_ULONG *count) {
    CK_ULONG n = card_dir() ? 1 : 0;
    CK_RV rv = slots && *count < n ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    if (slots && rv == CKR_OK && n) slots[0] = 0;
    *count = n;
    return rv;
}

static CK_RV C_OpenSession(CK_ULONG slot, CK_ULONG flags, void *app, void *notify, CK_ULONG *session) {
    *session = 1;
    return CKR_OK;
}

static CK_RV C_CloseSession(CK_ULONG session) { logged_in = 0; sign_key = 0; return CKR_OK; }

static CK_RV C_Login(CK_ULONG session, CK_ULONG user, unsigned char *pin, CK_ULONG len) {
    if (wrong_pins >= 3) return CKR_PIN_LOCKED;
    logged_in = card_pin_ok(pin, len);
    wrong_pins = logged_in ? 0 : wrong_pins + 1;
    return logged_in ? CKR_OK : CKR_PIN_INCORRECT;
}

/* The CKA_ID of object I: its file name without extension. */
static size_t object_id(CK_ULONG i) { return strrchr(objects[i].file, '.') - objects[i].file; }

static CK_RV C_FindObjectsInit(CK_ULONG session, CK_ATTRIBUTE *tmpl, CK_ULONG count) {
    object_count = scan();
    found_count = found_next = 0;
    for (CK_ULONG i = 0; i < object_count; i++) {
        int match = 1;
        for (CK_ULONG a = 0; a < count; a++) {
            if (tmpl[a].type == CKA_CLASS)
                match &= tmpl[a].len == sizeof(CK_ULONG) && *(CK_ULONG *)tmpl[a].value == objects[i].cls;
            else if (tmpl[a].type == CKA_ID)
                match &= tmpl[a].len == object_id(i) && memcmp(tmpl[a].value, objects[i].file, tmpl[a].len) == 0;
            else return CKR_ATTRIBUTE_TYPE_INVALID;
        }
        if (match) found[found_count++] = i + 1;
    }
    return CKR_OK;
}

static CK_RV C_FindObjects(CK_ULONG session, CK_ULONG *handles, CK_ULONG max, CK_ULONG *count) {
    for (*count = 0; *count < max && found_next < found_count; ) handles[(*count)++] = found[found_next++];
    return CKR_OK;
}

static CK_RV C_FindObjectsFinal(CK_ULONG session) { found_count = found_next = 0; return CKR_OK; }

static CK_RV C_GetAttributeValue(CK_ULONG session, CK_ULONG obj, CK_ATTRIBUTE *tmpl, CK_ULONG count) {
    CK_RV rv = CKR_OK;
    if (obj == 0 || obj > object_count) return CKR_OBJECT_HANDLE_INVALID;
    for (CK_ULONG a = 0; a < count; a++) {
        size_t len = 0;
        unsigned char *value = NULL;
        if (tmpl[a].type == CKA_ID) len = object_id(obj - 1);
        else if (tmpl[a].type == CKA_VALUE && objects[obj - 1].cls == CKO_CERTIFICATE)
            value = card_read(objects[obj - 1].file, &len);
        else { tmpl[a].len = (CK_ULONG)-1; rv = CKR_ATTRIBUTE_TYPE_INVALID; continue; }
        if (tmpl[a].value && tmpl[a].len < len) { tmpl[a].len = (CK_ULONG)-1; rv = CKR_BUFFER_TOO_SMALL; }
        else {
            if (tmpl[a].value) memcpy(tmpl[a].value, value ? value : (unsigned char *)objects[obj - 1].file, len);
            tmpl[a].len = len;
        }
        free(value);
    }
    return rv;
}

static CK_RV C_SignInit(CK_ULONG session, CK_MECHANISM *mech, CK_ULONG key) {
    if (!logged_in) return CKR_USER_NOT_LOGGED_IN;
    if (mech->mechanism != CKM_RSA_PKCS) return CKR_MECHANISM_INVALID;
    if (key == 0 || key > object_count || objects[key - 1].cls != CKO_PRIVATE_KEY) return CKR_KEY_HANDLE_INVALID;
    sign_key = key;
    return CKR_OK;
}

static CK_RV C_Sign(CK_ULONG session, unsigned char *data, CK_ULONG len, unsigned char *sig, CK_ULONG *sig_len) {
    size_t n;
    if (!sign_key) return CKR_OPERATION_NOT_INITIALIZED;
    if (card_sign(objects[sign_key - 1].file, data, len, NULL, &n) != 0) return CKR_FUNCTION_FAILED;
    CK_RV rv = sig && *sig_len < n ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    if (sig && rv == CKR_OK) {
        if (card_sign(objects[sign_key - 1].file, data, len, sig, &n) != 0) return CKR_FUNCTION_FAILED;
        sign_key = 0;
    }
    *sig_len = n;
    return rv;
}

static CK_FUNCTION_LIST functions = { 2, 20, {
    [0] = C_Initialize, [1] = C_Finalize, [4] = C_GetSlotList, [12] = C_OpenSession,
    [13] = C_CloseSession, [18] = C_Login, [24] = C_GetAttributeValue, [26] = C_FindObjectsInit,
    [27] = C_FindObjects, [28] = C_FindObjectsFinal, [42] = C_SignInit, [43] = C_Sign } };

CK_RV C_GetFunctionList(CK_FUNCTION_LIST **list) {
    *list = &functions;
    return CKR_OK;
}
