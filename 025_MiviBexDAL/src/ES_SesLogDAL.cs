/*
 * Reads and updates session rows in ES_SesLog, always in the ESSystem database, and tests a
 * database connection. Lookups go by auth token or by session id, and each of the two updaters
 * writes a single column for one session id. TestConnect changes the static DBFactory settings,
 * which stay in force for later calls.
 */
using System;
using System.Linq;
using MiviBex.Model;
using MiviBex.Common;
using Newtonsoft.Json;

namespace MiviBex.DAL
{
	public class ES_SesLogDAL
    {
        public static ES_SesLogModel GetByAuthToken(string authToken)
        {
            // The token is matched by equality only; AuthTokenExpire is returned but not checked
            // here, so expiry is left to the caller.
            string sql = @"select SesId, AppId, Computer, Ip, BeginTime, UserLogin, UserId, UserName, AgentId, AgentName, LastActTime, 
                               ModuName, LoginType, OpenId, AuthToken, AuthTokenExpire    
                          from ES_SesLog Where AuthToken=@AuthToken";
            try
            {
                return DBWrapper.GetModel<ES_SesLogModel>(sql, "ESSystem", new { AuthToken = authToken });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_SessionDAL.GetByToken", ex);
            }
            return null;
        }

        /// <summary>
        /// errMsg is set, to the exception message, only when the database call throws; otherwise
        /// it keeps its incoming value.
        /// </summary>
        public static ES_SesLogModel GetBySesId(string sesId,ref string errMsg)
        {
            string sql = @"select SesId, AppId, Computer, Ip, BeginTime, UserLogin, UserId, UserName, AgentId, AgentName, LastActTime, 
                               ModuName, LoginType, OpenId, AuthToken, AuthTokenExpire    
                          from ES_SesLog Where SesId=@SesId";
            try
            {
                return DBWrapper.GetModel<ES_SesLogModel>(sql, "ESSystem", new { SesId = sesId });
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                LogHelper.Error("ES_SessionDAL.GetBySesId=>sesId:" + sesId, ex);
            }
            return null;
        }

        /// <summary>
        /// Writes only AuthToken for the row with session.SesId; the other properties of session
        /// are ignored. The statement runs through GetModel, and its result, or null after an
        /// exception, is returned.
        /// </summary>
        public static ES_SesLogModel Update(ES_SesLogModel session) 
		{
            string sql = @"UPDATE ES_SesLog SET AuthToken=@AuthToken  
                         WHERE SesId=@SesId";
            try
            {
                return DBWrapper.GetModel<ES_SesLogModel>(sql, "ESSystem", new { SesId = session.SesId, AuthToken= session.AuthToken });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_SessionDAL.Update=>session:" + session.SesId, ex);
            }
            return null;
        }

        /// <summary>
        /// Same pattern as Update, but for AuthTokenExpire alone.
        /// </summary>
        public static ES_SesLogModel UpdateTokenExpire(ES_SesLogModel session)
        {
            string sql = @"UPDATE ES_SesLog SET AuthTokenExpire=@AuthTokenExpire  
                         WHERE SesId=@SesId";
            try
            {
                return DBWrapper.GetModel<ES_SesLogModel>(sql, "ESSystem", new { SesId = session.SesId, AuthTokenExpire = session.AuthTokenExpire });
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_SessionDAL.Update=>session:" + session.SesId, ex);
            }
            return null;
        }

        /// <summary>
        /// 测试数据库连接有没有配置正确, 有没有数据表
        /// </summary>
        /// <returns></returns>
        public static string TestConnect(CLDBCommon.DBMSTypes DBMSType, string server="", int prot=0, string uid="", string pwd="", string dbDriver="")
        {
            // DBMSType is set first and never restored, so it also steers later query building,
            // such as the PostgreSQL branch below and the branches in ES_SysIdDAL.
            DBFactory.DBMSType = DBMSType;
            // If server or uid is blank, the connection string is left as it was and only the type
            // changes.
            if ((!string.IsNullOrWhiteSpace(server)) && (!string.IsNullOrWhiteSpace(uid)))
            {
                if (DBMSType == CLDBCommon.DBMSTypes.云计算数据库)
                {
                    DBFactory.QZConnStr = $"Server={server};appname={"ESSystem"}; User Id={uid};PWD = {pwd}";
                }
                else if (DBMSType == CLDBCommon.DBMSTypes.Apache_Doris)
                {
                    DBFactory.QZConnStr = $"Server={server};Database={"ESMasterDB"};User ID={uid};Password={pwd};Port={prot.ToString()}";
                }
                else if (DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
                {
                    DBFactory.QZConnStr = $"Driver={dbDriver};Servername={server};Database={"ESMasterDB".ToLower()};Username={uid};Password={pwd}";
                }
                else
                {
                    // Any other type gets a server/database/uid/pwd string for ESSystem; prot is
                    // used only in the Apache_Doris branch and dbDriver only in the PostgreSQL
                    // one.
                    DBFactory.QZConnStr = @"server=" + server + ";database=ESSystem;uid=" + uid + ";pwd=" + pwd;
                }
            }
            string sql = "";
            string rtn = "";
            sql = @"select top 1 SesId, AppId, Computer, Ip, BeginTime, UserLogin, UserId, UserName, AgentId, AgentName, LastActTime, 
                               ModuName, LoginType, OpenId, AuthToken, AuthTokenExpire    
                          from ES_SesLog";
            // PostgreSQL has no top clause, so top 1 is removed and limit 1 is appended.
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
            {
                sql = sql.Replace("top 1", "") + " limit 1 ";
            }
            try
            {
                // The row read is discarded; only whether the call throws matters.
                ES_SesLogModel model = DBWrapper.GetModel<ES_SesLogModel>(sql, "ESSystem");                
            }
            catch(Exception ex)
            {
                rtn = ex.Message;
                LogHelper.Error("ES_SessionDAL.TestConnect", ex);
            }
            // An empty string means the query ran; otherwise rtn holds the exception message.
            return rtn;
        }


    }
}
