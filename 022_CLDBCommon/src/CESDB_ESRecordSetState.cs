/*
 * Two record set states: esStateClosed 0 and esStateOpen 1.
 */
namespace CLDBCommon;

public enum CESDB_ESRecordSetState {
  esStateClosed,
  esStateOpen
}
