/*
 * Checks a user's access to menus and objects against the ACL views, opens, closes and exports the
 * local store, registers a case being opened, collects fingerprint templates, and turns bound
 * field values into barcode or QR images. Public methods reset the error state first, catch
 * exceptions, record them with SetErr and return false; private helpers raise errors with
 * ThrowError and leave catching to the caller. For barcodes, CreBarcode splits the list of changed
 * fields by table, and _creBardcode_ByFld builds one joined query per field on m_oDba2Local.
 * _creBardcode_ByValue then renders one image per returned row, writes the file name back into the
 * field and queues a case_pic row in the store held by m_oSqliteDB. InsertPicToLocalDB uses the
 * same query shape to register an image file that already exists.
 */
using System;
using CLDBCommon;
using static DBHelper;
using ESBasic;
using System.Collections.Generic;

    /// <summary>
    /// 对应ES模板的类。
    /// </summary>
    public partial class cESM:BaseDBOperator
    {
        //检查授权
        /// <summary>
        /// 检查数据库对象授权。
        /// </summary>
        /// <param name="bannerId">主菜单Id（BannerId）。</param>
        /// <param name="itemId">菜单Id（ItemId）。</param>
        public bool CheckObjAuth(int bannerId, int itemId, ref CESEnum_objType objType, ref string itmType, ref string id)
        {
            // Resets the error info so that, after a false return, ErrInfo describes only this
            // call.
            ClearErr();
            cESParams oPms = new cESParams();
            string sSql = "";
            int nBuiltInId = 0;

            CLDBCommon.IESRecordset oRs = null;

            try
            {
                // With bannerId 0 the banner query is skipped and nBuiltInId stays 0, so the
                // menu-item check below still runs.
                if (bannerId != 0)
                {
                    // The join returns a row only when the logged-in user has an ACL entry whose
                    // ObjId is this banner, so an empty result means no access.
                    sSql = "select BannerId,BuiltInId from ES_Banner, ES_v_BOAclUser where ObjId=? and UserId=? and ObjId=BannerId";
                    SetCol(ref oPms, "objId", bannerId, CESDataTypes.esftInteger);
                    SetCol(ref oPms, "userId", m_oConnState.loginInfo.userId, CESDataTypes.esftInteger);

                    oRs = m_oDba.ExecQuery(sSql, oPms);
                    if (oRs.eof)
                    {
                        return false;
                    }
                    nBuiltInId = oRs.get_fieldsInt("BuiltInId");
                }

                // Only a non-built-in banner (0) or the document category goes on to the item
                // check. Any other built-in banner returns true without looking at itemId and
                // leaves the ref outputs untouched.
                if (nBuiltInId == 0 || nBuiltInId == (int)CESEnum_BuiltInSplCate2019.isDocument)
                {
                    if (itemId != 0)
                    {
                        // The parameters are positional '?' markers, so the two banner-query
                        // entries must be cleared before the item query adds its own.
                        oPms.Clear();
                        sSql = "select objType,itmType,Id from ES_v_UserMenu a where a.objId=? and a.userId=?";
                        SetCol(ref oPms, "objId", itemId, CESDataTypes.esftInteger);
                        SetCol(ref oPms, "UserId", m_oConnState.loginInfo.userId, CESDataTypes.esftInteger);

                        // With a banner given, the exists clause also requires the item to belong
                        // to that banner and the user to hold ACL on it. bannerId is added after
                        // objId and userId to match the third '?'.
                        if (bannerId!=0)
                        { 
                             sSql += @" and exists(select 1 from ES_v_BOAclUser b,ES_v_BannerItem c
                                where c.bannerId=?
                                and b.userId=a.userId
                                and b.objId=c.bannerId
                                and c.objId=a.objId)";
                            SetCol(ref oPms, "bannerId", bannerId, CESDataTypes.esftInteger);
                        }

                        oRs = m_oDba.ExecQuery(sSql, oPms);
                        if (oRs.eof)
                        {
                            return false;
                        }

                        // The ref outputs are written only when the item row is found. On a false
                        // return they keep whatever the caller passed in.
                        objType = (CESEnum_objType)oRs.get_fieldsInt("objType");
                        itmType = oRs.get_fieldsText("itmType");
                        id = oRs.get_fields("Id").ToString();
                    }
                }

                // Also reached when bannerId and itemId are both 0, in which case no query runs
                // and access is granted.
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CheckObjAuth: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }

            finally
            {
                // Runs on every exit, including the early false returns, so the last recordset is
                // always released.
                if (oRs != null)
                {
                    oRs.Dispose();
                }
            }
        }

        //检查数据库对象授权。
        /// <summary>
        /// 检查数据库对象授权。
        /// </summary>
        /// <param name="objId">要检查的对象Id。</param>
        /// <param name="userId">用户Id。</param>
        /// <param name="r">授权级别类型。</param>
        public bool CheckContentAuth(int objId, int userId, int r)
        {
            // Grants access only when the ACL view has a row for this object and user whose level
            // r is at least the one asked for. For example, a request for r=2 passes a user with
            // level 2 or 3 and fails one with level 1.
            ClearErr();
            cESParams oPms = new cESParams();
            string sSql = "";
            CLDBCommon.IESRecordset oRs = null;

            try
            {
                sSql = "select objId from ES_v_BOAclUser where objId=? and userId=? and r>=?";
                SetCol(ref oPms, "objId", objId, CESDataTypes.esftInteger);
                SetCol(ref oPms, "userId", userId, CESDataTypes.esftInteger);
                SetCol(ref oPms, "r", r, CESDataTypes.esftInteger);

                oRs = m_oDba.ExecQuery(sSql, oPms);

                // eof means no row met all three conditions, so access is denied; a query
                // exception also yields false, with the message kept.
                return !oRs.eof;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CheckContentAuth: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }

            finally
            {
                if (oRs != null)
                {
                    oRs.Dispose();
                }
            }
        }

        /// <summary>
        /// 打开本地数据库
        /// </summary>
        public bool OpenLocalDB()
        {
            ClearErr();
            try
            {
                // Opens the store using the current connection state and m_sLocalDbKey. Any
                // failure becomes false with a prefixed message rather than an exception.
                m_oSqliteDB.OpenLocalDB(m_oConnState, m_sLocalDbKey);
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.OpenLocalDB: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 兼容2.2，检测是否为旧格式定义的补录系统
        /// </summary>
        /// <returns>true则为旧格式，反之为新格式</returns>
        private bool findMark_()
        {
            // Starts as true, so a missing ES_SysId row for CaseNew counts as the old format.
            bool blnMark = true;

            BOTable oId = new BOTable();

            oId.Connect(this.m_oDba);
            oId.SetTableName("ES_SysId", "", "", "", "ESSystem");
            oId.AddField("idName", CESDataTypes.esftInteger);
            oId.AddField("maxId", CESDataTypes.esftInteger);
            oId.SetFilter("idName", (int)CESEnum_SysId.CaseNew, "=");
            // A failed read throws. This helper has no catch, so the exception reaches whoever
            // calls it.
            if (!oId.GetOne("maxId", false))
                ThrowError(oId.ErrInfo);
            if (oId.RecordNum > 0)
            {
                int nMax = oId.GetFldValue<int>("maxId");
                // Only maxId values 0, 1 and 2 give false (new format). For example, 2 gives
                // false, while 3 or -1 give true.
                blnMark = nMax < 0 || nMax > 2;//等于2表明已经up到2.040了，但还是旧的本地库环境
            }
            return blnMark;
        }

        /// <summary>
        /// 关闭本地数据库，销毁实例。
        /// </summary>
        public void CloseLocalDB()
        {
            // A later call finds the field null and does nothing, because the instance is dropped
            // below.
            if (m_oSqliteDB == null)
            {
                return;
            }
            m_oSqliteDB.CloseLocalDB();
            // With the field null, DumpDB and further CloseLocalDB calls return at once.
            m_oSqliteDB = null;
        }

        /// <summary>
        /// 导出本地数据库到文件。
        /// </summary>
        public void DumpDB(ref string dbFileName)
        {
            // With no local store open, dbFileName is left as the caller passed it.
            if (m_oSqliteDB == null)
            {
                return;
            }

            // The path is fixed as LocalDB.db in the application base directory, so every dump
            // targets the same file.
            string sDbFile = System.AppDomain.CurrentDomain.BaseDirectory + "LocalDB.db";
            m_oSqliteDB.CopyDBToFile(sDbFile);
            dbFileName = sDbFile;
        }

        /// <summary>
        ///打开案件时补录登记,新建案件(每次新建都获取最新序号)。
        /// </summary>
        public bool MarkOpen(string rcId, string wiId, bool readOnly, ref bool ifReadOnly)
        {
            // The order matters: read the sharing flag (write opens only), register the work-item
            // open, which may report read-only through ifReadOnly, then check the case state and
            // refuse conflicting edits.
            ClearErr();
            try
            {

                bool blnShareDoc = false;
                // For read-only opens the template is not loaded and blnShareDoc stays false.
                if (!readOnly)
                {
                    //文档是否共享
                    blnShareDoc = (this.GetTmpFromLocalWithRefreshTmp(rcId)).Prop.EnableShareDoc;
                }

                //标记以只读方式打开
                if (!string.IsNullOrEmpty(wiId))
                {
                    // Runs only when a work item id is given. MarkOpen_ may set ifReadOnly, which
                    // the editing check further down reads.
                    cWorkItemRepo oWi = new cWorkItemRepo();
                    oWi.Connect(m_oConnState, "", "");
                    if (!oWi.MarkOpen_(wiId, m_oOpUser.UserId, readOnly, blnShareDoc, ref ifReadOnly))
                    {
                        ThrowError(oWi.ErrInfo);
                    }
                }

                //检查状态的合法性
                bool blnIsEditing = false;
                string sUserName = "";
                bool blnIsPublished = false;
                string rtName = "";
                string sStandingOf = "";
                bool blnIfCaseDirUsed = false;
                int nNoRepeatType = 0;
                cRepCaseRepo oRep = new cRepCaseRepo();
                oRep.Connect(m_oConnState, "", "");
                // rcId is passed both as input and as a ref output, so the parameter may be
                // replaced by the value CheckState returns.
                if (!oRep.CheckState(rcId, ref rtName, ref sStandingOf, ref blnIsEditing, ref sUserName
                    , ref rcId, ref blnIsPublished, ref blnIfCaseDirUsed, ref nNoRepeatType))
                {
                    ThrowError(oRep.ErrInfo);
                }
                // The publication and exclusive-edit checks apply only to opens for writing.
                if (!readOnly)
                {
                    //已经发布了就不能补录了？发改的就有可能是发布了的。
                    if (!blnIsPublished && string.IsNullOrEmpty(wiId))
                    {
                        // A case that is not published can be opened for writing only through a
                        // work item. Without wiId this throws, and the catch turns it into false
                        // with the prefixed message.
                        ThrowError(53109);
                    }

                    //为扩大排斥性，补录排斥应该是全局的，共享文档则只在强制补录时排斥。 2015-12-24
                    if (!blnShareDoc || blnShareDoc && nNoRepeatType == 1)
                    {
                        // Refused only when another user is editing, this open was not downgraded
                        // to read-only, and the case directory flag is off. Error 53108 carries
                        // the editing user's name and is set without the "Error in" prefix.
                        if (blnIsEditing && !ifReadOnly
                            && !blnIfCaseDirUsed)//把可以获得补录卷标文件的手工采集也排除掉
                        {
                            SetErr(ResourceExternal.ErrMsg(53108, sUserName), 53108, CESEnum_ErrType.Customed);
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.MarkOpen: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 获取对应于某指纹字段的指纹模板。
        /// </summary>
        /// <param name="v">键比对值,指纹内容值可含&quot;-&quot;;</param>
        /// 指纹内容字段是否为内容型，则应该取指纹内容值，可含&quot;-&quot;;
        /// <param name="userIds">返回的指纹所属用户列表。</param>
        /// <param name="userTmps">返回的用户指纹列表。</param>
        public bool GetFpTmp(ESRtField f, bool newCase, string wiId, string v, ref string userIds, ref string userTmps)
        {
            // Passes the field's match scope, return type and field meaning to ESUserRepo, along
            // with the case flags and the value to match. On failure it copies the repository's
            // error info as it is.
            ClearErr();
            try
            {
                ESUserRepo oDataminerEsuser = new ESUserRepo();
                oDataminerEsuser.Connect(m_oConnState, "", "");
                if (!oDataminerEsuser.GetFpTmp_(f.ScopeOfFpMatch, f.RtnTypeOnFpMatched, f.FldMeanForFpMatch
                    , newCase, wiId, v, ref userIds, ref userTmps))
                {
                    SetErr(oDataminerEsuser.ErrInfo);
                    return false;
                }

                return true;
            }
            catch(Exception e)
            {
                SetErr("Error in cESM.GetFpTmp: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 从表单中获取指纹数据
        /// </summary>
        public bool GetFpTmpFromCase(ESRtField f, ref string showContents, ref string fpTemplates)
        {
            // Applies only to fields whose template source is inside the case. Otherwise it
            // returns false without clearing or setting any error.
            if (f.FpTmpSource != (int)CESEnum_FpTmpSource.inCase)
            {
                return false;
            }
            ClearErr();
            string sSql = "";
            CLDBCommon.cESParams oPms = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset rs = null;

            try
            {
                // One query fetches metadata for both the template field and the display field.
                // The loop tells them apart by base type, not by row order.
                sSql = "select tabRealName,fldRealName,baseType from ES_v_DataField where fldId in (?,?)";

                SetCol(ref oPms, "id1", f.FpTmpFldId, CESDataTypes.esftInteger);
                SetCol(ref oPms, "id1", f.ShowFld, CESDataTypes.esftInteger);

                rs = m_oDba.ExecQuery(sSql, oPms);

                if (rs.eof)
                {
                    // No metadata rows yields true with both outputs unchanged.
                    return true;
                }

                string sTabRealName = "";
                string sFldRealName = "";
                string fldRealName_BindTo = "";

                //指纹模板字段
                while (!rs.eof)
                {
                    // The row with the fingerprint-template base type supplies the table and
                    // column; any other row is taken as the display column.
                    if (rs.get_fieldsInt("BaseType") == (int)CESEnum_BaseType.esBaseTypeFpTmp)
                    {
                        sTabRealName = rs.get_fieldsText("tabRealName");
                        sFldRealName = rs.get_fieldsText("fldRealName");
                    }
                    else
                    {
                        fldRealName_BindTo = rs.get_fieldsText("fldRealName");
                    }

                    rs.MoveNext();
                }

                // Without a template table and column the result is false, with no error message
                // set.
                if (string.IsNullOrEmpty(sTabRealName) || string.IsNullOrEmpty(sFldRealName))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(fldRealName_BindTo))
                {
                    // Table and column names read from ES_v_DataField are inserted into the SQL
                    // text. The <>'' condition skips rows with an empty template.
                    sSql = string.Format("select {0} from {1} where {0}<>''", sFldRealName, sTabRealName);
                }
                else
                {
                    sSql = string.Format("select {0},{1} from {2} where {0}<>''", sFldRealName, fldRealName_BindTo, sTabRealName);
                }

                oPms.Clear();
                // The parameters are cleared because the second query has no placeholders.
                rs = m_oDba.ExecQuery(sSql, oPms);
                while (!rs.eof)
                {
                    // Each template is appended to fpTemplates. When a display column exists, its
                    // value goes to showContents, and it is appended a second time when the
                    // template text contains a comma.
                    Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref fpTemplates);
                    if (!string.IsNullOrEmpty(fldRealName_BindTo))
                    {
                        Pubfunc.f_appItemToList(rs.get_fields(1).ToString(), ref showContents);
                        if(rs.get_fieldsText(0).Contains(","))
                        {
                            Pubfunc.f_appItemToList(rs.get_fields(1).ToString(), ref showContents);
                        }
                    }
                        

                    rs.MoveNext();
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.GetFpTmpFromCase: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }

            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// 将要绑定的改变了的自定义字段生成条码或二维码并存本地文件，再插入图形数据库
        /// </summary>
        public bool CreBarcode(string kk, string rtId, int tId, string rcId, string fldsByBindChg)
        {
            // Returns true early, without clearing errors, when the login feature level is below
            // trial2013 or when no changed fields are listed.
            if (st.loginInfo.feature < (int)CESEnum_Feature.trial2013)
                return true;
            if (string.IsNullOrEmpty(fldsByBindChg))
            {
                return true;
            }
            ClearErr();

            try
            {
                // Reloads the fill properties from the local store only when the cached rtId or
                // tId differ from the ones requested.
                if(m_oFillProp.rtId!=rtId || m_oFillProp.tId!=tId)
                {
                    this.case_FillPropFromLocal_(rtId,tId);
                }
                //先获取模板表
                ESRtTables tabs = _Case_GetTabs_(rtId);

                // Entries are separated by ';' and each has the form 'table:fields'. For example,
                // "T5:F3|40\30,F7" looks up table T5 and passes "F3|40\30,F7" to
                // _creBardcode_ByFld.
                string[] fldsString = fldsByBindChg.Split(';');

                string tabPreName = "";
                string tabPreName1 = "";
                ESRtTable tab;

                for (int i = 0; i < fldsString.Length; i++)
                {
                    Pubfunc.SplitStr(fldsString[i], ":", ref tabPreName, ref tabPreName1);
                    tab = tabs.Item(tabPreName);

                    // Table names that are unknown or resolve to Id 0 are skipped without any
                    // error.
                    if (tab != null && tab.Id != 0)
                    {
                        _creBardcode_ByFld(kk, rtId, rcId,tabPreName1, tab);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CreBarcode: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 获取指定签名字段的值，并返回其MD5摘要
        /// </summary>
        public string GetSignFldsValues(string kk, string rtId, string flds)
        {
            // Builds one UNION ALL query over the local store from 'table.field' pairs separated
            // by '||', joins the returned values with '|||' and returns the MD5 of that text.
            // There is no catch, so exceptions reach the caller.
            string vl = "";
            string value = "";
            string sql = "";
            string tabid ="";
            string fldid ="";
            string headmark = "";
            string ftabids = "";
            string[] fldids;
            CLDBCommon.cESParams oPms = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset rs1 = null;
            ESRtTables tabs =new  ESRtTables();
            try
            {
                if (flds == "") return Pubfunc.MD5_Str(value);
                fldids = flds.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);                
                tabs = _Case_GetTabs_(rtId);
                // Ids of cross-style tables are collected and wrapped in commas so that whole ids
                // match. For example, ids 3 and 13 give ",3,13,"; testing ",3," then matches only
                // table 3, not 13.
                foreach (ESRtTable t in tabs)
                {
                    if(t.Style == CESEnum_TabStyle.cross)
                    {
                        int ikk = t.Id;
                        Pubfunc.f_appItemToList(ikk.ToString(), ref ftabids);
                    }
                }
                ftabids = "," + ftabids + ",";
                foreach (string s in fldids)
                {
                    // Each entry must contain a dot. For example, "5.12" produces "select T5.F12
                    // as V from T5 where kk='…'", with kk's quotes doubled.
                    tabid = s.Split('.')[0];
                    fldid = s.Split('.')[1];
                    if(!ftabids.Contains("," + tabid + ","))
                    {
                        //非交叉表不需要加页码进行数据查询，理论上和2.5版本及之前兼容
                        Pubfunc.f_appItemToList(string.Format(@"select T{0}.F{1} as V from T{0} where kk = '{2}'"
                        , s.Split('.')[0], s.Split('.')[1], EscapeSqlLiteral(kk)), ref sql," union all ");
                    }
                    else//交叉表需要加页码进行数据查询
                    {
                        // For cross tables the field's HeadMark is appended to the table name. For
                        // example, table 5 with head mark 2 queries T5_2 instead of T5.
                        headmark = tabs.Item("T" + tabid).Fields.Item("F" + fldid).HeadMark.ToString();
                        Pubfunc.f_appItemToList(string.Format(@"select T{0}.F{1} as V from T{0} where kk = '{2}'"
                        , s.Split('.')[0]+"_"+headmark, s.Split('.')[1], EscapeSqlLiteral(kk)), ref sql," union all ");
                    }
                }
                // Runs against m_oDba2Local with an empty parameter set, because kk is embedded in
                // the SQL text.
                rs1 = m_oDba2Local.ExecQuery(sql, oPms);
                if (!rs1.eof)
                {
                    while (!rs1.eof)
                    {
                        // A null value becomes empty text before it is appended to the digest
                        // input.
                        if (rs1.get_fields(0) != null)
                        {
                            vl = rs1.get_fields(0).ToString();
                        }
                        else
                        {
                            vl = "";
                        }
                        Pubfunc.f_appItemToList(vl, ref value, "|||");
                        rs1.MoveNext();
                    }
                }
            }
            finally
            {
                rs1?.Dispose();
            }
            return Pubfunc.MD5_Str(value);
        }

        //转义SQL字符串常量中的单引号
        private static string EscapeSqlLiteral(string s)
        {
            // Doubles single quotes so the text can sit inside a quoted SQL literal: a'b becomes
            // a''b. A null input returns null.
            return s == null ? null : s.Replace("'", "''");
        }

        //因为要将指定的字段生成二维码,并放到图形数据库中
        private void _creBardcode_ByFld(string kk, string rtId, string rcId, string flds, ESRtTable t)
        {
            // flds is a comma list of 'fieldName|cellSize' items, where cellSize is 'width\height'
            // or empty.
            string[] fldsString = flds.Split(',');

            string fldName = "";
            string cellSize = "";
            ESRtField fld = null;
            string tName = "";

            string innerFlds = "";
            string innerWheares = "";
            string sql = "";
            CLDBCommon.cESParams oPms;
            CLDBCommon.IESRecordset rs = null;

            try
            {
                for (int i = 0; i < fldsString.Length; i++)
                {
                    Pubfunc.SplitStr(fldsString[i], "|", ref fldName, ref cellSize);

                    fld = t.Fields.Item(fldName);

                    // Field names missing from the table definition are skipped.
                    if (fld == null)
                    {
                        continue;
                    }

                    // Selects the row and column numbers plus the target field, then adds each
                    // bound source field aliased as F{id} so _creBardcode_ByValue can read it by
                    // that name. Other tables are joined only through equal kk conditions.
                    innerFlds = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", t.Id, fld.Id);
                    tName = string.Format("T{0}", t.Id);
                    innerWheares = string.Format("T{0}.kk='{1}'", t.Id, EscapeSqlLiteral(kk));

                    //拼出需要绑定的其他表和字段的sql，因为只有一个需要绑定的字段，所以只需拼一次
                    foreach (ESRtFldStd_BindTo b in fld.FldIdBinds)
                    {
                        if (b.BindRtfId != 0)
                        {
                            Pubfunc.f_appItemToList(string.Format("T{0}.F{1} as F{1}", b.BindRttId, b.BindRtfId), ref innerFlds);
                            if (b.BindRttId != t.Id)
                            {
                                Pubfunc.f_appItemToList(string.Format("T{0}", b.BindRttId), ref tName);
                                Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", b.BindRttId, EscapeSqlLiteral(kk)), ref innerWheares, " and ");
                            }
                        }
                    }

                    sql = string.Format("select {0} from {1} where {2}", innerFlds, tName, innerWheares);

                    // The previous field's recordset is released before the next query; the
                    // finally block releases the last one.
                    if (rs != null)
                    {
                        rs.Dispose();
                    }
                    oPms = new cESParams();
                    rs = m_oDba2Local.ExecQuery(sql, oPms);
                    // Images are generated only when the joined query returns at least one row.
                    if(!rs.eof)
                        _creBardcode_ByValue(kk, rtId, rcId, t.Style, fld, rs, cellSize, t);
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
            
        }

        //通过传入值生成条码或二维码
        private void _creBardcode_ByValue(string kk, string rtId, string rcId, CESEnum_TabStyle style
            , ESRtField f, CLDBCommon.IESRecordset rs, string cellSize, ESRtTable t)
        {
            if (rs.eof)
            {
                return;
            }

            // This default size applies when the item has no cell size.
            int width = 258;
            int height = 258;

            ESStd2dBarCodeRepo repo = new ESStd2dBarCodeRepo();
            repo.Connect(base.st);
            ESStd2dBarCode std2d = repo.GetOne(f.StdId);
            if (std2d == null)
            {
                ThrowError(repo.ErrInfo);
            }

            //先判断单元格的大小
            if (!String.IsNullOrEmpty(cellSize))
            {
                string widthOfCell = "";
                string heightOfCell = "";
                // cellSize is split on a backslash into width and height. int.Parse throws if
                // either part is not a number.
                Pubfunc.SplitStr(cellSize, "\\", ref widthOfCell, ref heightOfCell);

                //如果是二维码，需要大小一致，所以需要找到最大值
                if (std2d.CodeType == CESEnum_CodeType.kQRCode)
                {
                    if (int.Parse(widthOfCell) > width)
                    {
                        width = int.Parse(widthOfCell);
                    }
                    if (int.Parse(heightOfCell) > height)
                    {
                        height = int.Parse(heightOfCell);
                    }
                    if (width > height)
                    { 
                        width= height;//以高为准，否则是200*160的图
                    }
                    else
                    {
                        height = width;
                    }
                }
                else
                {
                    // Other code types take the cell size exactly, so the image may be non-square.
                    width = int.Parse(widthOfCell);
                    height = int.Parse(heightOfCell);
                }

            }
            // The smaller side is stored as both w and h of the picture row.
            int widthLocal = width > height ? height : width;
            string value = "";
            string tValue = "";

            bool blnFld = false;

            //取到值后拼接
            string fileName = "";
            string fullFileName = "";

            DorveLor.BarcodeHelper oHelper = new DorveLor.BarcodeHelper();
            string tempPath = DBHelper.GetKKWkDir(m_oConnState,kk);

            int x = 0;
            int y = 0;
            int rr = 0;
            int cc = 0;

            // New picture rows are queued by index and written in one batch after the loop.
            BOTable oPic = m_oSqliteDB.GetTableDef_("case_pic", true);
            int index = 0;

            BOTable oFld = t.LocalTableDef_();
            oFld.Connect(m_oDba2Local);

            ESRtTables tabsDef = _Case_GetTabs_(rtId);

            while (!rs.eof)
            {
                //获取要生成二维码的数据

                blnFld = true;
                value = "";

                // Case-directory codes encode a link holding a dictionary of values; all other
                // codes join field values with the code's SplitChars.
                bool blnIsCaseDir = std2d.BuiltIn && std2d.BuiltInId == (int)CESEnum_BuiltInCatIdMax.isCaseDir;
                Dictionary<int, string> dctValues = new Dictionary<int, string>();//指定卷标内容时的临时字典集

                foreach (ESRtFldStd_BindTo fldStdFld in f.FldIdBinds)
                {

                    // A bind entry with no field adds only a separator, keeping an empty slot in
                    // the joined value.
                    if (fldStdFld.BindRtfId == 0)
                    {
                        value += std2d.SplitChars;
                        continue;
                    }

                    tValue = rs.get_fields(string.Format("F{0}", fldStdFld.BindRtfId)).ToString();
                    if (blnIsCaseDir)
                    {
                        // Only non-empty values are kept, keyed by PartId. Dictionary.Add throws
                        // if two binds share a PartId.
                        if (!string.IsNullOrEmpty(tValue))
                            dctValues.Add(fldStdFld.PartId, tValue);
                    }
                    else
                    {
                        // For ordinary codes, any empty bound value cancels the image for this row
                        // and takes the delete path below.
                        if (string.IsNullOrEmpty(tValue))//为null的话，则不能生成二维码
                        {
                            blnFld = false;
                            break;
                        }

                        ESRtField tempfld = tabsDef.FindFld(fldStdFld.BindRtfId);
                        if (tempfld != null && tempfld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                        {
                            // Date fields are split on a space: pureDate keeps the part before it
                            // and pureTime the part after.
                            if (tempfld.TimeFmt == CESEnum_TimeFmt.pureDate)
                            {
                                tValue = tValue.ToString().Split(' ')[0];
                            }
                            else if (tempfld.TimeFmt == CESEnum_TimeFmt.pureTime)
                            {
                                tValue = tValue.ToString().Split(' ')[1];
                            }
                        }

                        // When the first standard asks for field names, each value is prefixed
                        // with the source field's name and a resource label.
                        if (f.FldStdList.Item(0).BarcodeContainFldName)
                        {
                            tValue = tempfld.Name + ResourceExternal.Name(53154) + tValue;
                        }

                        Pubfunc.f_appItemToList(tValue, ref value, std2d.SplitChars);
                    }
                }

                if (blnIsCaseDir)
                {
                    // Case-directory rows with no values are skipped entirely, so any earlier
                    // picture for that cell is left as it is.
                    if (dctValues.Count == 0)
                    {
                        rs.MoveNext();
                        continue;
                    }
                    ESRtFldStd stdFld = f.FldStdList[0];

                    bool blnLinkType = stdFld.LinkType == CesEnum_2dBarcodeLinkType.OuterLink;//true=20200714改为用网页链接方式替代原来的esapp链接方式
                    string url = "";//20200723为兼容http部署，统一IP获取方法
                    if (blnLinkType)
                    {
                        url = std2d.WebUrl;//20200723为兼容http部署，统一IP获取方法
                        if (url.IndexOf("Form/NewForm?db=", StringComparison.CurrentCultureIgnoreCase) > -1)//*.例如由WebUrl生成的带参数的地址
                        {
                            url = url.Substring(0, url.IndexOf("Form/NewForm?db=", StringComparison.CurrentCultureIgnoreCase));
                        }
                        if (!url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                        {
                            url = "http://" + url;
                        }
                        if(!url.EndsWith("/"))
                        {
                            url += "/";
                        }
                        url += string.Format("Form/NewForm?db={0}&rtId={1}", st.db, stdFld.LinkRtId);
                    }
                    else
                    { 
                        url = string.Format("esapp://fill/{0}/{1}", st.db, stdFld.LinkRtId);
                    }
                    // The dictionary is serialized to JSON and URL-encoded as the data parameter.
                    // '&' is used for web links because they already carry a query string, '?' for
                    // the esapp form.
                    value = string.Format("{0}data={1}", blnLinkType ? "&" : "?", System.Web.HttpUtility.UrlEncode(Newtonsoft.Json.JsonConvert.SerializeObject(dctValues)));
                    value = url + value;

                    blnFld = true;
                }

                // A row that cannot produce a code has its old picture for that sheet cell deleted
                // and its field value cleared, with mark set to 1.
                if (blnFld == false)
                {
                    x = rs.get_fieldsInt("rn");
                    y = rs.get_fieldsInt("cn");
                    this._getRowAndColumnWithRtFld(style, f, x, y, ref rr, ref cc);

                    //不符合生成条件，如果已经生成过，要把原有的生成图片删除
                    oPic.ClearFilter();
                    oPic.SetFilter("kk", kk, "=");
                    oPic.SetFilter("rtfId", f.Id, "=");
                    oPic.SetFilter("r", rr, "=");
                    oPic.SetFilter("c", cc, "=");

                    if (!oPic.Delete())
                    {
                        ThrowError(oPic.ErrInfo);
                    }

                    oFld.ClearValuesAndFilter();
                    oFld.SetFilter("kk", kk, "=");
                    // A null rn or cn is matched with a null-or-empty filter, because an equality
                    // filter needs a value.
                    if (rs.get_fields("rn") == null)
                    {
                        oFld.SetFilterNullOrEmpty("rn");
                    }
                    else
                    {
                        oFld.SetFilter("rn", rs.get_fieldsInt("rn"), "=");
                    }
                    if (rs.get_fields("cn") == null)
                    {
                        oFld.SetFilterNullOrEmpty("cn");
                    }
                    else
                    {
                        oFld.SetFilter("cn", rs.get_fieldsInt("cn"), "=");
                    }
                    oFld.SetFldValue("mark", 1);
                    oFld.SetFldValue("F" + f.Id, "");

                    if (!oFld.UpdateByFilter("mark,F" + f.Id))
                    {
                        ThrowError(oFld.ErrInfo);
                    }
                    rs.MoveNext();
                }
                else
                {
                    // The name combines rtId, rcId, a random part with spaces replaced and the
                    // running index. GetPathNotRepeat may change both the path and fileName.
                    fileName = string.Format("{0}_{1}_{2}", rtId, rcId, Pubfunc.GetRndName().Replace(" ", "_") + index.ToString());
                    fullFileName = string.Format("{0}{2}{1}.png", tempPath, fileName, System.IO.Path.DirectorySeparatorChar);

                    fullFileName = Pubfunc.GetPathNotRepeat(fullFileName, ref fileName);//防止重名

                    oHelper.EncodeAndSaveFile(value, std2d.CodeType
                        , width, height, std2d.HasLogo, std2d.LogoPath
                        , fullFileName
                        , std2d.PureBarcode, std2d.TextStyle, (int)std2d.ErrorCorrectionLevel, std2d.ProtectiveStrip);

                    // A second copy named with a _1 suffix is written beside the original image.
                    System.IO.File.Copy(fullFileName, string.Format("{0}{2}{1}_1.png", tempPath, fileName, System.IO.Path.DirectorySeparatorChar));

                    value = "";
                    x = rs.get_fieldsInt("rn");
                    y = rs.get_fieldsInt("cn");
                    this._getRowAndColumnWithRtFld(style, f, x, y, ref rr, ref cc);

                    // Any old picture for the same cell is removed before the new row is queued,
                    // so regenerating replaces the picture rather than duplicating it.
                    oPic.ClearFilter();
                    oPic.SetFilter("kk", kk, "=");
                    oPic.SetFilter("rtfId", f.Id, "=");
                    oPic.SetFilter("r", rr, "=");
                    oPic.SetFilter("c", cc, "=");

                    if (!oPic.Delete())
                    {
                        ThrowError(oPic.ErrInfo);
                    }

                    oFld.ClearValuesAndFilter();
                    oFld.SetFilter("kk", kk, "=");
                    if (rs.get_fields("rn") == null)
                    {
                        oFld.SetFilterNullOrEmpty("rn");
                    }
                    else
                    {
                        oFld.SetFilter("rn", rs.get_fieldsInt("rn"), "=");
                    }
                    if (rs.get_fields("cn") == null)
                    {
                        oFld.SetFilterNullOrEmpty("cn");
                    }
                    else
                    {
                        oFld.SetFilter("cn", rs.get_fieldsInt("cn"), "=");
                    }
                    oFld.SetFldValue("mark", 1);
                    // The field stores the bare file name, without folder or extension, and mark
                    // is set to 1.
                    oFld.SetFldValue("F" + f.Id, fileName);

                    if(!oFld.UpdateByFilter("mark,F" + f.Id))
                    {
                        ThrowError(oFld.ErrInfo);
                    }

                    // index advances only when an image is made, so the queued rows stay
                    // contiguous from 0.
                    oPic.SetFldValue("kk", kk, index);
                    oPic.SetFldValue("no", "", index);
                    oPic.SetFldValue("state", 1, index);
                    oPic.SetFldValue("name", fileName, index);
                    oPic.SetFldValue("type", ".png", index);
                    oPic.SetFldValue("path", fullFileName, index);
                    oPic.SetFldValue("rtfId", f.Id, index);
                    oPic.SetFldValue("sh", f.SheetId, index);
                    oPic.SetFldValue("r", rr, index);
                    oPic.SetFldValue("c", cc, index);
                    oPic.SetFldValue("w", widthLocal, index);
                    oPic.SetFldValue("h", widthLocal, index);
                    index++;
                    rs.MoveNext();
                }
            }

            // The batch is written only when at least one image was queued.
            if (oPic.RecordNum > 0 && !oPic.Add2DB(-1, "", true))
            {
                ThrowError(oPic.ErrInfo);
            }
        }

        /// <summary>
        /// 将图片插入到本地数据库，适用于自定义字段关联字段二维码和条码
        /// </summary>
        public bool InsertPicToLocalDB(string kk,string rtId, int rttId, int rtfId, string fileName
            ,string path, int w = 102, int h = 126)
        {
            // Registers one existing image file for every row of the field's table that has a
            // value for kk. It rewrites the field with fileName and replaces the case_pic row for
            // each cell; w and h default to 102 and 126.
            ClearErr();

            // These lookups run before the try, so their exceptions reach the caller instead of
            // becoming false.
            ESRtTable t = _Case_GetTabs_(rtId).ItemById(rttId);
            ESRtField f = t.Fields.ItemById(rtfId);

            string sql = "";

            string innerFlds = "";
            string innerWheares = "";
            string tName = "";

            CLDBCommon.cESParams oPms;
            CLDBCommon.IESRecordset rs = null;

            try
            {

                // Same query shape as _creBardcode_ByFld: the row and column numbers, the field,
                // and every bound source field, joined on kk.
                innerFlds = string.Format("T{0}.rn,T{0}.cn,T{0}.F{1}", t.Id, f.Id);
                tName = string.Format("T{0}", t.Id);
                innerWheares = string.Format("T{0}.kk='{1}'", t.Id, EscapeSqlLiteral(kk));

                //拼出需要绑定的其他表和字段的sql，因为只有一个需要绑定的字段，所以只需拼一次
                foreach (ESRtFldStd_BindTo fldStdFld in f.FldIdBinds)
                {
                    if (fldStdFld.BindRtfId != 0)
                    {
                        Pubfunc.f_appItemToList(string.Format("T{0}.F{1} as F{1}", fldStdFld.BindRttId, fldStdFld.BindRtfId), ref innerFlds);
                        if (fldStdFld.BindRttId != t.Id)
                        {
                            Pubfunc.f_appItemToList(string.Format("T{0}", fldStdFld.BindRttId), ref tName);
                            Pubfunc.f_appItemToList(string.Format("T{0}.kk='{1}'", fldStdFld.BindRttId, EscapeSqlLiteral(kk)), ref innerWheares, " and ");
                        }
                    }
                }

                sql = string.Format("select {0} from {1} where {2}", innerFlds, tName, innerWheares);

                oPms = new cESParams();
                rs = m_oDba2Local.ExecQuery(sql, oPms);

                // No matching rows yields true with nothing written.
                if (rs.eof)
                {
                    return true;
                }

                int x = 0;
                int y = 0;
                int rr = 0;
                int cc = 0;

                BOTable oPic = m_oSqliteDB.GetTableDef_("case_pic", true);
                int index = 0;

                BOTable oFld = t.LocalTableDef_();
                oFld.Connect(m_oDba2Local);

                while (!rs.eof)
                {
                    x = rs.get_fieldsInt("rn");
                    y = rs.get_fieldsInt("cn");
                    // Sheet row and column are derived from rn and cn according to the table
                    // style, and they key the case_pic row that is deleted and re-added.
                    this._getRowAndColumnWithRtFld(t.Style, f, x, y, ref rr, ref cc);

                    oPic.ClearFilter();
                    oPic.SetFilter("kk", kk, "=");
                    oPic.SetFilter("rtfId", f.Id, "=");
                    oPic.SetFilter("r", rr, "=");
                    oPic.SetFilter("c", cc, "=");

                    if (!oPic.Delete())
                    {
                        ThrowError(oPic.ErrInfo);
                    }

                    oFld.ClearValuesAndFilter();
                    oFld.SetFilter("kk", kk, "=");
                    // Unlike the generator, rn and cn are filtered by their integer values
                    // directly, with no separate null handling.
                    oFld.SetFilter("rn", x, "=");
                    oFld.SetFilter("cn", y, "=");
                    oFld.SetFldValue("mark", 1);
                    oFld.SetFldValue("F" + f.Id, fileName);

                    if (!oFld.UpdateByFilter("mark,F" + f.Id))
                    {
                        ThrowError(oFld.ErrInfo);
                    }

                    oPic.SetFldValue("kk", kk, index);
                    oPic.SetFldValue("no", "", index);
                    oPic.SetFldValue("state", 1, index);
                    oPic.SetFldValue("name", fileName, index);
                    oPic.SetFldValue("type", ".png", index);
                    oPic.SetFldValue("path", path, index);
                    oPic.SetFldValue("rtfId", f.Id, index);
                    oPic.SetFldValue("sh", f.SheetId, index);
                    oPic.SetFldValue("r", rr, index);
                    oPic.SetFldValue("c", cc, index);
                    oPic.SetFldValue("w", w, index);
                    oPic.SetFldValue("h", h, index);
                    index++;

                    rs.MoveNext();
                }

                // All queued rows are written in one call, and only if any were added.
                if (oPic.RecordNum > 0 && !oPic.Add2DB(-1, "", true))
                {
                    ThrowError(oPic.ErrInfo);
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.InsertPicToLocalDB: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
    }
