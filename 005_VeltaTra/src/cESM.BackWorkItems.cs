/*
 * Workflow operations on the cESM data operator: a temporary-permission lookup, building the XML
 * list of follow-up tasks and their candidate users, returning work items singly or in batch,
 * removing a workflow, releasing a work item, and refreshing local template table definitions,
 * including for templates linked by field maps. The methods that change data follow one pattern:
 * BeginTrans with a doTrans flag, work, CommitTrans, then EndTrans in finally, with RollbackTrans
 * and SetErr in the catch. They share instance state such as m_oDba, m_oPiRepo, m_oTabs, m_oESPic
 * and m_oOpUser. BackWorkItem delegates the actual rollback to the recursive _BackWorkItem and
 * optionally re-saves data through _saveDataByReturnWi, and BatchBackWorkItem calls BackWorkItem
 * once per item after staging local data. Most public methods report failure by returning false
 * and leaving the message in the error state.
 */
#region "命名空间引用"
using System;
using System.IO;
using System.Web;
using System.Net.Mail;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Common;
using CLDBCommon;
using System.Security.Cryptography;
using System.Linq;
using System.Drawing.Imaging;
using ESCore;
using VeltaTra;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;
using NPOI.Util;
using NPOI.HSSF.Util;
using NPOI.XWPF.UserModel;
using System.Web.Services.Description;
using System.Threading.Tasks;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Zip;
#endregion

public partial class cESM : BaseDBOperator
{
        //1类临时权限
        public bool GetTmpAcl_withUser(string rtId, int userId, Enum_TmpAcl aciType)
    {
        Dictionary<Enum_TmpAcl, string> oAcliTotStr = new Dictionary<Enum_TmpAcl, string>();
        oAcliTotStr.Add(Enum_TmpAcl.eAciR, "r");
        oAcliTotStr.Add(Enum_TmpAcl.eAciC, "c");
        oAcliTotStr.Add(Enum_TmpAcl.eAciU, "u");
        oAcliTotStr.Add(Enum_TmpAcl.eAciD, "d");
        oAcliTotStr.Add(Enum_TmpAcl.eAciDgn, "dgn");
        oAcliTotStr.Add(Enum_TmpAcl.eAciExport, "export");
        oAcliTotStr.Add(Enum_TmpAcl.eAciOper, "oper");
        oAcliTotStr.Add(Enum_TmpAcl.eAciPrt, "prt");
        oAcliTotStr.Add(Enum_TmpAcl.eAciSaveLocal, "saveLocal");
        oAcliTotStr.Add(Enum_TmpAcl.eAciW, "w");
        oAcliTotStr.Add(Enum_TmpAcl.eAciUnlock, "unlock");
        // The aggregate folds all grant rows of the template and user into one value; for example,
        // with rows holding 0 and 1 in column "u", max gives 1 and the update permission counts as
        // granted.
        string sql = "select max({0}) from ES_v_TmpAclUser where rtId=? and userId=?";
        sql = string.Format(sql, oAcliTotStr[aciType]);
        CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
        DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.dbString, false, null, false, -1);
            DBHelper.SetCol(ref oParams, "userId", userId, CLDBCommon.ESDataTypes.dbInt, false, null, false, -1);
            CLDBCommon.IESRecordset rs = null;
        try
        {
            ClearErr();
            rs = m_oDba.ExecQuery(sql, oParams);
            // An empty result set means no grant at all.
            if (rs.eof)
            {
                return false;
            }
            // Any positive maximum counts as granted; zero or negative counts as denied.
            return rs.get_fieldsInt(0) > 0;

        }
        catch (System.Exception e)
        {
            SetErr("Error in cESM.GetTmpAcl_withUser: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // The empty using block only disposes the recordset; using on a null reference is
            // allowed in C#, so a failed query needs no extra check.
            using (rs) { }
        }
    }

        //接口方法
        /// <summary>
        /// 检查指定的当前任务，如果完成本任务，则可以给谁发任务。
        /// </summary>
        /// <param name="nextWfts">【返回】可以发送的任务Xml：
        ///     <Tasks>
        ///         <Task Id="" Name="" ExceptCom==1||0在部门内排除授权人, LogicAnd==1交替(需要两个岗位过程人员同时达到的，否则后一个提交的人自动通过), AssignedUsers=""逗号分隔, Roles="" Depts=""  />
        ///     </Tasks></param>
        /// <returns>Ture 成功；False失败，使用<see cref="cESM.ErrInfo"/>返回错误信息；</returns>
        public bool CheckNextWfts(string kk, string rtId, string rcId, string piId, int wftId, ref string nextWfts)
        {
            try
            {
                ClearErr();
                cWorkflow oWorkflow = new cWorkflow();
                string nextTasks = "";
                // The repository fills nextTasks with a comma-separated list of task ids and loads
                // the workflow those ids are looked up in below.
                m_oPiRepo._CheckNextWfts(kk, rtId, rcId, wftId, ref nextTasks, ref oWorkflow);
                // When there are no follow-up tasks, nextWfts is returned exactly as the caller
                // passed it, not reset to empty.
                if (string.IsNullOrEmpty(nextTasks)) { return true; }
                //返回XML
                nextWfts = "";
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement xmlTasks = xmlDoc.CreateElement("Tasks");
                XmlElement xmlTask = null;
                string[] aNextTasks = nextTasks.Split(',');
                cWfTask oWft = null;
                string assignedUIds = "";//收件人 1
                string roleIds = "";//收件人 2
                string deptIds = "";//收件人 3 返回用户
                //检查其他岗位人员是否授权处理;避免前一个有人处理了，后一个还做相同的处理
                bool AssignedInOther = false;
                bool AllUser = false;
                for (int i = 0; i < aNextTasks.Length; i++)
                {
                    // A list item that is not an integer makes int.Parse throw, which the catch
                    // turns into a false return.
                    oWft = oWorkflow.Tasks.ItemById(int.Parse(aNextTasks[i]));
                    // Tasks with unrestricted authorisation get no Task element at all, so the
                    // caller sees only tasks that limit who may handle them.
                    if (oWft.Auth.AuthType == CESEnum_wfAuthType.NotLimit) { continue; }
                    //检查参与者，可以处理本任务的用户
                    assignedUIds = "";
                    roleIds = "";
                    deptIds = "";
                    AllUser = false;
                    AssignedInOther = false;
                    // For Assign tasks no user lookup is made; AllUser is flagged and
                    // AssignedUsers stays empty, so the user is picked at send time.
                    if (oWft.Auth.AuthType == CESEnum_wfAuthType.Assign)
                    {
                        AllUser = true;
                    }
                    else
                    {
                        m_oPiRepo._GetTaskUser(m_oOpUser, kk, oWft, piId, ref assignedUIds);
                    }
                    //检查是否还有其他岗位的人可以接着处理
                    foreach (CESType_wftAuthScope oScope in oWft.Auth.Scopes)
                    {
                        if (oScope.ScopeType == CESEnum_wfScopeType.Actor || oScope.ScopeType == CESEnum_wfScopeType.byField)
                        {
                            AssignedInOther = true;
                            break;
                        }
                    }
                    // Roles and departments are derived from the same assigned users, so the three
                    // attributes always describe one set of people.
                    _GetRoleAndDeptOfUsers(assignedUIds, ref deptIds, ref roleIds);
                    //xml
                    xmlTask =xmlDoc.CreateElement("Task");
                    xmlTasks.AppendChild(xmlTask);
                    xmlTask.SetAttribute("Id", oWft.TId.ToString());
                    xmlTask.SetAttribute("Name", oWft.TName);
                    xmlTask.SetAttribute("ExceptCom", oWft.Auth.ExceptCom?"1":"0");
                    xmlTask.SetAttribute("LogicAnd", oWft.Auth.LogicAnd ? "1" : "0");
                    xmlTask.SetAttribute("AssignedInOther", AssignedInOther ? "1" : "0");
                    xmlTask.SetAttribute("AllUser", AllUser ? "1" : "0");
                    xmlTask.SetAttribute("AssignedUsers", assignedUIds);
                    xmlTask.SetAttribute("Roles", roleIds);
                    xmlTask.SetAttribute("Depts", deptIds);
                }
                // If every task was skipped as unrestricted, the Tasks root has no children and
                // nextWfts stays the empty string set above.
                if (xmlTasks.HasChildNodes)
                {//有后续节点；否则返回空值
                    nextWfts = xmlTasks.OuterXml;
                }
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CheckNextWfts: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        //得到userids对应的deptIds和roleIds
        private void _GetRoleAndDeptOfUsers(string userIds, ref string deptIds, ref string roleIds)
        {
            // Both lookups filter on the same comma-separated userIds list, first through the
            // user-role view for role ids, then through the main user table for department paths.
            ESUserRepo userRepo = new ESUserRepo();
            userRepo.Connect(m_oDba);
            BOTable oUserRole = null;
            oUserRole = userRepo.SubTable("ES_v_UserRole");
            oUserRole.SetFilterIn("UserId", userIds);
            // A failed list load raises an error, which ends this helper and is handled by the
            // caller's catch.
            if (!oUserRole.GetList(true, "RoleId"))
            { ThrowError(oUserRole.ErrInfo); }
            for (int i = 0; i < oUserRole.RecordNum; i++)
            { Pubfunc.f_appItemToList(oUserRole.GetFldText("RoleId", i), ref roleIds); }
            BOTable oUsers = userRepo.MainTable;
            oUsers.SetFilterIn("UserId", userIds);
            if (!oUsers.GetList(false, "DeptId,Path")) { ThrowError(oUsers.ErrInfo); }
            string[] deptPath = null;
            for (int i = 0; i < oUsers.RecordNum; i++)
            {
                // A user whose own DeptId is already in the list is skipped. Otherwise every
                // segment of the dotted Path is added, so ancestor departments are included too.
                // For example, Path ".3.7.12" splits into "", "3", "7", "12"; the empty part is
                // skipped and 3, 7 and 12 are appended.
                if (!Pubfunc.f_itemExists(oUsers.GetFldText("DeptId", i), deptIds))
                {
                    deptPath = oUsers.GetFldText("Path", i).Split('.');
                    for (int j = 0; j < deptPath.Length; j++)
                    {
                        if (deptPath[j] == "") { continue; }
                        Pubfunc.f_appItemToList(deptPath[j], ref deptIds);
                    }
                }
            }
        }
        ///<summary>得到下一个并行的任务
        /// </summary>
        ///<return>下一个并行的任务；没有返回null</return>
        public string getNextWi(int tId, string wiIds, int userId, ref string rcId, int order = 1)
        {
          
            // A fresh work-item repository on the current connection state does the search; rcId
            // is filled by that call, and order is passed through unchanged.
            cWorkItemRepo wiRepo = new cWorkItemRepo();
            wiRepo.Connect(m_oConnState);
           return  wiRepo.getNextWi_(tId,wiIds,userId,ref rcId,order);

            
        }


        /// <summary>回收任务</summary>
        /// <param name="wiId">反回任务的Id</param>
        /// <param name="delIds">程序将此反回处理所影响的的任务id，通过删除的方式，告知使返回的处理，通过此ID可以更新任务状态列表</param>
        /// <param name="rcId">反回处理所涉及的记录ID</param>
        /// <param name="formFile">打回修改页面的文件名,打回时打开该页面</param>
        /// <param name="backWi">【输出】上一个任务</param>
        public bool BackWorkItem(string wiId, ref string delIds, string rcId, string rtId, string kk, ref string backWi, ref cSaveResult saveResult, bool inBatch = false,
            string formFile = "")
        {
            // doTrans records whether this call opened the transaction, so Commit, Rollback and
            // EndTrans act only on its own scope. transInDAO records whether a picture-deletion
            // transaction was opened, and is checked again after the commit.
            bool doTrans = false;
            bool transInDAO = false;
            ClearErr();
            _InitVariables();
            _InitAboutRuleNewCase();
            try
            {
                cWorkItem oWi = m_oPiRepo.GetWi(wiId);
                // A work item whose flag forbids returning raises error 35520 with the
                // repository's description; nothing has been opened yet at that point.
                if (!oWi.CanReturn)
                {
                    ThrowError(35520, m_oPiRepo.ErrDescription);
                }

                // The picture-deletion transaction is started before the database transaction, and
                // its result later decides whether TransSave and CommitTransOfDel_ run.
                transInDAO = _BeginTransOfDelRc();
                BeginTrans(ref doTrans);

                string prevWiIds = "";
                string delRcIds = "";
                string dealedWis = "";

                // The recursive helper fills prevWiIds with the task returned to, delIds with
                // removed work items, and delRcIds with removed records; it starts with an empty
                // list of already-handled items.
                _BackWorkItem(wiId, oWi.ReturnType, ref prevWiIds, ref delIds, ref delRcIds, ref saveResult, ref dealedWis, kk, formFile);

                backWi = prevWiIds;

                // When the task keeps its data on return, the current form data is saved against
                // the previous work item, using this task's id to choose the fields cleared on
                // return.
                if (oWi.SaveRetData)
                {
                    _saveDataByReturnWi(rtId,rcId,kk, prevWiIds, oWi.TId);
                }

                //日志
                DBHelper.LogAction(m_oDba, m_oConnState, GetErrMsg(35529), GetErrMsg(35530, wiId + ":" + oWi.Desc),
                    rtId, rcId, wiId, CESEnum_LogType.UserOperation);
                // Only when work items were deleted are their ids released for reuse and their
                // pending short messages and mails removed, inside the same transaction.
                if (!string.IsNullOrEmpty(delIds))
                {
                    //重用任务ｉｄ
                    ESStdAutoIdRepo oAutoIdRepo = new ESStdAutoIdRepo();
                    oAutoIdRepo.JoinTrans(this);
                    oAutoIdRepo.FreeUsed_(m_oDba, "", delIds);

                    //删除消息与邮件
                    _DelSmAndMail(delIds, m_oDba);
                }

                //to发短信	//to发邮件	//to通知新界面//以目标情况
                if (!string.IsNullOrEmpty(prevWiIds))
                {
                    // prevWiIds is used as a single work-item id here, namely the task the item
                    // was returned to.
                    oWi = m_oPiRepo.GetWi(prevWiIds);
                    cWorkflowRepo wfTemp = new cWorkflowRepo();
                    wfTemp.Connect(m_oDba);
                    cWfTask wft = wfTemp.GetOneTask(oWi.TId, true);
                    // Recipients are read only if at least one notification channel is enabled on
                    // the target task.
                    if (wft.IfSendSms || wft.IfSendEmail || wft.IfSendNews || wft.IfSendWxAndDing)
                    {
                        string userIds = "";
                        string sql = " select UserId from ES_WiTodo_Done where WiId=?";
                        CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
                        DBHelper.SetCol(ref oParams, "WiId", prevWiIds, CLDBCommon.ESDataTypes.dbString, false, null, false, -1);
                        CLDBCommon.IESRecordset rs = m_oDba.ExecQuery(sql, oParams);
                        using (rs)
                        {
                            while (!rs.eof)
                            {
                                Pubfunc.f_appItemToList(rs.get_fieldsInt("UserId").ToString(), ref userIds);
                                rs.MoveNext();
                            }
                        }
                        oWi.TodoUserIds = userIds;
                        // The notice is raised with the wfBack source type, so receivers can tell
                        // a returned task apart from a normal forward one.
                        m_oPiRepo._CreateWi_Notice(m_oOpUser, wft, ref oWi, kk, oWi.Desc, null, null, null, null,
                            CESEnum_ImQSourceType.wfBack);
                    }
                }
                _URule_setLock(m_hURules);
                //没有提交不保存图片
                m_oESPic.GetFilesWaitingDel_(delRcIds, false);

                // Notification, picture saving and the engine notice all run only after a
                // successful commit; a failed commit returns false with no side effects outside
                // the database.
                bool result = CommitTrans(ref doTrans);
                if (result)
                {
                    if (transInDAO)
                    {
                        //打回时的图片附件处理
                        m_oESPic.TransSave();
                        m_oESPic.CommitTransOfDel_();
                    }

                    cIMA.SendMsgNotify(st, CESEnum_IMesop.esopUntreadWi);
                        //这里再通知流转引擎一下，原因是有些流转任务触发事件不在主线程中，不会被主线程引擎捕获到

                        if (!dba.inTrans)
                    {
                        // The engine is notified only when no outer transaction is still open,
                        // with both the deleted ids and the target id as affected work items; with
                        // no deletions the list starts with a comma.
                        NotifyFW(prevWiIds, "" , delIds + "," + prevWiIds);

                    }
                }


                return result;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.BackWorkItem: " + e.Message, CESEnum_ErrType.Customed);
                // Rollback only acts when this call opened the transaction, as tracked by doTrans.
                RollbackTrans(ref doTrans);
                return false;
            }
            finally
            {
                EndTrans(doTrans);
            }
        }


        /// <summary> 打回具体工作，不断的进行数据回退。
        /// <para>节点2记录被修改，要打回原始节点1之后再重新出发节点2.在节点1点击提交重新出发.savecasedataCommon中会save下undo记录，所以这里要
        ///         执行reset，要以删除的方式处理，不然，开始保存的undo，会在重新提交的过程中被保存。注意事项：
        ///         1、不能删除内容，审计，但是要reset，delete的方式，因为下次提交要保存undo
        ///         2、可以删除RepCase，wiAuditFw
        /// </para></summary>
        /// <param name="returnType">如果是反回到制单，要继续向前打回</param>
        /// <param name="wiId">反回任务的Id</param>
        /// <param name="prevWiId">【输出】上一个任务ID</param>
        /// <param name="delIds">删除的任务</param>
        /// <param name="delRcIds">删除的记录</param>
        /// <param name="saveResult">记录要删除的文件</param>
        private void _BackWorkItem(string wiId,
            CESEnum_wfTaskReturnType returnType, ref string prevWiId, ref string delIds, ref string delRcIds,
            ref cSaveResult saveResult, ref string dealedWis, string kk = "", string formFile = "")

        {
            #region 可reset的情况，即审计记录wiAuditFw. 情况1：一般的打回情况，回复到上个节点；情况2：按指定节点打回，若指定节点不是（上个节点，本节点还指定节点，指定节点任意）则回滚到上一个节点。
            // CanBack_ fills these locals: the previous work item, the loaded work items, the ids
            // that were run after it and must be reset, and, for returns to a chosen node, the
            // items in step below that node.
            string sPrevWiId = "";
            cWorkItems oWis = new cWorkItems();
            string sResetWiIds = "";
            string step = "";

            // It also receives dealedWis, the items already undone in earlier recursive rounds, so
            // they are not processed twice.
            if (!m_oPiRepo.CanBack_(wiId, returnType, ref sPrevWiId, ref oWis, ref sResetWiIds, delIds, ref step, dealedWis))
            {
                ThrowError(35520, m_oPiRepo.ErrDescription);
            }

            //1 返回者reset
            cWorkItem oWi = oWis.Item(wiId);
            // The returning item's own rules for this template and task are applied, with delIds
            // and saveResult collecting what those rules remove.
            if (oWi != null)
            {

                string rtId = oWi.RtId;
                string rcId = oWi.RcId;
                int wftid = oWi.TId;
                string wftName = oWi.TName;

                cRules oRules = _GetURulesTobeExecute(rtId, 8.ToString(), oWi.TId);
                
                _URuleApply(oRules, rtId, rcId, ref delIds, ref saveResult, kk, m_oOpUser.UserId, wftid, wftName, false, true, Enum_DataIn.eDataInServerDB, formFile);

            }


            // 2｜所有被执行过的下一个节点reset
            if (!string.IsNullOrEmpty(sResetWiIds))
            {
                // Every later item is undone except the target itself, which is undone separately
                // below with extra flags.
                string[] aResets = sResetWiIds.Split(',');
                for (int i = 0; i < aResets.Length; i++)
                {
                    string workitem = aResets[i];
                    if (workitem != sPrevWiId)
                    {
                        _Undo(workitem, ref delIds, ref delRcIds, ref oWis, ref saveResult);
                    }
                }

            }

            //3.指定节点的下级reset
            if (!string.IsNullOrEmpty(step))
            {
                // Items undone under a chosen node are added to dealedWis, which is passed into
                // CanBack_ on the next recursive round.
                string[] adealedWis = step.Split(',');
                for (int i = 0; i < adealedWis.Length; i++)
                {
                    string _wiId = adealedWis[i];
                    _Undo(_wiId, ref delIds, ref delRcIds, ref oWis, ref saveResult);
                    Pubfunc.f_appItemToList(_wiId, ref dealedWis);
                }
            }

            //4|退回到上一个节点
            if (string.IsNullOrEmpty(sPrevWiId))
            { return; }
            // The target item is undone with the extra flags set, unlike the plain resets above.
            _Undo(sPrevWiId, ref delIds, ref delRcIds, ref oWis, ref saveResult, true, true, true, kk);

            // For backToStarter the return repeats from the target. For example, returning C in
            // A→B→C: round one undoes B and recurses with B, round two undoes A and recurses with
            // A, round three finds no previous item and returns. Round two then writes A into
            // round one's sPrevWiId, so the caller finally gets A. formFile is not passed on in
            // the recursive call.
            if (returnType == CESEnum_wfTaskReturnType.backToStarter)
            {


                //4.1 未返回到起点，那么重新走一次递归
                wiId = sPrevWiId;
                _BackWorkItem(wiId, returnType, ref sPrevWiId, ref delIds, ref delRcIds, ref saveResult, ref dealedWis, kk);
            }
            prevWiId = sPrevWiId;
            #endregion
        }


        /// <summary>
        /// Sets m_oTabs and the fill properties for the template and task, so later steps in the
        /// same call see this template's tables.
        /// </summary>
        private void _saveDataByReturnWi(string rtId, string rcId, string kk, string lstWiId,int wftId=0)
        {
            
            //准备
            m_oTabs = _Case_GetTabs_(rtId);

            case_FillPropFromLocal_(rtId, wftId);


            bool doPic = false;
            bool doLink = false;
            bool isOperation = false;
            // The helper decides whether pictures, links or both need saving; only fields the user
            // has authority on are written.
            _PrepareForSavePic(ref doPic, ref doLink, ref isOperation);


            Dictionary<string, string> oFlds2Doc = new Dictionary<string, string>();
            if (doPic || doLink)
            {
                string updateFlds = m_oFillProp.fldsHasAuth;
                if (doPic)
                    m_oESPic.SaveIntoDB_(CESEnum_PicOrLink.ePic, kk, rtId, rcId, updateFlds, m_oTabs,ref oFlds2Doc);
                if (doLink)
                    m_oESPic.SaveIntoDB_(CESEnum_PicOrLink.eLink, kk, rtId, rcId, updateFlds, m_oTabs, ref oFlds2Doc);
            }

            //表记录依次保存

            cWorkflowRepo wf = new cWorkflowRepo();
            wf.Connect(m_oDba);
            // The workflow supplies the fields to clear when this task is returned, and each
            // created table is saved with them against the previous work item lstWiId.
            string SelectFlds_ClearAtBack_ = wf.SelectFlds_ClearAtBack_(wftId, rtId);

            foreach (ESRtTable oTab in m_oTabs)
            {
                if (oTab.Created)
                {
                    _SaveTable(oTab, kk, rcId, false, lstWiId, false, SelectFlds_ClearAtBack_,oFlds2Doc);
                }
            }
        }



        /// <summary>
        /// 批量打回任务
        /// </summary>
        /// 
        /// <param name="saveResult">输出附近处理情况</param>
        /// <param name="wiIds">要打回任务Id，逗号分隔多个，与rcIds顺序一致</param>
        /// <param name="datas">要打回的数据</param>
        /// <param name="rcIds">要打回的库中记录ids</param>
        /// <returns></returns>
        public bool BatchBackWorkItem(string rtId, string wiIds, string datas, string rcIds,
            ref string delIds, ref cSaveResult saveResult, int userId = 0)
        {
            // Template caches, fill properties and local tables are prepared once from the first
            // work item, so every item in the batch is treated as belonging to that item's task.
            _InitVariables();
            _InitAboutRuleNewCase();
            _ConnectRA();
            ClearErr();
            //没有传送任务执行人id时，使用Operator中的Id
            int opUserId = userId;
            // A userId of 0 means none was given, and the operator's own id is used.
            if (opUserId == 0)
            { opUserId = m_oOpUser.UserId; }
            bool doTrans = false;
            try
            {
                BeginTrans(ref doTrans);
                string[] aWiIds = wiIds.Split(',');
                // wiIds and rcIds are matched by position; if rcIds has fewer entries, aRcIds[i]
                // throws and the catch returns false.
                string[] aRcIds = rcIds.Split(',');

                //测试rtId，缓存
                cTmpRepo oTmpRepo = new cTmpRepo();
                oTmpRepo.Connect(m_oConnState, "", "");
                oTmpRepo.RefreshTmp_(m_oSqliteDB, rtId);
                //所需打回格式和任务id，获取工作流类
                cWorkItemRepo oWiRepo = new cWorkItemRepo();
                oWiRepo.Connect(m_oDba);
                // Only the first work item is loaded, and its task id and name are used for the
                // whole batch.
                cWorkItem oWi = oWiRepo._GetOne(aWiIds[0]);
                if (oWi == null)
                { ThrowError(oWiRepo.ErrInfo); }
                int wfTId = oWi.TId;
                string wfName = oWi.TName;

                caseFillProp(rtId, opUserId, wfTId);
                m_oSqliteDB.CreateLocalTable_();
                m_oTabs = _Case_GetTabs_(rtId);

                // infos holds the per-field initial values for fields the user may edit; supplied
                // values are matched against it below.
                List<CESType_FldInitOnNewCase> infos = case_InitData_getRs(rtId, m_oFillProp.fldsHasAuth, true);
                Dictionary<int, string> keyVals = new Dictionary<int, string>();
                //(1)先插入数据
                if (!string.IsNullOrEmpty(datas))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // datas is an XML document whose child elements carry an Id attribute and a
                    // value attribute v.
                    xmlDoc.LoadXml(datas);
                    XmlElement xmlRoot = xmlDoc.DocumentElement;
                    int oneId = 0;
                    string oneValue = "";
                    foreach (XmlElement oneNode in xmlRoot.ChildNodes)
                    {
                        oneId = Pubfunc.getNodeAttr(oneNode, "Id", 0);
                        // Only the first element for a field id counts; later duplicates are
                        // ignored.
                        if (keyVals.ContainsKey(oneId)) { continue; }
                        oneValue = Pubfunc.getNodeAttr(oneNode, "v", "");
                        keyVals.Add(oneId, oneValue);

                        // The matching entry is removed from infos, so each field id ends up in
                        // either keyVals or infos, never both.
                        for (int i = infos.Count - 1; i >= 0; i--)
                        {
                            if (infos[i].rtfId == oneId)
                            {
                                infos.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
                string wiId = "";
                string rcId = "";
                string tableName = "";
                cESParams paras = new cESParams();
                for (int i = 0; i < aWiIds.Length; i++)
                {
                    wiId = aWiIds[i];
                    // Each work item's local data is staged under a table name equal to its own
                    // work-item id.
                    tableName = wiId;
                    rcId = aRcIds[i];
                    _CreateLocalData(tableName, rtId, rcId, wiId, opUserId, keyVals, infos, false);
                }
                //(2)实际的打回操作
                string delWiIds = "";
                string delRcIds = "";
                string delId = "";
                for (int i = 0; i < aWiIds.Length; i++)
                {
                    delId = "";
                    // The work-item id is passed as the kk argument, and the backWi output is
                    // collected in delRcIds, then added to delWiIds below.
                    BackWorkItem(aWiIds[i], ref delId, aRcIds[i], rtId, aWiIds[i], ref delRcIds, ref saveResult, true);
                    // The error state is checked after the call, because its boolean result is not
                    // kept.
                    if (m_err.ErrNumber != 0)
                    {
                        return false;
                    }
                    Pubfunc.f_appItemToList(delId, ref delIds);
                    Pubfunc.f_appItemToList(delRcIds, ref delWiIds);
                    // After each return the record is checked in, and then queued for sync
                    // together with the full datas string and the batch's task id.
                    if (!CheckIn(aRcIds[i], aWiIds[i]))
                        return false;
                    //直接附加到同步队列
                    InsertSyncQueue(CESEnum_SyncQueueOp.Bak, st.db, rtId, aRcIds[i], aWiIds[i], datas, "", false, wfTId);
                }
                bool result = CommitTrans(ref doTrans);
                // The engine is notified after the commit, whatever its result, with the deleted
                // ids and the returned-to items.
                NotifyFW(delWiIds, "", delIds + "," + delWiIds );

                return result;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.BatchBackWorkItem: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref doTrans);
                return false;
            }
            finally
            {
                EndTrans(doTrans);
                //清数据集
                try
                {
                    // The local T-prefixed tables for the template are always dropped. Any error
                    // here, including m_oTabs never having been set because an earlier step threw,
                    // is swallowed so cleanup cannot hide the result.
                    foreach (ESRtTable oTab in m_oTabs)
                    {
                        m_oDba2Local.DeleteTable("T" + oTab.Id.ToString(), new CLDBCommon.cESParams());
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 移除工作流
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns>True 成功；False 失败</returns>
        public bool RemoveWf(string rtId)
        {
            bool doTrans = false;
            ClearErr();
            try
            {

                //无权限和开启判断，调用时已经判断
                cWorkflowRepo wfRepo = new cWorkflowRepo();

                
                // The repository joins this object's transaction before it is opened, so the
                // deletion and any follow-up changes commit or roll back together.
                wfRepo.JoinTrans(this);
                BeginTrans(ref doTrans);

                bool reset = false;
                if (!wfRepo.Delete_(rtId, ref reset))
                { ThrowError(wfRepo.ErrInfo); }
                // Only when the deletion reports a reset is the template version raised and the
                // workflow cleared from report cases; raising the version stops clients from
                // reusing a cached template.
                if(reset)
                {
                    //防止缓存，工作流发生变化时模板版本也跟着变化
                    cTmpRepo otpl = new cTmpRepo();
                    otpl.JoinTrans(this);
                    otpl.IncrementVer(rtId);

                    cRepCaseRepo oRep = new cRepCaseRepo();
                    oRep.JoinTrans(this);
                    oRep.ClearWf(rtId);
                }
                return CommitTrans(ref doTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.RemoveWf: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref doTrans);
                return false;
            }
            finally
            {
                EndTrans(doTrans);
            }
        }



        //释放任务给其他人处理
        /// <summary>
        /// 释放任务
        /// </summary>
        /// <param name="wiId"></param>
        /// <returns></returns>
        public bool ReleaseWorkItem(string wiId)
        {
            bool doTrans = false;
            ClearErr();
            try
            {
                BeginTrans(ref doTrans);
                // The repository's error is raised again so that the catch records it through
                // SetErr(e).
                if (!m_oPiRepo.ReleaseWorkItem_(wiId)) { ThrowError( m_oPiRepo.ErrInfo); }
                return CommitTrans(ref doTrans);
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                EndTrans(doTrans);
            }
        }


        /// <summary>
        /// 重新解析时刷新表格
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public bool refreshTmpTable(string rtId, bool checkVersion = false)
        {
            try
            {
                ClearErr();
                //检查模板是否变更且最新
                if (checkVersion)
                {
                    bool change = false;
                    int newVer = 0;
                    m_oSqliteDB.CheckTmpChange_ (rtId, ref change, ref newVer);
                    if (change)
                    {
                        m_oSqliteDB.TmpTableDef2Local(rtId, newVer, change);
                    }
                    
                }
                else
                {
                    m_oSqliteDB.TmpTableDef2Local(rtId, -1, true);
                }
              
                return true;
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, becomes the error message here
                // and in refreshTmpTableWithMap.
                SetErr(e.ToString(), CESEnum_ErrType.Customed);
                return false;
            }

        }

        //模版往下游模版转换时刷新关联的下游模版表格设计
        public bool refreshTmpTableWithMap(string rtId)
        {
            try
            {
                ClearErr();

                // The subquery finds the objects this template takes part in through field-map
                // references; the outer query returns the other templates tied to those same
                // objects, excluding this one.
                string sql = @"select distinct rtId from es_v_dataref where objId in 
					(select distinct objId from es_v_dataref where objType=? and refType=? and rtId=?)
					 and objType=? and refType=? and rtId<>?";
                CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
                // The placeholders are positional, so the six parameters are added in SQL order,
                // with the type, ref type and template id repeated for the second half.
                DBHelper.SetCol(ref oParams, "objType", (int)ESEnum_ObjType.Rt, CLDBCommon.ESDataTypes.dbInt, false, null, false, -1);
                DBHelper.SetCol(ref oParams, "refType", (int)ESEnum_DataRefType.FieldMap, CLDBCommon.ESDataTypes.dbInt, false, null, false, -1);
                DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.dbString, false, null, false, -1);
                DBHelper.SetCol(ref oParams, "objType", (int)ESEnum_ObjType.Rt, CLDBCommon.ESDataTypes.dbInt, false, null, false, -1);
                DBHelper.SetCol(ref oParams, "refType", (int)ESEnum_DataRefType.FieldMap, CLDBCommon.ESDataTypes.dbInt, false, null, false, -1);
                DBHelper.SetCol(ref oParams, "rtId", rtId, CLDBCommon.ESDataTypes.dbString, false, null, false, -1);
                CLDBCommon.IESRecordset rs = null;
                rs = m_oDba.ExecQuery(sql, oParams);
                string downRtId = "";
                while (!rs.eof)
                {
                    downRtId = rs.get_fieldsText("rtId");

                    if (!string.IsNullOrEmpty(downRtId))
                    {
                        // Each linked template is refreshed with a forced rebuild; each call's own
                        // result is not checked, so this method returns true once the loop
                        // finishes.
                        refreshTmpTable(downRtId);
                    }  

                    rs.MoveNext();
                }



                return true;
            }
            catch (Exception e)
            {
                SetErr(e.ToString(), CESEnum_ErrType.Customed);
                return false;
            }

        }
    }
