/*
 * Stores and loads attached fields of a table definition in ES_AttchFld, with their link rows in
 * ES_RtfLink, and keeps dependency records in step through ESDataRef. Reads go through GetOne or
 * GetAll, which fill MainTable and turn each row into an ESAttchField with _GetBO, which then
 * attaches link rows from the sub table. Writes first run MakeExprSpec, which verifies the field's
 * expression with a shared CESExpresstion engine, stores the generated spec and collects the table
 * and field ids it references into Rela; _SetBO then copies the object into MainTable, and the
 * repository adds or updates the row. Each public write runs between BeginTrans and CommitTrans,
 * with EndTrans in finally, and the dependency writer joins that transaction before writing, so
 * both are committed together. Rows and filters live in the repository itself, so most operations
 * clear values and filters before starting, and a GetOne call in between replaces whatever was
 * loaded.
 */
using CLDBCommon;
using ESBasic;
using NPOI.OpenXmlFormats.Dml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml;

namespace ESCore
{
    //功能字段数据源
    public class ESAttchFieldRepo : BOSet
    {
        /// <summary>
        /// Expression engine that the first MakeExprSpec call creates and connects; every later
        /// call on this repository reuses it.
        /// </summary>
        protected ClESRule.CESExpresstion m_oExp;

        /// <summary>
        /// Writes dependency records for one id at a time; each method joins it to the current
        /// transaction before calling SetDataRef, so its writes are committed or abandoned together
        /// with the field rows.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();
        
        /// <summary>
        /// Table and field ids referenced by MakeExprSpec. MakeExprSpec only appends to these
        /// lists, so callers Clear it before each field; otherwise one field's references would be
        /// recorded under the next field's id.
        /// </summary>
        public ESType_RuleRelation Rela = new ESType_RuleRelation();
        /// <summary>
        /// Runs Init_ so the table layout exists before any read or write.
        /// </summary>
        public ESAttchFieldRepo()
        {
            this.Init_();
        }
        /// <summary>
        /// Declares the main table ES_AttchFld, read through view ES_v_AttchFld, and the
        /// one-to-many link table ES_RtfLink. Column names here must match those read in _GetBO and
        /// _GetBO_Link, those written in _SetBO and _SetBO_Link, and the column lists passed to
        /// Update2DB.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_AttchFld", "ES_v_AttchFld", "", "", "No", "");

            this.AddFldInMain("Id", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("RtId", ESDataTypes.Char, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false,false);
            this.AddFldInMain("RttId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Dt", ESDataTypes.Char, "", "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("JoinCond", ESDataTypes.Char, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("Name", ESDataTypes.Char, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("AttchType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("AttchExpr", ESDataTypes.Char, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("AttchExprSpec", ESDataTypes.Char, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("No", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DataFormat", ESDataTypes.Char, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("BindRtfId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("SpecialBaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("LinkId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("LinkType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("LinkOpSpec", ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DataEncrypt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DataDecrypt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            this.AddFldInMain("DtId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("FldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("FullName", ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true,"", false, false, false);
            this.AddFldInMain("IsFindFld", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // Link rows: one field can own many, numbered by No.
            this.AddSubTable("ES_RtfLink", "ES_v_RtfLink", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
            this.AddFldInSub("ES_RtfLink", "RtfId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false,"", true, "", false, false,false, false);
            this.AddFldInSub("ES_RtfLink", "No", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "RtId", ESDataTypes.Char, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "Url", ESDataTypes.Char, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "Para", ESDataTypes.Char, "", "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFldInSub("ES_RtfLink", "EditMode", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "LinkIgnoreFill", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "OpCond", ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "CheckAuth", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "CloseOriCase", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "SaveOriCase", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            this.AddFldInSub("ES_RtfLink", "RtName", ESDataTypes.Char, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_RtfLink", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Ties the main table's LinkId to the sub table's RtfId; _GetBO_Link matches rows on
            // the same pair.
            this.AddFk("ES_RtfLink", "LinkId", "RtfId", Enum_DelAction.none, Enum_DelAction.none);
        }

        /// <summary>
        /// Builds an ESAttchField from main-table row index and sets ExistsInDB so that a later
        /// Save updates the row instead of inserting it. Int flags become true only for the value
        /// 1; 0 or any other value reads as false.
        /// </summary>
        private ESAttchField _GetBO(int index = 0)
        {
            ESAttchField oRef = new ESAttchField();
            oRef.ExistsInDB = true;
            oRef.Id = MainTable.GetFldValue<int>("Id",index);

            oRef.RtId= MainTable.GetFldValue<string>("RtId", index);
            oRef.RttId=MainTable.GetFldValue<int>("RttId", index);
            oRef.DtId = MainTable.GetFldValue<int>("DtId", index);
            oRef.FldId = MainTable.GetFldValue<int>("FldId", index);
            oRef.FullName = MainTable.GetFldValue<string>("FullName", index);
            oRef.Dt = MainTable.GetFldValue<string>("Dt", index);
            oRef.JoinCond = MainTable.GetFldValue<string>("JoinCond", index);
            oRef.Name = MainTable.GetFldValue<string>("Name", index);
            // The stored int is cast to the enum as is, with no range check.
            oRef.AttchType =(CESEnum_AttchFldType) MainTable.GetFldValue<int>("AttchType", index);
            oRef.AttchExpr = MainTable.GetFldValue<string>("AttchExpr", index);
            oRef.AttchExprSpec = MainTable.GetFldValue<string>("AttchExprSpec", index);
            oRef.No = MainTable.GetFldValue<int>("No", index);
            oRef.LinkId = MainTable.GetFldValue<int>("LinkId", index);
            oRef.DataFormat = MainTable.GetFldValue<string>("DataFormat", index);
            oRef.BindRtfId = MainTable.GetFldValue<int>("BindRtfId", index);
            oRef.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", index);
            oRef.SpecialBaseType = (CESEnum_SpecialBaseType)MainTable.GetFldValue<int>("SpecialBaseType", index);
            oRef.LinkType= (Enum_LinkType)MainTable.GetFldValue<int>("LinkType", index);
            oRef.OpCondSpecLinkRt = MainTable.GetFldValue<string>("LinkOpSpec", index);
            oRef.IsFindFld = MainTable.GetFldValue<int>("IsFindFld", index) == 1;
            oRef.DataEncrypt= MainTable.GetFldValue<int>("DataEncrypt", index) == 1;
            oRef.DataDecrypt = MainTable.GetFldValue<int>("DataDecrypt",index) == 1;
            // Links load last because _GetBO_Link matches on LinkId and may reset the LinkType
            // read above.
            _GetBO_Link(oRef);
            return oRef;
        }
        /// <summary>
        /// Scans every loaded ES_RtfLink row and adds each row whose RtfId equals x.LinkId to
        /// FldLinks, keyed by its LinkRtId. When GetAll has loaded many fields, each field walks
        /// the whole sub table.
        /// </summary>
        private void _GetBO_Link(ESAttchField x)
        {
            BOTable subTab = null;

            subTab= this.SubTable("ES_RtfLink");
            ESRtFldLink link = null;
            for (int j = 0; j < subTab.RecordNum; j++)
            {
                if (subTab.GetFldValue<int>("RtfId", j) == x.LinkId)
                {
                    link = new ESRtFldLink();
                    link.LinkRtId = subTab.GetFldValue<string>("RtId", j);
                    link.LinkToUrl = subTab.GetFldValue<string>("Url", j);
                    link.LinkPara = subTab.GetFldValue<string>("Para", j);
                    link.LinkEditMode = (CESEnum_linkOpenType)subTab.GetFldValue<int>("EditMode", j);
                    link.LinkIgnoreFill = subTab.GetFldValue<int>("LinkIgnoreFill", j) == 1;
                    link.OpCond = subTab.GetFldValue<string>("OpCond", j);
                    link.CheckAuth = subTab.GetFldValue<int>("CheckAuth", j) == 1;
                    link.LinkRtName = subTab.GetFldValue<string>("RtName", j);
                    link.CloseOriCase = subTab.GetFldValue<int>("CloseOriCase", j) == 1;
                    link.SaveOriCase = subTab.GetFldValue<int>("SaveOriCase", j) == 1;
                    x.FldLinks.Add(link.LinkRtId, link, 0);
                }
            }
            // A field that is marked as linked but has no link rows is downgraded to enolink, so
            // LinkType other than enolink implies FldLinks has entries.
            if (x.LinkType != Enum_LinkType.enolink && x.FldLinks.Count == 0)
            {
                x.LinkType = Enum_LinkType.enolink;
            }
        }
        /// <summary>
        /// Appends one ES_RtfLink row per link, with RtfId set to f.Id and No counting from 1. For
        /// example, three links with RecordNum 0 fill rows 0, 1 and 2 with No 1, 2 and 3.
        /// </summary>
        private void _SetBO_Link(ESAttchField f)
        {
            // A LinkType of 0 writes no rows.
            if ((int)f.LinkType == 0)
            {
                return;
            }
            BOTable subTab = SubTable("ES_RtfLink");
            // Starting at RecordNum rather than 0 keeps rows already in the sub table; SaveLink
            // deletes this field's stored rows before calling this.
            int index = subTab.RecordNum;
            int num = 0;
            foreach (ESRtFldLink link in f.FldLinks)
            {
                num++;
                subTab.SetFldValue("RtfId", f.Id, index);
                subTab.SetFldValue("No", num, index);
                subTab.SetFldValue("RtId", link.LinkRtId, index);
                subTab.SetFldValue("Url", link.LinkToUrl, index);
                subTab.SetFldValue("Para", link.LinkPara, index);

                // EditMode gets the enum value directly, while the bool flags become 1 or 0, which
                // is how _GetBO_Link reads them back.
                subTab.SetFldValue("EditMode", link.LinkEditMode, index);
                subTab.SetFldValue("LinkIgnoreFill", link.LinkIgnoreFill ? 1 : 0, index);
                subTab.SetFldValue("OpCond", link.OpCond, index);
                subTab.SetFldValue("CheckAuth", link.CheckAuth ? 1 : 0, index);
                subTab.SetFldValue("CloseOriCase", link.CloseOriCase ? 1 : 0, index);
                subTab.SetFldValue("SaveOriCase", link.SaveOriCase ? 1 : 0, index);
                index++;
            }
        }

        /// <summary>
        /// Copies the editable columns of x into main-table row index. LinkType, LinkOpSpec,
        /// DataEncrypt, DataDecrypt and the view-only columns are not written here; links are
        /// written through SaveLink and RemoveLink.
        /// </summary>
        private void _SetBO(ESAttchField x, int index = 0)
        {
            this.MainTable.SetFldValue("Id", x.Id, x.Id,index);

            this.MainTable.SetFldValue("RtId", x.RtId, index);
            this.MainTable.SetFldValue("RttId", x.RttId, index);
            this.MainTable.SetFldValue("Dt", x.Dt, index);
            this.MainTable.SetFldValue("JoinCond", x.JoinCond, index);
            this.MainTable.SetFldValue("Name", x.Name, index);
            this.MainTable.SetFldValue("AttchType", (int)x.AttchType, index);
            this.MainTable.SetFldValue("AttchExpr", x.AttchExpr, index);
            this.MainTable.SetFldValue("AttchExprSpec", x.AttchExprSpec, index);
            this.MainTable.SetFldValue("No", x.No, index);
            this.MainTable.SetFldValue("DataFormat", x.DataFormat, index);
            this.MainTable.SetFldValue("BindRtfId", x.BindRtfId, index);
            this.MainTable.SetFldValue("IsFindFld", x.IsFindFld ? 1 : 0, index);
        }

        /// <summary>
        /// Verifies x.AttchExpr and stores the generated spec in x.AttchExprSpec; when mkRela is
        /// true it also appends to Rela every table and field id that the expression and the join
        /// condition reference. A failed Verify or GetSpec throws ESUserInputException with the
        /// engine's message, and the callers' catch blocks turn that into a false result.
        /// </summary>
        private void MakeExprSpec(ESAttchField x,string replaceDtNames="",string replaceFldNames="",bool mkRela=true)
        {
            // The connection is made once; later calls reuse the connected engine.
            if (m_oExp == null)
            {
                m_oExp = new ClESRule.CESExpresstion();
                m_oExp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, 
                    (int)st.dbDriverType, st.isLocal != 0, st.isWeb,st.loginInfo.sesId);
            }

            // dts is the comma list of data tables given to the engine: the field's Dt plus, when
            // renaming, the part of replaceDtNames before the first ':'. SetDts is skipped when
            // the list is empty.
            string dts = x.Dt;
            if(!string.IsNullOrEmpty(replaceDtNames))
            {
                Pubfunc.f_appItemToList(replaceDtNames.Split(':')[0], ref dts);
            }
            if (!string.IsNullOrEmpty(replaceFldNames))
            {
                Pubfunc.f_appItemToList(replaceDtNames.Split('.')[0], ref dts);
            }
            if(!string.IsNullOrEmpty(dts))
            {
                m_oExp.SetDts(dts);
            }
            m_oExp.FormDataIn = 1;

            // The expression text is rewritten before the engine receives the new names, so the
            // Verify below checks the renamed text against a matching name map. Dt and JoinCond
            // are rewritten only for JoinFld fields.
            if(!string.IsNullOrEmpty(replaceDtNames) || !string.IsNullOrEmpty(replaceFldNames))
            {
                x.AttchExpr=RulePubFunc.ReplaceNameInExpr(x.AttchExpr, replaceDtNames, replaceFldNames);//先修改
                if(x.AttchType==CESEnum_AttchFldType.JoinFld)
                {
                    RulePubFunc.ChangDtNameWithNewOne_(ref x.Dt, replaceDtNames);
                    RulePubFunc.ReplaceNameInJoinCondXml(ref x.JoinCond, replaceDtNames, replaceFldNames);
                }
                m_oExp.ReplaceDtOrDfNames(replaceDtNames, replaceFldNames);//后修改
            }    
            
            string exprNomalize = "";
            // Verify fills exprNomalize, which GetSpec then consumes; the cast value selects the
            // rule kind and differs from the one used for the join condition below.
            if (!m_oExp.Verify((ClESRule.ESRuleDataType)5, x.AttchExpr, ref exprNomalize))
            {
                throw new ESUserInputException(m_oExp.ErrDescription);
            }

            string exprInner = "";
            string exprTxt = "";
            string exprSpec = "";
            if (!m_oExp.GetSpec(exprNomalize, (int)st.dbmsType, ref exprInner, ref exprSpec, ref exprTxt, true))
            {
                throw new ESUserInputException(m_oExp.ErrDescription);
            }
            x.AttchExprSpec = exprSpec;
            // UpdateFldSpec passes false, so only the spec is refreshed and Rela is left
            // untouched.
            if (!mkRela)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // exprInner is XML whose tag elements can carry dtId and fldId attributes; each value
            // found is appended to Rela's comma lists.
            doc.LoadXml(exprInner);//生成主数据源和字段
            foreach (XmlElement node in doc.SelectNodes("//tag"))
            {
                if (node.HasAttribute("dtId"))
                {
                    Pubfunc.f_appItemToList(node.GetAttribute("dtId"), ref Rela.RelaDataTables, ",");
                }
                if (node.HasAttribute("fldId"))
                {
                    Pubfunc.f_appItemToList(node.GetAttribute("fldId"), ref Rela.RelaDataFields, ",");
                }
            }

            // JoinCond is XML whose root children carry left and right attributes. They become
            // "left=right" pairs joined by resource text 6306, and the result goes through the
            // same Verify, GetSpec and tag scan as the expression. For example, children (a.x,
            // b.y) and (a.z, b.w) give "a.x=b.y", the resource text, then "a.z=b.w".
            if (!string.IsNullOrEmpty(x.JoinCond))
            {
                string joinCond2 = "";
                doc.LoadXml(x.JoinCond);
                foreach (XmlElement node in doc.DocumentElement.ChildNodes)
                {
                    if (!string.IsNullOrEmpty(joinCond2))
                    {
                        joinCond2 += (" "+ResourceExternal.LoadResString(6306, "并且")+" ");
                    }
                    joinCond2 += (node.GetAttribute("left") + "=" + node.GetAttribute("right"));
                }

                if (!m_oExp.Verify((ClESRule.ESRuleDataType)4, joinCond2, ref exprNomalize))
                {
                    throw new ESUserInputException(m_oExp.ErrDescription);
                }
                // exprInner and exprSpec are reused here; x.AttchExprSpec already holds the
                // expression's spec, so the join condition's spec is not stored.
                if (!m_oExp.GetSpec(exprNomalize, (int)st.dbmsType, ref exprInner, ref exprSpec, ref exprTxt, true))
                {
                    throw new ESUserInputException(m_oExp.ErrDescription);
                }
                doc.LoadXml(exprInner);
                //生成主数据源和字段
                foreach (XmlElement node in doc.SelectNodes("//tag"))
                {
                    if (node.HasAttribute("dtId"))
                    {
                        Pubfunc.f_appItemToList(node.GetAttribute("dtId"), ref Rela.RelaDataTables, ",");
                    }
                    if (node.HasAttribute("fldId"))
                    {
                        Pubfunc.f_appItemToList(node.GetAttribute("fldId"), ref Rela.RelaDataFields, ",");
                    }
                }
            }
        }
        /// <summary>
        /// Saves each field and, when it has a link type, its links, inside one outer transaction.
        /// The first failure returns false without calling CommitTrans, and EndTrans in finally
        /// receives the flag. Save(f) and SaveLink(f) each call BeginTrans with their own flag.
        /// </summary>
        public bool Save(List<ESAttchField> flds)
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);
                foreach(ESAttchField f in flds)
                {
                    if(!Save(f))
                    {
                        return false;
                    }
                    // Links are saved after the field so that the Id assigned in Save to a new
                    // field is already set.
                    if((int)f.LinkType!=0)
                    {
                        if(!SaveLink(f))
                        {
                            return false;
                        }
                    }
                }

                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.Save: " + ec.Message, CESEnum_ErrType.Customed,"");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
        /// <summary>
        /// Inserts or updates one field row and replaces its eRefInAttchFld dependency records. The
        /// steps before BeginTrans (id allocation, MakeExprSpec, _SetBO) can throw; the catch turns
        /// that into SetErr and false.
        /// </summary>
        public bool Save(ESAttchField x)//保存属性信息,不涉及表名修改
        {
            bool startTrans = false;
            try
            {
                this.ClearValues();

                // Example: Id 0 gets a new system id and is added; Id 42 with ExistsInDB false is
                // added under 42; Id 42 with ExistsInDB true is updated.
                bool isAdd = x.Id == 0 || !x.ExistsInDB;
                if (isAdd && x.Id == 0)
                {
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId);
                }

                // Rela must start empty so that only this field's references are recorded.
                Rela.Clear();                
                MakeExprSpec(x);//生成依赖关系和Spec
                _SetBO(x);

                this.BeginTrans(ref startTrans);
                m_oDataRef.JoinTrans(this);
                // SetDataRef runs before Add or Update in the same transaction; if it fails,
                // ThrowError skips CommitTrans.
                if(!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld, x.Id.ToString(), Rela.RelaRtts, Rela.RelaRtfs, 
                    Rela.RelaDataTables, Rela.RelaDataFields, "")) 
                {
                    ThrowError(m_oDataRef.ErrInfo);
                }
               
                bool re = false;
                if (isAdd)
                {
                    re = this.Add(true,"",true);
                }
                else
                {
                    re = this.Update();
                }
                if (!re)
                {
                    return false;
                }

                re = this.CommitTrans(ref startTrans);
                // AfterSave_ runs only after a successful commit, so the object changes state only
                // once the row is stored.
                if (re)
                {
                    x.AfterSave_();
                }
                return re;
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.Save: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
        /// <summary>
        /// Deletes the field row selected by Id and clears its eRefInAttchFld records by passing
        /// empty lists; a failure in either step throws, so CommitTrans is skipped.
        /// </summary>
        public bool Delete(int fldId)
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);
                m_oDataRef.JoinTrans(this);

                // Clearing values and filter first stops rows or filters left by an earlier call
                // from changing what gets deleted.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("Id", fldId);

                if (!this.Delete(true, true, true))
                {
                    ThrowError(this.ErrInfo);
                }

                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld, fldId.ToString(), "", "", "", "", ""))
                {
                    ThrowError(m_oDataRef.ErrInfo);
                }

                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Loads the fields into rows 0 to Count-1 in list order and writes only Name, No and
        /// IsFindFld, because of the column list given to Update2DB. Specs and dependency records
        /// are not touched.
        /// </summary>
        public bool UpdateNameNos(List<ESAttchField> flds)//更新表名和序号
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);
                this.ClearValuesAndFilter();

                for (int i = 0; i < flds.Count; i++)
                {
                    _SetBO(flds[i], i);
                }
                if(!MainTable.Update2DB(-1,"","Name,No,IsFindFld"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Regenerates specs after table or field renames, for each id in the comma list fldIds;
        /// ids that don't parse and ids with no row are skipped. It opens no transaction and
        /// catches nothing, so the caller owns both, and a failed Update throws.
        /// </summary>
        internal void UpdateFldSpec(string fldIds, string tableNamePair, string fldNamePairs)
        {
            int fldId = 0;
            foreach (string it in fldIds.Split(','))
            {
                if (int.TryParse(it, out fldId))
                {
                    // GetOne reloads the repository, so each field is read, changed at row 0 and
                    // updated before the next id is handled.
                    ESAttchField flds = GetOne(fldId);
                    if (flds != null)
                    {
                        // mkRela false leaves the dependency records as they are.
                        MakeExprSpec(flds, tableNamePair, fldNamePairs, false);
                        _SetBO(flds, 0);
                        if (!Update())
                        {
                            ThrowError(ErrInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Brings the stored set from olds to news, matching fields by AttchExpr text rather than
        /// by Id. Example: olds with expressions A and B and news with B and C delete A, add C, and
        /// update B only if its Name, Dt, JoinCond or BindRtfId differ. All three phases share one
        /// transaction, so an error thrown in any phase skips CommitTrans for all of them.
        /// </summary>
        public bool UpdateFlds(List<ESAttchField> olds,List<ESAttchField> news)
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);

                m_oDataRef.JoinTrans(this);

                this.ClearValuesAndFilter();
                //删除多的
                string idsDel = string.Join<int>(",", olds.Where(f => !news.Exists(it => it.AttchExpr == f.AttchExpr)).Select(f => f.Id));
                if (!string.IsNullOrEmpty(idsDel))
                {
                    this.ClearValuesAndFilter();
                    this.MainTable.SetFilterIn("Id", idsDel);
                    if (!this.MainTable.Delete(true))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }

                    //删除
                    foreach (string d in idsDel.Split(','))
                    {
                        if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld, d,"","","","",""))
                        {
                            ThrowError(m_oDataRef.ErrInfo);
                        }
                    }
                }

                //更新
                this.ClearValuesAndFilter();
                // Only old fields that have a matching new expression and a changed Name, Dt,
                // JoinCond or BindRtfId are rewritten; unchanged matches are skipped.
                List<ESAttchField> oUpds = olds.Where(f => news.Exists(it => it.AttchExpr == f.AttchExpr && (it.Name != f.Name || it.Dt != f.Dt || it.JoinCond != f.JoinCond || it.BindRtfId != f.BindRtfId))).ToList();
                if (oUpds.Count > 0)
                {
                    List<ESAttchField> bindUpd = new List<ESAttchField>();

                    this.ClearValuesAndFilter();
                    for (int i = 0; i < oUpds.Count; i++)
                    {
                        // The old object keeps its Id and takes the new values; Find returns the
                        // first match, so with duplicate expressions the first new field wins.
                        ESAttchField n = news.Find(it => it.AttchExpr == oUpds[i].AttchExpr);

                        oUpds[i].Name = n.Name;
                        oUpds[i].Dt = n.Dt;
                        oUpds[i].JoinCond = n.JoinCond;
                        // A field newly bound to a non-zero BindRtfId is collected so that its
                        // format and link can be copied onto the bound field after the update.
                        if(oUpds[i].BindRtfId != n.BindRtfId && n.BindRtfId != 0)//关联的字段新绑定了属性
                        {
                            bindUpd.Add(oUpds[i]);
                        }
                        oUpds[i].BindRtfId = n.BindRtfId;

                        Rela.Clear();
                        MakeExprSpec(oUpds[i]);
                        // Each field goes to its own row i, so a single Update2DB writes them all.
                        _SetBO(oUpds[i], i);

                        if(!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld,oUpds[i].Id.ToString(),
                            Rela.RelaRtts,Rela.RelaRtfs,Rela.RelaDataTables,Rela.RelaDataFields,""))
                        {
                            ThrowError(m_oDataRef.ErrInfo);
                        }
                    }

                    // The column list limits this write to Dt, JoinCond, Name and BindRtfId.
                    if(!this.MainTable.Update2DB(-1,"","Dt,JoinCond,Name,BindRtfId"))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }

                    if(bindUpd.Count>0)
                    {
                        CopyFmtLinkToBindFld(bindUpd);
                    }
                }

                //增加
                this.ClearValuesAndFilter();
                // New fields are those whose expression has no old match; each gets a fresh system
                // id, replacing any Id already set, before its spec and dependency records are
                // built.
                List <ESAttchField> adds= news.Where(f => !olds.Exists(it => it.AttchExpr == f.AttchExpr)).ToList();
                if (adds.Count > 0)
                {
                    for (int i = 0; i < adds.Count; i++)
                    {
                        adds[i].Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId);
                        Rela.Clear();
                        MakeExprSpec(adds[i]);
                        _SetBO(adds[i], i);
                        if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld, adds[i].Id.ToString(),
                            Rela.RelaRtts, Rela.RelaRtfs, Rela.RelaDataTables, Rela.RelaDataFields, ""))
                        {
                            ThrowError(m_oDataRef.ErrInfo);
                        }
                    }

                    // A single Add2DB inserts every prepared row.
                    if (!this.MainTable.Add2DB(-1, "", true))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }

                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
        /// <summary>
        /// Stores a field's link type, link op spec and link rows, and records the link
        /// dependencies. There is no catch, so exceptions reach the caller after EndTrans in
        /// finally.
        /// </summary>
        public bool SaveLink(ESAttchField x)
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);
                ESType_RuleRelation t = new ESType_RuleRelation();
                // GetLinkOpSpec_ returns the spec text and fills t with the ids it references;
                // those ids become the eRefInOpCondRtLink records.
                x.OpCondSpecLinkRt = x.FldLinks.GetLinkOpSpec_(m_oConnState, x.RtId, x.Id, ref t);

                m_oDataRef.JoinTrans(m_oDba);
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCondRtLink, x.Id.ToString(), t.RelaRtts, t.RelaRtfs, t.RelaDataTables, t.RelaDataFields, ""))
                {
                    ThrowError(m_oDataRef.ErrInfo);
                }

                //LinkType=Enum_LinkType.eLinkToRt 作为父节点树 或者LinkType=Enum_LinkType.eLinkOptionalRt 可选子节点时---需要建立附加关系
                if (x.FldLinks.LinkType == Enum_LinkType.eLinkOptionalRt || x.FldLinks.LinkType == Enum_LinkType.eLinkToRt)
                {
                    string linkIds = "";
                    string fidIds="";
                    foreach (ESRtFldLink link in x.FldLinks)
                    {
                        // Each link's LinkPara begins with a field id before '='. The id goes into
                        // linkIds, and the RttId of the row GetOne finds for it goes into fidIds;
                        // for example, LinkPara "15=..." adds 15 and GetOne(15).RttId.
                        string id = link.LinkPara.Split('=')[0];
                        Pubfunc.f_appItemToList(id, ref linkIds);
                        Pubfunc.f_appItemToList(GetOne(int.Parse(id)).RttId.ToString(), ref fidIds);
                    }
                    if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInRtLink, x.Id.ToString(), fidIds, linkIds, "", "", ""))
                    {
                        ThrowError(m_oDataRef.ErrInfo);
                    }
                }

                // ClearValues comes after the loop because each GetOne above reloads MainTable;
                // row 0 is then rebuilt with only Id, LinkType and LinkOpSpec.
                this.ClearValues();
                this.MainTable.SetFldValue("Id", x.Id, x.Id, 0);
                this.MainTable.SetFldValue("LinkType", (int)x.LinkType);
                this.MainTable.SetFldValue("LinkOpSpec", x.OpCondSpecLinkRt);
                this.MainTable.Update2DB(-1, "", "LinkType,LinkOpSpec");

                // The field's stored link rows are deleted by filter and the current FldLinks are
                // appended and inserted, so the stored rows end up matching the object.
                BOTable tab = this.SubTable("ES_RtfLink");
                tab.ClearFilter();
                tab.SetFilter("RtfId", x.Id);
                if (!tab.Delete(true))
                {
                    ThrowError(tab.ErrInfo);
                }
                tab.ClearFilter();
                this._SetBO_Link(x);
                if (!tab.Add2DB())
                {
                    ThrowError(tab.ErrInfo);
                }

                return this.CommitTrans(ref startTrans);
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
        /// <summary>
        /// Marks the field unlinked, deletes its link rows and clears its eRefInOpCondRtLink
        /// records in one transaction.
        /// </summary>
        public bool RemoveLink(ESAttchField f)
        {
            bool startTrans = false;
            try
            {
                this.ClearValuesAndFilter();

                this.BeginTrans(ref startTrans);
                this.MainTable.SetFilter("Id", f.Id);
                this.MainTable.SetFldValue("LinkType", 0);
                // The update is by filter, so only the LinkType column of the row with this Id
                // changes.
                this.MainTable.UpdateByFilter("LinkType");

                BOTable tab = this.SubTable("ES_RtfLink");
                tab.SetFilter("RtfId", f.Id);
                tab.Delete(true);

                m_oDataRef.JoinTrans(m_oDba);
                if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInOpCondRtLink, f.Id.ToString(), "", "", "", "", ""))
                {
                    ThrowError(m_oDataRef.ErrInfo);
                }

                bool re = this.CommitTrans(ref startTrans);
                if (re)
                {
                    // The in-memory field is reset only after a successful commit, so it stays as
                    // it was if the database write fails.
                    f.LinkType = Enum_LinkType.enolink;
                    f.FldLinks.Clear();
                }
                return re;
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.RemoveLink: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }

        /// <summary>
        /// For each newly bound field that has a data format or a link, copies them onto the bound
        /// ESRtField, but only where that field has none of its own; existing values are never
        /// overwritten. rtFldRepo joins this transaction, so its updates run inside UpdateFlds'
        /// transaction.
        /// </summary>
        private void CopyFmtLinkToBindFld(List<ESAttchField> bindList)
        {
            ESRtFieldRepo rtFldRepo = new ESRtFieldRepo();
            rtFldRepo.JoinTrans(this);

            foreach (ESAttchField x in bindList)
            {
                if (!string.IsNullOrEmpty(x.DataFormat) || (int)x.LinkType != 0)
                {
                    ESRtField bindFld = rtFldRepo.GetOne(x.BindRtfId);

                    if (string.IsNullOrEmpty(bindFld.DataFormat) && !string.IsNullOrEmpty(x.DataFormat))
                    {
                        bindFld.DataFormat = x.DataFormat;
                        rtFldRepo.UpdateProp_(bindFld,"DataFormat");
                    }
                    if ((int)bindFld.LinkType == 0 && (int)x.LinkType != 0)
                    {
                        bindFld.LinkType = x.LinkType;
                        bindFld.OpCondSpecLinkRt = x.OpCondSpecLinkRt;
                        bindFld.FldLinks.Clear();
                        foreach (ESRtFldLink link in x.FldLinks)
                        {
                            bindFld.FldLinks.Add(link);
                        }
                        rtFldRepo.SaveLink(ref bindFld);
                    }
                }
            }
        }
        /// <summary>
        /// Updates only the DataFormat column of the row with Id fldId, by filter; no spec or
        /// dependency work is done.
        /// </summary>
        public bool SaveDataFormat(int fldId, string format)
        {
            bool startTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("Id", fldId);
                this.MainTable.SetFldValue("DataFormat", format);

                this.BeginTrans(ref startTrans);
                this.MainTable.UpdateByFilter("DataFormat");

                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchField.SaveDataFormat: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
        /// <summary>
        /// Deletes every field of rtId that is bound to any id in the comma list fldIds.
        /// </summary>
        public bool DeleteBindFlds(string rtId,string fldIds)
        {
            bool startTrans = false;
            try
            {
                this.BeginTrans(ref startTrans);
                m_oDataRef.JoinTrans(this);

                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("RtId", rtId);
                this.MainTable.SetFilterIn("BindRtfId", fldIds);
                //删除
                this.MainTable.GetList(false);
                for(int i=0;i< this.MainTable.RecordNum;i++)
                {
                    int id = MainTable.GetFldValue<int>("Id", i);
                    if (!m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInAttchFld, id.ToString(), "", "", "", "", ""))
                    {
                        ThrowError(m_oDataRef.ErrInfo);
                    }
                }

                if (!this.Delete(true, true, true))
                {
                    ThrowError(this.ErrInfo);
                }

                return this.CommitTrans(ref startTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in ESAttchFieldRepo.UpdateFlds: " + ec.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Loads all fields for the first table's RtId in one query and gives each table the fields
        /// whose RttId equals its Id, so every table in tabs is expected to share that RtId. An
        /// empty tabs returns true and changes nothing.
        /// </summary>
        public bool GetAll(ESRtTables tabs)
        {
            if (tabs.Count == 0)
            {
                return true;
            }
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", tabs[0].RtId);
            if(!this.GetList(true))
            {
                return false;
            }
            List<ESAttchField> all = new List<ESAttchField>();
            for(int i=0;i< this.MainTable.RecordNum;i++)
            {
                ESAttchField f = _GetBO(i);
                // A row whose Id is already in the list is skipped, so each field appears once.
                if (!all.Exists(t => t.Id == f.Id))
                {
                    all.Add(_GetBO(i));
                }
            }
            foreach(ESRtTable tab in tabs)
            {
                tab.AttchFields.Clear();
                tab.AttchFields.AddRange(all.Where(t => t.RttId == tab.Id));
                foreach(ESAttchField f in tab.AttchFields)
                {
                    if(f.BindRtfId!=0)
                    {
                        // Bound table fields found in tab.Fields get IsBindAttch set; ids not
                        // found there are skipped.
                        ESRtField bindFld = tab.Fields.ItemById(f.BindRtfId);
                        if (bindFld != null)
                        {
                            bindFld.IsBindAttch = true;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Loads one table's fields by RtId and RttId, replaces tab.AttchFields with one entry per
        /// Id, and then flags bound table fields the same way as GetAll(tabs).
        /// </summary>
        public bool GetAll(ESRtTable tab)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", tab.RtId);
            this.MainTable.SetFilter("RttId", tab.Id);
            if (!this.GetList(true))
            {
                return false;
            }
            tab.AttchFields.Clear();
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                ESAttchField f = _GetBO(i);
                if (!tab.AttchFields.Exists(t => t.Id == f.Id))
                {
                    tab.AttchFields.Add(f);
                }
            }

            foreach (ESAttchField f in tab.AttchFields)
            {
                if (f.BindRtfId != 0)
                {
                    ESRtField bindFld = tab.Fields.ItemById(f.BindRtfId);
                    if(bindFld!=null)
                    {
                        bindFld.IsBindAttch = true;
                    }                    
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the field with this Id, or null when no row is found. It replaces the
        /// repository's loaded rows and filters, which matters to callers that built rows before
        /// calling it.
        /// </summary>
        public ESAttchField GetOne(int fldId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", fldId);
            if (!this.GetOne(false, "", "", true))
            {
                return null;
            }
            return _GetBO(0);
        }

        /// <summary>
        /// Left empty; objects are mapped through _GetBO and _SetBO instead.
        /// </summary>
        protected override void SetBO_()
        {
        }

        protected override void GetBO_()
        {
        }
    }
}
