/* A stand-in for the one entry point of the native file-server client NFS_Client20_x64 that
   015's ESNfsClient.cs still loads by name (CDBCommonPINVOKE1.FreeWCharBuffer). The managed
   ESNfsPINVOKE stand-in hands out its strings from Marshal.StringToHGlobalUni, which is malloc
   here, so they are given back with free. */
#include <stdlib.h>
void FreeWCharBuffer(void *p) { free(p); }
