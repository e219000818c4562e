/*
 * Loads the workbench's Word form definitions and checkout state, fills automatic numbers into
 * case form fields, and runs data-change rules for a case. Auto-numbering starts in
 * CreAutoIdBeforeSave, which reads a "tableId:fieldId,fieldId;..." list and calls _CreAutoId for
 * each non-virtual field. _CreAutoId reads the rows from the local table or from a session
 * big-detail table, asks ESStdAutoIdRepo for new numbers, and writes them back through BOTable.
 * Rules run either through ExecURules, which is manual and uses a transaction, or through the
 * mode-based _URuleApply overload. Both end in the rule-list _URuleApply, which drives the shared
 * cRuleAgent from _ConnectRA and sends each rule's recordset to a handler chosen by rule type.
 * Table definitions are cached per rtId in m_hTabs, and rule lists per "rtId_op_wftId" key in
 * m_hURules, which manual runs overwrite.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;

    public partial class cESM : BaseDBOperator
    {
        /// <summary>
        /// 获取工作台的表单定义(Word)
        /// </summary>
        /// <param name="tabs">返回的表单集合</param>
        /// <param name="rtId">案件表id</param>
        /// <param name="userId">账号ID</param>
        /// <returns></returns>
        public bool GetBenchTmpTable_Word(
                ref ESRtTables tabs,
                string rtId,
                int userId)
        {
            try
            {
                ClearErr();
                bool hasHistoryVersion = false;
                // First copies the Word template definition for rtId to the local database; on
                // failure the method returns false before any table or permission data is read.
                if (!m_oSqliteDB.TmpDef2Local_Word(rtId, ref hasHistoryVersion))
                {
                    return false;
                }

                // 加载工作台的本地数据
                ESRtTableRepo oTabRepo = new ESRtTableRepo();
                // Table metadata comes from the local connection m_oDba2Local, while the user
                // permission data below is read from the main connection m_oDba.
                oTabRepo.Connect(m_oDba2Local);
                CESType_FilterRtTable oFilter = new CESType_FilterRtTable();
                // Only tables that have been created, are not hidden and belong to this case table
                // id are returned.
                oFilter.CreatedOnly = true;
                oFilter.ExcludeHidden = true;
                oFilter.RtId = rtId;
                tabs = oTabRepo.GetAll(oFilter, true, false, false, false);
                string userAuth = "";
                ESTmpWordRepo oTmpRepo = new ESTmpWordRepo();
                oTmpRepo.Connect(m_oDba);
                // One permission string is fetched for the case table and user, then stamped onto
                // every returned table, so all tables share the same value.
                userAuth = oTmpRepo.GetUserAuthData_(rtId, userId);
                foreach (ESRtTable tab in tabs)
                {
                    tab.UserAuth = userAuth;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is recorded through SetErr and reported as false; tabs may already
                // have been replaced at that point.
                SetErr("Error in ESM.GetBenchTmpTable_Word: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Reads the user's stored option XML, shaped like &lt;root&gt;&lt;rtt id="12" hidden="..."
        /// fldsord="..."/&gt;&lt;/root&gt;, and returns the merged "hidden" sets of every table in
        /// rtts. As a side effect it copies each matching table's "fldsord" attribute into
        /// FldsOrdOnWorkbench.
        /// </summary>
        private string getUserDataOptions(CESType_UserOption userOption, ESRtTables rtts)
        {
            // With no option object or an empty option string, the result is "" and no table in
            // rtts is touched.
            if (userOption == null || String.IsNullOrEmpty(userOption.DataOption))
            {
                return "";
            }
            XmlDocument xd = new XmlDocument();
            // LoadXml throws on malformed XML; there is no catch here, so the exception reaches
            // the caller.
            xd.LoadXml(userOption.DataOption);
            XmlNode root = xd.SelectSingleNode("root");
            // A missing or childless root also yields "" and leaves every FldsOrdOnWorkbench
            // unchanged.
            if (root == null || root.ChildNodes.Count == 0)
            {
                return "";
            }
            XmlNode n;
            string hideSet = "";
            string tmp = "";
            for (int i = 0; i < rtts.Count; i++)
            {
                // Matches by table id; for a table with Id 12 the XPath is rtt[@id='12']. Tables
                // with no matching element keep their current field order.
                n = root.SelectSingleNode(String.Format("rtt[@id='{0}']", rtts[i].Id));
                if (n != null)
                {
                    tmp = ((XmlElement)n).GetAttribute("hidden");
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        // Each non-empty hidden list is merged into hideSet with ',' as the
                        // separator, so hidden ids from several tables end up in one comma list.
                        Pubfunc.f_mergeSet(tmp, ref hideSet, ',');
                    }
                    // GetAttribute returns "" when fldsord is absent, so a matching element
                    // without that attribute clears the table's field order.
                    rtts[i].FldsOrdOnWorkbench = ((XmlElement)n).GetAttribute("fldsord");
                }
            }
            return hideSet;
        }

        public bool CheckoutState(
                string rcId,
                string wiId,
                string sesId,
            ref bool checkBycurrentUser)
        {
            try
            {
                ClearErr();

                // With no work item id, the checkout state is read at case level by rcId;
                // otherwise it is read for the work item, and rcId is ignored.
                if (String.IsNullOrEmpty(wiId))
                {
                    cRepCaseRepo oCaseRepo = new cRepCaseRepo();
                    oCaseRepo.Connect(m_oDba);
                    // The answer travels only through checkBycurrentUser; the return value just
                    // says that no exception occurred.
                    oCaseRepo.CheckoutState_(rcId, sesId, ref checkBycurrentUser);
                    return true;
                }
                else
                {
                    cWorkItemRepo oWIRepo = new cWorkItemRepo();
                    oWIRepo.Connect(m_oDba);
                    oWIRepo.CheckoutState_(wiId, sesId, ref checkBycurrentUser);
                    return true;
                }
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.CheckoutState: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 获取工作流中设置的从案件库的表字段接受
        /// </summary>
        /// <param name="wftId">工作流id</param>
        /// <param name="rtfIds">返回的rtfId集合</param>
        /// <returns>是否成功</returns>
        public bool GetFldIdNextWftActor(int wftId, ref string rtfIds)
        {
            // Reads through the local connection and has no try block, so exceptions reach the
            // caller instead of being stored with SetErr.
            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(m_oDba2Local);
            return oWfRepo.GetFldIdNextWftActor_(wftId, ref rtfIds);
        }

        /// <summary>
        /// 在新案存储、编辑页加载时创建自动编号
        /// </summary>
        /// <param name="kk">查键</param>
        /// <param name="rtId">案件表id</param>
        /// <param name="tId">大明细rttId</param>
        /// <param name="rcId">案件id</param>
        /// <param name="wiId">工作项id</param>
        /// <param name="fldsWithNewId">外部用于新案存储时更新查键</param>
        /// <param name="fldsByBindChg">外部用于修改绑定变量时</param>
        /// <returns></returns>
        public bool CreAutoIdBeforeSave(string kk, string rtId, int tId, string rcId, string wiId, ref string fldsWithNewId, string fldsByBindChg = "", int userId = 0)
        {
            string bigT = "";
            // The public overload passes a throwaway string, so callers do not see which
            // big-detail tables received numbers.
            return CreAutoIdBeforeSave(kk, rtId, tId, rcId, wiId, ref fldsWithNewId, ref bigT, fldsByBindChg, userId);
        }

        /// <summary>
        /// 在新案存储、编辑页加载时创建自动编号
        /// </summary>
        /// <param name="kk">查键</param>
        /// <param name="rtId">案件表id</param>
        /// <param name="tId">大明细rttId</param>
        /// <param name="rcId">案件id</param>
        /// <param name="wiId">工作项id</param>
        /// <param name="fldsWithNewId">返回存储或加载编辑页需要的修改自动编号的字段</param>
        /// <param name="bigTableHasAutoId">大明细表是否需要数据处理修改查键的自动编号</param>
        /// <param name="fldsByBindChg">绑定变化修改自动编号</param>
        /// <param name="userId">操作账号id</param>
        /// <returns></returns>
        private bool CreAutoIdBeforeSave(string kk, string rtId, int tId, string rcId, string wiId, ref string fldsWithNewId, ref string bigTableHasAutoId, string fldsByBindChg = "", int userId = 0)
        {
            try
            {
                ClearErr();
                // A non-empty fldsByBindChg switches from page-load mode to binding-change mode
                // and also decides whenEmpty for _CreAutoId below.
                bool updateByBindChg = !string.IsNullOrEmpty(fldsByBindChg);
                string fldsHasAutoIdBefsave = "";
                if (string.IsNullOrEmpty(fldsByBindChg))
                {
                    //编辑页加载
                    if (m_oFillProp.rtId != rtId || m_oFillProp.tId != tId)
                    {
                        case_FillPropFromLocal_(rtId, tId);
                    }
                    fldsHasAutoIdBefsave = m_oFillProp.fldsHasAutoIdBefsave;
                }
                else
                {
                    //修改绑定
                    fldsHasAutoIdBefsave = fldsByBindChg;
                }

                // With nothing to number, the method succeeds and leaves fldsWithNewId untouched.
                if (string.IsNullOrEmpty(fldsHasAutoIdBefsave))
                {
                    return true;
                }
                ESRtTables tts = _Case_GetTabs_(rtId);
                // Entry format example: "12:7,8;15:3" means fields 7 and 8 of table 12 and field 3
                // of table 15.
                string[] strArr = fldsHasAutoIdBefsave.Split(';');
                string tableId = "";
                string fldIds = "";
                string[] strFids;
                ESRtTable rt;
                ESRtField fld;
                string bigTableName = "";
                for (int i = 0; i < strArr.Length; i++)
                {
                    // Entries without a ':' separator, or with an empty table id or field list,
                    // are skipped without error.
                    if (Pubfunc.SplitStr(strArr[i], ":", ref tableId, ref fldIds) && !string.IsNullOrEmpty(tableId) && !string.IsNullOrEmpty(fldIds))
                    {
                        rt = tts.Item(tableId);
                        // Tables that have not been created are skipped, so their fields never get
                        // numbers.
                        if (rt.Created)
                        {
                            strFids = fldIds.Split(',');
                            for (int k = 0; k < strFids.Length; k++)
                            {
                                fld = rt.Fields.Item(strFids[k]);
                                // Virtual fields have no stored column, so they are skipped and
                                // not reported back.
                                if (fld.IsVirtual)
                                {
                                    continue;
                                }
                                // whenEmpty is the reverse of the mode. On page load only rows
                                // whose field is null or '' are numbered; on a binding change
                                // every row under this kk is selected.
                                _CreAutoId(kk, rtId, rcId, wiId, rt, fld, tts, ref bigTableHasAutoId, !updateByBindChg, userId);
                                if (rt.Name == bigTableName)
                                {
                                    Pubfunc.f_appItemToList(string.Format("F{0}", fld.Id), ref fldsWithNewId, ",");
                                }
                                else
                                {
                                    // Each processed field is reported as "T{tableId}:F{fieldId}"
                                    // and joined with ';'; for example table 12 field 7 gives
                                    // "T12:F7".
                                    Pubfunc.f_appItemToList(string.Format("T{0}:F{1}", rt.Id, fld.Id), ref fldsWithNewId, ";");
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including ThrowError calls inside _CreAutoId, is turned into a
                // stored error and a false return.
                SetErr("Error in ESM.CreAutoIdBeforeSave: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 创建自动编号
        /// </summary>
        /// <param name="kk">查键</param>
        /// <param name="rtId"></param>
        /// <param name="rcId">案件id</param>
        /// <param name="wiId">工作项id，若为存储预览，则为空</param>
        /// <param name="t">表单实例</param>
        /// <param name="f">字段实例</param>
        /// <param name="bigTableHasAutoId">要修改自动编号的大明细表标识</param>
        /// <param name="whenEmpty">只有当前自动编号字段内容为空才修改；主要用于大明细字段值为空修改自动编号操作</param>
        /// <param name="userId">账号ID</param>
        /// <returns></returns>
        private bool _CreAutoId(string kk, string rtId, string rcId, string wiId, ESRtTable t, ESRtField f, ESRtTables rtts, ref string bigTableHasAutoId, bool whenEmpty = false, int userId = 0, Dictionary<string, object> sysUserInfoByName = null)
        {
            //注意：
            //22/02/17 大明细字段不支持批处理方式（硬约束）
            //不支持绑定工作项
            if (f.FldStdList.Count == 0)
            {
                return true;//没有自动编号
            }

            // Default target is the local table, for example "T12" for table id 12.
            string tableName = string.Format("T{0}", t.Id);//库前缀_临时案件类型_表，若为纵向合并使用库前缀_临时案件类型_表_标识符
            bool bigTable = false;
            // Single quotes in the key are doubled because kk is placed straight into the SQL
            // string literals built below.
            string kkSql = (kk ?? "").Replace("'", "''");

            string tableTmp;
            // Non-simple tables may have a session copy named "S" + sesId + "_T" + id. Cross
            // tables check for a view, others for a table, and the session name is used only if it
            // exists, which also sets bigTable.
            if (t.Style != CESEnum_TabStyle.simple)
            {
                tableTmp = "S" + m_oConnState.loginInfo.sesId + "_T" + t.Id.ToString();
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    bigTable = DBHelper.ViewExists(m_oDba, tableTmp);
                }
                else
                {
                    bigTable = DBHelper.TableExists(m_oDba, tableTmp);
                }
                if (bigTable)
                {
                    tableName = tableTmp;
                }
            }
            // Cross tables keep one table per head mark, so the name gets "_" plus f.HeadMark, for
            // example T12 becomes T12_<HeadMark>; this applies to both the local and the session
            // name.
            if (t.Style == CESEnum_TabStyle.cross)
            {
                tableName += "_" + f.HeadMark.ToString();
            }

            string rowIdName = "";
            string strWhere = tableName;
            string fromT = tableName;

            // Column 0 is always the row key (rn for a big table, _rowId_ aliased as rowid for a
            // local one), and column 1 is the auto-number field; the loops below read them by
            // these positions.
            if (bigTable)
            {
                rowIdName = string.Format("{0}.rn as rn,{0}.F{1}", tableName, f.Id);
            }
            else
            {
                rowIdName = string.Format("{0}._rowId_ as rowid,{0}.F{1}", tableName, f.Id);
            }
            // Example for a local table 12, field 7 and kk 'k' with whenEmpty set: where
            // T12.kk='k' and (T12.F7 is null or T12.F7='').
            strWhere = string.Format("{0}.kk='{1}'", tableName, kkSql);
            //未指定条件以外的partId就认为是空值
            if (whenEmpty)
            {
                strWhere += string.Format(" and ({0}.F{1} is null or {0}.F{1}='')", tableName, f.Id);
            }

            ESRtField n2Fld = null;
            // Each case-variable binding adds the bound field as a further column, and tables from
            // other head marks or other tables are joined on the same kk.
            if (f.HasBindFld)
            {
                foreach (ESRtFldStd_BindTo bind in f.FldIdBinds)
                {
                    if (bind.Type == CESEnum_IdPartType.thisCaseVar)
                    {
                        if (bind.BindRtfId == 0)
                        {
                            // A case-variable binding without a target field is rejected with the
                            // table.field name.
                            ThrowError(53117, new string[] { t.Name + "." + f.Name });
                        }
                        //设置依赖的partText
                        if (bind.BindRttId == t.Id)
                        {
                            // Same non-cross table: the bound column is read from the row itself
                            // and no join is needed.
                            if (t.Style != CESEnum_TabStyle.cross)
                            {
                                // 所依赖的case字段所在的数据表和要保持自动编号的绑定字段所在的数据表相同
                                Pubfunc.f_appItemToList(string.Format("{0}.F{1}", tableName, bind.BindRtfId), ref rowIdName, ",");
                            }
                            else//列标自动编号,无要保持自动编号的绑定字段
                            {
                                n2Fld = t.Fields.ItemById(bind.BindRtfId);
                                // In a cross table, a bound field with the same head mark lives in
                                // the same physical table. Any other head mark means joining table
                                // T{id}_{mark} on kk.
                                if (n2Fld.HeadMark == f.HeadMark)
                                {
                                    Pubfunc.f_appItemToList(string.Format("{0}.F{1}", tableName, bind.BindRtfId), ref rowIdName, ",");
                                }
                                else
                                {
                                    // Big session tables cannot join another head-mark table, so
                                    // this case throws before the join is added.
                                    if (bigTable)
                                    {
                                        ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R53183", "大明细数据表@的自动编号中使用的表单变量，行标字段只能绑定行标字段，列标字段只能绑定列标字段，数据字段不支持绑定。"), t.Name + "." + f.Name));
                                    }
                                    Pubfunc.f_appItemToList(string.Format("T{0}_{1}.F{2}", t.Id, n2Fld.HeadMark, n2Fld.Id), ref rowIdName, ",");
                                    Pubfunc.f_appItemToList(string.Format("T{0}_{1}", t.Id, n2Fld.HeadMark), ref fromT, ",");
                                    Pubfunc.f_appItemToList(string.Format("T{0}_{1}.kk='{2}'", t.Id, n2Fld.HeadMark, kkSql), ref strWhere, " and ");
                                }
                            }
                        }
                        else
                        {
                            // Binding to a field of another table joins that table on kk; big
                            // session tables reject this case.
                            if (bigTable)
                            {
                                ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R53184", "大明细数据表@的自动编号中使用的表单变量不支持绑定到其他数据表字段。"), t.Name + "." + f.Name));
                            }
                            // Example: binding to field 9 of table 3 appends ",T3.F9" to the
                            // columns, ",T3" to the from list and " and T3.kk='k'" to the
                            // condition.
                            Pubfunc.f_appItemToList(string.Format("T{0}.F{1}", bind.BindRttId, bind.BindRtfId), ref rowIdName, ",");
                            Pubfunc.f_appItemToList(string.Format("T{0}", bind.BindRttId), ref fromT, ",");
                            Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", bind.BindRttId, kkSql), ref strWhere, " and ");
                        }
                    }
                }
            }
            string strSql = "";
            cESParams oParams = new cESParams();
            IESRecordset oRs = null;
            // Resulting example: select T12._rowId_ as rowid,T12.F7,T3.F9 from T12,T3 where
            // T12.kk='k' and T3.kk='k'.
            strSql = string.Format("select {0} from {1} where {2}",
                rowIdName, fromT, strWhere);
            // Session tables are read through dba and local tables through m_oDba2Local; the
            // writer below uses the matching connection.
            if (bigTable)
            {
                oRs = dba.ExecQuery(strSql, oParams);
            }
            else
            {
                oRs = m_oDba2Local.ExecQuery(strSql, oParams);
            }
            using (oRs)
            {
                // No matching rows means nothing is numbered, and bigTableHasAutoId is not
                // extended.
                if (oRs.eof)
                {
                    return true;//没有任何行或项需要处理
                }
                if (bigTable)
                {
                    // Only big tables are reported, as "T{id}" in a comma list, so the caller
                    // knows which session tables changed.
                    Pubfunc.f_appItemToList(string.Format("T{0}", t.Id), ref bigTableHasAutoId, ",");
                }
                string fldName = string.Format("F{0}", f.Id);
                // The writer holds just the row key and the auto-number column, so the update
                // touches no other field.
                BOTable oWriteTab = new BOTable();
                if (bigTable)
                {
                    oWriteTab.Connect(dba);
                }
                else
                {
                    oWriteTab.Connect(m_oDba2Local);
                }
                oWriteTab.SetTableName(tableName);
                if (bigTable)
                {
                    oWriteTab.AddField("rn", ESDataTypes.dtInteger);
                }
                else
                {
                    // Local rows also carry mark = 1, which is written together with the new
                    // value.
                    oWriteTab.AddField("rowId", ESDataTypes.dtInteger);
                    oWriteTab.AddField("mark", ESDataTypes.dtInteger);
                }
                oWriteTab.AddField(fldName, ESDataTypes.dtString);
                // The row count is how many numbers the batch request below reserves.
                int count = oRs.rowCount;
                ESStdAutoIdRepo oAuto = new ESStdAutoIdRepo();
                oAuto.Connect(m_oConnState);
                if (sysUserInfoByName != null)
                {
                    oAuto.SysUserInfoByName = sysUserInfoByName;
                }
                int rln = 0;
                int index = 0;
                if (!f.HasBindFld)
                {
                    // Without bindings every row uses the same parts, so one request returns count
                    // numbers separated by tabs; with 3 rows, arr[0..2] go to rows 0..2 in read
                    // order.
                    string raw = oAuto.NewId(f.StdName, m_oConnState.loginInfo.sesId, rcId, wiId, count, userId);
                    #region error
                    // An empty reply means the number service failed, and its error text is
                    // thrown.
                    if (string.IsNullOrEmpty(raw))
                    {
                        ThrowError(oAuto.ErrDescription);
                    }
                    #endregion
                    string[] arr = raw.Split('\t');
                    while (!oRs.eof)
                    {
                        rln = oRs.get_fieldsInt(0);
                        if (bigTable)
                        {
                            oWriteTab.SetFldValue("rn", rln, rln, index, null, Enum_FldValueState.normal, true, false);
                        }
                        else
                        {
                            oWriteTab.SetFldValue("rowId", rln, rln, index, null, Enum_FldValueState.normal, true, false);
                            oWriteTab.SetFldValue("mark", 1, index, false, null, Enum_FldValueState.normal, true, false, true);
                        }
                        oWriteTab.SetFldValue(fldName, arr[index], index, false, null, Enum_FldValueState.normal, true, false, true);
                        oRs.MoveNext();
                        index++;
                    }
                    if (bigTable)
                    {
                        // The key column (rn, or rowId for local tables) picks the rows to update,
                        // and only the listed columns are written.
                        oWriteTab.Update2DB(-1, "rn", fldName);
                    }
                    else
                    {
                        oWriteTab.Update2DB(-1, "rowId", "mark," + fldName);
                    }
                    return true;
                }
                #region 有绑定变量
                bool canCreateId = false;
                // Both binding options are taken from the first standard entry of the field.
                bool newIdBindChg = f.FldStdList.Item(0).NewIdBindChg;
                bool noBindNoAutoId = f.FldStdList.Item(0).NoBindNoId;
                bool exist = false;
                string oldAuto = "";
                string thisCaseVar = "";
                string freeIds = "";

                bool first = true;
                // The cursor advances at the top of each pass except the first, so the continue
                // statements below still move to the next row.
                while (!oRs.eof)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        oRs.MoveNext();
                        if (oRs.eof)
                        {
                            break;
                        }
                    }
                    // An existing value counts as taken only if it is non-empty and the number
                    // service still records it as used for this case and standard.
                    oldAuto = oRs.get_fieldsText(1);
                    exist = oldAuto != "";
                    if (exist)
                    {
                        exist = oAuto.CheckIdUsedInDB_(rcId, f.StdId, oldAuto);
                    }
                    // With NewIdBindChg set, rows that already hold a recorded number keep it and
                    // are not renumbered.
                    if (exist && newIdBindChg)//已生成自动编号
                    {
                        continue;
                    }
                    canCreateId = false;
                    // Each case-variable binding reads its bound column by name (for example F9)
                    // from the current row and passes it to the number service as the text of that
                    // part.
                    foreach (ESRtFldStd_BindTo bind in f.FldIdBinds)
                    {
                        if (bind.Type == CESEnum_IdPartType.thisCaseVar)//进行依赖取值
                        {
                            thisCaseVar = oRs.get_fields("F" + bind.BindRtfId.ToString(), "").ToString();
                            if (string.IsNullOrEmpty(thisCaseVar))
                            {
                                // When NoBindNoId is set, an empty bound value flags the row and
                                // stops reading further bindings; the flagged row is skipped
                                // below.
                                if (noBindNoAutoId)//没有绑定的不进行编号
                                {
                                    canCreateId = true;
                                    break;
                                }
                            }
                            else
                            {
                                n2Fld = rtts.FindFld(bind.BindRtfId);
                                if (n2Fld != null)
                                {
                                    if (n2Fld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                    {
                                        if (n2Fld.TimeFmt == CESEnum_TimeFmt.pureDate)
                                        {
                                            // Date fields keep only the date or only the time part
                                            // of the text, splitting on the first space, so
                                            // "<date> <time>" becomes "<date>" for a pure-date
                                            // field.
                                            thisCaseVar = thisCaseVar.ToString().Split(' ')[0];
                                        }
                                        else if (n2Fld.TimeFmt == CESEnum_TimeFmt.pureTime)
                                        {
                                            thisCaseVar = thisCaseVar.ToString().Split(' ')[1];
                                        }
                                    }
                                }
                            }
                            oAuto.SetPartText_(f.StdId, thisCaseVar, bind.PartId);
                        }
                    }
                    if (noBindNoAutoId && canCreateId)//如果有为绑定的则不进行编号
                    {
                        continue;
                    }
                    string lastAuto = oldAuto;
                    // One number is requested per row, because each row may have different part
                    // texts.
                    oldAuto = oAuto.NewId(f.StdName, m_oConnState.loginInfo.sesId, rcId, wiId, 1, userId);
                    #region error
                    if (oldAuto == "")
                    {
                        ThrowError(oAuto.ErrInfo);
                    }
                    #endregion
                    // The row key is read only after the new number is obtained, and written with
                    // the value at the next free writer index.
                    rln = oRs.get_fieldsInt(0);
                    if (bigTable)
                    {
                        oWriteTab.SetFldValue("rn", rln, rln, index, null, Enum_FldValueState.normal, true, false);
                    }
                    else
                    {
                        oWriteTab.SetFldValue("rowId", rln, rln, index, null, Enum_FldValueState.normal, true, false);
                        oWriteTab.SetFldValue("mark", 1, index, false, null, Enum_FldValueState.normal, true, false, true);
                    }
                    oWriteTab.SetFldValue(fldName, oldAuto, index, false, null, Enum_FldValueState.normal, true, false, true);
                    index++;
                    // The previous value of each renumbered row is gathered, tab-separated, so it
                    // can be released after the write.
                    Pubfunc.f_appItemToList(lastAuto, ref freeIds, "\t");
                }
                if (bigTable)
                {
                    oWriteTab.Update2DB(-1, "rn", fldName);
                }
                else
                {
                    oWriteTab.Update2DB(-1, "rowId", "mark," + fldName);
                }
                // Old numbers are released only after the new ones are stored; a failed release
                // throws, and ExecURules-style callers then roll back.
                if (!string.IsNullOrEmpty(freeIds) && !oAuto.FreeIds_(f.StdId, freeIds))
                {
                    ThrowError(oAuto.ErrInfo);
                }
                #endregion
                return true;
            }
        }

        /// <summary>
        /// 人工执行指定的数据变化规则
        /// </summary>
        public bool ExecURules(
            cRules rules, string rtId,
            string rcId, 
            ref string openIds,
            ref string openWordFiles, 
            ref string reSaveRcIds,
            string kk = "",
            int wftId = 0,
            string wftName="",
            string fileName = "")
        {
            // Resets the per-run state and the new-case rule state, then loads the table
            // definitions and starts the shared rule agent for this case before the transaction
            // begins.
            _InitVariables();
            _InitAboutRuleNewCase();
            int userId = m_oOpUser.UserId;
            m_oTabs = _Case_GetTabs_(rtId);
            _ConnectRA();
            m_oRuleAgent.InitForApp(rtId, userId, rcId, kk, wftName, m_oTabs);

            bool joined = false;
            bool hasPic = false;
            ClearErr();
            ClearNotifyImServer();
            try
            {
                // The return value is kept so that picture changes are saved and committed only
                // after the database commit succeeds.
                hasPic = _BeginTransOfDelRc();

                // joined is passed to CommitTrans and to EndTrans in the finally block, so the
                // transaction is always ended.
                BeginTrans(ref joined);

                string delWIds = "";

                cSaveResult result = new cSaveResult();

                // The key is rtId, the manual op code and wftId joined with '_'. It matches the
                // key that _GetURulesTobeExecute and the mode-based _URuleApply build.
                string keyRules = string.Format("{0}_{1}_{2}", rtId, ((int)Enum_ExecBy_ChkSile.rp_Manual).ToString(), wftId);
                if (m_hURules.ContainsKey(keyRules))
                {
                    m_hURules.Remove(keyRules);
                }
                // Any cached rule list under this key is replaced, so later lookups in this
                // instance get the caller's rules.
                m_hURules.Add(keyRules, rules);

                // Manual mode reads from the local database and never runs as before-save.
                _URuleApply(ref result, rules, rtId, rcId, ref delWIds, kk, userId, wftId, wftName, true, false, Enum_DataIn.eDataInLocalDB, fileName);
                _URule_setLock(m_hURules);

                // Outputs, work items, notifications and picture saves are handled only when the
                // commit is reported as done; otherwise false is returned with the ref outputs
                // unchanged.
                bool bAlreadyCommited = CommitTrans(ref joined);
                if (bAlreadyCommited)
                {
                    openIds = result.OpenIds;
                    openWordFiles = result.OpenWordFiles;
                    reSaveRcIds = result.ReSaveRcIds;

                    string raisedWIIds = "";
                    // A failure here returns false even though the data transaction is already
                    // committed.
                    if (!CommitDataWriterWorkItems(ref raisedWIIds))
                    {
                        return false;
                    }

                    // One message rule is enough to switch the notification to the rule-message
                    // operation.
                    foreach (cRuleBase rule in rules)
                    {
                        if (rule.RuleType == Enum_RuleType.eRuleMessage)
                        {
                            m_iNotifyImServer = CESEnum_IMesop.esopRuleMessageApply;
                            break;
                        }
                    }
                    if (m_iNotifyImServer != CESEnum_IMesop.esopES_NULL)
                    {
                        cIMA.SendMsgNotify(st, m_iNotifyImServer);
                    }

                    if (needNotifyFW())
                    {
                        Pubfunc.f_appItemToList(result.newNormalWiIds, ref raisedWIIds);
                        // New work item ids from the rule results are added to the raised ids
                        // before the notification is sent.
                        NotifyFW(raisedWIIds, raisedWIIds);
                    }
                    if (hasPic)
                    {
                        m_oESPic.TransSave();
                        m_oESPic.CommitTransOfDel_();
                    }
                }
                return bAlreadyCommited;
            }
            catch (Exception ex)
            {
                // Pending delete status is cleared on any failure, so a later commit does not act
                // on it.
                m_oDelStatus.Clear();
                SetErr("Error in cESM.ExecURules: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(joined);
            }
        }

        /// <summary>
        /// Creates the rule agent lazily, only once per instance, and joins it to this object's
        /// transaction so rule writes commit or roll back with it.
        /// </summary>
        private void _ConnectRA()
        {
            if (m_oRuleAgent == null)
            {
                m_oRuleAgent = new cRuleAgent();
                m_oRuleAgent.JoinTrans(this);
            }
        }

        /// <summary>
        /// 数据变化规则执行，有人工执行、保存时(保存前，保存后)执行等方式
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="kk"></param>
        /// <param name="beforeSaveData"></param>
        /// <param name="iDataIn"></param>
        private void _URuleApply(
            cRules rules,
            string rtId,
            string rcId, 
            ref string delWiIds,
            ref cSaveResult result,
            string kk = "",
            int userId = 0,
            int wftId = 0,
            string wftName = "",
            bool manualApply = false,
            bool beforeSaveData = false,
            Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB,
            string formFile = "")
        {
            // Same as the main overload with the arguments reordered; inBacth is always false.
            _URuleApply(ref result, rules, rtId, rcId, ref delWiIds, kk, userId, wftId, wftName, manualApply, beforeSaveData, iDataIn, formFile, false);
        }
        /// <summary>
        /// 数据变化规则执行，有人工执行、保存时(保存前，保存后)执行等方式；批量删除案件的规则执行
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="kk"></param>
        /// <param name="beforeSaveData"></param>
        /// <param name="iDataIn"></param>
        private void _URuleApply(
            ref cSaveResult result,
            cRules rules,
            string rtId,
            string rcId, 
            ref string delWiIds,
            string kk = "",
            int userId = 0,
            int wftId = 0,
            string wftName = "",
            bool manualApply = false,
            bool beforeSaveData = false,
            Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB,
            string formFile = "", 
            bool inBacth = false)
        {
            // A null or empty rule list does nothing; no key is created and no agent is touched.
            if (rules == null)
            {
                return;
            }
            if(rules.Count==0)
            {
                return;
            }
            _ConnectRA();
            cRuleAgent rAgent = m_oRuleAgent;
            // Without a key the table definitions are fetched again, through the m_hTabs cache.
            if (string.IsNullOrEmpty(kk))
            {
                m_oTabs = _Case_GetTabs_(rtId);
            }
            if (string.IsNullOrEmpty(kk)) //小明细导出也会触发规则
            {
                //proc更系统内置变量需要KK，这样不管数据从哪边过来的，都需要做处理 ；如果触发数据变化规则的表单有特定变量，为特定变量取值时也需要提前整一份KK；曾经只有proc规则需要对应的表单需要对应的表单参与，这样做比较安全
                if (rules.HasExecCondSpec() || rules.HasSpecParam())
                {
                    // Rules with an execution condition or special parameters need case data under
                    // a key. A random key is made, the template is refreshed, and the case is read
                    // into the local database under it.
                    kk = Pubfunc.GetRndName();
                    RefreshTmp(rtId, true);
                    _readData2local_rc(kk, rtId, rcId, "", false, false);
                }
            }
            // The agent is initialised without table definitions, using the key chosen above.
            rAgent.InitForApp(rtId, userId, rcId, kk, wftName, null, null,true);
            cRules rulesTobeExec = rules;
            if (iDataIn != Enum_DataIn.eDataInServerDB)
            {
                // Temporary rule tables are created only when the data does not come straight from
                // the server database.
                rAgent.Exec_CreTmpTab_(rulesTobeExec, iDataIn);
            }
            IESRecordset rs = null;
            try
            {
                cRuleBaseRepo rRepo = new cRuleBaseRepo();
                rRepo.Connect(st);

                //数据变化规则需要修正决定是否需要数据加密
                rRepo.CheckFillEncState(rules);
                string sReSaveRcIds = "";
                foreach (cRuleBase rule in rules)
                {
                    // The condition is checked by a separate agent so that the shared agent's
                    // state is not changed; a false answer skips only this rule.
                    if (!string.IsNullOrEmpty(rule.ExecCondSpec))
                    {
                        cRuleAgent rAgentTmp = new cRuleAgent();
                        rAgentTmp.Connect(st,"",m_sLocalDbKey);
                        rAgentTmp.InitForApp(rtId, userId, rcId, kk, wftName, null, null, true);
                        if (!rAgentTmp.AnswerIsTrue(rule.ExecCondSpec, rtId, rcId, kk, wftName))
                        {
                            continue;
                        }
                    }
                    rs = null;

                    if (rule.RuleType == Enum_RuleType.eRuleNewWord)
                    {
                        // New-Word rules run only when the login type is unset or is the web
                        // login.
                        if (m_oConnState.loginInfo.loginType != default(CESEnum_LoginType) &&
                            m_oConnState.loginInfo.loginType != CESEnum_LoginType.logESWeb)
                        {
                            continue;
                        }
                    }

                    //创建并同步数据到临时表
                    if (!rAgent.Exec_(rule, iDataIn, ref rs, ref sReSaveRcIds, beforeSaveData, manualApply))
                    {
                        // A failed rule step throws the agent's error, which aborts every
                        // remaining rule.
                        ThrowError(rAgent.ErrInfo);
                    }
                    // The type-specific handlers run only when the rule step returned rows.
                    if (rs != null)
                    {
                        if (rule.RuleType == Enum_RuleType.eRuleDelCase)
                        {
                            _URuleApply_DelCase(ref rs, rule, ref delWiIds, ref result);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleNewCase)
                        {
                            _URuleApply_NewCase(ref result, rs, rule, kk, userId, rcId, manualApply, inBacth);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleUpd ||
                            rule.RuleType == Enum_RuleType.eRuleInsDetail)
                        {
                            _URuleApply_UpdatePicOrLink(rs, rule, beforeSaveData, rcId, kk, manualApply);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleMail)
                        {
                            _URuleApply_Email(rs, rule, rcId, kk, formFile);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleUser)
                        {
                            _URuleApply_User(rs, rule, rcId, kk);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleNewWord)
                        {
                            _URuleApply_NewWord(ref result, rs, rule, kk, manualApply);
                        }
                        if (rule.RuleType == Enum_RuleType.eRuleWebApiWriter)
                        {
                            _URuleApply_WebApi(rs, rule.RuleId, false, rcId, iDataIn);
                        }
                        // Creating or deleting cases can change the loaded data, so the agent is
                        // initialised again after these two rule types, with the table definitions
                        // when they are available.
                        if (rule.RuleType == Enum_RuleType.eRuleNewCase
                            || rule.RuleType == Enum_RuleType.eRuleDelCase)
                        {
                            if (m_oTabs != null)
                            {
                                m_oTabs = _Case_GetTabs_(rtId);
                            }
                            if (m_oTabs == null)
                            {
                                rAgent.InitForApp(rtId, userId, rcId, kk, wftName, null, null, true);
                            }
                            else
                            {
                                rAgent.InitForApp(rtId, userId, rcId, kk, wftName, m_oTabs, null, true);
                            }
                        }
                    }
                }

                // Case ids that need saving again, gathered from all rules, are merged into the
                // result as a comma set.
                Pubfunc.f_mergeSet(sReSaveRcIds, ref result.ReSaveRcIds, ',');
            }
            finally
            {
                // Only the recordset from the last rule that ran is disposed here.
                rs?.Dispose();
            }
        }

        /// <summary>
        /// 执行批量案件删除操作
        /// </summary>
        /// <param name="rs"></param>
        private void _URuleApply_DelCase(
            ref IESRecordset rs, 
            cRuleBase rule, 
            ref string delWiIds,
            ref cSaveResult result)
        {
            // fieldSql is passed three times only because the refresh call needs the ref
            // arguments; the values are not used.
            string fieldSql = "";

            cTmpRepo oTmpRepo = new cTmpRepo();
            oTmpRepo.Connect(m_oConnState);
            // The target case table's template is refreshed before any case of it is deleted.
            oTmpRepo.RefreshTmp_(m_oSqliteDB, rule.RtIdDest, ref fieldSql, ref fieldSql, ref fieldSql, CESEnum_fileFormat.xls, true);
            //删除草稿状态的案件
            string rcIds = "";
            //删除已经发起的案件
            string rcIds_ = "";
            // Column 0 is the case id. An empty column 1 puts the id into the batch delete list; a
            // non-empty one sends it to a single delete below.
            while (!rs.eof)
            {
                if (rs.get_fieldsText(1) == "")
                {
                    Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref rcIds);
                }
                else
                {
                    Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref rcIds_);
                }
                rs.MoveNext();
            }
            string[] rcIdsArr = null;
            // Launched cases are deleted one at a time through the process delete, which also adds
            // their work item ids to delWiIds.
            if (!string.IsNullOrEmpty(rcIds_))
            {
                rcIdsArr = rcIds_.Split(',');
                for (int k = 0; k < rcIdsArr.Length; k++)
                {
                    if (!DeleteProc(rcIdsArr[k], ref delWiIds, ref result, true, rule.RuleName))
                    {
                        ThrowError(this.ErrInfo);
                    }
                }
            }
            if (!string.IsNullOrEmpty(rcIds))
            {
                // Draft cases are deleted in one call for the whole comma list.
                if (!CaseDelete(rcIds, rule.RtIdDest, ref result, true, rule.RuleName, true, true))
                {
                    ThrowError(this.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Runs a clear statement on a case table and then on its "_wi" and "_bak" companion tables
        /// when they exist; an empty statement does nothing.
        /// </summary>
        private void _ExecClearChg(string sqlClearChg, string tName)
        {
            if (string.IsNullOrEmpty(sqlClearChg))
            {
                return;
            }
            m_oDba.ExecSql(ref sqlClearChg, null, "", false, 1);

            string sqlOther;
            string tName_wi = tName + "_wi";
            if (DBHelper.CheckTableExists(m_oDba, tName_wi))
            {
                // The companion statement is built by replacing every occurrence of tName in the
                // SQL text; for example T12 becomes T12_wi.
                sqlOther = sqlClearChg.Replace(tName, tName_wi);
                m_oDba.ExecSql(ref sqlOther, null, "", false, 1);
            }
            string tableName4Edit = tName + "_bak";
            if (DBHelper.CheckTableExists(m_oDba, tableName4Edit))
            {
                sqlOther = sqlClearChg.Replace(tName, tableName4Edit);
                m_oDba.ExecSql(ref sqlOther, null, "", false, 1);
            }
        }
        /// <summary>
        /// 带规则种类执行指定案件的规则
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="kk"></param>
        /// <param name="userId"></param>
        /// <param name="wftId"></param>
        private void _URuleApply(
            string rtId, string rcId,
            string kk = "", 
            int userId = 0, 
            int wftId = 0, 
            string wftName = "",
            bool manualApply = false,
            bool callByCaseSave = false,
            bool beforeSaveData = false,
            bool isNewCase = false,
            cRules rules=null,
            string formFile = "")
        {
            cSaveResult result = new cSaveResult();
            // Runs the rules with a fresh result object, so its outputs go nowhere.
            _URuleApply(ref result, rtId, rcId, kk, userId, wftId, wftName, manualApply, callByCaseSave, beforeSaveData, isNewCase, rules, formFile);
        }
        /// <summary>
        /// 带规则种类执行指定案件的规则
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        private void _URuleApply(ref cSaveResult result, string rtId, string rcId, string kk = "", int userId=0, int wftId=0, string wftName="",
            bool manualApply = false, bool callByCaseSave = false, bool beforeSaveData = false, bool isNewCase = false, cRules rules = null,
            string formFile = "")
        {
            // The calling mode picks both the data source and the op code used to look up rules.
            Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB;
            string op = "";
            if (manualApply)
            {
                if (rules == null)
                {
                    // Manual runs need a non-empty rule list, otherwise error 37206 is thrown.
                    ThrowError(37206);
                }
                if(rules.Count ==0)
                {
                    ThrowError(37206);
                }
                iDataIn = Enum_DataIn.eDataInLocalDB;
                op = ((int)Enum_ExecBy_ChkSile.rp_Manual).ToString();
            }
            else if (callByCaseSave)
            {
                if (beforeSaveData)
                {
                    // Before saving, rules read from the server database.
                    iDataIn = Enum_DataIn.eDataInServerDB;
                    op = ((int)Enum_ExecBy_ChkSile.rp_BeforeSave).ToString();
                }
                else
                {
                    // After saving, rules read from the command list.
                    iDataIn = Enum_DataIn.eDataInCommandList;
                    op = ((int)Enum_ExecBy_ChkSile.rp_AtferSave).ToString();
                    if (isNewCase)
                    {
                        // For a new case the op becomes "<after-new-case>,<after-save>", so one
                        // lookup covers both rule sets under a combined key.
                        op = ((int)Enum_ExecBy_ChkSile.rp_AtferNewCase).ToString() + "," + op;
                    }
                }
            }
            else
            {
                // Calls that are neither manual nor from a case save use the batch new-case op and
                // read from the server database.
                iDataIn = Enum_DataIn.eDataInServerDB;
                op = ((int)Enum_ExecBy_ChkSile.rp_AtferBatNewCase).ToString();
            }

            cRules rulesr = null;
            string ruleKey = string.Format("{0}_{1}_{2}", rtId, op, wftId);
            if(manualApply)
            {
                // Manual rules replace whatever is cached under the key, the same way ExecURules
                // does.
                rulesr= rules;
                if (m_hURules.ContainsKey(ruleKey))
                {
                    m_hURules.Remove(ruleKey);
                }
                m_hURules.Add(ruleKey, rulesr);
            }
            else
            {
                // Other modes use the cached rule list, or load and cache it on the first call.
                rulesr = _GetURulesTobeExecute(rtId, op, wftId);
            }
            // An empty rule set returns before any delete ids or agent setup.
            if (rulesr.Count == 0)
            {
                return;
            }
            string delWIIds = "";
            _URuleApply(ref result, rulesr, rtId, rcId, ref delWIIds, kk, userId, wftId, wftName, manualApply, beforeSaveData, iDataIn, formFile,false);
        }
        //获取改rtId的表定义
        private ESRtTables _Case_GetTabs_(string rtId)
        {
            // Table definitions are cached per rtId for the life of this instance, so later
            // changes to the template are not seen.
            if (m_hTabs.ContainsKey(rtId))
            {
                return m_hTabs[rtId];
            }
            // The local template is refreshed only when it is missing from the local database.
            if (!m_oSqliteDB.DBExistsESTmp(rtId))
            {
                new cTmpRepo(m_oConnState).RefreshTmp_(m_oSqliteDB, rtId);
            }
            ESRtTableRepo oTabRepo = new ESRtTableRepo();
            ESRtTables tabs = oTabRepo.GetAll_Local(rtId, m_oDba2Local, CESEnum_TabStyle.unknown, false, true, false);
            if (tabs == null)
            {
                // A null result throws the repository's error, and nothing is cached.
                ThrowError(oTabRepo.ErrInfo);
            }
            foreach (ESRtTable t in tabs)
            {
                // Every table is given the main connection's DBMS type.
                t.DBMSType2 = dba.DBMSType;
            }
            m_hTabs.Add(rtId, tabs);
            return tabs;
        }


        private ESRtTables _Case_GetTabs_Word(string rtId)
        {
            // Shares m_hTabs with _Case_GetTabs_, so whichever method loads an rtId first decides
            // the definitions both return afterwards.
            if (m_hTabs.ContainsKey(rtId))
            {
                return m_hTabs[rtId];
            }
            ESTmpWordRepo oTmpRepo = new ESTmpWordRepo();
            oTmpRepo.Connect(st);
            // On a cache miss the Word template is always refreshed into the local database,
            // unlike _Case_GetTabs_, which refreshes only when the template is missing.
            oTmpRepo.RefreshTmp_(m_oSqliteDB, rtId);
            ESRtTableRepo oTabRepo = new ESRtTableRepo();
            ESRtTables tabs = oTabRepo.GetAll_Local(rtId, m_oDba2Local, CESEnum_TabStyle.unknown, false, false, false);
            if (tabs == null)
            {
                ThrowError(oTabRepo.ErrInfo);
            }
            m_hTabs.Add(rtId, tabs);
            return tabs;
        }


        private cRules _GetURulesTobeExecute(string rtId, string op, int wftId = 0)
        {
            string ruleKey = string.Format("{0}_{1}_{2}", rtId, op, wftId);
            // The key matches the manual registrations, so a manually supplied list is returned
            // instead of the stored rules.
            if (m_hURules.ContainsKey(ruleKey))
            {
                return m_hURules[ruleKey];
            }
            CESType_FilterRule oFilter = new CESType_FilterRule();
            oFilter.rtIds = rtId;
            oFilter.Op = op;
            oFilter.wftId = wftId;
            // Only local-type rules matching the case table, op code and workflow id are loaded.
            oFilter.SuperRuleType = (int)Enum_RuleSuperType.RuleSPT_Local;
            cRuleBaseRepo oRuleRepo = new cRuleBaseRepo();
            oRuleRepo.Connect(m_oConnState);
            cRules rules = oRuleRepo.GetAll(oFilter);
            if (rules == null)
            {
                ThrowError(oRuleRepo.ErrInfo);
            }
            // A loaded list is cached even when empty, so later calls with the same key skip the
            // repository.
            m_hURules.Add(ruleKey, rules);
            return rules;
        }

        private cRules _GetRulesInsDet(string rtId, int wftId = 0, bool onSave = false)
        {
            CESType_FilterRule oFilter = new CESType_FilterRule();
            oFilter.rtIds = rtId;
            // The after-save op filter is set only when onSave is true; otherwise the filter has
            // no op.
            if (onSave)
            {
                oFilter.Op = ((int)Enum_ExecBy_ChkSile.rp_AtferSave).ToString();
            }
            oFilter.wftId = wftId;
            oFilter.SuperRuleType = (int)Enum_RuleSuperType.RuleSPT_Local;
            cRuleBaseRepo oRuleRepo = new cRuleBaseRepo();
            oRuleRepo.Connect(m_oConnState);
            if (oRuleRepo.GetAll(oFilter) == null)
            {
                ThrowError(oRuleRepo.ErrInfo);
            }

            return null;
        }

    }
