/*
 * Creates, checks, fills and reads a local SQLite store for offline use, one store per key from
 * Util.localDbKey. NewDB and InitLocalDB open the store and, for an assigned connection with a db
 * name, build the standard tables; InitLocalDB does this only while sqlite_master lists no table.
 * LocalDBIsInit reports whether the tables exist and whether any listed table holds rows for a kk.
 * RcXml2LocalDB walks a collected XML record inside one transaction and sends each table node by
 * style to writers for standard, detail and free-table data, with optional link and picture lists.
 * GetCboDatas, GetOpsHash and GetFormControlDatas read option lists and form-control settings back
 * for one kk.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using ESCore;
using System.Collections;
using EsWeb.Models;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// 离线数据处理
    /// </summary>
    public class localDB
    {
        #region 创建离线库

        /// <summary>
        /// Always runs the standard table creation when the connection is assigned and names a db,
        /// even if the tables already exist; any exception returns null, so callers must check for
        /// null.
        /// </summary>
        public static IDBAccessor NewDB(CESTypeConnState st)
        {

            try
            {
                // The same key opens the accessor and is passed to cESM.Connect, so both work on
                // one local store.
                var key = Util.localDbKey(st);
                var dba = DBHelper.CreateDba2Local(key);
                // A zero assigned value or an empty db name skips table creation and returns the
                // bare accessor.
                if (st.assigned != 0 && !string.IsNullOrEmpty(st.db))
                {
                    cESM esm = new cESM();
                    esm.Connect(st, "", key);
                    esm.OpenLocalDB();
                    var wch = new WebContentHelper(dba);
                    wch.CreateTab();
                }
                return dba;
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Only cesbtNumber and cesbtDate get their own storage types; text, var, time and datetime
        /// are stored as strings, and dbType_ maps any type missing here to string as well.
        /// </summary>
        static Dictionary<CESEnum_BaseType, ESDataTypes> dataTypeDic = new Dictionary<CESEnum_BaseType, ESDataTypes>
        {
            {CESEnum_BaseType.cesbtNumber,ESDataTypes.esTypeNum },
            {CESEnum_BaseType.cesbtDate,ESDataTypes.esTypeDate},
            {CESEnum_BaseType.cesbtText,ESDataTypes.esTypeString },
            {CESEnum_BaseType.cesbtVar,ESDataTypes.esTypeString },
            {CESEnum_BaseType.cesbtTime,ESDataTypes.esTypeString },
            {CESEnum_BaseType.cesbtDateTime,ESDataTypes.esTypeString },
        };

        /// <summary>
        ///初始化本地库，如果库下没有表，将自动创建标准表
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static IDBAccessor InitLocalDB(CESTypeConnState st)
        {

            // Any exception while opening or creating the store makes this return null.
            try
            {
                var key = Util.localDbKey(st);
                var dba = DBHelper.CreateDba2Local(key);

                if (st.assigned != 0 && !string.IsNullOrEmpty(st.db))
                {
                    // No row of type 'table' means a fresh store, so the standard tables are built
                    // only on the first call for a key.
                    var ret = dba.ExecQuery("select 1 from sqlite_master where type = 'table'");
                    if (ret.rowCount == 0)
                    {
                        cESM esm = new cESM();
                        esm.Connect(st, "", key);
                        esm.OpenLocalDB();
                        var wch = new WebContentHelper(dba);
                        wch.CreateTab();
                    }
                    ret.Dispose();
                }
                return dba;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// 判断本地库表是否初始化完成
        /// </summary>
        /// <param name="dba"></param>
        /// <param name="tabs">完成加载的表列表</param>
        /// <param name="kk">以该kk值判断</param>
        /// <returns></returns>
        public static bool LocalDBIsInit(IDBAccessor dba,System.Collections.Generic.List<string> tabs=null,string kk="")
        {

            // Returns false when the store has no tables; when both tabs and kk are given, returns
            // true as soon as one listed table has a row for kk, else false. Example: tabs T1,T2
            // and kk "A", T1 has no A row and T2 has one, so the result is true; with no tabs or
            // kk, table existence alone gives true.
            using (IESRecordset rsb = dba.ExecQuery("select 1 from sqlite_master where type = 'table'"))
            {
                if (rsb.rowCount == 0)
                    return false;
            }
            if (tabs != null && tabs.Count>0 && !string.IsNullOrEmpty(kk)) 
            {
                foreach (var item in tabs)
                {
                    // Each table gets a fresh BOTable filtered on kk alone, and GetOne fills
                    // RecordNum.
                    BOTable bo = new BOTable();
                    ((BaseDBOperator)bo).Connect(dba);
                    bo.SetTableName(item);
                    bo.AddField("kk", ESDataTypes.esTypeString);
                    bo.SetFilter("kk", kk);
                    bo.GetOne();
                    if (bo.RecordNum >= 1)//有一个表加载成功，说明数据库加载完成
                        return true;
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, and turns null
        /// into an empty string; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string sqlStr(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// 获取下拉选项值并转成hash表
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal static Dictionary<string, List<string>> GetCboDatas(IDBAccessor conn, string kk)
        {
            // Rows must come back sorted by cboName, so each list's rows are contiguous and each
            // name is added once. Every new name starts a list with a blank first entry. Example:
            // rows (a,1),(a,2),(b,x) give a → "",1,2 and b → "",x.
            var col = new Dictionary<string, List<string>>();
            //--获取缺省取值
            cESParams ps = new cESParams();
            IESRecordset rs = conn.ExecQuery("select cboName,v from case_dd_v where kk='" + sqlStr(kk) + "' order by cboName ", ps);
            using (rs)
            {
                // With no rows for kk the empty dictionary is returned.
                if (rs.eof) return col;
                string rowv = "";
                string cboName, dv;
                List<string> ls = new List<string>();
                while (!rs.eof)
                {
                    cboName = rs.get_fieldsText(0);
                    dv = rs.get_fieldsText(1);
                    // A null option value is stored as an empty string so the list holds no nulls.
                    if (dv == null) dv = "";

                    if (cboName != rowv)
                    {
                        ls = new List<string>();
                        ls.Add("");
                        col.Add(cboName, ls);
                        rowv = cboName;

                    }
                    ls.Add(dv);

                    rs.MoveNext();
                }
            }
            return col;
        }

        /// <summary>
        /// 获取下拉选项值,并转换成数组型hash表
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        public static Dictionary<string, ArrayList> GetOpsHash(IDBAccessor conn, string kk)
        {
            // Groups rows the same way as GetCboDatas, but keeps the raw field objects in
            // ArrayLists and uses each name's string form as the key.
            var hs = new Dictionary<string, ArrayList>();
            cESParams ps = new cESParams();
            using (IESRecordset rs = conn.ExecQuery("select cboName,v from case_dd_v where kk='" + sqlStr(kk) + "' order by cboName ", ps))
            {
                if (rs.eof) return hs;
                string rowv = "";
                ArrayList ls = new ArrayList();
                while (!rs.eof)
                {
                    object cboName = rs.get_fields(0);
                    object dv = rs.get_fields(1);
                    // Only a null value is replaced by ""; other values keep the type the
                    // recordset returns.
                    if (dv == null) dv = "";

                    if (cboName.ToString() != rowv)
                    {
                        ls = new ArrayList();
                        ls.Add("");
                        hs.Add(cboName.ToString(), ls);
                        rowv = cboName.ToString();

                    }
                    ls.Add(dv);

                    rs.MoveNext();
                }
            }
            return hs;
        }

        /// <summary>
        /// Builds one FormControlInfo per row, keyed by rtfId as a string; Dictionary.Add throws on
        /// a repeated key, so each rtfId must appear once per kk.
        /// </summary>
        internal static Dictionary<string, FormControlInfo> GetFormControlDatas(IDBAccessor conn, string kk)
        {
            var cols = new Dictionary<string, FormControlInfo>();
            cESParams ps = new cESParams();
            IESRecordset rs = conn.ExecQuery("select stdId,ct,maxOfRow,splitChar,rtfId,data from case_formcontrol where kk='" + sqlStr(kk) + "'", ps);
            using (rs)
            {
                while (!rs.eof)
                {
                    int rtfId = rs.get_fieldsInt("rtfId");
                    string data = rs.get_fieldsText("data");
                    // The ct column is read as an int, cast to the control-type enum and stored
                    // back as an int.
                    var ct = (CESEnum_StdFormControlType)rs.get_fieldsInt("ct");
                    var maxOfRow = rs.get_fieldsInt("maxOfRow");
                    string splitChar = rs.get_fieldsText("splitChar");
                    cols.Add(rtfId.ToString(), new FormControlInfo { ct = (int)ct, data = data, maxOfRow = maxOfRow, splitChar = splitChar });
                    rs.MoveNext();
                }
            }
            return cols;
        }

        #region 写离线-rcXml

        /// <summary>
        /// Looks the base type up in dataTypeDic and falls back to string for any type not listed.
        /// </summary>
        private static ESDataTypes dbType_(CESEnum_BaseType bt)
        {
            ESDataTypes dataType;

            if (dataTypeDic.TryGetValue(bt, out dataType))
            {
                return dataType;
            }
            else
            {
                return ESDataTypes.esTypeString;
            }
        }
        private static ESDataTypes dbType_(string bt)
        {

            // Parses the bt attribute as an integer; a missing or non-numeric value throws
            // FormatException, which in RcXml2LocalDB rolls back the whole save.
            return dbType_((CESEnum_BaseType)int.Parse(bt));

        }

        /// <summary>
        /// 将收集到的完整xml保存到本地数据库,包含超链，界面元素,用于离线模式
        /// </summary>
        /// <param name="root"></param>
        /// <param name="rtId"></param>
        /// <param name="kk"></param>
        /// <param name="conn"></param>
        /// <param name="localDBKey"></param>
        /// <param name="saveLinkAndPic"></param>
        public static void RcXml2LocalDB(XmlElement root, string rtId,string kk, IDBAccessor conn,string localDBKey, bool saveLinkAndPic =false, bool onSaveByXl = false,Dictionary<string,string> attrs = null)
        {
            // All table, link and picture writes run in this one transaction, so a failure in any
            // writer undoes the rest.
            conn.BeginTrans();

            try
            {
                ESRtTables rstbs = new ESRtTables();
                ESRtTableRepo rtTabRepo = new ESRtTableRepo();
                rtTabRepo.ConnectLocal(localDBKey);
                // Loads the local table definitions for rtId; they are looked up below by "T" plus
                // the id in the t node's i attribute.
                rstbs = rtTabRepo.GetAll_Local(rtId, conn, 0);

                // The root may itself be the d element or contain one as a child.
                XmlElement dataRoot = (root.Name != "d" ? (XmlElement)(root.SelectSingleNode("d")) : root);
                if (dataRoot == null) return;
                foreach (XmlElement oTNode in dataRoot.ChildNodes) //不同表
                {
                    // Only t children with content are handled; other nodes and empty tables are
                    // skipped, as are tables absent from the loaded definitions.
                    if (oTNode.Name != "t") { continue; }
                    if (oTNode.ChildNodes.Count == 0) { continue; }

                    var tabId = oTNode.GetAttribute("i");

                    ESRtTable t = rstbs.Item("T" + tabId);
                    if (t == null) continue;
                    // Standard tables are written as one record from the node's first child;
                    // table-style tables are written three times, with headmark 1, 2 and 0, into
                    // T{id}_1, T{id}_2 and T{id}_0; every other style goes to the detail writer.
                    if (t.Style == CESEnum_TabStyle.cestsStandard)
                    {
                        if (oTNode.FirstChild.ChildNodes.Count == 0) continue;
                        RcXml2LocalDB_1(conn, t, (XmlElement)oTNode.FirstChild, kk, onSaveByXl, attrs);
                    }
                    else if (t.Style != CESEnum_TabStyle.cestsTable)
                    {
                        RcXml2LocalDB_n(conn, t, oTNode, kk,attrs);
                    }
                    else
                    {
                        RcXml2LocalDB_x(conn, t, oTNode, kk, 1);
                        RcXml2LocalDB_x(conn, t, oTNode, kk, 2);
                        RcXml2LocalDB_x(conn, t, oTNode, kk);
                    }

                }


                // When a links or pics node is missing, the helpers still delete the stored rows
                // for kk before returning.
                if (saveLinkAndPic)
                {
                    //保存超链
                    Link2LocalDB(conn, (XmlElement)(root.SelectSingleNode("links")), kk);

                    //保存界面
                    Pic2LocalDB(conn, (XmlElement)(root.SelectSingleNode("pics")), kk);


                }
                conn.CommitTrans();
            }
            catch (Exception ex)
            {
                // Rolls back the shared transaction and rethrows so the caller sees the failure.
                conn.RollbackTrans();
                throw ex;

            }
        }

        /// <summary>
        /// 保存Link到本地库
        /// </summary>
        /// <param name="dba"></param>
        /// <param name="root"></param>
        /// <param name="kk"></param>
        private static void Link2LocalDB(IDBAccessor dba, XmlElement root, string kk)
        {
            // Each child of the links node becomes one buffered row at index j; the stored link
            // rows for kk are deleted first, so a save replaces them.
            BOTable bo = new BOTable();
            bo.SetTableName("case_link");
            bo.AddField("kk", ESDataTypes.esTypeString);
            bo.AddField("no", ESDataTypes.esTypeString);
            bo.AddField("state", ESDataTypes.esTypeInt);
            bo.AddField("name", ESDataTypes.esTypeString);
            bo.AddField("type", ESDataTypes.esTypeString);
            bo.AddField("path", ESDataTypes.esTypeString);
            bo.AddField("rtfId", ESDataTypes.esTypeString);
            bo.AddField("sh", ESDataTypes.esTypeString);
            bo.AddField("r", ESDataTypes.esTypeString);
            bo.AddField("c", ESDataTypes.esTypeString);
            bo.AddField("display", ESDataTypes.esTypeString);
            bo.AddField("fileName", ESDataTypes.esTypeString);
            ((BaseDBOperator)bo).Connect(dba);
            bo.SetFilter("kk", kk);
            bo.Delete();

            // The delete above has already run, so a missing or empty links node leaves no link
            // rows for kk.
            if (root == null || root.ChildNodes.Count == 0) return;


            // Clears the kk filter used by the delete so the inserts below carry no filter.
            bo.ClearValuesAndFilter();
            int j = 0;
            int r = 0;
            int c = 0;
            foreach (XmlElement oRNode in root.ChildNodes)
            {
                // rtfId is taken from the fId attribute here, while Pic2LocalDB reads an rtfId
                // attribute.
                bo.SetFldValue("kk", kk, j);
                bo.SetFldValue("no", oRNode.GetAttribute("i"), j);
                bo.SetFldValue("state", 1, j);
                bo.SetFldValue("name", oRNode.GetAttribute("name"), j);
                bo.SetFldValue("type", oRNode.GetAttribute("type"), j);
                bo.SetFldValue("path", oRNode.GetAttribute("path"), j);
                bo.SetFldValue("rtfId", oRNode.GetAttribute("fId"), j);
                bo.SetFldValue("sh", oRNode.GetAttribute("sh"), j);
                // Splits the cell reference in rng into row and column numbers through the ref
                // arguments r and c.
                VBFuncs.CellInterpreter(oRNode.GetAttribute("rng"), ref r, ref c);
                bo.SetFldValue("r", r, j);
                bo.SetFldValue("c", c, j);
                bo.SetFldValue("display", oRNode.GetAttribute("display"), j);
                bo.SetFldValue("fileName", oRNode.GetAttribute("display"), j);
                j++;
            }
            // Writes the j buffered rows, indexes 0 to j-1, to case_link.
            bo.Add2DB();



        }

        /// <summary>
        /// 保存pic到本地库，pic节点只有path属性，类型，范围
        /// </summary>
        /// <param name="dba"></param>
        /// <param name="root"></param>
        /// <param name="kk"></param>
        private static void Pic2LocalDB(IDBAccessor dba, XmlElement root, string kk)
        {
            // Replaces the picture rows for kk the same way Link2LocalDB replaces links, without
            // the display and fileName columns.
            BOTable bo = new BOTable();
            bo.SetTableName("case_pic");
            bo.AddField("kk", ESDataTypes.esTypeString);
            bo.AddField("no", ESDataTypes.esTypeString);
            bo.AddField("state", ESDataTypes.esTypeString);
            bo.AddField("name", ESDataTypes.esTypeString);
            bo.AddField("type", ESDataTypes.esTypeString);
            bo.AddField("path", ESDataTypes.esTypeString);
            bo.AddField("rtfId", ESDataTypes.esTypeString);
            bo.AddField("sh", ESDataTypes.esTypeString);
            bo.AddField("r", ESDataTypes.esTypeString);
            bo.AddField("c", ESDataTypes.esTypeString);
            ((BaseDBOperator)bo).Connect(dba);


            bo.SetFilter("kk", kk);
            bo.Delete();

            // The delete has already run, so a missing or empty pics node leaves no picture rows
            // for kk.
            if (root == null || root.ChildNodes.Count == 0) return;


            bo.ClearValuesAndFilter();
            int j = 0;
            int r = 0;
            int c = 0;
            foreach (XmlElement oRNode in root.ChildNodes)
            {
                bo.SetFldValue("kk", kk, j);
                bo.SetFldValue("no", oRNode.GetAttribute("i"), j);
                bo.SetFldValue("state", 1, j);
                bo.SetFldValue("name", oRNode.GetAttribute("name"), j);
                bo.SetFldValue("type", oRNode.GetAttribute("type"), j);
                bo.SetFldValue("path", oRNode.GetAttribute("path"), j);
                bo.SetFldValue("rtfId", oRNode.GetAttribute("rtfId"), j);
                bo.SetFldValue("sh", oRNode.GetAttribute("sh"), j);
                VBFuncs.CellInterpreter(oRNode.GetAttribute("rng"), ref r, ref c);
                bo.SetFldValue("r", r, j);
                bo.SetFldValue("c", c, j);

                j++;
            }
            bo.Add2DB();



        }


        /// <summary>
        /// 标准表保存到本地数据库
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="t"></param>
        /// <param name="oRNode"></param>
        /// <param name="kk"></param>
        private static void RcXml2LocalDB_1(IDBAccessor conn, ESRtTable t, XmlElement oRNode, string kk, bool onSaveByXl = false, Dictionary<string, string> attrs = null)
        {
            // Writes one record into T{id}: each f child gives field id i, base type bt and value
            // v, and attrs can override a value by the key "fieldId-1". Example: attrs
            // {"12-1":"abc"} stores "abc" in F12 whatever v holds.
            if (oRNode.ChildNodes.Count == 0) return;

            #region 构建表结构
            BOTable bo = new BOTable();
            string TabN = "T" + t.Id.ToString();
            bo.SetTableName(TabN);
            ((BaseDBOperator)bo).JoinTrans(conn);
            foreach (System.Xml.XmlElement oCNode in oRNode.ChildNodes)
            {
                string fldId = oCNode.GetAttribute("i");
                // int.Parse throws on a missing or non-numeric bt, which aborts the whole save.
                int fldType = int.Parse(oCNode.GetAttribute("bt"));
                string value = oCNode.GetAttribute("v");
                string key = string.Format("{0}-{1}", fldId, 1);
                if (attrs != null && attrs.ContainsKey(key))
                {
                    value = attrs[key];
                }
                // With onSaveByXl set, a field whose final value is empty gets no column and is
                // left out of this update.
                if (!onSaveByXl || !string.IsNullOrEmpty(value))
                {
                    bo.AddField("F" + fldId, dbType_((CESEnum_BaseType)fldType));
                    // A numeric value for a date field is converted with VBFuncs.numToDate before
                    // it is stored.
                    if (dbType_((CESEnum_BaseType)fldType) == ESDataTypes.esTypeDate && VBFuncs.IsNumeric(value))
                    {
                        bo.SetFldValue("F" + fldId, VBFuncs.numToDate(value));
                    }
                    else
                    {
                        bo.SetFldValue("F" + fldId, value);
                    }
                }
            }
            bo.AddField("kk", ESDataTypes.esTypeString);
            bo.SetFldValue("kk", kk, kk, 0);

            // Update2DB is called with kk as the key field, so the record is tied to this kk.
            bo.Update2DB(-1, "kk");
            #endregion
        }

        /// <summary>
        /// 明细表（树形结构）保存到本地数据库
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="t"></param>
        /// <param name="oTNode"></param>
        /// <param name="kk"></param>
        private static void RcXml2LocalDB_n(IDBAccessor conn, ESRtTable t, XmlElement oTNode, string kk, Dictionary<string, string> attrs = null)
        {

            #region 构建表结构
            // The first child of the t node lists the fields (i and bt) and decides the columns;
            // kk and rn are added for every row.
            BOTable bo = new BOTable();
            string TabN = "T" + t.Id.ToString();
            bo.SetTableName(TabN);
            XmlElement oFNode = (XmlElement)oTNode.FirstChild;

            bo.AddField("kk", ESDataTypes.esTypeString);
            bo.AddField("rn", ESDataTypes.esTypeString);
            foreach (System.Xml.XmlElement fld in oFNode.ChildNodes)
            {
                bo.AddField("F" + fld.GetAttribute("i"), dbType_(fld.GetAttribute("bt")));
            }


            ((BaseDBOperator)bo).JoinTrans(conn);
            bo.SetFilter("kk", kk);
            bo.Delete(); //删除相关数据
            bo.ClearValuesAndFilter();

            #endregion

            #region 记录数据，循环每行
            // An empty table node returns here, after the delete, leaving no rows for kk.
            if (oTNode.ChildNodes.Count == 0) return;
            int j = 0;
            foreach (XmlElement oRNode in oTNode.ChildNodes) //每行 <r n="行">
            {
                // Rows marked nu="1" are skipped and do not take a buffer slot, so j-1 stays
                // dense. Example: rows n=1, n=2 with nu="1", n=3 become slots 0 and 1 with rn 1
                // and 3.
                if (oRNode.HasAttribute("nu") && oRNode.GetAttribute("nu") == "1") continue;//无子表空行
                int rn = int.Parse(oRNode.GetAttribute("n"));
                j++;
                bo.SetFldValue("kk", kk, kk, j - 1);
                bo.SetFldValue("rn", rn, rn, j - 1);

                rn = int.Parse(oRNode.GetAttribute("n"));
                foreach (XmlElement oCNode in oRNode.ChildNodes) //行的每格 <f i="字段">
                {
                    var value = oCNode.GetAttribute("v");
                    // Overrides in attrs are keyed by field id and row number, for example "7-3"
                    // for field 7 in row 3.
                    string key = string.Format("{0}-{1}", oCNode.GetAttribute("i"), rn);
                    if (attrs != null && attrs.ContainsKey(key))
                    {
                        value = attrs[key];
                    }
                    if (dbType_((CESEnum_BaseType)int.Parse(oCNode.GetAttribute("bt"))) == ESDataTypes.esTypeDate && VBFuncs.IsNumeric(value))
                    {
                        bo.SetFldValue("F" + oCNode.GetAttribute("i"), VBFuncs.numToDate(value), j - 1);
                    }
                    else
                    {
                        bo.SetFldValue("F" + oCNode.GetAttribute("i"), value, j - 1);
                    }
                }

            }
            // Writes only when at least one row was kept.
            if (j != 0) bo.Add2DB();
            #endregion

        }

        /// <summary>
        /// 打单表（自由表+打单明细）保存到矩阵库
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="t"></param>
        /// <param name="oTNode"></param>
        /// <param name="kk"></param>
        private static void RcXml2LocalDB_x(IDBAccessor conn, ESRtTable t, XmlElement oTNode, string kk, int headmark = 0)
        {
            //以字段判断是否为需要处理的形式，删除为空行
            Dictionary<string, int> fldDic = new Dictionary<string, int>();
            // Scans the field definitions: fldf and fldtype end up as the last field with HeadMark
            // 0, and fldDic collects the ids whose HeadMark equals the requested headmark.
            long fldf = 0;
            CESEnum_BaseType fldtype = 0;
            foreach (ESRtField rf in t.Fields)
            {
                if (rf.HeadMark == 0)
                {
                    fldf = rf.Id;
                    fldtype = rf.BaseType;
                }
                if (rf.HeadMark == headmark)
                {
                    fldDic.Add(rf.Id.ToString(), 0);
                }
            }
            #region 建立表结构
            BOTable bo = new BOTable();
            string TabN = "T" + t.Id.ToString();
            // Each headmark gets its own table, T{id}_0, T{id}_1 or T{id}_2; only the headmark 0
            // table gets the extra cn column.
            TabN += "_" + headmark.ToString();
            bo.SetTableName(TabN);

            bo.AddField("kk", ESDataTypes.esTypeString);
            bo.AddField("rn", ESDataTypes.esTypeString);
            if (headmark == 0)
            {
                bo.AddField("cn", ESDataTypes.esTypeString);
            }
            XmlElement oFNode = (XmlElement)oTNode.FirstChild;

            // Only header fields whose id is in fldDic become columns.
            foreach (System.Xml.XmlElement oNode in oFNode.ChildNodes)
            {
                if (fldDic.ContainsKey(oNode.GetAttribute("i")))
                {
                    bo.AddField("F" + oNode.GetAttribute("i"), dbType_(oNode.GetAttribute("bt")));
                }
            }
            ((BaseDBOperator)bo).JoinTrans(conn);
            bo.SetFilter("kk", kk);
            bo.Delete(); //删除相关数据
            bo.ClearValuesAndFilter();

            #endregion
            #region 记录数据，循环每行

            // j starts at 1 and is increased once per kept entry, so j-1 is the buffer slot and
            // the j-- below turns j into the count.
            int j = 1;
            if (oTNode.ChildNodes.Count == 0) return;


            #region 记录数据，循环每单
            XmlNodeList orNodes = null;
            // Header x and y default to 1 when absent; row positions below are taken relative to
            // them.
            int fx = Util.GetAttributeInt(oFNode, "x", 1);
            int fy = Util.GetAttributeInt(oFNode, "y", 1);

            if (headmark == 1)
            {
                // Headmark 1 takes r nodes on the header's y with nu equal to 0, headmark 2 those
                // on the header's x; r nodes with no nu attribute do not match. Headmark 0 takes
                // every f cell of field fldf under any r.
                orNodes = oTNode.SelectNodes("r[@y=" + fy.ToString() + " and @nu=0]"); //节点的y等于标题的y的为第y个单元。求出所有行节点，用于判断是否为空行
            }
            else if (headmark == 2)
            {
                orNodes = oTNode.SelectNodes("r[@x=" + fx.ToString() + " and @nu=0]");
            }
            else if (headmark == 0)
            {
                orNodes = oTNode.SelectNodes("r/f[@i=" + fldf.ToString() + "]");
            }
            bool bIsNull = false;
            foreach (XmlElement oRNode in orNodes) //每单,层次跟头节点对应
            {
                bIsNull = true;
                // For headmark 0 the single cell decides emptiness; for other headmarks a row is
                // kept when any matched field is non-empty, and empty fields are not set.
                if (headmark == 0)  //自由表
                {
                    var v = oRNode.GetAttribute("v");
                    xl_getV(ref v, fldtype, ref bIsNull);
                    if (!bIsNull)
                    {
                        if (dbType_(fldtype) == ESDataTypes.esTypeDate && VBFuncs.IsNumeric(v))
                        {
                            bo.SetFldValue("F" + fldf,VBFuncs.numToDate(v), j - 1);
                        }
                        else
                        {
                            bo.SetFldValue("F" + fldf, v, j - 1);
                        }
                    }
                }
                else
                {
                    foreach (XmlElement oCNode in oRNode.ChildNodes) //行的格.头用的是attr[x],行用的俺孩子<f i="字段">
                    {
                        bool bIsNull1 = true;
                        if (!fldDic.ContainsKey(oCNode.GetAttribute("i"))) continue;
                        var bt = oCNode.GetAttribute("bt");
                        var v = oCNode.GetAttribute("v");
                        xl_getV(ref v, (CESEnum_BaseType)int.Parse(bt), ref bIsNull1);

                        if (!bIsNull1)
                        {
                            bIsNull = false;
                        }
                        if (!bIsNull1)
                        {
                            if (dbType_(bt) == ESDataTypes.esTypeDate && VBFuncs.IsNumeric(v))
                            {
                                bo.SetFldValue("F" + oCNode.GetAttribute("i"), VBFuncs.numToDate(v), j - 1);
                            }
                            else
                            {
                                bo.SetFldValue("F" + oCNode.GetAttribute("i"), v, j - 1);
                            }
                        }
                    }
                }
                if (bIsNull == false)
                {
                    int rn = 0, cn = 0;
                    bo.SetFldValue("kk", kk, kk, j - 1);
                    if (headmark == 1)
                    {
                        // Position relative to the header: with header x 3 and row x 5, rn is 5 -
                        // 3 + 1 = 3. Headmark 2 uses y the same way.
                        rn = Util.GetAttributeInt(oRNode, "x", 1) - fx + 1;
                    }
                    else if (headmark == 2)
                    {
                        rn = Util.GetAttributeInt(oRNode, "y", 1) - fy + 1;
                    }
                    else
                    {
                        // For headmark 0 the position comes from the cell's parent r node, x
                        // giving rn and y giving cn.
                        rn = Util.GetAttributeInt(oRNode.ParentNode, "x", 1) - fx + 1;
                        cn = Util.GetAttributeInt(oRNode.ParentNode, "y", 1) - fy + 1;
                    }
                    bo.SetFldValue("rn", rn, j - 1);
                    if (headmark == 0)
                    {
                        bo.SetFldValue("cn", cn, j - 1);
                    }
                    j++;
                }
            }
            j--;
            #endregion
            // Writes only when at least one non-empty entry was buffered.
            if (j != 0)
                bo.Add2DB();
            #endregion
        }

        /// <summary>
        /// 值处理：主要处理空值的情况
        /// </summary>
        /// <param name="v"></param>
        /// <param name="bt"></param>
        /// <param name="bIsNull"></param>
        private static void xl_getV(ref string v, CESEnum_BaseType bt, ref bool bIsNull)
        {

            // The values below count as empty. bIsNull is only ever cleared here, so callers pass
            // true. Numbers count as non-empty only when numeric and not exactly "0": "0" stays
            // empty while "0.0" does not. Any other type is non-empty when its string has a
            // character.
            if (v == "\t")
                v = "";
            if (v == "\uA1A1")
                v = "";
            if (bIsNull)
            {
                if (bt == CESEnum_BaseType.cesbtNumber)
                {
                    if (VBFuncs.IsNumeric(v) && v != "0") bIsNull = false;
                }
                else
                {
                    if (v.Length > 0) bIsNull = false;
                }
            }
        }
        #endregion
    }

}
