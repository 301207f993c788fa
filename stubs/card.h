/* Stand-in card: helpers shared by the reader stand-in (winscard.c) and the PKCS#11 module
 * stand-in (pkcs11.c). The card is the folder named by STANDIN_CARD, read anew at each call. */
#ifndef CARD_H
#define CARD_H
#include <stddef.h>

/* The card folder, or NULL when STANDIN_CARD is unset or names no folder. */
const char *card_dir(void);
/* The bytes of the file NAME in the card folder (malloc'd, *len set), or NULL. */
unsigned char *card_read(const char *name, size_t *len);
/* 1 when TYPED (LEN bytes) is the PIN of the card's `pin` file. */
int card_pin_ok(const unsigned char *typed, size_t len);
/* RSA PKCS#1 v1.5 signature of IN with the key file NAME of the card folder; OUT NULL asks for
 * the length. Returns 0 on success. */
int card_sign(const char *name, const unsigned char *in, size_t inlen, unsigned char *out, size_t *outlen);
#endif
