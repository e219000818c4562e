/*
 * Two driver kinds numbered from zero: esMsOLEDB 0, esODBC 1.
 */
namespace CLDBCommon;

public enum CESDB_DriverType_ENUM {
  esMsOLEDB,
  esODBC
}
