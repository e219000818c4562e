/*
 * Maps a DBMS type to its IDBM20 implementation for SQL Server, KingbaseES, DM or openGauss,
 * connected with the given state.
 */
using CLDBCommon;

public class IDBMFactory
{
    public static IDBM20 CreateIDBM(DBMSTypes dBMSTypes, CESTypeConnState st)
    {
        if (dBMSTypes == DBMSTypes.dbmsSqlServer)
        {
            IDBMSqlServer msserver = new IDBMSqlServer();
            msserver.Connect(st);
            return msserver;
        }
        else if (dBMSTypes == DBMSTypes.dbmsKingbaseES)
        {
            IDBMKingbaseES idbmrdbms = new IDBMKingbaseES();
            idbmrdbms.Connect(st);
            return idbmrdbms;
        }
        else if (dBMSTypes == DBMSTypes.dbmsDm)
        {
            IDBMDM idbdm = new IDBMDM();
            idbdm.Connect(st);
            return idbdm;
        }
        else if (dBMSTypes == DBMSTypes.dbmsOpenGauss)
        {
            IDBMOpenGauss idbog = new IDBMOpenGauss();
            idbog.Connect(st);
            return idbog;
        }
        
        // Any other type falls back to a SQL Server instance that has not been connected.
        return new IDBMSqlServer();
    }
}
