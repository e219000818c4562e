/*
 * These members of the partial class cESM prepare rule data in a local SQLite store and remove or
 * stop cases. ReplaceApiBody substitutes a web API body literal into a rule spec and runs the
 * query on the server. It caches the rows in the local table "t_"+ruleId through
 * _URuleApply_NewCase_Rs2LocalDB, then copies matching values back into local apiTn tables for one
 * kk. _URuleApply_WebApi_makeData and _URuleApply_newCase_makeData share one pattern: they group
 * source rows under generated kk keys, register an InnerType_NewForm per key in the shared
 * hNewForm, and insert the needed columns into apiTn or Tn tables. StopProc, DeleteProc and
 * CaseDelete wrap their work in BeginTrans/CommitTrans/EndTrans, and commit the picture-deletion
 * work of m_oESPic only after the main commit succeeds. Cached state such as m_hURules,
 * m_hRuleTabs and m_oDelStatus is cleared by _InitVariables, _InitAboutRuleNewCase and
 * _BeginTransOfDelRc before top-level calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using NPOI.HSSF.Util;
using Microsoft.VisualBasic.FileIO;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Diagnostics.Metrics;
using Newtonsoft.Json;
using DorveLor;
using System.Text.Encodings.Web;

    public partial class cESM : BaseDBOperator
    {
        #region 宏观
        // 替换partten中型如下的串(支持webApiApiF)：apiT0 =xxx'+replace(expr,'##mvarWebApiBody##','body')+' and apiT1.apiF1 = aa and apiT0.apiF2=apiT1.apiF3 and kk = 'kk'
        /// <summary>  
        /// 替换apiTn.apiF=表达式  
        /// </summary>  
        /// <param name="spec"></param>
        /// <param name="distinct"></param>  
        private bool ReplaceApiBody(string spec, bool distinct, string body, string kk, ESRuleApi_FillManner fillManner, Enum_DataIn iDataIn, string ruleId)  //!替换apiTn.apiF= 表达式
        {
            // resultOk becomes true only when at least one local apiTn table is updated, and it is
            // the method's return value.
            bool resultOk = false;
            try
            {
                // With an empty body there is nothing to substitute, so the method returns false
                // without running any query.
                if (string.IsNullOrEmpty(body)) return resultOk;
                // apiT maps "apiT{n}" to a comma list of "F{m}" fields whose request expression
                // uses the web API body variable; apiT1 holds the same kind of list for request
                // fields that do not use it.
                Dictionary<string, string> apiT = new Dictionary<string, string>();
                Dictionary<string, string> apiT1 = new Dictionary<string, string>(); ;
                // Only request-type rows are collected. Example: a row with table id 2, field id 5
                // and the body variable in Expr gives apiT["apiT2"]="F5"; a second such row with
                // field 7 extends it to "F5,F7".
                foreach (CESType_RuleFillApi_Req req in fillManner)
                {
                    if (req.TabType == CESEnum_WebApiTabType.eWebApiTabTypeRequest)
                    {
                        string api;
                        api = $"apiT{req.WebApiApiTIdDest}";
                        if (req.Expr.Contains(RulePubFunc.cst_SysVar_WebApiBody))
                        {
                            if (apiT.ContainsKey(api))
                            {
                                string apiFs;
                                apiFs = apiT[api];
                                Pubfunc.f_appItemToList($"F{req.WebApiApiFIdDest}", ref apiFs, ",");
                                apiT[api] = apiFs;
                            }
                            else
                            {
                                apiT.Add(api, $"F{req.WebApiApiFIdDest}");
                            }
                        }
                        else
                        {
                            if (apiT1.ContainsKey(api))
                            {
                                string apiFs;
                                apiFs = apiT1[api];
                                Pubfunc.f_appItemToList($"F{req.WebApiApiFIdDest}", ref apiFs, ",");
                                apiT1[api] = apiFs;
                            }
                            else
                            {
                                apiT1.Add(api, $"F{req.WebApiApiFIdDest}");
                            }
                        }
                    }
                }
                // If no field depends on the body, no query is run and false is returned.
                if (apiT.Count == 0) return resultOk;
                // Double quotes and angle brackets become XML entities, and single quotes are
                // doubled, so the body can sit inside a single-quoted SQL literal. For example,
                // a'<b> becomes 'a''&lt;b&gt;'.
                body = body.Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "''");
                // On SQL Server the literal gets an N prefix so the body is treated as Unicode
                // text; other DBMS types get a plain quoted literal.
                spec = spec.Replace(cRuleBase.cst_SysVar_WebApiBody, $"{(m_oDba.DBMSType == CLDBCommon.DBMSTypes.dbmsSQLServer ? "N" : "")}'{body}'");
                IESRecordset rs = null;
                string sql = "";
                cESParams p = new cESParams();
                // parseSpec_ turns the spec into SQL text plus parameters; it is told whether the
                // data source is not the local DB and whether to apply distinct.
                m_oRuleAgent.parseSpec_(spec, ref sql, ref p, false, iDataIn != Enum_DataIn.eDataInLocalDB, distinct, m_oDba, Enum_RuleType.eRuleQry);
                sql = SqlHelper.MakeSql(sql, p, m_oConnState.dbmsType);
                // The query runs on the server connection m_oDba, while every later statement in
                // this method uses the local connection m_oDba2Local.
                rs = m_oDba.CommitQuery(sql);
                //缓存api返回数据
                using (rs)
                {
                    // _URuleApply_NewCase_Rs2LocalDB deletes the old rows of t_{ruleId} before
                    // loading, so the cache holds only this response.
                    _URuleApply_NewCase_Rs2LocalDB("t_" + ruleId, rs);
                }
                // kk is quote-doubled here because it is formatted straight into sql1 and sql3.
                string kkLiteral = kk?.Replace("'", "''");
                string sql1 = "select {0} from {1} where kk='{2}'";
                string sql2 = "select {0} from {1} where {2}";
                string where2 = "";
                IESRecordset rs2 = null;
                string setf = "";
                string sql3 = "update {0} set {1} where kk='{2}'";
                //title不存在response中就不用比对了因为此kk下没有任何数据
                foreach (string api in apiT.Keys)
                {
                    // A table with body-dependent fields but no other request fields has no lookup
                    // key, so it is skipped.
                    if (apiT1.ContainsKey(api))
                    {
                        // Example: apiT1["apiT2"]="F3" yields "select F3 from apiT2 where kk='…'",
                        // which reads the key values already stored for this kk.
                        sql = string.Format(sql1, apiT1[api], api, kkLiteral);
                        rs = m_oDba2Local.ExecQuery(sql);
                        if (!rs.eof)
                        {
                            using (rs)
                            {
                                where2 = "";
                                p = new cESParams();
                                // Only the current (first) row of rs is read; its fields become a
                                // parameterised filter such as "F3=? and F4=?" with values in the
                                // same order.
                                for (int i = 0; i < rs.fieldCount; i++)
                                {
                                    Pubfunc.f_appItemToList($"{rs.get_fieldName(i)}=?", ref where2, " and ");
                                    DBHelper.SetColObject(ref p, rs.get_fieldName(i), rs.get_fields(i), rs.get_fieldType(i));
                                }
                                // The body-dependent fields are looked up in the cached response
                                // table t_{ruleId} using that filter.
                                sql = string.Format(sql2, apiT[api], "t_" + ruleId, where2);
                                rs2 = m_oDba2Local.ExecQuery(sql, p);
                                // When the cached response has no matching row, this apiTn table
                                // is left unchanged.
                                if (rs2.eof) continue;
                                using (rs2)
                                {
                                    setf = "";
                                    p = new cESParams();
                                    // The set list is built from the first matching response row
                                    // only; it is joined without an explicit separator argument.
                                    for (int i = 0; i < rs2.fieldCount; i++)
                                    {
                                        Pubfunc.f_appItemToList($"{rs2.get_fieldName(i)}=?", ref setf);
                                        DBHelper.SetColObject(ref p, rs2.get_fieldName(i), rs2.get_fields(i), rs2.get_fieldType(i));
                                    }
                                    // Every row of apiTn carrying this kk receives the response
                                    // values.
                                    sql = string.Format(sql3, api, setf, kkLiteral);
                                    m_oDba2Local.ExecSql(ref sql, p);
                                    resultOk = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is passed on to ThrowError with its message text only.
                ThrowError(ex.Message);
            }
            return resultOk;
        }
        /// <summary>
        /// Groups the rows of sourceTabName by their request-field values and assigns each group a
        /// generated kk. It adds one InnerType_NewForm per new key to hNewForm, then copies each
        /// target table's fields into the matching apiTn table.
        /// </summary>
        private void _URuleApply_WebApi_makeData(ESRuleApi_FillManner fillManner, string sourceTabName, ref Dictionary<string, InnerType_NewForm> hNewForm, BOTable tSource, bool distinctFromSelf, ESWebApi webApi)
        {
            string rn;
            string api;
            string whr = "";
            bool simpleOnly = true;
            string fs;
            //主机表的每个字段要赋值给哪个api的fieldlink中
            Dictionary<int, string> ht_Fields = new Dictionary<int, string>();
            foreach (CESType_RuleFillApi_Req req in fillManner)
            {
                rn = $"F{req.WebApiApiFIdDest}";
                if (req.TabType == CESEnum_WebApiTabType.eWebApiTabTypeRequest)
                {
                    // whr compares request fields between two rows, with null treated as an empty
                    // string, so rows holding equal values fall into the same group.
                    Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", rn), ref whr, " and ");
                }
                else
                {
                    // A single non-request field makes simpleOnly false, which selects the
                    // min(_ROWID_) grouping below.
                    simpleOnly = false;
                }
                if (ht_Fields.ContainsKey(req.WebApiApiTIdDest))
                {
                    fs = ht_Fields[req.WebApiApiTIdDest];
                    Pubfunc.f_appItemToList(rn, ref fs, ",");
                    ht_Fields[req.WebApiApiTIdDest] = fs;
                }
                else
                {
                    if (req.TabType == CESEnum_WebApiTabType.eWebApiTabTypeRequest)
                        fs = "kk,1 as rn," + rn;
                    else
                        fs = "kk,0 as rn," + rn;
                    ht_Fields.Add(req.WebApiApiTIdDest, fs);

                }
            }

            Dictionary<string, string> hT = new Dictionary<string, string>();
            string kk = "";
            string kk1 = ""; ;
            InnerType_NewForm row = null;
            int iK = 0;
            // Three grouping modes follow. With no request fields, every row gets one shared
            // random key. When every field is a request field, each row's kk is its own _ROWID_.
            // Otherwise kk is the smallest _ROWID_ among rows whose request fields are equal.
            if (string.IsNullOrEmpty(whr))
            {
                kk1 = Pubfunc.GetRndName() + iK.ToString();
                kk = "update " + sourceTabName + " set kk='" + kk1 + "'";
                m_oDba2Local.ExecSql(ref kk);
                hT.Add("1", kk1); 
            }
            else if (simpleOnly)
            {
                kk = "update @t set kk=_ROWID_";
                kk = kk.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref kk);
            }
            else
            {
                kk = "update @t set kk=(select min(_ROWID_) from @t s1 where " + whr + ")";
                kk = kk.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref kk);
            }
            kk = "select kk as a,_ROWID_ as b";
            kk = kk + " from " + sourceTabName;
            // Column a is the group value and b the rowid. The first row of each group creates a
            // key made of a random name plus a counter, and later rows of that group reuse it.
            // Example: group values 1,1,3 give keys X1, X1, Y2.
            IESRecordset rs = m_oDba2Local.ExecQuery(kk);
            using (rs)
            {
                while (!rs.eof)
                {
                    string rowId = rs.get_fieldsText(0);
                    if (hT.ContainsKey(rowId))
                    {
                        kk1 = hT[rowId];
                        // hNewForm arrives by ref and may already hold entries, so an entry is
                        // added only when absent.
                        if (!hNewForm.ContainsKey(kk1))
                        {
                            row = new InnerType_NewForm();
                            row.kk = kk1;
                            hNewForm.Add(kk1, row);
                        }
                    }
                    else
                    {
                        iK++;
                        kk1 = Pubfunc.GetRndName() + iK.ToString();
                        hT.Add(rowId, kk1);
                        row = new InnerType_NewForm();
                        row.kk = kk1;
                        hNewForm.Add(kk1, row);
                    }
                    // Each row's kk is overwritten with its generated key so that the inserts
                    // below carry it into the apiTn tables.
                    kk = "update " + sourceTabName + " set kk='" + kk1 + "' where rowid=" + rs.get_fieldsInt(1);
                    m_oDba2Local.ExecSql(ref kk);
                    rs.MoveNext();
                }
            }
            #region !update需要的字段值
            foreach (int i in ht_Fields.Keys)
            {
                api = ht_Fields[i];
                // Stripping "1 as" and "0 as" turns the select list into the insert column list.
                // Example: "kk,1 as rn,F4" becomes "kk, rn,F4".
                api = api.Replace("1 as", "");
                api = api.Replace("0 as", "");
                kk = "insert into apiT" + i.ToString() + "(" + api + ")";
                // Request tables other than the master table copy rows with distinct only when
                // distinctFromSelf is set; all other tables always use distinct. Ordering by rcId,
                // then _ROWID_, keeps the source row order.
                if (webApi.RequestTabs != null && webApi.RequestTabs.ContainsId(i) && webApi.RequestTabs.ItemById(i).TabType != Enum_WrapperTabType.masterTable)
                    kk = kk + " select " + (distinctFromSelf ? "distinct " : "") + ht_Fields[i] + " from " + sourceTabName + " order by rcId, _ROWID_";
                else
                    kk = kk + " select distinct " + ht_Fields[i] + " from " + sourceTabName + " order by rcId, _ROWID_";
                m_oDba2Local.ExecSql(ref kk);
            }
            #endregion
        }
        // 从图片表中查找文件md5
        private string GetFileMD5(string kk, string no)
        {
            // Looks up the stored path of picture no under kk and returns the MD5 of that file.
            // When there is no row, or anything throws, it returns no itself.
            try
            {
                // 从图片表中查找文件地址
                string sql = $"select path from case_pic where kk='{kk?.Replace("'", "''")}' and name='{no?.Replace("'", "''")}' limit 1";
                IESRecordset rs = m_oDba2Local.ExecQuery(sql);
                using (rs)
                {
                    return rs.eof ? no : Pubfunc.MD5_File(rs.get_fieldsText(0));
                }
            }
            catch { return no; }
        }
        // 处理“填字段”时有编辑过图片的情况
        private void _URuleApply_UpdatePicOrLinkWithManual(CESEnum_PicOrLink picOrLink, string fromNo, ref string no,
            string rtId, string rcId, string kk, string newKK, int sh, int rtfId, int r, int c, bool isNewCase = false,
            string PreRcId = "")
        {
            // Without a caller-supplied key, a scratch key is made from a random name plus four
            // characters of a random number.
            if (string.IsNullOrEmpty(newKK))
            {
                newKK = Pubfunc.GetRndName() + new Random().Next().ToString().Substring(0, 4);
            }
            string sql = "";
            string safeFromNo = fromNo?.Replace("'", "''");
            string kkLiteral = kk?.Replace("'", "''");
            string newKKLiteral = newKK.Replace("'", "''");
            if (picOrLink == CESEnum_PicOrLink.ePic)
            {
                // no receives a fresh system picture id, which the caller sees through the ref
                // parameter.
                no = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo);
                // Copies the source picture row under newKK with the new id and the new sheet,
                // row, column and field position.
                sql = $"insert into case_pic (kk,no,state,name,type,path,rtfId,sh,r,c,w,h)" +
                    $" select '{newKKLiteral}','{no}',state,name,type,path,{rtfId},{sh},{r},{c},w,h from case_pic where kk='{kkLiteral}' and name='{safeFromNo}'";
            }
            else if (picOrLink == CESEnum_PicOrLink.eLink)
            {
                no = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLinkNo);
                // A link is matched by its name, fileName or display text.
                sql = $"insert into case_link (kk,no,state,name,type,path,rtfId,sh,r,c,display,fileName,rn,cn)" +
                    $" select '{newKKLiteral}','{no}',state,name,type,path,{rtfId},{sh},{r},{c},display,fileName,rn,cn from case_link where kk='{kkLiteral}' and (name='{safeFromNo}' or fileName = '{safeFromNo}' or display='{safeFromNo}')";
            }
            // Appended to whichever select was built, so only rows with a path are copied, and at
            // most one.
            sql += " and path is not null limit 1";
            cESParams p = new cESParams();
            m_oDba2Local.ExecSql(ref sql, p);
            // The insert is committed before the count query that follows.
            m_oDba2Local.CommitTrans();

            string tbName = (picOrLink == CESEnum_PicOrLink.ePic) ? "case_pic" : "case_link";
            sql = $"select count(*) from {tbName} where kk='{newKKLiteral}'";
            IESRecordset listRs = m_oDba2Local.ExecQuery(sql, p);
            using (listRs)
            {
                // If nothing was copied, CopyFileTo_ copies from fromNo; otherwise SaveIntoDB_
                // stores the rows held under newKK.
                if (listRs.get_fieldsInt(0) == 0)
                {
                    m_oESPic.CopyFileTo_(picOrLink, ref no, fromNo, rtId, PreRcId, kk, false,
                        rcId, sh, rtfId, r, c, 1);
                }
                else
                {
                    Dictionary<string, string> rcIdsWithRowNum = new Dictionary<string, string>();
                    m_oESPic.SaveIntoDB_(picOrLink, newKK, rtId, rcId, "*", _Case_GetTabs_(rtId), ref rcIdsWithRowNum, true, false, false);
                }
            }
            // The rows under newKK are removed afterwards, so newKK serves only as a scratch key.
            sql = $"delete from {tbName} where kk='{newKKLiteral}'";
            m_oDba2Local.ExecSql(ref sql, p);
            m_oDba2Local.CommitTrans();
        }
        // 得到字段在表中的行列
        private void _getRowAndColumnWithRtFld(CESEnum_TabStyle style, ESRtField rtf, int rn, int cn, ref int r, ref int c)
        {
            // Rf/Cf is the field's anchor cell and rn/cn are 1-based offsets. Example: byRow with
            // Rf=5, rn=3 gives r=7; byCol with Cf=2, rn=3 gives c=4. For cross, HeadMark 0 offsets
            // both, 1 only the row, and 2 only the column. Any other HeadMark or style leaves r
            // and c unchanged.
            switch (style)
            {
                case CESEnum_TabStyle.simple:
                    r = rtf.Rf;
                    c = rtf.Cf;
                    break;
                case CESEnum_TabStyle.byRow:
                    r = rtf.Rf + rn - 1;
                    c = rtf.Cf;
                    break;
                case CESEnum_TabStyle.byCol:
                    r = rtf.Rf;
                    c = rtf.Cf + rn - 1;
                    break;
                case CESEnum_TabStyle.cross:
                    switch (rtf.HeadMark)
                    {
                        case 0:
                            r = rtf.Rf + rn - 1;
                            c = rtf.Cf + cn - 1;
                            break;
                        case 1:
                            r = rtf.Rf + rn - 1;
                            c = rtf.Cf;
                            break;
                        case 2:
                            r = rtf.Rf;
                            c = rtf.Cf + cn - 1;
                            break;
                    }
                    break;

            }
        }
        #endregion

        #region 流转相关函数
        // 在本地表中创建表结构，返回创建好的临时表对象
        internal BOTable _URuleApply_NewCase_Rs2LocalDB(string tableName, IESRecordset rs)
        {
            BOTable t = null;
            // Each table name is created once, with kk and RcId columns added to the recordset's
            // structure. It is then cached in m_hRuleTabs until _InitAboutRuleNewCase clears it.
            if (!m_hRuleTabs.ContainsKey(tableName))
            {
                t = m_oSqliteDB._getTableDefFromRs(tableName, rs);
                t.JoinTrans(m_oDba2Local);
                t.AddField("kk", ESDataTypes.ESString);
                t.AddField("RcId", ESDataTypes.ESInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, true, true, true, "", false, false, false);
                if (!t.Create())
                {
                    // A failed create throws with the table's own error description.
                    throw new ESProgException(t.ErrDescription);
                }
                m_hRuleTabs.Add(tableName, t);
            }
            else
            {
                t = m_hRuleTabs[tableName];
            }
            // Existing rows are always deleted first, so the table holds only the rows of this
            // recordset.
            t.Delete();
            // An empty recordset leaves an empty table, but its definition is still returned.
            if (!rs.eof)
            {
                LocalDB.RsToLocalDB(rs, tableName, m_oDba2Local);
            }
            return t;
        }

        // 若使用操作员,此时填入制单人信息
        private void _URuleApply_newCase_makeData(cRuleNewCase r, string sourceTabName, int userId, ref Dictionary<string, InnerType_NewForm> hNewForm, BOTable tSource)
        {
            string rn;
            string whr = "";
            bool simpleOnly = true;
            string fs;
            // The filler id column is _fillerid when the source table has it, otherwise fillerid.
            string fillerIdField = "_fillerid";
            if (!tSource.Flds.ContainsKey("_fillerid"))
                fillerIdField = "fillerid";
            //主机表的每个字段要赋值给哪个表的fieldlink中
            Dictionary<int, string> ht_Fields = new Dictionary<int, string>();
            // Same grouping pattern as the web API variant, but keyed by table id RttId;
            // simple-style fields play the role of request fields.
            foreach (CESType_URuleFillRt req in r.FillManner)
            {
                rn = $"F{req.RtfIdDest}";
                if (req.Style == CESEnum_TabStyle.simple) // 用于新案之间作为标记，若无则一行一次新建新案
                {
                    Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", rn), ref whr, " and ");
                }
                else
                {
                    simpleOnly = false;
                }
                if (ht_Fields.ContainsKey(req.RttId))
                {
                    fs = ht_Fields[req.RttId];
                    Pubfunc.f_appItemToList(rn, ref fs, ",");
                    ht_Fields[req.RttId] = fs;
                }
                else
                {
                    if (req.Style == CESEnum_TabStyle.simple)
                        fs = "kk,1 as rn," + rn;
                    else
                        fs = "kk,0 as rn," + rn;
                    ht_Fields.Add(req.RttId, fs);
                }
            }

            // 遍历所有流程表
            foreach (ESRtTable t in m_oTabs)
            {
                // Every simple-style process table that no fill row targets still gets "kk,1 as
                // rn", so a key-only row is inserted for it.
                if (t.Style == CESEnum_TabStyle.simple && !ht_Fields.ContainsKey(t.Id) && !ht_Fields.ContainsKey(t.Id))
                    ht_Fields.Add(t.Id, "kk,1 as rn");
            }

            //若填写人类型为指定机器，则判断办理人id和name同计算基础，否则只判断办理人
            bool ifUseifNew = r.FillerType == 1 && r.FillerRtfId != 0;
            if (!simpleOnly && ifUseifNew)//因为直接将总的xml赋值给rtfId字段,因此只区分id就行
            {
                Pubfunc.f_appItemToList("ifnull(s1.@f,'')=ifnull(@t.@f,'')".Replace("@f", "_fillername"), ref whr, " and ");
            }

            Dictionary<string, string> hT = new Dictionary<string, string>();
            string kk = "";
            string kk1 = "";
            InnerType_NewForm row = null;
            int iK = 0;
            if (string.IsNullOrEmpty(whr))
            {
                kk1 = Pubfunc.GetRndName() + iK.ToString();
                kk = "update " + sourceTabName + " set kk='" + kk1 + "'";
                m_oDba2Local.ExecSql(ref kk);
                hT.Add("1", kk1); // 若用手工指定填人则会新建新案，因为制单人为空，此时给以固定标志，
            }
            else if (simpleOnly)
            {
                kk = "update @t set kk=_ROWID_";
                kk = kk.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref kk);
            }
            else
            {
                kk = "update @t set kk=(select min(_ROWID_) from @t s1 where " + whr + ")";
                kk = kk.Replace("@t", sourceTabName);
                m_oDba2Local.ExecSql(ref kk);
            }
            kk = "select kk as a,_ROWID_ as b";
            // When the filler comes from the data, its name (c) and id (d) are read along with
            // each row.
            if (ifUseifNew)
            {
                kk += ",_fillername as c";
                kk = kk + "," + fillerIdField + " as d";
            }
            kk = kk + " from " + sourceTabName;
            IESRecordset rs = m_oDba2Local.ExecQuery(kk);
            using (rs)
            {
                while (!rs.eof)
                {
                    string rowId = rs.get_fieldsText(0);
                    if (hT.ContainsKey(rowId))
                    {
                        kk1 = hT[rowId];
                        if (!hNewForm.ContainsKey(kk1))
                        {
                            row = new InnerType_NewForm();
                            row.kk = kk1;
                            if (ifUseifNew)
                            {
                                hNewForm[kk1].fillerId = rs.get_fieldsInt(3); // 从_fillerid读取
                                hNewForm[kk1].fillName = rs.get_fieldsText(2); // 如果不是mvarDefault表示用selected，此时直接用name并获取id赋值成rtfId； 否则直接对rtfId赋值，会在后面htGlobalRtfFields中获取name
                            }
                            else
                            {
                                hNewForm[kk1].fillerId = userId;
                            }
                            hNewForm.Add(kk1, row);
                        }
                    }
                    else
                    {
                        iK++;
                        kk1 = Pubfunc.GetRndName() + iK.ToString();
                        hT.Add(rowId, kk1);
                        row = new InnerType_NewForm();
                        row.kk = kk1;
                        // The filler id and name come from the row when ifUseifNew is true;
                        // otherwise every new form gets userId.
                        if (ifUseifNew)
                        {
                            row.fillerId = rs.get_fieldsInt(3);
                            row.fillName = rs.get_fieldsText(2);
                        }
                        else
                        {
                            row.fillerId = userId;
                        }
                        hNewForm.Add(kk1, row);
                    }
                    kk = "update " + sourceTabName + " set kk='" + kk1 + "' where rowid=" + rs.get_fieldsInt(1);
                    m_oDba2Local.ExecSql(ref kk);
                    rs.MoveNext();
                }
            }
            #region update需要的字段值
            foreach (int i in ht_Fields.Keys)
            {
                rn = ht_Fields[i];
                rn = rn.Replace("1 as", "");
                rn = rn.Replace("0 as", "");
                // The insert targets the process table Tn for table id n.
                kk = "insert into T" + i.ToString() + "(" + rn + ")";
                // Non-simple tables honour r.DistinctFromSelf; simple tables and ids not found in
                // m_oTabs always use distinct.
                if (m_oTabs.ContainsId(i) && m_oTabs.ItemById(i).Style != CESEnum_TabStyle.simple)
                    kk = kk + " select " + (r.DistinctFromSelf ? "distinct " : "") + ht_Fields[i] + " from " + sourceTabName + " order by rcId, _ROWID_";
                else
                    kk = kk + " select distinct " + ht_Fields[i] + " from " + sourceTabName + " order by rcId, _ROWID_";
                m_oDba2Local.ExecSql(ref kk);
            }
            #endregion
        }
        #endregion
        #region 流转/回退/撤销 相关函数
        public bool StopProc(string rcIds)
        {
            // rcIds is replaced by the expanded list from _GetTrans2RcIds, while the sync queue
            // entries use the caller's original ids kept in _oldRcIds.
            string _oldRcIds = rcIds;
            // 获得翻新案的所有案子
            cWorkItemRepo _oWiRepo = new cWorkItemRepo();
            _oWiRepo.JoinTrans(this);
            _oWiRepo._GetTrans2RcIds(rcIds, ref rcIds);

            bool b = false;
            ClearErr();
            try
            {

                // BeginTrans records in b whether a transaction was opened, and EndTrans(b) in
                // finally relies on that flag.
                BeginTrans(ref b);
                string msg = "";
                // A repository failure is raised through ThrowError and caught below, so the
                // method returns false.
                if (!(m_oPiRepo.StopProc(rcIds, ref msg)))
                {
                    ThrowError(m_oPiRepo.ErrInfo);
                }
                foreach (string rcId in _oldRcIds.Split(','))
                {
                    InsertSyncQueue(CESEnum_SyncQueueOp.StopProc, st.db, "", rcId, "", "", "", false, 0, "");
                }
                string title = "";
                string s2 = "";
                title = GetErrMsg(35549);
                // The log detail is the title from message 35549 followed by the message returned
                // by m_oPiRepo.StopProc.
                s2 = title + ":" + msg;
                DBHelper.LogAction(m_oDba, m_oConnState, title, s2, "", "", "", CESEnum_LogType.UserOperation);
                bool r = CommitTrans(ref b);
                if (r)
                {
                    // The notification is sent only after a successful commit.
                    NotifyFW("", msg, msg);
                }
                return r;
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.StopProc: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;

            }
            finally
            {
                EndTrans(b);
            }
        }
        // inTrans 指示是否在另一个事务内部,如果不是而自己开启,则此时会在方法内重新创建图片操作类,
        //否则方法不会清除图片操作的数据与状态，应由调用者自身进行处理
        /// <summary>
        /// 注意要用所有平行案的id组集，否则delWiIds只能取一个平行子案的被删除的工作项
        /// </summary>
        /// <param name="rcId"></param>
        /// <param name="delWiIds"></param>
        /// <param name="saveResult"></param>
        /// <param name="inTrans"></param>
        /// <param name="ruleName"></param>
        /// <returns></returns>
        public bool DeleteProc(string rcId, ref string delWiIds, ref cSaveResult saveResult,
            bool inTrans = false, string ruleName = "")
        {
            // _orcid keeps the caller's ids for the sync queue, while rcId is expanded with trans
            // and parallel case ids.
            string _orcid = rcId;
            // 获得翻新案的所有案子
            cWorkItemRepo _oWiRepo = new cWorkItemRepo();
            _oWiRepo.JoinTrans(this);
            _oWiRepo._GetTrans2RcIds(rcId, ref rcId);
            _oWiRepo._GetParalleRcIds(rcId, ref rcId);
            // Outside a caller transaction, this method starts the picture-deletion transaction
            // and clears cached state itself; inside one, the caller is responsible for both.
            if (!inTrans)
            {
                _BeginTransOfDelRc();
            }
            bool success = false;
            ClearErr();
            if (!inTrans)
            {
                _InitVariables();//清除通知
                _InitAboutRuleNewCase();
            }
            try
            {
                BeginTrans(ref success);
                string[] rcIds = rcId.Split(',');
                // Cases are processed from the last id to the first, and each call adds its
                // deleted work item ids to delWiIds.
                for (int i = rcIds.Length - 1; i >= 0; i--)
                {
                    _DeleteProcOn1Rc(rcIds[i], ref delWiIds, ref saveResult);
                }
                // Short messages and mail tied to every deleted work item are removed in the same
                // transaction.
                _DelSmAndMail(delWiIds, m_oDba);
                cRepCaseRepo repcaseRepo = new cRepCaseRepo();
                repcaseRepo.JoinTrans(this);
                Dictionary<string, string> descs = repcaseRepo.GetRcDesc(rcId);
                string wiId = "";
                string rtId = "";
                foreach (var item in descs)
                {
                    // Keys have the form "rtId_wiId". Example: "12_345" gives rtId 12 and wiId
                    // 345.
                    rtId = item.Key.Split('_')[0];
                    wiId = item.Key.Split('_')[1];
                    DBHelper.LogAction(m_oDba, m_oConnState, ResourceExternal.Name(53134) +
                        (string.IsNullOrEmpty(ruleName) ? "" : string.Format("({0})", ResourceExternal.ErrMsg(53142, ruleName))),
                        ResourceExternal.Name(53134) + ":" + item.Value, wiId, rtId, "", CESEnum_LogType.UserOperation);
                }
                // Inside a caller transaction the method returns before the sync queue, locking,
                // file collection and commit, leaving those to the caller.
                if (inTrans) return true;
                InsertSyncQueue(CESEnum_SyncQueueOp.DelProc, st.db, "", _orcid, "", "", "", false, 0, "");
                _URule_setLock(m_hURules);
                m_oESPic.GetFilesWaitingDel_(rcId, false);
                // Picture saves and file deletions are committed only after the database commit
                // succeeds.
                bool b = CommitTrans(ref success);
                if (b)
                {
                    m_oESPic.TransSave();
                    m_oESPic.CommitTransOfDel_();
                    cIMA.SendMsgNotify(st, CESEnum_IMesop.esopDelWi);
                    if (needNotifyFW())
                    {
                        NotifyFW("", delWiIds);
                    }
                }
                return b;
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.DeleteProc: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(success);
            }
        }

        /// <summary>
        /// 当前的设计是：成功后可以到下一步，（可用回退来删除），当跳到下一步骤后，
        /// 不可删当前工作项，可删下一步后对应的工作项（即下一步以后的流程也被删除）。
        /// 这样设计，可以避免意外发生，并保留多个备选的流转路径。
        /// 删除流程，检测某个流程中的最下游（但未完成）的子项目，包括以最下游项目者为起点
        /// 构成的支流，然后就删除这个支流的所有工作项。
        /// 
        /// 处理平行子案：若排除手工指定流向时，到达此平行子案时相当于没有BeginProc，del相应trans表，退回上一工作项并修改其为status,state,first
        /// 若考虑手工指定流向时，首先del相应trans表，退回上一工作项并修改其为status,state,first待minor Casetabs会从手工指定的流向中读取工作项状态
        /// </summary>
        /// <param name="rcId"></param>
        /// <param name="delWiIds"></param>
        private void _DeleteProcOn1Rc(string rcId, ref string delWiIds, ref cSaveResult saveResult)
        {
            string rtId = "";
            cWorkItemRepo _oWiRepo = new cWorkItemRepo();
            _oWiRepo.JoinTrans(this);
            cWorkItems wis = new cWorkItems();
            // Collects the downstream work items of the case and sets rtId.
            _oWiRepo._GetAllNext(rcId, ref rtId, ref wis);
            // A case with no such items has nothing to delete.
            if (wis.Count == 0)
                return;
            ESRtTables tabs = _Case_GetTabs_(rtId);
            cWorkItem wi = null;

            // A single unfinished first work item is deleted directly, without any undo step.
            if (wis.Count == 1)
            {
                wi = wis.Item(0);
                if (wi.State != CESEnum_wiState.wiState_Com
                    && wi.First > 0)
                {
                    _DeleteFirstWiOfRc(wi, ref delWiIds);
                    return;
                }
            }
            // 把要删除的案转为 wiId数组
            string wiIds = "";
            // The ids are gathered so they can be walked in the order of wis.
            for (int i = 0; i < wis.Count; i++)
            {
                Pubfunc.f_appItemToList(wis.Item(i).WiId, ref wiIds);
            }
            string[] wia = wiIds.Split(',');
            wi = null;
            string temp = "";
            for (int i = 0; i < wia.Length; i++)
            {
                // Ids already in delWiIds were handled earlier and are skipped.
                if (!Pubfunc.f_itemExists(wia[i], delWiIds))
                {
                    if (wis.ContainsKey(wia[i]))
                    {
                        wi = wis.Item(wia[i]);
                        // The last item, when it is a parallel work item, is undone if complete.
                        // If it is open or saved, error 35544 is raised; otherwise it is marked as
                        // a waiting first item and deleted.
                        if (wi.WiType == CESEnum_wiType.ParallelWi && i == wia.Length - 1)
                        {
                            //重建主表时需要处理平行子案
                            //回退流转表
                            if (wi.State == CESEnum_wiState.wiState_Com)
                            {
                                _Undo(wi.WiId, ref delWiIds, ref temp, ref wis, ref saveResult, true);
                            }
                            else if (wi.State == CESEnum_wiState.wiState_Open
                                || wi.State1 == CESEnum_wiState1.wiState_Save) //如果是保存类型的工作项，那么编辑状态中的任何修改将不会生效
                            {
                                ThrowError(35544);
                            }
                            wi.First = 1;//!!!否则update时delwiid会报错,等同于可以继续执行这个平行子案
                            wi.State = CESEnum_wiState.wiState_Wait;
                            _DeleteFirstWiOfRc(wi, ref delWiIds);
                        }
                        else if (wi.State == CESEnum_wiState.wiState_Com)
                        {
                            _Undo(wi.WiId, ref delWiIds, ref temp, ref wis, ref saveResult, true);
                            if (wi.First != 0)
                            {
                                _DeleteFirstWiOfRc(wi, ref delWiIds);
                            }
                        }
                    }
                }
            }
        }

        // 在 del_Trans_Prt_New_Case之后进行处理，否则旁交线会加到删除集合中
        private bool _BeginTransOfDelRc()
        {
            // The caches are cleared only when the picture-deletion transaction actually starts.
            bool r = m_oESPic.BeginTransOfDel();
            if (r)
            {
                m_hURules.Clear();
                m_oDelStatus.Clear();
            }
            return r;
        }
        // 不变类的变量，不需在事务方法中每次都执行
        private void _InitVariables()
        {
            // Clears rule, table, user and field caches, the pending IM notification and the
            // deletion status between top-level operations.
            m_hURules.Clear();
            m_hTabs.Clear();
            m_oUsers.Clear();

            m_hRtfFlds.Clear();
            m_oPiRepo.ClearRtts();

            ClearNotifyImServer();
            m_oDelStatus.Clear();
            m_oPiRepo._TmpJointTask.Clear();
        }

        // 流转 等操作 中.会缓存规则的init 不需要在Commit之后操作
        private void _InitAboutRuleNewCase()
        {
            // 清除init的表.若遇到多个URule有安排性质的,要防止url1页面操作,url新建的temp表,url2的页面操作报错
            m_hRuleTabs.Clear();// 删除URule流转中根句规则保存的数据
            // Drops cached rule tables and new-case state so that temporary tables from one rule
            // cannot clash with a later one.
            m_hRuleNewCases.Clear();
            // 检查规则流转 key = 规则id +"_"+新的步骤名称， value =true/false
            m_hHasWorkflow.Clear();
            // 检查是否能够发起流转. key = 规则id +"_"+新的步骤id value = true/false
            m_hHasWorkflowSender.Clear();
        }

        private void ClearNotifyImServer()
        {
            // esopNone means no IM notification is pending.
            m_iNotifyImServer = CESEnum_IMesop.esopNone;
        }
        #endregion
        #region 删报相关函数
        /// <summary>
        /// 根据指定规则从服务器（或客户端）删除案件
        /// 加事务级别会提升DB稳定
        /// inTrans 指示是否在事务中执行 内部默认true
        /// ignoreLock 指示删除案件是否忽略锁定状态
        /// </summary>
        /// <param name="rcIds">根据rcId进行过滤</param>
        /// <param name="rtId">根据流程进行过滤</param>
        /// <param name="result">实现"删除案件" 引起的"新建文书"</param>
        public bool CaseDelete(string rcIds, string rtId, ref cSaveResult result,
            bool inTrans = false, string ruleName = "", bool ignoreLock = false, bool needDecrypt = true)
        {
            // An empty id list needs no work and counts as success.
            if (string.IsNullOrEmpty(rcIds)) return true;
            // Only a top-level call resets cached state and starts the picture-deletion
            // transaction.
            if (!inTrans)
            {
                _InitVariables();//初始化变量
                _InitAboutRuleNewCase();
                _BeginTransOfDelRc();//删除案件时额外事务操作

            }
            // The rules fetched next are those triggered on ReCase for this process; they run once
            // per deleted case.
            ESRtTables tabs = _Case_GetTabs_(rtId);
            ESRtTableRepo tabRepo = new ESRtTableRepo();
            // _GetURulesTobeExecute() --> _URule_setLock()结合，避免第二次获取对象id冲突
            cRules rules = _GetURulesTobeExecute(rtId, ((int)CESEnum_WebTrigger.ReCase).ToString(),
                (int)CESEnum_RuleQryTo.don_t_care);
            ESStdAutoIdRepo autoIdRepo = new ESStdAutoIdRepo();
            autoIdRepo.Connect(m_oConnState);
            string caseNo = "";
            bool l = false;
            bool lk = false;
            int t = 0;
            bool comFlag = false;
            bool filFlag = false;
            string title = "";
            string c = "";
            cRepCaseRepo repcaseRepo = new cRepCaseRepo();
            repcaseRepo.JoinTrans(this);
            bool success = false;
            ClearErr();
            try
            {
                BeginTrans(ref success);
                cSaveResult tResult = new cSaveResult();
                string[] rcIdList = rcIds.Split(',');
                string rcId = "";
                // Lock expressions are evaluated on a separate connection that is committed on its
                // own, so the lock changes stay even if the deletion later fails.
                IDBAccessor dba = DBHelper.CreateDba(m_oConnState);
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(dba);
                cTmp tmp = tmpRepo.GetOne(rtId);
                // Without the process template the method stops with the repository's error.
                if (tmp == null)
                {
                    ThrowError(tmpRepo.ErrInfo);
                }
                for(int i = 0; i < rcIdList.Length; i++)
                {
                    rcId = rcIdList[i];
                    // 锁定状态检验规则LockExpSpec 流转案件
                    if (tmp.IfLockByExp)
                    {
                        tmpRepo.SetLock_Rt(rtId, tmp.LockExpSpec, tmp.LockExpDependDate,
                            (int)Enum_TabLockIndex.eLockEdit, (int)Enum_LockOP.eAutoLock, rcId, "");
                    }
                    // 锁定状态检验规则LockDeleteExpSpec 删除
                    if (tmp.IfLockDeleteByExp)
                    {
                        tmpRepo.SetLock_Rt(rtId, tmp.LockDeleteExpSpec, tmp.LockDeleteExpDependDate,
                            (int)Enum_TabLockIndex.eLockDelete, (int)Enum_LockOP.eAutoLock, rcId, "");
                    }
                }
                if (!dba.CommitTrans())
                {
                    ThrowError(dba.errDescription);
                }
                // ps:服务器端不存在删翻新案现象，因此翻新案的删除在客户端触发，只有删整个送的行为（执行翻新规则，再删除） 
                for (int i = 0; i < rcIdList.Length; i++)
                {
                    rcId = rcIdList[i];
                    // Ids already in m_oDelStatus.DeletedRcIds are skipped, so a case listed twice
                    // or deleted earlier in the session is handled once.
                    if (Pubfunc.f_itemExists(rcId, m_oDelStatus.DeletedRcIds))
                    {
                        continue;
                    }
                    // 可能删的是从案
                    repcaseRepo.CheckState(rcId, ref c, ref c, ref comFlag, ref caseNo, ref title, ref filFlag, ref lk, ref l, ref t);
                    // Because | binds tighter than &&, this reads (!filFlag | l) && !ignoreLock:
                    // error 53109 is raised when either flag is set, unless locks are ignored.
                    if (!filFlag | l && !ignoreLock)
                    {
                        ThrowError(53109);
                    }
                    // A case with comFlag set always raises 24302 with its case number, even when
                    // ignoreLock is true.
                    if (comFlag)
                    {
                        ThrowError(24302, caseNo);
                    }
                    //若一个案件的删除在本次会话中已被操作过，则继续操作无需再返回
                    Pubfunc.f_appItemToList(rcId, ref m_oDelStatus.DeletedRcIds, ",");
                    // The ReCase rules run against this case; the last argument is true for every
                    // case after the first.
                    _URuleApply(ref tResult, rules, rtId, rcId, ref c, "", m_oOpUser.UserId,
                    0, "", false, !inTrans, Enum_DataIn.eDataInServerDB, "", i > 0);
                    Pubfunc.f_appItemToList(tResult.ReSaveRcIds, ref result.ReSaveRcIds, ",");//记录的是翻新案的保存是为了修改原始案的规则触发次数
                    //回滚by类获取的id
                    _URuleApply_doRollBack(rtId, rcId, 0, false, null, true);
                    repcaseRepo.Delete_(rcId);
                    foreach (ESRtTable t1 in tabs)
                    {
                        // Data is removed only from tables that have been created.
                        if (t1.Created) tabRepo.DeleteData_(t1, m_oDba, rcId, false);
                    }
                    // 位图删除(未必每张表都有，transid和smid)
                    if (!autoIdRepo.FreeUsed_(m_oDba, rcId, ""))
                    {
                        ThrowError(autoIdRepo.ErrInfo);
                    }
                    // When a rule triggered the deletion, its name is added to the log title.
                    if (string.IsNullOrEmpty(ruleName))
                    {
                        DBHelper.LogAction(m_oDba, m_oConnState, ResourceExternal.Name(53134),
                        ResourceExternal.Name(53134) + ":" + title, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    }
                    else
                    {
                        DBHelper.LogAction(m_oDba, m_oConnState, ResourceExternal.Name(53134) + string.Format("({0})", ResourceExternal.ErrMsg(53142, ruleName)),
                        ResourceExternal.Name(53134) + ": " + title, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    }
                    InsertSyncQueue(CESEnum_SyncQueueOp.Del, st.db, rtId, rcId, "", "", "", false, 0, "");
                }
                // Only a top-level call applies rule locks and collects the case files for
                // deletion.
                if (!inTrans)
                {
                    _URule_setLock(rules);
                    m_oESPic.GetFilesWaitingDel_(rcIds);
                }
                bool rt = CommitTrans(ref success);
                // Picture saves and file deletions follow a successful commit, and only at top
                // level.
                if (!inTrans)
                {
                    if (rt)
                    {
                        m_oESPic.TransSave();
                        m_oESPic.CommitTransOfDel_();
                    }
                }
                return rt;
            }
            catch (Exception ex)
            {
                SetErr(53104, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(success);
                if (!inTrans)
                {
                    // Runs in finally on every top-level call, whether the commit succeeded or the
                    // method failed.
                    m_oESPic.RollbackTransOfDel_();
                }
            }
        }
        #endregion
    }

