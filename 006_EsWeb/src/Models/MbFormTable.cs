/*
 * Holds one runtime form table in memory: its field definitions, a list of rows where each row
 * maps a field name to an FldV value and source, and a per-field list of UI props indexed by row.
 * SetTable and AddField register fields and index them by RtfId, so the id-based overloads
 * translate the id to a name and call the name-based ones. Reading or writing a value at a row
 * past the end appends rows through AddRow, which gives each field's UI prop list an entry for the
 * new row. Readers format dates by the field's time format, build row summaries and turn a row
 * into per-field objects that Record2JsonObj serializes to JSON.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using CLDBCommon;
using Newtonsoft.Json;

namespace EsWeb.Models
{
    public class MbFormTable : ESBaseObj, IESFormTable
    {
        /// <summary>
        /// The private state carries JsonProperty so Newtonsoft.Json serializes it along with the
        /// object; the field definitions themselves live in m_oTable.
        /// </summary>
        [JsonProperty]
        RtTable m_oTable = new RtTable();
        [JsonProperty]
        List<Dictionary<string, FldV>> m_oDt = new List<Dictionary<string, FldV>>();
        [JsonProperty]
        Dictionary<string, List<FldUiProp>> m_hUiProp = new Dictionary<string, List<FldUiProp>>();
        [JsonProperty]
        Dictionary<int, string> m_hRtfIdIndex = new Dictionary<int, string>();
        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }
        public string TableName
        {
            get
            {
                return m_oTable.Name;
            }
        }
        /// <summary>
        /// Ignored by JSON because it is derived from the row list. Setting a smaller non-negative
        /// value trims rows from the end, e.g. 5 rows set to 2 removes the rows at indexes 2, 3 and
        /// 4; a negative value changes nothing.
        /// </summary>
        [JsonIgnore]
        public int RecordNum
        {
            get
            {
                return m_oDt.Count;
            }
            set
            {
                int rowDelta = value - m_oDt.Count;
                if (rowDelta < 0 && value >= 0)
                {
                    while (m_oDt.Count > value)
                    {
                        m_oDt.RemoveAt(value);
                    }
                }
                // Rows added here go through AddRow, so they also get the fields' default UI props.
                if (rowDelta > 0)
                {
                    while (m_oDt.Count < value)
                    {
                        AddRow();
                    }
                }
            }
        }
        public int FldNum
        {
            get
            {
                return m_oTable.FldCount;
            }
        }

        public int LayoutStyle { get; set; }

        public bool MultiRecords
        {
            get
            {
                return m_oTable.MultiRecords;
            }
        }

        public int RttId
        {
            get
            {
                return m_oTable.RttId;
            }
        }
        //For Extendables Table
        public string SummaryFldIds { get; set; }
        public string SummaryFldNames { get; set; }
        public bool Extension { get; set; }
        public int RowsCount { get; set; }
        public int MaxRn { get; set; }
        public int CountRn { get; set; }
        public int CountCn { get; set; }
        /// <summary>
        /// Sets only the id, name and multi-record flag of the definition; fields come separately
        /// through AddField.
        /// </summary>
        public void SetTable(int rttId, string name, bool multiRecords)
        {
            m_oTable.RttId = rttId;
            m_oTable.Name = name;
            m_oTable.MultiRecords = multiRecords;
        }
        /// <summary>
        /// Dictionary.Add throws if the field name or RtfId is already registered, so each field
        /// can be added only once.
        /// </summary>
        public void AddField(RtFld f)
        {
            m_oTable.AddFld(f);
            m_hUiProp.Add(f.FldName, new List<FldUiProp>());
            m_hRtfIdIndex.Add(f.RtfId, f.FldName);
        }
        /// <summary>
        /// Num and Float both map to Numeric; every base type not listed, not only strings, maps to
        /// String.
        /// </summary>
        private ESDataTypes BaseTypeToESDataType(CESEnum_BaseType baseType)
        {
            switch (baseType)
            {
                case CESEnum_BaseType.Date:
                    return ESDataTypes.Date;
                case CESEnum_BaseType.Bool:
                    return ESDataTypes.Bool;
                case CESEnum_BaseType.Num:
                case CESEnum_BaseType.Float:
                    return ESDataTypes.Numeric;
                default:
                    return ESDataTypes.String;
            }
        }
        //Gets field by index
        public RtFld Flds(int index)
        {
            return m_oTable.Flds(index);
        }

        public RtFld Flds(string fldName)
        {
            return m_oTable.Flds(fldName);
        }
        //Gets an enumerable collection of fields
        public IEnumerable<RtFld> Flds()
        {
            return m_oTable.Flds();
        }
        //Gets default field value by field name
        public object DftValue(string fldName)
        {
            return DBHelper.DftValue(m_oTable.Flds(fldName).BaseType);
        }
        //Gets default field value by field id
        public object DftValue(int rtfId)
        {
            var fldName = m_hRtfIdIndex[rtfId];
            return DftValue(fldName);
        }
        //Gets field value with field name
        public string FldValue(string fldName, int i = 0)
        {
            // Reading a row past the end appends empty rows up to that index, so a read can change
            // RecordNum. Any exception, such as a date string Convert.ToDateTime cannot parse, is
            // swallowed and yields an empty string.
            try
            {
                if (i >= m_oDt.Count)
                    AddEmptyRows(i);
                if (!m_oDt[i].ContainsKey(fldName))
                    return "";
                var vStr = m_oDt[i][fldName].ToString();

                if (m_oTable.Flds(fldName).BaseType == CESEnum_BaseType.Date && vStr != "")
                {
                    DateTime date = Convert.ToDateTime(vStr);
                    //数据类型为日期类型
                    switch (m_oTable.Flds(fldName).TimeFmt)
                    {
                        case CESEnum_TimeFmt.YMD:
                            vStr = date.ToString("yyyy-MM-dd");
                            break;
                        case CESEnum_TimeFmt.Time:
                            vStr = date.ToLongTimeString();
                            break;
                        case CESEnum_TimeFmt.Default:
                        case CESEnum_TimeFmt.YMD_Time:
                            vStr = date.ToString("yyyy-MM-dd") + " " + date.ToLongTimeString();
                            break;
                        default:
                            vStr = date.ToString("yyyy-MM-dd");
                            break;
                    }
                }
                return vStr;
            }
            catch (Exception)
            {
                return "";
            }
        }
        //Gets field value with field id
        public string FldValue(int rtfId, int i = 0)
        {
            if (!m_hRtfIdIndex.ContainsKey(rtfId))
                return string.Empty;
            var fldName = m_hRtfIdIndex[rtfId];
            return FldValue(fldName, i);
        }

        //Gets field source with field name
        public string FldSource(string fldName, int i = 0)
        {
            // Grows rows like FldValue, then returns the source stored by SetFldValue, or an empty
            // string when the row has no entry for the field or its source is empty.
            if (i >= m_oDt.Count)
                AddEmptyRows(i);
            if (!m_oDt[i].ContainsKey(fldName))
                return "";
            var f = m_oDt[i][fldName];
            if (f != null && string.IsNullOrEmpty(f.source))
                return "";
            else
                return f.source;
        }
        //Gets field source with field id
        public string FldSource(int rtfId, int i = 0)
        {
            if (!m_hRtfIdIndex.ContainsKey(rtfId))
                return string.Empty;
            var fldName = m_hRtfIdIndex[rtfId];
            return FldSource(fldName, i);
        }
        //Sets field value with field name
        public void SetFldValue(string v, string fldName, int i = 0, string source = "")
        {

            // Replaces the whole FldV, so a call without a source resets any earlier source to the
            // default empty string.
            if (i >= m_oDt.Count)
                AddEmptyRows(i);
            m_oDt[i][fldName] = new FldV() { val = v, source = source };
        }
        //Sets field value with field id
        public void SetFldValue(string v, int rtfId, int i = 0, string source = "")
        {
            // An unknown id throws KeyNotFoundException here, unlike the id-based getters, which
            // return an empty string.
            var fldName = m_hRtfIdIndex[rtfId];
            SetFldValue(v, fldName, i, source);
        }
        //Gets field ui prop with field name
        public FldUiProp GetFldUiProp(string fldName, int i)
        {
            // An empty table or a row index outside the rows falls back to the field's default
            // UiProp from the definition instead of the per-row list.
            if (m_oDt.Count == 0 || i < 0 || i >= m_oDt.Count)
                return m_oTable.Flds(fldName).UiProp;
            var prop = m_hUiProp[fldName][i];
            return prop;
        }
        //Gets field ui prop with field id
        public FldUiProp GetFldUiProp(int rtfId, int i)
        {
            var fldName = m_hRtfIdIndex[rtfId];
            return GetFldUiProp(fldName, i);
        }
        //set field ui prop with field name
        public void SetFldUiProp(string fldName, int i, FldUiProp prop)
        {
            // Pads the list with the field default up to index i before setting it, e.g. 2 props
            // and i = 4 appends 3 entries, giving 5, then overwrites entry 4.
            var propCount = m_hUiProp[fldName].Count;
            if (i >= propCount)
            {
                for (int j = 0; j < i - propCount + 1; j++)
                {
                    m_hUiProp[fldName].Add(m_oTable.Flds(fldName).UiProp);
                }
            }

            m_hUiProp[fldName][i] = prop;
        }
        //set field ui prop with field id
        public void SetFldUiProp(int rtfId, int i, FldUiProp prop)
        {
            var fldName = m_hRtfIdIndex[rtfId];
            // Pads by appending whole rows through AddRow, not just props, so setting a prop for
            // row i also makes row i exist in the data; the count comes from the prop list, e.g. 2
            // props and i = 4 adds 3 rows.
            if (i >= m_hUiProp[fldName].Count)
            {
                int rowsToAdd = i + 1 - m_hUiProp[fldName].Count;
                for (int j = 1; j <= rowsToAdd; j++)
                {
                    AddRow();
                }
            }
            SetFldUiProp(fldName, i, prop);
        }
        //Add a record row
        public int AddRow()
        {
            m_oDt.Add(new Dictionary<string, FldV>());
            var i = m_oDt.Count - 1;
            //Set UiProp
            foreach (var fld in Flds())
            {
                SetFldUiProp(fld.FldName, i, fld.UiProp);
            }
            return i;
        }
        //Insert a batch of record rows before or after index
        public int InsertRow(int at, bool before = true, int num = 1)
        {
            // All num rows are inserted at the same index, so they end up next to each other. With
            // at = 3 and before false, they start at 4. Each field's UI prop list gets the field's
            // default prop at the same index.
            var index = before ? at : at + 1;
            for (int i = 0; i < num; i++)
            {
                m_oDt.Insert(index, new Dictionary<string, FldV>());
                foreach (var fld in Flds())
                {
                    var props = m_hUiProp[fld.FldName];
                    // A field whose prop list is shorter than index gets no entry for the inserted
                    // row.
                    if (index <= props.Count)
                        props.Insert(index, fld.UiProp);
                }
            }
            // The returned index is that of the first inserted row.
            return index;
        }
        //Delete a batch of record rows begin from index
        public void RemoveRow(int at, int num = 1)
        {
            // Removing at the same index num times deletes num consecutive rows, e.g. at = 2 and
            // num = 3 removes the old rows 2, 3 and 4; a prop list drops the entry at that index
            // only when it has one.
            for (int i = 0; i < num; i++)
            {
                m_oDt.RemoveAt(at);
                foreach (var props in m_hUiProp.Values)
                {
                    if (at < props.Count)
                        props.RemoveAt(at);
                }
            }
        }
        //Save data to database, don't use it
        public bool SaveData(string rcId, string wiId = "")
        {
            // Returns false for any argument without reading or writing anything; GetData below
            // does the same.
            return false;
        }
        //Get data from database, don't use it
        public bool GetData(string rcId)
        {
            return false;
        }
        //Get record summary
        public string RecordDesc(int i)
        {
            // The summary uses the fields named in SummaryFldNames when set, otherwise every value
            // stored in the row, joined with commas.
            if (string.IsNullOrEmpty(SummaryFldNames))
                return RowDesc(i);
            else
                return RowDesc(i, this.SummaryFldNames, ",");
        }
        //Add empty rows
        void AddEmptyRows(int index)
        {
            // Calls AddRow until index is a valid row, e.g. 2 rows and index 4 adds rows 2, 3 and
            // 4.
            while (index >= m_oDt.Count)
            {
                AddRow();
            }
        }

        //Get record desc
        string RowDesc(int index = 0, string flds = "", string split = ",")
        {
            // With no field list, values follow the row dictionary's enumeration order. With a
            // list, names are lowercased before lookup, so only keys stored in lowercase match,
            // and names not in the row are skipped without adding a separator.
            string result = "";
            if (index >= m_oDt.Count)
                AddEmptyRows(index);
            if (flds == "")
            {
                foreach (var key in m_oDt[index].Keys)
                {
                    if (result != "")
                        result += split;
                    result += m_oDt[index][key].ToString();
                }
            }
            else
            {
                var fldArr = flds.ToLower().Split(',');
                for (int i = 0; i < fldArr.Length; i++)
                {
                    if (m_oDt[index].ContainsKey(fldArr[i]))
                    {
                        if (result != "")
                            result += split;
                        result += m_oDt[index][fldArr[i]].ToString();
                    }
                }
            }
            return result;
        }

        //Get calc fields
        public string GetCalc(int i)
        {
            // Lists the fields whose UI prop for row i has a nonzero Trigger, e.g. fields 5 and 9
            // give "F5,F9"; no such field gives an empty string.
            string calcFlds = "";
            foreach (var fld in m_oTable.Flds())
            {
                if (GetFldUiProp(fld.FldName, i).Trigger == 0)
                    continue;
                if (calcFlds != "")
                    calcFlds += ",";
                calcFlds = calcFlds + "F" + fld.RtfId.ToString();
            }
            return calcFlds;
        }

        //Get JsonObj for fldValue
        public object FldJsonObj(int rtfId, int i = 0)
        {
            // Builds the client object for one cell: v value, s input data source type, a trigger,
            // sn data source name, src source, r read-only flag, txt display text and xlcss, where
            // a, sn, src and r appear only when set.
            var result = new Dictionary<string, object>();
            var v = FldValue(rtfId, i);
            int trigger = GetFldUiProp(rtfId, i).Trigger;
            string dsn = GetFldUiProp(rtfId, i).InputDsName;
            int inputDsType = (int)GetFldUiProp(rtfId, i).InputDsType;

            if (string.IsNullOrEmpty(v))
                v = "";
            result.Add("v", v);
            result.Add("s", inputDsType);
            if (trigger != 0)
                result.Add("a", trigger);
            if (!String.IsNullOrEmpty(dsn))
                result.Add("sn", dsn);
            string source = FldSource(rtfId, i);
            if (!string.IsNullOrEmpty(source))
                result.Add("src", source);
            // The read-only flag is sent only when the input data source type is 1.
            if (GetFldUiProp(rtfId, i).Readonly && inputDsType == 1)
                result.Add("r", 1);
            string txt = GetFldUiProp(rtfId, i).Txt;
            // The display text falls back to the value when the UI prop has none.
            if (string.IsNullOrEmpty(txt)) txt = v;
            result.Add("txt", txt);
            result.Add("xlcss", GetFldUiProp(rtfId, i).Xlcss);
            return result;
        }
        //Get Record JsonObj
        public object Record2JsonObj(int i = -1, string rtfIds = "")
        {
            // With i = -1 values come from row 0, while i is reported as -1 with an empty desc;
            // reading row 0 of an empty table appends it. rtfIds is a comma list parsed with
            // int.Parse, e.g. "3,7" gives keys F3 and F7, and a non-numeric entry throws
            // FormatException.
            var result = new Dictionary<string, object>();
            if (MultiRecords)
            {
                string desc = "";
                if (i >= 0)
                    desc = RecordDesc(i);
                result.Add("i", i);
                result.Add("desc", desc);
            }
            if (rtfIds == "")
            {
                foreach (var f in m_oTable.Flds())
                {
                    var fldObj = FldJsonObj(f.RtfId, i == -1 ? 0 : i);
                    result.Add("F" + f.RtfId.ToString(), fldObj);
                }
            }
            else
            {
                string[] idArr = rtfIds.Split(',');
                int rtfId = 0;
                for (int ii = 0; ii < idArr.Length; ii++)
                {
                    rtfId = int.Parse(idArr[ii]);
                    var fldObj = FldJsonObj(rtfId, i == -1 ? 0 : i);
                    result.Add("F" + rtfId.ToString(), fldObj);
                }
            }
            return result;
        }
        //Get Record JsonString
        public string Record2JsonString(int i = -1, string rtfIds = "")
        {
            var recordObj = Record2JsonObj(i, rtfIds);
            return JsonConvert.SerializeObject(recordObj);
        }
        //Get field name by field id
        public string FldName(int rtfId)
        {
            if (m_hRtfIdIndex.ContainsKey(rtfId))
            {
                return m_hRtfIdIndex[rtfId];
            }
            return "";
        }
        /// <summary>
        /// Explicit interface member that exposes the error info kept by ESBaseObj.
        /// </summary>
        CESError IESFormTable.ErrInfo
        {
            get
            {
                return base.ErrInfo;
            }
        }
    }
}
