/*
 * Reads every ES_Application row from the fixed ESSystem database, with no filter or parameters.
 * On failure the exception message is copied into errMsg, the error is logged, and null is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CLDBCommon20;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
    /// <summary>
    /// 这个类包含操作ES_Application的相关函数
    /// </summary>
    public class ES_ApplicationDAL
    {
        /// <summary>
        /// GetList
        /// </summary>
        public static List<ES_ApplicationModel> GetList(ref string errMsg)
        {
            StringBuilder sbSql = new StringBuilder(@"select  AppId,AppName,Alias,Db,DbPath,CreTime,NfsEnable,NfsMenuEnable,SaveFileInNfs,MultiPwd,MaxUn from ES_Application");
            try
            {
                return DBWrapper.GetList<ES_ApplicationModel>(sbSql.ToString(), "ESSystem", null);
            }
            catch (Exception ex)
            {
                // errMsg is written only when the query throws, so on success the caller's value
                // passes through unchanged.
                errMsg = ex.Message;
                LogHelper.Error("ES_ApplicationDAL.GetList", ex);
            }

            return null;
        }
    }
}
