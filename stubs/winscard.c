/* Stand-in for winscard.dll (PC/SC) with one reader, "Stand-in Reader 0", holding a Belgian eID
 * card. Holds only the functions that EidReader imports, with its Windows types (DWORD as a
 * 32-bit unsigned, handles as pointers). The card is the folder named by STANDIN_CARD (card.h):
 * `atr`, `pin`, one file for each elementary file named by its path below 3F00 in hex, and
 * `sign.pem`, the key of key reference 82. It answers as a T=0 card does. */
#include "card.h"
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_PROTOCOL_T0 1
#define SCARD_ATTR_ATR_STRING 0x00090303

static const char READERS[] = "Stand-in Reader 0\0";  /* ended by a double NUL */
static int tries_left = 3;                           /* PIN tries, kept while the agent runs */

struct connection {
    char current[64];          /* the selected file, by its path below 3F00 in hex */
    int verified, algo;        /* a right VERIFY and the algorithm of the last MSE SET */
    unsigned char pending[512];
    size_t pending_len;        /* signature bytes waiting for GET RESPONSE */
};

int32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, intptr_t *ctx) {
    *ctx = 1;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t ctx) { return SCARD_S_SUCCESS; }

int32_t SCardListReaders(intptr_t ctx, const char *groups, char *readers, uint32_t *size) {
    if (!getenv("STANDIN_CARD")) return SCARD_E_NO_READERS_AVAILABLE;
    if (readers && *size < sizeof READERS) return SCARD_E_INSUFFICIENT_BUFFER;
    if (readers) memcpy(readers, READERS, sizeof READERS);
    *size = sizeof READERS;
    return SCARD_S_SUCCESS;
}

int32_t SCardConnect(intptr_t ctx, const char *reader, uint32_t share, uint32_t protocols,
                     intptr_t *card, uint32_t *active) {
    if (!getenv("STANDIN_CARD") || strcmp(reader, READERS) != 0) return SCARD_E_UNKNOWN_READER;
    if (!card_dir()) return SCARD_E_NO_SMARTCARD;
    *card = (intptr_t)calloc(1, sizeof(struct connection));
    *active = SCARD_PROTOCOL_T0;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disposition) {
    free((void *)card);
    return SCARD_S_SUCCESS;
}

int32_t SCardGetAttrib(intptr_t card, uint32_t id, unsigned char *attr, uint32_t *len) {
    size_t n;
    unsigned char *atr = id == SCARD_ATTR_ATR_STRING ? card_read("atr", &n) : NULL;
    if (!atr) return SCARD_E_UNSUPPORTED_FEATURE;
    int32_t rc = attr && *len < n ? SCARD_E_INSUFFICIENT_BUFFER : SCARD_S_SUCCESS;
    if (attr && rc == SCARD_S_SUCCESS) memcpy(attr, atr, n);
    *len = n;
    free(atr);
    return rc;
}

/* The PIN digits of a VERIFY block (control nibble 2, the length, BCD digits, F padding) into
 * DIGITS; returns their count, or -1 for a block of another form. */
static int block_pin(const unsigned char *b, char *digits) {
    int n = b[0] & 0x0F;
    if ((b[0] >> 4) != 2 || n > 14) return -1;
    for (int i = 0; i < 14; i++) {
        int v = (b[1 + i / 2] >> (i % 2 ? 0 : 4)) & 0x0F;
        if (i < n ? v > 9 : v != 0x0F) return -1;
        if (i < n) digits[i] = '0' + v;
    }
    return n;
}

/* Answers the command APDU IN (LEN bytes): data into OUT, *N their count; returns the status word. */
static int answer(struct connection *c, const unsigned char *in, size_t len, unsigned char *out, size_t *n) {
    static const unsigned char mse[] = { 0x00, 0x22, 0x41, 0xB6, 0x05, 0x04, 0x80 };
    size_t lc = len > 5 ? in[4] : 0;
    *n = 0;
    if (len < 4) return 0x6700;
    if (in[0] == 0x00 && in[1] == 0xC0 && c->pending_len > 0) {    /* GET RESPONSE */
        size_t le = len > 4 && in[4] ? in[4] : 256;
        *n = le < c->pending_len ? le : c->pending_len;
        memcpy(out, c->pending, *n);
        memmove(c->pending, c->pending + *n, c->pending_len -= *n);
        return c->pending_len ? 0x6100 | (c->pending_len & 0xFF) : 0x9000;
    }
    c->pending_len = 0;
    if (len >= 5 + lc && memcmp(in, "\x00\xA4\x08\x0C", 4) == 0) {    /* SELECT by path */
        size_t size;
        char name[64] = "";
        for (size_t i = 2; i < lc && i < 31; i++) sprintf(name + 2 * (i - 2), "%02X", in[5 + i]);
        unsigned char *f = lc > 2 && in[5] == 0x3F && in[6] == 0x00 ? card_read(name, &size) : NULL;
        if (!f) return 0x6A82;
        free(f);
        strcpy(c->current, name);
        return 0x9000;
    }
    if (len == 5 && in[0] == 0x00 && in[1] == 0xB0) {                 /* READ BINARY */
        size_t size, offset = (in[2] & 0x7F) << 8 | in[3], le = in[4] ? in[4] : 256;
        unsigned char *f = c->current[0] ? card_read(c->current, &size) : NULL;
        if (!f) return 0x6986;
        int sw = offset >= size ? 0x6B00 : size - offset < le ? 0x6C00 | (int)(size - offset) : 0x9000;
        if (sw == 0x9000) memcpy(out, f + offset, *n = le);
        free(f);
        return sw;
    }
    if (len >= 7 && memcmp(in, mse, sizeof mse) == 0) {                /* MSE SET, key 82 */
        size_t size;
        unsigned char *key = card_read("sign.pem", &size);
        int ok = len == 10 && in[7] == 0x01 && in[8] == 0x84 && in[9] == 0x82 && key;
        free(key);
        c->algo = ok ? 0x01 : 0;
        return ok ? 0x9000 : 0x6A80;
    }
    if (len == 13 && memcmp(in, "\x00\x20\x00\x01\x08", 5) == 0) {    /* VERIFY */
        char digits[14];
        int k = block_pin(in + 5, digits);
        if (tries_left == 0) return 0x6983;
        c->verified = k >= 0 && card_pin_ok((unsigned char *)digits, k);
        tries_left = c->verified ? 3 : tries_left - 1;
        return c->verified ? 0x9000 : 0x63C0 | tries_left;
    }
    if (len >= 5 + lc && lc > 0 && memcmp(in, "\x00\x2A\x9E\x9A", 4) == 0) {  /* PSO: COMPUTE DIGITAL SIGNATURE */
        if (!c->verified || c->algo != 0x01) return 0x6982;
        size_t size = sizeof c->pending;
        if (card_sign("sign.pem", in + 5, lc, c->pending, &size) != 0) return 0x6A80;
        c->pending_len = size;
        return 0x6100 | (size & 0xFF);
    }
    return 0x6D00;
}

int32_t SCardTransmit(intptr_t card, const void *send_pci, const unsigned char *send, uint32_t send_len,
                      void *recv_pci, unsigned char *recv, uint32_t *recv_len) {
    unsigned char out[258];
    size_t n;
    int sw = answer((struct connection *)card, send, send_len, out, &n);
    if (*recv_len < n + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(recv, out, n);
    recv[n] = sw >> 8;
    recv[n + 1] = sw & 0xFF;
    *recv_len = n + 2;
    return SCARD_S_SUCCESS;
}
