/*
 * Gives query views their query data and scenario and can fill in the watermark text of the
 * function info. Unlike the form view model, the constructor does not build the watermark: the
 * caller runs MakeWaterMarkingWord with a connection state and the field values to use, and the
 * text is edited in place.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;
using System.Text.RegularExpressions;
using CLDBCommon;

namespace EsWeb.Models
{
    /// <summary>
    /// Only used by View logic
    /// </summary>
    public class MbQryViewModel:ESBaseObj
    {
        public override DBMSTypes DBMSType2 { get; set; }
        ESQryData m_oData;
        MbScenario m_oScenario;
        MbFuncInfo m_oFuncInfo;
        public MbQryViewModel(ESQryData data, MbScenario scenario, MbFuncInfo funcInfo)
        {
            m_oData = data;
            m_oScenario = scenario;
            m_oFuncInfo = funcInfo;
            _Init();
        }
        public MbScenario Scenario
        {
            get { return m_oScenario; }
        }
        public ESQryData QryData
        {
            get { return m_oData; }
        }
        /// <summary>
        /// Same four checks as for forms; MakeWaterMarkingWord relies on the last one before it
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
        }
        public void MakeWaterMarkingWord(CESTypeConnState st, Dictionary<int,string> allFlds)
        {
            if (!HasWaterMarking())
                return;
            //get user info
            var htValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var M = new cESM();
            M.Connect(st, "", "");
            M.getUserInfo(ref htValues, st.loginInfo.userId);

            foreach (string key in htValues.Keys)
            {
                m_oFuncInfo.ESWaterMarking.WaterMarking.Word = m_oFuncInfo.ESWaterMarking.WaterMarking.Word.Replace("<" + key + ">", htValues[key].ToString());
            }

            string value;
            cESQryFld f; 
            // allFlds maps query field ids to display values; each id is resolved through Qry20 to
            // its table and field ids, e.g. DtId 3 and FldId 9 give <T3.F9>, which is replaced by
            // that value.
            foreach (var fid in allFlds.Keys)
            {
                f = m_oData.Qry20.Flds.ItemById(fid);
                var sSetting = "T" + f.DtId.ToString() + ".F" + f.FldId.ToString();
                sSetting = "<" + sSetting + ">";
                m_oFuncInfo.ESWaterMarking.WaterMarking.Word = m_oFuncInfo.ESWaterMarking.WaterMarking.Word.Replace(sSetting, allFlds[fid]);
            }
            

            //clear not replaced label
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\<T.*?\>",
            System.Text.RegularExpressions.RegexOptions.Multiline);

            // Runs after both replacement passes, so only tokens starting with <T that are still
            // unmatched are removed.
            m_oFuncInfo.ESWaterMarking.WaterMarking.Word = regEx.Replace(m_oFuncInfo.ESWaterMarking.WaterMarking.Word, "");
        }
    }
}
