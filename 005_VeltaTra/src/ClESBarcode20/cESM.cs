/*
 * Saves design changes to views, runtime tables and their fields, and opens new report cases, each
 * inside a database transaction. The save methods follow one pattern: ClearErr, repositories
 * joined to the shared transaction, BeginTrans(ref bTrans), then the work, CommitTrans, and
 * EndTrans(bTrans) in finally; any exception becomes SetErr plus a false result. Renamed tables
 * and fields are passed to ChgDtOrFldName so dependent specs follow the new names, and AfterSave_
 * or RefreshSpecOnFlds_ run only after a successful commit. CaseNew prepares the working file,
 * starts a workflow when one exists, and inserts the first row of every local table. It then calls
 * caseFillProp, which fills m_oFillProp with the fields the filler may edit and the fields those
 * rights derive from.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.OpenXmlFormats.Vml;
using NPOI.OpenXmlFormats.Vml.Office;
using NPOI.OpenXmlFormats;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.Chart;
using NPOI.Util;
using NPOI.HSSF;
using NPOI.SS;
using NPOI.SS.Formula.PTG;
using System.IO.Compression;

    //BarCode=条码化
    public partial class cESM : BaseDBOperator
    {
        //保存视图 
        public bool SaveView(ref ESDBView v)
        {
            // bTrans goes to BeginTrans by ref and to EndTrans in finally, so early returns and
            // exceptions also pass through EndTrans with the flag as it stood.
            bool bTrans = false;

            ClearErr();
            try
            {
                // A view counts as new when its Id is 0 or it is not marked as existing in the
                // database; nameChanged stays false for new views because there is no earlier name
                // to compare.
                bool created = v.Id == 0 || v.ExistsInDB == false;//创建
                bool nameChanged = false;
                if (created == false)
                {
                    nameChanged = v.Name != v.Name_0;
                }
                // The old name is read before repo.Save and passed to ChgDtOrFldName as the name
                // being replaced.
                string nameBefore = v.Name_0;

                //变更当前用户
                if (created)
                {
                    v.CreUid = st.loginInfo.userId;
                    v.CreUName = st.loginInfo.userName;
                }
                else
                {
                    v.UpdUid = st.loginInfo.userId;
                    v.UpdUName = st.loginInfo.userName;
                }

                //强规则
                string fldIdList = "", nChgedFlds = "";
                // Renamed fields are collected only for existing views whose definition type is
                // not DirectSql. If the view itself was renamed, every field is listed; otherwise
                // only fields with a non-empty Name_0 that differs from Name. Example: Name_0
                // "Qty", Name "Amount" adds "Qty:Amount" to nChgedFlds and the field's Id to
                // fldIdList; a field with empty Name_0 during a view rename adds "Amount:Amount".
                if (created == false && v.DefineType != CESEnum_ViewDefineType.DirectSql)
                {
                    foreach (ESDBField fld in v.Fields)
                    {
                        if (nameChanged || (string.IsNullOrEmpty(fld.Name_0) == false && fld.Name != fld.Name_0))
                        {
                            Pubfunc.f_appItemToList(
                                (string.IsNullOrEmpty(fld.Name_0) ? fld.Name : fld.Name_0) + ":" + fld.Name,
                                ref nChgedFlds, ",");
                            Pubfunc.f_appItemToList(fld.Id.ToString(), ref fldIdList, ",");
                        }
                    }
                }
                // The repository joins this operator's transaction before BeginTrans, so the view
                // save and the rename propagation share one transaction.
                ESDBViewRepo repo = new ESDBViewRepo();
                repo.JoinTrans(this);

                BeginTrans(ref bTrans);

                //保存视图
                if (repo.Save(ref v, "", "") == false)
                {
                    // The repository's error is copied before returning; finally still calls
                    // EndTrans with bTrans set.
                    SetErr(repo.ErrInfo);
                    return false;
                }

                //影响
                this.ChgDtOrFldName(v.Name, nameBefore, nChgedFlds, v.Id, fldIdList, 0, "");

                //日志
                var repoLog = new ESLogRepo();
                // The log repository uses Connect, not JoinTrans like the view repository above.
                repoLog.Connect(st);
                ESLogItem li;
                // New and updated views use different resource texts, each formatted with the view
                // name.
                if (created)
                {
                    li = new ESLogItem(ResourceExternal.Name(53128), ResourceExternal.ErrMsg(53129, v.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                }
                else
                {
                    li = new ESLogItem(ResourceExternal.Name(53132), ResourceExternal.ErrMsg(53133, v.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                }
                repoLog.Add(li, null);

                //提交事务
                bool bRes = CommitTrans(ref bTrans);

                //成功保存后
                if (bRes == true)
                {
                    // AfterSave_ runs only when CommitTrans returned true.
                    v.AfterSave_();
                }
                return bRes;
            }
            catch (Exception ex)
            {
                // Any exception is turned into a customed error text and a false result.
                SetErr("Error in ESM.SaveView: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Updates one runtime table and, when its name differs from Name_0, passes the old and new
        /// name with the table's DtId and Id to ChgDtOrFldName before committing.
        /// </summary>
        public bool SaveTabInfo(ref ESRtTable t)
        {
            bool bTrans = false;

            ClearErr();
            try
            {
                ESRtTableRepo repo = new ESRtTableRepo();
                // This repository joins m_oDba's transaction; BeginTrans follows, so the update
                // and rename run together.
                repo.JoinTrans(m_oDba);

                BeginTrans(ref bTrans);

                if (repo.Update(ref t) == false)
                {
                    // A failed update goes to ThrowError with the repository's error; the catch
                    // below turns exceptions into SetErr and false.
                    ThrowError(repo.ErrInfo);
                }

                // The rename call passes no field lists, only the table names, DtId and table Id.
                if (t.Name != t.Name_0)
                {
                    ChgDtOrFldName(t.Name, t.Name_0, "", t.DtId, "", t.Id, "");
                }

                bool bRes = CommitTrans(ref bTrans);
                if (bRes == true)
                {
                    t.AfterSave_();
                }
                return bRes;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.SaveTabInfo: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Same steps as SaveTabInfo for each table in the collection, all inside one transaction;
        /// an exception in any iteration skips CommitTrans for the whole batch.
        /// </summary>
        public bool SaveTabsInfo(ref ESRtTables ts)
        {
            bool bTrans = false;

            ClearErr();
            try
            {
                ESRtTableRepo repo = new ESRtTableRepo();
                repo.JoinTrans(m_oDba);

                BeginTrans(ref bTrans);

                ESRtTable t = null;
                for (int i = 0; i < ts.Count; i++)
                {
                    // The loop variable is reused so it can be passed by ref to Update.
                    t = ts.Item(i);
                    if (repo.Update(ref t) == false)
                    {
                        ThrowError(repo.ErrInfo);
                    }

                    if (t.Name != t.Name_0)
                    {
                        ChgDtOrFldName(t.Name, t.Name_0, "", t.DtId, "", t.Id, "");
                    }
                }

                bool bRes = CommitTrans(ref bTrans);
                if (bRes == true)
                {
                    // AfterSave_ is called once on the collection after the commit succeeds.
                    ts.AfterSave_();
                }

                return bRes;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.SaveTabsInfo: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        //保存指定字段,f是一个字段
        public bool SaveTabFld(ref ESRtTables ts, ref ESRtField f)
        {
            // The two change flags are read up front and drive the later steps: a type change
            // drops the indexes containing the base field before the save and reapplies them
            // after; a definition change on a key field drops and re-creates the primary key.
            bool bDefChanged = f.BaseFld_.DefChanged_;
            bool bTypeChanged = f.BaseFld_.TypeChanged_;
            ESDBIndexRepo idxRepo = new ESDBIndexRepo();
            ESDBIndexs idxs = new ESDBIndexs();
            this.ClearErr();

            if (bTypeChanged)
            {
                idxRepo.JoinTrans(m_oDba);
                // The affected indexes are loaded by DtId and base field id before the transaction
                // begins.
                idxs = idxRepo.GetAll(f.DtId, f.BaseFldId.ToString());
                if (idxs == null) { ThrowError(idxRepo.ErrInfo); }
            }

            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);

                if (bTypeChanged)
                {
                    foreach (ESDBIndex idx in idxs)
                    {
                        // Indexes are dropped before the field is saved and restored later with
                        // UpdIndex, using the same idxs list.
                        idxRepo.DropIndex_(idx);
                    }
                }

                if (bDefChanged)
                {
                    // The key is dropped when the field is a key now or was one before (IsPk_0),
                    // which covers a field both joining and leaving the key.
                    if (f.IsPk || f.BaseFld_.IsPk_0)
                    {
                        DBHelper.DropPk(m_oDba, f.DtName);
                    }
                }

                // The table is looked up in ts by the field's DtName; its Created flag and key
                // fields are used below.
                ESRtTable t = ts.Item(f.DtName);

                ESRtFieldRepo repo = new ESRtFieldRepo();
                repo.JoinTrans(m_oDba);

                if (repo.Save(ref f, false, t.Created) == false)
                {
                    ThrowError(repo.ErrInfo);
                }

                // The key is re-created only when the table still has key fields; the constraint
                // name is "pk_" plus DtId, e.g. DtId 12 gives "pk_12".
                if (bDefChanged && (f.IsPk || f.BaseFld_.IsPk_0) && t.PkFlds != "")
                {
                    DBHelper.CreatePk(m_oDba, t.Name, "pk_" + t.DtId.ToString(), t.PkFlds);
                }

                if (bTypeChanged)
                {
                    foreach (ESDBIndex idx in idxs)
                    {
                        // For a renamed field, the index entry found by base field id takes the
                        // new name before UpdIndex writes the index back.
                        if (f.Name != f.Name_0)
                        {
                            idx.IdxFlds.ItemById(f.BaseFldId).FldName = f.Name;
                        }
                        idxRepo.UpdIndex(idx, null);
                    }
                }


                //修改了字段名
                string chgedFlds = "";
                // The table's field collection is rekeyed by removing the old name and adding the
                // field again, so lookups by the new name work; the pair is sent as "old:new",
                // e.g. "Qty:Amount", with the table Id and field Id.
                if (f.Name != f.Name_0)
                {
                    t.Fields.Remove(f.Name_0);
                    t.Fields.Add(f);
                    chgedFlds = this.ChgDtOrFldName(f.DtName, "", f.Name_0 + ":" + f.Name, 0, "", t.Id, f.Id.ToString());
                }

                bool bRes = CommitTrans(ref bTrans);

                if (bRes == true)
                {
                    f.AfterSave_();
                    if (string.IsNullOrEmpty(chgedFlds) == false)
                    {
                        // Spec refresh runs after commit and only when ChgDtOrFldName returned a
                        // non-empty list.
                        repo.RefreshSpecOnFlds_(ref ts, chgedFlds);
                    }

                    // Encryption changes run on a separate connection after the commit, only for
                    // created tables and non-virtual fields.
                    if (t.Created && f.IsVirtual == false)
                    {
                        repo = new ESRtFieldRepo();
                        repo.Connect(st);
                        if (repo.EncryptChange(ref f, true) == false)
                        {
                            ThrowError(repo.ErrInfo);
                        }
                    }
                }

                return bRes;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESM.SaveFld: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Saves all fields of one table in three stages. Before the transaction, each field newly
        /// made virtual is checked for references, and picture or link fields made virtual plus
        /// base field ids with type changes are collected. Inside the transaction, file deletions
        /// are queued, affected indexes are dropped, the fields are updated, indexes are restored
        /// with new names and renames are propagated. After a successful commit, specs and
        /// encryption are refreshed and the queued file deletions are committed; otherwise they are
        /// rolled back.
        /// </summary>
        public bool SaveTabFlds(ref ESRtTable t, ref ESRtTables ts)
        {
            bool bTrans = false;
            //新加变量，用来记录条码字段连带的指标，修改条码字段为文本框后给指标的类型重新赋值为文本类型
            ESDBIndexs idxs = new ESDBIndexs();
            ESDBIndexRepo idxRepo = new ESDBIndexRepo();
            ClearErr();
            try
            {
                string typeChangedFlds = "";
                List<ESRtField> picFldsToVirtual = new List<ESRtField>();
                foreach (ESRtField f in t.Fields)
                {
                    //改为虚拟字段时，检查是否被引用
                    if (f.IsVirtual && f.IsVirtual != f.IsVirtual_0)
                    {
                        ESDataRef dataRef = new ESDataRef();
                        dataRef.JoinTrans(m_oDba);
                        Dictionary<Enum_DataRef_RefType, List<string>> refIds = new Dictionary<Enum_DataRef_RefType, List<string>>();
                        // fldSpec is the quoted table.field text for m_oDba's DBMS, e.g. "Orders"
                        // and "Qty" become [Orders].[Qty]; it is searched for in query rule specs
                        // below.
                        string fldSpec = SqlHelper.AddSquareBrackets(f.DtName, m_oDba.DBMSType) + "." + SqlHelper.AddSquareBrackets(f.Name, m_oDba.DBMSType);
                        bool referenced = false;

                        // References are looked up with the key "fieldId:baseFieldId", e.g.
                        // "57:12".
                        IESRecordset rs = dataRef.getRefInfo_(m_oDba, f.Id.ToString() + ":" + f.BaseFldId.ToString(), false);
                        while (!rs.eof)
                        {
                            // Rule-expression references are collected for a closer check,
                            // scenario and list references are ignored, and any other reference
                            // type marks the field as referenced at once.
                            Enum_DataRef_RefType refType = (Enum_DataRef_RefType)rs.get_fieldsInt("RefType");
                            if (refType == Enum_DataRef_RefType.eRefInRuleExp)
                            {
                                if (refIds.ContainsKey(refType) == false)
                                {
                                    refIds.Add(refType, new List<string>());
                                }
                                refIds[refType].Add(rs.get_fieldsText("RefId"));
                            }
                            else if (refType != Enum_DataRef_RefType.eRefInMbScenario && refType != Enum_DataRef_RefType.eRefInMbList)
                            {
                                referenced = true;
                            }
                            rs.MoveNext();
                        }

                        // The rule check runs only when no blocking reference was found and at
                        // least one rule reference was collected.
                        if (referenced == false && refIds.Count > 0)
                        {
                            foreach (Enum_DataRef_RefType refType in refIds.Keys)
                            {
                                if (referenced) { break; }
                                if (refType == Enum_DataRef_RefType.eRefInRuleExp)
                                {
                                    cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
                                    ruleRepo.Connect(m_oDba);
                                    CESType_FilterRule filter = new CESType_FilterRule();
                                    filter.Ids = string.Join(",", refIds[refType].ToArray());
                                    foreach (cRuleBase rule in ruleRepo.GetAll(filter))
                                    {
                                        // The four query rule types count as a reference only when
                                        // RuleSpec contains fldSpec; any other rule type found by
                                        // id counts at once. Example: a query rule whose spec
                                        // lacks [Orders].[Qty] is skipped and the next rule is
                                        // checked.
                                        bool isQry = rule.RuleType == Enum_RuleType.eRuleQry
                                            || rule.RuleType == Enum_RuleType.eRuleCaxQry
                                            || rule.RuleType == Enum_RuleType.eRuleWebApiReader
                                            || rule.RuleType == Enum_RuleType.eRuleProcedureQry;
                                        if (isQry && rule.RuleSpec.Contains(fldSpec) == false)
                                        {
                                            continue;
                                        }
                                        referenced = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (referenced)
                        {
                            // Error 24143 names the field; this return happens before BeginTrans,
                            // so no transaction or file deletion has started.
                            SetErr(24143, f.Name);
                            return false;
                        }

                        // Picture and link fields becoming virtual have their stored files queued
                        // for deletion inside the transaction below.
                        if (f.BaseType == CESEnum_BaseType.esBaseTypePic || f.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            picFldsToVirtual.Add(f);
                        }
                    }

                    if (f.BaseFld_.TypeChanged_)
                    {
                        // Base field ids with a type change form a comma list, e.g. "12,15", used
                        // to find the indexes to drop.
                        Pubfunc.f_appItemToList(f.BaseFldId.ToString(), ref typeChangedFlds, ",");
                    }
                }

                BeginTrans(ref bTrans);

                // The file-deletion batch starts after the database transaction, and the two are
                // committed or rolled back together at the end.
                m_oESPic.BeginTransOfDel();
                foreach (ESRtField f in picFldsToVirtual)
                {
                    m_oESPic.GetFilesWaitingDel_(f, true);
                }

                // Indexes are handled only for created tables, and only when some field type
                // changed.
                if (string.IsNullOrEmpty(typeChangedFlds) == false && t.Created)
                {
                    idxRepo.JoinTrans(m_oDba);
                    idxs = idxRepo.GetAll(t.DtId, typeChangedFlds);
                    if (idxs == null) { ThrowError(idxRepo.ErrInfo); }

                    foreach (ESDBIndex idx in idxs)
                    {
                        idxRepo.DropIndex_(idx);
                    }
                }

                ESRtTableRepo repo = new ESRtTableRepo();
                repo.JoinTrans(m_oDba);
                if (repo.UpdateFlds(ref t, false, null, false) == false)
                {
                    ThrowError(repo.ErrInfo);
                }

                // For each dropped index, every renamed field it contains takes its new name
                // before the index is written back; unchanged names are skipped.
                if (string.IsNullOrEmpty(typeChangedFlds) == false && t.Created)
                {
                    foreach (ESDBIndex idx in idxs)
                    {
                        foreach (ESRtField f in t.Fields)
                        {
                            if (f.Name == f.Name_0)
                            {
                                continue;
                            }
                            if (idx.IdxFlds.ContainsId(f.BaseFldId))
                            {
                                idx.IdxFlds.ItemById(f.BaseFldId).FldName = f.Name;
                            }
                        }
                        idxRepo.UpdIndex(idx, null);
                    }
                }

                //保存单表的属性，更改了哪些字段的名称
                string chgedFlds = "";
                {
                    // Three parallel lists are built for renamed fields: "old:new" pairs, base
                    // field ids and field ids, e.g. "A:B,C:D", "3,4" and "31,32".
                    string chgedFlds_SM = "", baseFldIds = "", fldIds = "";
                    foreach (ESRtField f in t.Fields)
                    {
                        if (f.Name == f.Name_0) continue;
                        Pubfunc.f_appItemToList(string.Format("{0}:{1}", f.Name_0, f.Name), ref chgedFlds_SM, ",");
                        Pubfunc.f_appItemToList(f.BaseFldId.ToString(), ref baseFldIds, ",");
                        Pubfunc.f_appItemToList(f.Id.ToString(), ref fldIds, ",");
                    }
                    chgedFlds = "";
                    if (string.IsNullOrEmpty(chgedFlds_SM) == false)
                    {
                        // The table's current and old names are passed along with the field lists,
                        // so a table rename and field renames go in one call.
                        chgedFlds = ChgDtOrFldName(t.Name, t.Name_0, chgedFlds_SM, t.DtId, baseFldIds, t.Id, fldIds);
                    }
                }
                bool bRes = CommitTrans(ref bTrans);

                if (bRes == true)
                {
                    t.AfterSave_();
                    if (string.IsNullOrEmpty(chgedFlds) == false)
                    {
                        repo.RefreshSpecOnFlds_(ref ts, chgedFlds);
                    }

                    // Encryption changes run on a separate connection after commit, only for
                    // created tables.
                    if (t.Created)
                    {
                        repo = new ESRtTableRepo();
                        repo.Connect(st);
                        if (repo.EncryptChange(ref t) == false)
                        {
                            ThrowError(repo.ErrInfo);
                        }
                    }
                }

                // This is reached only on the success path; the file deletion is committed only
                // when the database commit returned true.
                if (bRes == true)
                {
                    m_oESPic.CommitTransOfDel_();
                }
                else
                {
                    m_oESPic.RollbackTransOfDel_();
                }
                return bRes;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESM.SaveFlds: " + ex.Message, CESEnum_ErrType.Customed);
                // On exception the queued file deletions are rolled back; finally still calls
                // EndTrans.
                m_oESPic.RollbackTransOfDel_();
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        //更新最近使用资源
        public bool SaveURecent(int userId, Enum_URecType recType, string pk1, int recentUseNum = 10)
        {
            // Delegates to ESUserRepo on its own connection, not the current transaction;
            // recentUseNum goes through unchanged, 10 by default.
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(m_oDba);
            return repo.SaveURecent(userId, recType, pk1, recentUseNum);
        }
        //注：读URecent的方法在ESUserRepoBc的GetURecent()中  因为这个方法可能会在ESR中用到  
        public string GetURecent(int userId, Enum_URecType recType)
        {
            // Reads the same recent-use list through a freshly connected ESUserRepo.
            ESUserRepo repo = new ESUserRepo();
            repo.Connect(m_oDba);
            return repo.GetURecent(userId, recType);
        }

        private void _TmpSave_SavePicIntoDB(string rtId, string path)
        {
        }

        //保存临时表,返回EchoMsg
        public bool TmpSave(ref string echoMsg, string rtId, string fileName, string shXml, string dtSheet, string fldRng, CESEnum_fileFormat compatibleDownward = CESEnum_fileFormat.xls)
        {
            // In one transaction: save the workbook file, upload local temp pictures, increment
            // the version, then refresh the data and field ranges, which writes echoMsg; the log
            // entry follows the commit and includes echoMsg.
            bool bTrans = false;

            ClearErr();
            try
            {
                BeginTrans(ref bTrans);

                cTmpRepo repo = new cTmpRepo();
                repo.JoinTrans(this);

                // compatibleDownward picks the stored file format, xls by default.
                if (repo.SaveFile(rtId, fileName, shXml, compatibleDownward) == false)
                {
                    ThrowError(repo.ErrInfo);
                }

                //将新添加的图片上传放在服务器的数据库中
                string tmpPicPath = DBHelper.GetKKWkDir(m_oConnState, "");//客户端图片的路径
                repo.Local2DB_TmpPic_(rtId, tmpPicPath);

                // The version increment follows the file and picture upload, in the same
                // transaction.
                if (repo.IncrementVer(rtId) == false)
                {
                    ThrowError(repo.ErrInfo);
                }

                ESRtTableRepo repRt = new ESRtTableRepo();
                repRt.JoinTrans(m_oDba);

                if (repRt.RefreshDtRng_(ref echoMsg, dtSheet, fldRng, rtId) == false)
                {
                    ThrowError(repRt.ErrInfo);
                }

                //提交事务
                bool bRes = CommitTrans(ref bTrans);

                //记录日志 移动到事务外面，避免死锁
                //record log msg
                ESLogRepo repoLog = new ESLogRepo();
                // The log repository connects separately; per the comment above, logging outside
                // the transaction avoids a deadlock.
                repoLog.Connect(st);
                ESLogItem li2 = new(ResourceExternal.Name(52837), ResourceExternal.ErrMsg(52837) + ", " + echoMsg, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                // The log entry carries rtId so it can be found for this template.
                li2.RtId = rtId;
                repoLog.Add(li2, null);

                return bRes;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.TmpSave: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Writes the sheet information first through m_oDba and then, after reconnecting the same
        /// repository, through m_oDba2Local; there is no transaction, so a failure on the second
        /// write leaves the first in place, and a failure on the first skips the second.
        /// </summary>
        public bool TmpInitSheetInfo(string rtId, string shXml)
        {
            ClearErr();
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(m_oDba);
            if (repo.UpdateSheets_(rtId, shXml, CESEnum_fileFormat.xls) == false)
            {
                SetErr(repo.ErrInfo);
                return false;
            }
            repo.Connect(m_oDba2Local);

            if (repo.UpdateSheets_(rtId, shXml, CESEnum_fileFormat.xls) == false)
            {
                SetErr(repo.ErrInfo);
                return false;
            }

            return true;
        }

        public bool RefreshSpecAfterCreateAndUnCreate(ESRtTable t)
        {
            // Propagates the table name after create or uncreate by passing "Name:Name_0", e.g.
            // "T2:T1", with no field lists, inside a transaction.
            bool bTrans = false;
            ClearErr();
            try
            {
                ESRtTableRepo repo = new ESRtTableRepo();
                repo.JoinTrans(m_oDba);
                BeginTrans(ref bTrans);

                _ChangeName_Rules(t.Name + ":" + t.Name_0, "", t.DtId, "");
                return CommitTrans(ref bTrans);
            }
            catch (Exception exp)
            {
                SetErr("Error in cESM.RefreshSpecAfterCreateAndUnCreate: " + exp.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Opens a new report case. It resolves the filler, assigns rcId and the working file name,
        /// refreshes the template file, and inside a transaction starts the workflow if any, saves
        /// the case record, inserts the first row of every local table, sets fill rights and
        /// initial data, and logs the action. Out-parameters return the case ids, workflow node,
        /// file name, and the locked, hidden and changed field lists.
        /// </summary>
        public bool CaseNew(string rtId,
            ref string fileName,
            ref string rcId,
            ref string wiId,
            ref string piId,
            ref int wftId,
            ref string wftName,
            ref string kk,
            ref string lockFlds,
            ref string hiddenFlds,
            ref string changedFlds,
            ref bool logoutAfterCommit,
            int userId = 0,
            string fromRcId = "",
            bool onlyShowCompletedFlds = false
            )
        {
            ClearErr();
            // Instance state from an earlier case is reset before any work.
            _InitVariables();
            _InitAboutRuleNewCase();

            bool bTrans = false;

            try
            {
                string kk_Dir = "";
                // userId 0 means the current operator; the resolved id also drives the
                // hidden-field lookup below.
                if (userId == 0)
                {
                    userId = m_oOpUser.UserId;
                }

                CESType_Operator filler = _getUserInfoById(userId);

                // When rcId is empty a new system id is generated and returned by ref.
                if (string.IsNullOrEmpty(rcId))
                {
                    rcId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId);
                }

                // kk is given a random name when empty and is returned by ref.
                if (string.IsNullOrEmpty(kk))
                {
                    kk = Pubfunc.GetRndName();
                }

                // The working directory is created when missing; fileName becomes that directory,
                // a separator and kk, e.g. "/w/ab12" and "ab12" give "/w/ab12/ab12".
                string kk_dir = DBHelper.GetKKWkDir(m_oConnState, kk);
                if (Directory.Exists(kk_dir) == false)
                {
                    Directory.CreateDirectory(kk_dir);
                }

                fileName = kk_dir + Path.DirectorySeparatorChar + kk;

                string echoMsg = "";
                cTmpRepo repo = new cTmpRepo();
                repo.Connect(m_oConnState);
                // The template is refreshed before the transaction starts; fileName and kk_Dir are
                // passed by ref and may be changed.
                repo.RefreshTmp_(m_oSqliteDB, rtId, ref echoMsg, ref fileName, ref kk_Dir, xlFileFormat, false);

                // Pictures are copied to local storage only for this app number with web login.
                if (m_oConnState.loginInfo.appNo == 2 && m_oConnState.loginInfo.loginType == CESEnum_LoginType.logESWeb)
                {
                    repo.DB2Local_TmpPic(rtId);
                }

                BeginTrans(ref bTrans);

                cWorkflowRepo repoWF = new cWorkflowRepo();
                repoWF.Connect(m_oDba2Local);
                // The workflow check uses the local database; when one exists the filler is the
                // only operator, and wiId, piId, wftId and wftName are filled by ref, otherwise
                // they stay as passed.
                if (repoWF.HasWorkflow(rtId, true))
                {
                    cRcOperators operators = new cRcOperators();
                    CESType_RcOperator op = new CESType_RcOperator();
                    op.RcId = rcId;
                    op.opUser = filler;
                    operators.Add(op);

                    _StartProcCase(rtId, rcId, ref wiId, ref piId, ref wftId, ref wftName, operators);
                }

                // The case is saved as new with state -1 and checked out after save.
                _SaveRc(rtId, ref rcId, ref filler, "", true, wiId, -1, true);

                ESRtTableRepo rtRepo = new ESRtTableRepo();
                // Each local table gets one row keyed by kk with rn set to 1; a failed insert
                // stops the whole case.
                var ts = rtRepo.GetAll_Local(rtId, m_oDba2Local);
                BOTable dtNormal = null;
                foreach (var t in ts)
                {
                    dtNormal = t.LocalTableDef_();
                    dtNormal.SetFldValue("kk", kk);
                    dtNormal.SetFldValue("rn", 1);
                    dtNormal.Connect(m_oDba2Local);
                    if (dtNormal.Add2DB(-1, "kk,rn") == false)
                    {
                        ThrowError(dtNormal.ErrInfo);
                    }
                }

                // With wftId 0 the fill rights come from the user's access rights, otherwise from
                // the workflow node.
                caseFillProp(rtId, filler.UserId, wftId);
                // Initial data is set only when some fields are fillable; changedFlds is filled by
                // ref.
                if (string.IsNullOrEmpty(m_oFillProp.fldsHasAuth) == false)
                {
                    case_initData(rtId, kk, filler.UserId, m_oFillProp.fldsHasAuth, m_oConnState.loginInfo.sesId, rcId, ref changedFlds, wiId);
                }
                //初始化ES_FormControl表中的设置
                case_initData_formcontrol(rtId, kk);
                
                lockFlds = case_getFldsLocked(rtId, m_oFillProp.fldsHasAuth);
                hiddenFlds = case_getFldsHidden(rtId, userId, wftId, onlyShowCompletedFlds);
                cTmp rt = repo.GetOne_Local(rtId, m_sLocalDbKey);
                string opTypeCN = "";
                string opStateCn = "";
                // Query-only templates and fillable templates use different resource texts in the
                // log line, followed by ": " and the template name.
                opTypeCN = rt.QryOnly ? ResourceExternal.LoadResString(53139) : GetErrMsg(53143);
                opStateCn = opTypeCN + ": " + rt.RtName;
                DBHelper.LogAction(m_oDba, m_oConnState, opTypeCN, opStateCn, rtId, rcId, wiId, CESEnum_LogType.UserOperation);

                bool bRes = CommitTrans(ref bTrans);

                return bRes;
            }
            catch (ESCustomedException ex)
            {
                // A customed exception is passed on as it is; others are wrapped with the method
                // name.
                SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.CaseNew: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        //根据一个用户id获取用户信息
        private CESType_Operator _getUserInfoById(int userId = 0)
        {
            //userId 为0或者已登录用户时直接返回
            if (userId == 0 || (userId == m_oOpUser.UserId && string.IsNullOrEmpty(m_oOpUser.UserName) == false))
            {
                // userId 0, or the current operator when its name is already known, returns
                // m_oOpUser itself without a lookup.
                return m_oOpUser;
            }

            // The user comes from the in-memory cache or is loaded once.
            ESUser user = _getUserFromCache(userId);
            // When the requested user is the logged-in user and the login name or user name is
            // empty, m_oConnState's login info is filled from the loaded user.
            if (st.loginInfo.userId == userId && string.IsNullOrEmpty(st.loginInfo.userName))
            {
                m_oConnState.loginInfo.userName = user.Name;
            }

            if (st.loginInfo.userId == userId && string.IsNullOrEmpty(st.loginInfo.userLogin))
            {
                m_oConnState.loginInfo.userLogin = user.Login;
            }
            return _User2Operator(user);
        }

        private ESUser _getUserFromCache(int userId)
        {
            // m_oUsers caches users by id; a miss loads from m_oDba and adds the user under its
            // name and id, so later calls skip the database.
            if (m_oUsers.ContainsId(userId))
            {
                return m_oUsers.ItemById(userId);
            }

            ESUserRepo repo = new ESUserRepo();
            repo.Connect(m_oDba);

            ESUser o = repo.GetOne(userId);
            // A missing user goes to ThrowError with the repository's error.
            if (o == null) { ThrowError(repo.ErrInfo); }

            m_oUsers.Add(o.Name, o, o.Id);
            return o;
        }

        private CESType_Operator _User2Operator(ESUser u)
        {
            // Copies id, login, name, department id and department name into a new operator.
            return new CESType_Operator()
            {
                UserId = u.Id,
                UserLogin = u.Login,
                UserName = u.Name,
                DeptId = u.DeptId,
                DeptName = u.DeptName
            };
        }

        private bool _StartProcCase(string rtId,
            string rcIds,
            ref string wiIds,
            ref string piIds,
            ref int wftId,
            ref string wftName,
            cRcOperators operators)
        {
            // The process repository joins this transaction and m_oSqliteDB; a failed start goes
            // to ThrowError, otherwise true is returned.
            cProcInstRepo repo = new cProcInstRepo();
            repo.JoinTrans(this, m_oSqliteDB);

            if (repo.Start(rtId, rcIds, ref wiIds, ref piIds, ref wftId, ref wftName, operators) == false)
            {
                ThrowError(repo.ErrInfo);
            }
            return true;
        }

        //业务情势
        //  1. 新建
        //  2. 填报
        //  3. 提交
        //  4. 打回
        //  5. 打回修改
        //  6. 撤回
        //业务场景举例
        //  1. 新建
        //  2. 导入
        private void _SaveRc(string rtId, ref string rcId,
            ref CESType_Operator topUser,
            string rcDesc = "",
            bool caseNew = true, string wiId = "", int state = -1, bool checkoutAfterSave = false)
        {
            // Filler and last filler are both set to topUser; state -1 is the default passed by
            // CaseNew.
            cRepCase rc = new cRepCase();
            rc.Id = rcId;
            rc.RtId = rtId;
            rc.Filler = topUser;
            rc.LstFiller = topUser;
            rc.Desc = rcDesc;
            rc.WiId = wiId;
            rc.State = state;

            // A shared m_oRcRepo is reused when set; otherwise a new repository joins this
            // transaction.
            cRepCaseRepo repo = m_oRcRepo;
            if (repo == null)
            {
                repo = new cRepCaseRepo();
                repo.JoinTrans(this);
            }

            bool bRes = false;
            // New cases are added with the checkout flag and user; existing cases must first load
            // by id, then Update_ gets true as its second argument when wiId is non-empty.
            if (caseNew)
            {
                bRes = repo.Add_(ref rc, checkoutAfterSave, topUser.UserId, topUser.UserName);
            }
            else
            {
                if (repo.GetOne(rcId) == null)
                {
                    ThrowError(repo.ErrDescription);
                }
                bRes = repo.Update_(rc, string.IsNullOrEmpty(wiId) == false);
            }

            if (bRes == false)
            {
                ThrowError(repo.ErrDescription);
            }
        }

        private void caseFillProp(string rtId, int userId, int wftId = 0, bool getBarcodeBindFlds = false)
        {
            // Five properties are cleared before recomputing, so an empty result does not keep
            // values from an earlier case.
            m_oFillProp.fldsHasAuth = "";
            m_oFillProp.fldsHasAutoIdBefsave = "";
            m_oFillProp.fldIdsHasAutoIdBeforeSave = "";
            m_oFillProp.IndexSpec = "";
            m_oFillProp.fldsHasBarcodeBefSave = "";

            m_oFillProp.rtId = rtId;
            m_oFillProp.tId = wftId;

            //可填字段
            if (wftId == 0)
            {
                m_oFillProp.fldsHasAuth = case_getFldsHasAuth(rtId, userId);
            }
            else
            {
                m_oFillProp.fldsHasAuth = case_getFldsHasAuth(wftId);
            }

            //自动赋值的属性
            if (string.IsNullOrEmpty(m_oFillProp.fldsHasAuth) == false)
            {
                m_oFillProp.fldsHasAutoIdBefsave = case_getFldsHasAutoId_(rtId, m_oFillProp.fldsHasAuth, ref m_oFillProp.fldIdsHasAutoIdBeforeSave);

                m_oFillProp.fldsBase64 = case_getFldsBase64_(rtId, m_oFillProp.fldsHasAuth);
            }

            // Barcode sources are gathered only on request; CaseNew uses the default false.
            if (getBarcodeBindFlds == true)
            {
                //字符串条码的填充源
                m_oFillProp.fldsHasBarcodeBefSave = case_getFldsHasBarcode_(rtId);
            }

            //转储
            case_FillProp2Local_();
        }

        //根据工作流节点获取可填字段
        private string case_getFldsHasAuth(int wftId)
        {
            // Reads the node's editable fields from the local ES_WftFld table and returns their
            // RtfId values joined by commas, or empty when there are none.
            BOTable dt = m_oSqliteDB.GetTableDef_("ES_WftFld");
            dt.Connect(m_oDba2Local);
            dt.SetFilter("TId", wftId);
            dt.SetFilter("Editable", 1);
            if (dt.GetList(false, "RtfId", "") == false) { ThrowError(dt.ErrInfo); }

            if (dt.RecordNum == 0) { return ""; }

            return dt.LinkFldValue("RtfId", "", ",");
        }

        //根据用户权限表获取字段权限
        private string case_getFldsHasAuth(string rtId, int userId)
        {
            //如果是网页端科目数据填报
            if (st.loginInfo.loginType == CESEnum_LoginType.logWxMp)
            {
                // Logins of type logWxMp get "*", which the later lookups treat as all fields
                // without an RtfId filter.
                return "*";
            }

            // The table definition is built by hand over the view, with rows filtered to this
            // template and user and CU greater than 0.
            BOTable dt = new BOTable();
            dt.Connect(m_oDba);
            dt.SetTableName("ES_v_TmpAclUser_rf");
            dt.AddField("RtId", ESDataTypes.ftNVarchar);
            dt.AddField("UserId", ESDataTypes.ftInteger);
            dt.AddField("CU", ESDataTypes.ftInteger);
            dt.AddField("FillFlds", ESDataTypes.ftNVarchar);

            dt.SetFilter("RtId", rtId);
            dt.SetFilter("UserId", userId);
            dt.SetFilter("CU", 0, ">");

            if (dt.GetList(false, "FillFlds", "FillFlds") == false) { ThrowError(dt.ErrInfo); }

            if (dt.RecordNum == 0) { return ""; }

            string fldsHasAuth_SM = "", fldsHasAuth = "";
            // A row with empty FillFlds makes the result "*" and ends the loop; otherwise each
            // row's list is merged into the result with Pubfunc.f_mergeSet.
            for (int i = 0; i < dt.RecordNum; i++)
            {
                fldsHasAuth_SM = dt.GetFldText("FillFlds", i);
                if (string.IsNullOrEmpty(fldsHasAuth_SM))
                {
                    fldsHasAuth = "*";
                    break;
                }
                else
                {
                    //乘权限集合
                    Pubfunc.f_mergeSet(fldsHasAuth_SM, ref fldsHasAuth);
                }
            }

            return fldsHasAuth;
        }

        //获取支持自动标识规则的字段
        private string case_getFldsHasAutoId_(string rtId, string fldsHasAuth, ref string fldIdsHasAutoIdBeforeSave)
        {
            // Returns auto-id fields grouped by table as "Dt:F1,F2;Dt2:F3". Sorting by DtName then
            // FldName keeps each table's fields together. Example rows (A,x,5), (A,y,6), (B,z,9)
            // give "A:x,y;B:z" and append "5,6,9" to the ref id list.
            if (string.IsNullOrEmpty(fldsHasAuth)) { return ""; }

            BOTable dt = m_oSqliteDB.GetTableDef_("ES_v_Rtfs");
            dt.Connect(m_oDba2Local);

            dt.SetFilter("RtId", rtId);
            
            //不传就是全部字段
            if (fldsHasAuth != "*") { dt.SetFilterIn("RtfId", fldsHasAuth, false, ','); }
            
            // Only user-standard fields with AutoIdGen set are included.
            dt.SetFilter("StdType", (int)CESEnum_StdType.user);
            dt.SetFilter("AutoIdGen", 1);

            if (dt.GetList(false, "DtName,FldName,RtfId", "DtName,FldName") == false) { ThrowError(dt.ErrInfo); }

            if (dt.RecordNum == 0) { return ""; }

            string fldsHasAutoIdBefsave = "";
            string curDtName = "", dtName = "";
            for (int i = 0; i < dt.RecordNum; i++)
            {
                dtName = dt.GetFldText("DtName", i);
                if (dtName != curDtName)
                {
                    // A semicolon goes before each table after the first, and a comma between
                    // fields of the same table.
                    if (curDtName != "") { fldsHasAutoIdBefsave += ";"; }
                    fldsHasAutoIdBefsave = fldsHasAutoIdBefsave + dtName + ":";
                    curDtName = dtName;
                }
                else
                {
                    fldsHasAutoIdBefsave += ",";
                }
                fldsHasAutoIdBefsave += dt.GetFldText("FldName", i);
                Pubfunc.f_appItemToList(dt.GetFldText("RtfId", i), ref fldIdsHasAutoIdBeforeSave, ",");
            }

            return fldsHasAutoIdBefsave;
        }

        //获取绑定Base64图片字段
        private string case_getFldsBase64_(string rtId, string fldsHasAuth)
        {
            // Returns "RtfId:BindRtfId" pairs for Base64 bindings, e.g. "7:8", joined with
            // f_appItemToList's default separator; "*" applies no RtfId filter.
            if (string.IsNullOrEmpty(fldsHasAuth)) { return ""; }

            BOTable dt = m_oSqliteDB.GetTableDef_("ES_v_Rtf_PropBind");
            dt.Connect(m_oDba2Local);

            dt.SetFilter("RtId", rtId);

            //不传就是全部字段
            if (fldsHasAuth != "*") { dt.SetFilterIn("RtfId", fldsHasAuth, false, ','); }

            dt.SetFilter("Type", (int)CESEnum_FldPropBindType.base64);
            if (dt.GetList(false, "RtfId,BindRtfId", "") == false) { ThrowError(dt.ErrInfo); }

            if (dt.RecordNum == 0) { return ""; }

            string fldsBase64 = "";            
            for (int i = 0; i < dt.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(dt.GetFldText("RtfId", i) + ":" + dt.GetFldText("BindRtfId", i), ref fldsBase64);
            }

            return fldsBase64;
        }

        //获取字符串条码字段的填充源字典
        private string case_getFldsHasBarcode_(string rtId)
        {
            // For each table, names of 2D barcode fields are joined and added as "Dt:fields", with
            // tables separated by ";"; tables without such fields are left out.
            ESRtTables ts = this._Case_GetTabs_(rtId);
            string fldsHasBarcodeBefSave = "";
            string fldsInDt = "";
            foreach(ESRtTable dt in ts)
            {
                fldsInDt = "";
                foreach (ESRtField fld in dt.Fields)
                {
                    if (fld.StdType == CESEnum_StdType.std2dBarcode)
                    {
                        Pubfunc.f_appItemToList(fld.Name, ref fldsInDt);
                    }
                }

                if (string.IsNullOrEmpty(fldsInDt) == false)
                {
                    Pubfunc.f_appItemToList(dt.Name + ":" + fldsInDt, ref fldsHasBarcodeBefSave, ";");
                }
            }
            return fldsHasBarcodeBefSave;
        }
    }
