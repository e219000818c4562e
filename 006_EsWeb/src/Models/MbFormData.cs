using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace EsWeb.Models
{
    public class MbFormData
    {

        public Dictionary<string, MbFormTable> FormTables = new Dictionary<string, MbFormTable>();           //All FormTables
        public Dictionary<int, string[]> RtfIndex = new Dictionary<int, string[]>();                         //The index of rtfId in hashStr: k:= RtfId v:= Array<TableName, FldName>
        public Dictionary<int, string> TableIndex = new Dictionary<int, string>();                           //The index of rttId in hashStr: k:= RttId v:= TableName;

        public Dictionary<string, object> Dropdowns = new Dictionary<string, object>();        //Store all Dropdowns items
        public Dictionary<string, object> FormControl = new Dictionary<string, object>();      //Store the cosmetic conditions from EsMarkup
        public Dictionary<string, object> JsonObj = new Dictionary<string, object>();          //Json Object;
   

        //Construct
        public MbFormData()
        {

        }


        /// <summary>
        /// AddTable 
        /// </summary>
        public void AddTable(MbFormTable t)
        {
            // Re-adding a table name replaces the stored table, but the id indexes below keep
            // their first entries.
            if (FormTables.ContainsKey(t.TableName))
            {
                FormTables.Remove(t.TableName);
            }
            FormTables.Add(t.TableName, t);

            //Update TableIndex
            if (!TableIndex.ContainsKey(t.RttId))
            {
                TableIndex.Add(t.RttId, t.TableName);
            }


            //Update RtfIndex
            foreach (RtFld rtf in t.Flds())
            {
                if (!RtfIndex.ContainsKey(rtf.RtfId))
                {
                    RtfIndex.Add(rtf.RtfId, new string[] { t.TableName, rtf.FldName });
                }
            }
        }

        /// <summary>
        /// To acquire TableName according to rttId. Throws ESProgException if no table has the rttId
        /// </summary>
        public string GetTableNameByRttId(int rttId)
        {
            if (TableIndex.ContainsKey(rttId))
            {
                return TableIndex[rttId];
            }
            throw new ESProgException(string.Format("No table name with the rttId of {0}", rttId));
        }


        /// <summary>
        /// GetTableAndFldNameByRtfId.
        ///     To acquire tableName and fldName by rftId. 
        ///     When no field has the rftId, ESProgException will be thrown.
        /// </summary>
        public void GetTableAndFldNameByRtfId(int rtfId, out string tableName, out string fldName, out int rttId)
        {
            // The out values are set before the lookup because C# requires them assigned even on
            // the throwing path.
            rttId = 0;
            tableName = "";
            fldName = "";
            if (RtfIndex.ContainsKey(rtfId))
            {
                string[] ss = RtfIndex[rtfId];
                tableName = ss[0];
                fldName = ss[1];
                // The rttId comes from the current table object, not from TableIndex, so the two
                // can differ when a name was re-added with another rttId.
                rttId = (FormTables[tableName]).RttId;
                return;
            }
            else
            {
                throw new ESProgException(string.Format("No field with the rtfId of {0}", rtfId));
            }
        }


        /// <summary>
        /// JsonStrEmptyRecs
        /// </summary>
        /// <returns></returns>
        public string JsonStrEmptyRecs()
        {
            Dictionary<string, string> jsonK2V = new Dictionary<string, string>();
            string rttIdKey = "";
            // Keys are rttIds as strings, so two multi-record tables sharing an rttId make Add
            // throw.
            IEnumerable<MbFormTable> result = from x in this.FormTables.Values where x.MultiRecords select x;
            foreach (IESFormTable ft in result)
            {
                rttIdKey = ft.RttId.ToString();
                // Each value is already a JSON string, so it is embedded as a quoted string, not
                // as a nested object.
                jsonK2V.Add(rttIdKey, ft.Record2JsonString(-1, ""));
            }

            string jsonStrEmptyRecs = JsonConvert.SerializeObject(jsonK2V);

            return jsonStrEmptyRecs;
        }


        /// <summary>
        /// 2020/05/28 Used in Web20.
        /// Format likes
        ///          jsonObj := { 
        ///                       err: num,      // 0=No error, Others=Error (definition see EsErrInfo class)
        ///                       t64: {         // Under rttId = 64 form table
        ///                              n: num, // Record number
        ///                              desc: "Unit", // SummaryFldIds info
        ///                              data: [ {Nine column obj}, {Nine column obj}, ...]
        ///                              }
        ///                       dds = { dd50 = {val: "Table",
        ///                                       opts: [{val: "dt", txt: "Drug type"},
        ///                                              {val: "diag", txt: "Diag"},
        ///                                              {val: "test", txt: "Test"},
        ///                                              {val: "rx", txt: "Medication"},
        ///                                              {val: "timRx", txt: "Sch. Medication"},
        ///                                              {val: "diet", txt: "Diet"},
        ///                                              {val: "cmt", txt: "General comments"},
        ///                                              {val: "complPred", txt: "Complication"},
        ///                                              {val: "therapies", txt: "Treatment"},
        ///                                              {val: "therOutcome", txt: "Outcome"}]
        ///                              }
        ///                       }
        ///          }
        /// </summary>
        /// <returns></returns>
        public string JsonStrDtData()
        {
            // Clearing first lets repeated calls work; otherwise the second Add of "err" or a "t"
            // key would throw.
            JsonObj.Clear();
            JsonObj.Add("err", 0);
            // Tables go in before "dds", so a table key cannot collide with it.
            _JsonObjAddAllDt();
            _JsonObjAddDropdown();
            string jsonStrDtData = JsonConvert.SerializeObject(JsonObj);
            return jsonStrDtData;
        }


        /// <summary>
        /// For adding ALL Dt Obj to JsonObj
        /// </summary>
        void _JsonObjAddAllDt()
        {
            Dictionary<string, object> tObj;  //object of tbl
            List<object> tDataLst;          //List of tRecords
            IEnumerable<MbFormTable> result = from x in this.FormTables.Values where x.MultiRecords select x;
            foreach (IESFormTable ft in result)
            {
                tObj = new Dictionary<string, object>();
                tObj.Add("n", ft.RecordNum);
                tObj.Add("desc", ft.SummaryFldIds);
                tDataLst = new List<object>();
                // Records are read by index 0 to RecordNum - 1, so "data" has exactly n entries
                // and is empty when n is 0.
                for (int i = 0; i < ft.RecordNum; i++)
                {
                    tDataLst.Add(ft.Record2JsonObj(i, ""));
                }
                tObj.Add("data", tDataLst);
                // The key is "t" plus the rttId, e.g. rttId 64 gives "t64".
                JsonObj.Add("t"+ft.RttId.ToString(), tObj);
            }
        }

        /// <summary>
        /// For adding Dropdown Obj to JsonObj
        /// </summary>
        void _JsonObjAddDropdown()
        {
            if(JsonObj.ContainsKey("dds")){
                JsonObj.Remove("dds");
            }
            // The Dropdowns dictionary itself is placed here, so it is serialized with whatever it
            // holds at that moment.
            JsonObj.Add("dds", Dropdowns);
        }


        /// <summary>
        /// 2019/09/16
        /// formControl.ct = 0 => Multi Radios((Only 2 options) / checkbox
        /// </summary>
        public bool FormControlMulti(int rtfId)
        {
            // FormControl is keyed by rtfId as text, e.g. 50 is looked up as "50".
            if(FormControl == null || !FormControl.ContainsKey(rtfId.ToString()))
            {
                return false;
            }
            // The cast throws if the stored value is not a FormControlInfo.
            return ((FormControlInfo)FormControl[rtfId.ToString()]).ct == 0;
        }

        /// <summary>
        /// 2019/09/16
        /// </summary>
        public string FormControlMultiChar(int rtfId)
        {
            // A comma is the separator whenever the field has no entry or is not a multi-choice
            // control (ct other than 0).
            if (FormControl == null || !FormControl.ContainsKey(rtfId.ToString()))
            {
                return ",";
            }
            FormControlInfo fci = (FormControlInfo)FormControl[rtfId.ToString()];
            if(fci.ct != 0)
            {
                return ",";
            }
            // Only ct 0 entries use their own splitChar.
            return fci.splitChar;
        }

    }


}
