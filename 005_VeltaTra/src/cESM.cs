/*
 * Loads and saves per-template fill properties, works out locked and hidden field lists, and
 * prepares a new case for entry. Preparing a case fills in automatic field values and builds
 * dropdown and form-control value lists in local case_* tables keyed by kk. It also loads
 * workbench table structures together with the user's permissions. m_oFillProp caches the fill
 * properties for one RtId/TId pair, and m_oSqliteDB supplies the table definitions. Reads and
 * writes go to m_oDba2Local, the local store, or to m_oDba, the main database, depending on the
 * method. case_initData runs case_initData_fill before case_initData_dropdown, and
 * GetBenchTmpTable can call GetBenchTmpTable_auth. A failed table operation raises ThrowError; the
 * two public methods catch exceptions, record them with SetErr and return false.
 */
#region using ...

using System;
using System.Collections.Generic;

using CLDBCommon;


using DorveLor;
using System.Drawing.Imaging;


#endregion



public partial class cESM : BaseDBOperator
{

    //case_saveKk.1
    private void case_FillProp2Local_()
    {
        //将上次保存的数据设置，保存在m_oDba2Local中

        BOTable oTable = m_oSqliteDB.GetTableDef_("ES_Tmp", true);

        // ES_Tmp is read through the local connection, filtered on the RtId already cached in
        // m_oFillProp.
        oTable.Connect(m_oDba2Local);
        oTable.SetFilter("RtId", m_oFillProp.rtId, "=", null, false);

        // Only the IndexSpec column is fetched; a failed query throws, while a query that matches
        // nothing is not an error.
        if (!oTable.GetOne("IndexSpec", false))
        {
            ThrowError(oTable.ErrInfo);
        }

        // With no ES_Tmp row, m_oFillProp.IndexSpec keeps its earlier value, and that value is
        // what gets saved below.
        if (oTable.RecordNum > 0)
        {
            m_oFillProp.IndexSpec = oTable.GetFldText("IndexSpec", 0);
        }

        // JoinTrans, not Connect, puts the delete and insert below inside the transaction of
        // m_oDba2Local.
        oTable = m_oSqliteDB.GetTableDef_("rt_fillprop", true);
        oTable.JoinTrans(m_oDba2Local);

        oTable.SetFilter("RtId", m_oFillProp.rtId);
        oTable.SetFilter("TId", m_oFillProp.tId);

        // Deleting the row for this RtId and TId first means the Add2DB below replaces it, which
        // leaves the single row that case_FillPropFromLocal_ reads with GetOne.
        if (!oTable.Delete(true))
        {
            ThrowError(oTable.ErrInfo);
        }

        // Every cached property is written back, including the IndexSpec just refreshed from
        // ES_Tmp, so the stored row mirrors m_oFillProp.
        oTable.SetFldValue("RtId", m_oFillProp.rtId);
        oTable.SetFldValue("FldsHasAuth", m_oFillProp.fldsHasAuth);
        oTable.SetFldValue("fldsHasAutoIdBefsave", m_oFillProp.fldsHasAutoIdBefsave);
        oTable.SetFldValue("fldIdsHasAutoIdBeforesave", m_oFillProp.fldIdsHasAutoIdBeforeSave);
        oTable.SetFldValue("FldsHasBarcodeBefSave", m_oFillProp.fldsHasBarcodeBefSave);
        oTable.SetFldValue("IndexSpec", m_oFillProp.IndexSpec);
        oTable.SetFldValue("TId", m_oFillProp.tId);
        oTable.SetFldValue("FldsBase64", m_oFillProp.fldsBase64);

        if (!oTable.Add2DB())
        {
            ThrowError(oTable.ErrInfo);
        }
    }



    //案例entry：初始化用操作
    private void case_FillPropFromLocal_(string rtId, int tId)
    {
        // The cache already holds this pair, so the local table is not read again;
        // case_FillProp2Local_ writes from the same cache, which keeps the two in step.
        if (m_oFillProp.rtId == rtId &&
            m_oFillProp.tId == tId)
        {
            return;
        }

        //从m_oSqlite读取录入相关属性数据
        BOTable oTable = m_oSqliteDB.GetTableDef_("rt_fillprop", true);

        // Values and filters left on the shared definition are cleared so that only the new RtId
        // and TId filters apply.
        oTable.ClearValuesAndFilter();
        oTable.SetFilter("RtId", rtId);
        oTable.SetFilter("TId", tId);

        if (!oTable.GetOne())
        {
            ThrowError(oTable.ErrInfo);
        }

        // Every property is copied from row 0 of the result, replacing the whole cache, including
        // rtId and tId, which become the key for the next early-return check.
        m_oFillProp.rtId = oTable.GetFldText("RtId", 0);
        m_oFillProp.fldsHasAuth = oTable.GetFldText("FldsHasAuth", 0);
        m_oFillProp.fldsHasAutoIdBefsave = oTable.GetFldText("fldsHasAutoIdBefsave", 0);
        m_oFillProp.fldIdsHasAutoIdBeforeSave = oTable.GetFldText("fldIdsHasAutoIdBeforesave", 0);
        m_oFillProp.IndexSpec = oTable.GetFldText("IndexSpec", 0);
        m_oFillProp.fldsHasBarcodeBefSave = oTable.GetFldText("FldsHasBarcodeBefSave", 0);
        m_oFillProp.tId = oTable.GetFldValue<int>("TId", 0);
        m_oFillProp.fldsBase64 = oTable.GetFldText("FldsBase64", 0);
    }



    //case_rlt.3
    private string case_getFldsLocked(string rtId, string fldsHasAuth)
    {
        // The result is the RtfId list from up to three queries on the same table object, joined
        // into one string.
        BOTable oTable = m_oSqliteDB.GetTableDef_("ES_v_Rtfs", true);

        oTable.Connect(m_oDba2Local);

        // First query: every field of the template marked Locked.
        oTable.SetFilter("RtId", rtId);
        //模板内所有locked字段
        oTable.SetFilter("Locked", 1);

        if (!oTable.GetList(false, "RtfId"))
        {
            ThrowError(oTable.ErrInfo);
        }

        //固定的识别码，自动变为locked字段
        oTable.SetFilter("Locked", 0);
        // Second query: Locked is switched to 0 and IsIdentity=1 is added, so identity fields are
        // brought into the list; the trailing true is used so these rows count with the first set
        // in the RecordNum check below.
        oTable.SetFilter("IsIdentity", 1);

        if (!oTable.GetList(false, "RtfId", "", true))
        {
            ThrowError(oTable.ErrInfo);
        }

        //控制权限：有权限的字段，不能自动变为locked
        if (fldsHasAuth != "*")
        {
            // Third query: unlocked, non-identity fields. fldsHasAuth goes in with the true flag,
            // which per the rule above keeps authorised fields out; when fldsHasAuth is empty
            // there is no RtfId filter, so every such field is added.
            oTable.SetFilter("IsIdentity", 0);

            if (!string.IsNullOrEmpty(fldsHasAuth))
            {
                oTable.SetFilterIn("RtfId", fldsHasAuth, true);
            }

            if (!oTable.GetList(false, "RtfId", "", true))
            {
                ThrowError(oTable.ErrInfo);
            }
        }

        // No matching fields gives "" rather than an empty linked value.
        if (oTable.RecordNum == 0)
        {
            return "";
        }
        else
        {
            return oTable.LinkFldValue("RtfId");
        }
    }



    //template隐藏字段，权限最高，只能减少用户隐藏字段
    //workflow隐藏字段，template有的字段隐藏，不可取消
    //workflow不可见字段， 与template隐藏字段叠加
    /*
     template：用于I类 C类 UI类文件
     08.12.25 调用处跟踪:SynWorkbenchForAfterDB-->cRlt.0910.case_getFldsHidden
     从这个入口commonMethod.case_saveKk.4.1.wfpSetIsCompletedFld，进入调用链-->commonMethod.case_wfprocess.10-->commonMehod.case_saveKk.4.1.wfpSetIsCompletedFld-->commonMethod.case_wfProcess_wfSetIsCompleted-->cESM.case_getFldsHidden
     然后进入cRt.synWorkbenchData-->cRlt.SynWorkbench-->cRlt.SynWorkbenchForInAfDB-->cRlt.SynWorkbenchForAfterDB-->cESM.case_getFldsHidden-->
     */
    /// <param name="onlyShowCompletedFlds">数据提交类型的任务中的不可见字段是否在录入窗口可以显示</param>
    /// <param name="taskReadOnly">数据提交类型的任务中的不可见字段是否在录入窗口可以显示</param>
    /// <param name="hiddenFldsGot">只适用于Case_doTaskPosv和Case_fillObjPosv，其他情况都应为false</param>
    /// <param name="hiddenFlds">只适用于Case_doTaskPosv和Case_fillObjPosv，其他情况都应为0</param>
    private string case_getFldsHidden(string rtId, int userId,
        int wftId, //but all other types of task
        bool onlyShowCompletedFlds = false, //for only applying for data submitType task
        string wiId = "", bool taskReadOnly = false, bool hiddenFldsGot = false, string hiddenFlds = "")
    {
        // The return value groups field ids by table as "RttId:RtfId,RtfId;RttId:RtfId", or ""
        // when nothing is hidden.
        string mixedHiddenFlds = "";

        //2017.12.15 要么全来自模型，要么全来自任务属性
        if (hiddenFldsGot)
        {
            // A caller that already resolved the task's hidden list passes it in and no lookup is
            // made.
            mixedHiddenFlds = hiddenFlds;
        }
        else
        {
            // For an editable workflow task, only the task's hidden list is used and the
            // template/user list is ignored, following the rule above that the list comes wholly
            // from one source.
            if (wftId != 0 && !taskReadOnly)
            {
                mixedHiddenFlds = _case_getFldsHidden(wftId, onlyShowCompletedFlds, wiId, rtId);
            }
            else
            {
                // Without a task, or with a read-only task, the template/user list is the base; a
                // read-only task also merges its task list into it with f_mergeSet.
                mixedHiddenFlds = _case_getFldsHidden(rtId, userId);

                if (taskReadOnly)
                {
                    Pubfunc.f_mergeSet(_case_getFldsHidden(wftId, onlyShowCompletedFlds, wiId, rtId),
                        ref mixedHiddenFlds);
                }
            }
        }

        if (mixedHiddenFlds == "")
        {
            return "";
        }

        // Rows are limited to this template and the hidden ids, and ordered by RttId, which the
        // grouping loop below depends on.
        BOTable table = m_oSqliteDB.GetTableDef_("ES_v_Rtfs", true);

        table.SetFilter("RtId", rtId);
        table.SetFilterIn("RtfId", mixedHiddenFlds);

        if (!table.GetList(false, "RttId,RtfId", "RttId"))
        {
            ThrowError(table.ErrInfo);
        }

        // Example: rows (3,10), (3,11), (5,20) give "3:" then "10"; the same RttId adds ",11";
        // RttId 5 differs, so ";5:" and "20" follow, giving "3:10,11;5:20".
        int iRttId_Temp = 0;
        int iRttId = 0;
        string mixedB = "";

        for (int i = 0; i < table.RecordNum; i++)
        {
            iRttId = table.GetFldValue<int>("RttId", i);

            if (iRttId != iRttId_Temp)
            {
                if (iRttId_Temp != 0)
                {
                    mixedB += ";";
                }

                mixedB += iRttId + ":";

                iRttId_Temp = iRttId;
            }
            else
            {
                mixedB += ",";
            }

            mixedB += table.GetFldValue<int>("RtfId", i);
        }

        return mixedB;
    }



    //template, whatever the task is
    private string _case_getFldsHidden(string rtId, int userId)
    {
        // The view is read from the main database through a table object built by hand, declaring
        // only the three columns it needs.
        BOTable obo = new BOTable();
        obo.Connect(m_oDba);
        obo.SetTableName("ES_v_TmpAclUser_rf");

        obo.AddField("RtId", ESDataTypes.estGuid);
        obo.AddField("UserId", ESDataTypes.estInteger);
        obo.AddField("HiddenFlds", ESDataTypes.estGuid);

        obo.SetFilter("RtId", rtId);
        obo.SetFilter("UserId", userId);

        // Rows come back ordered by HiddenFlds, each carrying one hidden-field list for this
        // template and user.
        if (!obo.GetList(false, "", "HiddenFlds"))
        {
            ThrowError(obo.ErrInfo);
        }

        /// 如果有任何一个组不限制隐藏字段，则结果集中所有的组都不应该限制隐藏字段

        if (obo.RecordNum == 0)
        {
            return "";
        }

        string mixed = "";
        string sub = "";

        for (int i = 0; i < obo.RecordNum; i++)
        {
            sub = obo.GetFldText("HiddenFlds", i);

            // A single row with no hidden fields ends the method with "", so that row lifts every
            // restriction, as the comment above states.
            if (sub == "")
            {
                return "";
            }
            else
            {
                // The first row seeds the result; every later row is combined with it through
                // Pubfunc.f_setMixed.
                if (i == 0)
                {
                    mixed = sub;
                }
                else
                {
                    mixed = Pubfunc.f_setMixed(sub, mixed);
                }
            }
        }

        return mixed;
    }

    /// <summary>
    ///     摘要：
    ///         从工作流模板的隐藏字段中获得不可见字段列表。返回值的区段以“，”进行分割
    /// </summary>
    /// <param name="wftId">任务模板Id</param>
    private string _case_getFldsHidden(int wftId,
        bool onlyShowFldsInCompletedTask = false, string wiId = "", string rtId = "")
    {
        // The task's hidden fields come from the local ES_WftFld rows with Hidden=1 for TId wftId.
        string mixed = "";

        BOTable table = m_oSqliteDB.GetTableDef_("ES_WftFld", true);

        table.Connect(m_oDba2Local);
        table.SetFilter("TId", wftId);
        table.SetFilter("Hidden", 1);

        if (!table.GetList(false, "RtfId"))
        {
            ThrowError(table.ErrInfo);
        }

        // With no hidden fields the method returns "" before any finished-task lookup, even when
        // onlyShowFldsInCompletedTask is true.
        if (table.RecordNum == 0)
        {
            return "";
        }

        mixed = table.LinkFldValue("RtfId");

        // By default the plain hidden list is the result; the rest of the method runs only for the
        // data-submit case.
        if (!onlyShowFldsInCompletedTask)
        {
            return mixed;
        }

        /*
         * 数据提交任务中的不可见字段需要在录入数据界面可见
         */

        BOTable oTable = new BOTable();
        // Tasks already finished in work instance wiId are read from the main database, since they
        // belong to runtime workflow data and not to the local template store.
        oTable.Connect(m_oDba);
        oTable.SetTableName("ES_v_WftFinishedBefore");

        oTable.AddField("WiId", ESDataTypes.estGuid);
        oTable.AddField("TId", ESDataTypes.estInteger);

        oTable.SetFilter("WiId", wiId);

        if (!oTable.GetList(false, "TId", "TId"))
        {
            ThrowError(oTable.ErrInfo);
        }

        string finished = oTable.LinkFldValue("TId");

        // The earlier TId and Hidden filters are cleared so the object can be reused for the
        // visible fields of the finished tasks.
        table.ClearValuesAndFilter();

        table.SetFilterIn("TId", finished);
        table.SetFilter("Hidden", 0);

        if (!table.GetList(false, "RtfId"))
        {
            ThrowError(table.ErrInfo);
        }

        // wftVisible starts as the fields with Hidden=0 in any finished task and is then passed by
        // ref to f_setMinus together with this task's hidden list.
        string wftVisible = table.LinkFldValue("RtfId");

        Pubfunc.f_setMinus(ref wftVisible, mixed);


        // The template's full field list is combined with wftVisible through f_setMinus, and the
        // outcome, not the plain hidden list, is returned, so the result is built from all of the
        // template's fields.
        BOTable tableRtFlds = m_oSqliteDB.GetTableDef_("ES_v_Rtfs", true);
        tableRtFlds.SetFilter("RtId", rtId);

        if (!tableRtFlds.GetList(false, "RtfId"))
        {
            ThrowError(tableRtFlds.ErrInfo);
        }

        string modelFlds = tableRtFlds.LinkFldValue("RtfId");
        Pubfunc.f_setMinus(ref modelFlds, wftVisible);

        return modelFlds;
    }

            //sie.720 case_initData

    /// <summary>
    /// 1) 被调用者, cESM.Case_Fill/del
    /// 2) 为业务的当前值初始化
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="kk"></param>
    /// <param name="userId"></param>
    /// <param name="fldsHasAuth"></param>
    private void case_initData(string rtId, string kk,
        int userId, string fldsHasAuth, string sesId, string rcId, 
        ref string changedFlds, string wiId = "")
    {
        // The fill step runs first and is the only step that adds to changedFlds; the dropdown
        // step then writes the combo lists for the same kk.
        case_initData_fill(rtId, kk, userId, fldsHasAuth, sesId, rcId, ref changedFlds, wiId);

        case_initData_dropdown(rtId, kk, fldsHasAuth);
    }



        /// sub case for:case_initData;
    /// 处理循序：case_initData-->此函数-->case_initData_dropdown
    /// 
    /// called by cESM.case_initData_posv
    ///
    private void case_initData_fill(string rtId, string kk, int userId,
        string fldsHasAuth, string sesId, string rcId, ref string changedFlds,
        string wiId = "",
        List<CESType_FldInitOnNewCase> fldsInit = null)
    {
        // A caller that already has the rows to initialise passes them in fldsInit; otherwise they
        // are read for this template and the fields the user holds rights on.
        List<CESType_FldInitOnNewCase> rs = fldsInit;

        if (rs == null)
        {
            rs = case_InitData_getRs(rtId, fldsHasAuth);
        }

        if (rs.Count == 0) //no rows need to be init
        {
            return;
        }

        // builtInValues and infoInfo start empty and are filled by f_getUserInfo the first time an
        // auto-id or system-variable row needs them.
        Dictionary<int, object> builtInValues = new Dictionary<int, object>();

        Dictionary<string, object> infoInfo = null;

        ESStdAutoIdRepo autoIdRepo = new ESStdAutoIdRepo();
        autoIdRepo.JoinTrans(this);

        string tab = "";
        string tabTemp = "";
        string fld = "";
        object v = null;

        //SetFilter：kk,(cboName)

        BOTable table = new BOTable();
        // One table object is reused for every row; its table name is reset on each pass.
        table.Connect(m_oDba2Local);

        CESType_FldInitOnNewCase row;

        ESRtTable tabObj;
        ESRtField fldObj;

        string autoIdVs = "";


        for (int i = 0; i < rs.Count; i++)
        {
            row = rs[i];

            v = null;

            // Table and column names are built from ids, for example rttId 12 with headMark 2 on a
            // form_Zb table gives "T12_2", and rtfId 34 gives "F34".
            tab = "T" + row.rttId.ToString();

            if (row.style == (int)CESEnum_RtStyle.form_Zb)
            {
                tab += "_" + row.headMark.ToString();
            }

            fld = "F" + row.rtfId.ToString();


            table.SetTableName(tab);

            table.AddField(fld, DBHelper.BaseType2DataType(row.baseType, row.l, row.d));

            table.AddField("kk", ESDataTypes.estGuid);
            table.SetFilter("kk", kk);

            // Fields are normally initialised only while still empty; a system variable with
            // stdValRefresh set is rewritten even when it already holds a value.
            if (row.stdType != CESEnum_StdType.stdSysvar ||
                row.stdValRefresh == 0)
            {
                table.SetFilterNullOrEmpty(fld);
            }

            // A one-row probe checks whether the kk row still needs this field; on eof the field
            // is skipped and is not added to changedFlds.
            using (IESRecordset rs1 = table.GetRs(false, "kk", "", 1, false, false))
            {
                // A null recordset means the query failed, not that nothing matched.
                if (rs1 == null)
                {
                    ThrowError(table.ErrInfo);
                }

                if (rs1.eof)
                {
                    continue;
                }
            }


            // Auto-id fields need the table and field objects from _Case_GetTabs_; _CreAutoId
            // receives them along with autoIdVs, which is carried across every row of the loop.
            if (row.stdType == CESEnum_StdType.stdAutoId)
            {
                ESRtTables tabs = _Case_GetTabs_(rtId);
                tabObj = tabs.ItemById(row.rttId);
                fldObj = tabObj.Fields.ItemById(row.rtfId);

                if (builtInValues.Count == 0) //builtInValues为空时，获取传入的参数传回相关的用户信息
                {
                    RulePubFunc.f_getUserInfo(
                        ref builtInValues, ref infoInfo, m_oDba, userId,
                        getCurrentDate: true, m_oConnState.loginInfo.sesId);

                }

                _CreAutoId(
                    kk, rtId,
                    rcId, wiId,
                    tabObj,
                    fldObj,
                    tabs,
                    ref autoIdVs,
                    true,
                    userId,
                    infoInfo);
            }
            else if (row.stdType == CESEnum_StdType.stdSysvar)
            {
                if (builtInValues.Count == 0)
                {
                    RulePubFunc.f_getUserInfo(
                        ref builtInValues, ref infoInfo, m_oDba, userId,
                        getCurrentDate: true, m_oConnState.loginInfo.sesId);
                }

                // A built-in id that f_getUserInfo did not return leaves v null, and null is what
                // gets written.
                if (builtInValues.ContainsKey(row.builtInId))
                {
                    v = builtInValues[row.builtInId];
                }

                // Values are cleared so that UpdateByFilter writes only this field, on the rows
                // matched by the kk filter (plus the empty-field filter when it applies).
                table.ClearValues();

                table.SetFldValue(fld, v);

                if (!table.UpdateByFilter(fld))
                {
                    ThrowError(table.ErrInfo);
                }
            }

            // changedFlds is appended to in the form "T12:F34,F35;T13:F40"; a new group starts
            // whenever the table name differs from the previous row's. Rows of any other stdType
            // that pass the probe are listed here without a write in this loop.
            if (tab != tabTemp)
            {
                if (tabTemp != "")
                {
                    changedFlds += ";";
                }

                changedFlds += tab + ":";

                tabTemp = tab;
            }
            else
            {
                changedFlds += ",";
            }

            changedFlds += fld;
        }
    }



    /// <summary>
    /// Rows for the computer date, auto number, signer and unit fields are read from the local
    /// store through ESRtFieldRepo; isBatch is passed straight through.
    /// </summary>
    private List<CESType_FldInitOnNewCase> case_InitData_getRs(string rtId, string fldsHasAuth, bool isBatch = false)
    {
        //计算机日期、自动编号、签名者、在单位，通过这里的rs传到快速录入窗口
        ESRtFieldRepo repo = new ESRtFieldRepo();
        repo.Connect(m_oDba2Local);

        return repo.GetFldsTobeInitialized_(rtId, fldsHasAuth, isBatch);
    }



    /// <summary>
    /// 为填报界面的下拉字段添加下拉数据
    /// 处理循序：case_initData-->case_initData_fill-->此函数
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="kk"></param>
    /// <param name="fldsHasAuth"></param>
    private void case_initData_dropdown(string rtId, string kk, string fldsHasAuth)
    {
        BOTable table = null;

        // The combo-box fields of the template are listed, limited to the authorised ids unless
        // fldsHasAuth is "*".
        table = m_oSqliteDB.GetTableDef_("ES_v_Rtfs", true);

        table.SetFilter("RtId", rtId);

        if (fldsHasAuth != "*")
        {
            table.SetFilterIn("RtfId", fldsHasAuth);
        }

        table.SetFilter("StdType", (int)CESEnum_StdType.stdComBo);

        if (!table.GetList(false, "RtfId,BaseType,RttId,StdId,StdName,StdMia,SpecialBaseType,Locked"))
        {
            ThrowError(table.ErrInfo);
        }

        if (table.RecordNum == 0)
        {
            return;
        }



        // case_dd gets one row per distinct list, and case_dd_rf gets one row per field that
        // points to its list by cboName.
        BOTable tableDd = m_oSqliteDB.GetLocalTable("case_dd");

        tableDd.ClearValues();

        BOTable tableDdRf = m_oSqliteDB.GetLocalTable("case_dd_rf");
        tableDdRf.ClearValues();

        // colOnSheetAll holds the distinct "stdId_specialBaseType" keys; fields with StdId 7 and
        // SpecialBaseType 0 and 1 give "7_0" and "7_1", two lists from the same source.
        List<string> colOnSheetAll = new List<string>();
        int specialBaseType = 0;
        string cboNameTemp = "";
        int stdId = 0;
        int row = 0;

        for (int i = 0; i < table.RecordNum; i++)
        {
            //为下拉字段添加下拉列表，两个表：case_dd(一个整数型和一个字符型用作cboName、stdId指定数据集、specialBaseType类型、文
            //档中具体位置colOnSheet)、case_dd_rf(两个整数型和一个字符型用作cboName、rtfId、ritId、rn（指定文档中第几行）、cn（指定文档中第几列）)
            stdId = table.GetFldValue<int>("StdId", i);
            specialBaseType = table.GetFldValue<int>("SpecialBaseType", i);
            cboNameTemp = string.Format("{0}_{1}", stdId, specialBaseType);


            if (!colOnSheetAll.Contains(cboNameTemp))
            {
                colOnSheetAll.Add(cboNameTemp);

                // The next case_dd row index is its current RecordNum, so a row is appended only
                // for a key not seen before.
                row = tableDd.RecordNum;

                tableDd.SetFldValue("kk", kk, row);

                tableDd.SetFldValue("cboName", cboNameTemp, row);

                tableDd.SetFldValue("colOnSheet", 0, row);

                tableDd.SetFldValue("ddType", 1, row);

                tableDd.SetFldValue("canedit",
                    table.GetFldValue<int>("StdMia", i), row);

                tableDd.SetFldValue("baseType",
                    table.GetFldValue<int>("BaseType", i), row);

                tableDd.SetFldValue("waiting", 1, row);

                tableDd.SetFldValue("SpecialBaseType", specialBaseType, row);
            }

            // case_dd_rf is indexed by i, so every combo field gets its own row even when it
            // shares a list with another field.
            tableDdRf.SetFldValue("kk", kk, i);

            tableDdRf.SetFldValue("cboName", cboNameTemp, i);

            tableDdRf.SetFldValue("rtfId",
                table.GetFldValue<int>("RtfId", i), i);

            tableDdRf.SetFldValue("rttId",
                table.GetFldValue<int>("RttId", i), i);

            tableDdRf.SetFldValue("rn", 0, i);

            tableDdRf.SetFldValue("cn", 0, i);

            tableDdRf.SetFldValue("locked",
                table.GetFldValue<int>("Locked", i), i);

        }

        if (!tableDd.Add2DB(-1, "", true, -1, false, true))
        {
            ThrowError(tableDd.ErrInfo);
        }

        if (!tableDdRf.Add2DB(-1, "", true, -1, false, true))
        {
            ThrowError(tableDdRf.ErrInfo);
        }


        // Every StdId used by a combo field is linked into one list to load the source definitions
        // from ES_FillStd.
        string stdIds = table.LinkFldValue("StdId");

        BOTable tableFillStd = m_oSqliteDB.GetTableDef_("ES_FillStd", true);

        tableFillStd.SetFilterIn("StdId", stdIds);

        if (!tableFillStd.GetList(false,
            "StdId,StdName,BuiltInId,DsType,Expr,DtId"))
        {
            ThrowError(tableFillStd.ErrInfo);
        }


        int dsType = 0;
        string expr = "";

        try
        {
            for (int i = 0; i < tableFillStd.RecordNum; i++)
            {
                stdId = tableFillStd.GetFldValue<int>("StdId", i);

                /*
                 * 07.09.01 普通下拉列表依赖的类型native type取专门的系统模型中数据集类型的关联类型
                 *                 ES_FillStt中的数据类型
                 */

                for (int j = 0; j < colOnSheetAll.Count; j++)
                {
                    // Each key is split back into [stdId, specialBaseType] so the matching source
                    // row can be loaded once for every special type.
                    int[] two = Pubfunc.ToIntArray(colOnSheetAll[j], '_');

                    // Every pair with a matching StdId is loaded, one value list per special
                    // base type.
                    if (two[0] == stdId)
                    {
                        specialBaseType = two[1];

                        dsType = tableFillStd.GetFldValue<int>("DsType", i);
                        expr = tableFillStd.GetFldValue<string>("Expr", i);

                        case_initData_ddV(kk, stdId,
                            tableFillStd.GetFldValue<int>("BuiltInId", i),
                            dsType,
                            expr,
                            specialBaseType);
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // Any exception from loading values is rethrown through ThrowError with only its
            // message.
            ThrowError(e.Message);
        }
    }



    private void case_initData_ddV(string kk, int stdId, int builtInId,
         int dsType, string expr, int specialBaseType)
    {
        // The recordset holds one value per row in column 0; an empty result writes nothing to
        // case_dd_v.
        using (IESRecordset rs = case_initData_ddV_getRs(builtInId, dsType, expr, stdId))
        {

            if (rs.eof)
            {
                return;
            }

            // row starts at -1 and is incremented before use, so the first value goes into row 0.
            int row = -1;

            BOTable aList = m_oSqliteDB.GetLocalTable("case_dd_v");
            aList.ClearValues();

            string cboNameTemp = string.Format("{0}_{1}", stdId, specialBaseType);

            string strV = "";

            while (!rs.eof)
            {
                row++;

                aList.SetFldValue("kk", kk, row);

                strV = _ToString(rs.get_fields(0));

                // DataNumberOnly keeps the first space-separated token, so "01 Sales" gives "01";
                // ConnectSymbol keeps the second, giving "Sales", and a value with no space is
                // kept whole.
                if (specialBaseType == (int)ESEnum_ComboSpecialType.DataNumberOnly && !string.IsNullOrEmpty(strV))
                {
                    aList.SetFldValue("v", strV.Split(new char[] { ' ' })[0], row);
                }
                else if (specialBaseType == (int)ESEnum_ComboSpecialType.ConnectSymbol && !string.IsNullOrEmpty(strV))
                {
                    if (strV.Split(new char[] { ' ' }).Length > 1)
                    {
                        aList.SetFldValue("v", strV.Split(new char[] { ' ' })[1], row);
                    }
                    else
                    {
                        aList.SetFldValue("v", strV, row);
                    }
                }
                else
                {
                    aList.SetFldValue("v", strV, row);
                }

                // Every value is tagged with the same "stdId_specialBaseType" name as its case_dd
                // row, linking the value to its list.
                aList.SetFldValue("cboName", cboNameTemp, row);

                rs.MoveNext();
            }

            rs.Close();

            if (!aList.Add2DB())
            {
                ThrowError(aList.ErrInfo);
            }
        }
    }




    private IESRecordset case_initData_ddV_getRs(int builtInId, int dsType, string expr, int stdId)
    {
        // A custom list of the expression type is evaluated by a rule agent on this connection
        // state and local database key, and its recordset goes through DBHelper.DataDecryptSM4_rs
        // before it is returned.
        if (builtInId == 0 && dsType == (int)CESEnum_StdDsType.expr)
        {
            cRuleAgent cRuleAgent = new cRuleAgent();
            cRuleAgent.Connect(this.m_oConnState, "", this.m_sLocalDbKey);

            IESRecordset RS = cRuleAgent.ApplySimple(expr, 0,
                (int)CESEnum_RuleBuildType.bsSth, "",
                "",
                "", "", null, true);

            // The agent reports failure through ErrNumber, not by throwing, so it is checked here.
            if (cRuleAgent.ErrNumber != 0)
            {
                ThrowError(cRuleAgent.ErrInfo);
            }

            return DBHelper.DataDecryptSM4_rs(RS, "");
        }
        else
        {
            string sql = "";
            var cesParams = new cESParams();

            if (builtInId != 0)
            {
                // The three system lists read department names in path order, roles that can be
                // assigned, and all user names.
                switch (builtInId)
                {
                    case (int)Enum_esSysStd.esCboDept://系统部门

                        sql = "select deptName from es_dept order by path";
                        break;
                    case (int)Enum_esSysStd.esCboRole: //角色s
                        sql = "select roleName from es_role where canassign=1";
                        break;
                    case (int)Enum_esSysStd.esCboUser: //用户
                        sql = "select userName from es_user";
                        break;
                }
            }
            else   //自定义下拉框
            {
                if (dsType == 0)
                {
                    // A custom value set with dsType 0 is read from ES_StdValSet in vNo order,
                    // with stdId bound as an integer parameter.
                    sql = "select value from ES_StdValSet where stdId=? order by vNo";
                    DBHelper.SetCol(ref cesParams, "stdId", stdId,
                        dataType: ESDataTypes.estInteger);
                }
            }

            // The query runs on the main database, m_oDba.
            return this.m_oDba.ExecQuery(sql, cesParams);
        }
    }




    /// <summary>
    /// for formcontrol table;
    /// the table has ControlType and MaxOfRow fields, 
    /// but data in it was never really used.
    /// </summary>
    private void case_initData_formcontrol(string rtId, string kk)
    {
        BOTable table = null;

        table = m_oSqliteDB.GetTableDef_("ES_v_Rtfs", true);

        table.SetFilter("RtId", rtId);
        table.SetFilter("StdType", (int)CESEnum_StdType.stdFormControl);


        if (!table.GetList(false, "RtfId,StdId"))
        {
            ThrowError(table.ErrInfo);
        }

        if (table.RecordNum == 0)
        {
            return;
        }


        // case_formcontrol gets one row per form-control field for this kk; the data and control
        // columns are filled in later by filtered updates.
        BOTable tableLocal = m_oSqliteDB.GetLocalTable("case_formcontrol");

        tableLocal.ClearValuesAndFilter();

        int stdId = 0;
        int row = 0;

        for (int i = 0; i < table.RecordNum; i++)//为窗体类型添加"下拉列表"
        {
            stdId = table.GetFldValue<int>("StdId", i);

            row = tableLocal.RecordNum;

            tableLocal.SetFldValue("kk", kk, row);
            tableLocal.SetFldValue("rtfId",
                table.GetFldValue<int>("RtfId", i), row);
            tableLocal.SetFldValue("stdId",
                table.GetFldValue<int>("stdId", i), row);
        }

        if (!tableLocal.Add2DB(-1, "", true, -1, false, true))
        {
            ThrowError(tableLocal.ErrInfo);
        }


        // The linked StdId list selects both the source definitions and the ES_StdFormControl
        // settings.
        string stdIds = table.LinkFldValue("StdId");


        BOTable tableFillStd = m_oSqliteDB.GetTableDef_("ES_FillStd", true);
        tableFillStd.SetFilterIn("StdId", stdIds);

        if (!tableFillStd.GetList(false,
            "StdId,StdName,DsType,Expr,BuiltInId,DtId"))
        {
            ThrowError(tableFillStd.ErrInfo);
        }

        // With no source or control rows the method returns, leaving only the kk, rtfId and stdId
        // columns written.
        if (tableFillStd.RecordNum == 0)
        {
            return;
        }



        BOTable tableFc = m_oSqliteDB.GetTableDef_("ES_StdFormControl", true);
        tableFc.SetFilterIn("StdId", stdIds);

        if (!tableFc.GetList(false,
            "StdId,ControlType,MaxOfRow,SplitChar"))
        {
            ThrowError(tableFc.ErrInfo);
        }

        if (tableFc.RecordNum == 0)
        {
            return;
        }

        // splitCharAll keeps the first SplitChar found for each StdId and is used as the separator
        // when joining values.
        Dictionary<int, string> splitCharAll = new Dictionary<int,string>();


        for (int i = 0; i < tableFc.RecordNum; i++)
        {
            stdId = tableFc.GetFldValue<int>("StdId", i);

            if (!splitCharAll.ContainsKey(stdId))
            {
                splitCharAll.Add(stdId,
                    tableFc.GetFldValue<string>("SplitChar", i));
            }
        }


        try
        {
            int dsType = 0;
            string expr = "";


            string sql = "";
            var cesParams = new cESParams();
            CLDBCommon.IESRecordset rs = null;
            

            for (int i = 0; i < tableFillStd.RecordNum; i++)//为窗体类型添加"下拉列表"
            {
                stdId = tableFillStd.GetFldValue<int>("StdId", i);

                /*
                 * 07.09.01 普通下拉列表依赖的类型native type取专门的系统模型中数据集类型的关联类型
                 *                 ES_FillStt中的数据类型
                 */


                dsType = tableFillStd.GetFldValue<int>("DsType", i);
                expr = tableFillStd.GetFldValue<string>("Expr", i);

                if (dsType == (int)CESEnum_StdDsType.expr)
                {
                    cRuleAgent cRuleAgent = new cRuleAgent();
                    cRuleAgent.Connect(this.m_oConnState, "", this.m_sLocalDbKey);

                    rs = cRuleAgent.ApplySimple(expr, 0,
                        (int)CESEnum_RuleBuildType.bsSth, "",
                        "",
                        "", "", null, true);

                    if (cRuleAgent.ErrNumber != 0)
                    {
                        ThrowError(cRuleAgent.ErrInfo);
                    }
                }
                else
                {
                    // A fresh parameter set on each pass keeps earlier stdId bindings out of the
                    // next query.
                    cesParams = new cESParams();

                    // Only a memo value type sets a query here, reading ES_StdValSet in vNo order.
                    if (dsType == (int)CESEnum_StdValType.memo)
                    {
                        sql = "select value from ES_StdValSet where stdId=? order by vNo";
                        DBHelper.SetCol(ref cesParams, "stdId", stdId,
                            dataType: ESDataTypes.estInteger);
                    }
                    rs = m_oDba.ExecQuery(sql, cesParams);
                }

                if (!rs.eof)
                {
                    // The separator falls back to "," when the control row has no SplitChar or an
                    // empty one.
                    string splitChar = (splitCharAll.ContainsKey(stdId) && !string.IsNullOrEmpty(splitCharAll[stdId])) ?
                        splitCharAll[stdId] : ",";

                    string data = "";

                    // The using block disposes the recordset once every value has been appended.
                    using (CLDBCommon.IESRecordset theRs = rs)
                    {
                        string strV = "";

                        while (!rs.eof)
                        {
                            //拼接字符串，规定最多拼200个字符,处理的多行：当列有多行时，splitchar分割不同行，当前行超过200个字节，也算换行
                            strV = _ToString(rs.get_fields(0));

                            // Text values from an expression source are decrypted one by one with
                            // DBHelper.DataDecryptSM4 before joining.
                            if (dsType == (int)CESEnum_StdDsType.expr && rs.get_fieldType(0) == ESDataTypes.estNChar)
                            {
                                strV = DBHelper.DataDecryptSM4(strV);
                            }

                            Pubfunc.f_appItemToList(strV, ref data,
                                splitChar);

                            rs.MoveNext();
                        }
                    }

                    // The joined text is written to every case_formcontrol row of this kk with the
                    // same stdId.
                    tableLocal.ClearValuesAndFilter();
                    tableLocal.SetFilter("stdId", stdId);
                    tableLocal.SetFilter("kk", kk);

                    tableLocal.SetFldValue("data", data);

                    if (!tableLocal.UpdateByFilter("data"))
                    {
                        ThrowError(tableLocal.ErrInfo);
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            ThrowError(e.Message);
        }


        // The second pass copies ControlType, MaxOfRow and the raw SplitChar onto the local rows;
        // when several control rows share a StdId, the last one read wins.
        int ct = 0;
        int maxOfRow = 0;
        string sChar = "";

        for (int i = 0; i < tableFc.RecordNum; i++)
        {
            stdId = tableFc.GetFldValue<int>("StdId", i);

            ct = tableFc.GetFldValue<int>("ControlType", i);
            maxOfRow = tableFc.GetFldValue<int>("MaxOfRow", i);
            sChar = tableFc.GetFldValue<string>("SplitChar", i);

            tableLocal.ClearValuesAndFilter();
            tableLocal.SetFilter("stdId", stdId);
            tableLocal.SetFilter("kk", kk);

            tableLocal.SetFldValue("ct", ct);
            tableLocal.SetFldValue("maxOfRow", maxOfRow);
            tableLocal.SetFldValue("splitChar", sChar);

            if (!tableLocal.UpdateByFilter("ct,maxOfRow,splitChar"))
            {
                ThrowError(tableLocal.ErrInfo);
            }

        }
    }

    /// <summary>
    /// entr.01.09
    /// 刷新模型runtime tmp对应的用户信息，包括：下载模板实例数据表列结构、业务工作台隐藏字段列表、用户的业务工作台上的工作区权限
    /// </summary>
    /// <param name="tabs">这两个参数用来接收模板对应的临时表的结构信息和其中的隐藏字段列表信息</param>
    /// <param name="userTmpAcl">参数userTmpAcl接收从模板隐藏字段列表转换权限信息</param>
    /// <param name="tId">工作流模板id</param>
    /// <returns>true：从es_rt_field和es_rt_table中获取的模型对应的数据表下载数据成功（已经把此方法的功能扩展到获取用户数据选项/业务权限）；false：未知意外错误</returns>
    public bool GetBenchTmpTable(ref ESRtTables tabs, ref cUserTmpAcl userTmpAcl, string rtId,
        int userId, CESType_UserOption userOption, int tId = 0, bool getTmpAuthAndHiddenFlds = true, bool excludeHidden = true)
    {
        try
        {
            // Errors from an earlier call are cleared so that a false return reflects only this
            // call.
            ClearErr();

            bool isChanged = false;
            int userCount = 0;
            // CheckTmpChange_ reports whether the shared temporary-table definition changed and
            // how many users it has; the local copy is refreshed only when it did.
            m_oSqliteDB.CheckTmpChange_(rtId, ref isChanged, ref userCount);


            if (isChanged)//如果下载在线共享临时表的临时表结构信息没有更新则更新
            {
                m_oSqliteDB.TmpTableDef2Local(rtId, userCount, isChanged);
            }

            //tabs参数接收从在线共享临时库的es_rt_field和es_rt_table中获取的模型对应的数据表结构信息
            ESRtTableRepo repo = new ESRtTableRepo();
            repo.Connect(m_oDba2Local);

            // Only tables already created for this template are loaded, and hidden ones are left
            // out when excludeHidden is true.
            CESType_FilterRtTable cond = new CESType_FilterRtTable();
            cond.CreatedOnly = true;
            cond.ExcludeHidden = excludeHidden;
            cond.RtId = rtId;

            tabs = repo.GetAll(cond, withFlds: true, getAttchFlds: true);

            foreach (ESRtTable tab in tabs)
            {
                // Every table is stamped with the DBMS type of the current connection.
                tab.DBMSType2 = dba.DBMSType;
            }


            //从工作流模板的隐藏字段中获得不可见字段列表，返回值的区段以“，”进行分割
            if (getTmpAuthAndHiddenFlds)
            {
                // When the permission step fails it has already recorded its error, so false is
                // passed straight back.
                if (!GetBenchTmpTable_auth(ref tabs, ref userTmpAcl, rtId, userId, userOption, tId))
                {
                    return false;
                }

                // AllowSysCol comes from the template properties in the local store and is set
                // only when permissions were also loaded.
                cTmpRepo repo2 = new cTmpRepo();
                cTmp tmp = new cTmp();
                tmp.RtId = rtId;

                repo2.GetProp_Local(m_sLocalDbKey, ref tmp);
                tabs.AllowSysCol = tmp.Prop.AllowSysCol;
            }

            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESM.GetBenchTmpTable: " + e.Message,
                    CESEnum_ErrType.Customed);

            return false;
        }
    }
    /// <summary>
    /// entr.01.10
    /// 将获取数据子表权限、业务用户权限和任务隐藏字段列表的程序集中一起，以支持更多的调用功能，包括在Runtime录入窗看到任务字段的不可见功能
    /// </summary>
    /// <param name="tabs">这两个参数用来接收模板对应的临时表的结构信息和其中的隐藏字段列表信息</param>
    /// <param name="userTmpAcl">参数userTmpAcl接收从模板隐藏字段列表转换权限信息</param>
    /// <param name="rtId">单据模板id</param>
    /// <param name="userId">用户Id</param>
    /// <param name="tId">工作流模板id</param>
    /// <remarks>无论在线共享临时表是否发生变化，都只刷新模型runtime数据相对应的用户信息，而不更新模型的解析结果、控制规则（需要单独调用公共方法RltUpdateAllRtModel）</remarks>
    public bool GetBenchTmpTable_auth(ref ESRtTables tabs, ref cUserTmpAcl userTmpAcl, string rtId, int userId, CESType_UserOption userOption, int tId = 0)
    {
        try
        {
            ClearErr();

            // allHiddenFlds receives the template hidden list, and userAuth receives the user's
            // authorisation data, both from GetUserAuthData_.
            string allHiddenFlds = "";
            string strTotalHiddenFlds = "";
            string userAuth = "";
            string hiddenFldsTask = "";

            cTmpRepo repo = new cTmpRepo();
            repo.Connect(m_oDba);

            //hiddenFlds 为用户子表权限中的模板隐藏子表，userTmpAcl参数接收从模板隐藏字段列表转换权限信息
            userAuth = repo.GetUserAuthData_(rtId, userId, tId, ref allHiddenFlds, ref userTmpAcl);

            strTotalHiddenFlds = allHiddenFlds;

            // The collection's HiddenFlds keeps only the template list, while each table below
            // gets the total list that also includes the task's fields.
            tabs.HiddenFlds = allHiddenFlds;


            // Print, export, init and workflow flags are copied one to one from the user's
            // template ACL.
            tabs.bPrint = userTmpAcl.print;
            tabs.bExport = userTmpAcl.export;
            tabs.bExportList = userTmpAcl.exportList;
            tabs.bInitData = userTmpAcl.initData;
            tabs.bInitPic = userTmpAcl.initPic;

            tabs.bWfProc = userTmpAcl.wfProc;
            tabs.bBatchUpd = userTmpAcl.batchUpd;


            // With tId 0 no task list is added; otherwise the task's plain Hidden=1 list is
            // appended, since the default call skips the finished-task step.
            if (tId != 0)
            {
                hiddenFldsTask = _case_getFldsHidden(tId);

                if (!string.IsNullOrEmpty(hiddenFldsTask))
                {
                    Pubfunc.f_appItemToList(hiddenFldsTask, ref strTotalHiddenFlds);
                }
            }


            tabs.TotalHiddenFlds = strTotalHiddenFlds;

            // The user data options are worked out once from the whole collection and shared by
            // every table.
            var dataOption = getUserDataOptions(userOption, tabs);

            // Each table gets the same authorisation string, total hidden list and workbench
            // option.
            foreach (ESRtTable benchItem in tabs)
            {
                benchItem.UserAuth = userAuth;
                benchItem.HiddenFlds = strTotalHiddenFlds;
                benchItem.HiddenFldsOnWorkbench = dataOption;
            }

            return true;        
        }
        catch (Exception e)
        {
            SetErr("Error in ESM.GetTmpTable_auth: " + e.Message,
                    CESEnum_ErrType.Customed);

            return false;
        }
    }

    /// <summary>
    /// Text of a recordset value; null and DBNull give "".
    /// </summary>
    private static string _ToString(object v)
    {
        // The value lists in case_initData_ddV and case_initData_formcontrol use this to turn
        // recordset values into text.
        return (v == null || v == DBNull.Value) ? "" : v.ToString();
    }
}
