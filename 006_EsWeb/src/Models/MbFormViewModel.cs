/*
 * Prepares form data for views. The constructor copies the scenario's show type and layout onto
 * the form prop, takes the layout from the application settings for the connected database when
 * the scenario defers to them, and then fills in the watermark text. That text is edited in place
 * on the function info: user info placeholders first, then <T{table}.F{field}> placeholders from
 * row 0 of each form table, and any <T...> token still left is then removed. MakeChartOption is a
 * static helper that turns a chart definition and a DataTable into a JSON chart option with title,
 * legend and series, plus category and value axes for bar and line charts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESWeb10;
using System.Data;
using DataTable = System.Data.DataTable;
using Microsoft.Extensions.DependencyInjection;


using Newtonsoft.Json;
using System.Text.RegularExpressions;
using CLDBCommon;

namespace EsWeb.Models
{
    /*
     * Only used by View logic
     * */
    public class MbFormViewModel: ESBaseObj
    {
        public override DBMSTypes DBMSType2 { get; set; }
        CESTypeConnState m_st;
        MbFormProp m_oProp;
        MbFormData m_oData;
        MbScenario m_oScenario;
        MbFuncInfo m_oFuncInfo;
        public MbFormViewModel(MbFormProp prop, MbFormData data, MbScenario scenario, CESTypeConnState st, 
            MbFuncInfo funcInfo = null)
        {
            m_st = st;
            m_oProp = prop;             
            m_oData = data;
            m_oScenario = scenario;
            m_oFuncInfo = funcInfo;
            _Init();
        }
        public MbFormProp Prop
        {
            get { return m_oProp; }
        }
        public string JsonStrEmptyRecs
        {
            get { return m_oData.JsonStrEmptyRecs(); }
        }
        public string JsonStrDtData
        {
            get { return m_oData.JsonStrDtData(); }
        }
        /// <summary>
        /// All four checks must pass; MakeWaterMarkingWord relies on the last one before it
        /// dereferences ESWaterMarking.
        /// </summary>
        public bool HasWaterMarking()
        {
            if (m_oFuncInfo == null)
                return false;
            if (m_oFuncInfo.WaterMarkingUseType == CESEnum_WaterMarkingUseType.DontUse)
                return false;
            if (m_oFuncInfo.WaterMarkingUseRange.IndexOf("2") < 0)
                return false;
            if (m_oFuncInfo.ESWaterMarking == null)
                return false;
            return true;
        }

        void _Init()
        {
            m_oProp.ScenarioShowType = m_oScenario.ShowType;
            m_oProp.ScenarioLayout = m_oScenario.Layout;
            // Scenario values are copied first so that DfFromSetting can be replaced by the
            // setting for the connection's db.
            if (m_oProp.ScenarioLayout == Enum_ScenarioLayout.DfFromSetting)
            {
                m_oProp.ScenarioLayout = AppSetting.Current[m_st.db].ScenarioLayout;
            }
            MakeWaterMarkingWord();
        }
        void MakeWaterMarkingWord()
        {
            if (!HasWaterMarking())
                return;
             //get user info
            var htValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Opens a connection with the given state and loads the logged-in user's info; each
            // key k replaces the text <k>. The lookup dictionary ignores case but string.Replace
            // does not, so a placeholder must spell the key as returned.
            var M = new cESM();
            M.Connect(m_st, "", "");
            M.getUserInfo(ref htValues, m_st.loginInfo.userId);

            foreach (string key in htValues.Keys)
            {
                m_oFuncInfo.ESWaterMarking.WaterMarking.Word = m_oFuncInfo.ESWaterMarking.WaterMarking.Word.Replace("<" + key + ">", htValues[key].ToString());
            }

            foreach (var tbl in m_oData.FormTables.Values)
            {
                for (int index = 0; index < tbl.FldNum; index++)
                {
                    RtFld f = tbl.Flds(index);
                    // E.g. table 12 and field 5 give <T12.F5>, replaced by that field's row 0
                    // value as formatted by FldValue; on an empty table that read appends a row.
                    string sSetting = "T" + tbl.RttId.ToString() + ".F" + f.RtfId.ToString();
                    sSetting = "<" + sSetting + ">";
                    m_oFuncInfo.ESWaterMarking.WaterMarking.Word = m_oFuncInfo.ESWaterMarking.WaterMarking.Word.Replace(sSetting, tbl.FldValue(f.RtfId, 0));
                }
            }

            //clear not replaced label
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\<T.*?\>",
            System.Text.RegularExpressions.RegexOptions.Multiline);

            // The lazy pattern removes each remaining span from <T to the nearest >, so unmatched
            // field placeholders and any user placeholder starting with T are removed instead of
            // shown raw.
            m_oFuncInfo.ESWaterMarking.WaterMarking.Word = regEx.Replace(m_oFuncInfo.ESWaterMarking.WaterMarking.Word, "");
        }
        /// <summary>
        /// fieldsmap maps chart item RtfIds to DataTable column names, and an item id missing from
        /// it throws KeyNotFoundException. Pie charts return early; every other type goes through
        /// the bar and line path.
        /// </summary>
        public static string MakeChartOption(MbChart chart, DataTable dt, Dictionary<int, string> fieldsmap)
        {
            List<object> serieData;
            if (chart.Type == "pie")
            {
                serieData = new List<object>();
                var pieLegend = new { data = new List<string>() };
                // Without exchange, there is one slice per value field and all of them read row 0,
                // so a table with no rows gives no slices. With exchange, there is one slice per row from
                // the first name field and the first value field, and both must exist.
                if (chart.Exchange != 1)
                {
                    var paramData = from t in chart.Items
                                    where t.Type == "valuefield" && dt.Rows.Count > 0
                                    select new { name = t.Title, value = dt.Rows[0][fieldsmap[t.RtfId]].ToString() };
                    serieData.AddRange(paramData.ToArray());
                    pieLegend.data.AddRange(from n in paramData select n.name);
                }
                else
                {
                    var nameFld = chart.Items.FirstOrDefault(f => f.Type == "namefield");
                    var valueFld = chart.Items.FirstOrDefault(f => f.Type == "valuefield");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string rName = dt.Rows[i][fieldsmap[nameFld.RtfId]].ToString();
                        string rValue = dt.Rows[i][fieldsmap[valueFld.RtfId]].ToString();
                        serieData.Add(new { name = rName, value = rValue });
                        pieLegend.data.Add(rName);
                    }
                }
                return JsonConvert.SerializeObject(new
                {
                    title = new
                    {
                        text = chart.ShowTitle == 1 ? chart.Title : "",
                        left = GetChartTitleAlign(chart.Style),
                        textStyle = new
                        {
                            color = GetChartTitleColor(chart.Style)
                        }
                    },
                    legend = pieLegend,
                    series = new List<object>(){new{
                        type = "pie",
                        data = serieData
                    }}
                });
            }
            //bar, line
            List<object> serieData2 = new List<object>();
            var categoriesLegend = new { data = new List<string>() };
            // valueFlds is a lazy query that runs again at each enumeration, always in chart item
            // order.
            var valueFlds = from t in chart.Items
                            where t.Type == "valuefield"
                            select new { title = t.Title, name = fieldsmap[t.RtfId] };
            var nameFld2 = (from t in chart.Items
                            where t.Type == "namefield"
                            select fieldsmap[t.RtfId]).FirstOrDefault();
            // bar2 becomes an ordinary bar series and differs only by the axis swap below.
            string inType = chart.Type == "bar2" ? "bar" : chart.Type;
            object xAxis = null, yAxis = null;
            List<object> xAxisData = new List<object>();
            // With exchange there is one series per value field holding that column for every row;
            // legend entries are value field titles and categories come from the name field per
            // row, e.g. 2 value fields and 3 rows give 2 series of 3 values.
            if (chart.Exchange == 1)
            {
                foreach (var c in valueFlds)
                {
                    categoriesLegend.data.Add(c.title);
                    var serieData3 = new List<string>();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        serieData3.Add(dt.Rows[i][c.name].ToString());
                    }
                    serieData2.Add(new
                    {
                        name = c.title,
                        type = inType,
                        data = serieData3.ToArray()
                    });
                }
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (nameFld2 != null)
                        xAxisData.Add(dt.Rows[i][nameFld2].ToString());
                }
            }
            else
            {
                // Without exchange there is one series per row, named by the name field or empty
                // without one and holding that row's value fields; categories are the value field
                // titles, e.g. 3 rows and 2 value fields give 3 series of 2 values.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    var serie = from t in valueFlds select dt.Rows[i][t.name].ToString();
                    string rName = nameFld2 != null ? dt.Rows[i][nameFld2].ToString() : "";
                    serieData2.Add(new
                    {
                        name = rName,
                        type = inType,
                        data = serie.ToArray()
                    });
                    categoriesLegend.data.Add(rName);
                }
                xAxisData.AddRange(from f in valueFlds select f.title);
            }
            xAxis = new { type = "category", data = xAxisData };
            yAxis = new { type = "value" };
            // The swap puts the categories on the vertical axis and the values on the horizontal
            // one.
            if (chart.Type == "bar2")
            {
                object o = xAxis;
                xAxis = yAxis;
                yAxis = o;
            }
            return JsonConvert.SerializeObject(new
            {
                title = new
                {
                    text = chart.ShowTitle == 1 ? chart.Title : "",
                    left = GetChartTitleAlign(chart.Style),
                    textStyle = new
                    {
                        color = GetChartTitleColor(chart.Style)
                    }
                },
                legend = categoriesLegend,
                xAxis = xAxis,
                yAxis = yAxis,
                series = serieData2.ToArray()
            });
        }
        /// <summary>
        /// The style is read as "title.left=align&amp;title.textStyle.color=color": the first
        /// &amp;-part gives the align and the second the color, so a style without &amp; throws
        /// IndexOutOfRangeException in GetChartTitleColor.
        /// </summary>
        private static string GetChartTitleAlign(string style)
        {
            return style.Split('&')[0].Replace("title.left=", "");
        }
        private static string GetChartTitleColor(string style)
        {
            return style.Split('&')[1].Replace("title.textStyle.color=", "");
        }
    }
}
