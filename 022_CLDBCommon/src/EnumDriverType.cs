/*
 * Holds two values only: None, Unknow and OLEDB equal esMsOLEDB (0), while ODBC, enmOdbc and
 * DRIVER_ODBC equal esODBC (1).
 */
namespace CLDBCommon;

public enum EnumDriverType {
  esMsOLEDB,
  esODBC,
  None = esMsOLEDB, Unknow = esMsOLEDB, ODBC = esODBC, enmOdbc = esODBC, DRIVER_ODBC = esODBC,
  OLEDB = esMsOLEDB,
}
