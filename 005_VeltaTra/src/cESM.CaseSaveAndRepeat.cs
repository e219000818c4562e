/*
 * Saves a filled-in case and repeats a work item. _CaseSave locks the work item, checks auto
 * numbers, stores picture and link data, then writes every created table through _SaveTable. It
 * then computes the index, stores the case record, commits workflow data, applies rules and locks,
 * queues a sync entry and logs the action. _SaveTable takes rows either from the local recordset
 * filtered by kk or, when a per-session table "S<sesId>_T<tableId>" exists, through
 * _SaveTable_CopyData. Both helpers must build that table name the same way. RepearWorkItem runs
 * inside its own transaction: it undoes a completed work item and then removes the case's first
 * work item and its table data.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;


/**
* @file ESMTrans.cs
* @brief ESM，ESM是Excel Server Manager的缩写
* @version 1.0.0
* @date 2016
*/
public partial class cESM : BaseDBOperator
{


    #region 业务单元

    #region 保存业务单元

    /**
     * @brief 实现业务单元创建(保存)功能
     * @param kk 填报时传过来的开窗时间字符串
     * @param rtId 模板标识
     * @param rcId 业务对象标识
     * @param result 出错信息
     * @param isNewCase 是否新建业务对象
     * @param wiId 工作项Id
     *
     * @param wftId 填报工作单项Id（来自列表界面时指定）
     * @param wftName 填报工作单项名称（来自列表界面时指定）

     * @param temporary 是否为临时保存
     * @param userId  用户标识
     * @param nextWfts 提交时使用。新指定的下一处理人的工作单项名称
     *                 nextWfts中，若需要为工作单项指定Group，则 wftName|GroupName;
     * @param wiReadOnly 指定工作项是否为只读,用于待提交时的续传
     * @return 成功返回 true,出错返回 false
     */
    private bool _CaseSave(string kk, string rtId, string rcId, ref cSaveResult result,
                            bool isNewCase = false, string wiId = "", int wftId = 0, string wftName = "", bool temporary = false, int userId = 0,
                            string nextWfts = "", bool wiReadOnly = false, bool hasPicFld = false, bool hasLinkFld = false, bool hasSepcialFld = false,
                            bool triggerByURule = false,
                            string piId = "", string formFile = "",
                            Enum_AutoCommitType autoCommitType = Enum_AutoCommitType.None)
    {
        // A zero user id means the current operator. All later calls, such as rule-agent setup,
        // the auto-number check and logging, receive a nonzero id.
        if (userId == 0)
            userId = m_oOpUser.UserId;

        // Loaded once and passed by ref to _SaveRc and CommitWorkItem_. For a new case it also
        // gives the starter name written into CurrentWiInfo_.
        CESType_Operator @operator = _getUserInfoById(userId);

        _ConnectRA();
        // The rule agent is set up with template, case, kk and the table list before any data is
        // saved. Later steps here read from it: GetIndexSpec_ and CurrentWiInfo_.
        m_oRuleAgent.InitForApp(rtId, userId, rcId, kk, wftName, m_oTabs);

        #region 锁定工作单项
        // The lock is taken only when both a work item template id and a work item id are given. A
        // save without wiId skips it.
        if (wftId != 0 && !string.IsNullOrEmpty(wiId))
        {
            cWorkItemRepo oRepo = new();

            oRepo.Connect(m_oDba);
            oRepo.LockWi_(wftId, wiId);
        }
        #endregion

        #region 检查自动编号是否可用

        // Runs only for a final save and not while SyncQueueImport is set. A false result ends the
        // save before any table is written, with the auto-number details left in result as that
        // call filled them.
        if (!temporary)
        {
            if (!SyncQueueImport)
            {
                if (!CreAutoIdBeforeSave(kk, rtId, wftId, rcId, wiId, ref result.fldsHasAutoId,
                    ref result.BigTableHasAutoId, "", userId))
                {
                    return false;
                }
            }


        }
        #endregion

        #region 主表的Pic,Link

        // Filled while pictures and links are saved, then handed to _SaveTable, which uses it to
        // resolve "(DownloadUrlToBeGenerated)" values. It stays empty when neither hasPicFld nor
        // hasLinkFld is set.
        Dictionary<string, string> noNameRela = new Dictionary<string, string>();
        if (hasPicFld)
        {
            var tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_oDba2Local);

            // Whether thumbnails are required is read per template from the local database
            // connection.
            var requireThumbnail = tmpRepo.CheckRequireThumbnail_(rtId);

            m_oESPic.SaveIntoDB_(CESEnum_PicOrLink.ePic, kk, rtId, rcId, m_oFillProp.fldsHasAuth, m_oTabs,
                ref noNameRela, isNewCase, requireThumbnail);
        }
        if (hasLinkFld)
            m_oESPic.SaveIntoDB_(CESEnum_PicOrLink.eLink, kk, rtId, rcId, m_oFillProp.fldsHasAuth, m_oTabs, ref noNameRela,
                isNewCase);

        // Special-field formatting for the case is written inside this object's transaction.
        if (hasSepcialFld)
        {
            var casRepo = new cRepCaseRepo();
            casRepo.JoinTrans(this);
            casRepo.case_setFormat_(kk, rcId, isNewCase);
        }
        #endregion

        #region 各表

        // Tables whose Created flag is false are skipped. clearAtBackFlds is passed empty, so
        // every non-virtual field is written.
        foreach (ESRtTable tab in m_oTabs)
        {
            if (tab.Created)
            {
                _SaveTable(tab, kk, rcId, isNewCase, wiId, temporary, "", noNameRela);
            }
        }
        #endregion

        #region 业务单元表
        // With a work item, the starter variable is reset each save. A new case uses the current
        // operator's UserName; an existing case reads its starter through m_oPiRepo.
        if (!string.IsNullOrEmpty(wiId))
        {
            m_oRuleAgent.CurrentWiInfo_.Clear();

            if (isNewCase)
                m_oRuleAgent.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_Starter, @operator.UserName);
            else
                m_oRuleAgent.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_Starter, m_oPiRepo.GetRcStarter(rcId));

        }
        #endregion

        #region 计算索引
        // The index text comes from the fill properties' IndexSpec. If any "<T" placeholder
        // survives, ThrowError is called and nothing further is stored.
        string strIndex = m_oRuleAgent.GetIndexSpec_(m_oFillProp.IndexSpec,
            ResourceExternal.LoadResString(53135, ""));
        if (strIndex.Contains("<T"))
            ThrowError("Error in cESM._CaseSave: " + ResourceExternal.ErrMsg(53136, Array.Empty<string>()));
        #endregion

        #region 存储业务对象表
        bool triggerRc = triggerByURule;
        // The last argument is 0 only for a new case saved temporarily. For example,
        // isNewCase=true with temporary=false passes 1. rcId is passed by ref, so all later steps
        // use the value _SaveRc leaves.
        _SaveRc(rtId, ref rcId, ref @operator, strIndex, triggerRc, wiId, isNewCase && temporary ? 0 : 1);
        #endregion

        // Set by CommitWorkItem_. It widens the new-case flag given to _URuleApply when the commit
        // created a new work item.
        bool createNewWi = false;

        #region 存储动态流程需要的其他数据

        //存储动态流程需要的其他数据
        //	包括
        //	存储 ricaserf，rtroleusers等表数据。
        //	更新 roleadmin等表
        //	存储数据文件到DBMS指定位置

        if (!string.IsNullOrEmpty(wiId))
        {
            bool _created = false;

            // Commits the work item with the computed index and next handlers. The returned prompt
            // and work item id lists go into result, and the IM notification kind is set to
            // submit.
            m_oPiRepo.CommitWorkItem_(@operator, rcId, kk, wiId, ref _created, ref createNewWi, ref result.sPrompt,
                ref result.OpenIds, ref result.newNormalWiIds, temporary, strIndex, autoCommitType, false, false, nextWfts, piId, wftId, rtId);

            m_iNotifyImServer = CESEnum_IMesop.esopSubmitWi;
        }
        #endregion

        #region 业务规则相关设置

        // Only a final save applies business rules. The cached repository and template are used
        // when present; otherwise a repository is joined to this transaction and the template is
        // read by m_sLocalDbKey.
        if (!temporary)
        {
            _URuleApply(ref result, rtId, rcId, kk, userId, wftId, wftName, false, true, false, isNewCase || createNewWi, null, formFile);

            var rtRepo = m_oRtRepo;
            if (rtRepo == null)
            {
                rtRepo = new();
                rtRepo.JoinTrans(this);
            }

            var rt = m_oRt;
            if (rt==null)
                rt = rtRepo.GetOne_Local(rtId, m_sLocalDbKey);

            // Each template flag is checked on its own, so several locks may be set for one save.
            // The flags map to lock kinds 0, 1 and 2.
            if (rt.IfLockByExp)
            {
                rtRepo.SetLock_Rt(rtId, 0, 5, rcId, wiId);
            }
            if (rt.IfLockDeleteByExp)
            {
                rtRepo.SetLock_Rt(rtId, 1, 5, rcId, wiId);
            }
            if (rt.IfHidByExp)
            {
                rtRepo.SetLock_Rt(rtId, 2, 5, rcId, wiId);
            }


            if (rt.HasNoticeExp)
            {
                ESTmpNoticeRepo tmpNoticeRepo = new();

                tmpNoticeRepo.JoinTrans(this);

                // Notice state for the case is updated only when the template has a notice
                // expression.
                tmpNoticeRepo.SetNoticeState_(rtId, rcId);
            }
        }
        #endregion

        #region 添加SyncQueue
        // The queue operation follows two choices. A new case without a work item is Add, and with
        // one is FstDo. An existing case without a work item is Upd, and with one is Do. Temporary
        // saves queue nothing.
        if (!temporary)
        {
            CESEnum_SyncQueueOp op;
            if (isNewCase)
            {
                if (string.IsNullOrEmpty(wiId))
                    op = CESEnum_SyncQueueOp.Add;
                else
                    op = CESEnum_SyncQueueOp.FstDo;
            }
            else
            {
                if (string.IsNullOrEmpty(wiId))
                    op = CESEnum_SyncQueueOp.Upd;
                else
                    op = CESEnum_SyncQueueOp.Do;
            }
            InsertSyncQueue(op, st.db, rtId, rcId, wiId, "", nextWfts, false, wftId, kk);
        }
        #endregion

        #region 日志
        // For a temporary save, message 53119 is logged with the index. For a final save, message
        // 53118 is replaced by 53141 when autoCommitType is None. With a node name the log reads
        // e.g. "msg, Approve, W1, IDX". When auto-committing, it gets the 53180 prefix.
        string strCptInfo = "", strCptInfo_log = "";
        if (temporary)
        {
            strCptInfo = GetErrMsg(53119, Array.Empty<string>());
            strCptInfo_log = strCptInfo + ", " + strIndex;
        }
        else
        {
            strCptInfo = GetErrMsg(53118, Array.Empty<string>());
            if (autoCommitType == Enum_AutoCommitType.None)
                strCptInfo = GetErrMsg(53141, Array.Empty<string>());
            if (string.IsNullOrEmpty(wftName))
                strCptInfo_log = strCptInfo + ", " + strIndex;
            else
                strCptInfo_log = strCptInfo + ", " + wftName + ", " + wiId + ", " + strIndex;

            if (autoCommitType != Enum_AutoCommitType.None)
                strCptInfo_log = ResourceExternal.LoadResString("53180", "(自动提交)") + strCptInfo_log;
        }
        DBHelper.LogAction(m_oDba, m_oConnState, strCptInfo, strCptInfo_log, rtId, rcId, wiId, CESEnum_LogType.UserOperation);
        #endregion

        return true;
    }

    /**
     * @brief 保存指定的业务数据表（富文本编辑相关的附件表、数组表不适用）
     * @param (EventHandlerHelper.ESRtTable) rtt 要操作的数据表模板
     * @param (string) kk DBKey
     * @param (string) rcId 业务对象ID
     * @param (bool) isNewCase 是否新建记录,为false时表示保存业务对象（强制保存）
     * @param (string) wiId 工作项ID，以此确定是否更新重复工作临时表的数据
     * @param (bool) temporary 是否为临时保存
     * @param (string) clearAtBackFlds 需要后台清空的字段p_fldId列表，以,分割
     * @param (Dictionary<string, string> noNameRela) 使用无名文件名与url生成的新url的对应关系替换原本表中的url

     + eg. 调用示例
     + ```c#
     +   _SaveTable(tTable,"E:/es/3d4e0fee","1018",false,"11989938")
     + ```
    */
    private void _SaveTable(ESRtTable rtt, string kk, string rcId, bool isNewCase = false,
        string wiId = "", bool temporary = false, string clearAtBackFlds = "",
        Dictionary<string, string> noNameRela = null)
    {

        // 先自动处理要操作的数据表是否存在,不存在则创建数据表
        bool IfExist = false;
        // Per-session table name. For example, sesId 12 and table Id 7 give "S12_T7".
        // _SaveTable_CopyData builds the same name and reads from it.
        var individualTabId = "S" + m_oConnState.loginInfo.sesId + "_T" + rtt.Id;
        #region 自动处理要操作的数据表是否存在,不存在则创建数据表
        // Simple tables are never checked, so IfExist stays false and their data always comes from
        // the local recordset. Cross tables are looked up as views, other styles as tables.
        if (rtt.Style != CESEnum_TabStyle.simple)
        {
            if (rtt.Style != CESEnum_TabStyle.cross)
                IfExist = DBHelper.TableExists(m_oDba, individualTabId);
            else
                IfExist = DBHelper.ViewExists(m_oDba, individualTabId);
        }
        #endregion

        #region 加密string/ntext数据
        // Encryption of the per-session data runs on its own connection and its own transaction. A
        // failed commit is rolled back and reported, and any exception is rethrown through
        // ThrowError.
        if (IfExist)
        {
            try
            {
                var tmpDba = DBHelper.CreateDba(st, "");


                var fldrepo = new ESRtFieldRepo();
                fldrepo.Connect(tmpDba);

                fldrepo.DataEncrypt(individualTabId, rtt.Fields, Enum_DataEncrypt_TriggerType.ByCaseSave, true
                    , (rtt.Style == CESEnum_TabStyle.cross), kk, true, "");
                if (!tmpDba.CommitTrans())
                {
                    tmpDba.RollbackTrans();

                    ThrowError(tmpDba.errDescription);
                }
            }
            catch (Exception e)
            {
                ThrowError(e.Message);
            }
        }
        #endregion

        /// 如果指定了工作项ID，则将同时保存工作项数据表的数据
        bool bWIFiled = !string.IsNullOrEmpty(wiId);

        string rtId = rtt.RtId;

        #region 准备ES表操作
        // The main table is joined to this object's transaction. The "_wi" variant is prepared
        // only when a work item id is given.
        var tb = rtt.AppTableDef_(m_oDba.DBMSType);
        tb.JoinTrans(this);

        BOTable tbWi = null;
        if (bWIFiled)
        {
            tbWi = rtt.AppTableDef_(m_oDba.DBMSType, "_wi");
            tbWi.JoinTrans(this);
        }

        #endregion

        #region 删除原有记录
        /// 这180该删除原有记录,如果记录有数据，则需要更新记录,如果没有才需要添加
        bool bModify = rtt.Style == CESEnum_TabStyle.simple && !isNewCase;

        // Rows for this work item are removed first, so the rows written later replace them rather
        // than being added twice.
        if (bWIFiled)
        {
            tbWi.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerWiId, wiId);
            if (!tbWi.Delete())
                ThrowError(tb.ErrInfo);
        }

        // Only a simple table of an existing case gets here. bModify stays true only when a row
        // for rcId is found, which selects update instead of insert further down.
        if (bModify)
        {
            tb.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId);
            if (!tb.GetOne(TableRepo.ES_SystemTableFields.ExcelServerRn))
                ThrowError(tb.ErrInfo);
            /// 这180如果在个人表中没有记录则意味着需要添加新的记录
            bModify = tb.RecordNum > 0;
        }


        // 以下情形需要删除记录：
        // 非新建、非临时保存，且不是简单表
        if (!isNewCase && !temporary && rtt.Style != CESEnum_TabStyle.simple)
        {
            // An existing case saved finally, with a non-simple table, loses all its rows for rcId
            // here before they are rebuilt.
            tb.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId);
            if (!tb.Delete(true, 0, rtt.UseTrans))
                ThrowError(tb.ErrInfo);
        }
        #endregion

        string fldlist = "", fldlist2 = "", fldlist3 = "";

        try
        {
            #region 操作结果数据表匹配内存结果集
            IESRecordset rs = null;
            // Without a per-session table, rows come from the local table filtered by kk. An empty
            // simple table throws. An empty table of any other style returns at once, and the work
            // item rows deleted above are not rewritten.
            if (!IfExist)
            {
                #region 不自动创建数据表，则需要此处使用前台数据表进行赋值

                // 在前台结果数据表信息表格中过滤出该数据表
                var tbLocal = rtt.LocalTableDef_();
                tbLocal.Connect(m_oDba2Local);
                tbLocal.SetFilter("kk", kk);


                if ((rs = tbLocal.GetRs()) == null) ThrowError(tbLocal.ErrInfo);

                // 空记录集
                if (rtt.Style == CESEnum_TabStyle.simple)
                {
                    // 简单表记录集,不允许为空,否则退出 
                    if (rs.eof)
                        ThrowError(ResourceExternal.Name(53140));
                }
                else
                {
                    // 复杂表(多记录表不能更新) 
                    if (rs.eof)
                        return;
                }
                #endregion
            }

            #endregion

            #region 拼出操作数据表的命令行
            object vFld;
            // fldlist receives every non-identity, non-virtual field and is used for the update.
            // fldlist2 starts identical and gains system columns for the main insert. fldlist3
            // leaves out cleared fields and is used for the work item table.
            string ifClear = "";
            // The field values are marked as copy-from-table only when more than one row is
            // filled from the local recordset; rs is non-null here whenever IfExist is false.
            var copyFromTable = !IfExist && (rs.rowCount > 1);

            foreach (var x in rtt.Fields)
            {
                // 不保存虚拟字段
                if (!x.IsVirtual)
                {
                    if (!x.IsIdentity)
                    {
                        Pubfunc.f_appItemToList(x.RealName, ref fldlist2);
                        Pubfunc.f_appItemToList(x.RealName, ref fldlist);
                    }
                    // A field is cleared when its Id appears in the comma list. For example,
                    // clearAtBackFlds "3,8" and field Id 8 give "1", so that name is left out of
                    // fldlist3.
                    if (string.IsNullOrEmpty(clearAtBackFlds))
                        ifClear = "0";
                    else
                        ifClear = Pubfunc.f_itemExists((x.Id).ToString(), clearAtBackFlds, ",") ? "1" : "0";

                    if (ifClear == "0")
                        Pubfunc.f_appItemToList(x.RealName, ref fldlist3);
                }
            }

            // The same system columns in the same order are added to both insert lists. fldlist
            // gets none, so an update never rewrites them.
            Pubfunc.f_appItemToList(TableRepo.ES_SystemTableFields.ExcelServerRtId + "," +
                TableRepo.ES_SystemTableFields.ExcelServerRcId + "," + TableRepo.ES_SystemTableFields.ExcelServerRn + "," +
                TableRepo.ES_SystemTableFields.ExcelServerCn + "," + TableRepo.ES_SystemTableFields.ExcelServerWiId + "," +
                TableRepo.ES_SystemTableFields.ExcelServerCHG + "," + TableRepo.ES_SystemTableFields.ExcelServerRC1, ref fldlist2);

            Pubfunc.f_appItemToList(TableRepo.ES_SystemTableFields.ExcelServerRtId + "," +
                TableRepo.ES_SystemTableFields.ExcelServerRcId + "," + TableRepo.ES_SystemTableFields.ExcelServerRn + "," +
                TableRepo.ES_SystemTableFields.ExcelServerCn + "," + TableRepo.ES_SystemTableFields.ExcelServerWiId + "," +
                TableRepo.ES_SystemTableFields.ExcelServerCHG + "," + TableRepo.ES_SystemTableFields.ExcelServerRC1, ref fldlist3);

            //如果是enterprisecard的不保存空值行

            bool bNotHasValueRow = false;
            ESRtField fldNotHasValueRow = null;
            // For a cross table that must not keep empty rows, the first field with HeadMark 0
            // decides whether a row counts as empty.
            if (rtt.Style == CESEnum_TabStyle.cross && rtt.NotSaveEmptyVal)
            {
                bNotHasValueRow = true;
                //找到原始行
                fldNotHasValueRow = rtt.Fields.FirstOrDefault(f => f.HeadMark == 0);
            }
            #endregion

            #region 将结果集中的各个字段赋值到Insert语句中

            int rn, row;

            rn = 0;
            row = 0;
            int cn = 0;
            // Runs only on the local-recordset path. row counts written rows only, because skipped
            // empty rows continue before the increment.
            while (!IfExist && !rs.eof)
            {
                //按照旧配置，数据为空时，不存储新行，但是已有旧数据的行要称为空行（根据oldRow判断）。
                //这里判断数据行为空的条件只是根据原始行的数据
                if (bNotHasValueRow)
                {
                    vFld = rs.get_fields("F" + fldNotHasValueRow.Id);
                    if (vFld == null || vFld.ToString() == "")
                    {
                        rs.MoveNext();
                        continue;
                    }
                }

                // A missing or zero rn falls back to the write position plus one. For example, the
                // third written row (row 2) with rn 0 gets 3. cn defaults to 0.
                rn = rs.get_fieldsInt("rn", 0);
                if (rn == 0)
                    rn = row + 1;
                cn = rs.get_fieldsInt("cn", 0);

                // Each buffered row carries the template, case and work item ids, its rn/cn, a
                // zero CHG and an empty RC1.
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRtId, rtId, row, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId, row, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRn, rn, row, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerCn, cn, row, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerWiId, wiId, row, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerCHG, 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                // 用空来处理datatime类型
                tb.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRC1, "", row, false, null, Enum_FldValueState.normal, true, false, true);

                if (bWIFiled)
                {
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRtId, rtId, row, false, null, Enum_FldValueState.normal, true, false, true);
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId, row, false, null, Enum_FldValueState.normal, true, false, true);
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRn, rn, row, false, null, Enum_FldValueState.normal, true, false, true);
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerCn, cn, row, false, null, Enum_FldValueState.normal, true, false, true);
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerWiId, wiId, row, false, null, Enum_FldValueState.normal, true, false, true);
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerCHG, 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                    // 用空来处理datatime类型
                    tbWi.SetFldValue(TableRepo.ES_SystemTableFields.ExcelServerRC1, "", row, false, null, Enum_FldValueState.normal, true, false, true);
                }

                foreach (var x in rtt.Fields)
                {
                    if (!x.IsIdentity && !x.IsVirtual)
                    {
                        // A cleared field gets no value in either table for this row.
                        if (Pubfunc.f_itemExists((x.Id).ToString(), clearAtBackFlds, ","))
                            continue;

                        vFld = rs.get_fields("F" + x.Id);

                        // Missing string, picture and link values become empty strings. Other
                        // types keep null.
                        if (vFld == null)
                        {
                            switch (x.BaseType)
                            {
                                case CESEnum_BaseType.esBaseTypeString:
                                case CESEnum_BaseType.esBaseTypePic:
                                case CESEnum_BaseType.esBaseTypeLink:
                                    vFld = "";
                                    break;
                            }
                        }

                        switch (x.BaseType)
                        {
                            case CESEnum_BaseType.esBaseTypeDate:
                                // A pure-time value from any year other than 1899 is moved onto
                                // the fixed day in the code, keeping hour, minute and second.
                                if (x.TimeFmt == CESEnum_TimeFmt.pureTime && vFld != null)
                                {
                                    DateTime txsTime = (DateTime)vFld;
                                    if (txsTime.Year != 1899)
                                        vFld = new DateTime(1899, 12, 30, ((DateTime)vFld).Hour, ((DateTime)vFld).Minute, ((DateTime)vFld).Second);
                                }
                                break;
                            case CESEnum_BaseType.esBaseTypeString:
                                if (vFld != null && vFld.ToString() != "")
                                {
                                    // The format is "(DownloadUrlToBeGenerated)name|urlFormat".
                                    // The key whose value equals name fills {0}, and the MD5 of
                                    // rcId fills {1}. For example,
                                    // "(DownloadUrlToBeGenerated)doc|/f?n={0}&c={1}" with entry
                                    // abc→doc gives "(DownloadUrlNeedSM3)/f?n=abc&c=<md5>". No
                                    // match gives "".
                                    if (vFld.ToString().StartsWith("(DownloadUrlToBeGenerated)"))
                                    {
                                        //需要先生成新的url
                                        string uploadDefName = vFld.ToString().Split('|')[0].Replace("(DownloadUrlToBeGenerated)", "");
                                        string url = vFld.ToString().Split('|')[1];
                                        if (noNameRela.ContainsValue(uploadDefName))
                                        {
                                            string noname = noNameRela.FirstOrDefault(o => o.Value == uploadDefName).Key;
                                            if (!string.IsNullOrEmpty(noname))
                                            {
                                                url = string.Format(url, noname, Pubfunc.MD5_Str(rcId));
                                                vFld = "(DownloadUrlNeedSM3)" + url;
                                            }
                                            else
                                            {
                                                vFld = "";
                                            }
                                        }
                                        else
                                        {
                                            vFld = "";
                                        }
                                    }
                                    // Any value carrying the SM3 prefix, whether built above or
                                    // read as is, is passed through the SM3 URL step.
                                    if (vFld.ToString().StartsWith("(DownloadUrlNeedSM3)"))
                                    {
                                        vFld = DBHelper.CasePicLinkDownloadUrlEncryptSM3(vFld);
                                    }

                                }
                                break;
                        }
                        //开启数据加密时SM4Encrypt再加密存储
                        if (x.DataEncrypt)
                        {
                            // SM4 encryption comes after URL handling. It applies only to
                            // non-empty string or ntext values of fields marked DataEncrypt.
                            if (x.BaseType == CESEnum_BaseType.esBaseTypeString || x.BaseType == CESEnum_BaseType.esBaseTypeNText)
                            {
                                if (vFld != null && vFld.ToString() != "")
                                {
                                    vFld = DBHelper.DataEncryptSM4(vFld);
                                }
                            }
                        }

                        // bMoreThanOneRecord: 大于一条记录需要存储为空行
                        tb.SetFldValue(x.RealName, vFld, row, false, null, Enum_FldValueState.normal, true, copyFromTable, false);

                        // The work item table receives the same value for the same row index, so
                        // both buffers stay row-aligned.
                        if (tbWi != null)
                        {
                            tbWi.SetFldValue(x.RealName, vFld, row, false, null, Enum_FldValueState.normal, true, false, true);
                        }
                    }
                }

                rs.MoveNext();
                row = row + 1;
            }
            #endregion

            // A temporary save writes nothing to the main table; only the work item step below
            // runs.
            if (!temporary)
            {
                // 简单表 且 简单表的记录存在 使用modify方式操作，减少实现过程中的 组件-服务器访问次数
                if (rtt.Style == CESEnum_TabStyle.simple & bModify)
                {
                    // A simple table with an existing row is updated in place by rcId using
                    // fldlist.
                    tb.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId);
                    if (!tb.UpdateByFilter(fldlist, rtt.UseTrans))
                        ThrowError(tb.ErrInfo);

                    SetBOTable(tb);
                }
                else
                {
                    // 业务单元表
                    tb.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerRcId, rcId);
                    // Otherwise the case's rows are deleted and rewritten. They are copied by SQL
                    // from the per-session table, or else the buffered rows are added with
                    // fldlist2.
                    if (!tb.Delete(true, 0, rtt.UseTrans))
                        ThrowError(tb.ErrInfo);

                    if (IfExist)
                    {
                        _SaveTable_CopyData(rtt, kk, rcId, wiId, fldlist2, tb.TableName);
                    }
                    else
                    {
                        if (!tb.Add2DB(-1, fldlist2, false, rtt.UseTrans))
                            ThrowError(tb.ErrInfo);
                        SetBOTable(tb);
                    }

                }
            }
            // The recordset is closed before the work item step, whichever path supplied the rows.
            rs?.Close();
            rs = null;
            // The work item rows are cleared again, then filled from the same source as the main
            // table. The exception is a final save of a cross table that skips empty rows: there
            // they are copied from the main table by rcId and wiId, so only the kept rows appear.
            if (bWIFiled)
            {
                tbWi.SetFilter(TableRepo.ES_SystemTableFields.ExcelServerWiId, wiId);
                tbWi.Delete();
                if (temporary || !bNotHasValueRow)
                {
                    if (IfExist)
                    {
                        _SaveTable_CopyData(rtt, kk, rcId, wiId, fldlist3, tbWi.TableName);
                    }
                    else
                    {
                        if (!tbWi.Add2DB(-1, fldlist3, true))
                            ThrowError(tbWi.ErrInfo);
                        SetBOTable(tbWi);
                    }
                }
                else
                {
                    tb.FldNames();
                    string sqlins = "";
                    sqlins = "insert into {0} ({1}) select {1} from {2} where " +
                      $"{TableRepo.ES_SystemTableFields.ExcelServerRcId}='{{3}}' and {TableRepo.ES_SystemTableFields.ExcelServerWiId}='{{4}}'";
                    // rcId and wiId are quote-escaped before being placed in the SQL text. The
                    // doubled braces leave {3} and {4} for string.Format.
                    sqlins = string.Format(sqlins, tbWi.TableName, fldlist3, tb.TableName, _EscapeSqlStr(rcId), _EscapeSqlStr(wiId));
                    var pm = new cESParams();
                    m_oDba.ExecSql(ref sqlins, pm);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as ESProgException carrying only the message.
            throw new ESProgException(ex.Message);
        }
    }


    /**
       * @brief 方法说明: 从个人表复制值到ES数据集/工作项数据集,说明:统一使用此方式接口
       * @param ESRtTable rtt 操作的数据表
       * @param string kk DBKey
       * @param string rcId  操作的业务对象
       * @param string wiId 工作项ID
       * @param string insertFlds 目标数据表的字段列表，以,分割
       * @param string tagTabName 目标数据表
       */
    private void _SaveTable_CopyData(ESRtTable rtt, string kk, string rcId, string wiId,
        string insertFlds, string tagTabName)
    {
        string fromTabName = "", sql;
        // Same per-session table name as in _SaveTable.
        string individualTabId = "S" + m_oConnState.loginInfo.sesId + "_T" + rtt.Id;
        fromTabName = individualTabId;
        sql = "";




        #region  准备SQL语句

        /// insert into tagTabName(fldlist) select selectList from fromTabName where kk='kk'
        sql = "insert into {0} ({1}) select {2} from {3} where kk='{4}'";

        // For a cross table that skips empty rows, rows whose HeadMark 0 column F<Id> is null are
        // not copied. The condition is appended after the kk filter.
        var filterNotHasValueRowSql = "";
        // 根据配置情况，额外增加过滤条件，防止复制大量空白行
        // 个人表只会存储1行及其以上，且都是有值的行，个人表不存在空行
        // 增加此过滤条件，是为了避免这种场景：
        // 对表新增一行，但模板在start时是没有行的（个人表只会保存有值的行，所以本次启动时个人表也不会有这一行）
        // 此时发送的UpdCol数据，和在个人表存储该表数据时用的数据是不一样的（该数据中包含这一行），那么此时会生成个人表没有的行
        if (rtt.Style == CESEnum_TabStyle.cross && rtt.NotSaveEmptyVal)
        {
            var fldNotHasValueRow = rtt.Fields.FirstOrDefault(f => f.HeadMark == 0);
            if (fldNotHasValueRow != null)
            {
                filterNotHasValueRowSql = " and F{0} is not null";
                filterNotHasValueRowSql = string.Format(filterNotHasValueRowSql, fldNotHasValueRow.Id);

                sql += filterNotHasValueRowSql;
            }
        }


        // The select list is built in the same order as insertFlds, so each position matches its
        // target column. System columns map to literals or the rn/cn columns.
        string selectList = "";
        foreach (string s in insertFlds.Split(','))
        {
            switch (s)
            {
                case "ExcelServerRtId":
                    Pubfunc.f_appItemToList(string.Concat("'", _EscapeSqlStr(rtt.RtId), "'"), ref selectList);
                    break;
                case "ExcelServerRcId":
                    Pubfunc.f_appItemToList(string.Concat("'", _EscapeSqlStr(rcId), "'"), ref selectList);
                    break;
                case "ExcelServerCn":
                    // Cross tables copy their own cn column. Every other style inserts a literal
                    // 0.
                    if (rtt.Style == CESEnum_TabStyle.cross)
                        Pubfunc.f_appItemToList("cn", ref selectList);
                    else
                        Pubfunc.f_appItemToList("0", ref selectList);
                    break;
                case "ExcelServerWiId":
                    Pubfunc.f_appItemToList(string.Concat("'", _EscapeSqlStr(wiId), "'"), ref selectList);
                    break;
                case "ExcelServerRn":
                    Pubfunc.f_appItemToList("rn", ref selectList);
                    break;
                case "ExcelServerRC1":
                    Pubfunc.f_appItemToList(("''"), ref selectList, ",", true);
                    break;
                case "ExcelServerCHG":
                    Pubfunc.f_appItemToList("0", ref selectList, ",", true);
                    break;
                // Any other name is matched to a template field by the pure field name of its
                // Name, and that field's column "F"+Id is selected. For example, insertFlds
                // "Amount,ExcelServerRn" with Amount Id 5 gives "F5,rn".
                default:
                    foreach (var rtf in rtt.Fields)
                    {
                        if (DBHelper._pureFldName(rtf.Name, m_oDba.DBMSType) == DBHelper._pureFldName(s, m_oDba.DBMSType))
                        {
                            Pubfunc.f_appItemToList("F" + rtf.Id, ref selectList);
                            break;
                        }
                    }
                    break;
            }
        }

        // 插入 目标数据表fldList
        sql = string.Format(sql, tagTabName, insertFlds, selectList, fromTabName, _EscapeSqlStr(kk));
        #endregion

        #region 执行SQL语句
        // The parameter set is empty; every value is already inlined in the SQL text.
        var pm = new cESParams();
        m_oDba.ExecSql(ref sql, pm);

        #endregion
    }

    /**
     * @brief 将字符串中的单引号转义，用于拼入SQL字符串常量
     */
    private static string _EscapeSqlStr(string value)
    {
        // Doubles each single quote; for example "O'Neil" becomes "O''Neil". Null is returned as
        // null.
        return value == null ? null : value.Replace("'", "''");
    }
    #endregion

    #region 撤销/重复工作单项
    #region 重复工作单项
    /**
 * @brief 实现“重复工作单项”的功能--重复接口
 * @param wiId 工作项标识
 * @param delWiIds 返回因撤销造成的被删除工作项标识
 * @param saveResult 返回信息：目标节点目标操作者、打开的工作项列表、新增的工作项列表
 * @return sucess 为true 则成功 false 则失败 
 * @details 说明：被重复的工作单项状态如果为未处理，则删除被重复的工作单项及其收件表；
                如果为已处理，则使用撤销接口进行撤销，并具有以下功能
                1、撤销至被重复的工作单项状态为未处理并删除此工作项及其收件表；
                2、经过撤销操作后，还需要进行删除重复工作项及其收件表操作
                3、2的操作之后工作单项状态都为未处理未打开
 + eg. *示例*
 + ```c#
 +  RepearWorkItem("2236877347401",ref delWiIds,ref saveResult);
 + ```
*/
    public bool RepearWorkItem(string wiId, ref string delWiIds, ref cSaveResult saveResult, bool ifCheckUndo = true)
    {
        #region 变量
        // Each flag is true only when this call opened that transaction, so only those are
        // committed, rolled back or ended here.
        bool bOwnTrans = false, bOwnTransOfDelRc = false;
        ClearErr();
        try
        {
            // Variables and new-case rule settings are reset before the transactions begin, so
            // state from an earlier call does not leak in.
            _InitVariables();

            #region 处理转存参数
            _InitAboutRuleNewCase();
            #endregion

            #region 开启数据库事务
            BeginTrans(ref bOwnTrans);
            bOwnTransOfDelRc = _BeginTransOfDelRc();
            #endregion

            #region 获取“重复工作项”的工作项相关信息
            cWorkItemRepo workItemRepo = new();
            workItemRepo.JoinTrans(this);
            // The work item is read inside the transaction. A missing item leads to ThrowError,
            // which the catch turns into a false return.
            var wk = workItemRepo._GetOne(wiId);
            if (wk == null)
                ThrowError(workItemRepo.ErrInfo);

            //此处自启动的工作项，此时无处理信息，直接返回
            if (wk.First == 0)
            {
                // A self-started item has no handling data and returns true with nothing changed.
                // The finally still ends the transaction.
                return true;
            }

            #endregion

            string childRc = "";
            // A completed item is undone first. The item is then re-read from the collection _Undo
            // returns, so the delete below sees its state after the undo.
            if (wk.State == CESEnum_wiState.wiState_Com)
            {
                cWorkItems wks=null;
                _Undo(wiId, ref delWiIds, ref childRc, ref wks, ref saveResult, true, ifCheckUndo);

                wk = wks.Item(wiId);
            }
            //删除首个工作项
            _DeleteFirstWiOfRc(wk, ref delWiIds);
            // The case id joins childRc, which later lists the cases whose files are gathered for
            // deletion.
            Pubfunc.f_appItemToList(wk.RcId, ref childRc, ",", false);

            #region 处理同步队列
            // The repeat operation is queued with the work item id and an empty case id.
            InsertSyncQueue(CESEnum_SyncQueueOp.Repear, st.db, wk.RtId, "", wiId, "", "", false, 0, "");
            #endregion
            #region 记录重复操作处理日志
            DBHelper.LogAction(m_oDba, m_oConnState, GetErrMsg(35527, Array.Empty<string>()),
    GetErrMsg(35528, new string[] { wiId + ":" + wk.Desc }),
    wk.RtId, wk.RcId, wiId,
    CESEnum_LogType.UserOperation);
            #endregion 

            #region 释放自动编号
            // Auto numbers, short messages and mail tied to deleted work items are released only
            // when at least one work item was deleted.
            if (!string.IsNullOrEmpty(delWiIds))
            {
                ESStdAutoIdRepo autoIdRepo = new();
                autoIdRepo.JoinTrans(this);
                autoIdRepo.FreeUsed_(m_oDba, "", delWiIds);

                _DelSmAndMail(delWiIds, m_oDba);
            }
            #endregion

            _URule_setLock(m_hURules);

            m_oESPic.GetFilesWaitingDel_(childRc);

            // The picture store's save and delete transaction is committed only after the main
            // commit succeeds, and only when this call opened it. Notifications are also sent only
            // after success.
            bool bSucceeed = CommitTrans(ref bOwnTrans);
            if (bSucceeed)
            {
                if (bOwnTransOfDelRc)
                {
                    m_oESPic.TransSave();
                    m_oESPic.CommitTransOfDel_();
                }

                cIMA.SendMsgNotify(st, CESEnum_IMesop.esopDelWi);
                if (needNotifyFW())
                {
                    NotifyFW("", delWiIds);
                }
            }

            return bSucceeed;
        }
        catch (Exception e)
        {
            SetErr("Error in cESM.RepearWorkItem: " + e.Message);

            // On failure, only a delete transaction opened by this call is rolled back, and false
            // is returned with the error set.
            if (bOwnTransOfDelRc)
                m_oESPic.RollbackTransOfDel_();

            return false;
        }

        finally
        {
            // Runs on every exit, including the early return, so a transaction owned by this call
            // is always ended.
            EndTrans(bOwnTrans);
        }
        #endregion
    }

    /**
 * @brief 删除第一的工作项
 * @param x 工作项
 * @param delWiIds 被删除wi的wiid集合，如果为多个则以逗号分隔
 + eg. *示例*
 + ```c#
 +  _DeleteFirstWiOfRc(wi, ref delWiIds);
 + ```
*/
    private void _DeleteFirstWiOfRc(cWorkItem x, ref string delWiIds)
    {
        #region 处理参数
        // Does nothing for an item whose First is 0 or one that is still completed. Callers must
        // undo a completed item first, as RepearWorkItem does.
        if (x.First == 0)
            return;

        if (x.State == CESEnum_wiState.wiState_Com)
            return;
        #endregion

        #region 清理历史数据
        ESRtTableRepo tabRepo = new();
        // Data of every created table of the template is deleted for this case.
        foreach (var tab in _Case_GetTabs_(x.RtId))
        {
            if (tab.Created)
                tabRepo.DeleteData_(tab, m_oDba, x.RcId, true);
        }

        // A saved state is reset to normal on the object before it is handed to the work item
        // delete.
        if (x.State1 == CESEnum_wiState1.wiState_Save)
            x.State1 = CESEnum_wiState1.wiState_Normal;

        cWorkItemRepo wiRepo = new();

        wiRepo.JoinTrans(this);
        wiRepo.DeleleWi_(x, ref delWiIds);

        // The case record is deleted inside this object's transaction.
        var casRepo = new cRepCaseRepo();
        casRepo.JoinTrans(this);
        casRepo.Delete_(x.RcId);

        var autoIdRepo = new ESStdAutoIdRepo();
        // Auto numbers held by the case are released through m_oDba. A failure throws with the
        // repository's error text.
        if (!autoIdRepo.FreeUsed_(m_oDba, x.RcId, ""))
            ThrowError(autoIdRepo.ErrInfo);
        #endregion
    }
    #endregion
    #endregion

    #endregion
}
