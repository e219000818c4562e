/*
 * Copies the workflow definition of one process into another. For each source task not marked
 * deleted, it builds a new task, copies its general settings, authorisation, deadline, data
 * transfers and notices, and adds it to the target; it then copies the links and the SelfAcl
 * value. Field references in auth field scopes, deadline fields and notice tokens are checked
 * against the new task's Flds and dropped when absent, and InitWftFlds is called on each new task
 * before those checks run. Everything runs inside CopyTasks, which turns any exception into an
 * error message and a false result.
 */
using ESBasic;
using ESBasic.Loggers;



using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EsWeb.Models
{
 	public  class WorkFlowCopy
	{
        #region 给方面调用的函数
        /// <summary>
        /// Shared resource manager used to look up the localized text appended to error messages.
        /// </summary>
        protected static System.Resources.ResourceManager mRm = Resources.res.ResourceManager;

        /// <summary>
        /// 复制流程定义信息
        /// </summary>
        public static bool CopyTasks(cWorkflowRepo m_oRepo, cWorkflow procf, ref cWorkflow proct, ref string errMsg)
        {
            // Any exception from the copy steps or the repository lands in the catch below; tasks
            // already added to proct stay there, so a false result can leave a partly filled
            // target.
            try
            {
                for (int i = 0; i < procf.Tasks.Count; i++)
                {
                    cWfTask taskf = procf.Tasks[i];
                    if (taskf.IfDel)
                        continue;

                    cWfTask taskt = new cWfTask();
                    // CopyGeneral runs first, so the new task already carries the target RtId and
                    // PId 0 when InitWftFlds is called; the auth, deadline and notice copies that
                    // follow match field ids against taskt.Flds.
                    CopyGeneral(taskf, taskt, proct.RtId);
                    m_oRepo.InitWftFlds(ref taskt);                                    
                    CopyAuth(ref taskf, ref taskt);

                    CopyDeadLine(ref taskf, taskt);
                    CopyDataTrans(ref taskf, ref taskt);
                    CopyNotice(ref taskf, ref taskt);

                    proct.AddTask(taskt);                                                                                 
                }

                // Links are copied once, after all tasks have been added.
                cWfLinks linksf = procf.Links;
                cWfLinks linkst = proct.Links;
                CopyLinks(ref linksf, ref linkst);  
        
                proct.SelfAcl = procf.SelfAcl;

                return true;
            }
            catch (Exception ex)
            {
                // errMsg is written only on failure: the exception message, then " -- ", then the
                // R84113 resource text.
                errMsg = ex.Message + " -- " + mRm.GetString("R84113");
                return false;
            }

        }

        #endregion

        #region copy基本属性

        /// <summary>
        /// Copies the task's own settings field by field; only RtId and PId are not taken from the
        /// source, since RtId becomes the target process id and PId is reset to 0.
        /// </summary>
        private static void CopyGeneral(cWfTask taskf, cWfTask taskt, string rtId)
        {
            taskt.TName = taskf.TName;
            taskt.ShapeName = taskf.ShapeName;
            taskt.TType = taskf.TType;
            taskt.TDesc = taskf.TDesc;
            taskt.Flag = taskf.Flag;
            taskt.PIdNew = taskf.PIdNew;
            taskt.IfReadOnly = taskf.IfReadOnly;
            taskt.RtIdNew = taskf.RtIdNew;
            taskt.ReturnType = taskf.ReturnType;
            taskt.TIdNew = taskf.TIdNew;
            taskt.IfJointData = taskf.IfJointData;
            taskt.IfDel = taskf.IfDel;
            taskt.SaveCaption = taskf.SaveCaption;
            taskt.SavePrompt = taskf.SavePrompt;
            taskt.QuickOpen = taskf.QuickOpen;
            taskt.CommitByData = taskf.CommitByData;
            taskt.LogoutAfterCommit = taskf.LogoutAfterCommit;
            taskt.SaveRetData = taskf.SaveRetData;
            taskt.BackData = taskf.BackData;
            taskt.NoTempSave = taskf.NoTempSave;
            taskt.PrtEnabled = taskf.PrtEnabled;
            taskt.CanBatchDealWi = taskf.CanBatchDealWi;
            taskt.PrtReadEnabled = taskf.PrtReadEnabled;

            taskt.RtId = rtId;
            taskt.PId = 0;
            taskt.TType = taskf.TType;
            
        }

        #endregion

        #region 授权信息

        /// <summary>
        /// 两个流程是兼容的, 所以复制环节授权信息只需要确保字段条件存在即可.
        /// </summary>
        public static void CopyAuth(ref cWfTask taskf, ref cWfTask taskt)
        {
            // Role, Actor and User scopes are copied unchanged. A Fld scope keeps only the field ids
            // present in taskt.Flds and is dropped when none remain. For FillerOnly, only AuthType
            // and ExceptCom are copied.
            cWftAuth auth = taskt.Auth;
            cWftAuth authf = taskf.Auth;
                        
            auth.AuthType = authf.AuthType;
            auth.ExceptCom = authf.ExceptCom;

            if (authf.AuthType != CESEnum_wfAuthType.FillerOnly)//是自由流程
            {
                string strRtfId = "";
                // Scopes are appended to taskt's existing auth.Scopes list in source order; the
                // target list is not cleared first.
                for (int iScope = 0; iScope < authf.Scopes.Count; iScope++)
                {
                    bool bAddThis = true;

                    CESType_wftAuthScope scopeF = authf.Scopes.Item(iScope);
                    CESType_wftAuthScope scope = new CESType_wftAuthScope();
                    scope.ScopeType = scopeF.ScopeType;
                    switch (scope.ScopeType)
                    {
                        case CESEnum_wfScopeType.Role:
                            scope.RoleDisp = scopeF.RoleDisp;
                            break;
                        case CESEnum_wfScopeType.Actor:
                            scope.ActorType = scopeF.ActorType;
                            scope.RoleDisp = "";
                            break;
                        case CESEnum_wfScopeType.User:
                            scope.UserIds = scopeF.UserIds;
                            break;
                        case CESEnum_wfScopeType.Fld:
                            // Worked example: source RtfIds "5,7,9" with target fields 7, 9 and 11
                            // builds ",7,9", and Substring(1) trims the leading comma to "7,9";
                            // the result follows the order of taskt.Flds, and matching compares
                            // the exact strings produced by Split(',').
                            string[] sz = scopeF.RtfIds.Split(',');
                            strRtfId = "";
                            for (int iFld = 0; iFld < taskt.Flds.Count; iFld++ )
                            {
                                
                                if (sz.Contains(taskt.Flds[iFld].RtfId.ToString()))
                                {
                                    strRtfId += "," + taskt.Flds.Item(iFld).RtfId.ToString();
                                }
                            }

                            if (string.IsNullOrEmpty(strRtfId))
                            {
                                bAddThis = false;
                            }
                            else
                            {
                                scope.RtfIds = strRtfId.Substring(1);
                                scope.RtfMeaning = scopeF.RtfMeaning;
                                scope.RoleDisp = "";
                                scope.ActorType = CESEnum_wftActorType.NotActor;
                            }
                            break;                        
                    }//switch

                    // Relation is copied for every scope type, including a field scope that is
                    // then dropped.
                    scope.Relation = scopeF.Relation;
                                        
                    if (bAddThis)
                    {
                        auth.Scopes.Add(scope);                        
                    }

                    auth.Roles = authf.Roles;
                    
                }//循环加素

            }
            
        }


        #endregion

        #region 期限信息

        /// <summary>
        /// Fills the target's existing DLType object according to the deadline kind: Dl_Td copies
        /// TdUnit and TdNum, Dl_Tm copies DlTime, Dl_Td_Tm copies those plus DlDay and DlWk, and
        /// Dl_Fld copies a field id; any other kind copies only the kind itself.
        /// </summary>
        private static void CopyDeadLine(ref cWfTask taskf, cWfTask taskt)
        {
            CESType_wftDeadLine dlf = taskf.DLType;
            CESType_wftDeadLine dl = taskt.DLType;

            bool ifDlFld = false;//用来判断 in taskt 中是否已经存在」期限字段」

            dl.IfDeadLine = dlf.IfDeadLine;
            switch (dl.IfDeadLine)
            {
                case CESEnum_wfdlType.Dl_Td:
                    dl.TdUnit = dlf.TdUnit;
                    dl.TdNum = dlf.TdNum;
                    break;
                case CESEnum_wfdlType.Dl_Tm:
                    dl.DlTime = dlf.DlTime;
                    break;
                case CESEnum_wfdlType.Dl_Td_Tm:
                    dl.TdUnit = dlf.TdUnit;
                    dl.TdNum = dlf.TdNum;
                    dl.DlTime = dlf.DlTime;
                    dl.DlDay = dlf.DlDay;
                    dl.DlWk = dlf.DlWk;
                    break;
                // Example: DlRtfId 12 with target fields 3 and 8 leaves ifDlFld false, so the kind
                // falls back to NoDl; a match copies the id and keeps Dl_Fld.
                case CESEnum_wfdlType.Dl_Fld:
                    //要判断期限字段在taskt flds 中是否存在
                    for (int i = 0; i < taskt.Flds.Count; i++)
                    {
                        if (dlf.DlRtfId == taskt.Flds.Item(i).RtfId)
                        {
                            dl.DlRtfId = dlf.DlRtfId;
                            ifDlFld = true;
                        }
                    }

                    //若 in taskt 中不存在 置为无期限
                    if (!ifDlFld)
                    {
                        dl.IfDeadLine = CESEnum_wfdlType.NoDl;
                    }
                    break;
            }

            // The reminder manner is always set to NoRmd on the copy, while the reminder unit and
            // count are still taken from the source.
            dl.IfRemind = CESEnum_wfrmdManner.NoRmd;
            dl.ReUnit = dlf.ReUnit;//提醒单位
            dl.RmdNum = dlf.RmdNum;//提醒数量

            dl.AutoCommit = dlf.AutoCommit;

        }

        #endregion

        #region 数据操作

        /// <summary>
        /// 复制环节的数据传递
        /// </summary>
        private static void CopyDataTrans(ref cWfTask taskf, ref cWfTask taskt)
        {
            // Every data transfer entry is copied without checking its field ids against
            // taskt.Flds, and is appended after any entries taskt already has.
            for (int i = 0; i < taskf.DataTrans.Count; i++)
            {
                CESType_wftDataTran dataF = taskf.DataTrans.Item(i);

                //加新的
                CESType_wftDataTran dataT = new CESType_wftDataTran();

                dataT.RtfNameFrom = dataF.RtfNameFrom;
                dataT.DtNameFrom = dataF.DtNameFrom;
                dataT.RtfIdFrom = dataF.RtfIdFrom;
                dataT.DtName = dataF.DtName;
                dataT.RtfNameTo = dataF.RtfNameTo;
                dataT.RtfIdTo = dataF.RtfIdTo;
                dataT.IfIndex = dataF.IfIndex;
                
                taskt.DataTrans.Add(dataT);
            }

        }

        #endregion

        #region 通知

        /// <summary>
        /// For each source notice, copies type and title, then removes from the notice body every
        /// field token T&lt;RttId&gt;.F&lt;RtfId&gt; whose field is in taskf.Flds but missing from
        /// taskt.Flds.
        /// </summary>
        public static void CopyNotice(ref cWfTask taskf, ref cWfTask taskt)
        {
            for (int i = 0; i < taskf.Notices.Count; i++)
            {
                CESType_wftNotice ntfF = taskf.Notices.Item(i);
                
                //加新的                
                CESType_wftNotice ntf = new CESType_wftNotice();
                ntf.NoticeType = ntfF.NoticeType;
                ntf.NoticeTitle = ntfF.NoticeTitle;
                

                //处理通知内容字符串                                               
                for (int j = 0; j < taskf.Flds.Count; j++)
                {
                    // A source field counts as present when any target field has the same RtfId;
                    // the inner loop keeps scanning after a match.
                    bool bExist = false;
                    CESType_wftFld fldF = taskf.Flds.Item(j);
                    for (int iT = 0; iT < taskt.Flds.Count; iT++)
                    {
                        CESType_wftFld fldT = taskt.Flds.Item(iT);
                        if (fldF.RtfId == fldT.RtfId)
                        {
                            bExist = true;
                        }
                    }

                    if (!bExist)
                    {
                        // Example: RttId 4 and RtfId 12 give "T4.F12"; Regex.Escape makes the dot
                        // literal, the (?!\d) lookahead keeps it from matching inside "T4.F123",
                        // and each match is deleted with no replacement text.
                        string str = "T" + fldF.RttId.ToString() + ".F" + fldF.RtfId.ToString();
                        ntfF.NoticeSpec = Regex.Replace(ntfF.NoticeSpec, Regex.Escape(str) + @"(?!\d)", "");
                        ntfF.NoticeTitle = Regex.Replace(ntfF.NoticeTitle, Regex.Escape(str) + @"(?!\d)", "");
                    }


                }//for

                // The body is taken only after all missing-field tokens have been removed.
                ntf.NoticeSpec = ntfF.NoticeSpec;
                taskt.Notices.Add(ntf);
            }
        }

        #endregion

        #region CopyLinks

        /// <summary>
        /// Appends a fresh cWfLink for each source link, copying the join settings, description,
        /// shape name, both task names and the condition fields; links refer to tasks by name
        /// rather than by id.
        /// </summary>
        private static void CopyLinks(ref cWfLinks linksf, ref cWfLinks linkst)
        {
            for (int i = 0; i < linksf.Count; i++)
            {
                cWfLink p = new cWfLink();

                cWfLink ss = linksf.Item(i);
                p.JointNum = ss.JointNum;
                p.JointNumType = ss.JointNumType;
                p.JointType = ss.JointType;
                p.LinkDesc = ss.LinkDesc;
                p.ShapeName = ss.ShapeName;
                p.ToTaskName = ss.ToTaskName;
                p.FromTaskName = ss.FromTaskName;
                p.ExpDesc = ss.ExpDesc;
                p.ExpSpec = ss.ExpSpec;
                p.HasExp = ss.HasExp;

                linkst.Add(p);

            }

        }

        #endregion

	}
}
