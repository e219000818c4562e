/* Stand-in for the native CDBCommon20 library's one C export, written from its caller
   (022_CLDBCommon's CDBCommonPINVOKE1.FreeWCharBuffer): frees a text buffer that the data layer
   handed out. The managed replacement (CDBCommonPINVOKE.cs) allocates them with
   Marshal.AllocHGlobal, which is malloc on this system. */
#include <stdlib.h>

void FreeWCharBuffer(void *p) { free(p); }
