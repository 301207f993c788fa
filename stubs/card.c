/* Stand-in card: the card folder's files and the RSA signature with its key (see card.h). */
#include "card.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>

const char *card_dir(void) {
    const char *d = getenv("STANDIN_CARD");
    struct stat st;
    return d && stat(d, &st) == 0 && S_ISDIR(st.st_mode) ? d : NULL;
}

static FILE *card_open(const char *name) {
    char path[4096];
    const char *d = card_dir();
    if (!d || snprintf(path, sizeof path, "%s/%s", d, name) >= (int)sizeof path) return NULL;
    return fopen(path, "rb");
}

unsigned char *card_read(const char *name, size_t *len) {
    FILE *f = card_open(name);
    if (!f) return NULL;
    unsigned char *buf = NULL;
    size_t cap = 0, n = 0, r;
    do {
        if (n == cap) buf = realloc(buf, cap = cap * 2 + 4096);
        r = fread(buf + n, 1, cap - n, f);
        n += r;
    } while (r > 0);
    fclose(f);
    *len = n;
    return buf;
}

int card_pin_ok(const unsigned char *typed, size_t len) {
    size_t n;
    unsigned char *pin = card_read("pin", &n);
    if (!pin) return 0;
    while (n > 0 && (pin[n - 1] == '\n' || pin[n - 1] == '\r' || pin[n - 1] == ' ')) n--;
    int ok = n == len && memcmp(pin, typed, n) == 0;
    free(pin);
    return ok;
}

int card_sign(const char *name, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen) {
    FILE *f = card_open(name);
    if (!f) return -1;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    EVP_PKEY_CTX *ctx = key ? EVP_PKEY_CTX_new(key, NULL) : NULL;
    int ok = ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
        && EVP_PKEY_sign(ctx, out, outlen, in, inlen) > 0;
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(key);
    return ok ? 0 : -1;
}
