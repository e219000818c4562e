/*
 * Tracks which sessions have a shared document checked out, and keeps a log of edit stacks that
 * other sessions can pick up. CheckOut inserts one ES_ShareDocState row per session. CheckIn and
 * CheckInBySesIds delete those rows and report another session that still holds the document. Save
 * and Update write edit stacks into ES_ShareDocUpdStack stamped with the current session,
 * GetUpdStack reads back other sessions' stacks saved after an open time, and ClearUpdStack purges
 * old rows. Every method goes through the inherited m_oDba accessor and the session id in
 * m_oConnState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using static DBHelper;
using static SqlHelper;
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;

namespace ESCore.BO.DocEdit
{
    /// <summary>
    /// One row of ES_ShareDocUpdStack: an edit stack saved by session SesId for document RcId at
    /// UpdTime.
    /// </summary>
    public class ESShareDocUpdStack
    {
        public int UpdId;
        public string RcId;
        public string SesId;
        public DateTime UpdTime;
        public string UpdStack;
    }

    /// <summary>
    /// One row of ES_ShareDocState; a document can have several such rows, one per session holding
    /// it.
    /// </summary>
    public class ESShareDocState
    {
        public string  RcId;
        public int     OpenBy;
        public string  OpenByName;
        public string  SesId;
        public DateTime OpenTime;
    }

    /// <summary>
    /// 共享文档管理表、数据访问器
    /// </summary>
    public class ESShareDocRepo : BaseDBOperator
    {
        /// <summary>
        /// 检出文档
        /// </summary>
        /// <param name="rcId">检出文档PRCid</param>
        /// <param name="userId">检出用户</param>
        /// <param name="userName">检出用户姓名</param>
        /// <param name="openTime">检出时间</param>
        public void CheckOut(string rcId, int userId, string userName, DateTime openTime)
        {
            // Any failure in the insert or commit is caught and dropped, so the caller gets no
            // sign that the checkout was not recorded.
            try
            {
                cESParams oT = new cESParams();
                SetCol(ref oT, "RcId", rcId);
                SetCol(ref oT, "OpenBy", userId, ESDataTypes.ESC_INT);
                SetCol(ref oT, "OpenByName", userName);
                // The session comes from the current login, not a parameter, so CheckIn with an
                // empty sesId removes this same row.
                SetCol(ref oT, "SesId", m_oConnState.loginInfo.sesId);
                SetCol(ref oT, "OpenTime", openTime, ESDataTypes.ESC_DATETIME);
                m_oDba.InsertTable("ES_ShareDocState", oT);
                m_oDba.CommitTrans();
            }
            catch { }
        }

        /// <summary>
        /// Deletes the given session's checkout row (the login's session when sesId is empty), then
        /// returns the first remaining holder whose session is neither that one nor in
        /// excludeSesIds. When there is no such holder, the returned object has RcId null and
        /// OpenBy 0.
        /// </summary>
        public ESShareDocState CheckIn(string rcId, string sesId = "", string excludeSesIds = "")
        {
            ESShareDocState res = new ESShareDocState();
            string sesid = string.IsNullOrEmpty(sesId) ? m_oConnState.loginInfo.sesId : sesId;
            cESParams oT = new cESParams();
            SetCol(ref oT, "RcId", rcId);
            SetCol(ref oT, "SesId", sesid);
            m_oDba.DeleteTable("ES_ShareDocState", oT); //删除自已会话检出文档
            m_oDba.CommitTrans();
            oT.Clear();
            SetCol(ref oT, "RcId", rcId);

            IESRecordset oRst = m_oDba.SelectTable("ES_ShareDocState", "OpenBy,OpenByName,SesId,OpenTime", oT);
            while (!oRst.eof)
            {
                // Example: rows for sessions A, B and C, with sesid A and excludeSesIds "B", skip
                // A and B and return C's details.
                if (oRst.get_fieldsText("SesId") != sesid &&
                    !f_itemExists(oRst.get_fieldsText("SesId"), excludeSesIds))
                {
                    res.RcId = rcId;
                    res.OpenBy = oRst.get_fieldsInt("OpenBy");
                    res.OpenByName = oRst.get_fieldsText("OpenByName");
                    res.SesId = oRst.get_fieldsText("SesId");
                    return res;
                }
                oRst.MoveNext();
            }
            return res;
        }

        /// <summary>
        /// 清空堆栈
        /// </summary>
        public void ClearUpdStack()
        {
            // The default is SQL Server syntax, SQLite uses fDateDiff and MySQL uses
            // timestampdiff; each form deletes stacks whose UpdTime is two or more days before
            // now.
            string sql = "delete from ES_ShareDocUpdStack where datediff(day,UpdTime,getdate())>=2";
            switch (m_oConnState.dbmsType)
            {
                case DBMSTypes.ESC_SQLITE:
                    sql = "delete from ES_ShareDocUpdStack where fDateDiff('day',UpdTime,now())>=2";
                    break;
                case DBMSTypes.ESC_MYSQL:
                    sql = "delete from ES_ShareDocUpdStack where timestampdiff(day,UpdTime,now())>=2";
                    break;
            }
            m_oDba.ExecSql(ref sql);
            m_oDba.CommitTrans();
        }

        /// <summary>
        /// 批量会话字符串查检出文档
        /// </summary>
        /// <param name="sesIds"></param>
        /// <param name="oShareDocStates"></param>
        /// <returns></returns>
        public string CheckInBySesIds(string sesIds, ref Dictionary<string, ESShareDocState> oShareDocStates)
        {
            // With more than one id the value becomes an IN list: "s1,s2" turns into ('s1','s2'),
            // and any single quote is doubled. A single id is matched by equality.
            cESParams oT = new cESParams();
            if (sesIds.Contains(","))
                SetCol(ref oT, "SesId", $"('{sesIds.Replace("'", "''").Replace(",", "','")}')", ESDataTypes.ESC_STRING, false, " in ", true);
            else
                SetCol(ref oT, "SesId", sesIds);

            IESRecordset oRst = m_oDba.SelectTable("ES_ShareDocState", "RcId", oT);
            // res gathers every RcId held by these sessions through f_appItemToList and is
            // returned as the released documents.
            string res = "";
            while (!oRst.eof)
            {
                string rcid = oRst.get_fieldsText("RcId");
                f_appItemToList(rcid, ref res);
                // The guard keeps Dictionary.Add from throwing when a document repeats or is
                // already in the caller's dictionary; existing entries are left unchanged.
                if (!oShareDocStates.ContainsKey(rcid))
                {
                    cESParams oT2 = new cESParams();
                    SetCol(ref oT2, "RcId", rcid);
                    IESRecordset oRst2 = m_oDba.SelectTable("ES_ShareDocState", "OpenBy,OpenByName,SesId,OpenTime", oT2);
                    // This reads before the delete below, so rows of the sessions being released
                    // are passed over.
                    while (!oRst2.eof && f_itemExists(oRst2.get_fieldsText("SesId"), sesIds))
                        oRst2.MoveNext();
                    // An entry is added only when a session outside sesIds still holds the
                    // document.
                    if (!oRst2.eof)
                    {
                        ESShareDocState ss = new ESShareDocState()
                        {
                            RcId = rcid,
                            OpenBy = oRst2.get_fieldsInt("OpenBy"),
                            OpenByName = oRst2.get_fieldsText("OpenByName"),
                            SesId = oRst2.get_fieldsText("SesId")
                        };
                        oShareDocStates.Add(rcid, ss);
                    }
                }
                oRst.MoveNext();
            }
            // Reuses the session filter to delete every row of the listed sessions in one
            // statement, after all documents have been examined.
            m_oDba.DeleteTable("ES_ShareDocState", oT); //删除自已会话检出文档
            m_oDba.CommitTrans();
            return res;
        }

        /// <summary>
        /// Returns stacks for rcId saved strictly after openTime, skipping rows whose SesId is the
        /// current session. Only UpdId and UpdStack are filled. On a database error it records the
        /// message through SetErr and returns null, not an empty list.
        /// </summary>
        public List<ESShareDocUpdStack> GetUpdStack(string rcId, DateTime openTime)
        {
            var res = new List<ESShareDocUpdStack>();
            cESParams oT = new cESParams();
            SetCol(ref oT, "RcId", rcId);
            SetCol(ref oT, "UpdTime", openTime, ESDataTypes.ESC_DATETIME, false, ">");
            var oRst = m_oDba.SelectTable("ES_ShareDocUpdStack", "*", oT, "UpdTime");
            if (m_oDba.errNumber != 0)
            {
                SetErr(m_oDba.errDescription, CESEnum_ErrType.Customed);
                return null;
            }
            while (!oRst.eof)
            {
                if (oRst.get_fieldsText("SesId") != m_oConnState.loginInfo.sesId)
                {
                    res.Add(new ESShareDocUpdStack()
                    {
                        UpdId = oRst.get_fieldsInt("UpdId"),
                        UpdStack = oRst.get_fieldsText("UpdStack")
                    });
                }
                oRst.MoveNext();
            }
            return res;
        }

        /// <summary>
        /// Inserts a row with the caller's UpdId and RcId and the current session. UpdTime is set
        /// to the database's own current-time function as plain text, so the stamp uses the
        /// database clock that ClearUpdStack compares against. Returns false with the error
        /// recorded when anything throws.
        /// </summary>
        public bool Save(ESShareDocUpdStack obj)
        {
            bool bS = false;
            try
            {
                // bS flows through BeginTrans, CommitTrans and, in finally, EndTrans, so the
                // transaction ends on both success and failure.
                BeginTrans(ref bS);
                var oTUD = new cESParams();
                SetCol(ref oTUD, "UpdId", obj.UpdId, ESDataTypes.ESC_INT);
                SetCol(ref oTUD, "RcId", obj.RcId);
                SetCol(ref oTUD, "UpdTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, dba.DBMSType), 
                    ESDataTypes.ESC_DATETIME, false, plainText: true);
                SetCol(ref oTUD, "SesId", m_oConnState.loginInfo.sesId);
                SetCol(ref oTUD, "UpdStack", obj.UpdStack);
                m_oDba.InsertTable("ES_ShareDocUpdStack", oTUD);
                CommitTrans(ref bS);
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bS);
            }
        }

        /// <summary>
        /// Replaces only the UpdStack text of the row matching obj.UpdId; RcId, SesId and UpdTime
        /// keep their saved values.
        /// </summary>
        public bool Update(ESShareDocUpdStack obj)
        {
            bool bS = false;
            try
            {
                BeginTrans(ref bS);

                var oTW = new cESParams();
                SetCol(ref oTW, "UpdId", obj.UpdId, ESDataTypes.ESC_INT);
                var st = new cESParams();
                SetCol(ref st, "UpdStack", obj.UpdStack);
                m_oDba.UpdateTable("ES_ShareDocUpdStack", st, oTW, "", "", 1, 0);

                CommitTrans(ref bS);
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bS);
            }
        }
    }
}
