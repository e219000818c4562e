/*
 * Input is 1 and output 2; no member is 0, the default value.
 */
namespace CLDBCommon;

public enum DBPARAMFLAGS_ENUM {
  ESINPUT = 1,
  ESOUTPUT = 2
}
