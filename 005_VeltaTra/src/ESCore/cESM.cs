/*
 * Applies distribution rules to a record set in three ways: as new cases in a destination table
 * type, as Word documents filled from a template, or as Web API calls. Each path first copies the
 * incoming rows into a local table named "t_" plus the rule id. It then groups those rows under
 * generated kk values, so each group becomes one case, one document or one request. The case path
 * allocates case ids, may start workflow items, saves each case and then copies picture and link
 * values into the saved rows. Rule definitions and the workflow and sender flags are cached in
 * member dictionaries across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.IO;
using CLDBCommon;
using System.IO.Compression;
using System.Drawing.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Services.Description;
using Newtonsoft.Json;
using NPOI.HPSF;
using NPOI.SS.Formula.Functions;
using SpireHelper;

    public partial class cESM:BaseDBOperator
    {     

        #region 分发新病例
        /// <summary>
        /// Creates one new case per group of source rows. The order is needed: rows are copied
        /// locally, grouped, given case ids, and workflow items are started before any save so each
        /// save can carry its work item and process ids. Picture and link columns come last because
        /// copying them needs the new case id. Nothing is saved when rs is at eof or no group is
        /// produced, and the new ids are merged into result as comma lists.
        /// </summary>
        private void _URuleApply_NewCase(ref cSaveResult result, IESRecordset rs, cRuleBase rule, string kk, int userId, string preRcId, bool manualApply = false,bool inBatch=false)
        {
            if (rs.eof) return;

            // Picture files are taken from m_sOriginKK when it is set, otherwise from the kk
            // passed in; picPrePath is later the source folder for both the MD5 check and the
            // copy.
            string picPrePath = "";
            if (string.IsNullOrEmpty(m_sOriginKK))
            {
                picPrePath = kk;        //源文件
            }
            else
            {
                picPrePath = m_sOriginKK;
            }

            string destTabType = rule.RtIdDest;
            string ruleId = "t_" + rule.RuleId; // the local table of the rule's rows

            //原始数据导入local                                   
            BOTable oSourceTable = _URuleApply_NewCase_Rs2LocalDB(ruleId, rs);

            //目标表准备，导入结构，清空数据
            string sql = "";
            // Outside a batch the destination template is refreshed and its local tables are
            // rebuilt; a batch call skips this rebuild.
            if (!inBatch) {
                cTmpRepo oTmp = new cTmpRepo();
                oTmp.Connect(m_oConnState, "", "");
                oTmp.RefreshTmp_(m_oSqliteDB, destTabType, ref sql, ref sql, ref sql, CESEnum_fileFormat.xls, true);
                m_oSqliteDB.CreateLocalTable_();
            }
            

            // m_oTabs holds the destination's sub-tables and fields; the FindFld and ItemById
            // calls below read from it.
            m_oTabs = _Case_GetTabs_(destTabType);

            //源数据取规则，排除相邻重复，分组，分配病例号
            cRuleNewCase r;
            // The new-case rule is cached per rule id in m_hRuleNewCases, so the repository is
            // read only on the first use of each rule.
            if (m_hRuleNewCases.ContainsKey(rule.RuleId))
            {
                r = m_hRuleNewCases[rule.RuleId];
            }
            else
            {
                cRuleNewCaseRepo oRepo = new cRuleNewCaseRepo();
                oRepo.Connect(m_oDba);
                r = oRepo.GetOne(rule.RuleId);
                m_hRuleNewCases.Add(rule.RuleId, r);
            }

            Dictionary<string, InnerType_NewForm> hNewForm = new Dictionary<string, InnerType_NewForm>();
            Dictionary<string, string> hKks = new Dictionary<string, string>();
            Dictionary<string, string> hRcIds = new Dictionary<string, string>();
            // Fills hNewForm keyed by each group's kk; an empty result means there is no case to
            // create.
            _URuleApply_newCase_makeData(r, ruleId, userId, ref hNewForm, oSourceTable);
            if (hNewForm.Count == 0) { return; }

            InnerType_NewForm tmpFrom = null;

            // Ids for all groups are requested in one call and returned as a comma list. They are
            // handed out in the dictionary's enumeration order, so with ids "a,b,c" the first
            // group gets "a".
            string rcIds = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, hNewForm.Count);
            string[] rcId_Array = rcIds.Split(',');
            int rcId_idx = -1;
            Dictionary<string, string> rcId2wiKk = new Dictionary<string, string>(); //自动提交的时候 给工作表id赋值 需要用到病例号 不姓名经过rcId关系 无法获取病例号 用此暂存
            cRcOperators rcOperators = new cRcOperators();
            CESType_RcOperator cesRcOperator = null;
            int fillerId = 0;

            foreach (string newKk in hNewForm.Keys)
            {
                rcId_idx++;
                tmpFrom = hNewForm[newKk];
                tmpFrom.rcId = rcId_Array[rcId_idx];

                // rcId2wiKk lets the workflow step below find the group behind the n-th case id,
                // because work item ids come back by position, not by key.
                rcId2wiKk.Add(rcId_Array[rcId_idx], newKk);

                cesRcOperator = new CESType_RcOperator();
                cesRcOperator.RcId = tmpFrom.rcId;
                // The group's filler id is resolved to a user and the resolved UserId is written
                // back; fillerId keeps the first group's user for caseFillProp below.
                cesRcOperator.opUser = _getUserInfoById(tmpFrom.fillerId);
                rcOperators.Add(cesRcOperator);

                tmpFrom.fillerId = cesRcOperator.opUser.UserId;
                if (fillerId == 0)
                {
                    fillerId = cesRcOperator.opUser.UserId;
                }
            }

            string oldKk = "";
            string newWiIds = "";
            string newPiIds = "";
            int wiStatus = 0;
            string wiAssignId = "";
            bool hasWorkflow = false;
            // Whether the destination type has a workflow is cached per type in m_hHasWorkflow.
            if (m_hHasWorkflow.ContainsKey(destTabType))
            {
                hasWorkflow = m_hHasWorkflow[destTabType];
            }
            else 
            {
                cWorkflowRepo oRepo = new cWorkflowRepo();
                oRepo.Connect(m_oDba);
                hasWorkflow = oRepo.HasWorkflow(destTabType, true);
                m_hHasWorkflow.Add(destTabType, hasWorkflow);
            }
            bool saveNoEnd = false;
            //工作流 先创建工作表 再保存病例
            if (hasWorkflow)
            {
                // The sender flag is cached per type and read through the local connection
                // m_oDba2Local, unlike the workflow flag.
                if (!m_hHasWorkflowSender.ContainsKey(destTabType)) {
                    cWorkflowRepo oRepo = new cWorkflowRepo();
                    oRepo.Connect(m_oDba2Local);
                    m_hHasWorkflowSender.Add(destTabType, oRepo.HasWorkflowSender(destTabType));
                }
                // saveNoEnd steers both _CaseSave and the table the picture update writes to. It
                // is true when the workflow has a sender; otherwise it is true only if the rule
                // does not auto-commit.
                if (m_hHasWorkflowSender[destTabType])
                {
                    saveNoEnd = true;
                }
                else
                {
                    saveNoEnd = !r.AutoCommit;
                }
                // Starts work items for the ids in rcIds; the returned work item ids are merged
                // into result.newNormalWiIds.
                _StartProcCase(destTabType, rcIds, ref newWiIds, ref newPiIds, ref wiStatus, ref wiAssignId, rcOperators);
                Pubfunc.f_mergeSet(newWiIds, ref result.newNormalWiIds, ',');

                string[] wiIds_Array = newWiIds.Split(',');
                string[] piIds_Array = newPiIds.Split(',');

                // Work item and process ids are paired with cases by position: the n-th wi and pi
                // id go to the group that received rcId_Array[n].
                for (rcId_idx = 0; rcId_idx < rcId_Array.Length; rcId_idx++)
                {
                    oldKk = rcId2wiKk[rcId_Array[rcId_idx]];
                    tmpFrom = hNewForm[oldKk];
                    tmpFrom.wiId = wiIds_Array[rcId_idx];
                    tmpFrom.piId = piIds_Array[rcId_idx];
                }
            }

            bool hasPic = false;
            bool hasLink = false;
            bool hasSpecial = false;
            string tmpSql = "";
            Dictionary<int, string> Fields = new Dictionary<int, string>();
            ESRtField fld = null;
            // Only picture and link destination fields are collected. They are grouped by
            // sub-table id into a list such as "F12,F15", which later becomes the column list of
            // the local query. hasPic and hasLink are passed on to _CaseSave.
            foreach (CESType_URuleFillRt oFillRt in r.FillManner)
            {
                fld = m_oTabs.FindFld(oFillRt.RtfIdDest);
                if (!hasSpecial && fld.FldSpecial) {
                        hasSpecial = true;
                }
                
                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic || fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    if (!hasPic && fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        hasPic = true;
                    }

                    if (!hasLink && fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                    {
                        hasLink = true;
                    }

                    if (Fields.ContainsKey(oFillRt.RttId))
                    {
                        tmpSql = Fields[oFillRt.RttId];
                    }
                    else
                    {
                        tmpSql = "";
                        Fields.Add(oFillRt.RttId, tmpSql);
                    }
                    Pubfunc.f_appItemToList("F" + oFillRt.RtfIdDest.ToString(), ref tmpSql, ",", false);
                    Fields[oFillRt.RttId] = tmpSql;
                }
            }
            
            // caseFillProp runs once with the first group's filler; its m_oFillProp.fldsHasAuth
            // decides which fields receive initial values on a new case.
            caseFillProp(destTabType, fillerId, wiStatus, false);
            List<CESType_FldInitOnNewCase> FldInitOnNewCase = case_InitData_getRs(destTabType, m_oFillProp.fldsHasAuth);
            bool hasInitData = FldInitOnNewCase.Count > 0;
            string tmpStr = "";
            string newRcid = "";
            string newWiId = "";
            string newPiId = "";
            cSaveResult saveRst = new cSaveResult();
            IESRecordset fillRs = null;
            BOTable rsTab = null;
            foreach (InnerType_NewForm oNewForm in hNewForm.Values)
            {
                newRcid = oNewForm.rcId;
                newWiId = oNewForm.wiId;
                newPiId = oNewForm.piId;
                kk = oNewForm.kk;
                // Initial values are written into the group's data before the save, so the saved
                // case includes them.
                if (hasInitData)
                {
                    // Each group passes its own filler id here.
                    case_initData_fill(destTabType, kk, oNewForm.fillerId, m_oFillProp.fldsHasAuth, m_oConnState.loginInfo.sesId, newRcid, ref tmpStr, newWiId, FldInitOnNewCase);
                }

                // saveRst is reused for every group and cleared, so each save reports only its own
                // ids before they are merged.
                saveRst.clear();

                // Saves the group as case newRcid with its work item and process ids, passing on
                // the picture and link flags computed above.
                _CaseSave(kk, destTabType, newRcid, ref saveRst, true, newWiId, wiStatus, wiAssignId,
                saveNoEnd, oNewForm.fillerId, "", false, hasPic, hasLink, hasPic, true, newPiId,"", Enum_AutoCommitType.None);
                Pubfunc.f_mergeSet(saveRst.newNormalWiIds, ref result.newNormalWiIds, ',');
                Pubfunc.f_mergeSet(saveRst.ReSaveRcIds, ref result.ReSaveRcIds, ',');
                // With quick open each case is queued as "rcId:wiId"; without a workflow nothing
                // follows the colon.
                if (r.IfQuickOpen) {
                    Pubfunc.f_appItemToList(string.Format("{0}:{1}", newRcid, newWiId), ref result.OpenIds, ",", false);
                }
                // Cases flagged for re-save are added to result.ReSaveRcIds, next to any the save
                // itself reported.
                if (r.ReSave)
                {
                    Pubfunc.f_appItemToList(newRcid, ref result.ReSaveRcIds, ",", false);
                }
            }

            // The allocated case and work item ids are marked as used only after every save has
            // run.
            m_oIdRepo.MarkUsed(rcIds, newWiIds);
            // When no picture or link field is filled, the copy step below is skipped.
            if (Fields.Count == 0) { return; }
            string sql2 = "";
            string tmpFld = "";
            string fVal = "";
            string kkNew = "";
            int rn = 0;
            int oRn = 0;
            int cn = 0;
            int oCn = 0;
            CESEnum_PicOrLink picOrLink = CESEnum_PicOrLink.none;
            string fVal_Update = "";
            // {0} is the table name and {1} the field's column; the row is addressed by table
            // type, case id, row number and column number.
            string sql_updatePic = "update {0} set {1}=?  where ExcelServerRtId=? and ExcelServerRcId=? and ExcelServerRn=? and ExcelServerCn=?";
            CLDBCommon.cESParams oParams = new CLDBCommon.cESParams();
            string sql_updatePicOrLink = "";
            ESRtTable oSubTable = null;

            #region 图片仅复制 重新对应病例

            Dictionary<string, string> hRecordPics = new Dictionary<string, string>(); //保存已经复制过的图片 防止相同图片重复复制
            Dictionary<string, string> hFileMd = new Dictionary<string, string>(); //记录文件对应的md5

            foreach (InnerType_NewForm oNewForm in hNewForm.Values)
            {
                kkNew = oNewForm.kk;
                newRcid = oNewForm.rcId;
                // hRecordPics is reset for each case, so a picture is copied once per column
                // within a case but again for each new case. hFileMd is kept across cases, so each
                // source value is hashed only once.
                hRecordPics = new Dictionary<string, string>();
                foreach (int Id in Fields.Keys)
                {
                    // Each sub-table's local rows for this group are read, limited to the
                    // collected F columns.
                    oSubTable = m_oTabs.ItemById(Id);
                    rsTab = oSubTable.LocalTableDef_();
                    rsTab.Connect(m_oDba2Local);
                    rsTab.ClearValuesAndFilter();
                    rsTab.SetFilter("kk", kkNew, "=");
                    sql2 = Fields[Id];
                    using (fillRs = rsTab.GetRs(false, sql2, "", 0, false, false, false))
                    {
                        // A null record set raises the table's error; an empty one moves on to the
                        // next sub-table.
                        if (fillRs == null) { ThrowError(rsTab.ErrInfo); }
                        if (fillRs.eof) { continue; }
                        oRn = 0;
                        while (!fillRs.eof)
                        {
                            // oRn counts rows from 1 within this sub-table and group and is used
                            // as the row number of the update.
                            oRn++;

                            for (int i = 0; i < fillRs.fieldCount; i++)
                            {
                                tmpFld = fillRs.get_fieldName(i);
                                fVal = fillRs.get_fieldsText(i);
                                if (string.IsNullOrEmpty(fVal)) { continue; }
                                // Column names are "F" plus the field id, so "F12" gives oCn 12.
                                oCn = int.Parse(tmpFld.Substring(1));
                                fld = oSubTable.Fields.ItemById(oCn);
                                picOrLink = fld.BaseType == CESEnum_BaseType.esBaseTypePic ? CESEnum_PicOrLink.pic : CESEnum_PicOrLink.link;

                                fVal_Update = "";
                                // rn and cn are derived from the sub-table style and this row, and
                                // are passed to the copy routines.
                                _getRowAndColumnWithRtFld(oSubTable.Style, fld, oRn, 0, ref rn, ref cn);
                                // The MD5 of each picture file under picPrePath is computed once
                                // per distinct source value.
                                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic && !hFileMd.ContainsKey(fVal)) {
                                    hFileMd.Add(fVal,GetFileMD5(picPrePath,fVal));
                                }

                                // A picture already copied for the same column and file content
                                // reuses the stored value from before. For example, two rows in
                                // column 12 holding files with equal MD5 share one copy.
                                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic && hRecordPics.ContainsKey(oCn.ToString()+"|"+ hFileMd[fVal]))
                                {
                                    fVal_Update = hRecordPics[oCn.ToString() + "|" + hFileMd[fVal]];
                                }
                                else
                                {
                                    // Manual and automatic application use different copy
                                    // routines; both put the new stored value into fVal_Update.
                                    if (manualApply)
                                    {
                                        _URuleApply_UpdatePicOrLinkWithManual(picOrLink, fVal, ref fVal_Update, destTabType, newRcid, picPrePath,
                                      kkNew, fld.SheetId, oCn, rn, cn, true, preRcId);
                                    }
                                    else
                                    {
                                        m_oESPic.CopyFileTo_(picOrLink, ref fVal_Update, fVal, destTabType, preRcId, picPrePath, false,
                                    newRcid, fld.SheetId, oCn, rn, cn);
                                    }
                                   
                                    // Only pictures are remembered for reuse; a link is copied
                                    // every time it appears.
                                    if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                                    {
                                        hRecordPics.Add(oCn.ToString() + "|" + hFileMd[fVal], fVal_Update);
                                    }
                                }

                                // Only a non-empty result is written back; an empty one leaves the
                                // saved value untouched.
                                if (!string.IsNullOrEmpty(fVal_Update))
                                {
                                    //dba_exec 更新
                                    oParams.Clear();
                                    DBHelper.SetCol(ref oParams, "fld", fVal_Update, CLDBCommon.ESDataTypes.esString, false);
                                    DBHelper.SetCol(ref oParams, "rtId", destTabType, CLDBCommon.ESDataTypes.esString, false);
                                    DBHelper.SetCol(ref oParams, "rcId", newRcid, CLDBCommon.ESDataTypes.esString, false);
                                    DBHelper.SetCol(ref oParams, "rn", oRn, CLDBCommon.ESDataTypes.esInt, false);
                                    DBHelper.SetCol(ref oParams, "cn", 0, CLDBCommon.ESDataTypes.esInt, false);
                                    // When saveNoEnd is set the update targets the sub-table's
                                    // "_wi" table, bracketed for the database type; otherwise it
                                    // targets the table's reference name.
                                    sql_updatePicOrLink = string.Format(sql_updatePic, saveNoEnd ? SqlHelper.AddSquareBrackets(oSubTable.Name + "_wi", m_oDba.DBMSType) : oSubTable.RefName,
                                    fld.RealName);
                                    m_oDba.ExecSql(ref sql_updatePicOrLink, oParams, "", false, 1, 0);
                                }
                            }

                            fillRs.MoveNext();
                        }
                    }
                }
            }
            #endregion
        }
        #endregion

        #region 分发Word
        /// <summary>
        /// Fills the rule's Word template from grouped source rows. Without mail merge one file is
        /// written per group; with mail merge all groups are gathered and one file is written after
        /// the loop. File names go to result.OpenWordFiles when the rule asks for quick open or the
        /// code runs on the web, and the picture work folder is deleted at the end.
        /// </summary>
        private void _URuleApply_NewWord(ref cSaveResult result, IESRecordset rs, cRuleBase rule, string kk, bool manualApply = false)
        {
            if (rs.eof) return;

            // Here destTabType is the local source table name, not a destination type.
            string destTabType = "t_" + rule.RuleId;

            //原始数据导入local                   
            BOTable oSourceTable = _URuleApply_NewCase_Rs2LocalDB(destTabType, rs);

            //取出Word模板对应的表信息 按照表类型创建表
            cRuleNewWordRepo o = new cRuleNewWordRepo();
            o.Connect(m_oDba);
            cRuleNewWord r = o.GetOne(rule.RuleId);

            ESRtTableRepo oRtTableRepo = new ESRtTableRepo();
            oRtTableRepo.Connect(st, "", "");
            ESRtTables rss = oRtTableRepo.GetAll(r.RtIdDest, true, false, false, false);
            if (rss == null) ThrowError(oRtTableRepo.ErrInfo);

            bool tableIsChange = false;
            // If the template definition cannot be brought into the local store, the method
            // returns with no output. Local tables are rebuilt only when that definition changed.
            if (!m_oSqliteDB.TmpDef2Local_Word(r.RtIdDest, ref tableIsChange))
            {
                return;
            }
            if (tableIsChange)
            {
                foreach (ESRtTable rtTable in rss)
                {
                    oRtTableRepo.CreateLocalAppTable_(rtTable, m_oDba2Local);
                }
            }

            //源数据取规则，排除相邻重复，分组，分配病例号
            Dictionary<string, InnerType_NewForm> hNewForm = new Dictionary<string, InnerType_NewForm>();
            Dictionary<string, string> hKks = new Dictionary<string, string>();
            Dictionary<string, string> hRcIds = new Dictionary<string, string>();
            // Groups the rows and writes them into the local T tables under new kk values.
            _URuleApply_newWord_makeData(r, destTabType, ref hNewForm);
            if (hNewForm.Count == 0) { return; }

            //获取Word模板
            string tmpId = rule.RtIdDest;
            ESTmpWordRepo ope = new ESTmpWordRepo();
            ope.Connect(st, "", "");
            ESTmpWord tmp = ope.GetOne(tmpId, CESEnum_KeyName.esById, true);
            string dir = GetWordFileDir();
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }


             Dictionary<string, string> wordPic = GetWordPic(rs, rss, kk, manualApply); //图片部分需要转换成word可用路径

            Dictionary<string, Dictionary<string, object>> dtData = new Dictionary<string, Dictionary<string, object>>();
            Dictionary<string, object> dtOne = new Dictionary<string, object>();
            ESRtField fld = null;
            WordData wordData = null;
            string tabKey = "";
            string kk2 = "";
            IESRecordset fillRs = null;
            string sql = "";
            CLDBCommon.cESParams kkParams = null;
            // Each group's kk selects its rows in every local sub-table.
            foreach (InnerType_NewForm oNewForm in hNewForm.Values)
            {
                kk2 = oNewForm.kk;
                if (!tmp.MailMerge)         //套打 无mm会将多个mm合并成1页 此处数据每次清空 去词条套打一条分发一条 
                {
                    dtData = new Dictionary<string, Dictionary<string, object>>();
                }
                foreach (ESRtTable oSubTable in rss)
                {
                    // The kk value is passed as a parameter, not joined into the SQL text.
                    sql = "select * from T" + oSubTable.Id.ToString() + " where kk=?";
                    kkParams = new CLDBCommon.cESParams();
                    kkParams.SetText(0, "kk", kk2);
                    using (fillRs = m_oDba2Local.ExecQuery(sql, kkParams))
                    {
                        if (fillRs.eof) { continue; }
                        //套打 数据模型统一append到同一个词条上 word打印数据模型部分也需要据库词条转换
                        if (!tmp.MailMerge)
                        {
                            // Without mail merge each sub-table starts a fresh field map. With
                            // mail merge dtOne is one dictionary shared by every sub-table and
                            // group, so every tabKey points to the same growing map.
                            dtOne = new Dictionary<string, object>();
                        }
                        while (!fillRs.eof)
                        {
                            for (int i = 0; i < fillRs.fieldCount - 1; i++)
                            {
                                // Only columns named "F" plus an id, in either case, hold field
                                // values. Each value is appended to the list under the field's
                                // name, so a detail table gives one entry per row.
                                if (fillRs.get_fieldName(i).ToLower().StartsWith("f"))
                                {
                                    wordData = new WordData();
                                    fld = rss.FindFld(int.Parse(fillRs.get_fieldName(i).Substring(1)));
                                    if (fld != null)
                                    {
                                        ArrayList oneData = null;
                                        if (dtOne.ContainsKey(fld.Name))
                                        {
                                            oneData = (ArrayList)dtOne[fld.Name];
                                        }
                                        else
                                        {
                                            oneData = new ArrayList();
                                        }
                                        wordData.BaseType = fld.BaseType;
                                        wordData.DataFormat = fld.DataFormat;
                                        if (wordData.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                        {
                                            wordData.TimeFmt = fld.TimeFmt;
                                        }
                                        // Picture values found in wordPic are replaced by their
                                        // local file path; other values are passed to Word
                                        // unchanged.
                                        if (wordData.BaseType == CESEnum_BaseType.esBaseTypePic)
                                        {
                                            if (wordPic.ContainsKey(fillRs.get_fieldsText(i)))
                                            {
                                                wordData.Val = wordPic[fillRs.get_fieldsText(i)];
                                            }
                                            else
                                            {
                                                wordData.Val = fillRs.get_fieldsText(i);
                                            }
                                        }
                                        else
                                        {
                                            wordData.Val = fillRs.get_fields(i);
                                        }
                                        oneData.Add(wordData);
                                        if (dtOne.ContainsKey(fld.Name))
                                        {
                                            dtOne[fld.Name] = oneData;
                                        }
                                        else
                                        {
                                            dtOne.Add(fld.Name, oneData);
                                        }
                                    }
                                }
                            }
                            fillRs.MoveNext();
                        }
                        if (dtOne.Count > 0)
                        {
                            // Tables are keyed as "T", the id, "|" and the style number, so table
                            // 7 with style 1 gives "T7|1".
                            tabKey = "T" + oSubTable.Id.ToString() + "|" + ((int)oSubTable.Style).ToString();
                            if (dtData.ContainsKey(tabKey))
                            {
                                dtData[tabKey] = dtOne;
                            }
                            else
                            {
                                dtData.Add(tabKey, dtOne);
                            }
                        }
                    }
                }
                if (!tmp.MailMerge)
                {
                    DateTime dtOld = System.DateTime.Now;
                    int iReturn = 0;
                    // The file name comes from the template's create naming rule applied to the
                    // data, plus the template's extension. A return of -1 or -2 from
                    // FillDataToWord raises a localized error.
                    string fName = tmp.MakeFileName(CESEnum_TmpWordNamingRule.create, dtData, "", rss) + tmp.FileExt();
                    iReturn = XmlWord.FillDataToWord(tmp, dtData, dir + fName, st);
                    if (iReturn < 0)
                    {
                        if (iReturn == -1)
                        {
                            throw new Exception(ResourceExternal.Name(53146));
                        }
                        else if (iReturn == -2)
                        {
                            throw new Exception(ResourceExternal.Name(53147));
                        }
                    }

                 
                    if (r.IfQuickOpen || DBHelper.ExecOnWeb())
                    {
                        Pubfunc.f_appItemToList(fName, ref result.OpenWordFiles, ",", false);
                    }
                }
            }
            // In mail-merge mode the single file is written once, after all groups have been
            // gathered.
            if (tmp.MailMerge)
            {
                //mm打印需要遍历分组数据 赋值给词条          
                DateTime dtOld = System.DateTime.Now;
                string fullName = tmp.MakeFileName(CESEnum_TmpWordNamingRule.create, dtData, "", rss) + tmp.FileExt();
                int iReturn = XmlWord.FillDataToWord(tmp, dtData, dir + fullName, st);
                if (iReturn < 0)
                {
                    if (iReturn == -1)
                    {
                        throw new Exception(ResourceExternal.Name(53146));
                    }
                    else if (iReturn == -2)
                    {
                        throw new Exception(ResourceExternal.Name(53147));
                    }
                }

              
                //需要判断是否勾选打开 
                if (r.IfQuickOpen || DBHelper.ExecOnWeb())
                {
                    Pubfunc.f_appItemToList(fullName, ref result.OpenWordFiles, ",", false);
                }
            }
            // Pictures copied for Word are removed after all files are written; failures are
            // ignored.
            DeleteWorkPicFolder(m_oConnState);
        }

        /// <summary>
        /// 获取分发word时的图片工作路径
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        private static string GetWorkPicFolder(CESTypeConnState st)
        {
            // The folder is created on each call, so callers always get an existing path that ends
            // in a separator.
            string pathToAppendTo = string.Concat(DBHelper.GetKKWkDir(st, ""), Path.DirectorySeparatorChar, "wordPic", Path.DirectorySeparatorChar);
            if (!Directory.Exists(pathToAppendTo))
            {
                Directory.CreateDirectory(pathToAppendTo);
            }
            return pathToAppendTo;
        }

        /// <summary>
        /// 删除图片工作路径文件
        /// </summary>
        /// <param name="st"></param>
        private static void DeleteWorkPicFolder(CESTypeConnState st)
        {
            // Getting the path creates the folder if needed before deleting it; any delete error
            // is swallowed.
            string filePath = GetWorkPicFolder(st);
            try
            {
                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取word工作文件文件夹路径
        /// </summary>
        /// <returns></returns>
        private string GetWordFileDir()
        {
            // Unlike the picture folder, this path is not created here; _URuleApply_NewWord
            // creates it before writing.
            return string.Concat(DBHelper.GetKKWkDir(m_oConnState, ""), Path.DirectorySeparatorChar, "wordTmpFile", Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 删除word工作文件文件夹
        /// </summary>
        private void DeleteWordFileDir()
        {
            // Errors while deleting are swallowed.
            string filePath = GetWordFileDir();
            try
            {
                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, true);
                }
            }
            catch { }
        }
    
        /// <summary>
        /// Groups the source rows for Word distribution and copies each group's mapped fields into
        /// the local T tables. Simple-style fields decide the grouping, while other fields only
        /// ride along. Each group gets a new random kk that is written back to its rows, and one
        /// InnerType_NewForm is added per group.
        /// </summary>
        private void _URuleApply_newWord_makeData(cRuleNewWord r, string sourceTabName, ref Dictionary<string, InnerType_NewForm> hNewForm)
        {
            string sql = "";
            string whereWord = "";
            bool onlyOneRec = true;
            string kk = "";
            string tmpStr = "";
            string tmpSql = "";
            Dictionary<int, string> Fields = new Dictionary<int, string>();
            foreach (CESType_URuleFillRt oFillRt in r.FillManner)
            {
                tmpStr = "F" + oFillRt.RtfIdDest.ToString();
                // A simple-style field adds an equality test that treats null as '', such as
                // "ifnull(s1.F5,'')=ifnull(@t.F5,'')"; @t is replaced by the table name later.
                if (oFillRt.Style == CESEnum_TabStyle.simple)
                {
                    Pubfunc.f_appItemToList("ifnull(s1." + tmpStr + ",'')=ifnull(" + "@t." + tmpStr + ",'')".Replace("@f", tmpStr), ref whereWord, " and ", false);
                }
                else
                {
                    // Any non-simple field means rows are grouped by matching values instead of
                    // each standing alone.
                    onlyOneRec = false;
                }

                if (Fields.ContainsKey(oFillRt.RttId))
                {
                    tmpSql = Fields[oFillRt.RttId];
                    Pubfunc.f_appItemToList(tmpStr, ref tmpSql, ",", false);
                    Fields[oFillRt.RttId] = tmpSql;
                }
                else
                {
                    if (oFillRt.Style == CESEnum_TabStyle.simple)
                    {
                        // The first field seen for a table fixes its select list and its rn value:
                        // 1 for simple style, 0 otherwise.
                        tmpSql = "kk,1 as rn," + tmpStr;
                    }
                    else
                    {
                        tmpSql = "kk,0 as rn," + tmpStr;
                    }
                    Fields.Add(oFillRt.RttId, tmpSql);
                }
            }

            Dictionary<string, string> hKK = new Dictionary<string, string>();

            string kk2 = "";
            InnerType_NewForm from = null;
            CLDBCommon.cESParams kkParams = null;

            int fldIdx = 0;
            //获取子表按照分组信息生成的kk值
            if (string.IsNullOrEmpty(whereWord))
            {
                kk2 = Pubfunc.GetRndName() + fldIdx.ToString();
                sql = "update " + sourceTabName + " set kk=?";
                kkParams = new CLDBCommon.cESParams();
                kkParams.SetText(0, "kk", kk2);
                m_oDba2Local.ExecSql(ref sql, kkParams, "", false, 1, 0);
                hKK.Add("1", kk2);
            }
            else if (onlyOneRec)
            {
                sql = "update @t set kk=_ROWID_";
                sql = sql.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref sql);
            }
            else
            {
                // Otherwise each row takes the smallest row id among rows with the same
                // simple-field values; rows 1, 2 and 3, where rows 1 and 3 match, get kk 1, 2 and
                // 1.
                sql = "update @t set kk=(select min(_ROWID_) from @t s1 where " + whereWord + ")";
                sql = sql.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref sql);
            }
            // The temporary kk values are then replaced by random names plus a counter, one per
            // distinct value; hNewForm gets one entry per new name.
            sql = "select kk as a,_ROWID_ as b";
            sql += " from " + sourceTabName;
            using (IESRecordset rs = m_oDba2Local.ExecQuery(sql))
            {
                long rowId = 0;
                while (!rs.eof)
                {
                    //分组分配rcId
                    kk = rs.get_fieldsText(0);
                    if (hKK.ContainsKey(kk))
                    {
                        kk2 = hKK[kk];
                        if (!hNewForm.ContainsKey(kk2))
                        {
                            from = new InnerType_NewForm();
                            from.kk = kk2;
                            hNewForm.Add(kk2, from);
                        }
                    }
                    else
                    {
                        fldIdx++;
                        kk2 = Pubfunc.GetRndName() + fldIdx.ToString();
                        hKK.Add(kk, kk2);

                        from = new InnerType_NewForm();
                        from.kk = kk2;
                        hNewForm.Add(kk2, from);
                    }

                    //回写kk
                    rowId = rs.get_fieldsInt(1);
                    sql = "update " + sourceTabName + " set kk=? where rowid=" + rowId.ToString();
                    kkParams = new CLDBCommon.cESParams();
                    kkParams.SetText(0, "kk", kk2);
                    m_oDba2Local.ExecSql(ref sql, kkParams, "", false, 1, 0);


                    rs.MoveNext();
                }
            }

            foreach (int tabId in Fields.Keys)
            {
                tmpSql = Fields[tabId];
                // The insert column list drops the constant expressions, so "kk,1 as rn,F5"
                // becomes "kk, rn,F5", while the select keeps them. distinct removes repeated rows
                // within a group.
                tmpSql = tmpSql.Replace("1 as", ""); //临时添加字段
                tmpSql = tmpSql.Replace("0 as", "");
                sql = "insert into T" + tabId.ToString() + "(" + tmpSql + ")";
                sql += " select distinct " + Fields[tabId] + " from " + sourceTabName + " order by rcId";
                m_oDba2Local.ExecSql(ref sql);
            }
        }

        /// <summary>
        /// 分发word 图片处理 从服务器拷贝到分发本地  返回图片路径
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetWordPic(IESRecordset rs, ESRtTables rtts, string kk, bool manualApply = false, bool fldIsLocal = true, string tName = "")
        {
            // Collects every picture value in rs, copies the files to the work folder and returns
            // a map from stored value to local path.
            Dictionary<string, string> wordPic = new Dictionary<string, string>();
            //工作目录
            string sWorkDir = GetWorkPicFolder(m_oConnState);

            string sPic = "";


            ESRtField fld = null;
            // The record set is rewound before and after the scan, so the caller can read it again
            // from the start.
            rs.MoveFirst();
            while (!rs.eof)
            {
                //循环获取图片字段
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    // Local columns are named "F" plus the field id. Otherwise columns are looked
                    // up by table name and column name, skipping system columns that begin with
                    // "excelserver".
                    if (fldIsLocal)
                    {
                        if (!rs.get_fieldName(i).ToLower().StartsWith("f")) continue;
                        fld = rtts.FindFld(int.Parse((rs.get_fieldName(i)).Substring(1)));
                    }
                    else
                    {
                        if (rs.get_fieldName(i).ToLower().StartsWith("excelserver")) continue;
                        fld = rtts.FindFld(tName, rs.get_fieldName(i));
                    }

                    if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        //图片：当前数据可能存储多个文件名
                        Pubfunc.f_appItemToList(rs.get_fieldsText(i), ref sPic, ",", false);
                    }
                }

                rs.MoveNext();
            }
            rs.MoveFirst();
            if (!string.IsNullOrEmpty(sPic))
            {
                //从服务器转移到当前工作目录
                ESCasePic o = new ESCasePic();
                o.Connect(st, "", "");
                // Values that the server copy did not return are gathered into imgNoList.
                wordPic = o.GetPicsToLocal(sPic, sWorkDir, true);

                string imgNoList = "";
                string[] imgNos = sPic.Split(',');
                foreach (string picNo in imgNos)
                {
                    if (!wordPic.ContainsKey(picNo))
                    {
                        Pubfunc.f_appItemToList(picNo, ref imgNoList, ",", false);
                    }
                }

                // Those values are matched against the local case_pic rows of this kk, by name for
                // manual application and by number otherwise; entries already mapped are kept.
                if (!string.IsNullOrEmpty(imgNoList))
                {
                    //从当前分发病例匹配
                    string picNo = "";
                    string sql = "select * from case_pic where kk=?";
                    CLDBCommon.cESParams param = new CLDBCommon.cESParams();
                    param.SetText(0, "kk", kk);
                    using (IESRecordset rsImg = m_oDba2Local.ExecQuery(sql, param))
                    {

                        while (!rsImg.eof)
                        {
                            //非连续场景对应关系需要根据名称匹配
                            if (manualApply)
                            {
                                picNo = rsImg.get_fieldsText("name");
                            }
                            else
                            {
                                picNo = rsImg.get_fieldsText("no");
                            }

                            if (!wordPic.ContainsKey(picNo))
                            {
                                wordPic.Add(picNo, rsImg.get_fieldsText("path"));
                            }
                            rsImg.MoveNext();
                        }
                    }
                }

            }

            return wordPic;
        }
        #endregion

        #region 分发WebApi
        /// <summary>
        /// Sends the rule's Web API requests, one per group of source rows. Reader and writer rules
        /// load their fill manner, distinct flag, API and rule text from different repositories.
        /// With no groups a reader still sends one request built with an empty kk, while a writer
        /// sends nothing. Any failed build or call raises the repository's error.
        /// </summary>
        internal void _URuleApply_WebApi(IESRecordset rs, string ruleId, bool isReader, string rcId, Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB)
        {
            string sourceTabName = "t_" + ruleId; // the local table of the rule's rows
            BOTable oSourceTable = null;
            // rs may be null; then no local table is loaded and no group is made.
            if (rs != null)
            {
                //原始数据导入local
                oSourceTable = _URuleApply_NewCase_Rs2LocalDB(sourceTabName, rs);
            }

            string reqBody = "";
            string reqUrl = "";
            Dictionary<string, string> reqHeaders = new Dictionary<string, string>();
            string ruleSpec = "";
            ESRuleApi_FillManner fillManner = null;
            bool distinctFromSelf = false;
            ESWebApi webApi = null;
            if (isReader)
            {
                cRuleWebApiReaderRepo oReaderRepo = new cRuleWebApiReaderRepo();
                oReaderRepo.Connect(m_oConnState, "", "");
                cRuleWebApiReader oReader = oReaderRepo.GetOne(ruleId, true);
                fillManner = oReader.FillMannerReq;
                distinctFromSelf = oReader.IsDistinctFromSelf;
                webApi = oReader.WebApiDest;
                ruleSpec = oReader.RuleSpecReq;
            }
            else
            {
                cRuleWebApiWriterRepo oWriterRepo = new cRuleWebApiWriterRepo();
                oWriterRepo.Connect(m_oConnState, "", "");
                cRuleWebApiWriter oWriter = oWriterRepo.GetOne(ruleId, true);
                fillManner = oWriter.FillManner;
                distinctFromSelf = oWriter.DistinctFromSelf;
                webApi = oWriter.WebApiDest;
                ruleSpec = oWriter.RuleSpec;
            }

            ESWebApiRepo oApiRepo = new ESWebApiRepo();
            oApiRepo.Connect(st, "", "");
            // The API's local table is created before any request is built from it.
            oApiRepo.CreateLocalAppTable_(webApi, m_oDba2Local);

            //源数据取规则，分组
            Dictionary<string, InnerType_NewForm> hNewForm = new Dictionary<string, InnerType_NewForm>();
            if (oSourceTable != null)
            {
                _URuleApply_WebApi_makeData(fillManner, sourceTabName, ref hNewForm, oSourceTable, distinctFromSelf, webApi);
            }

            if (hNewForm.Count == 0)
            {
                if (isReader)
                {
                    if (!oApiRepo.CreateRequestData("", webApi, m_oDba2Local, ref reqUrl, ref reqBody, ref reqHeaders))
                    {
                        ThrowError(oApiRepo.ErrInfo);
                    }
                    if (!oApiRepo.CallWebApi(reqUrl, reqBody, reqHeaders, webApi, rcId))
                    {
                        ThrowError(oApiRepo.ErrInfo);
                    }
                }
                return;
            }

            string kk = "";
            // Each group's kk selects the local rows that form its request.
            foreach (InnerType_NewForm oNewForm in hNewForm.Values)
            {
                kk = oNewForm.kk;
                if (!oApiRepo.CreateRequestData(kk, webApi, m_oDba2Local, ref reqUrl, ref reqBody, ref reqHeaders))
                {
                    ThrowError(oApiRepo.ErrInfo);
                }
                // When the rule text uses the Web API body variable and ReplaceApiBody reports a
                // change, headers are reset to null and the request is built again for the same kk
                // before it is sent.
                if (ruleSpec.Contains(cRuleBase.cst_SysVar_WebApiBody) && ReplaceApiBody(ruleSpec, distinctFromSelf, reqBody, kk, fillManner, iDataIn, ruleId))
                {
                    reqHeaders = null;
                    if (!oApiRepo.CreateRequestData(kk, webApi, m_oDba2Local, ref reqUrl, ref reqBody, ref reqHeaders))
                    {
                        ThrowError(oApiRepo.ErrInfo);
                    }
                }
                if (!oApiRepo.CallWebApi(reqUrl, reqBody, reqHeaders, webApi, rcId))
                {
                    ThrowError(oApiRepo.ErrInfo);
                }
            }
        }
        #endregion
    }
