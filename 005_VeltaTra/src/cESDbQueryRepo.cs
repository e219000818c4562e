/*
 * Runs read-only queries for reports, to-do items, template data and saved query definitions, and
 * returns recordsets or dictionaries of recordsets keyed by table name. Every public method checks
 * field names from the caller against a list or table definition it trusts, turns them into SELECT
 * text, and hands that text to SqlHelper or dba for paging and execution. The multi-table methods
 * query the main table first and collect the RcId or join-key values of that page. They then query
 * each related table only for those values, so related rows always follow the main page. On any
 * exception a method records the error through SetErr and returns null, 0 or an empty result, and
 * never rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CLDBCommon;

/// <summary>
/// Uses the inherited st and dba for connections and the inherited ThrowError, SetErr and ClearErr
/// for errors. Every ThrowError inside a try ends in that method's own catch.
/// </summary>
public class cESDbQueryRepo : BaseDBOperator
{
    /// <summary>
    /// Template tables loaded by the most recent GetReportData or GetReportDataByUser call.
    /// GetReportDataOfOneTable reads it, so the methods share state and a new load replaces the
    /// tables of an earlier one.
    /// </summary>
    private ESRtTables m_oRtts = null;
    /// <summary>
    /// Case id saved by GetReportData(rcId, ref tabNames), so later GetReportDataOfOneTable calls
    /// filter on the same case.
    /// </summary>
    private string m_sRcId = null;

    /// <summary>
    /// Unpaged to-do query on ES_v_WiTodoS. queryParams is an XML filter, outerFields a comma list
    /// of columns and orderBy a comma list of columns with optional asc or desc, all checked
    /// against allFields.
    /// </summary>
    public IESRecordset GetToDoList(string queryParams, string outerFields, string orderBy)
    {
        // Whitelist for this view. DoQuery rejects any filter, output or sort field not in this
        // list.
        string allFields = "UserLoginName,UserName,WiId,FstLoginName,FstUserName,FstCreDate,CreDate,CreByLoginName,CreByName,WiDesc,TName,RtName,DlDate,StateDesc,RcId";
        string tabName = "ES_v_WiTodoS";
        // An empty sort falls back to newest first. An orderBy the caller supplies is still
        // checked name by name in DoQuery.
        if (string.IsNullOrEmpty(orderBy)) orderBy = "FstCreDate Desc";
        // Passing 0 for both paging arguments makes DoQuery take its unpaged SelectTable path.
        return DoQuery(tabName, allFields, queryParams, outerFields, orderBy,0,0);
    }

    /// <summary>
    /// Same pattern as GetToDoList over ES_v_Reports, but paging can be used. Paging applies only
    /// when perPage and page are both greater than zero, for example 20 and 2 for the second block
    /// of twenty rows.
    /// </summary>
    public IESRecordset GetReports(string queryParams, string outerFields, string orderBy, int perPage, int page)
    {
        string allFields = "RcId,RcDesc,RtName,FstLoginName,FstUserName,FstCreDate,LstLoginName,LstUserName,LstUpdDate,State";
        string tabName = "ES_v_Reports";
        if (string.IsNullOrEmpty(orderBy)) orderBy = "FstCreDate Desc";
        return DoQuery(tabName, allFields, queryParams, outerFields, orderBy, perPage, page);
    }

    /// <summary>
    /// Loads the template tables behind one case and adds their names to tabNames. Returns the
    /// table count, or 0 after recording an error. Call this first: it fills m_oRtts and m_sRcId,
    /// which GetReportDataOfOneTable needs.
    /// </summary>
    public int GetReportData(string rcId, ref string tabNames)
    {
        try
        {
            // Saved before any lookup can fail, so the field holds the new id even when this call
            // ends with an error.
            m_sRcId = rcId;
            cRepCaseRepo oRcRepo = new cRepCaseRepo();
            // The case repository gets its own connection from st before GetOne runs.
            oRcRepo.Connect(st, "", "");
            cRepCase oRc = oRcRepo.GetOne(rcId);
            // Checks the repository's error state first, so a failed lookup reports the
            // repository's message rather than the "not found" text.
            if (oRcRepo.ErrNumber != 0)
                ThrowError(oRcRepo.ErrInfo);
            if (oRc == null)
                ThrowError(rcId + " 不存在");
            string rtId = oRc.RtId;
            ESRtTableRepo oRtRepo = new ESRtTableRepo();
            oRtRepo.Connect(st, "", "");
            // Replaces m_oRtts with the table set of the case's template. Any tables loaded by an
            // earlier call are discarded.
            m_oRtts = oRtRepo.GetAll(rtId, true, false, false,false);
            if (oRtRepo.ErrNumber != 0)
                ThrowError(oRtRepo.ErrInfo);
            // A case whose template has no data tables counts as an error here, so a successful
            // call always returns at least 1.
            if (m_oRtts.Count == 0)
                ThrowError(rcId + "表单对应的模板数据表已不存在");
            for (int i = 0; i < m_oRtts.Count; i++)
                Pubfunc.f_appItemToList(m_oRtts[i].Name, ref tabNames, ",", false);
            // The count tells the caller how many indexes GetReportDataOfOneTable will accept.
            return m_oRtts.Count;
        }
        catch(Exception err)
        {
            SetErr(err);
            // A return of 0 means failure. The error details are held by the base class.
            return 0;
        }
    }

    /// <summary>
    /// Reads all rows of one table loaded by GetReportData(rcId, ref tabNames) for the saved case
    /// id. Call that method first, because m_oRtts is null until it runs.
    /// </summary>
    public IESRecordset GetReportDataOfOneTable(int indexBaseOne)
    {
        // Returns null for an empty table set instead of querying.
        if (m_oRtts.Count == 0) return null;
        // The accepted range is 0 to Count-1. With 3 tables, indexes 0, 1 and 2 return data, and 3
        // or -1 return null.
        if (indexBaseOne<0 || indexBaseOne > m_oRtts.Count - 1) return null;
        cGetData oGetData = new cGetData();
        oGetData.Connect(st,"","");
        // GetData fills these by ref. This method has no use for the total or the picture-field
        // list and drops both.
        int iTotal = 0;
        string tmpPicFlds = "";
        // Passes the saved case id, an empty extra filter and 0,0 paging, so every row of that
        // table for the case comes back.
        return oGetData.GetData(m_oRtts[indexBaseOne], ref iTotal, ref tmpPicFlds, m_sRcId, "", 0, 0);
    }

    /// <summary>
    /// Shared engine for the single-view queries. Parses the XML filter into typed parameters (pms)
    /// and into a literal WHERE text (sWhere), checks output and sort columns against allFields,
    /// and runs either a paged SQL query or an unpaged SelectTable. Returns null after recording
    /// any error.
    /// </summary>
    private IESRecordset DoQuery(string tabName, string allFields, string queryParams, string outerFields, string orderBy, int perPage, int page)
    {
        try
        {
            //where
            string sWhere = "", fldName;
            // Typed parameters for the unpaged SelectTable path. The paged path uses sWhere
            // instead.
            cESParams pms = new cESParams();
            if (!string.IsNullOrEmpty(queryParams))
            {
                XmlDocument oPms = new XmlDocument();
                XmlElement root;
                try
                {
                    // A malformed XML filter ends the query at once with null, before any field
                    // checks run.
                    oPms.LoadXml(queryParams);
                }
                catch(Exception err)
                {
                    SetErr(err);
                    return null;
                }
                root = oPms.DocumentElement;
                // The filter format is a root element with one child per condition, each carrying
                // name, value and optional value1 and op attributes, for example <r><p
                // name="RtName" value="x" op="like"/></r>.
                if (root.ChildNodes.Count>0)
                {
                    string valueStr,value1Str;
                    ESDataTypes valueType;
                    string op;
                    // Parameter slots are numbered in order across all conditions. A between
                    // condition uses two slots.
                    int iParamIndex = 0;
                    foreach(XmlNode n in root.ChildNodes)
                    {
                        // A missing name or value attribute throws, and the outer catch turns that
                        // into a null result.
                        if (n.Attributes.GetNamedItem("name") == null)
                            ThrowError("the property 'name' does not exists in " + n.OuterXml);
                        if (n.Attributes.GetNamedItem("value") == null)
                            ThrowError("the property 'value' does not exists in " + n.OuterXml);
                        fldName = n.Attributes.GetNamedItem("name").Value;
                        fldName = fldName.Trim();
                        // Only names in allFields pass, after trimming, so a condition cannot name
                        // an arbitrary column.
                        if (!Pubfunc.f_itemExists(fldName, allFields, ","))
                            ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldName }));
                        valueStr = n.Attributes.GetNamedItem("value").Value;
                        // value1 is read only by between conditions and defaults to an empty
                        // string.
                        value1Str = n.Attributes.GetNamedItem("value1")==null?"":n.Attributes.GetNamedItem("value1").Value;
                        valueType = ESDataTypes.esText;
                        op = "=";
                        // The type changes to date only when the name contains the lowercase text
                        // "date" or "time" and the value parses as a date. Otherwise it stays
                        // text.
                        if (fldName.IndexOf("date") > -1 || fldName.IndexOf("time") > -1)
                        {
                            if (!string.IsNullOrEmpty(valueStr))
                            {
                                if (Pubfunc.IsDate(valueStr) == true)
                                {
                                    valueType = ESDataTypes.esDate;
                                }
                            }
                        }
                        if (n.Attributes.GetNamedItem("op") != null)
                        {
                            op = n.Attributes.GetNamedItem("op").Value;
                            // An operator outside the allowed list becomes "=" with no error.
                            if (!Pubfunc.f_itemExists(op, "=,>,<,>=,<=,<>,like,between", ","))
                                op = "=";
                        }
                        // For between, the value becomes a ">=" parameter and value1 a "<="
                        // parameter on the same field.
                        if (op.ToLower() == "between")
                        {
                            switch (valueType)
                            {
                                case ESDataTypes.esDate:
                                    pms.SetDate(iParamIndex, fldName, DateTime.Parse(valueStr), false, ">=");
                                    // The extra increment here plus the one after the switch uses
                                    // two slots. A between on the first condition takes 0 and 1,
                                    // and the next condition starts at 2.
                                    iParamIndex++;
                                    pms.SetDate(iParamIndex, fldName, DateTime.Parse(value1Str), false, "<=");
                                    break;
                                case ESDataTypes.esDouble:
                                    pms.SetDouble(iParamIndex, fldName, Double.Parse(valueStr), false, ">=");
                                    iParamIndex++;
                                    pms.SetDouble(iParamIndex, fldName, Double.Parse(value1Str), false, "<=");
                                    break;
                                case ESDataTypes.esInt:
                                    pms.SetInt(iParamIndex, fldName, Int32.Parse(valueStr), false, ">=");
                                    iParamIndex++;
                                    pms.SetInt(iParamIndex, fldName, Int32.Parse(value1Str), false, "<=");
                                    break;
                                default:
                                    pms.SetText(iParamIndex, fldName, valueStr, false, false, ">=");
                                    iParamIndex++;
                                    pms.SetText(iParamIndex, fldName, value1Str, false, false, "<=");
                                    break;
                            }
                            // The literal form doubles single quotes. value "O'Neil" and value1
                            // "P" give "Name between 'O''Neil' and 'P'".
                            Pubfunc.f_appItemToList(string.Format("{0} between '{1}' and '{2}'", fldName, valueStr.Replace("'", "''"), value1Str.Replace("'", "''")), ref sWhere, " and ", false);
                        }
                        else
                        {
                            switch (valueType)
                            {
                                case ESDataTypes.esImage:
                                    pms.SetBlob(iParamIndex, fldName, valueStr, false);
                                    break;
                                case ESDataTypes.esDate:
                                    pms.SetDate(iParamIndex, fldName, DateTime.Parse(valueStr), false, op);
                                    break;
                                case ESDataTypes.esDouble:
                                    pms.SetDouble(iParamIndex, fldName, Double.Parse(valueStr), false, op);
                                    break;
                                case ESDataTypes.esInt:
                                    pms.SetInt(iParamIndex, fldName, Int32.Parse(valueStr), false, op);
                                    break;
                                default:
                                    // Text is the default branch, so any value not typed otherwise
                                    // is bound as text with the chosen operator.
                                    pms.SetText(iParamIndex, fldName, valueStr, false, false, op);
                                    break;
                            }
                            // The literal clause always quotes the value. name RtName, op like,
                            // value "a%" gives "RtName like 'a%'", and clauses are joined with "
                            // and ".
                            Pubfunc.f_appItemToList(fldName + " " + op + " '" + valueStr.Replace("'", "''") + "'", ref sWhere, " and ", false);
                        }
                        // Advances once per condition, so the indexes stay in step with the order
                        // of the conditions.
                        iParamIndex++;
                    }
                }
            }
            //outerFields
            string retFields = "";
            if (!string.IsNullOrEmpty(outerFields))
            {
                // Each entry is checked as split, with no trimming, so "RcId, RtName" fails on "
                // RtName".
                foreach (string fld in outerFields.Split(','))
                {
                    fldName = fld;
                    if (!Pubfunc.f_itemExists(fldName, allFields, ","))
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldName }));
                }
                // The caller's list is passed through unchanged once all entries are valid.
                retFields = outerFields;
            }
            else
            {
                // With no outerFields, every whitelisted column is selected.
                retFields = allFields;
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                // Each sort item is checked after its direction is removed. "FstCreDate Desc" is
                // checked as "FstCreDate".
                foreach (string fld in orderBy.Split(','))
                {
                    fldName = fld;
                    // The replace ignores case and matches anywhere in the item, so " DESC" and "
                    // desc" are both removed before the check.
                    fldName = Regex.Replace(fldName, " desc", "", RegexOptions.IgnoreCase);
                    fldName = Regex.Replace(fldName, " asc", "", RegexOptions.IgnoreCase);
                    fldName = fldName.Trim();
                    if (!Pubfunc.f_itemExists(fldName, allFields, ","))
                        ThrowError(34513, new string[] { fldName });
                }
            }
            // Paging needs both values above zero. Any other pair, such as 0 and 3, takes the
            // SelectTable path.
            if (perPage > 0 && page > 0)
            {
                int iTotalRows = 0;
                // The paged path builds plain SQL from retFields, tabName, the literal sWhere and
                // orderBy. pms is not used here.
                string sSql = SqlHelper.MakeSql(retFields,tabName,sWhere,orderBy,false,false,0,0, DBMSTypes.eNone);
                // getPageData fills a total-row count that this method never returns.
                return SqlHelper.getPageData(dba, sSql, perPage, page, ref iTotalRows,st.dbMajorVersion);
            }
            // The unpaged path sends the typed parameters to SelectTable. sWhere is not used here.
            return dba.SelectTable(tabName, retFields, pms, orderBy, "","", false);
        }
        catch(Exception err)
        {
            SetErr(err);
            return null;
        }
    }

    //只读多表，其中第一个rt是表单主表，其他表为关联表
    public Dictionary<string,IESRecordset> GetReportData(string rtId, Dictionary<string, string> rcWhere, Dictionary<string, string> dataWhere, string outerFields, string orderBy, int pageSize, int pageNo,ref int total, ref string picFlds, ref string linkFlds)
    {
        // Clears any earlier error so ErrNumber reflects only this call.
        ClearErr();
        try
        {
            #region //取到rtId模板的rtField信息
            ESRtTableRepo oRtsRepo = new ESRtTableRepo();
            oRtsRepo.Connect(st, "", "");
            // Overwrites the shared table set, so a later GetReportDataOfOneTable call reads this
            // template's tables.
            m_oRtts = oRtsRepo.GetAll(rtId, true, true, false, false);
            // A null result means the repository failed, and its own message is rethrown.
            if (m_oRtts == null)
                ThrowError(oRtsRepo.ErrInfo);
            if (m_oRtts.Count == 0)
                ThrowError(ResourceExternal.LoadResString("R52842", "此模板不存在已创建的数据表"));
            #endregion
            #region //按outerfield获取表中要读出的字段，包含图片字段
            ESRtField oFld;
            string tabName, fldName,fldStr;
            string[] tf;
            string sFldStr = "";
            ESRtTables fldTabs = new ESRtTables();
            Dictionary<string,string> dFldTemp = new Dictionary<string,string>();
            // With no outerFields, every table and every field is read, in the order m_oRtts holds
            // them.
            if (string.IsNullOrEmpty(outerFields))
            {//没有定义outerfields，则显示所有
                fldTabs = m_oRtts;
                foreach (ESRtTable oRt in m_oRtts)
                {
                    sFldStr = "";
                    foreach (ESRtField oFldOfRt in oRt.Fields)
                    {
                        // Field names are bracketed for the current DBMS before joining, for
                        // example "[F1],[F2]" on bracket-quoting databases.
                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(oFldOfRt.Name, dba.DBMSType), ref sFldStr, ",", false);
                        if (oFldOfRt.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            // The picture and link lists keep unbracketed "table.field" names.
                            // They add to whatever the caller passed in.
                            Pubfunc.f_appItemToList(string.Format("{0}.{1}", oRt.Name, oFldOfRt.Name), ref picFlds, ",", false);
                        }
                        if (oFldOfRt.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            Pubfunc.f_appItemToList(string.Format("{0}.{1}", oRt.Name, oFldOfRt.Name), ref linkFlds, ",", false);
                        }
                    }
                    // dFldTemp maps each table name to its bracketed select list, for example T1
                    // to "[F1],[F2]".
                    dFldTemp.Add(oRt.Name, sFldStr);
                }
            }
            else
            {
                // Each entry must be exactly "table.field". "T1.F1,T2.F3" selects F1 from T1 and
                // F3 from T2, and "F1" or "a.b.c" throws.
                foreach (string oFld_ in outerFields.Split(','))
                {
                    fldStr = oFld_;
                    tf = fldStr.Split('.');
                    if (tf.Length != 2)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    tabName = tf[0];
                    fldName = tf[1];
                    oFld = m_oRtts.FindFld(tabName, fldName);
                    // A field not defined in the template is rejected, so only template columns
                    // reach the SQL.
                    if (oFld == null)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    if (oFld.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        Pubfunc.f_appItemToList(fldStr, ref picFlds, ",", false);
                    }
                    if (oFld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                    {
                        Pubfunc.f_appItemToList(fldStr, ref linkFlds, ",", false);
                    }
                    if (!fldTabs.ContainsKey(tabName))
                    {
                        // Tables join fldTabs in the order they first appear in outerFields, which
                        // makes the table named first the main table.
                        fldTabs.Add(tabName, m_oRtts.Item(tabName), 0);
                    }
                    if (!dFldTemp.ContainsKey(tabName))
                    {
                        dFldTemp.Add(tabName, "");
                    }
                    // Fields of one table build up in a single list. "T1.F1,T1.F2" gives T1
                    // "[F1],[F2]".
                    sFldStr = dFldTemp[tabName];
                    Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(fldName, dba.DBMSType), ref sFldStr, ",", false);
                    dFldTemp[tabName] = sFldStr;
                }
            }
            #endregion
            #region //按orderby获取表中排序的字段
            // Sort clauses are grouped by table, because each table gets its own query and ORDER
            // BY.
            Dictionary<string, string> dOrd = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(orderBy))
            {
                string[] ods = orderBy.Split(',');
                for (int i = 0; i < ods.Length; i++)
                {
                    fldStr = ods[i];
                    // The direction is removed only to find the field. The clause stored below
                    // still has its direction.
                    fldStr = Regex.Replace(fldStr, " desc", "", RegexOptions.IgnoreCase);
                    fldStr = Regex.Replace(fldStr, " asc", "", RegexOptions.IgnoreCase);
                    fldStr = fldStr.Trim();
                    tf = fldStr.Split('.');
                    // Sort items must also be "table.field" and must exist in the template.
                    if (tf.Length != 2)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    tabName = tf[0];
                    fldName = tf[1];
                    oFld = m_oRtts.FindFld(tabName, fldName);
                    if (oFld == null)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    if (!dOrd.ContainsKey(tabName))
                    {
                        dOrd.Add(tabName, "");
                    }
                    sFldStr = dOrd[tabName];
                    // The original item is kept and its table.field part is replaced by the
                    // bracketed form. "T1.F1 desc" becomes "[T1].[F1] desc".
                    Pubfunc.f_appItemToList(ods[i].Replace(fldStr, string.Format("{0}.{1}", SqlHelper.AddSquareBrackets(tabName,dba.DBMSType),SqlHelper.AddSquareBrackets(fldName,dba.DBMSType))), ref sFldStr, ",", false);
                    dOrd[tabName] = sFldStr;
                }
            }
            #endregion
            #region 循环表查数据
            // System column names for case id, row number and column number. Every query below
            // selects or sorts by them.
            string strSysRcId = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
            string strSysRn = SqlHelper.SysFldName(CESEnum_SysFld.sysRn);
            string strSysCn = SqlHelper.SysFldName(CESEnum_SysFld.sysCn);
            string which = "";
            string from = "";
            string where = "";
            string order = "";
            Dictionary<string, IESRecordset> rv = new Dictionary<string, IESRecordset>();
            // Single quotes are doubled because rtId goes into the SQL as a quoted literal.
            string sRtIdLiteral = rtId.Replace("'", "''");
            // fldTabs.Item(0) is always the main table: the first of m_oRtts, or the first table
            // in outerFields.
            ESRtTable oFirst = fldTabs.Item(0);//主表
            which = dFldTemp[oFirst.Name];
            // RcId is always selected so the page's case ids can be collected for the related
            // tables.
            which += "," + strSysRcId;
            // ES_RepCase is joined by a comma. The join condition is added to the WHERE clause
            // below.
            from = SqlHelper.AddSquareBrackets(oFirst.Name,dba.DBMSType) + ",ES_RepCase";
            where = "";
            // rcWhere keys must be table names in the template, and unknown keys are ignored. A
            // fragment for the main table is added directly. A fragment for another table becomes
            // an EXISTS subquery that matches RcId with the main table, so it filters main rows
            // without adding any.
            if (rcWhere != null && rcWhere.Count > 0)
            {
                foreach (string s in rcWhere.Keys)
                {
                    if (m_oRtts.ContainsKey(s))
                    {
                        if (s == oFirst.Name)
                            Pubfunc.f_appItemToList(rcWhere[s], ref where, " and ", false);
                        else
                            Pubfunc.f_appItemToList(string.Format("exists (select 1 from {4}{0}{5} where {4}{1}{5}.{4}{2}{5}={4}{0}{5}.{4}{2}{5} and {3})", s, oFirst.Name, strSysRcId, rcWhere[s], SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
                    }
                }
            }
            // Keeps only cases of this template whose State is 1, joined to the main table on
            // RcId.
            Pubfunc.f_appItemToList(string.Format("ES_RepCase.RtId='{0}' and ES_RepCase.State=1 and {3}{1}{4}.{3}{2}{4}=ES_RepCase.RcId", sRtIdLiteral, oFirst.Name, strSysRcId, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
            if (dOrd.ContainsKey(oFirst.Name))
            {
                order = dOrd[oFirst.Name];
            }
            // RcId descending is always the last sort key, which makes the paging order stable. A
            // user sort "[T1].[F1] desc" becomes "[T1].[F1] desc," followed by the RcId column and
            // desc.
            Pubfunc.f_appItemToList(strSysRcId + " desc", ref order, ",", false);
            string sSql = SqlHelper.MakeSql(which, from, where, order, false, false, 0, 0, DBMSTypes.eNone);
            // Only the main table is paged. total receives the count over all pages.
            IESRecordset oFirstDt = SqlHelper.getPageData(dba, sSql, pageSize, pageNo, ref total,st.dbMajorVersion);
            // An empty page returns an empty dictionary, and the related tables are not queried.
            if (oFirstDt.eof)
                return rv;
            string sAllRcIds;
            sAllRcIds = "";
            // Builds a quoted list of the page's case ids, for example "'c1','c2'", which limits
            // the related-table queries.
            while (!oFirstDt.eof)
            {
                Pubfunc.f_appItemToList("'"+oFirstDt.get_fieldsText(strSysRcId)+"'", ref sAllRcIds, ",", false);
                oFirstDt.MoveNext();
            }
            // The loop above left the recordset at eof. Rewinding gives the decrypt step and the
            // caller a recordset that starts at the first row.
            oFirstDt.MoveFirst();
            //数据解密
            oFirstDt = DBHelper.DataDecryptSM4_rs(oFirstDt, oFirst.NeedDecryptFlds);
            rv.Add(oFirst.Name, oFirstDt);
            int total1 = 0;
            // Index 0 was the main table. Every other selected table is read in full for the
            // page's case ids.
            for (int i = 1; i < fldTabs.Count; i++)
            {
                ESRtTable oOther = fldTabs.Item(i);
                which = dFldTemp[oOther.Name];
                which += "," + strSysRcId;
                from = SqlHelper.AddSquareBrackets(oOther.Name, dba.DBMSType) + ",ES_RepCase";
                where = string.Format("{3}{0}{4}.{1} in ({2})", oOther.Name, strSysRcId, sAllRcIds, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType));
                // dataWhere filters only related tables. A key that matches the main table is not
                // used here.
                if (dataWhere!=null && dataWhere.ContainsKey(oOther.Name))
                {
                    string s = dataWhere[oOther.Name];
                    if(!string.IsNullOrEmpty(s))
                        Pubfunc.f_appItemToList(s, ref where, " and ", false);
                }
                order = "";
                Pubfunc.f_appItemToList(string.Format("ES_RepCase.RtId='{0}' and ES_RepCase.State=1 and {3}{1}{4}.{3}{2}{4}=ES_RepCase.RcId", sRtIdLiteral, oOther.Name, strSysRcId, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
                if (dOrd.ContainsKey(oOther.Name))
                {
                    order = dOrd[oOther.Name];
                }
                // Related rows are sorted by row number, then column number, after any user sort
                // for that table.
                Pubfunc.f_appItemToList(strSysRn + "," + strSysCn, ref order, ",", false);
               
                sSql = SqlHelper.MakeSql(which, from, where, order, false, false, 0, 0, DBMSTypes.eNone);
                // 0,0 reads related rows unpaged. total1 is filled but not returned.
                IESRecordset oOtherDt = SqlHelper.getPageData(dba, sSql, 0,0, ref total1,st.dbMajorVersion);
                // 数据解密
                oOtherDt = DBHelper.DataDecryptSM4_rs(oOtherDt, oOther.NeedDecryptFlds);
                rv.Add(oOther.Name, oOtherDt);
            }
            return rv;
            #endregion
        }
        catch (Exception err)
        {
            SetErr(err);
            // null is the failure signal. An empty dictionary means no matching data.
            return null;
        }
    }

    //只读多表，其中第一个rt是表单主表，其他表为关联表。userid这个人，有权限的数据
    public Dictionary<string, IESRecordset> GetReportDataByUser(string rtId, int userId, Dictionary<string, string> rcWhere, Dictionary<string, string> dataWhere, string outerFields, string orderBy, int pageSize, int pageNo, ref int total, ref string picFlds, ref string linkFlds, ref string mainDtName)
    {
        // Clears any earlier error so ErrNumber reflects only this call.
        ClearErr();
        try
        {
            #region //取到rtId模板的rtField信息
            ESRtTableRepo oRtsRepo = new ESRtTableRepo();
            oRtsRepo.Connect(st, "", "");
            // Overwrites the shared table set. The permission data added below stays on these
            // objects.
            m_oRtts = oRtsRepo.GetAll(rtId, true, true, false, false);
            if (m_oRtts == null)
                ThrowError(oRtsRepo.ErrInfo);
            if (m_oRtts.Count == 0)
                ThrowError(ResourceExternal.LoadResString("R52842", "此模板不存在已创建的数据表"));
            #endregion
            #region //人员的权限数据
            cTmpRepo oTmpRepo = new cTmpRepo();
            oTmpRepo.Connect(dba);
            string tmpHiddenFlds = "";
            cUserTmpAcl oTmpAcl = new cUserTmpAcl();
            // Returns the user's permission data as text, and fills tmpHiddenFlds and oTmpAcl by
            // ref.
            string userAuth = oTmpRepo.GetUserAuthData_(rtId, userId, 0, ref tmpHiddenFlds, ref oTmpAcl);
            // A user without read access, or with no permission data, gets an empty result rather
            // than an error.
            if (!oTmpAcl.read || string.IsNullOrEmpty(userAuth))
            {
                total = 0;
                return new Dictionary<string, IESRecordset>();
            }
            else
            {
                for (int i = 0; i < m_oRtts.Count; i++)
                {
                    // Every table object carries the same permission data and hidden fields, so
                    // the authorization lookup below can read them.
                    m_oRtts[i].UserAuth = userAuth;
                    m_oRtts[i].HiddenFlds = tmpHiddenFlds;
                }
            }
            #endregion
            #region //简单模板实体表的名字
            string strSimpleEntTabName = "";
            // The first simple-style table is used as the authorization table. If there is none,
            // the main table is used instead.
            for (int i = 0; i < m_oRtts.Count; i++)
            {
                if (m_oRtts[i].Style == CESEnum_TabStyle.simple)
                {
                    strSimpleEntTabName = m_oRtts[i].Name;
                    break;
                }
            }
            #endregion
            #region //按outerfield获取表中要读出的字段，包含图片字段
            ESRtField oFld;
            string tabName, fldName, fldStr;
            string[] tf;
            string sFldStr = "";
            ESRtTables fldTabs = new ESRtTables();
            Dictionary<string, string> dFldTemp = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(outerFields))
            {//没有定义outerfields，则显示所有
                fldTabs = m_oRtts;
                foreach (ESRtTable oRt in m_oRtts)
                {
                    sFldStr = "";
                    foreach (ESRtField oFldOfRt in oRt.Fields)
                    {
                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(oFldOfRt.Name, dba.DBMSType), ref sFldStr, ",", false);
                        if (oFldOfRt.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            Pubfunc.f_appItemToList(string.Format("{0}.{1}", oRt.Name, oFldOfRt.Name), ref picFlds, ",", false);
                        }
                        if (oFldOfRt.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            Pubfunc.f_appItemToList(string.Format("{0}.{1}", oRt.Name, oFldOfRt.Name), ref linkFlds, ",", false);
                        }
                    }
                    dFldTemp.Add(oRt.Name, sFldStr);
                }
            }
            else
            {
                foreach (string oFld_ in outerFields.Split(','))
                {
                    fldStr = oFld_;
                    tf = fldStr.Split('.');
                    if (tf.Length != 2)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    tabName = tf[0];
                    fldName = tf[1];
                    oFld = m_oRtts.FindFld(tabName, fldName);
                    if (oFld == null)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    if (oFld.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        Pubfunc.f_appItemToList(fldStr, ref picFlds, ",", false);
                    }
                    if (oFld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                    {
                        Pubfunc.f_appItemToList(fldStr, ref linkFlds, ",", false);
                    }
                    if (!fldTabs.ContainsKey(tabName))
                    {
                        fldTabs.Add(tabName, m_oRtts.Item(tabName), 0);
                    }
                    if (!dFldTemp.ContainsKey(tabName))
                    {
                        dFldTemp.Add(tabName, "");
                    }
                    sFldStr = dFldTemp[tabName];
                    Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(fldName, dba.DBMSType), ref sFldStr, ",", false);
                    dFldTemp[tabName] = sFldStr;
                }
            }
            #endregion
            #region //按orderby获取表中排序的字段
            Dictionary<string, string> dOrd = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(orderBy))
            {
                string[] ods = orderBy.Split(',');
                for (int i = 0; i < ods.Length; i++)
                {
                    fldStr = ods[i];
                    fldStr = Regex.Replace(fldStr, " desc", "", RegexOptions.IgnoreCase);
                    fldStr = Regex.Replace(fldStr, " asc", "", RegexOptions.IgnoreCase);
                    fldStr = fldStr.Trim();
                    tf = fldStr.Split('.');
                    if (tf.Length != 2)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    tabName = tf[0];
                    fldName = tf[1];
                    oFld = m_oRtts.FindFld(tabName, fldName);
                    if (oFld == null)
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fldStr }));
                    if (!dOrd.ContainsKey(tabName))
                    {
                        dOrd.Add(tabName, "");
                    }
                    sFldStr = dOrd[tabName];
                    Pubfunc.f_appItemToList(ods[i].Replace(fldStr, string.Format("{0}.{1}", SqlHelper.AddSquareBrackets(tabName, dba.DBMSType), SqlHelper.AddSquareBrackets(fldName, dba.DBMSType))), ref sFldStr, ",", false);
                    dOrd[tabName] = sFldStr;
                }
            }
            #endregion
            #region 循环表查数据
            string strSysRcId = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
            string strSysRn = SqlHelper.SysFldName(CESEnum_SysFld.sysRn);
            string strSysCn = SqlHelper.SysFldName(CESEnum_SysFld.sysCn);
            string which = "";
            string from = "";
            string where = "";
            string order = "";
            Dictionary<string, IESRecordset> rv = new Dictionary<string, IESRecordset>();
            string sRtIdLiteral = rtId.Replace("'", "''");
            // As in GetReportData, the main table is the first table in fldTabs.
            ESRtTable oFirst = fldTabs.Item(0);//主表
            if (string.IsNullOrEmpty(strSimpleEntTabName))
                strSimpleEntTabName = oFirst.Name;
            // The name is reported so the caller knows which dictionary entry holds the paged
            // rows.
            mainDtName = oFirst.Name;
            which = dFldTemp[oFirst.Name];
            which += "," + strSysRcId;
            from = SqlHelper.AddSquareBrackets(oFirst.Name, dba.DBMSType) + ",ES_RepCase";
            where = "";
            // rcWhere is handled as in GetReportData: main-table fragments directly, other tables
            // through a correlated EXISTS.
            if (rcWhere != null && rcWhere.Count > 0)
            {
                foreach (string s in rcWhere.Keys)
                {
                    if (m_oRtts.ContainsKey(s))
                    {
                        if (s == oFirst.Name)
                            Pubfunc.f_appItemToList(rcWhere[s], ref where, " and ", false);
                        else
                            Pubfunc.f_appItemToList(string.Format("exists (select 1 from {4}{0}{5} where {4}{1}{5}.{4}{2}{5}={4}{0}{5}.{4}{2}{5} and {3})", s, oFirst.Name, strSysRcId, rcWhere[s], SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
                    }
                }
            }
            Pubfunc.f_appItemToList(string.Format("ES_RepCase.RtId='{0}' and ES_RepCase.State=1 and {3}{1}{4}.{3}{2}{4}=ES_RepCase.RcId", sRtIdLiteral, oFirst.Name, strSysRcId, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
            // Adds the user's authorized case range to from and where before the query is built.
            // false means no authorized cases, which returns an empty result.
            if(!_AppendUserAuthToSql(m_oRtts,strSimpleEntTabName,oFirst.Name,userId,ref from,ref where))
            {
                total = 0;
                return rv;
            }
            if (dOrd.ContainsKey(oFirst.Name))
            {
                order = dOrd[oFirst.Name];
            }
            // RcId descending is the final tie-break so pages stay stable.
            Pubfunc.f_appItemToList(strSysRcId + " desc", ref order, ",", false);
            string sSql = SqlHelper.MakeSql(which, from, where, order, false, false, 0, 0, DBMSTypes.eNone);
            // Only the main table is paged, and total counts the authorized rows.
            IESRecordset oFirstDt = SqlHelper.getPageData(dba, sSql, pageSize, pageNo, ref total, st.dbMajorVersion);
            if (oFirstDt.eof)
                return rv;
            string sAllRcIds;
            sAllRcIds = "";
            // The page's case ids limit the related-table queries below.
            while (!oFirstDt.eof)
            {
                Pubfunc.f_appItemToList("'" + oFirstDt.get_fieldsText(strSysRcId) + "'", ref sAllRcIds, ",", false);
                oFirstDt.MoveNext();
            }
            // Rewinds after the id scan so the returned recordset starts at its first row.
            oFirstDt.MoveFirst();
            //数据解密
            oFirstDt = DBHelper.DataDecryptSM4_rs(oFirstDt, oFirst.NeedDecryptFlds);
            rv.Add(oFirst.Name, oFirstDt);
            int total1 = 0;
            // Related tables are not passed through the authorization step. Their rows are limited
            // by the authorized page's case ids.
            for (int i = 1; i < fldTabs.Count; i++)
            {
                ESRtTable oOther = fldTabs.Item(i);
                which = dFldTemp[oOther.Name];
                which += "," + strSysRcId;
                from = SqlHelper.AddSquareBrackets(oOther.Name, dba.DBMSType) + ",ES_RepCase";
                where = string.Format("{3}{0}{4}.{1} in ({2})", oOther.Name, strSysRcId, sAllRcIds, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType));
                if (dataWhere != null && dataWhere.ContainsKey(oOther.Name))
                {
                    string s = dataWhere[oOther.Name];
                    if (!string.IsNullOrEmpty(s))
                        Pubfunc.f_appItemToList(s, ref where, " and ", false);
                }
                order = "";
                Pubfunc.f_appItemToList(string.Format("ES_RepCase.RtId='{0}' and ES_RepCase.State=1 and {3}{1}{4}.{3}{2}{4}=ES_RepCase.RcId", sRtIdLiteral, oOther.Name, strSysRcId, SqlHelper.LeftSquareBrackets(dba.DBMSType), SqlHelper.RightSquareBrackets(dba.DBMSType)), ref where, " and ", false);
                if (dOrd.ContainsKey(oOther.Name))
                {
                    order = dOrd[oOther.Name];
                }
                Pubfunc.f_appItemToList(strSysRn + "," + strSysCn, ref order, ",", false);

                sSql = SqlHelper.MakeSql(which, from, where, order, false, false, 0, 0, DBMSTypes.eNone);
                // Related tables are read unpaged. total1 is not used.
                IESRecordset oOtherDt = SqlHelper.getPageData(dba, sSql, 0, 0, ref total1, st.dbMajorVersion);
                //数据解密
                oOtherDt = DBHelper.DataDecryptSM4_rs(oOtherDt, oOther.NeedDecryptFlds);
                rv.Add(oOther.Name, oOtherDt);
            }
            return rv;
            #endregion
        }
        catch (Exception err)
        {
            SetErr(err);
            return null;
        }
    }

    //把用户有权限的数据范围追加到from和where中
    private bool _AppendUserAuthToSql(ESRtTables rtts, string authTabName, string mountedTabName, int userId, ref string sFrom, ref string sWhere)
    {
        cGetData oRepo = new cGetData();
        oRepo.Connect(st, "", "");
        string strFilter = "";
        //所有rcid
        string strAllRcId = oRepo.GetWhereForAllrcIdByUser_(rtts, authTabName, userId, ref strFilter, false);
        if (string.IsNullOrEmpty(strAllRcId))
        {
            return false;
        }
        // If the main table is simple-style and the filter has no " or ", the filter goes straight
        // into WHERE in parentheses.
        if ( rtts.Item(mountedTabName).Style == CESEnum_TabStyle.simple && !string.IsNullOrEmpty(strFilter) && !strFilter.Contains(" or "))
        {
            Pubfunc.f_appItemToList("(" + strFilter + ")", ref sWhere, " and ", false);
        }
        else
        {
            // Otherwise the RcId set becomes a bracketed derived table named #t_authRc in the FROM
            // list.
            string strAuthFact = SqlHelper.AddSquareBrackets("#t_authRc", dba.DBMSType);
            //数据集范围
            sFrom += ",(" + strAllRcId + ") as " + strAuthFact;
            // The derived table joins through ES_RepCase.RcId, so only authorized cases survive.
            Pubfunc.f_appItemToList("ES_RepCase.RcId=" + strAuthFact + ".RcId", ref sWhere, " and ", false);
        }
        return true;
    }

    /// <summary>
    /// 获取从指定查询方案中指定的数据表中的数据
    /// </summary>
    /// <param name="qry">一个查询方案对象</param>
    /// <param name="conds">要获取数据的表过滤条件，如果该项为空或为null，则含义为获取所有数据</param>
    /// <param name="outerFields">要获取的字段，字段名需要指定表名，如：tab1.fld1,获取的数据只能是该数据表在查询方案中定义的字段</param>
    /// <param name="orderBy">排序定义，字段名需要指定表名，如 tab1.fld1 desc,tab2.fld1 asc</param>
    /// <param name="pageSize">分页大小</param>
    /// <param name="pageNo">页码，1开始</param>
    /// <param name="total">结果集记录数</param>
    /// <param name="hiddenFlds">从连接表中计算的外键字段（因为追加到outerFields中了）</param>
    /// <returns>key为表名（有别名的用别名）的可查询结果集</returns>
    public Dictionary<string, IESRecordset> GetQryData(cESQry qry, List<CESType_ESQryCond> conds, string outerFields, string orderBy, int pageSize, int pageNo, ref int total, ref List<string> hiddenFlds, ref Dictionary<string, Dictionary<string, string>> joinMainFlds)
    {
        ClearErr();
        try
        {
            // Both ref collections are cleared first and must not be null. A null one throws into
            // the catch, and the method returns null.
            hiddenFlds.Clear();
            joinMainFlds.Clear();
            //DataTable中字段对应到数据库表中的字段
            Dictionary<string, cESQryFlds> dAllFields = new Dictionary<string, cESQryFlds>();
            //结果集对应的DataTable名
            Dictionary<string, string> dDtName = new Dictionary<string, string>();
            //DataTable中字段和数据库表字段的映射：key结构为：dataset.fldName,任意处使用字段需要使用该名称
            Dictionary<string, string> dAllFldMap = new Dictionary<string, string>();
            Dictionary<string, Dictionary<string, string>> dSort = new Dictionary<string, Dictionary<string, string>>();
            // dAllFields is keyed by the real dataset name, and dDtName maps each alias, or the
            // name when there is no alias, to that real name.
            dAllFields.Add(qry.Ds.DtName,qry.Flds);
            dDtName.Add(string.IsNullOrEmpty(qry.Ds.Alias) ? qry.Ds.DtName : qry.Ds.Alias, qry.Ds.DtName);
            foreach(cESQrySubTab oSub in qry.SubTabs )
            {
                // A repeated alias or dataset name throws, because Dictionary.Add rejects
                // duplicate keys.
                dDtName.Add(string.IsNullOrEmpty(oSub.Alias) ? oSub.DtName : oSub.Alias, oSub.DtName);
                dAllFields.Add(oSub.DtName, oSub.Flds);
            }
            foreach (string dsName in dDtName.Keys)
            {
                foreach (cESQryFld _fld in dAllFields[dDtName[dsName]])
                {
                    // Public keys combine the dataset alias and the field alias. Dataset Orders
                    // with alias o and field Amt with alias amount gives "o.amount", which maps to
                    // Amt.
                    dAllFldMap.Add(dsName + "." + (string.IsNullOrEmpty(_fld.Alias) ? _fld.FldName : _fld.Alias), _fld.FldName);
                    // The sort order set in the query definition is the default. The first sort
                    // found for a field is kept.
                    if (_fld.OrdType != CESEnum_OrdType.eOrderByNone)
                    {
                        if (!dSort.ContainsKey(dDtName[dsName]))
                            dSort.Add(dDtName[dsName], new Dictionary<string, string>());
                        if (!dSort[dDtName[dsName]].ContainsKey(_fld.FldName))
                            dSort[dDtName[dsName]].Add(_fld.FldName, _fld.OrdType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc");
                    }
                }
            }
            Dictionary<string, Dictionary<string, string>> pickFields = new Dictionary<string, Dictionary<string, string>>();
            // With no outerFields, every field of every dataset is picked, mapped from FldName to
            // RealName.
            if (string.IsNullOrEmpty(outerFields))
            {
                foreach (string dsName in dAllFields.Keys)
                {
                    Dictionary<string, string> m = new Dictionary<string, string>();
                    foreach (cESQryFld f in dAllFields[dsName])
                        m.Add(f.FldName, f.RealName);
                    pickFields.Add(dsName,m);
                }
            }
            else
            {
                // The main dataset is always present, even with no picked fields, so the main
                // query always runs.
                pickFields.Add(qry.Ds.DtName, new Dictionary<string, string>());
                //判断outerfields是否都在允许范围
                string[] flds = outerFields.Split(',').Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToArray();
                if (flds.Length == 0)
                    ThrowError(ResourceExternal.ErrMsg(34513, new string[] { outerFields }));
                for(int i=0;i<flds.Length;i++){
                    string sDtAndFld = flds[i];
                    // Each entry must use an alias.field key built above. Real table or field
                    // names are rejected unless they equal the alias.
                    if (!dAllFldMap.ContainsKey(sDtAndFld))
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { sDtAndFld }));
                    // The prefix before the first dot is the dataset alias, resolved to its real
                    // name.
                    string RealDsName = dDtName[sDtAndFld.Split('.')[0]];
                    string sFldName = dAllFldMap[sDtAndFld];
                    cESQryFld f = dAllFields[RealDsName].FirstOrDefault(t => t.FldName == sFldName);
                    if(!pickFields.ContainsKey(RealDsName))
                        pickFields.Add(RealDsName, new Dictionary<string,string>());
                    // If two aliases resolve to the same field, the second Add throws.
                    pickFields[RealDsName].Add(f.FldName,f.RealName);
                }
            }
            Dictionary<string, string> dJoinFlds = new Dictionary<string, string>();
            ESDBTableRepo oDbRepo;
            //join字段，需要主表dt.fld的方式
            foreach (string key in pickFields.Keys)
            {
                if (key == qry.Ds.DtName)
                    continue;
                cESQrySubTab oJoin = qry.SubTabs.FirstOrDefault(t => t.DtName == key);
                // Each picked sub-table is looked up in qry.SubTabs by name. A sub-table with an
                // empty JoinCond gets no join-key filter.
                if (!string.IsNullOrEmpty(oJoin.JoinCond))
                {
                    List<string> lJoin = new List<string>();
                    XmlDocument xml = new XmlDocument();
                    // JoinCond is XML whose children have left, right and op attributes, each side
                    // written as dataset.field.
                    xml.LoadXml(oJoin.JoinCond);
                    foreach (XmlElement oCond in xml.DocumentElement.ChildNodes)
                    {
                        string left = oCond.GetAttribute("left");
                        string right = oCond.GetAttribute("right");
                        string op = oCond.GetAttribute("op");
                        //我们null值的定义是提交时将页面应该提交的映射字段设置为null。等价接口提交的json中该字段没有设置值
                        //但需要把对应的主表字段追加到sql中，因为我们是单条发送请求的，在触发插入/更新是可以根据join条件值获取一下发送请求中等值的主表字段值，以便更新或插入子表数据
                        //判断是否是主表字段，如果是则需要结果集中同时也返回
                        if (!joinMainFlds.ContainsKey(key))
                            joinMainFlds.Add(key, new Dictionary<string, string>());
                        // A side that starts with the main dataset name becomes a key, paired with
                        // the field on the other side. left "Orders.Id" and right "Lines.OrderId"
                        // give joinMainFlds["Lines"]["Id"] = "OrderId".
                        if (left.StartsWith(qry.Ds.DtName + "."))
                        {
                            joinMainFlds[key].Add(left.Substring(left.IndexOf('.') + 1), right.Substring(right.IndexOf('.') + 1));
                        }
                        if (right.StartsWith(qry.Ds.DtName + "."))
                        {
                            joinMainFlds[key].Add(right.Substring(right.IndexOf('.') + 1), left.Substring(left.IndexOf('.') + 1));
                        }
                        // The join text is kept verbatim, for example "Orders.Id=Lines.OrderId",
                        // and conditions are joined with " and ".
                        lJoin.Add(string.Format("{0}{1}{2}", left, op, right));
                    }
                    dJoinFlds.Add(key, string.Join(" and ", lJoin));
                }
            }
            //where条件、分页排序等
            Dictionary<string, string> dConds = new Dictionary<string, string>();
            if (conds != null)
            {
                //根据Qry，在dAllFields中查询到db中真实的字段
                foreach (var grp in conds.GroupBy(t => t.Field.Split('.')[0]))
                {
                    if (!string.IsNullOrEmpty(grp.Key))
                    {
                        CESType_DataFilterCond filter = new CESType_DataFilterCond();
                        foreach (CESType_ESQryCond oCond in grp)
                        {
                            // Unknown alias.field keys throw, so a filter can only name fields
                            // that the definition exposes.
                            if (!dAllFldMap.ContainsKey(oCond.Field))
                                ThrowError(ResourceExternal.ErrMsg(34513, new string[] { oCond.Field }));
                            string RealDsName = dDtName[grp.Key];
                            string sFldName = dAllFldMap[oCond.Field];
                            cESQryFld f = dAllFields[RealDsName].FirstOrDefault(t => t.FldName == sFldName);
                            // Each condition is rebuilt with the field's base type and real column
                            // name, so the clause text uses database names.
                            CESType_DataFilterCondItem cond = new CESType_DataFilterCondItem()
                            {
                                BaseType = f.BaseType,
                                FName = f.RealName,
                                op = oCond.Op,
                                v = oCond.Value,
                                v1 = oCond.Value1
                            };
                            filter.CondList.Add(cond);
                        }
                        // RulePubFunc.Filter2WhereClause turns the collected items into one WHERE
                        // text for this dataset.
                        string sWhere = RulePubFunc.Filter2WhereClause(dba, filter);
                        dConds.Add(dDtName[grp.Key], sWhere);
                    }
                }
            }
            //排序转化
            if (!string.IsNullOrEmpty(orderBy))
            {
                string[] ords = orderBy.Split(',');
                for (int i = 0; i < ords.Length; i++)
                {
                    string dir = "";
                    string fld = ords[i].Trim();
                    // A trailing " desc" or " asc" is split off, ignoring case. With no suffix,
                    // dir is empty and the database's default order applies.
                    if (fld.EndsWith(" desc", StringComparison.CurrentCultureIgnoreCase))
                    {
                        dir = " desc";
                        fld = fld.Substring(0, fld.Length - dir.Length).Trim();
                    }
                    else if (fld.EndsWith(" asc", StringComparison.CurrentCultureIgnoreCase))
                    {
                        dir = " asc";
                        fld = fld.Substring(0, fld.Length - dir.Length).Trim();
                    }
                    // Sort fields use the same alias.field keys as outerFields.
                    if (!dAllFldMap.ContainsKey(fld))
                        ThrowError(ResourceExternal.ErrMsg(34513, new string[] { fld }));
                    string RealDsName = dDtName[fld.Split('.')[0]];
                    string sFldName = dAllFldMap[fld];
                    if (!dSort.ContainsKey(RealDsName))
                        dSort.Add(RealDsName, new Dictionary<string, string>());
                    // A sort from the caller replaces the definition's direction for the same
                    // field.
                    if (dSort[RealDsName].ContainsKey(sFldName))
                        dSort[RealDsName].Remove(sFldName);
                    dSort[RealDsName].Add(sFldName, dir);
                }
            }
            //获取表信息
            oDbRepo = new ESDBTableRepo();
            oDbRepo.Connect(st, "", "");
            // Loads metadata for every dataset that is either picked or filtered. It is needed for
            // real table names and for the join-field lookups.
            ESDBTables oTabs = oDbRepo.GetAll(new CESType_FilterTable() { dtNames = string.Join(",", pickFields.Keys.Union(dConds.Keys)) }, true, false);
            // Maps each dataset name to its real table name. FROM clauses use the real name with
            // the dataset name as alias.
            Dictionary<string, string> dRealTabNames = oTabs.ToDictionary(t => t.Name, t => t.RealName);
            //取主表数据
            string which = "";
            string from = "";
            string where = "";
            string order = "";
            IESRecordset oFirstRs = null;
            Dictionary<string, IESRecordset> rvDicRs = new Dictionary<string, IESRecordset>();
            string strDsName = qry.Ds.DtName;
            //主表选择字段，需包含join用到的主表字段
            Dictionary<string, string> dSelectedMainFld = new Dictionary<string, string>(pickFields[strDsName]);
            foreach (string subName in joinMainFlds.Keys)
            {
                foreach (string mainFld in joinMainFlds[subName].Keys)
                {
                    if (!dSelectedMainFld.ContainsKey(mainFld))
                    {
                        ESDBField fldMain = oTabs.FindFld(strDsName, mainFld);
                        dSelectedMainFld.Add(mainFld, fldMain.RealName);
                        // hiddenFlds tells the caller which columns were added only for joining.
                        hiddenFlds.Add(string.Format("{0}.{1}", strDsName, mainFld));
                    }
                }
            }
            // Each column is selected as "[RealName] as [Key]", so recordset columns carry
            // definition names rather than database names.
            which = string.Join(",", dSelectedMainFld.Select(f => string.Format("{0} as {1}",
                SqlHelper.AddSquareBrackets(f.Value,dba.DBMSType), SqlHelper.AddSquareBrackets(f.Key,dba.DBMSType))));
            if (string.IsNullOrEmpty(which))//因为为了主子表关联有时需要多查一些字段过来，在结果集很简单时有可能用户不需要查任何字段也要查询数据
            {
                which = string.Format("'' as {0}", SqlHelper.AddSquareBrackets("_empty", dba.DBMSType));
                // The placeholder column is reported as hidden as well.
                hiddenFlds.Add(string.Format("{0}._empty", strDsName));
            }
                
            // Aliasing the real table as the dataset name lets join texts and filters written with
            // dataset prefixes resolve.
            from = string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(dRealTabNames[strDsName], dba.DBMSType), SqlHelper.AddSquareBrackets(strDsName, dba.DBMSType));
            where = "";
            if (!string.IsNullOrEmpty(qry.Ds.DtFilter))
            {
                //如果主表的之前是查询方案编辑时系统生成的提取条件，则去除where后面content条件，手工输入的优于生成的
                XmlDocument docFrom = new XmlDocument();
                // When the dataset has a filter, its WHERE text is taken from the "sql" attribute
                // of qry.Spec.
                docFrom.LoadXml(qry.Spec);
                string sql = docFrom.DocumentElement.GetAttribute("sql");
                if (sql != null)
                {
                    string strOrderBy = " order by ";
                    if (sql.IndexOf(strOrderBy) > -1)
                    {
                        // Anything from " order by " on is cut off. "select * from [Orders] where
                        // State=1 order by Id" becomes "select * from [Orders] where State=1".
                        sql = sql.Substring(0, sql.IndexOf(strOrderBy));
                    }
                    string strWhere = string.Format(" from {0} where ", SqlHelper.AddSquareBrackets(qry.Ds.DtName, dba.DBMSType));
                    if (sql.IndexOf(strWhere) > -1)
                    {
                        where = sql.Substring(sql.IndexOf(strWhere) + strWhere.Length);
                    }
                }
            }
            if (dConds != null)
            {
                // The main dataset's conditions are added directly. A sub-table's conditions
                // become an EXISTS subquery tied to the main table through its join text.
                foreach (string key in dConds.Keys)
                {
                    if (key == strDsName)
                        Pubfunc.f_appItemToList(dConds[key], ref where, " and ", false);
                    else
                    {
                        cESQrySubTab oSub = qry.SubTabs.FirstOrDefault(t => t.DtName == key);
                        if (oSub != null)
                        {
                            string on = "";
                            if (dJoinFlds.ContainsKey(oSub.DtName))
                            {
                                on = dJoinFlds[oSub.DtName];
                            }
                            Pubfunc.f_appItemToList(string.Format("exists (select 1 from {0} as {3} where {1} and {2})", SqlHelper.AddSquareBrackets(dRealTabNames[key], dba.DBMSType), on, dConds[key], SqlHelper.AddSquareBrackets(key, dba.DBMSType)), ref where, " and ", false);
                        }
                    }
                }
            }
            //order
            if (dSort.ContainsKey(strDsName))
            {
                // Main sort columns are written with real column names from qry.Flds.
                order = string.Join(",", dSort[strDsName].Select(t => string.Format("{0} {1}", 
                    SqlHelper.AddSquareBrackets(qry.Flds.FirstOrDefault(f => f.FldName == t.Key).RealName,dba.DBMSType), t.Value)));
            }
            // qry.Ds.IsDistinct decides whether the main query is DISTINCT.
            string sSql = SqlHelper.MakeSql(which, from, where, order, false,qry.Ds.IsDistinct, 0, 0, DBMSTypes.eNone);
            // Only the main query is paged, and total counts all main rows that match.
            oFirstRs = SqlHelper.getPageData(dba, sSql, pageSize, pageNo, ref total,st.dbMajorVersion);
            // An empty main page returns an empty dictionary, and no sub-table is queried.
            if (oFirstRs.eof)
                return rvDicRs;
            rvDicRs.Add(strDsName, oFirstRs);
            //主表数据联动子表数据循环时，需要追加主表每一行的join字段值
            //主表每一行对应一条where语句，这些where语句用 or 叠加起来，where语句累加有可能非常长
            string sTmp;
            int total1;
            // Sub-tables run in definition order, and only those picked are read.
            foreach (cESQrySubTab oSub in qry.SubTabs)
            {
                if (!pickFields.ContainsKey(oSub.DtName))
                    continue;
                //选择字段转换
                Dictionary<string, string> dSelectedRealRelaFld = new Dictionary<string, string>(pickFields[oSub.DtName]);
                // Sub-table join columns are selected too, and flagged as hidden when the caller
                // did not ask for them.
                if (joinMainFlds.ContainsKey(oSub.DtName))
                {
                    foreach (string fld in joinMainFlds[oSub.DtName].Values)
                    {
                        if (!dSelectedRealRelaFld.ContainsKey(fld))
                        {
                            ESDBField fldRela = oTabs.FindFld(oSub.DtName, fld);
                            dSelectedRealRelaFld.Add(fld, fldRela.RealName);
                            hiddenFlds.Add(string.Format("{0}.{1}", oSub.DtName, fld));
                        }
                    }
                }
                which = string.Join(",", dSelectedRealRelaFld.Select(f => string.Format("{0} as {1}", 
                   SqlHelper.AddSquareBrackets(f.Value,dba.DBMSType), SqlHelper.AddSquareBrackets(f.Key,dba.DBMSType))));
                from = string.Format("{0} as {1}", SqlHelper.AddSquareBrackets(dRealTabNames[oSub.DtName], dba.DBMSType), SqlHelper.AddSquareBrackets(oSub.DtName, dba.DBMSType));
                where = "";
                // Each main row becomes one bracketed AND group over the join keys, and the groups
                // are joined with " or ". Rows with Id 5 and 7 give two groups, one matching
                // OrderId to 5 and one matching it to 7.
                if (joinMainFlds.ContainsKey(oSub.DtName))
                {
                    List<string> lTmp = new List<string>();
                    while (!oFirstRs.eof)
                    {
                        CESType_DataFilterCond filter_joinKeys = new CESType_DataFilterCond();
                        foreach (string key in joinMainFlds[oSub.DtName].Keys)
                        {
                            //转化字段名
                            ESDBField fld = oTabs.FindFld(oSub.DtName, joinMainFlds[oSub.DtName][key]);
                            CESType_DataFilterCondItem condFld = new CESType_DataFilterCondItem()
                            {
                                Logic = "and",
                                BaseType = fld.BaseType,
                                FName = fld.RealName,
                                op = "=",
                                v = oFirstRs.get_fields(key,"").ToString()
                            };
                            filter_joinKeys.CondList.Add(condFld);
                        }
                        sTmp = RulePubFunc.Filter2WhereClause(dba, filter_joinKeys);
                        lTmp.Add(string.Format("({0})", sTmp));
                        oFirstRs.MoveNext();
                    }
                    oFirstRs.MoveFirst();//非常重要；因为上述一行和数据库字段的对应是相关的，所以只对数据的指针前进行了操作。但后续的循环还需要读主表中的数据做为子表的提取条件。
                    where = string.Join(" or ", lTmp);
                }
                //order
                order = "";
                if (dSort.ContainsKey(oSub.DtName))
                {
                    order = string.Join(",", dSort[oSub.DtName].Select(t => string.Format("{0} {1}",
                        SqlHelper.AddSquareBrackets(oSub.Flds.FirstOrDefault(f => f.FldName == t.Key).RealName,dba.DBMSType), t.Value)));
                }
                total1 = 0;
                // oSub.IsDistinct decides whether this sub-table query is DISTINCT.
                sSql = SqlHelper.MakeSql(which, from, where, order, false, oSub.IsDistinct, 0, 0, DBMSTypes.eNone);
                // Sub-tables are read unpaged. With no join keys, where stays empty and every row
                // of the table is returned.
                rvDicRs.Add(oSub.DtName, SqlHelper.getPageData(dba, sSql, 0, 0, ref total1,st.dbMajorVersion));
            }
            return rvDicRs;
        }
        catch (Exception err)
        {
            SetErr(err);
            // null is the failure signal. The error is available from the base class.
            return null;
        }
    }
}
