namespace CLDBCommon;

/// <summary>
/// SQL Server is pinned at 0 and the rest count up from it, so inserting members shifts every later
/// value.
/// </summary>
public enum DBMSTypes {
  esDsUnKnown = -10,
  esDsSqlite = -1,
  esDsSqlServer = 0,
  esDsAccess,
  esDsSybase,
  esDsOracle,
  esDsInformix,
  esDsMySql,
  esDsDB2,
  esDsDB2ForAS400,
  esDsSqlAnywhere,
  esDsODBC,
  esDsOracle11g,
  esDsDM,
  esDsPostgreSQL,
  esDsSAPHana,
  esDsKingbaseES,
  esDsOpenGauss
}
