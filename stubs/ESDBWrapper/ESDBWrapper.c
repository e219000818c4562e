/* Stand-in for the native ESDBWrapper library (licence, registration, edition and session
   numbers), written from its callers' declarations (005 ESCore/DBWrapperReg.cs and
   CoESDBWrapperPINVOKE.cs, 011 LibWrapper.cs). It is not rebuilt: every check refuses, with an
   error number and text where the caller reads them, and hands out no feature, user count or
   licence type. Strings are UTF-16 (CharSet.Unicode), bool is a 4-byte int. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wch;

#define REFUSED_NUM (-1)
static const char REFUSED_TEXT[] =
    "ESDBWrapper is not available on this system: licence, registration and edition checks are refused.";

static wch *wdup(const char *s) {
    size_t n = strlen(s);
    wch *w = malloc((n + 1) * sizeof(wch));
    if (!w) return NULL;
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

/* Fills errNum and replaces the caller's errDesc buffer (an HGlobal, i.e. malloc, string). */
static int refuse(int *errNum, wch **errDesc) {
    if (errNum) *errNum = REFUSED_NUM;
    if (errDesc) { free(*errDesc); *errDesc = wdup(REFUSED_TEXT); }
    return 0;
}

void CC231(const wch *name, int unlimited, int userNum, const wch *contract, const wch *tel, const wch *fax,
           const wch *email, const wch *address, const wch *zipcode, const wch *remark, int isCluster,
           const wch *cax, const wch *version, int feature) {}

int CC241(const wch *name, int unlimited, int userNum, const wch *contract, const wch *tel, const wch *fax,
          const wch *email, const wch *address, const wch *zipcode, const wch *remark, int isCluster,
          const wch *cax, const wch *version, int feature, const wch *fileFullPath, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

/* errDesc is the caller's own buffer here, of a size not passed: only errNum is written. */
int F34FD409(const wch *fileFullPath, int *errNum, wch *errDesc) { return refuse(errNum, NULL); }

int BD26C4CC(int *feature, int *errNum, wch **errDesc) {
    if (feature) *feature = 0;
    return refuse(errNum, errDesc);
}

int F0A1F4(const wch *serverIniInfo, const wch *db, const wch *clnVersion, wch **info, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

wch *FD40978D(const wch *ses, int *errNum, wch **errDesc) {
    refuse(errNum, errDesc);
    return wdup("");
}

int BD26C4(const wch *fileFullPath, int *errNum, wch **errDesc) { return refuse(errNum, errDesc); }

int FD40978(const wch *server, int port, const wch *proxyInfo, const wch *db, const wch *token, int dbmsType,
            int dbDriverType, int isLocal, int isWeb, const wch *language, const wch *sesId, const wch *clnVersion,
            int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

int A1F34FD4(const wch *server, int port, const wch *db, const wch *token, int dbmsType, int dbDriverType,
             int isLocal, int isWeb, const wch *sesId, const wch *clnVersion, int *feature, int *un, int *licType,
             int *errNum, wch **errDesc) {
    if (feature) *feature = 0;
    if (un) *un = 0;
    if (licType) *licType = 0;
    return refuse(errNum, errDesc);
}

int D6D7BD26(int *i1, int *i2, int *i3, int *errNum, wch **errDesc) {
    if (i1) *i1 = 0;
    if (i2) *i2 = 0;
    if (i3) *i3 = 0;
    return refuse(errNum, errDesc);
}

int ESLMWRegister2(const wch *server, int port, const wch *db, const wch *token, int dbmsType, int dbDriverType,
                   int isLocal, int isWeb, const wch *sesId, const wch *clnVersion, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

int B2F8176(const wch *server, int port, const wch *db, const wch *token, int dbmsType, int dbDriverType,
            int isLocal, int isWeb, const wch *sesId, const wch *clnVersion, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

int D26C4CC2(const wch *server, int port, const wch *proxyInfo, const wch *db, const wch *token, int dbmsType,
             int dbDriverType, int isLocal, int isWeb, const wch *language, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

int A1F34FD(int *errNum, wch **errDesc) { return refuse(errNum, errDesc); }

int D7BD26C4C(const wch *server, int port, const wch *proxyInfo, const wch *db, const wch *token, int dbmsType,
              int dbDriverType, int isLocal, int isWeb, const wch *language, const wch *sesId, const wch *clnVersion,
              int handle1, int handle2, int *errNum, wch **errDesc) {
    return refuse(errNum, errDesc);
}

void *D7BD26C4C2(const wch *server, int port, const wch *proxyInfo, const wch *db, const wch *token, int dbmsType,
                 int dbDriverType, int isLocal, int isWeb, const wch *language, const wch *sesId,
                 const wch *clnVersion, int *w, int *h, int *errNum, wch **errDesc) {
    if (w) *w = 0;
    if (h) *h = 0;
    refuse(errNum, errDesc);
    return NULL;
}

void *D7BD26C4C3(const wch *server, int port, const wch *proxyInfo, const wch *db, const wch *token, int dbmsType,
                 int dbDriverType, int isLocal, int isWeb, const wch *language, const wch *sesId,
                 const wch *clnVersion, int *w, int *h, int *size, int *errNum, wch **errDesc) {
    if (size) *size = 0;
    return D7BD26C4C2(server, port, proxyInfo, db, token, dbmsType, dbDriverType, isLocal, isWeb, language, sesId,
                      clnVersion, w, h, errNum, errDesc);
}

/* The last error is always the refusal; the call itself succeeds. */
int GetErr(int *errNum, wch **errDesc) {
    refuse(errNum, errDesc);
    return 1;
}

void FreeWCharBuffer(void *p) { free(p); }
