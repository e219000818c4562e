/*
 * Operation codes with gaps: esOpError to esOpOtpProc are 0 to 8, esOpNFSChkAuth is 20,
 * esOpVirLogin through esBlkSesInfo are 28 to 34, and esOpUnknow is 40.
 */
namespace CLDBCommon;

public enum CESDB_SocketOp_ENUM {
  esOpError,
  esOpExecOneCommand,
  esOpExecBatch,
  esOpOpenQuery,
  esOpString,
  esOpExecQueryBatch,
  esOpShakeHand,
  esOpQueryBatch,
  esOpOtpProc,
  esOpNFSChkAuth = 20,
  esOpVirLogin = 28,
  esOpVirLogout,
  esOpLogin,
  esBlkSimpleMsg,
  esBlkRecordSet,
  esBlkRsList,
  esBlkSesInfo,
  esOpUnknow = 40
}
