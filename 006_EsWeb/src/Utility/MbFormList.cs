/*
 * Loads one page of mobile list records for a process type into an in-memory BOTable and answers
 * per-row questions against it. GetPage first calls _Reset to rebuild the fixed system columns. It
 * then asks ESMbCore20 for a recordset, copies its columns and rows into the table, builds a
 * comma-joined summary for each row, and stores link-select display text as each cell's source.
 * The row accessors, FldValue, FldSource and GetCustomContent all read that table, so they reflect
 * the last GetPage call. GetPage and DoWi record errors through SetErr and signal failure by their
 * return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CLDBCommon;
using VeltaTra;
using System.Xml;
using System.Collections;
using EsWeb.Models;
using System.IO;
namespace EsWeb.Utility
{
    /// <summary>
    /// 移动端的表单list类，仅支持列表和详情
    /// 暂没有导出
    /// </summary>
    public class MbFormList : ESBaseObj, IESFormList
    {
        /// <summary>
        /// Filled by reference from GetRepcases during GetPage, together with m_iPageCount; both
        /// stay at their previous values if GetPage throws before that call.
        /// </summary>
        private int m_iTotalCount;
        private int m_iPageCount;
        /// <summary>
        /// Set from the page number that GetRepcases hands back through its ref parameter, which
        /// may differ from the page that was requested.
        /// </summary>
        private int m_iPageNo;
        /// <summary>
        /// Holds the rows of the current page; _Reset clears its values and columns at the start of
        /// every GetPage.
        /// </summary>
        private BOTable m_oDt = new BOTable();
        private int m_iPageSize = 20;
        private string m_sRtId = "";
        public override DBMSTypes DBMSType2
        {
            get;
            set;
        }

        /// <summary>
        /// 功能点信息
        /// </summary>
        MbInventoryList m_oInventoryList;
        private EsWeb.Models.ConnInfo thisConn = new EsWeb.Models.ConnInfo();
        /// <summary>
        /// Connection state used by GetPage, GetPicFldPath and DoWi; only the ConnInfo constructor
        /// assigns it, so it stays null after the single-argument constructor.
        /// </summary>
        private CESTypeConnState m_st;
        private CESTypeConnState theSt
        {
            get { return m_st; }
            set { m_st = value; }
        }
        public MbFormList(string rtId)
        {
            m_sRtId = rtId;
        }
        public MbFormList(string rtId, EsWeb.Models.ConnInfo conn)
            : this(rtId)
        {
            m_sRtId = rtId;
            thisConn = conn;
            // Takes the connection state from the ConnInfo so that later calls on this object
            // reuse that connection.
            theSt = thisConn.m_stateForBradeTix;
        }

        /// <summary>
        /// 流程类型ID
        /// </summary>
        public string RtId
        {
            get { return m_sRtId; }
            set { m_sRtId = value; }
        }
        /// <summary>
        /// 符合条件的记录总数
        /// </summary>
        public int TotalCount
        {
            get { return m_iTotalCount; }
        }
        /// <summary>
        /// 返回的记录数
        /// </summary>
        public int ItemCount
        {
            get { return m_oDt.RecordNum; }
        }
        /// <summary>
        /// 返回的页数
        /// </summary>
        public int PageCount
        {
            get { return m_iPageCount; }
        }
        /// <summary>
        /// 当前返回的页码
        /// </summary>
        public int PageNo
        {
            get { return m_iPageNo; }
        }
        /// <summary>
        /// 每页记录数
        /// </summary>
        public int PageSize
        {
            get { return m_iPageSize; }
            set { m_iPageSize = value; }
        }

        /// <summary>
        /// 点i行的案件ID
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>案件ID</returns>
        public string RcId(int i)
        {
            // Returns an empty string rather than failing when the current table has no such
            // column, for example before any GetPage call.
            if (m_oDt.Flds.ContainsKey("_rcid"))
                return m_oDt.GetFldText("_rcid", i);
            else
                return "";
        }

        /// <summary>
        /// 点i行的工作项ID
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>工作项ID</returns>
        public string WiId(int i)
        {
            if (m_oDt.Flds.ContainsKey("_wiid"))
                return m_oDt.GetFldText("_wiid", i);
            else
                return "";
        }
        /// <summary>
        /// 点i行的案件摘要
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>案件摘要</returns>
        public string RcDesc(int i)
        {
            if (m_oDt.Flds.ContainsKey("_desc"))
                return m_oDt.GetFldText("_desc", i);
            else
                return "";
        }
        /// <summary>
        /// 点i行的案件是否可更改
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>可更改否</returns>
        public Boolean CanUpdate(int i)
        {
            // False when the flag column is absent or holds any value other than 1; CanDelete,
            // CanUndo and CanWatchWfProc follow the same rule for their own columns.
            return m_oDt.Flds.ContainsKey("_upd") && m_oDt.GetFldValue<int>("_upd", i, false) == 1;
        }
        /// <summary>
        /// 点i行的案件是否可删除
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>可删除否</returns>
        public Boolean CanDelete(int i)
        {
            return m_oDt.Flds.ContainsKey("_del") && m_oDt.GetFldValue<int>("_del", i, false) == 1;
        }
        /// <summary>
        /// 点i行的案件是否可撤消
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>可撤消否</returns>
        public Boolean CanUndo(int i)
        {
            return m_oDt.Flds.ContainsKey("_undo") && m_oDt.GetFldValue<int>("_undo", i, false) == 1;
        }

        /// <summary>
        /// 点i行的案件是否可查看
        /// </summary>
        /// <param name="i">行数</param>
        /// <returns>可查看否</returns>
        public Boolean CanWatchWfProc(int i)
        {
            return m_oDt.Flds.ContainsKey("_canwatchwfproc") && m_oDt.GetFldValue<int>("_canwatchwfproc", i, false) == 1;
        }
        /// <summary>
        /// 取得第i行的值
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <param name="i">行数</param>
        /// <returns>值</returns>
        public string FldValue(string fldName, int i)
        {
            // Reads the display text of a cell from the current page; the column name and row
            // index are passed straight to the table.
            return m_oDt.GetFldText(fldName, i);
        }
        /// <summary>
        /// 取得第i行的Source
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <param name="i">行数</param>
        /// <returns>Source</returns>
        public string FldSource(string fldName, int i)
        {
            // The source is the text GetPage stored from GetLinkRealName: the prefixed display
            // text for link-select fields, or the raw text otherwise.
            return m_oDt.GetFldSource(fldName, i);
        }
        /// <summary>
        /// 根据传入的PicNo,返回图片的路径
        /// </summary>
        /// <param name="picNo"></param>
        /// <returns></returns>
        public string GetPicFldPath(string picNo)
        {
            // An empty picture number gives an empty path without touching the picture store.
            if (string.IsNullOrEmpty(picNo))
            {
                return "";
            }
            string path = Util.MapPath("~/chart");
            ESCasePic thePic = new ESCasePic();
            // Uses the shared connection state, so this depends on the instance having been built
            // with a ConnInfo.
            thePic.Connect(this.m_st, "", "");
            // Copies the picture into the site's chart folder and returns a map from picture id to
            // the saved file name.
            Dictionary<string, string> idsAndNames = thePic.GetPicsToLocal(picNo, path, true);
            if (idsAndNames.ContainsKey(picNo))
            {
                // Builds a site-relative URL with "_1" inserted before the extension; a saved name
                // of p.png gives /chart/p_1.png.
                return "/chart/" + Path.GetFileNameWithoutExtension(idsAndNames[picNo]) + "_1" + Path.GetExtension(idsAndNames[picNo]);
            }
            else
            {
                return "";
            }
 
        }
        /// <summary>
        /// 按照contentInnerSpec这个格式替换内容，如abcdef{1.2}12345{1.3}ddd{sysVar.datetime}dddd，搜索内部的内容
        /// </summary>
        /// <param name="contentInnerSpec"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        public string GetCustomContent(string contentInnerSpec, int r)
        {
            // Null or empty templates give an empty string; text with no braces passes through
            // unchanged, because splitting it yields a single part and the loop never runs.
            if (string.IsNullOrEmpty(contentInnerSpec))
            {
                return "";
            }
            else
            {
                string rtn = contentInnerSpec;
                // Both braces become the same marker so that, after the split, the odd-indexed
                // parts are the brace contents; "ab{1.2}cd{sysVar.x}" splits into ab, 1.2, cd,
                // sysVar.x and an empty last part.
                string[] parts = contentInnerSpec.Replace("{", "|~~~~aaa~~~~|").Replace("}", "|~~~~aaa~~~~|").Split(new string[] { "|~~~~aaa~~~~|" }, StringSplitOptions.None);
                //偶数项为要替换的部分
                for (int i = 1; i <= parts.Length - 2; i += 2)
                {
                    string fldIdOrName = parts[i];
                    string fldName;
                    // A "sysVar." placeholder looks up the column named by the text after the
                    // first dot, so {sysVar.x} reads column x of row r.
                    if (fldIdOrName.StartsWith("sysVar."))
                    {
                        // The text after the first dot is used as the column name.
                        fldName = fldIdOrName.Split('.')[1];
                    }
                    else if (Regex.IsMatch(fldIdOrName, @"^\d+\.\d+$"))
                    {
                        //是字段编号
                        fldName = "F" + fldIdOrName.Split('.')[1];//如果是字段编号要先转为F+字段编号
                    }
                    else
                    {
                        // Placeholders that are neither sysVar nor a number.number pair are left
                        // in the output as written.
                        continue;
                    }
                    string v = m_oDt.GetFldText(fldName, r);
                    string source = m_oDt.GetFldSource(fldName, r);
                    if (!string.IsNullOrEmpty(source))
                    {
                        //用source覆盖
                        v = source;
                        v = v.Substring(v.IndexOf("_") + 1);
                    }
                    // Replace swaps every occurrence of the same placeholder at once, so repeats
                    // in the template are all filled in the first pass.
                    rtn = rtn.Replace("{" + fldIdOrName + "}", v);
                }
                return rtn;
            }

        }
        /// <summary>
        /// 取流程编辑所利的数据
        /// </summary>
        /// <param name="oFormList">列表功能的功能编辑文件</param>
        /// <param name="rttabs">表单设计器中的字段</param>
        /// <param name="pageNo">要取的页码</param>
        /// <param name="filter">筛选条件</param>
        /// <param name="pageSize">每页记录数</param>
        public bool GetPage(MbInventoryList oFormList, ESRtTables rttabs, int pageNo = 0, string filter = "", int pageSize = 20, List<FilterModel> filterList = null)
        {
            // Drops the previous page's rows and columns and re-adds the system columns before
            // anything else, so a failed call leaves an empty table rather than stale rows.
            this._Reset();
            IESRecordset rs = null;
            try
            {
                int totalCount = 0;
                ESMbCore20 core1 = new ESMbCore20(m_st, thisConn.localDBKey);
                ESRtTables rtTbls = rttabs;
                new cGetData().Connect(thisConn.m_stateForBradeTix, "", "");
                // GetRepcases updates pageNo, totalCount, the page count and the record count
                // through its ref parameters; totalCount is then used as the number of trailing
                // recordset columns left out of the table.
                rs = core1.GetRepcases(oFormList,this.thisConn.m_stateForBradeTix, this.m_sRtId, rtTbls, ref pageNo, filter,false,  ref totalCount, ref this.m_iPageCount, ref this.m_iTotalCount, pageSize,filterList);
                this.m_iPageNo = pageNo;
                if (rs == null)
                {
                    if (core1.ErrInfo.ErrNumber != 0) this.SetErr("MbFormList.GetPage: " + core1.ErrInfo.ErrDescription, core1.ErrInfo.ErrNumber, CESEnum_ErrType.smileErrType_RS);
                    // A null recordset with no error number counts as success with an empty page;
                    // only a non-zero error number is recorded and turns the result into false.
                    return core1.ErrInfo.ErrNumber == 0 ? true : false;
                }
                string fldName = "";
                // Registers every recordset column except _rowNum and the trailing totalCount
                // columns; the system columns added by _Reset are already present.
                for (int i = 0; i < rs.fieldCount - totalCount; i++)
                {
                    fldName = rs.get_fieldName(i);
                    if (string.Equals(fldName, "_rowNum", StringComparison.OrdinalIgnoreCase)) continue; //rowNum为第一列，已加
                    m_oDt.AddField(fldName, rs.get_fieldType(i), "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
                }
                int rowIndex = 0;
                string vDesc = "";
                string v = "";
                CellCustomStyle cestyle = new CellCustomStyle();
                string errorMsg = "";
                XmlDocument doc = new XmlDocument();
                cRepCaseRepo repo = new cRepCaseRepo();
                repo.Connect(thisConn.m_stateForBradeTix, "", "");
 
                ESRtField cESRtField = null;

                // System columns copied by name from the recordset into every row after the data
                // columns.
                string[] listFldNames = "_rcId,_rcId,_wiId,_upd,_del,_undo,_canWatchWfProc".Split(',');
                int fldIndex = 0;
                // Passed by reference into every TransForm call, so whatever TransForm puts in it
                // carries over between cells and rows.
                Hashtable voidHt = null;
                while (!rs.eof)
                {
                    vDesc = "";
                    for (int i = 0; i < rs.fieldCount - totalCount; i++)
                    {
                        fldName = rs.get_fieldName(i);
                        if (string.Equals(fldName, "_rowNum", StringComparison.OrdinalIgnoreCase)) continue; //rowNum为第一列，已加 
                        //只要是数字，都去尝试转字段（考虑业务模型字段属性被修改，类型不再是字段）
                        cESRtField = null;
                        // Names whose text after the first character is an integer, such as F12,
                        // are looked up as designer fields by that number.
                        if (int.TryParse(fldName.Substring(1), out fldIndex))
                        {
                            //针对报表业务模型，取ESRtField会报错(因为报表会自动生成别名，想要实时获取ESRtField类型，通过别名这点冒似走不通），只要字段没有DataFormat，之前的取值方式也就是原生的取值方式，所以，此处不用非得取ESRtField
                            cESRtField = rtTbls.FindFld(fldIndex);
                            if (cESRtField == null)
                            {
                                // A numbered column with no designer field is stored raw and left
                                // out of the row summary.
                                m_oDt.SetFldValue(fldName, rs.get_fields(fldName), rowIndex, false, null, Enum_FldValueState.E, true, false, true);
                                continue;
                            }
                        }
                        //移动端如果设置了DataFormat的就转化取值
                        object obj = rs.get_fields(i);
                        v = obj == null ? "" : obj.ToString();
                        if (!string.IsNullOrEmpty(v) && cESRtField != null && !string.IsNullOrEmpty(cESRtField.DataFormat))
                        {
                            errorMsg = "";
                            // The same XmlDocument is reloaded for each formatted cell; LoadXml
                            // replaces its earlier content.
                            doc.LoadXml(cESRtField.DataFormat);
                            XmlNode cc = doc.DocumentElement.SelectSingleNode("numeral");
                            //stmp 当class = 5 自定义值 
                            if (cc != null && ((XmlElement)cc).GetAttribute("class") == "5" && !string.IsNullOrEmpty(((XmlElement)cc).GetAttribute("customType")))
                            {
                                // Only a numeral element with class 5 and a non-empty customType
                                // triggers the custom transform; any error text it reports is
                                // thrown and ends up in the catch below, so GetPage returns false.
                                v = cestyle.TransForm(v, ((XmlElement)cc).GetAttribute("customType"), ref voidHt, ref errorMsg);
                                if (!string.IsNullOrEmpty(errorMsg)) throw new Exception(errorMsg);
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            // Non-blank values are joined with commas into the row summary, so the
                            // values A, empty and B give "A,B".
                            if (!string.IsNullOrWhiteSpace(vDesc)) vDesc += ",";
                            //把时间类型为0:00:00的去掉，例如Y-M-D
                            if (rs.get_fieldType(i) == CLDBCommon.ESDataTypes.smileFldTypeDateTime && v.Contains(" 0:00:00"))
                            {
                                // Drops a midnight time part from date-time columns so that
                                // date-only values read without it.
                                v = v.Replace(" 0:00:00", "");
                            }
                            vDesc += v;
                        }
                        // The stored value is the raw recordset value, not the transformed text;
                        // the transform only affects the summary, while the source carries the
                        // link display text.
                        m_oDt.SetFldValue(fldName, rs.get_fields(fldName), rowIndex, false, GetLinkRealName(repo, rtTbls, fldName, rs.get_fieldsText(fldName)), Enum_FldValueState.E, true, false, true);
                    }
                    m_oDt.SetFldValue("_desc", vDesc, rowIndex, false, null, Enum_FldValueState.E, true, false, true);
                    foreach (string strName in listFldNames)
                    {
                        m_oDt.SetFldValue(strName, rs.get_fields(strName), rowIndex, false, null, Enum_FldValueState.E, true, false, true);
                    }
                    // Rows are filled in recordset order, with rowIndex counting from zero.
                    rs.MoveNext();
                    rowIndex++;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a custom-format error, is recorded on this object and
                // reported as false.
                this.SetErr(ex);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    // The recordset is disposed on every exit path, including the early return for
                    // an empty result.
                    rs.Dispose();
                }
            }
        }

      

        /// <summary>
        /// 办理指定工作项
        /// </summary>
        /// <param name="wiId">工作项ID</param>
        /// <returns>工作项数据，失败返回null</returns>
        internal DoWiData DoWi(string wiId ,int source = 0)
        {
            // Loads the single work item through the shared connection state; on failure its error
            // is copied here and null is returned.
            MbTodoList oTdList = new MbTodoList(m_st);
            if (!oTdList.GetOne(wiId))
            {
                this.SetErr(oTdList.ErrInfo);
                return null;
            }

            DoWiData eventData = new DoWiData()
            {
                rtId = oTdList.GetFldText("RtId", 0),
                rcId = oTdList.GetFldText("RcId", 0),
                op = 1,
                wiId = oTdList.GetFldText("WiId", 0),
                // 返回工作项是否可退回和是不是启动节点,如果是启动节点，则不能退回
                canUntreadWi = oTdList.GetFldValue<int>("CanReturn", 0, false) == 0 || oTdList.GetFldValue<int>("IsFirst", 0, false) == 2 ? 0 : 1
            };
            return eventData;
        }



        /// <summary>
        /// 把字段编写的code码转换为code码对应的解释，如编码为hb01的value解释
        /// 如果不是关联选择字段，返回原code码
        /// </summary>
        /// <param name="fldId">字段编码</param>
        /// <param name="v">code码</param>
        /// <returns></returns>
        private string GetLinkRealName(cRepCaseRepo repo, ESRtTables rtTbls, string fldId, string v)
        {
            try
            {
                // The field number is the column name after its first character; names such as
                // _rcId throw here and fall through to the catch, which returns the text
                // unchanged.
                ESRtField cESRtField = rtTbls.FindFld(int.Parse(fldId.Substring(1)));
                if (cESRtField.BaseType != CESEnum_BaseType.smileBaseType_linkSelect)
                    return v;
                // Looks up the display text for the stored link code; an empty result gives an
                // empty string, otherwise the display text gets the prefix that GetCustomContent
                // strips at the first underscore.
                IESRecordset crs = repo.GetCaseLinkByLinkNos(v);
                try
                {
                    if (crs.eof)
                        return "";
                    else
                        return "LXXX_" + crs.get_fieldsText("display", v);
                }
                finally
                {
                    if (crs != null)
                    {
                        crs.Dispose();
                    }
                }
            }
            catch (Exception)
            {

                // Any failure, including an unknown field number or a failing lookup, keeps the
                // original code text.
                return v;
            }

        }
        /// <summary>
        /// 重置表单上的所有固定信息相当于重建表单控件
        /// </summary>
        private void _Reset()
        {
            m_oDt.ClearValues();
            m_oDt.Flds.Clear();
            // Re-adds the system columns that the row accessors and GetPage's per-row copy depend
            // on: texts for ids and the summary, integers for the permission flags.
            m_oDt.AddField("_rcId", CLDBCommon.ESDataTypes.smileFldTypeText, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_wiId", CLDBCommon.ESDataTypes.smileFldTypeText, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_upd", CLDBCommon.ESDataTypes.smileFldTypeInteger, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_del", CLDBCommon.ESDataTypes.smileFldTypeInteger, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_undo", CLDBCommon.ESDataTypes.smileFldTypeInteger, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_desc", CLDBCommon.ESDataTypes.smileFldTypeText, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            m_oDt.AddField("_canWatchWfProc", CLDBCommon.ESDataTypes.smileFldTypeInteger, "", "", 0, false, CESEnum_SysId.smileSysId_None, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }
        /// <summary>
        /// 当前功能点信息，同时知道表单上是那些值
        /// </summary>
        public MbInventoryList InventoryList
        {
            get
            {
                // Null until InitLayout has been called.
                return m_oInventoryList;
            }
        }
        private MbFuncInfo m_oFuncInfo;
        /// <summary>
        /// 使移动端表单知道，当前操作，功能点编号，表单中的字段信息、排序功能、页面大小
        /// </summary>
        /// <param name="funcInfo"></param>
        /// <param name="inventoryList"></param>
        public void InitLayout(MbFuncInfo funcInfo, MbInventoryList inventoryList)
        {
            // Only stores the two references; nothing is validated or copied.
            m_oFuncInfo = funcInfo;
            m_oInventoryList = inventoryList;
        }
        /// <summary>
        /// Exposes the base object's error information through the list interface, where SetErr
        /// calls in this class record their errors.
        /// </summary>
        CESError IESFormList.ErrInfo => base.ErrInfo;
    }
}
