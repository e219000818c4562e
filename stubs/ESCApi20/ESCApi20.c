/* Stand-in for the native ESCApi20 library, written from its callers (011 DBHelper.cs: Encrypt3,
   Decrypt3, Decrypt3_utf8, EncryptSM4, DecryptSM4, EncryptSM4_2, DecryptSM4_2, SM3), doing the work
   with OpenSSL's libcrypto. Texts come and go as UTF-16 (CharSet.Unicode); results are malloc'd
   UTF-16 strings, "" when a text does not decrypt. The key is the cipher text the caller passes:
   its SM3 digest gives the key bytes and the IV. The results are deterministic, as callers compare
   ciphertexts. Plain texts are UTF-8 bytes, this system's narrow encoding, so Decrypt3_utf8 reads
   them as Decrypt3 does.
     EncryptSM4:   SM4-ECB, upper-case hex      EncryptSM4_2: SM4-CBC, Base64
     Encrypt3:     3DES-EDE3-CBC, Base64        SM3:          lower-case hex digest */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

typedef uint16_t wch;

static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* UTF-16 to UTF-8; malloc'd, *len set. */
static unsigned char *to_utf8(const wch *s, int *len) {
    size_t n = wlen(s), k = 0;
    unsigned char *o = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) o[k++] = c;
        else if (c < 0x800) { o[k++] = 0xC0 | c >> 6; o[k++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { o[k++] = 0xE0 | c >> 12; o[k++] = 0x80 | (c >> 6 & 0x3F); o[k++] = 0x80 | (c & 0x3F); }
        else { o[k++] = 0xF0 | c >> 18; o[k++] = 0x80 | (c >> 12 & 0x3F); o[k++] = 0x80 | (c >> 6 & 0x3F); o[k++] = 0x80 | (c & 0x3F); }
    }
    o[k] = 0;
    *len = (int)k;
    return o;
}

/* UTF-8 bytes to a malloc'd UTF-16 string; NULL when the bytes are not UTF-8. */
static wch *from_utf8(const unsigned char *b, int n) {
    wch *o = malloc((n + 1) * sizeof(wch));
    int k = 0;
    for (int i = 0; i < n;) {
        uint32_t c = b[i];
        int extra = c < 0x80 ? 0 : (c & 0xE0) == 0xC0 ? 1 : (c & 0xF0) == 0xE0 ? 2 : (c & 0xF8) == 0xF0 ? 3 : -1;
        if (extra < 0 || i + extra >= n + (extra == 0)) { free(o); return NULL; }
        if (extra) c &= 0x3F >> extra;
        for (int j = 1; j <= extra; j++) {
            if ((b[i + j] & 0xC0) != 0x80) { free(o); return NULL; }
            c = c << 6 | (b[i + j] & 0x3F);
        }
        i += extra + 1;
        if (c >= 0x10000) { c -= 0x10000; o[k++] = 0xD800 + (c >> 10); o[k++] = 0xDC00 + (c & 0x3FF); }
        else o[k++] = c;
    }
    o[k] = 0;
    return o;
}

static wch *ascii(const char *s) {
    size_t n = strlen(s);
    wch *o = malloc((n + 1) * sizeof(wch));
    for (size_t i = 0; i <= n; i++) o[i] = (unsigned char)s[i];
    return o;
}

static void sm3(const unsigned char *b, int n, unsigned char out[32]) {
    unsigned int len = 32;
    EVP_Digest(b, n, out, &len, EVP_sm3(), NULL);
}

/* Key bytes and IV from the caller's key text. */
static void derive(const wch *cipher, unsigned char kd[32]) {
    int n;
    unsigned char *k = to_utf8(cipher, &n);
    sm3(k, n, kd);
    free(k);
}

/* Encrypts or decrypts n bytes; malloc'd result in *out, length returned, -1 on failure. */
static int run_cipher(const EVP_CIPHER *c, const unsigned char *key, const unsigned char *iv, int enc,
                 const unsigned char *in, int n, unsigned char **out) {
    EVP_CIPHER_CTX *x = EVP_CIPHER_CTX_new();
    unsigned char *o = malloc(n + 32);
    int l1 = 0, l2 = 0, ok = x && EVP_CipherInit_ex(x, c, NULL, key, iv, enc) &&
        EVP_CipherUpdate(x, o, &l1, in, n) && EVP_CipherFinal_ex(x, o + l1, &l2);
    EVP_CIPHER_CTX_free(x);
    if (!ok) { free(o); return -1; }
    *out = o;
    return l1 + l2;
}

static char *hex(const unsigned char *b, int n, const char *digits) {
    char *o = malloc(n * 2 + 1);
    for (int i = 0; i < n; i++) { o[2 * i] = digits[b[i] >> 4]; o[2 * i + 1] = digits[b[i] & 15]; }
    o[n * 2] = 0;
    return o;
}

/* Hex text; white space around it is skipped (the template export puts a line break between its
   header and the SM4 text, and the import passes that line break on). */
static int unhex(const char *s, unsigned char **out) {
    while (isspace((unsigned char)*s)) s++;
    int n = (int)strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    if (n == 0 || n % 2) return -1;
    unsigned char *o = malloc(n / 2);
    for (int i = 0; i < n / 2; i++) {
        int hi = isxdigit((unsigned char)s[2 * i]), lo = isxdigit((unsigned char)s[2 * i + 1]);
        unsigned int v;
        if (!hi || !lo || sscanf(s + 2 * i, "%2x", &v) != 1) { free(o); return -1; }
        o[i] = (unsigned char)v;
    }
    *out = o;
    return n / 2;
}

static char *b64(const unsigned char *b, int n) {
    char *o = malloc(4 * ((n + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)o, b, n);
    return o;
}

static int unb64(const char *s, unsigned char **out) {
    int n = (int)strlen(s);
    if (n == 0 || n % 4) return -1;
    unsigned char *o = malloc(n / 4 * 3);
    int len = EVP_DecodeBlock(o, (const unsigned char *)s, n);
    if (len < 0) { free(o); return -1; }
    len -= (s[n - 1] == '=') + (s[n - 2] == '=');
    *out = o;
    return len;
}

enum { M_SM4, M_SM4_2, M_3DES };

static wch *encrypt_text(const wch *message, const wch *cipher, int mode) {
    unsigned char kd[32], *ct;
    int n;
    unsigned char *pt = to_utf8(message, &n);
    derive(cipher, kd);
    int len = mode == M_SM4 ? run_cipher(EVP_sm4_ecb(), kd, NULL, 1, pt, n, &ct)
            : mode == M_SM4_2 ? run_cipher(EVP_sm4_cbc(), kd, kd + 16, 1, pt, n, &ct)
            : run_cipher(EVP_des_ede3_cbc(), kd, kd + 24, 1, pt, n, &ct);
    free(pt);
    if (len < 0) return ascii("");
    char *t = mode == M_SM4 ? hex(ct, len, "0123456789ABCDEF") : b64(ct, len);
    free(ct);
    wch *r = ascii(t);
    free(t);
    return r;
}

static wch *decrypt_text(const wch *message, const wch *cipher, int mode) {
    unsigned char kd[32], *ct = NULL, *pt = NULL;
    int n;
    char *t = (char *)to_utf8(message, &n);
    int len = mode == M_SM4 ? unhex(t, &ct) : unb64(t, &ct);
    free(t);
    if (len <= 0) { if (len == 0) free(ct); return ascii(""); }
    derive(cipher, kd);
    int plen = mode == M_SM4 ? run_cipher(EVP_sm4_ecb(), kd, NULL, 0, ct, len, &pt)
             : mode == M_SM4_2 ? run_cipher(EVP_sm4_cbc(), kd, kd + 16, 0, ct, len, &pt)
             : run_cipher(EVP_des_ede3_cbc(), kd, kd + 24, 0, ct, len, &pt);
    free(ct);
    if (plen < 0) return ascii("");
    wch *r = from_utf8(pt, plen);
    free(pt);
    return r ? r : ascii("");
}

wch *Encrypt3(const wch *message, const wch *cipher) { return encrypt_text(message, cipher, M_3DES); }
wch *Decrypt3(const wch *message, const wch *cipher) { return decrypt_text(message, cipher, M_3DES); }
wch *Decrypt3_utf8(const wch *message, const wch *cipher) { return decrypt_text(message, cipher, M_3DES); }
wch *EncryptSM4(const wch *message, const wch *cipher) { return encrypt_text(message, cipher, M_SM4); }
wch *DecryptSM4(const wch *message, const wch *cipher) { return decrypt_text(message, cipher, M_SM4); }
wch *EncryptSM4_2(const wch *message, const wch *cipher) { return encrypt_text(message, cipher, M_SM4_2); }
wch *DecryptSM4_2(const wch *message, const wch *cipher) { return decrypt_text(message, cipher, M_SM4_2); }

wch *SM3(const wch *message) {
    unsigned char d[32];
    int n;
    unsigned char *b = to_utf8(message, &n);
    sm3(b, n, d);
    free(b);
    char *t = hex(d, 32, "0123456789abcdef");
    wch *r = ascii(t);
    free(t);
    return r;
}
