/*
 * Carries data into a freshly opened book and then prepares the template XML that the web view
 * renders. GetTmpDesignInfo loads the template, its tables (m_oESTabs), its rules (m_oRuleQrys,
 * m_oRuleUpds) and the user's permissions into thisBook. The methods that copy data or walk fields
 * read that state, so it has to be loaded before them. ProcTransData_ writes values through
 * m_oLocalDba inside a local transaction. It copies "no clear" fields from the previous record
 * (noClear) and writes passed-in values (TransData). It returns, by ref, a "T<id>:F<id>,…;…" list
 * of changed fields. ProcView_ then narrows print rights and marks cells in the "ts" node of
 * moTpRoot with lock, hide, css and format attributes.
 */
using CLDBCommon;
using VeltaTra;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Xml;

#nullable disable

namespace EsWeb.Utility.ESWebCore
{
    public partial class WebBookRepo : ESBaseObj
    {
        /// <summary>
        /// Runs two steps in order. The first copies no-clear fields from the last record only for
        /// a new, unlinked book whose previous record (lastKK) belongs to the same template
        /// (lastRepref equals RtId). The second writes the passed-in values for books that have
        /// transfer data or are links, and only when TransPara is not null. Both steps update
        /// sChangedFlds, so the second step sees the fields the first one recorded.
        /// </summary>
        void ProcTransData_(
                    ref string sChangedFlds, string lastRepref, string lastKK, ref bool bNoClearDetail
                , Dictionary<string, System.Collections.ArrayList> TransPara)
        {


            if (!thisBook.IsLink
                && thisBook.IsNew
                && !string.IsNullOrWhiteSpace(lastRepref)
                && !string.IsNullOrWhiteSpace(lastKK)
                && lastRepref == thisBook.RtId
                && lastKK.Length > 0)
            {


                noClear(lastKK, thisBook.kk, ref bNoClearDetail, ref sChangedFlds);
            }

            if (thisBook.hasTransData || thisBook.IsLink)
            {
                if (TransPara != null)
                {
                    TransData(TransPara, ref sChangedFlds, thisBook.kk);
                }
            }
        }
        /// <summary>
        /// Copies every field marked NoClear from record sLastKK into the new record kk and records
        /// the copied fields in changedFlds. It always returns true. changedFlds is parsed as
        /// "table:fields" entries split on ';'. A repeated table name makes Add throw, and so does
        /// an entry without ':' (it fails on the missing index). Both checks run before the try
        /// block.
        /// </summary>
        bool noClear(string sLastKK, string kk, ref bool bNoClearDetail, ref string changedFlds)
        {


            Dictionary<string, string> TabFld = new Dictionary<string, string>();


            cESParams oPara = new cESParams();

            if (changedFlds.Length > 0)
            {
                foreach (string changedFld in changedFlds.Split(';'))
                {
                    TabFld.Add(changedFld.Split(':')[0], changedFld.Split(':')[1]);
                }
            }

            // A failure inside the loop rolls back every copy made so far and is not passed on.
            // changedFlds is still rebuilt below from whatever TabFld holds at that point.
            try
            {
                m_oLocalDba.BeginTrans();

                // Holds one comma list per part table of a multi-part table. The index is the
                // field's HeadMark, so HeadMark has to be 0, 1 or 2 here.
                string[] fldsForMp = new string[] { "", "", "" };


                foreach (ESRtTable tab in m_oESTabs)//普通表的非清单字段处理
                {
                    string flds = "";
                    string chgFlds = "";
                    string sTab = "T" + tab.Id;
                    fldsForMp = new string[] { "", "", "" };
                    for (int i = 0; i < tab.Fields.Count; i++)
                    {//普通表清单中非清字段处理：保存当前带出的值。
                        ESRtField fld = tab.Fields.Item(i);
                        if (fld.NoClear)
                        {
                            string sFld = "F" + fld.Id;
                            // A single table has one row per record, so the value is copied with
                            // an in-place update. The update only runs when the last record's
                            // value is non-empty, so an empty value never overwrites the new
                            // record.
                            if (tab.Style == CESEnum_TabStyle.ESS_SING)
                            {
                                string sSql = "select " + sFld + " from " + sTab + " where kk='" + sLastKK.Replace("'", "''") + "'";
                                using (IESRecordset rs = m_oLocalDba.ExecQuery(sSql, oPara))
                                {
                                    if (rs.get_fields(0) != "")
                                    {
                                        // Placeholders are replaced by plain text substitution.
                                        // Only sLastKK has its quotes doubled. kk is the newly
                                        // generated key.
                                        sSql = "update @t set @f=(select @f from @t where kk='@kk0') where kk='@kk1' ";
                                        sSql = sSql.Replace("@t", sTab);
                                        sSql = sSql.Replace("@f", sFld);
                                        sSql = sSql.Replace("@kk0", sLastKK.Replace("'", "''"));
                                        sSql = sSql.Replace("@kk1", kk);
                                        m_oLocalDba.ExecSql(ref sSql, oPara);
                                    }
                                }
                            }

                            // Every no-clear field is reported as changed, whatever the table
                            // style, even when a single-table value was skipped as empty.
                            Pubfunc.f_appItemToList(sFld, ref flds, ",");

                            Pubfunc.f_appItemToList(sFld, ref chgFlds, ",");
                            if (tab.Style == CESEnum_TabStyle.ESS_MULTPARA)
                            {
                                Pubfunc.f_appItemToList(sFld, ref fldsForMp[fld.HeadMark], ",");
                            }

                        }
                    }
                    // Detail tables are copied by duplicating rows rather than updating them.
                    // bNoClearDetail tells the caller that the new record already has detail rows.
                    if (tab.Style != CESEnum_TabStyle.ESS_SING && flds.Length > 0)
                    {
                        bNoClearDetail = true;

                        // Multi-part tables are stored as three part tables T<id>_0 to T<id>_2, so
                        // the loop runs three times. Other detail tables run once on T<id>.
                        int iMax = tab.Style == CESEnum_TabStyle.ESS_MULTPARA ? 2 : 0;

                        for (int j = 0; j <= iMax; j++)
                        {

                            string sPartTab = sTab;
                            if (tab.Style == CESEnum_TabStyle.ESS_MULTPARA)
                            {
                                flds = fldsForMp[j];
                                sPartTab = sTab + "_" + j;
                            }

                            if (!string.IsNullOrEmpty(flds))
                            {
                                // rn is copied so the rows keep their row numbers. Part 0 also
                                // copies cn. Example: table 5 is multi-part, with F7 at HeadMark 0
                                // and F9 at HeadMark 2. T5_0 copies "cn,rn,F7", T5_1 is skipped as
                                // empty, and T5_2 copies "rn,F9".
                                flds = "rn," + flds;

                                if (tab.Style == CESEnum_TabStyle.ESS_MULTPARA && j == 0)
                                {
                                    flds = "cn," + flds;
                                }

                                string sSql = "insert into @t (kk,@f) select '@kk1',@f from @t where kk='@kk0' ";
                                sSql = sSql.Replace("@t", sPartTab);
                                sSql = sSql.Replace("@f", flds);
                                sSql = sSql.Replace("@kk0", sLastKK.Replace("'", "''"));
                                sSql = sSql.Replace("@kk1", kk);
                                m_oLocalDba.ExecSql(ref sSql, oPara);
                            }
                        }
                    }

                    // Here the entry is keyed by the whole table name T<id>, even for multi-part
                    // tables. TransData keys the same fields by part-table name.
                    if (chgFlds.Length > 0)
                    {
                        if (TabFld.ContainsKey(sTab))
                        {
                            Pubfunc.f_mergeSet(TabFld[sTab], ref chgFlds);
                            TabFld[sTab] = chgFlds;
                        }
                        else
                        {
                            TabFld.Add(sTab, chgFlds);
                        }
                    }

                }
                m_oLocalDba.CommitTrans();
            }
            catch (Exception e)
            {
                m_oLocalDba.RollbackTrans();
            }


            if (TabFld.Count > 0)
            {
                // Rebuilds the changed-field string with the same ';' and ':' separators that the
                // parse above splits on.
                changedFlds = joinHash(ref TabFld, ";", ":", true);
            }




            return true;
        }

        /// <summary>
        /// Finds a field by id or name. The name may be qualified as "x.name", and only the part
        /// after the first dot is matched. A leading dot does not count as a qualifier, because
        /// IndexOf must be greater than 0. A numeric name is compared with field Ids, any other
        /// name with field Names. The first match in table order wins. When nothing matches it
        /// returns null and leaves tab untouched.
        /// </summary>
        public ESRtField GetFldObj(string FldName, ESRtTables tabs, ref ESRtTable tab)
        {
            string sRtId = "";
            string sFldName;

            if (FldName.IndexOf(".") > 0)
            {
                sRtId = FldName.Split('.')[0];
                sFldName = FldName.Split('.')[1];
            }
            else
            {
                sFldName = FldName;
            }

            ESRtTable objT = null;
            ESRtField objF = null;
            for (int i = 0; i < tabs.Count; i++)
            {
                for (int j = 0; j < tabs[i].Fields.Count; j++)
                {
                    // The numeric test runs for each field, so a field whose Name is all digits
                    // can only be found through its Id.
                    if (Pubfunc.IsNumeric(sFldName))
                    {
                        if (tabs[i].Fields[j].Id.ToString() == sFldName)
                        {
                            objT = tabs[i];
                            objF = tabs[i].Fields[j];
                            break;
                        }
                    }
                    else
                    {
                        if (tabs[i].Fields[j].Name == sFldName)
                        {
                            objT = tabs[i];
                            objF = tabs[i].Fields[j];
                            break;
                        }
                    }
                }
                if (objT != null)
                {
                    break;
                }
            }

            if (objF == null)
            {
                return null;
            }
            else
            {
                tab = objT;
                return objF;
            }

        }

        /// <summary>
        /// Writes the values in TransPara into the new record kk. Each key is a field reference
        /// accepted by GetFldObj. A single-table field takes the first element of its list. Fields
        /// of detail tables are grouped per table and inserted as one row per list element. The
        /// touched tables and fields are merged into changedFlds, keyed by part-table name for
        /// multi-part tables.
        /// </summary>
        void TransData(Dictionary<string, System.Collections.ArrayList> TransPara, ref string changedFlds, string kk)
        {
            string sChgFlds;
            string tab0;
            string fromfld;
            string DestSql;
            string sTab;
            string sFld;
            ESRtField objF;
            // This is a placeholder so it can be passed by ref. GetFldObj replaces it with the
            // table that owns each field.
            ESRtTable objT = new ESRtTable();
            Dictionary<string, string> TabFld = new Dictionary<string, string>();


            Dictionary<string, string> TabList = new Dictionary<string, string>();

            if (changedFlds.Length > 0)
            {
                foreach (string changedFld in changedFlds.Split(';'))
                {
                    TabFld.Add(changedFld.Split(':')[0], changedFld.Split(':')[1]);
                }
            }

            int detNum = TransPara.Count;
            bool startTrans = false;
            try
            {
                startTrans = m_oLocalDba.BeginTrans();

                cESParams oPara = new cESParams();


                foreach (string fld in TransPara.Keys)
                {
                    if (fld == "")
                    {
                        continue;
                    }
                    // A key that matches no field leaves objF null. The next lines then throw, and
                    // the catch block rolls back and rethrows.
                    objF = GetFldObj(fld, m_oESTabs, ref objT);

                    object fldValue = TransPara[fld][0];

                    sTab = "T" + objT.Id;
                    sFld = "F" + objF.Id;
                    if (objT.Style == CESEnum_TabStyle.ESS_MULTPARA)
                    {
                        sTab = sTab + "_" + objF.HeadMark;
                    }
                    if (objT.Style == CESEnum_TabStyle.ESS_SING)//单项表传值处理。
                    {
                        // A null or empty value leaves the existing value of the single-table
                        // field unchanged.
                        if (fldValue != null && fldValue.ToString() != "")
                        {
                            DestSql = "update " + sTab + " set " + sFld + "='"
                                + fldValue.ToString().Replace("'", "''") + "' where kk='" + kk + "' "; //此处kk是系统新产生的。
                            m_oLocalDba.ExecSql(ref DestSql, oPara);
                        }
                    }
                    else
                    {

                        // The original TransPara keys are stored, not the F ids, because the
                        // insert loop below reads the values back through these keys.
                        if (TabList.ContainsKey(sTab))
                            TabList[sTab] = TabList[sTab] + "," + fld;
                        else
                            TabList.Add(sTab, fld);
                    }

                    // Each field is recorded as changed even when its value was empty and skipped.
                    tab0 = sTab;
                    if (TabFld.ContainsKey(tab0))
                    {
                        sChgFlds = TabFld[tab0];
                        Pubfunc.f_appItemToList(sFld, ref sChgFlds);
                        TabFld[tab0] = sChgFlds;
                    }
                    else
                    {
                        TabFld.Add(tab0, sFld);
                    }



                }

                // changedFlds is rebuilt before the detail inserts. If an insert later throws, the
                // caller does not receive this updated value, because the exception propagates.
                if (TabFld.Count > 0)
                {
                    changedFlds = joinHash(ref TabFld, ";", ":", true);
                }


                // With no detail fields, the work ends here and the transaction is committed
                // early.
                if (TabList.Count == 0)
                {
                    if (startTrans)
                    {
                        m_oLocalDba.CommitTrans(); ;
                    }

                    return;
                }

                foreach (string tab in TabList.Keys)
                {
                    string insFlds = "";
                    string sValues = "";
                    sTab = tab;
                    objT = m_oESTabs.Item(sTab);

                    string[] DetaFlds = TabList[tab].Split(',');
                    // The row count comes from the first field of the group. Every other field in
                    // the group is read at the same indexes, so it needs at least that many
                    // values.
                    int DetaNum = TransPara[DetaFlds[0]].Count;
                    int DetlNum = 0;


                    for (int j = 0; j < DetaFlds.Length; j++)
                    {
                        fromfld = DetaFlds[j];
                        objF = GetFldObj(fromfld, m_oESTabs, ref objT);

                        // The column list is built once per table. Its order follows DetaFlds,
                        // which is also the order the value loop below appends values in.
                        if (j == 0)
                        {
                            insFlds = "kk,rn";
                            if (objT.Style == CESEnum_TabStyle.ESS_MULTPARA && objF.HeadMark == 0)
                            {
                                insFlds += ",cn";
                            }
                        }
                        insFlds += ",F" + objF.Id;
                    }
                    DetlNum = 0;
                    // Part 0 of a multi-part table holds a grid of values. Its column count is the
                    // number of values given for the first field of part _2 of the same table.
                    // That part must therefore also appear in TabList.
                    if (tab.EndsWith("_0"))
                    {
                        DetlNum = TransPara[TabList[tab.Substring(0, tab.Length - 2) + "_2"].Split(',')[0]].Count;
                    }
                    for (int j = 1; j <= DetaNum; j++)
                    {
                        for (int i = 0; i < DetaFlds.Length; i++)
                        {
                            fromfld = DetaFlds[i];


                            objF = GetFldObj(fromfld, m_oESTabs, ref objT);
                            int iRn = j;
                            int iCn = 1;
                            if (objT.Style == CESEnum_TabStyle.ESS_MULTPARA && objF.HeadMark == 0)
                            {
                                // Spreads the flat list row by row across DetlNum columns.
                                // Example: with DetlNum = 3, j = 1 gives rn 1 and cn 1, j = 3
                                // gives rn 1 and cn 3, and j = 4 gives rn 2 and cn 1. If part _2
                                // has zero values, DetlNum is 0 and this division throws.
                                iRn = (j - 1) / DetlNum + 1;
                                iCn = (j - 1) % DetlNum + 1;

                            }
                            if (i == 0)
                            {
                                sValues = "'" + kk + "', " + iRn.ToString();
                                if (objT.Style == CESEnum_TabStyle.ESS_MULTPARA && objF.HeadMark == 0)
                                {
                                    sValues = sValues + ", " + iCn.ToString();
                                }
                            }
                            // Every value is written as a quoted string with its quotes doubled. A
                            // null element becomes '' because Convert.ToString returns an empty
                            // string.
                            sValues += ", '" + Convert.ToString(TransPara[fromfld][j - 1]).Replace("'", "''") + "'";
                        }

                        DestSql = "insert into @t1(@f1) values( @f0 )";
                        DestSql = DestSql.Replace("@t1", sTab);
                        DestSql = DestSql.Replace("@f1", insFlds);
                        DestSql = DestSql.Replace("@f0", sValues);

                        m_oLocalDba.ExecSql(ref DestSql, oPara);

                    }



                }
                if (startTrans)
                {
                    m_oLocalDba.CommitTrans(); ;
                }

            }
            catch (Exception e)
            {
                // Commit and rollback happen only when BeginTrans reported starting a transaction
                // in this call. The error is passed on, so the open fails with it.
                if (startTrans)
                {
                    m_oLocalDba.RollbackTrans(); ;
                }
                throw;
            }

        }

        /// <summary>
        /// Settles whether printing is allowed, then decorates the template XML for display. It
        /// marks locked and hidden cells, css classes and number formats. It also rebuilds the rule
        /// input variables into inputsRoot and stores the link-field ids on thisBook. Any error is
        /// rethrown as a plain Exception that carries only the message.
        /// </summary>
        public void ProcView_(ref System.Xml.XmlElement inputsRoot, bool bNoClearDetail, string sLockFlds, string sHideFlds)
        {
            try
            {

                // canPrintCase starts from the user's template permission set in GetTmpDesignInfo.
                // This block can only replace it with a task's print flag, so printing stays off
                // when the permission is off.
                if (thisBook.canPrintCase)
                {
                    cWorkflowRepo objWf = new cWorkflowRepo();
                    objWf.Connect(m_oLocalDba);
                    if (!string.IsNullOrWhiteSpace(thisBook.WiId))
                    {


                        // With a work item, the task is looked up by thisBook.wftId. A read-only
                        // book uses the task's read-print flag; an editable book uses the normal
                        // print flag.
                        cWfTask objTask = objWf.GetOneTask(thisBook.wftId, false);
                        if (objWf.ErrNumber != 0)
                        {
                            EchoErr(objWf);
                        }

                        if (thisBook.IsReadOnly)
                            thisBook.canPrintCase = objTask.PrtReadEnabled;
                        else
                            thisBook.canPrintCase = objTask.PrtEnabled;
                    }
                    else
                    {
                        objWf.Connect(m_conn, "", "");

                        // Without a work item, the last completed task of the record decides the
                        // flag. If there is no such task, the permission value is kept.
                        cWfTask objTask = objWf.GetLastCompleteTask(thisBook.RcId);
                        if (objWf.ErrNumber != 0)
                        {
                            EchoErr(objWf);
                        }
                        if (objTask != null)
                        {
                            thisBook.canPrintCase = objTask.PrtReadEnabled;
                        }

                    }
                }

                if (thisBook.canPrintCase)
                {
                    ESSheetPropRepo printPropRepo = new ESSheetPropRepo();
                    printPropRepo.Connect(m_conn, "", "");
                    printPropRepo.Init(thisBook.RtId, 0);
                    printPropRepo.Load(false);
                    // Print properties are only stored when the sheet property record returns a
                    // non-empty value. Otherwise thisBook.PrintProp keeps its previous value.
                    if (!string.IsNullOrEmpty(printPropRepo.Prop()))
                    {
                        thisBook.PrintProp = printPropRepo.Prop();
                    }
                }


                XmlElement tsRootNode = moTpRoot.SelectSingleNode("ts") as System.Xml.XmlElement;

                // Lock and hide marks are applied first. The css and format passes below only add
                // their own attributes to the same field nodes.
                case_setArea(ref tsRootNode, sLockFlds, sHideFlds, thisBook.IsReadOnly, thisBook.bWiIsReadOnly);

                XmlElement cssNode = moTpRoot.SelectSingleNode("WebContent/css") as XmlElement;
                if (cssNode != null)
                {
                    setFldCss(ref tsRootNode, ref cssNode);
                }

                XmlNode chartsNode = moTpRoot.SelectSingleNode("WebContent/charts");

                XmlNode bksNode = moTpRoot.SelectSingleNode("WebContent/bk");
                XmlElement stsNode = moTpRoot.SelectSingleNode("WebContent/sts") as XmlElement;


                setFldFormat(ref stsNode, ref tsRootNode);

                // inputsRoot is replaced with a new element, so whatever element the caller passed
                // in is discarded.
                GetInputParaInRules(ref inputsRoot);
                thisBook.LinkFlds = GetLinkFlds();



            }
            catch (Exception e)
            {

                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Collects the Ids of all fields that have a link type other than LinkNone, across every
        /// table, into one list.
        /// </summary>
        private string GetLinkFlds()
        {
            string linkFlds = "";
            for (int i = 0; i < m_oESTabs.Count; i++)
            {
                ESRtTable objT = m_oESTabs.Item(i);
                for (int j = 0; j < objT.Fields.Count; j++)
                {
                    ESRtField objF = objT.Fields.Item(j);
                    if (objF.LinkType != Enum_LinkType.LinkNone)
                    {
                        Pubfunc.f_appItemToList(objF.Id.ToString(), ref linkFlds);
                    }
                }
            }
            return linkFlds;
        }

        /// <summary>
        /// For each css entry that lists fields, tags the matching field nodes under "t/f" with an
        /// xl attribute holding the entry's id. Field ids with no matching node are skipped. An
        /// entry without an id attribute throws.
        /// </summary>
        void setFldCss(ref XmlElement tsNode, ref System.Xml.XmlElement cssNode)
        {
            if (cssNode == null)
            {
                return;
            }
            // In XPath an absent flds attribute compares false, so this selects only entries whose
            // flds attribute is present and non-empty.
            XmlNodeList xlNodes = cssNode.SelectNodes("xl[@flds!='']");

            string flds;
            string xl;
            string id;
            XmlNode fNode;

            foreach (XmlElement xlNode in xlNodes)
            {
                id = xlNode.Attributes["id"].Value;
                flds = xlNode.GetAttribute("flds");

                string[] arrFlds = flds.Split(',');
                for (int j = 0; j < arrFlds.Length; j++)
                {
                    fNode = tsNode.SelectSingleNode("t/f[@i='" + arrFlds[j] + "']");
                    if (fNode != null)
                    {
                        Util.SetAttribute(fNode, "xl", id);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same as setFldCss, but uses the "st" entries of the sts node and writes an st
        /// attribute. Without a sts node nothing is marked.
        /// </summary>
        void setFldFormat(ref XmlElement stsRoot, ref XmlElement tsNode)
        {
            if (stsRoot == null)
            {
                return;
            }
            XmlNodeList xlNodes = stsRoot.SelectNodes("st[@flds!='']");

            string flds;
            string st;
            string id;
            foreach (XmlElement xlNode in xlNodes)
            {
                id = xlNode.Attributes["id"].Value;
                flds = xlNode.GetAttribute("flds");

                string[] arrFlds = flds.Split(',');
                for (int j = 0; j < arrFlds.Length; j++)
                {
                    Util.SetAttribute(tsNode.SelectSingleNode("t/f[@i='" + arrFlds[j] + "']"), "st", id);
                }
            }
        }

        /// <summary>
        /// Builds an "allInputVars" element with one InputVars child per query rule whose spec
        /// declares input variables. The child carries the rule's id and name. The declaration is
        /// split on ',' and each item on its first ':'. Example: "a:1,b:2" gives InputVar name="a"
        /// bt="1" and name="b" bt="2". An item without ':' makes Substring throw.
        /// </summary>
        private void GetInputParaInRules(ref XmlElement inputsRoot)
        {
            XmlDocument domCfgInput = new XmlDocument();
            inputsRoot = domCfgInput.CreateElement("allInputVars");

            cRuleAgent agent = new cRuleAgent();
            for (int i = 0; i < m_oRuleQrys.Count; i++)
            {
                cRuleQry ruleQry = m_oRuleQrys.Item(i);

                string inputVars = agent.getInputVar(ruleQry.RuleSpec, null);
                if (!string.IsNullOrWhiteSpace(inputVars))
                {
                    XmlElement inputsNode = domCfgInput.CreateElement("InputVars");
                    inputsRoot.AppendChild(inputsNode);
                    inputsNode.SetAttribute("id", ruleQry.RuleId);
                    inputsNode.SetAttribute("rulename", ruleQry.RuleName);
                    string[] arrInput = inputVars.Split(',');
                    for (int j = 0; j < arrInput.Length; j++)
                    {
                        XmlElement inputElement = domCfgInput.CreateElement("InputVar");
                        int pos = arrInput[j].IndexOf(":");
                        string inputName = arrInput[j].Substring(0, pos);
                        string inputFldType = arrInput[j].Substring(pos + 1);
                        inputElement.SetAttribute("name", inputName);
                        inputElement.SetAttribute("bt", inputFldType);
                        inputsNode.AppendChild(inputElement);
                    }

                }
            }

        }


        /// <summary>
        /// Sets the s attribute of field nodes: -1 marks a cell locked and -3 marks it hidden.
        /// Steps run in order, so the hidden pass overrides a lock on the same cell. The lock list
        /// is ignored for read-only books.
        /// </summary>
        void case_setArea(ref XmlElement tsNode, string sLockFlds, string sHiddenFlds, bool isReadOnly, bool wiReadOnly = false)
        {
            //基于流程的工作界面

            string sHydFlds = ",";
            if (wiReadOnly)
            {
                //将界面所有的单元格设置为锁上

                foreach (XmlElement anyFld in tsNode.SelectNodes("t/f"))
                {
                    anyFld.SetAttribute("s", (-1).ToString());
                }
            }



            if (!isReadOnly && !string.IsNullOrWhiteSpace(sLockFlds) && sLockFlds.Length > 0)
            {
                // Wrapping both the list and each id in commas makes the match exact. With
                // sLockFlds "3,12", ",3,12," contains ",3," and ",12," but not ",1,".
                foreach (XmlElement lockFld in tsNode.SelectNodes(
                        "t/f[contains('," + sLockFlds + ",',concat(',',@i,','))]"))
                {
                    lockFld.SetAttribute("s", (-1).ToString());
                }
            }


            if (sHiddenFlds != null && sHiddenFlds.Length > 0)
            {
                string[] arrHFlds = sHiddenFlds.Split(';');
                if (arrHFlds.Length != 0)
                {
                    for (int j = 0; j < arrHFlds.Length; j++)
                    {
                        if (arrHFlds[j].Length > 0)
                        {
                            // Each ';' entry contributes the text after its first ':', or the
                            // whole entry when there is no ':'. Example: "a:5;b:7" becomes
                            // ",5,7,", which is matched the same way as the lock list.
                            sHydFlds += arrHFlds[j].Substring(arrHFlds[j].IndexOf(":") + 1) + ",";
                        }
                    }
                }

                foreach (XmlElement hFld in
                        tsNode.SelectNodes("t/f[contains('" + sHydFlds + "',concat(',',@i,','))]"))
                {
                    //过滤后的那部分单元格设为不可见。
                    hFld.SetAttribute("s", (-3).ToString());
                }
            }

        }

        /// <summary>
        /// Works out which sheets are protected and with which password, then stores both on
        /// thisBook. Whole protection gives "*" and no protection gives "". Any other type lists
        /// the sheetId of the es_tmpsheet rows selected with RtId and ifProtect = 1 parameters. A
        /// password is only set when some sheet is protected. It comes from the template property,
        /// or failing that from ESTmpSafeRepo for the current session. If that lookup fails, it
        /// throws.
        /// </summary>
        private void GetProtectSheetInfo(string rtId, cTmpProp prop)
        {
            string sheetLockids = "";

            string pwd;
            if (prop.ProtectType == CESEnum_ProtectType.PROT_WHOLE)
            {
                sheetLockids = "*";
            }
            else if (prop.ProtectType == CESEnum_ProtectType.PROT_NONE)
            {
                sheetLockids = "";
            }
            else
            {
                sheetLockids = "";

                cESParams oPara = new cESParams();
                oPara.SetText(0, "RtId", rtId);
                oPara.SetInt(1, "ifProtect", 1);

                using (IESRecordset rs = m_oLocalDba.SelectTable("es_tmpsheet", "sheetId", oPara))
                {
                    while (!rs.eof)
                    {
                        Pubfunc.f_appItemToList(rs.get_fieldsInt(0, 1).ToString(), ref sheetLockids);
                        rs.MoveNext();
                    }

                }
            }


            // With no protection, a template that asks for locked formulas still ends up with
            // LockFormula off.
            if (prop.ProtectType == CESEnum_ProtectType.PROT_NONE && prop.LockFormula)
            {
                thisBook.LockFormula = false;
            }



            pwd = "";
            if (!string.IsNullOrEmpty(sheetLockids))
            {
                pwd = prop.ProtectPwd;
                if (string.IsNullOrEmpty(pwd))
                {

                    string password = "";

                    var safeRepo = new ESTmpSafeRepo();

                    if (m_conn.loginInfo.userLinkId > 0)
                    {
                        safeRepo.Connect(m_conn, "ESSystem","");
                    }
                    else
                    {
                        safeRepo.Connect(m_conn, "", "");
                    }

                    if (!safeRepo.GetPwd(m_conn.loginInfo.sesId, ref password))
                    {
                        throw new Exception(safeRepo.ErrDescription);
                    }

                    pwd = password;
                }
                thisBook.ProtectPwd = pwd;
            }

            thisBook.ProtectSheetIds = sheetLockids;
        }

        /// <summary>
        /// Loads the template, its properties, tables and rules, then fills thisBook from the
        /// template properties and the user's permissions. A repository error stores m_err and
        /// returns false. A missing safety record when the template is protected throws instead.
        /// When userTmpAcl is passed in, the permission lookup is skipped.
        /// </summary>
        private bool GetTmpDesignInfo(bool onCaseNew, cUserTmpAcl userTmpAcl = null)
        {
            m_oTmp = new cTmp();
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_conn, "", Util.localDbKey(m_conn));
            m_oTmp = tmpRepo.GetOne_Local(thisBook.RtId, Util.localDbKey(m_conn));
            if (tmpRepo.ErrNumber != 0)
            {
                m_err = tmpRepo.ErrInfo;
                return false;
            }

            if (!tmpRepo.GetProp_Local(Util.localDbKey(m_conn), ref m_oTmp))
            {
                m_err = tmpRepo.ErrInfo;
                return false;
            }

            m_oESTabs = new ESRtTables();
            ESRtTableRepo tableRepo = new ESRtTableRepo();
            tableRepo.Connect(m_conn, "", Util.localDbKey(m_conn));
            m_oESTabs = tableRepo.GetAll_Local(thisBook.RtId, DBHelper.CreateDba2Local(Util.localDbKey(m_conn), ""), CESEnum_TabStyle.ESS_ALL, false, true, false);

            thisBook.QryOnly = m_oTmp.QryOnly;
            thisBook.LockFormula = m_oTmp.Prop.LockFormula;
            // This must come after LockFormula is set above, because GetProtectSheetInfo may
            // switch it off again.
            if (thisBook.isWps)
            {
                GetProtectSheetInfo(thisBook.RtId, m_oTmp.Prop);
            }

            AppendAttchFldRule(m_oESTabs);

            cRuleQryRepo ruleQryRepo = new cRuleQryRepo();
            ruleQryRepo.Connect(m_oLocalDba);
            CESType_FilterRule filter = new CESType_FilterRule();
            filter.rtIds = thisBook.RtId;
            // The query-rule filter is the comma list "0,13,16". Update rules use SuperRuleType 2
            // instead. Both are narrowed to the workflow when wftId is positive.
            filter.RuleType = 0.ToString();
            filter.RuleType = filter.RuleType + "," + 13.ToString();
            filter.RuleType = filter.RuleType + "," + 16.ToString();
            if (thisBook.wftId > 0)
            {
                filter.wftId = thisBook.wftId;
            }
            m_oRuleQrys = ruleQryRepo.GetAll(filter);
            if (ruleQryRepo.ErrNumber != 0)
            {
                m_err = ruleQryRepo.ErrInfo;
                return false;
            }

            m_oRuleUpds = new cRules();
            cRuleUpdRepo ruleUpdRepo = new cRuleUpdRepo();
            ruleUpdRepo.Connect(m_oLocalDba);
            filter = new CESType_FilterRule();
            filter.rtIds = thisBook.RtId;
            filter.RuleType = "";
            filter.SuperRuleType = 2;
            if (thisBook.wftId > 0)
            {
                filter.wftId = thisBook.wftId;
            }
            m_oRuleUpds = ((cRuleBaseRepo)ruleUpdRepo).GetAll(filter);
            if (ruleUpdRepo.ErrNumber != 0)
            {
                m_err = ruleUpdRepo.ErrInfo;
                return false;
            }

            cTmp tmp = m_oTmp;
            if (userTmpAcl == null)
            {
                cACMgr acMgr = new cACMgr();
                acMgr.Connect(m_conn, "", "", "");
                if (!acMgr.UserTmpAcl(m_conn.loginInfo.userId, thisBook.RtId, ref userTmpAcl))
                {
                    EchoErr(acMgr);
                }
            }

            // This is the starting print permission. ProcView_ may later narrow it from workflow
            // tasks.
            thisBook.canPrintCase = userTmpAcl.print;
            thisBook.CanDeleteDetails = userTmpAcl.deleteDetail;
            thisBook.PopWinOnSave = tmp.Prop.PopWinOnSave;
            thisBook.NoSaveNoPrint = tmp.Prop.NoSaveNoPrint;
            thisBook.PromptPrint = thisBook.canPrintCase && tmp.Prop.PromptPrint != 0;
            thisBook.PromptNext = tmp.Prop.PromptNext;
            thisBook.PromptNextSilent = tmp.Prop.PromptNextSilent;
            thisBook.CheckValid = tmp.Prop.CheckValid;
            thisBook.CheckDataType = tmp.Prop.CheckDataType;
            thisBook.CloseAfterSave = tmp.Prop.CloseAfterSave;
            thisBook.NoPromptAfterSave = tmp.Prop.NoPromptAfterSave;
            thisBook.TimingSave = tmp.Prop.TimingSave;
            thisBook.TimingSaveInterval = tmp.Prop.TimingSaveInterval;
            thisBook.TimingSaveIntervalUnit = (int)tmp.Prop.TimingSaveIntervalUnit;
            thisBook.SelLockedCell = tmp.Prop.SelLockedCell;
            thisBook.SetFormat = tmp.Prop.SetFormat;
            thisBook.SaveFile = tmp.Prop.SaveFile;
            thisBook.LocalUnprotect = tmp.Prop.LocalUnprotect;
            thisBook.NoPaste = tmp.Prop.NoPaste;
            thisBook.PasteVOnly = tmp.Prop.PasteVOnly;
            thisBook.CalculationFormula = tmp.Prop.CalculationFormula;
            thisBook.CalculationFormulaUpd = tmp.Prop.CalculationFormulaUpd;
            thisBook.ProtectType = tmp.Prop.ProtectType;
            thisBook.ForbiddenCopyNew = tmp.Prop.ForbiddenCopyNew;
            thisBook.ForbiddenSearch = tmp.Prop.ForbiddenSearch;
            thisBook.AutoSaveFillRtfIds = tmp.Prop.AutoSaveFillRtfIds;
            thisBook.EnableShareDoc = tmp.Prop.EnableShareDoc;
            thisBook.LockSyncData = tmp.Prop.LockSyncData;
            thisBook.ExportFileType = tmp.Prop.ExportFileType;
            thisBook.NoSaveNoExport = tmp.Prop.NoSaveNoExport;
            thisBook.WebFormCenter = tmp.Prop.WebFormCenter;
            thisBook.WorkSectionPromptUseType = tmp.Prop.WorkSectionPromptUseType;
            thisBook.WorkSectionPromptStyle = tmp.Prop.WorkSectionPromptStyle;

            // A query-only template is protected on export whenever any protection type is set,
            // unless local unprotect is allowed. Saving locally then depends on QrySaveLocal,
            // exporting is off, and WebFillable is not set in this branch.
            if (tmp.QryOnly)
            {
                thisBook.ProtectOnExport = tmp.Prop.ProtectType != CESEnum_ProtectType.PROT_NONE;
                if (tmp.Prop.LocalUnprotect)
                {
                    thisBook.ProtectOnExport = false;
                }
                thisBook.ProtectOnExportChg = false;
                thisBook.SaveLocal = tmp.QryOnly && tmp.Prop.QrySaveLocal;
                thisBook.Export = false;
            }
            else
            {
                thisBook.ProtectOnExport = tmp.Prop.ProtectOnExport;
                thisBook.ProtectOnExportChg = tmp.Prop.ProtectOnExportChg;
                thisBook.SaveLocal = userTmpAcl.saveLocal;
                thisBook.Export = userTmpAcl.export;
                thisBook.WebFillable = m_oTmp.Prop.WebFillable && userTmpAcl.create;
            }

            // The unlock right is only loaded when an existing book opens read-only.
            if (!onCaseNew && thisBook.IsReadOnly)
            {
                thisBook.CanUnLock = userTmpAcl.canUnLock;
            }

            // Unprotect rights apply only to admins and designers, only when the safety settings
            // allow it, and only to users listed among the template's designers.
            if (tmp.Prop.ProtectType != CESEnum_ProtectType.PROT_NONE)
            {
                if (m_conn.loginInfo.isAdmin || m_conn.loginInfo.isDesigner)
                {
                    ESTmpSafeRepo safeRepo = new ESTmpSafeRepo();
                    if (m_conn.loginInfo.userLinkId > 0)
                    {
                        safeRepo.Connect(m_conn, "ESSystem", "");
                    }
                    else
                    {
                        safeRepo.Connect(m_conn, "", "");
                    }

                    ESTmpSafe tmpSafe = safeRepo.GetOne();
                    if (tmpSafe == null)
                    {
                        throw new Exception(safeRepo.ErrDescription);
                    }

                    if (tmpSafe.AllowUnprotect)
                    {
                        tmpRepo.GetDesigners(ref tmp, tmp.Name);
                        thisBook.CanUnprotect = Pubfunc.ItemExists(m_conn.loginInfo.userId.ToString(), tmp.DesignerIds, ",");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the attachment fields of the given tables into query rules through a repository
        /// connected to the local database, passing the workflow id and DBMSType2.
        /// </summary>
        private void AppendAttchFldRule(ESRtTables tabs)
        {
            cRuleQryRepo ruleQryRepo = new cRuleQryRepo();
            ruleQryRepo.ConnectLocal(Util.localDbKey(m_conn), "");
            ruleQryRepo.ConvertAttchFldToRule(tabs, thisBook.wftId, true, DBMSType2);
        }

        /// <summary>
        /// Lists the pictures with utype "1" under WebContent/pics for the client. The sheet index
        /// is "sh" minus one, so a missing sh gives -1. Positions and sizes are converted with
        /// Pt2Px, and the path is placed under the session's chart folder. Returns null when there
        /// is no pics node and an empty list when nothing matches. A non-element child node makes
        /// the XmlElement cast throw.
        /// </summary>
        public System.Collections.Generic.List<object> getTmpPics()
        {

            var picNodes = this.moTpRoot.SelectSingleNode("WebContent/pics");
            if (picNodes == null)
            {
                return null;
            }


            List<object> plist = new List<object>();

            foreach (XmlElement pnode in picNodes.ChildNodes)
            {
                if (pnode.GetAttribute("utype") != "1")
                {
                    continue;
                }
                int iIndex = Util.GetAttributeInt(pnode, "sh", 0) - 1;
                string file = pnode.GetAttribute("path");
                double l =
                       Pt2Px(Util.ParseDftDouble(pnode.GetAttribute("l"), 0)); //绝对位置 转换为px
                double t =
                    Pt2Px(Util.ParseDftDouble(pnode.GetAttribute("t"), 0));
                double h =
                    Pt2Px(Util.ParseDftDouble(pnode.GetAttribute("h"), 0));
                double w =
                    Pt2Px(Util.ParseDftDouble(pnode.GetAttribute("w"), 0));

                string r = pnode.GetAttribute("r");
                string c = pnode.GetAttribute("c");
                plist.Add(new { shIndex = iIndex, path = "chart/" + m_conn.loginInfo.sesId + "/" + file, left = l, top = t, height = h, width = w, relR = r, relC = c });

            }



            return plist;
        }



        /// <summary>
        /// Returns the id and sign style of each signature field in a single table whose first
        /// standard entry has a floating sign. Fields with no standard entries are skipped before
        /// the index is read.
        /// </summary>
        public List<object> getFloatSigns()
        {

            List<object> fldList = new List<object>();

            foreach (var tab in rtTables)
            {
                if (tab.Style != CESEnum_TabStyle.ESS_SING)
                {
                    continue;
                }
                foreach (var fld in tab.Fields)
                {
                    if (fld.IsSignature && fld.FldStdList.Count!=0&& fld.FldStdList[0].FldSign.Float)
                    {

                       string style = fld.FldStdList[0].FldSign.Style;
                            fldList.Add(new { fldiIndex = fld.Id,style = style});
                    }
                }
            }

            return fldList;
        }
    }
}
