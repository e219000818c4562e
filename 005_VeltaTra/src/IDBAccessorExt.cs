using CLDBCommon;

/// <summary>
/// Written from its caller (ESUserRepo.SaveURecent): runs one statement on the accessor.
/// </summary>
public static class IDBAccessorExt
{
    public static bool ExecSqlOneTime(this IDBAccessor dba, ref string sql, cESParams paras)
    {
        return dba.ExecSql(ref sql, paras);
    }
}
