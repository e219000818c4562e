/*
 * Static helpers for session-level actions on a ConnInfo: finishing setup after login, logging
 * out, and reading dropdown values. There are also thin wrappers that send work-item dealing and
 * returning, case deletion and undo to a WebBookRepo built on the connection state. Each wrapper
 * returns true on success; on failure it returns false and copies the repository's error number
 * and text into its ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using EsWeb.Utility;
using EsWeb.Models;
using Microsoft.AspNetCore.Http;
using EsWeb.Utility.ESWebCore;
using System.IO;
using System.Collections;

namespace EsWeb.Utility
{
    public static class EsWebCore
    {

        /// <summary>
        /// 登录后设置
        /// <param name="addLog">是否添加日志记录</param>
        /// <param name="LoginKey">用于一个浏览器打开多个页面，Url带此参数区分不同用户的Session数据，默认为conn</param>
        /// </summary>
        public static void AfterLogin(ISession session, ref ConnInfo thisConn, ref ESUser user, ref ESHome home, bool addLog,
                                        string LoginKey = "conn")
        {
            // Order matters: workDir must be set before WebCore.AfterLogin receives the state, and
            // localDBKey is built afterwards from the session id and database joined by a space,
            // for example "abc ESSystem", and then copied into the state.
            thisConn.UserLoginName = thisConn.m_stateForBradeTix.loginInfo.userLogin;
            thisConn.connCount = 1;
            thisConn.addLogOnLogout = addLog;
            // Each session gets its own folder under the mapped ~/chart directory, named by the
            // session id.
            thisConn.m_stateForBradeTix.loginInfo.workDir = Util.MapPath("~/chart") + Path.DirectorySeparatorChar + thisConn.m_stateForBradeTix.loginInfo.sesId;

            WebCore.AfterLogin(ref thisConn.m_stateForBradeTix, ref user, ref home, addLog, thisConn.clnVersion, out thisConn.AcctDay, out thisConn.un, out thisConn.m_oUserOption);

            thisConn.HasWorkFlow = true;
            thisConn.localDBKey = thisConn.m_stateForBradeTix.loginInfo.sesId + " " + thisConn.m_stateForBradeTix.db;
            thisConn.m_stateForBradeTix.webLocalDBKey = thisConn.localDBKey;
        }

        public static ResourceManager Rm => Resources.res.ResourceManager;


        /// <summary>
        /// 注销
        /// </summary>
        /// <param name="ESRepcasesKey"></param>
        /// <param name="Session"> </param>
        /// <param name="LoginKey">用于区分一个浏览器打开多个页面的情况，区分不同用户对应的Session数据，默认为conn</param>
        public static void logout(ISession Session = null, string LoginKey = "conn", string ESRepcasesKey = "ESRepcases")
        {
            // With no ConnInfo in the session nothing happens. With a null session id the method
            // returns before WebCore.Logout, so the session is not cleared.
            ConnInfo thisConn = Session.GetConnInfo(false);
            if (thisConn != null)
            {
                try
                {
                    if (thisConn.m_stateForBradeTix.loginInfo.sesId == null)
                    {
                        return;
                    }
                    WebCore.Logout(thisConn.m_stateForBradeTix);
                    // The session is cleared after WebCore.Logout returns. If that throws,
                    // the session is still cleared and the exception is passed on.
                    Session.Clear();
                }
                catch (Exception ee)
                {
                    Session.Clear();
                    // throw without an argument rethrows with the original stack trace.
                    throw;
                }
            }
        }

        public static bool DealWis(ConnInfo thisConn, string wiIds, string data, string rtId, string rcIds, ref int errNum, ref string errDesc)
        {
            WebBookRepo m_DataBook = new WebBookRepo(thisConn.m_stateForBradeTix);
            if (!m_DataBook.DealWis(rtId, rcIds, wiIds, data))
            {
                errNum = m_DataBook.ErrNumber;
                errDesc = m_DataBook.ErrDescription;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Same as DealWis except that true is passed as the extra last argument of
        /// WebBookRepo.DealWis.
        /// </summary>
        public static bool BackWis(ConnInfo thisConn, string wiIds, string data, string rtId, string rcIds, ref int errNum, ref string errDesc)
        {
            WebBookRepo m_DataBook = new WebBookRepo(thisConn.m_stateForBradeTix);
            if (!m_DataBook.DealWis(rtId, rcIds, wiIds, data, true))
            {
                errNum = m_DataBook.ErrNumber;
                errDesc = m_DataBook.ErrDescription;
                return false;
            }
            return true;
        }


        /// <summary>
        /// 获取字段关联asp表格信息
        /// </summary>
        /// <param name="thisConn"></param>
        /// <param name="stdId"></param>
        /// <returns></returns>
        public static ArrayList GetDropdown(ConnInfo thisConn, int stdId)
        {
            // Connects with the session's localDBKey, loads the dropdown definition for stdId,
            // runs it and collects the first column of every row; the recordset is closed before
            // returning.
            ArrayList arrayList = new ArrayList();

            ESStdDropdownRepo mRepository = new ESStdDropdownRepo();
            mRepository.Connect(thisConn.m_stateForBradeTix,"", thisConn.localDBKey);

            ESStdDropdown temp = mRepository.GetOne(stdId);
            CLDBCommon.IESRecordset resDt = mRepository.Execute(temp);
            while (!resDt.eof)
            {
                arrayList.Add(resDt.get_fields(0, null));
                resDt.MoveNext();
            }
            resDt.Close();
            return arrayList;
        }

        /// <summary>
        /// 删除案件
        /// </summary>
        /// <param name="rcId">案件Id</param>
        /// <param name="rtId">流程Id</param>
        /// <param name="sDesc">失败描述</param>
        /// <param name="errNum"></param>
        /// <returns></returns>
        public static bool DeleteCase(ConnInfo thisConn, string rcId, string rtId, ResourceManager mRm, ref string sDesc,ref int errNum,ref string errDesc)
        {
            // The single case id is wrapped in a list because WebBookRepo.Delete takes a list. On
            // failure the error text goes to sDesc, not errDesc.
            List<string> m_lstRcId;
            m_lstRcId = new List<string>();
            m_lstRcId.Add(rcId);
            var m_DataBook = new EsWeb.Utility.ESWebCore.WebBookRepo(thisConn.m_stateForBradeTix);

            if (!m_DataBook.Delete(m_lstRcId, rtId))
            {
                errNum = m_DataBook.ErrNumber;
                sDesc = m_DataBook.ErrDescription;
                return false;
            }
            return true;
        }

        public static bool Undo(ConnInfo thisConn,string wiId,ref int errNum,ref string errDesc, string rcId)
        {
            // The repository takes rcId first and wiId second, the reverse of this method's
            // parameter order.
            WebBookRepo bookRepo = new WebBookRepo(thisConn.m_stateForBradeTix);
            if (!bookRepo.Undo(rcId,wiId))
            {
                errNum = bookRepo.ErrNumber;
                errDesc = bookRepo.ErrDescription;
                return false;
            }
            return true;
        }
    }
}
