/*
 * Builds, for one rule id and scenario, the list of tables and fields used to generate a form.
 * GetAll first reads the scenario's fields, falls back to every field of the rule when the
 * scenario has none, then appends the fields that GetHiddenFields collects, marked hidden.
 * GetTablesAndFields merges both passes into one list grouped by RttId and de-duplicated by RtfId,
 * which replaces m_oList; ExistsFld and FindByKey then search that list.
 */
using System.Collections.Generic;
using CLDBCommon;
using System.Runtime.InteropServices;

namespace ESPub
{
    /// <summary>
    /// Class ESMbTable 的集合（查询结果集，表ES_v_MbTable20）。
    /// </summary>
    [Guid("A0258F90-9D86-40c7-B2B8-779F63A3CF2B")]
    public class ESMbTables20 : BOSet
    {
        private List<ESMbTable20> m_oList = new List<ESMbTable20>();
        /// <summary>
        /// 构造函数
        /// </summary>
        public ESMbTables20() { }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="st">CESTypeConnState</param>
        /// <param name="tables">ESMbTable20的集合</param>
        public ESMbTables20(CESTypeConnState st, List<ESMbTable20> tables = null)
            : this()
        {
            Connect(st, "", "");
            // The caller's list is kept by reference, not copied, so changes made through either
            // side show in both until GetAll replaces m_oList with a new list.
            if (tables != null)
            {
                m_oList = tables;
            }
        }

        /// <summary>
        /// 表信息集合
        /// </summary>
        public List<ESMbTable20> MbTables
        {
            get { return m_oList; }
        }

        /// <summary>
        /// 把字段描述信息转换为ESMbTable20集合，用于生成界面。增加了rtId参数，就是隐藏字段要保留在xml中，这样才能保存数据。
        /// </summary>
        /// <param name="rtId">规则id</param>
        /// <param name="rwFlag">场景type</param>
        /// <param name="tId">T_xxx的序号Id</param>
        /// <returns></returns>
        public bool GetAll(string rtId, Enum_ScenarioType rwFlag, int tId = 0)
        {
            m_err.Reset();
            IESRecordset rs = null;
            try
            {
                cESParams vPs = new cESParams();
                vPs.SetText(0, "LinkId", rtId, false, false, "=");
                vPs.SetInt(1, "ScenarioType", (int)rwFlag, false, "=");
                vPs.SetInt(2, "TId", tId, false, "=");
                // Rows come sorted by RttId then RtfId, so the rows of one table arrive together
                // and GetTablesAndFields only looks a table up when RttId changes.
                IESRecordset rsSet = this.m_oDba.SelectTable("ES_v_MbScenarioField", "RttId,DtName,Style,FldName,RtfId,Title,Hidden", vPs, "RttId, RtfId", "", "");
                if (m_oDba.errNumber != 0)
                {
                    this.m_err.SetError(this.m_oDba.errNumber, this.m_oDba.errDescription, "", CESEnum_ErrType.Customed);
                    return false;
                }

                // No rows means the scenario defines no fields here, so every field of rtId is
                // read from ES_v_RTFS instead, with FldName doubling as the title and Hidden
                // forced to 0.
                if (rsSet.eof)
                {
                    //{当前字段集不包含有效规则要求的字段，使用默认表}
                    IDBAccessor oLocalDba = this.GetLocalDba("", "");
                    vPs.Clear();
                    vPs.SetText(0, "RtId", rtId, false, false, "=");
                    rsSet = oLocalDba.SelectTable("ES_v_RTFS", "RttId,DtName,Style,FldName,RtfId,FldName as Title, 0 as Hidden", vPs, "RttId, RtfId", "", "");
                }

                // Both GetTablesAndFields calls share these: hTables lets the second pass add
                // fields to tables made by the first, hFields stops an RtfId appearing twice, and
                // oTablesList keeps first-seen table order.
                Dictionary<int, ESMbTable20> hTables = new Dictionary<int, ESMbTable20>();
                HashSet<int> hFields = new HashSet<int>();
                List<ESMbTable20> oTablesList = new List<ESMbTable20>();
                GetTablesAndFields(ref hTables, ref hFields, ref oTablesList, rsSet);

                //看看规则中是否定义呢要显示的隐藏字段
                string s1 = GetHiddenFields(rtId);
                if (!string.IsNullOrEmpty(s1))
                {
                    IDBAccessor oLocalDba = this.GetLocalDba("", "");
                    vPs.Clear();
                    // s1 is wrapped in parentheses as the operand of IN; these rows carry Hidden =
                    // 1, but an RtfId already loaded by the first pass keeps its earlier entry.
                    vPs.SetText(0, "RtfId", "(" + s1 + ")", true, false, "IN");
                    rs = oLocalDba.SelectTable("ES_v_RTFS", "RttId,DtName,Style,FldName,RtfId,FldName as Title, 1 as Hidden", vPs, "RttId, RtfId", "", "");
                    if (oLocalDba.errNumber != 0)
                    {
                        this.m_err.SetError(oLocalDba.errNumber, oLocalDba.errDescription, "", CESEnum_ErrType.Customed);
                        return false;
                    }

                    GetTablesAndFields(ref hTables, ref hFields, ref oTablesList, rs);
                }


                this.m_oList = oTablesList;

                return true;
            }
            catch (System.Exception e)
            {
                m_err.SetError(e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // Disposes the hidden-field recordset on every exit path; when that query never
                // ran, rs is null and the using block does nothing.
                using (rs) { }
            }
        }

        /// <summary>
        /// Collects RtfIds the form must keep even when hidden: the targets named in ListFill of
        /// each field of rtId, then each RtfIdDest of fills on rules with that RtId, added to s1
        /// through Pubfunc.f_appItemToList in the order met.
        /// </summary>
        private string GetHiddenFields(string rtId)
        {
            string s1 = "";
            // Single quotes are doubled because rtId is placed inside a quoted SQL literal; a null
            // rtId becomes an empty string.
            string sRtId = (rtId ?? "").Replace("'", "''");

            string sSQL = "SELECT ListFill as RtfId FROM ES_v_RTFSTD WHERE RtfId IN (SELECT RtfId FROM ES_v_Rtfs WHERE RtId='" + sRtId + "')";
            IDBAccessor dba2 = GetLocalDba("", "");
            var rs = dba2.ExecQuery(sSQL);
            string sFillInInfos = "";
            while (!rs.eof)
            {
                sFillInInfos = rs.get_fieldsText(0, "");
                if (!string.IsNullOrEmpty(sFillInInfos))
                {
                    // ListFill holds comma-separated entries of the form order->RtfId and only the
                    // part after "->" is kept, so 3->105 contributes 105; an entry without "->"
                    // makes index 1 throw, which GetAll's catch turns into false.
                    foreach (string s in sFillInInfos.Split(','))
                    {
                        //列表字段顺序->RtfId，按列表字段顺序生成界面。应该放这里，否则每次排序都会跳到最后。
                        Pubfunc.f_appItemToList(s.Split("->")[1], ref s1);
                    }
                }
                rs.MoveNext();
            }
            sSQL = "SELECT f.RtfIdDest as RtfId from ES_v_RuleFill f,ES_Rules r where r.RuleId = f.RuleId and r.RtId='" + sRtId + "'";
            rs = dba2.ExecQuery(sSQL);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsInt(0, 0).ToString(), ref s1);
                rs.MoveNext();
            }

            return s1;
        }

        /// <summary>
        /// 把字段描述信息转换为ESMbTable20集合，用于生成界面。
        /// </summary>
        /// <param name="hTables">哈希表存放表信息</param>
        /// <param name="hFields">哈希表存放字段信息</param>
        /// <param name="oTablesList">存放表信息的集合</param>
        /// <param name="rs">字段描述表</param>
        private void GetTablesAndFields(ref Dictionary<int, ESMbTable20> hTables, ref HashSet<int> hFields, ref List<ESMbTable20> oTablesList, IESRecordset rs)
        {
            if (rs.eof)
            {
                return;
            }

            ESMbTable20 oTable = null;
            int rttId = 0;
            int rttIdOld = 0;
            List<ESMbField20> oFields = null;
            while (!rs.eof)
            {
                int rtfId = rs.get_fieldsInt("RtfId");
                // The first row seen for an RtfId wins, so when the hidden pass repeats a scenario
                // field, the scenario's title and Hidden flag survive.
                if (hFields.Contains(rtfId))
                {
                    rs.MoveNext();
                    continue;
                }
                else
                {
                    hFields.Add(rtfId);
                }
                rttId = rs.get_fieldsInt("RttId");

                // rttIdOld restarts at 0 on each call, so the first row of every pass sets oTable
                // and oFields afresh.
                if (rttId != rttIdOld)//非同Dt
                {
                    // A table created earlier, possibly by the other pass, gets the new fields
                    // appended instead of a second entry.
                    if (hTables.TryGetValue(rttId, out oTable))//已存在于集合中
                    {
                        oFields = oTable.Fields;
                    }
                    else//不存在于集合中
                    {
                        oTable = new ESMbTable20();
                        oTable.RttId = rttId;
                        oTable.Title = rs.get_fieldsText("DtName");
                        oTable.Style = rs.get_fieldsInt("Style",0);

                        oFields = new List<ESMbField20>();
                        oTable.Fields = oFields;
                        oTablesList.Add(oTable);

                        hTables.Add(rttId, oTable);
                    }

                    rttIdOld = rttId;
                }

                ESMbField20 oField = null;

                oField = new ESMbField20();
                oField.RtfId = rtfId;
                oField.Name = rs.get_fieldsText("FldName");
                oField.Title = rs.get_fieldsText("Title");
                oField.Hidden = rs.get_fieldsInt("Hidden") != 0;

                oFields.Add(oField);
                rs.MoveNext();
            }
        }

        /// <summary>
        /// 指定rtfId是否存在, 同时返回所在表的rttId（也需要在集合中存在）
        /// </summary>
        /// <param name="rtfId">rtfId</param>
        /// <param name="rttId">所在表的rttId</param>
        /// <returns>rtfId是否存在</returns>
        public bool ExistsFld(int rtfId, ref int rttId)
        {
            // Zero returns false without touching rttId; any other value first resets rttId to 0,
            // so a miss reports 0.
            if (rtfId == 0)
            {
                return false;
            }
            else
            {
                rttId = 0;

                foreach (var t in this.m_oList)
                {
                    if (t.Fields.Find(x => { return x.RtfId == rtfId; }) != null)
                    {
                        rttId = t.RttId;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// 通过rttId查找对象
        /// </summary>
        /// <param name="rttId">table id</param>
        /// <returns>如果集合中不存在rttId则返回 null ，否则返回ESMbTable20</returns>
        public ESMbTable20 FindByKey(int rttId)
        {
            // Zero never matches; otherwise the first table in list order with that RttId is
            // returned.
            if (rttId == 0)
            {
                return null;
            }
            foreach (ESMbTable20 t in this.m_oList)
            {
                if (t.RttId == rttId)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// No MainTable fields are declared, so these base hooks are empty; the data comes only
        /// from GetAll or the constructor's list.
        /// </summary>
        protected override void Init_()
        {
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
