using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
     /// <summary>
     /// Hands out blocks of sequential ids from the ES_SysId counters.
     /// </summary>
     public class ES_SysIdDAL
     {
        /// <summary>
        /// Reserves n ids and returns the first one. For example, with maxId 100 and n 5, maxId
        /// becomes 105 and the method returns 101, so ids 101 to 105 belong to the caller.
        /// </summary>
        public static int GetSysId(CESEnum_SysId idName, int n, string dbName)
        {
            // The counter is raised before it is read back, so the returned block is worked out
            // from the updated value.
            string sql = @"UPDATE ES_SysId SET maxId = maxId + @n WHERE idName = @idName;
	                    SELECT maxId - @n + 1 as newId FROM ES_SysId WHERE idName = @idName";
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.SQLServer)
            {
                // SQL Server commits each statement of the batch apart, so there the counter is
                // raised and read back in one statement.
                sql = @"UPDATE ES_SysId SET maxId = maxId + @n
	                    OUTPUT inserted.maxId - @n + 1 as newId WHERE idName = @idName;";
            }
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
            {
                // On PostgreSQL the stored procedure GetNewId does the work and must return the
                // same first id.
                sql = @"call GetNewId(@idName,@n);";
            }
            // Exceptions are not caught here, unlike the other DAL methods, so a failed allocation
            // reaches the caller.
            return DBWrapper.ExecuteScalar<int>(sql, dbName, new { idName = (int)idName, n = n });
        }

    }
}
