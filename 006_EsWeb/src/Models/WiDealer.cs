/*
 * Prepares and submits one workflow step for work items: it loads the step's fillable fields,
 * builds a form table per data table with one pre-filled row, and gathers dropdown option lists.
 * Bind must run first, because queries use the bound connection state and dropdown and submit
 * calls use the bound ConnInfo. GetData runs _Init, which reads the step's field rows grouped by
 * RttId and fills desk fields from the user's system variables, loaded once by _GetSysVar;
 * _GetDropdown then fetches options for each distinct StdName. BatchSubmit passes the filled data
 * on, and failures at any stage are recorded through SetErr.
 */
using VeltaTra;
using CLDBCommon;
using System;
using EsWeb.Utility;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{
    public class WiDealer : ESBaseObj
    {

        /// <summary>
        /// Replaced by Bind; used for the dropdown fetch and for both submit calls.
        /// </summary>
        private ConnInfo thisConn = new ConnInfo();
        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// Keyed by DtName. Dictionary.Add throws on a repeated key, so each DtName must appear
        /// under only one run of RttId rows, and the dictionary is never cleared between loads.
        /// </summary>
        private Dictionary<string, IESFormTable> m_oDts = new Dictionary<string, IESFormTable>();
        private String m_sRtId = "";
        private String m_sWiIds = "";
        private String m_sRcIds = "";
        private CESTypeConnState m_oSt;
        private Int32 m_iTid;
        private Int32 m_iIsBack;
        /// <summary>
        /// System variable values keyed by StdId, filled at most once per instance through
        /// m_bGotSysVar.
        /// </summary>
        private Dictionary<Int32, String> m_hSysVar = new Dictionary<int, string>();
        private Boolean m_bGotSysVar = false;
        /// <summary>
        /// Dropdown option lists keyed by StdName, shared by every field with that name.
        /// </summary>
        private Dictionary<string, ArrayList> m_hDDs = new Dictionary<string, ArrayList>();

        public Dictionary<string, ArrayList> Dropdowns
        {
            get { return m_hDDs; }
        }
        public Dictionary<string, IESFormTable> Tables
        {
            get { return m_oDts; }
        }

        public String WiIds
        {
            get { return m_sWiIds; }
        }

        public String RcIds
        {
            get { return m_sRcIds; }
        }

        public String RtId
        {
            get { return m_sRtId; }
        }

        public Int32 TaskId
        {
            get { return m_iTid; }
        }

        public Int32 IsBack
        {
            get { return m_iIsBack; }
        }

        /// <summary>
        /// Must be called before GetData or BatchSubmit, since m_oSt is null until then.
        /// </summary>
        public void Bind(CESTypeConnState st,ConnInfo conn)
        {
            m_oSt = st;
            thisConn = conn;
        }
        
        /// <summary>
        /// The tables must be built by _Init before _GetDropdown, because the dropdown scan reads
        /// them. A second call on the same instance meets the tables already added by the first.
        /// </summary>
        public void GetData(String rtId, Int32 tId, String wiIds, String rcIds, Int32 isBack)
        {
            m_sRtId = rtId;
            m_iTid = tId;
            _Init(rtId, tId);

            _GetDropdown();

            m_sWiIds = wiIds;
            m_sRcIds = rcIds;
            m_iIsBack = isBack;
        }

        private Boolean _Init(String rtId, Int32 tId)
        {
            DBQry qry = new DBQry();
            qry.Connect(m_oSt, "", "");
            qry.SetTableName("ES_v_WxWftFld", "", "");

            qry.AddField("RtId", "", ESDataTypes.Str, "", "");
            qry.AddField("TId", "", ESDataTypes.Int, "", "");
            qry.AddField("RttId", "", ESDataTypes.Int, "", "");
            qry.AddField("RtfId", "", ESDataTypes.Int, "", "");
            qry.AddField("DtName", "", ESDataTypes.Str, "", "");
            qry.AddField("FldName", "", ESDataTypes.Str, "", "");
            qry.AddField("BaseType", "", ESDataTypes.Int, "", "");
            qry.AddField("SpecialBaseType", "", ESDataTypes.Int, "", "");
            qry.AddField("L", "", ESDataTypes.Int, "", "");
            qry.AddField("StdName", "", ESDataTypes.Str, "", "");
            qry.AddField("StdType", "", ESDataTypes.Int, "", "");
            qry.AddField("StdId", "", ESDataTypes.Int, "", "");


            qry.SetFilter("RtId", rtId, "=");
            qry.SetFilter("TId", tId, "=");
            // Ordering by RttId keeps each table's rows together, which the grouping loop below
            // depends on.
            qry.SetOrderFld("RttId", false);

            if (!qry.GetList(0, false,0))
            {
                SetErr(qry.ErrInfo);
                return false;
            }

            // A query that succeeds with no rows also counts as failure, with a message that the
            // step has no fields to fill in.
            if (qry.RecordNum == 0)
            {
                SetErr("工作流的这一步没有可填报的字段。");
                return false;
            }

            // Starts at 0, so the first row opens a table as long as its RttId is not 0.
            Int32 rttId = 0;
            Int32 qRttId = 0;
            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
            rtTableRepo.Connect(m_oSt, "", "");
            // Table and field definitions, used below only to read each field's NotNull flag.
            ESRtTables tables = rtTableRepo.GetAll(rtId, true, false, false, false);
            IESFormTable oFrm = new MbFormTable();
            String dtName = "";
            for (Int32 i = 0; i < qry.RecordNum; i++)
            {
                qRttId = qry.GetFldValue<Int32>("RttId", i,false);


                // A new table opens each time RttId changes; for example, RttId values 3, 3, 5
                // produce two tables.
                if (qRttId != rttId)
                {
                    dtName = qry.GetFldValue<string>("DtName", i,false);
                    oFrm = new MbFormTable();
                    oFrm.SetTable(qRttId, dtName, false);
                    m_oDts.Add(dtName, oFrm);                    

                    rttId = qRttId;
                }

                // These rows still open their table when RttId changes, but they add no field to
                // it.
                if (qry.GetFldValue<int>("StdType", i, false) == 2)
                {
                    continue;
                }

                RtFld fld = new RtFld();
                fld.RtfId = qry.GetFldValue<int>("RtfId", i, false);
                fld.FldName = qry.GetFldValue<string>("FldName", i, false);
                fld.BaseType = (CESEnum_BaseType)qry.GetFldValue<int>("BaseType", i, false);

                // The alias is filled from FldName as well, so alias and name are equal.
                fld.FldAlias = qry.GetFldValue<string>("FldName", i, false);
                fld.StdType = qry.GetFldValue<int>("StdType", i, false);
                fld.StdId = qry.GetFldValue<int>("StdId", i, false);
                fld.StdName = qry.GetFldValue<string>("StdName", i, false);

                fld.UiProp.Init(qry.GetFldValue<int>("SpecialBaseType", i, false), _GetInputDsTypeFromStdType(fld.StdType), fld.StdName, 0);
                // The field is looked up by its table's dtName and its FldName in the definitions
                // loaded above.
                fld.Required = tables.Item(dtName).Fields.Item(fld.FldName).NotNull;

                oFrm.AddField(fld);

            }

            // AddRow and the desk pre-fill below apply to every table opened in the loop. The new
            // row is row 0.
            foreach (IESFormTable frm in m_oDts.Values)
            {
                oFrm = frm;
                oFrm.AddRow();
                var desks = from x in oFrm.Flds()
                            where x.StdType == (int)CESEnum_StdType.desk
                            select x;

                foreach (RtFld fld in desks)
                {
                    // Called inside the loop, but the flag makes it query at most once, and only
                    // when some table has a desk field.
                    _GetSysVar();

                    if (m_hSysVar.ContainsKey(fld.StdId))
                    {
                        // Writes the user's value into row 0, the row just added, at the field's
                        // RtfId.
                        oFrm.SetFldValue(m_hSysVar[fld.StdId], fld.RtfId, 0);
                    }
                }
            }
            
            return true;

        }

        /// <summary>
        /// If the query fails the flag stays false, so a later call tries again. When it succeeds,
        /// the flag is set even if no rows were found.
        /// </summary>
        private void _GetSysVar()
        {
            if (m_bGotSysVar)
            {
                return;
            }
            else
            {
                DBQry qry = new DBQry();
                qry.Connect(m_oSt, "", "");
                qry.SetTableName("ES_v_WxSysVar", "", "");
                qry.AddField("UserId", "", ESDataTypes.Int, "", "");
                qry.AddField("StdId", "", ESDataTypes.Int, "", "");
                qry.AddField("V", "", ESDataTypes.Str, "", "");
                qry.SetFilter("UserId", m_oSt.loginInfo.userId, "=");
                if (!qry.GetList(0, false, 0))
                {
                    return;
                }

                Int32 stdId = 0;
                String v = "";
                for (Int32 i = 0; i < qry.RecordNum; i++)
                {
                    stdId = qry.GetFldValue<Int32>("StdId", i, false);
                    v = qry.GetFldValue<String>("V", i, false);

                    // A repeated StdId keeps the value of its last row.
                    if (!m_hSysVar.ContainsKey(stdId))
                    {
                        m_hSysVar.Add(stdId, v);
                    }
                    else
                    {
                        m_hSysVar[stdId] = v;
                    }
                }

                m_bGotSysVar = true;
            }
        }



        /// <summary>
        /// Fetches each StdName's options once across all tables. A later field with the same
        /// StdName reuses the first list, even if its StdId differs.
        /// </summary>
        private void _GetDropdown()
        {
            List<Object> lst = new List<Object>();

            String name = "";
            Int32 stdId = 0;
            ArrayList dds = null;

            foreach (IESFormTable t in m_oDts.Values)
            {
                var ddFields = from x in t.Flds()
                               where x.StdType == (int)CESEnum_StdType.dropdowns
                               select x;

                foreach (RtFld f in ddFields)
                {
                    stdId = f.StdId;
                    

                    name = f.StdName;
                    if (!m_hDDs.ContainsKey(name))
                    {
                        dds = EsWebCore.GetDropdown(thisConn, stdId);
                        m_hDDs.Add(name, dds);
                    }

                }
            }

        }


        /// <summary>
        /// Maps the dropdowns, tree and list standard types to the matching input source type; any
        /// other value maps to general.
        /// </summary>
        private int _GetInputDsTypeFromStdType(int stdType)
        {
            CESEnum_InputDsType inputDsType;
            switch (stdType)
            {
                case (int)CESEnum_StdType.dropdowns:
                    inputDsType = CESEnum_InputDsType.dropdown;
                    break;
                case (int)CESEnum_StdType.tree:
                    inputDsType = CESEnum_InputDsType.tree;
                    break;
                case (int)CESEnum_StdType.list:
                    inputDsType = CESEnum_InputDsType.list;
                    break;
                default:
                    inputDsType = CESEnum_InputDsType.general;
                    break;
            }


            return (int)inputDsType;
        }

        /// <summary>
        /// isBack selects BackWis or DealWis. On failure, the returned info text and eff count
        /// become a Dialog-type error and false is returned.
        /// </summary>
        public Boolean BatchSubmit(String wiIds, String data, String rtId, String rcIds, Boolean isBack)
        {
            Int32 eff = 0;
            String info = "";
            if (isBack)
            {
                if (!EsWebCore.BackWis(thisConn, wiIds, data, rtId, rcIds, ref eff, ref info))
                {
                    SetErr(info, eff, CESEnum_ErrType.Dialog);
                    return false;
                }
            }
            else if (!EsWebCore.DealWis(thisConn, wiIds, data, rtId, rcIds, ref eff, ref info))
            {
                SetErr(info, eff, CESEnum_ErrType.Dialog);
                return false;
            }

            return true;
        }

    }
}
