/*
 * Stores and loads Word templates as business objects. Each template is one main object row plus
 * four sub-tables: ES_TmpWord for properties, ES_TmpAdd for the document blob, ES_WordParam for
 * fill parameters, and ES_WordSubTmpAdd for a per-user sub-template. Reads follow a fixed order:
 * set filters, load the main row with a chosen list of sub-tables through the base GetOne/GetList,
 * then let _GetBO rebuild the object from whatever rows are now held in those tables. Writes run
 * inside BeginTrans/CommitTrans: _Add or _Update fills the tables through _SetBO and hands them to
 * the base Add/Update. Other methods cover dependency lookups by raw SQL, XML import, blob file
 * transfer, version stamping and access lists.
 */
using CLDBCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;

namespace VeltaTra
{
    /// <summary>
    /// 新式模板
    /// </summary>
    public class ESTmpWordRepo : cBORepo
    {
        /// <summary>
        /// Reference helper that every Connect/JoinTrans overload attaches to the same accessor as
        /// this repository, so the SetDataRef calls in Delete run on the connection and transaction
        /// that delete the template.
        /// </summary>
        private ESDataRef m_oDataRef = new ESDataRef();

        /// <summary>
        /// Declares the table layout the base class uses for both reading and writing. Sub-table
        /// and field names declared here are the names later code passes to SubTable, SetFilter and
        /// SetFldValue.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();
            //---es_tmpWord---
            //es_tmpWord.RtId是字符串。
            this.AddSubTable("ES_TmpWord", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);
            // The trailing true marks RtId the same way ParamId is marked in ES_WordParam and RtId
            // plus UserId are marked in ES_WordSubTmpAdd; later updates use those same columns as
            // their key. The template id is a string of up to 20 characters, for example "57.1" as
            // built in _Add.
            this.AddFldInSub("ES_TmpWord", "RtId", ESDataTypes.DtTypeChar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 20, true);
            this.AddFldInSub("ES_TmpWord", "objId", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "RtNo", ESDataTypes.DtTypeChar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 50);
            this.AddFldInSub("ES_TmpWord", "RtName", ESDataTypes.DtTypeChar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 100);
            this.AddFldInSub("ES_TmpWord", "ClassId", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "Ver", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "OrdNum", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "ExportFileType", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "MailMerge", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "MergeRow", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "MergeCol", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "CustomSubTmp", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "UpdTime", ESDataTypes.DtTypeDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_TmpWord", "CreateNamingRuleSpec", ESDataTypes.DtTypeChar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 200);
            this.AddFldInSub("ES_TmpWord", "ReCreateNamingRuleSpec", ESDataTypes.DtTypeChar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 200);

            this.AddFldInSub("ES_TmpWord", "FileFormat", ESDataTypes.DtTypeLong, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            // Links the template row to the main object row through ObjId with a cascade action.
            // Delete relies on this because it removes only the main row, filtered by ObjId.
            this.AddFk("ES_TmpWord", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            // RtNo and RtName are alternate keys, and isUnique checks both of them before a
            // template is saved.
            this.AddAk("ES_TmpWord", "RtNo");
            this.AddAk("ES_TmpWord", "RtName");


            //---es_TmpAdd---
            this.AddSubTable("ES_TmpAdd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
            this.AddFldInSub("ES_TmpAdd", "RtId", ESDataTypes.DtTypeChar, "",
                "", 20, true);
            // Holds the template document itself. Readers get it back as a file through
            // GetFldSource, and writers set it from a file path through SetFldValue or SetFldBlob.
            this.AddFldInSub("ES_TmpAdd", "TmpFile", ESDataTypes.DtTypeBinary, "");
            this.AddFldInSub("ES_TmpAdd", "UpdTime", ESDataTypes.DtTypeDateTime, "");

            // Ties attachment rows to the template by RtId. _GetBO_TmpAdd and _GetTmpFile find the
            // document by this column.
            this.AddFk("ES_TmpWord", "ES_TmpAdd", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            //---es_WordParam---
            this.AddSubTable("ES_WordParam", "ES_v_WordParam", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
            // ParamId is the key for the bulk update in FromXml_ParamStd, which writes only StdId
            // and ListFill for each ParamId.
            this.AddFldInSub("ES_WordParam", "ParamId", ESDataTypes.DtTypeLong, "", "", 0, true);
            this.AddFldInSub("ES_WordParam", "RtId", ESDataTypes.DtTypeChar, "",
                "", 20);
            this.AddFldInSub("ES_WordParam", "ParamName", ESDataTypes.DtTypeChar, "",
                "", 10);
            this.AddFldInSub("ES_WordParam", "ParamDesc", ESDataTypes.DtTypeChar, "",
                "", 100);
            this.AddFldInSub("ES_WordParam", "ParamType", ESDataTypes.DtTypeLong, "");
            this.AddFldInSub("ES_WordParam", "ParamNo", ESDataTypes.DtTypeLong, "");
            this.AddFldInSub("ES_WordParam", "MultiLine", ESDataTypes.DtTypeLong, "");
            // ListFill holds up to 4000 characters of "fieldId->paramId" pairs separated by
            // commas. _GetListFillDesc turns these pairs into names, and FromXml_ParamStd turns
            // names back into ids.
            this.AddFldInSub("ES_WordParam", "ListFill", ESDataTypes.DtTypeChar, "",
                "", 4000);
            this.AddFldInSub("ES_WordParam", "StdId", ESDataTypes.DtTypeLong, "");
            // StdName and StdType take an extra true flag. _SetBO_WordParam never writes them;
            // they are only read into ESWordParam.
            this.AddFldInSub("ES_WordParam", "StdName", ESDataTypes.DtTypeChar, "", "", 100, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_WordParam", "StdType", ESDataTypes.DtTypeLong, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_WordParam", "UpdTime", ESDataTypes.DtTypeDateTime, "");

            this.AddFk("ES_TmpWord", "ES_WordParam", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            //---es_WordSubTmpAdd---
            this.AddSubTable("ES_WordSubTmpAdd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
            // RtId and UserId together identify a sub-template, so each user holds at most one row
            // per template. SaveSubTmp and DeleteSubTmp filter on both columns.
            this.AddFldInSub("ES_WordSubTmpAdd", "RtId", ESDataTypes.DtTypeChar, "", "", 20, true);
            this.AddFldInSub("ES_WordSubTmpAdd", "UserId", ESDataTypes.DtTypeLong, "", "", 0, true);
            this.AddFldInSub("ES_WordSubTmpAdd", "TmpFile", ESDataTypes.DtTypeBinary, "");

            this.AddFk("ES_TmpWord", "ES_WordSubTmpAdd", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }
        /// <summary>
        /// Each Connect and JoinTrans overload first lets the base class set up m_oDba, then points
        /// m_oDataRef at the same accessor.
        /// </summary>
        public void Connect(CLDBCommon.IDBAccessor dba)
        {
            base.Connect(dba);
            m_oDataRef.JoinTrans(this.m_oDba);
        }
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            m_oDataRef.JoinTrans(this.m_oDba);
        }
        public void JoinTrans(CLDBCommon.IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oDataRef.JoinTrans(this.m_oDba);
        }
        /// <summary>
        /// This overload hands the operator straight to m_oDataRef rather than the resulting
        /// m_oDba.
        /// </summary>
        public void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oDataRef.JoinTrans(x);
        }
        protected override void GetBO_()
        {
            base.GetBO_();
        }

        /// <summary>
        /// Builds one template from rows that an earlier GetOne or GetList already loaded, using
        /// main-table row index. The order of steps matters. The base fill must run first, because
        /// _GetBO_General matches ES_TmpWord rows on the object's ObjId. RtId must be set before
        /// the parameter, file and sub-template readers run, because they match on it. The file and
        /// sub-template readers should only be asked for tables the caller loaded; GetOneByName
        /// adds those tables to its list on the same flags.
        /// </summary>
        private ESTmpWord _GetBO(int index = 0, bool withTmpFile = false, bool withAcl = true,
            bool getSubTmp = false)
        {
            ESTmpWord tmpWord = new ESTmpWord();
            cBO pObj = tmpWord;
            this._GetBO0(ref pObj, index, withAcl, withAcl);
            tmpWord.RtId = MainTable.GetFldValue<string>("RtId", index);
            // RtId_0 keeps the key as it was loaded. _SetBO passes it as the old value, so an
            // update can still find the row if RtId has changed in memory.
            tmpWord.RtId_0 = tmpWord.RtId;
            this._GetBO_General(ref tmpWord);
            this._GetBO_WordParam(ref tmpWord);
            if (withTmpFile)
            {
                this._GetBO_TmpAdd(ref tmpWord);
            }
            if (getSubTmp)
            {
                this._GetBO_SubTmpAdd(ref tmpWord);
            }
            return tmpWord;
        }

        /// <summary>
        /// Scans ES_TmpWord for the first row whose ObjId equals the object's and copies every
        /// column into the object, then stops. If no row matches, the properties keep their
        /// defaults. No_0 and Name_0 record the loaded number and name, which _SetBO later passes
        /// as old values.
        /// </summary>
        private void _GetBO_General(ref ESTmpWord x)
        {
            BOTable pTable = null;
            pTable = this.SubTable("ES_TmpWord");
            for (int i = 0; i <= pTable.RecordNum - 1; i++)
            {
                if (x.ObjId == pTable.GetFldValue<int>("ObjId", i))
                {
                    x.RtNo = pTable.GetFldValue<string>("RtNo", i);
                    x.No_0 = x.RtNo;
                    x.RtName = pTable.GetFldValue<string>("RtName", i);
                    x.Name_0 = x.RtName;
                    x.RtId = pTable.GetFldValue<string>("RtId", i);
                    x.ObjId = pTable.GetFldValue<int>("objId", i);
                    x.RtNo = pTable.GetFldValue<string>("RtNo", i);
                    x.RtName = pTable.GetFldValue<string>("RtName", i);
                    x.ClassId = pTable.GetFldValue<int>("ClassId", i);
                    x.Ver = pTable.GetFldValue<int>("Ver", i);
                    x.OrdNum = pTable.GetFldValue<int>("OrdNum", i);
                    x.ExportFileType = pTable.GetFldValue<CESEnum_ExportFileType>("ExportFileType", i);
                    // Flags are stored as integers, and only the value 1 reads as true. A stored
                    // 0, or any other number such as 2, gives false. MailMerge and CustomSubTmp
                    // both follow this rule.
                    x.MailMerge = pTable.GetFldValue<int>("MailMerge", i) == 1;
                    x.MergeRow = pTable.GetFldValue<int>("MergeRow", i);
                    x.MergeCol = pTable.GetFldValue<int>("MergeCol", i);
                    x.CustomSubTmp = pTable.GetFldValue<int>("CustomSubTmp", i) == 1;
                    x.NamingRule.CreateNamingRuleSpec = pTable.GetFldValue<string>("CreateNamingRuleSpec", i);
                    x.NamingRule.ReCreateNamingRuleSpec = pTable.GetFldValue<string>("ReCreateNamingRuleSpec", i);
                    x.FileFormat = pTable.GetFldValue<CESEnum_fileFormatWord>("FileFormat", i);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds to the template every ES_WordParam row whose RtId equals the template's. Rows
        /// loaded for other templates are ignored, so this works when many templates share the
        /// loaded table.
        /// </summary>
        private void _GetBO_WordParam(ref ESTmpWord x)//2019-12-21
        {
            BOTable pTable = null;

            pTable = this.SubTable("ES_WordParam");
            ESWordParam pItem;

            for (int i = 0; i <= pTable.RecordNum - 1; i++)
            {
                if (x.RtId == pTable.GetFldValue<string>("RtId", i))
                {
                    pItem = new ESWordParam();
                    pItem.ParamId = pTable.GetFldValue<int>("ParamId", i);
                    pItem.RtId = pTable.GetFldValue<string>("RtId", i);
                    pItem.ParamName = pTable.GetFldValue<string>("ParamName", i);
                    pItem.ParamDesc = pTable.GetFldValue<string>("ParamDesc", i);
                    pItem.ParamType = pTable.GetFldValue<int>("ParamType", i);
                    pItem.ParamNo = pTable.GetFldValue<int>("ParamNo", i);
                    pItem.StdId = pTable.GetFldValue<int>("StdId", i);
                    pItem.StdName = pTable.GetFldValue<string>("StdName", i);
                    pItem.StdType = (CESEnum_StdType)pTable.GetFldValue<int>("StdType", i);
                    pItem.MultiLine = pTable.GetFldValue<int>("MultiLine", i) == 1;
                    pItem.ListFill = pTable.GetFldValue<string>("ListFill", i);
                    x.AddParam(pItem);
                }
            }
        }

        /// <summary>
        /// Builds a fresh parameter collection from every loaded ES_WordParam row, without checking
        /// RtId. _Update filters the table by RtId before calling this, so the collection holds
        /// only the stored parameters of one template. Items are keyed by name and by ParamId, and
        /// _Update looks them up by ParamId.
        /// </summary>
        private void _GetBO_WordParam(ref ESWordParams p)//2019-12-21
        {
            p = new ESWordParams();
            BOTable pTable = null;
            pTable = this.SubTable("ES_WordParam");
            ESWordParam pItem;
            for (int i = 0; i <= pTable.RecordNum - 1; i++)
            {
                pItem = new ESWordParam();
                pItem.ParamId = pTable.GetFldValue<int>("ParamId", i);
                pItem.RtId = pTable.GetFldValue<string>("RtId", i);
                pItem.ParamName = pTable.GetFldValue<string>("ParamName", i);
                pItem.ParamDesc = pTable.GetFldValue<string>("ParamDesc", i);
                pItem.ParamType = pTable.GetFldValue<int>("ParamType", i);
                pItem.ParamNo = pTable.GetFldValue<int>("ParamNo", i);
                pItem.StdId = pTable.GetFldValue<int>("StdId", i);
                pItem.StdName = pTable.GetFldValue<string>("StdName", i);
                pItem.StdType = (CESEnum_StdType)pTable.GetFldValue<int>("StdType", i);
                pItem.MultiLine = pTable.GetFldValue<int>("MultiLine", i) == 1;
                pItem.ListFill = pTable.GetFldValue<string>("ListFill", i);
                p.Add(pItem.ParamName, pItem, pItem.ParamId);
            }
        }

        /// <summary>
        /// When an attachment row's RtId matches the template, TmpFile is set from the field's file
        /// source. The file source is a local path, not the blob bytes.
        /// </summary>
        private void _GetBO_TmpAdd(ref ESTmpWord x)
        {
            BOTable pTable = null;
            
            pTable = this.SubTable("ES_TmpAdd");
            for (int i = 0; i <= pTable.RecordNum - 1; i++)
            {
                if (x.RtId == pTable.GetFldValue<string>("RtId", i))
                {
                    x.TmpFile = pTable.GetFldSource("TmpFile", 0);
                }
            }
        }

        /// <summary>
        /// Picks the sub-template that belongs both to this template and to the logged-in user
        /// (loginInfo.userId). If several rows match, the last one read wins.
        /// </summary>
        private void _GetBO_SubTmpAdd(ref ESTmpWord x)
        {
            BOTable pTable = null;

            pTable = this.SubTable("ES_WordSubTmpAdd");
            for (int i = 0; i <= pTable.RecordNum - 1; i++)
            {
                if (x.RtId == pTable.GetFldValue<string>("RtId", i) &&
                    this.st.loginInfo.userId == pTable.GetFldValue<int>("UserId", i))
                {
                    x.SubTmpFile = pTable.GetFldSource("TmpFile", i);
                }
            }
        }
        protected override void SetBO_()
        {
            base.SetBO_();
        }
        /// <summary>
        /// Writes the object into row 0 of the main and ES_TmpWord tables, then fills ES_TmpAdd and
        /// ES_WordParam. Callers run ClearValues first, so no rows are left over from an earlier
        /// load.
        /// </summary>
        private void _SetBO(ref ESTmpWord x, string fileName = "")
        {
            cBO pObj = x;
            this._SetBO0(ref pObj, true, true);
            int index = 0;
            //---TmpWords表赋值---
            BOTable ta = this.SubTable("ES_TmpWord");
            // The second argument is the previous key value, which lets the update find the stored
            // row by RtId_0, No_0 and Name_0 even when they have changed.
            ta.SetFldValue("RtId", x.RtId, x.RtId_0);
            ta.SetFldValue("ObjId", x.ObjId);
            ta.SetFldValue("RtNo", x.No, x.No_0);
            ta.SetFldValue("RtName", x.Name, x.Name_0);
            ta.SetFldValue("ClassId", x.ClassId);
            // For a stored template, Ver is sent as the plain SQL text "Ver+1", so the database
            // raises the version on every update no matter what the object holds. A stored 3
            // becomes 4. A new template instead stores x.Ver as given.
            if (x.ExistsInDB)
            {
                //2021-6-11 新增一个自增1的机制
                ta.SetFldValue("Ver", "Ver+1", index, false, null, Enum_FldValueState.plainText);
            }
            else
            {
                ta.SetFldValue("Ver", x.Ver);
            }
            ta.SetFldValue("OrdNum", x.OrdNum);
            ta.SetFldValue("ExportFileType", x.ExportFileType);
            ta.SetFldValue("MailMerge", x.MailMerge ? 1 : 0);
            ta.SetFldValue("MergeRow", x.MergeRow);
            ta.SetFldValue("MergeCol", x.MergeCol);
            ta.SetFldValue("CustomSubTmp", x.CustomSubTmp ? 1 : 0);

            ta.SetFldValue("CreateNamingRuleSpec", x.NamingRule.CreateNamingRuleSpec);
            ta.SetFldValue("ReCreateNamingRuleSpec", x.NamingRule.ReCreateNamingRuleSpec);
            ta.SetFldValue("FileFormat", x.FileFormat);
            //---TmpAdd表赋值---
            this._SetBO_Add(x, fileName);
            //---WordParam表赋值---
            this._SetBO_WordParam(x);
        }

        /// <summary>
        /// 模板附件赋值
        /// </summary>
        /// <param name="x"></param>
        /// <param name="fileName"></param>
        private void _SetBO_Add(ESTmpWord x, string fileName)
        {
            // Always sets RtId so the attachment row is keyed. The blob is only set when a file
            // name is given, and _Update leaves ES_TmpAdd out of its table list when fileName is
            // empty.
            int index = 0;

            //插入TmpAdd数据
            BOTable ta = this.SubTable("ES_TmpAdd");
            ta.SetFldValue("RtId", x.RtId, x.RtId_0);
            if (!string.IsNullOrEmpty(fileName))
            {
                // The value stays empty and the file path goes in as the source argument. The base
                // table then reads the file content from that path.
                ta.SetFldValue("TmpFile", "", index, false, fileName, Enum_FldValueState.normal);
            }
        }

        /// <summary>
        /// 模板参数赋值
        /// </summary>
        /// <param name="tmpWord"></param>
        private void _SetBO_WordParam(ESTmpWord tmpWord)
        {
            // Writes parameter i into row i, so row order follows the collection order. StdName
            // and StdType are not written here.
            BOTable ta = this.SubTable("ES_WordParam");
            ESWordParam pItem;

            for (int i = 0; i <= tmpWord.Params.Count - 1; i++)
            {
                pItem = tmpWord.Param(i);
                ta.SetFldValue("ParamId", pItem.ParamId, i);
                ta.SetFldValue("RtId", pItem.RtId, i);
                ta.SetFldValue("ParamName", pItem.ParamName, i);
                ta.SetFldValue("ParamDesc", pItem.ParamDesc, i);
                ta.SetFldValue("ParamType", pItem.ParamType, i);
                ta.SetFldValue("ParamNo", pItem.ParamNo, i);
                ta.SetFldValue("StdId", pItem.StdId, i);
                ta.SetFldValue("MultiLine", pItem.MultiLine ? 1 : 0, i);
                ta.SetFldValue("ListFill", pItem.ListFill, i);
            }
        }
        /// <summary>
        /// 检查模板编号和模板名称是否已使用
        /// </summary>
        /// <param name="rtNo"></param>
        /// <param name="rtName"></param>
        /// <param name="noIsUnique"></param>
        /// <param name="nameIsUnique"></param>
        /// <param name="exceptRtId"></param>
        public void isUnique(string rtNo, string rtName, ref bool noIsUnique, ref bool nameIsUnique,
            string exceptRtId = "")
        {
            // Uses GetOne by number and then by name, with exceptRtId excluding the template being
            // edited. A flag is only ever set to true, when no other template matches, so the
            // caller must start both flags at false. For example, rtNo "A01" with exceptRtId
            // "12.1" filters RtNo = 'A01' and RtId <> '12.1'.
            if (this.GetOne(rtNo, CESEnum_KeyName.esByNo, false, exceptRtId) == null)
            {
                noIsUnique = true;
            }
            if (this.GetOne(rtName, CESEnum_KeyName.esbyname, false, exceptRtId) == null)
            {
                nameIsUnique = true;
            }
        }

        /// <summary>
        /// 根据名称获取一个ESTmpWord
        /// </summary>
        /// <param name="rtName"></param>
        /// <param name="withTmpFile"></param>
        /// <param name="getMoreInfo2Export"></param>
        /// <returns></returns>
        public ESTmpWord GetOneByName(string rtName, bool withTmpFile = false, bool getMoreInfo2Export = false,
            bool getSubTmp = false)
        {
            // Templates are found through the main object table: the object type must be Word and
            // ObjName must equal rtName. GetOne resolves ids and numbers to this name before
            // calling here.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", (int)CESEnum_objType.objWord);            
            this.MainTable.SetFilter("ObjName", rtName);
            string sTables;

            // ES_WordParam is always loaded, and the attachment and sub-template tables are loaded
            // only when asked for. For example, withTmpFile = true and getSubTmp = false gives the
            // default list followed by ",ES_WordParam,ES_TmpAdd".
            sTables = this.SubTablesToGet_() + ",ES_WordParam";//2019-12-5设计和取值逻辑复杂,进行修改
            if (withTmpFile)
            {
                sTables += ",ES_TmpAdd"; //ES_TmpAdd
            }
            if (getSubTmp)
            {
                sTables += ",ES_WordSubTmpAdd";//,ES_WordSubTmpAdd
            }
            // Returns null both when the load fails and when no row matches, so a caller cannot
            // tell these apart from the return value alone.
            if (!this.GetOne(false, sTables))
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            ESTmpWord ret = this._GetBO(0, withTmpFile, true, getSubTmp);
            if (getMoreInfo2Export)
            {
                this._GetMoreInfo2Export(ref ret);
            }
            return ret;
        }

        /// <summary>
        /// 根据名称拿RtId
        /// </summary>
        /// <param name="rtName"></param>
        /// <returns></returns>
        internal string GetRtId_(string rtName)
        {
            // Reads only ES_TmpWord by RtName and fetches just the RtId column, without touching
            // the main table. It returns "" for an empty name or when no row matches, and throws
            // if the query fails.
            if (string.IsNullOrEmpty(rtName))
            {
                return "";
            }
            var bt = this.SubTable("ES_TmpWord");

            bt.ClearValuesAndFilter();
            bt.SetFilter("RtName", rtName);
            if (!bt.GetOne("RtId"))
            {
                this.ThrowError(bt.ErrInfo);
            }
            if (bt.RecordNum == 0)
            {
                return "";
            }
            return bt.GetFldText("RtId", 0);
        }

        /// <summary>
        /// 获取相关的 abbn_list/dict/tree 依赖
        /// </summary>
        /// <param name="x"></param>
        private void _GetMoreInfo2Export(ref ESTmpWord x)
        {
            // Fills in what an export needs alongside the template. It first gathers StdIds into
            // comma lists by standard type, then loads those dropdowns, lists and trees. Next it
            // attaches each standard's XML and readable ListFill text to its parameter. Last, it
            // turns the stored naming-rule specs into readable descriptions.
            string stdDropds = "";
            string stdLists = "";
            string stdTrees = "";

            foreach (ESWordParam pItem in x.Params)
            {
                // Parameters without a StdName are left out of the fetch lists. In the later loop,
                // ContainsId keeps such parameters from being matched.
                if (!string.IsNullOrEmpty(pItem.StdName))
                {
                    switch (pItem.StdType)
                    {
                        case CESEnum_StdType.stdDropdown:
                            Pubfunc.f_appItemToList(pItem.StdId.ToString(), ref stdDropds);
                            break;
                        case CESEnum_StdType.stdList:
                            Pubfunc.f_appItemToList(pItem.StdId.ToString(), ref stdLists);
                            break;
                        case CESEnum_StdType.stdTree:
                            Pubfunc.f_appItemToList(pItem.StdId.ToString(), ref stdTrees);
                            break;
                    }
                }
            }
            // These start as empty collections, so the ContainsId checks below work even when a
            // kind of standard was never fetched.
            ESStdDropdowns dds = new ESStdDropdowns();
            ESStdTrees trees = new ESStdTrees();
            ESStdLists lists = new ESStdLists();
            CESType_FilterDropdown filter = new CESType_FilterDropdown();

            if (!string.IsNullOrEmpty(stdDropds))
            {
                filter.Ids = stdDropds;
                ESStdDropdownRepo ddRepo = new ESStdDropdownRepo();

                ddRepo.Connect(this.m_oDba);
                // The dropdown repository takes the id list directly, while the list and tree
                // repositories take the filter object whose Ids is set just before each call.
                dds = ddRepo.GetAll(stdDropds);
                if (dds == null)
                {
                    this.ThrowError(ddRepo.ErrInfo);
                }
            }
            if (!string.IsNullOrEmpty(stdLists))
            {
                filter.Ids = stdLists;
                var listRepo = new ESStdListRepo();

                listRepo.Connect(this.m_oDba);
                lists = listRepo.GetAll(filter);
                if (lists == null)
                {
                    this.ThrowError(listRepo.ErrInfo);
                }
                // Lists of group type GrpOther can point at trees from their fields. Those TreeIds
                // are added to stdTrees here, which is why trees are fetched after lists.
                // ToXml_(trees) can then find them.
                foreach (var item in lists)
                {
                    if(item.GrpType == CESEnum_ListGrpType.GrpOther)
                    {
                        for(int i = 0; i < item.CountListFld; i++)
                        {
                            if(item.ListFld(i).TreeId != 0)
                            {
                                Pubfunc.f_appItemToList(item.ListFld(i).TreeId.ToString(), ref stdTrees);
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(stdTrees))
            {
                filter.Ids = stdTrees;
                ESStdTreeRepo treeRepo = new ESStdTreeRepo();

                treeRepo.Connect(this.m_oDba);
                trees = treeRepo.GetAll(filter);
                if (trees == null)
                {
                    this.ThrowError(treeRepo.ErrInfo);
                }
            }
            foreach (ESWordParam pItem in x.Params)
            {
                switch (pItem.StdType)
                {
                    case CESEnum_StdType.stdDropdown:
                        if (dds.ContainsId(pItem.StdId))
                        {
                            pItem.StdXml_ = dds.ItemById(pItem.StdId).ToXml_();
                        }
                        break;
                    case CESEnum_StdType.stdList:
                        if (lists.ContainsId(pItem.StdId))
                        {
                            pItem.StdXml_ = lists.ItemById(pItem.StdId).ToXml_(trees);
                            // Turns the id-based ListFill of this parameter into names, using the
                            // list's fields and the template's own parameters.
                            pItem.ListFillDesc =_GetListFillDesc(pItem.ListFill, lists.ItemById(pItem.StdId), x.Params);
                        }
                        break;
                    case CESEnum_StdType.stdTree:
                        if (trees.ContainsId(pItem.StdId))
                        {
                            pItem.StdXml_ = trees.ItemById(pItem.StdId).ToXml_();
                        }
                        break;
                }
            }
            // Specs name fields by their ids, and descriptions name them by table and field name.
            // The fields come from the first custom-style table of this template. For example, a
            // field with RttId 5 and Id 12 in table "Order" named "No" turns "<T5.F12>" into
            // "<Order.No>", in both the create and re-create rules.
            if (!string.IsNullOrEmpty(x.NamingRule.CreateNamingRuleSpec) || !string.IsNullOrEmpty(x.NamingRule.ReCreateNamingRuleSpec))
            {
                var rttFilter = new CESType_FilterRtTable();
                rttFilter.RtId = x.RtId;
                rttFilter.Style = (int)CESEnum_TabStyle.custom;
                var rttRepo = new ESRtTableRepo();
                rttRepo.Connect(this.m_oDba);
                var rtts = rttRepo.GetAll(rttFilter, true, false, false);
                // If the template has no custom table, the description properties are left as they
                // were.
                if(rtts.Count > 0)
                {
                    string desc = x.NamingRule.CreateNamingRuleSpec;
                    string recalcDesc = x.NamingRule.ReCreateNamingRuleSpec;

                    string spec = "";
                    string fldDesc = "";
                    foreach (var fld in rtts.Item(0).Fields)
                    {
                        spec = string.Format("<T{0}.F{1}>", fld.RttId, fld.Id);
                        fldDesc = string.Format("<{0}.{1}>", fld.DtName, fld.Name);
                        desc = desc.Replace(spec, fldDesc);
                        recalcDesc = recalcDesc.Replace(spec, fldDesc);
                    }
                    x.NamingRule.CreateNamingRuleDesc = desc;
                    x.NamingRule.ReCreateNamingRuleDesc = recalcDesc;
                }
            }
        }

        /// <summary>
        /// ListFill holds comma-separated "field-&gt;param" pairs. The field part is replaced by
        /// the list field's FldName when the list knows that field. The param part is replaced by
        /// the parameter's current name when its id is in p. For example, "7-&gt;101", with field 7
        /// named "Qty" and parameter 101 named "amount", gives "Qty-&gt;amount". Parts that are not
        /// found are kept as they were.
        /// </summary>
        private string _GetListFillDesc(string listFill, ESStdList list, ESWordParams p)
        {
            if (string.IsNullOrEmpty(listFill))
            {
                return "";
            }
            string ret = "";
            string[] arr_item = listFill.Split(',');
            string f_fld;
            string paramId;
            int nParamId;

            foreach (var item in arr_item)
            {
                f_fld = "";
                paramId = "";
                Pubfunc.SplitStr(item, "->", ref f_fld, ref paramId);
                nParamId = int.Parse(f_fld);
                if (list.ListFld(f_fld) != null)
                {
                    f_fld = list.ListFld(f_fld).FldName;
                }
                nParamId = int.Parse(paramId);
                if (p.ContainsId(nParamId))
                {
                    //2020-3-4 如果填充参数是一组参数中的一个，且其参数名称与具体打印中的名称不一致(有可能用户修改了模板)，那么，显示时，显示成为模板中的实际名称
                    paramId = p.ItemById(nParamId).ParamName;
                }
                Pubfunc.f_appItemToList(string.Format("{0}->{1}", f_fld, paramId), ref ret);
            }
            return ret;
        }

        /// <summary>
        /// Turns an id or number into a template name with a one-column query on ES_TmpWord, then
        /// loads everything through GetOneByName. A name is only queried here when exceptRtId is
        /// given, so that the RtId &lt;&gt; exclusion applies. Without exceptRtId the name is
        /// passed straight through.
        /// </summary>
        public ESTmpWord GetOne(string rtIdOrName, CESEnum_KeyName byWhat = CESEnum_KeyName.esById,
            bool withTmpFile = false, string exceptRtId = "", bool getMoreInfo2Export = false, bool getSubTmp = false)
        {
            this.ClearValuesAndFilter();
            string rtName = rtIdOrName;
            var bt = this.SubTable("ES_TmpWord");
            if (!string.IsNullOrEmpty(exceptRtId))
            {
                // This exclusion stays on the filter for whichever key query follows, which is how
                // isUnique ignores the template being edited.
                bt.SetFilter("RtId", exceptRtId, "<>");
            }
            if (byWhat == CESEnum_KeyName.esById)
            {
                bt.SetFilter("RtId", rtIdOrName);
                if (!bt.GetOne("RtName"))
                {
                    this.SetErr(bt.ErrInfo);
                    return null;
                }
                rtName = bt.GetFldText("RtName", 0);
            }
            else if (byWhat == CESEnum_KeyName.esByNo)
            {
                bt.SetFilter("RtNo", rtIdOrName);
                if (!bt.GetOne("RtName"))
                {
                    this.SetErr(bt.ErrInfo);
                    return null;
                }
                rtName = bt.GetFldText("RtName", 0);
            }
            else if (byWhat == CESEnum_KeyName.esbyname && !string.IsNullOrEmpty(exceptRtId))
            {
                bt.SetFilter("RtName", rtIdOrName);
                if (!bt.GetOne("RtName"))
                {
                    this.SetErr(bt.ErrInfo);
                    return null;
                }
                rtName = bt.GetFldText("RtName", 0);
            }

            return this.GetOneByName(rtName, withTmpFile, getMoreInfo2Export, getSubTmp);
        }

        /// <summary>
        /// Loads every Word-type main object, with no attachment and no access-list data, and
        /// builds one template per main row. Only the default sub-tables are loaded, so each
        /// template's parameters come from whatever ES_WordParam rows GetList brought in. Returns
        /// null if the list query fails.
        /// </summary>
        public ESTmpWords GetAll()
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", (int)CESEnum_objType.objWord);
            if(!this.GetList())
            {
                return null;
            }
            ESTmpWords tmps = new ESTmpWords();
            ESTmpWord rpw = null;

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                rpw = this._GetBO(i, false, false);
                tmps.Add(rpw);
            }
            return tmps;
        }
        /// <summary>
        /// 获取相关联的模板
        /// </summary>
        /// <param name="x"></param>
        /// <param name="rtIds"></param>
        /// <param name="rtNames"></param>
        /// <returns></returns>
        public bool GetDependTmps(ESTmpWord x, ref string rtIds, ref string rtNames)
        {
            // Appends to rtIds and rtNames the templates linked to this one through rules, through
            // parameter fill standards, or through field standards, and then through views. Both
            // strings are appended to, not reset. On any exception it records the message and
            // returns false, and the recordset is disposed either way.
            CLDBCommon.IESRecordset dsTmps = null;

            try
            {
                //处理Abn引用
                string sql = "";
                // The three selects are joined with union, so each dependent template is listed
                // once. Each select has one positional ? placeholder for the template id.
                sql += " select c.rtId,d.rtName from ES_Rules a,ES_RuleRel_DT b,ES_RTTS c,ES_Tmp d where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId and c.rtId = d.rtId";
                sql += " union ";
                sql += " select d.rtId,e.rtName from es_tmpword a, es_wordParam b, es_fillstd c, es_rtts d, es_tmp e where a.rtId = ? and a.rtId = b.rtId and b.stdId = c.stdId and c.dtId = d.DtId and d.rtId = e.rtId";
                sql += " union ";
                sql += " select e.rtId,e.rtName from es_tmpword a, es_wordStd b, es_fillstd c, es_v_rtfs d, es_tmp e, es_rtts f where a.rtId = ? and a.rtId = d.rtId and b.stdId = c.stdId and b.FldId = d.FldId and c.dtId = f.dtId and e.rtId = f.RtId";

                CLDBCommon.cESParams pParams = new CLDBCommon.cESParams();
                // One parameter for each ? in the SQL, bound in order. All three take the same
                // RtId, so removing one would misalign the placeholders.
                DBHelper.SetCol(ref pParams, "rtId1", x.RtId,
                    ESDataTypes.DtTypeChar);
                DBHelper.SetCol(ref pParams, "rtId2", x.RtId,
                    ESDataTypes.DtTypeChar);
                DBHelper.SetCol(ref pParams, "rtId3", x.RtId,
                    ESDataTypes.DtTypeChar);
                dsTmps = this.m_oDba.ExecQuery(sql, pParams, "");
                while (!dsTmps.eof)
                {
                    Pubfunc.f_appItemToList(dsTmps.get_fieldsText("rtId", ""), ref rtIds);
                    Pubfunc.f_appItemToList(dsTmps.get_fieldsText("rtName", ""), ref rtNames);
                    dsTmps.MoveNext();
                }
                //处理view的依赖
                string viewDtIds = this.GetDependViews(x.RtId);
                // GetDependViews returns view table ids as a comma list. Each id is parsed back to
                // an int and passed to the view repository, which appends the templates depending
                // on that view.
                if (!string.IsNullOrEmpty(viewDtIds))
                {                                                        
                    string[] viewDts = viewDtIds.Split(',');
                    var vRepo = new ESDBViewRepo();
                    vRepo.Connect(this.st);

                    for (int i = 0; i < viewDts.Length; i++)
                    {
                        vRepo.GetDependTmps(int.Parse(viewDts[i]), ref rtIds, ref rtNames);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTmpWord.GetDependTmps: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (dsTmps != null)
                {
                    dsTmps.Dispose();
                }
            }
        }

        /// <summary>
        /// Finds the view tables that this template reaches through its rules or through parameter
        /// or field fill standards. For each one, GetViewDependViews pushes every view built on it,
        /// recursively. Popping the stack gives the ids in reverse push order. For example, if view
        /// 10 is found and view 11 is built on 10, the pushes are 10 then 11 and the result is
        /// "11,10".
        /// </summary>
        public string GetDependViews(string rtId)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("select c.DtId from ES_Rules a,ES_RuleRel_DT b,ES_ViewTable c where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId");
            sql.Append(" union ");
            sql.Append("select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_TmpWord join ES_WordParam on ES_TmpWord.RtId = ES_WordParam.RtId and ES_FillStd.StdId = ES_WordParam.StdId and ES_TmpWord.RtId = ?)");
            sql.Append(" union ");
            sql.Append("select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_TmpWord join es_v_rtfs on ES_TmpWord.RtId = es_v_rtfs.RtId join es_wordStd on es_v_rtfs.FldId = es_wordStd.FldId and ES_FillStd.StdId = es_wordStd.StdId and ES_TmpWord.RtId = ?)");

            CLDBCommon.cESParams sqlParams = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref sqlParams, "rtId1", rtId, ESDataTypes.DtTypeChar);
            DBHelper.SetCol(ref sqlParams, "rtId2", rtId, ESDataTypes.DtTypeChar);
            DBHelper.SetCol(ref sqlParams, "rtId3", rtId, ESDataTypes.DtTypeChar);
            CLDBCommon.IESRecordset ds = m_oDba.ExecQuery(sql.ToString(), sqlParams, "");

            string viewDtId = "";
            Stack<int> viewDts = new Stack<int>();

            while (!ds.eof)
            {
                // Column 0 is the single DtId column of the union.
                viewDts.Push(ds.get_fieldsInt(0));
                this.GetViewDependViews(ds.get_fieldsInt(0), viewDts);
                ds.MoveNext();
            }
            while (viewDts.Count > 0)
            {
                Pubfunc.f_appItemToList(viewDts.Pop().ToString(), ref viewDtId);
            }
            return viewDtId;
        }

        /// <summary>
        /// Finds the views whose BaseTables list contains the name of table dtId, then recurses
        /// into each one. Both the name and the list are wrapped in commas so only whole names
        /// match: ",Orders," is found in ",Customers,Orders,", but ",Order," is not. Table names
        /// containing "sys_" are excluded. The concatenation operator is + on Sql2000 and || on the
        /// others.
        /// </summary>
        private void GetViewDependViews(int dtId, Stack<int> stack)
        {
            string sql = String.Format(@"select DtId from ES_DataTable  dt where IsView = 1 and CharIndex( ',' {1} DtName {1} ',',(select ',' {1} BaseTables {1} ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0", dtId, this.m_oDba.DBMSType == DBMSTypes.Sql2000 ? "+" : "||");

            // Firebird and DaMeng use a different function name for the substring search, so
            // CharIndex is renamed in the finished SQL text.
            if (this.m_oDba.DBMSType == DBMSTypes.Firebird)
            {
                sql = sql.Replace("CharIndex", "position");
            }
            else if (this.m_oDba.DBMSType == DBMSTypes.DaMeng)
            {
                sql = sql.Replace("CharIndex", "fcharindex");
            }
            CLDBCommon.cESParams sqlParams = new CLDBCommon.cESParams();
            CLDBCommon.IESRecordset ds = m_oDba.ExecQuery(sql, sqlParams,"");

            while (!ds.eof)
            {
                stack.Push(ds.get_fieldsInt(0));
                this.GetViewDependViews(ds.get_fieldsInt(0), stack);
                ds.MoveNext();
            }
        }

        /// <summary>
        /// Imports a template from XML. The properties come from the attributes of TmpProp, the
        /// class is resolved or imported by its full name, and the parameters are read from
        /// wordParams. The template is then added when RtId is empty and updated otherwise, inside
        /// one transaction. AfterSave_ runs only after a successful commit. Any exception rolls
        /// back and records an error message.
        /// </summary>
        public bool FromXml(XmlElement tmpNode, ref ESTmpWord x, string fileName = "")
        {
            XmlElement nodeProp = (XmlElement)tmpNode.SelectSingleNode("TmpProp");

            x.Name = Pubfunc.getNodeAttr(nodeProp, "rtName", "");
            x.No = Pubfunc.getNodeAttr(nodeProp, "rtNo", "");
            x.ExportFileType = (CESEnum_ExportFileType)Pubfunc.getNodeAttr(nodeProp, "exportFileType", 0);
            x.ClassFullName = Pubfunc.getNodeAttr(nodeProp, "ClassFullName", "");
            x.MailMerge = Pubfunc.getNodeAttr(nodeProp, "MailMerge", 0) == 1;
            x.MergeRow = Pubfunc.getNodeAttr(nodeProp, "MergeRow", 0);
            x.MergeCol = Pubfunc.getNodeAttr(nodeProp, "MergeCol", 0);
            x.CustomSubTmp = Pubfunc.getNodeAttr(nodeProp, "CustomSubTmp", 0) == 1;
            x.FileFormat = (CESEnum_fileFormatWord)Pubfunc.getNodeAttr(nodeProp, "fileFormat", 0);
            x.LogoPath = Pubfunc.getNodeAttr(nodeProp, "LogoExportPath", "");

            if (!string.IsNullOrEmpty(x.LogoPath))
            {
                // A non-empty logo path from the XML is treated as relative and prefixed with the
                // work directory.
                x.LogoPath = DBHelper.GetKKWkDir(this.m_oConnState, "") + x.LogoPath;
            }

            int classId = 0;
            if (!string.IsNullOrEmpty(x.ClassFullName))
            {
                var classRepo = new ESTmpClassRepo();
                classRepo.Connect(this.m_oConnState);
                // Import_ returns the class id for the full name, which becomes the template's
                // ClassId.
                classId = classRepo.Import_(x.ClassFullName);
                x.ClassId = classId;
            }
            XmlElement paramsNode = (XmlElement)tmpNode.SelectSingleNode("wordParams");
            x.Params.FromXml(paramsNode);

            bool trans = false;
            try
            {
                this.BeginTrans(ref trans);
                if (string.IsNullOrEmpty(x.RtId))
                {
                    if (!this._Add(ref x, fileName))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!this._Update(ref x, fileName))
                    {
                        return false;
                    }
                }
                bool backValue = this.CommitTrans(ref trans);
                if (backValue)
                {
                    x.AfterSave_();
                }
                return backValue;
            }
            catch (Exception ex)
            {
                this.RollbackTrans(ref trans);
                this.SetErr("Error in ESTmpWordRepo.FromXml: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }
        /// <summary>
        /// Imports the fill standard attached to each parameter node. Nodes without a paramName,
        /// without a matching parameter or without a std child are skipped. Each standard is saved
        /// by its own repository, and the returned id becomes the parameter's StdId. It stops with
        /// false at the first id of 0. If nothing was imported it returns true without writing.
        /// Otherwise StdId and ListFill of every parameter are written in one transaction.
        /// </summary>
        public bool FromXml_ParamStd(XmlElement tmpNode, ESTmpWord x)
        {
            bool hasSaved = false;
            XmlElement paramsNode = (XmlElement)tmpNode.SelectSingleNode("wordParams");

            XmlNode nodeStd;
            CESEnum_StdType stdType;
            int id = 0;
            string stdName = "";
            string paramName;
            ESStdList newList = null;
            ESWordParam item = null;

            foreach (XmlElement node in paramsNode.ChildNodes)
            {
                paramName = Pubfunc.getNodeAttr(node, "paramName", "");
                if (string.IsNullOrEmpty(paramName))
                {
                    continue;
                }
                item = x.Params.Item(paramName);
                if (item == null)
                {
                    continue;
                }
                nodeStd = node.SelectSingleNode("std");
                if (nodeStd == null)
                {
                    continue;
                }
                // id is reset for each node, so a standard type not covered by the switch leaves 0
                // and ends the import.
                id = 0;
                stdType = (CESEnum_StdType)Pubfunc.getNodeAttr(nodeStd, "StdType", 0);
                stdName = Pubfunc.getNodeAttr(nodeStd, "Name", "");

                switch (stdType)
                {
                    case CESEnum_StdType.stdDropdown:
                        var ddRepo = new ESStdDropdownRepo();
                        ddRepo.Connect(this.m_oConnState);
                        id = ddRepo.FromXml_((XmlElement)nodeStd, stdName);
                        if (id == 0)
                        {
                            this.SetErr(ddRepo.ErrInfo);
                        }
                        break;
                    case CESEnum_StdType.stdList:
                        var listRepo = new ESStdListRepo();
                        listRepo.Connect(this.m_oConnState);
                        id = listRepo.FromXml_((XmlElement)nodeStd, stdName, ref newList);
                        if (id == 0)
                        {
                            this.SetErr(listRepo.ErrInfo);
                        }
                        // This reverses _GetListFillDesc. Each "fieldName->paramName" pair is
                        // turned back into ids, using the fields of the newly imported list and
                        // the template's parameters. For example, "Qty->amount" becomes "7->101"
                        // when field "Qty" has FldId 7 and "amount" has ParamId 101. A pair whose
                        // field or parameter cannot be found is dropped.
                        string fillExp = item.ListFillDesc;
                        if (!string.IsNullOrEmpty(fillExp))
                        {
                            string listFill = "";
                            string[] arr_item = fillExp.Split(',');
                             
                            string fldName, paramName2;
                            int paramId, fldId;

                            for (int i = 0; i < arr_item.Length; i++)
                            {
                                fldName = "";
                                paramName2 = "";

                                Pubfunc.SplitStr(arr_item[i], "->", ref fldName, ref paramName2);

                                paramId = x.Params.Item(paramName2) == null ? 0 : x.Params.Item(paramName2).ParamId;
                                fldId = 0;

                                for (int j = 0; j < newList.CountListFld; j++)
                                {
                                    if (newList.ListFld(j).FldName == fldName)
                                    {
                                        fldId = newList.ListFld(j).FldId;
                                        break;
                                    }
                                }
                                if (paramId != 0 && fldId != 0)
                                {
                                    Pubfunc.f_appItemToList(string.Format("{0}->{1}", fldId.ToString(), paramId.ToString()), 
                                        ref listFill);
                                }
                            }
                            item.ListFill = listFill;
                        }
                        break;
                    case CESEnum_StdType.stdTree:
                        ESStdTreeRepo treeRepo = new ESStdTreeRepo();
                        treeRepo.Connect(this.m_oConnState);
                        id = treeRepo.FromXml_((XmlElement)nodeStd, stdName);
                        if (id == 0)
                        {
                            this.SetErr(treeRepo.ErrInfo);
                        }
                        break;
                }
                // A failure returns false at once. Parameters handled before this node keep their
                // new StdId only in memory.
                if (id == 0)
                {
                    return false;
                }
                hasSaved = true;
                item.StdId =id;
            }
            if (!hasSaved)
            {
                return true;
            }
            bool trans = false;
            try
            {
                this.BeginTrans(ref trans);

                var bt = this.SubTable("ES_WordParam");
                bt.ClearValuesAndFilter();

                ESWordParam pItem;

                // Every parameter is written, not only the ones that changed. ParamId goes in as
                // both the new and the old value, so each row is found by its own id.
                for (int i = 0; i <= x.Params.Count - 1; i++)
                {
                    pItem = x.Param(i);
                    bt.SetFldValue("ParamId", pItem.ParamId, pItem.ParamId, i);
                    bt.SetFldValue("StdId", pItem.StdId, i);
                    bt.SetFldValue("ListFill", pItem.ListFill, i);
                }
                // The update is keyed on ParamId and changes only the StdId and ListFill columns.
                if (!bt.Update2DB(-1, "ParamId", "StdId,ListFill"))
                {
                    this.ThrowError(bt.ErrInfo);
                }

                return this.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                this.RollbackTrans(ref trans);
                this.SetErr("Error in ESTmpWordRepo.FromXml_ParamStd: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// 导入命名规则
        /// </summary>
        /// <param name="node">命名规则所在Xml节点</param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool FromXml_NamingRule(XmlElement node, ESTmpWord x)
        {
            // Reads the naming-rule descriptions from TmpProp. When either one is present and the
            // template has at least one custom-style table, Desc2Spec turns them into field-id
            // specs, and only the two spec columns of the ES_TmpWord row are updated. In every
            // other case it returns true without writing.
            bool trans = false;

            try
            {
                XmlElement nodeProp = (XmlElement)node.SelectSingleNode("TmpProp");
                x.NamingRule.CreateNamingRuleDesc = Pubfunc.getNodeAttr(nodeProp, "CreateNamingRule", "");
                x.NamingRule.ReCreateNamingRuleDesc = Pubfunc.getNodeAttr(nodeProp, "ReCreateNamingRule", "");

                if (!string.IsNullOrEmpty(x.NamingRule.CreateNamingRuleDesc) ||
                    !string.IsNullOrEmpty(x.NamingRule.ReCreateNamingRuleDesc))
                {
                    var rttFilter = new CESType_FilterRtTable();
                    rttFilter.RtId = x.RtId;
                    rttFilter.Style = (int)CESEnum_TabStyle.custom;
                    var rttRepo = new ESRtTableRepo();
                    rttRepo.Connect(this.m_oDba);
                    var rtts = rttRepo.GetAll(rttFilter, true, false, false, false);
                    if (rtts.Count > 0)
                    {
                        x.NamingRule.Desc2Spec(rtts);
                        this.BeginTrans(ref trans);
                        var bt = this.SubTable("ES_TmpWord");
                        bt.ClearValuesAndFilter();
                        bt.SetFilter("RtId", x.RtId);
                        // RtId goes in as both the new and the old value, so the row is keyed by
                        // its current id.
                        bt.SetFldValue("RtId", x.RtId, x.RtId, 0);
                        bt.SetFldValue("CreateNamingRuleSpec", x.NamingRule.CreateNamingRuleSpec, 0);
                        bt.SetFldValue("ReCreateNamingRuleSpec", x.NamingRule.ReCreateNamingRuleSpec, 0);
                        if(!bt.Update2DB(-1, "RtId", "CreateNamingRuleSpec,ReCreateNamingRuleSpec"))
                        {
                            this.ThrowError(bt.ErrInfo);
                        }
                        return this.CommitTrans(ref trans);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                this.RollbackTrans(ref trans);
                this.SetErr("Error in ESTmpWordRepo.FromXml_NamingRule: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        //2021-5-13 发现专业版打开3.0的模板,点击完成或者直接保存时失败,原因是foreach语句内,调用_Add 对WordParams 不允许集合修改操作
        public bool Save(ref ESTmpWord x, string fileName = "", CLDBCommon.IDBAccessor dba = null)
        {
            // With an outer accessor, the repository joins that accessor's transaction and does
            // not commit, so the caller's commit decides. AfterSave_ still runs when the add or
            // update succeeds. Without an accessor, the repository commits its own transaction.
            // ExistsInDB chooses between update and insert.
            bool trans = false;

            try
            {
                if (dba != null)
                {
                    JoinTrans(dba);
                }
                // Designer data is refreshed from the connection state before anything is written.
                x.RefreshDesigner_(this.m_oConnState);
                this.BeginTrans(ref trans);
                bool result = false;
                if (x.ExistsInDB)
                {
                    result = this._Update(ref x, fileName);
                }
                else
                {
                    result = this._Add(ref x, fileName);
                }
                if (!result)
                {
                    return false;
                }
                if (dba == null)
                {
                    result = this.CommitTrans(ref trans);
                }
                if (result)
                {
                    x.AfterSave_();
                }
                return result;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTmpWord.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Prepares a new template and inserts it. A missing RtId is taken from the template id
        /// sequence with ".1" appended, so sequence value 57 gives "57.1". Every parameter with
        /// ParamId 0 gets an id from its own sequence, and every parameter gets the template's
        /// RtId. The current user is added to DesignAcl with design, map, query and rewrite rights.
        /// </summary>
        private bool _Add(ref ESTmpWord x, string fileName)
        {
            if (string.IsNullOrEmpty(x.RtId))
            {                
                x.RtId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdTmpId, 1) + ".1";
            }
            x.ObjType = CESEnum_objType.objWord;

            foreach(ESWordParam item in x.Params)
            {
                if(item.ParamId == 0)
                {
                    item.ParamId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdWordParamId, 1);
                }
                item.RtId = x.RtId;
            }

            //修复专业中创建模板的bug
            cBODesignAci designAci = new cBODesignAci();
            designAci.DesignerId = this.m_oConnState.loginInfo.userId;
            designAci.DesignerName = this.m_oConnState.loginInfo.userName;
            designAci.Dgn = true;
            designAci.Map = true;
            designAci.Qry = true;
            designAci.Rewrite = true;
            x.DesignAcl.Add(designAci);
            this.ClearValues();
            this._SetBO(ref x, fileName);
            // The attachment and parameter tables are named explicitly, so they are inserted along
            // with the main and ES_TmpWord rows.
            return Add(true, "ES_TmpAdd,ES_WordParam");
        }

        /// <summary>
        /// Loads the stored parameters of this template to find renames. Any parameter whose name
        /// or type changed gives an "old:new" pair, where the type adds [S], [N] or [D] for types
        /// 1, 2 and 3. These pairs are applied to the template's rule queries before the save. For
        /// example, "amt" of type 2 renamed to "amount" gives "amt[N]:amount[N]", and a change from
        /// type 1 to type 2 gives "amt[S]:amt[N]".
        /// </summary>
        private bool _Update(ref ESTmpWord x, string fileName = "")
        {
            this.ClearValues();

            BOTable bt = this.SubTable("ES_WordParam");
            bt.ClearValuesAndFilter();
            bt.SetFilter("RtId", x.RtId);
            if(!bt.GetList(false, "ParamName,ParamType,ParamId"))
            {
                this.SetErr("Error in ESTmpWord._Update: " + bt.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }
            ESWordParams wordParams = null;
            // Uses the overload that builds from every loaded row. That is correct here because
            // the table was just filtered to this RtId.
            this._GetBO_WordParam(ref wordParams);

            ESWordParam pItem1;
            string changedName = "";
            string name1 = "";
            string name2 = "";

            foreach (ESWordParam pItem in x.Params)
            {
                if(pItem.ParamId == 0)
                {
                    pItem.ParamId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdWordParamId, 1);
                }
                else
                {
                    pItem1 = wordParams.ItemById(pItem.ParamId);
                    if(pItem1 == null)
                    {
                        // A ParamId that is not among the stored parameters is skipped before the
                        // RtId assignment below, so that parameter keeps whatever RtId it already
                        // had.
                        continue;
                    }
                    if(pItem1.ParamName != pItem.ParamName || pItem1.ParamType != pItem.ParamType)
                    {
                        name1 = pItem1.ParamName;

                        switch (pItem1.ParamType)
                        {
                            case 1:
                                name1 += "[S]";
                                break;
                            case 2:
                                name1 += "[N]";
                                break;
                            case 3:
                                name1 += "[D]";
                                break;
                        }
                        name2 = pItem.ParamName;

                        switch (pItem.ParamType)
                        {
                            case 1:
                                name2 += "[S]";
                                break;
                            case 2:
                                name2 += "[N]";
                                break;
                            case 3:
                                name2 += "[D]";
                                break;
                        }
                        // A type other than 1 to 3 gets no suffix. Pairs that come out equal, such
                        // as a change between two unsuffixed types with the same name, are not
                        // recorded.
                        if(name1 != name2)
                        {
                            Pubfunc.f_appItemToList(name1 + ":" + name2, ref changedName);
                        }
                    }
                }
                pItem.RtId = x.RtId;
            }

            if(!string.IsNullOrEmpty(changedName))
            {
                this._ChangeName_Rules(x.RtId, changedName);
            }
            this._SetBO(ref x, fileName);
            // ES_TmpAdd is included only when a new file is supplied. Otherwise the stored
            // document is left as it is.
            string sTables = "ES_TmpWord,ES_WordParam" + (string.IsNullOrEmpty(fileName) ? "" :
                ",ES_TmpAdd");

            return Update(true, sTables);
        }

        /// <summary>
        /// In one transaction, this deletes the template's rules and calls SetDataRef for three
        /// reference kinds keyed by the template id. It then deletes the template's tables, and
        /// last the main object by ObjId. The sub-table rows follow that last delete through the
        /// cascade links declared in Init_. Failures in the helpers are thrown and turned into an
        /// error message.
        /// </summary>
        public bool Delete(ESTmpWord x)
        {
            bool trans = false;
            
            try
            {
                this.BeginTrans(ref trans);
                var ruleBaseRepo = new cRuleBaseRepo();
                ruleBaseRepo.JoinTrans(this.m_oDba);
                if(!ruleBaseRepo.DeleteAllOnTmp_(x.RtId))
                {
                    this.ThrowError(ruleBaseRepo.ErrInfo);
                }
                this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockExp, x.RtId, "", "", "", "", "");
                this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockDeleteExp, x.RtId, "", "", "", "", "");
                this.m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCustomQry, x.RtId, "", "", "", "", "");

                var rttRepo = new ESRtTableRepo();
                rttRepo.JoinTrans(this.m_oDba);
                if(!rttRepo.DeleteAll_(x.RtId))
                {
                    this.ThrowError(rttRepo.ErrInfo);
                }
                this.ClearFilter();
                this.MainTable.SetFilter("ObjId", x.ObjId);
                if(!this.Delete(true))
                {
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESTmpWord.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }

        }

        /// <summary>
        /// Hands the work to ESCasePic on this repository's connection state.
        /// </summary>
        public Dictionary<string, string> GetPicsToLocal(string nos, string picPath)
        {
            var casePic = new ESCasePic();

            casePic.Connect(this.m_oConnState);
            return casePic.GetPicsToLocal(nos, picPath);
        }

        /// <summary>
        /// pairs is a comma list of "old:new" names built by _Update. In each rule query of the
        /// template, every fill expression and the filter condition get a plain text Replace of old
        /// with new. For example, "amt[N]*2" becomes "amount[N]*2". The descriptions are rebuilt
        /// before each query is saved. If the query list cannot be loaded, the method returns
        /// without changes.
        /// </summary>
        private void _ChangeName_Rules(string rtId, string pairs)
        {
            if (string.IsNullOrEmpty(pairs))
            {
                return;
            }
            string[] item_Arr = pairs.Split(',');
            string[] name_Arr;
            cRuleQry pItem;

            cRuleQryRepo qryRepo = new cRuleQryRepo();

            // The query repository joins this repository's transaction, so the rule updates commit
            // or roll back together with the template update.
            qryRepo.JoinTrans(this);

            var qrys = qryRepo.GetAll(rtId, 0);
            if (qrys == null)
            {
                return;
            }
            foreach (cRuleQry tmp in qrys)
            {
                pItem = tmp;
                foreach (var item1 in item_Arr)
                {
                    name_Arr = item1.Split(':');
                    foreach (ESRuleQry_FillItem item in pItem.FillManner)
                    {
                        item.Expr = item.Expr.Replace(name_Arr[0], name_Arr[1]);
                    }
                    pItem.FilterCond = pItem.FilterCond.Replace(name_Arr[0], name_Arr[1]);
                }
                //原来的代码导致 `" + item.Expr.Replace(name_Arr[0], name_Arr[1]) + "` 这种嵌入的值不识别,所以更新表达式时反而变大了.
                pItem.FillManner.MakeDesc();//2019-3-21
                pItem.MakeDesc();

                qryRepo.Update(ref pItem);
            }
        }

        /// <summary>
        /// Casts the template to its base type for the shared designer lookup, restricted to Word
        /// objects.
        /// </summary>
        public void GetDesigners(ref ESTmpWord x, string rtName)
        {
            cBO pObj = x;
            this.GetDesigners_(ref pObj, rtName, CESEnum_objType.objWord);
        }

        public bool SetDesigners(ESTmpWord x)
        {
            cBO pObj = x;
            return this.SetDesigners(pObj);
        }

        /// <summary>
        /// Stores a user's sub-template. The source document must contain ES bookmarks. A copy with
        /// a random part in its name is written to the work directory, with detail data cleared and
        /// bookmarks checked. That copy is then inserted or updated as the blob for RtId plus
        /// UserId. The copy is deleted in finally whatever the outcome.
        /// </summary>
        public bool SaveSubTmp(string rtId, int userId, string path, bool isNew)
        {
            bool trans = false;
            string newPath = "";

            try
            {
                string fileName = "";
                fileName = Pubfunc.GetPureFileName(path, ref fileName);
                string fileExt = Pubfunc.GetFileExtend(fileName, true, "");
                // Adds a random part before the extension so that copies from different calls do
                // not share a name. For example, "Tpl.docx" becomes "Tpl" +
                // Pubfunc.RandomNumber(6) + ".docx" in the work directory.
                fileName = fileName.Replace(fileExt, "") + Pubfunc.RandomNumber(6) + fileExt;
                newPath = Pubfunc.FileSpec(DBHelper.GetKKWkDir(this.m_oConnState, ""), fileName);
                //以下拷贝并修改副本
                using (XmlWord xmlWord = new XmlWord(path))
                {
                    // The bookmark check runs on the source file before any copy is made. Without
                    // bookmarks it reports resource message 53149 and nothing is written.
                    if (!xmlWord.WordHasESBookmark())
                    {
                        /*当前WORD文件没有书签信息。*/
                        this.SetErr(ResourceExternal.Name(53149), CESEnum_ErrType.Customed);
                        return false;
                    }
                    xmlWord.ClearTmpDetailData(newPath);
                    xmlWord.CheckBookMark(newPath);
                }
                this.BeginTrans(ref trans);
                this.ClearValuesAndFilter();
                BOTable pTable = this.SubTable("ES_WordSubTmpAdd");
                pTable.SetFldBlob("TmpFile", newPath, 0);
                // isNew chooses between inserting a row and updating the TmpFile column of the
                // existing RtId plus UserId row. The caller has to know which case applies.
                if (isNew)
                {
                    pTable.SetFldValue("RtId", rtId, 0);
                    pTable.SetFldValue("UserId", userId, 0);
                    if (!pTable.Add2DB(-1))
                    {
                        this.SetErr(pTable.ErrInfo);
                        return false;
                    }
                }
                else
                {
                    pTable.SetFilter("RtId", rtId);
                    pTable.SetFilter("UserId", userId);

                    pTable.SetFldValue("RtId", rtId, rtId);
                    pTable.SetFldValue("UserId", userId, (object)userId);
                    pTable.SetFldBlob("TmpFile", newPath, 0);
                    if(!pTable.Update2DB(-1, "RtId,UserId", "TmpFile"))
                    {
                        this.SetErr(pTable.ErrInfo);
                        return false;
                    }
                }
                return this.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTmpWord.SaveSubTmp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
                //删除临时文件
                if (System.IO.File.Exists(newPath))
                {
                    System.IO.File.Delete(newPath);
                }
            }
        }

        /// <summary>
        /// Removes the single sub-template row for this template and user inside its own
        /// transaction.
        /// </summary>
        public bool DeleteSubTmp(string rtId, int userId)
        {
            bool trans = false;
            try
            {
                this.BeginTrans(ref trans);
                this.ClearFilter();
                BOTable pTable = this.SubTable("ES_WordSubTmpAdd");
                pTable.SetFilter("RtId", rtId);
                pTable.SetFilter("UserId", userId);
                if(!pTable.Delete())
                {
                    this.SetErr(pTable.ErrInfo);
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESTmpWord.DeleteSubTmp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Copies the template definition into the local SQLite database. If that copy fails, the
        /// method returns quietly. If the definition has special tables, the local table
        /// definitions are read back and an application table is created for each one.
        /// </summary>
        internal void RefreshTmp_(LocalDB sqliteDB, string rtId)
        {
            bool hasSpecialTab = false;
            var dba = sqliteDB.Dba;

            if (!sqliteDB.TmpDef2Local_Word(rtId, ref hasSpecialTab))
            {
                return;
            }
            if (hasSpecialTab)
            {
                var rttRepo = new ESRtTableRepo();
                ESRtTables tabs = rttRepo.GetAll_Local(rtId, dba);

                if (tabs == null)
                {
                    this.ThrowError(rttRepo.ErrInfo);
                }

                foreach (var rtt in tabs)
                {
                    rttRepo.CreateLocalAppTable_(rtt, dba);
                }
            }
        }

        /// <summary>
        /// Raises Ver by the SQL expression "Ver+1" on the ES_TmpWord row keyed by rtId, then
        /// stamps the main object's update time and user. Both steps run inside the transaction
        /// begun here. There is no catch, so exceptions reach the caller after EndTrans.
        /// </summary>
        public bool IncrementVer(string rtId)
        {
            this.ClearValues();
            BOTable pTable = this.SubTable("ES_TmpWord");
            pTable.SetFldValue("RtId", rtId, rtId);
            pTable.SetFldValue("Ver", "Ver+1", 0, false, null, Enum_FldValueState.plainText);
            bool trans = false;
            try
            {
                this.BeginTrans(ref trans);
                if (!pTable.Update2DB(-1, "", "Ver"))
                {
                    this.SetErr(pTable.ErrInfo);
                    return false;
                }
                if (!this.RefreshTmpUpdateInfo(rtId))
                {
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Finds the main ObjId through ES_TmpWord, then writes only UpdTime, UpdUName and UpdUId
        /// on that main row, using the login name and id. The lookup runs before BeginTrans.
        /// </summary>
        internal bool RefreshTmpUpdateInfo(string rtId)
        {
            bool trans = false;
            try
            {
                this.ClearValues();
                BOTable pTable = this.SubTable("ES_TmpWord");
                pTable.SetFilter("RtId", rtId);
                if(!pTable.GetOne("ObjId"))
                {
                    this.SetErr(pTable.ErrInfo);
                    return false;
                }
                int objId = pTable.GetFldValue<int>("ObjId", 0);
                this.BeginTrans(ref trans);
                this.MainTable.SetFldValue("ObjId", objId, (object)objId);
                this.MainTable.SetFldValueCurrentTime("UpdTime", 0);
                this.MainTable.SetFldValue("UpdUName", this.st.loginInfo.userName, 0);
                this.MainTable.SetFldValue("UpdUId", this.st.loginInfo.userId, 0);
                if (!this.MainTable.Update2DB(-1, "ObjId", "UpdTime,UpdUName,UpdUId"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            catch(Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Builds an XML string of the user's access rows for the template, with one userAuth
        /// element per row carrying the d and createWord values. It returns "" when the template or
        /// the rows are missing, and throws when the access query fails.
        /// </summary>
        internal string GetUserAuthData_(string rtId, int userId)
        {
            BOTable bt = this.SubTable("ES_TmpWord");
            bt.ClearValuesAndFilter();

            bt.SetFilter("RtId", rtId);
            if(!bt.GetOne("ObjId"))
            {
                return "";
            }
            int objId = bt.GetFldValue<int>("ObjId", 0);

            bt = this.SubTable("ES_v_BOAclUser");
            bt.ClearValuesAndFilter();
            bt.SetFilter("ObjId", objId);
            bt.SetFilter("UserId", userId);
            if(!bt.GetList())
            {
                this.ThrowError(bt.ErrInfo);
            }
            if(bt.RecordNum == 0)
            {
                return "";
            }
            XmlDocument doc = new XmlDocument();
            XmlElement nodeAuthData = doc.CreateElement("userAuths");
            XmlElement auth = null;

            for(int i = 0; i < bt.RecordNum; i++)
            {
                auth = doc.CreateElement("userAuth");
                nodeAuthData.AppendChild(auth);
                auth.SetAttribute("d", bt.GetFldText("d", i));
                auth.SetAttribute("createWord", bt.GetFldText("createWord", i));
            }
            // Only the root element's markup is returned; nodeAuthData is never appended to doc.
            return nodeAuthData.OuterXml;
        }

        /// <summary>
        /// Wraps the base UpdAcl in a transaction and rolls back on an exception.
        /// </summary>
        public bool SetAcl(ref ESTmpWord x)
        {
            bool trans = false;

            try
            {
                cBO pObj = x;
                this.BeginTrans(ref trans);
                if (!this.UpdAcl(ref pObj))
                {
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESTmpWord.SetAcl: " + ex.Message, CESEnum_ErrType.Customed);
                this.RollbackTrans(ref trans);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// An empty file name is a no-op that returns true. Otherwise the TmpFile blob of the row
        /// keyed by rtId is replaced from the file. Custom exceptions keep their own error, and any
        /// other exception is wrapped in a message.
        /// </summary>
        public bool SaveFile(string rtId, string fileName, CESEnum_fileFormatWord fileFormat = CESEnum_fileFormatWord.docx)
        {
            this.ClearValues();
            if (string.IsNullOrEmpty(fileName))
            {
                return true;
            }
            bool trans = false;

            try
            {
                this.BeginTrans(ref trans);
                var bt = this.SubTable("ES_TmpAdd");
                bt.ClearValues();
                bt.SetFldValue("RtId", rtId, rtId);
                bt.SetFldBlob("TmpFile", fileName);
                if (!bt.Update2DB(-1, "", "TmpFile"))
                {
                    this.ThrowError(bt.ErrInfo);
                }
                return this.CommitTrans(ref trans);
            }
            catch (ESCustomedException ex)
            {
                this.SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTmpWord.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Fetches the template document into a local file through _GetTmpFile, using the default
        /// work directory. On success fileName holds the resulting path.
        /// </summary>
        public bool GetTmpFile(string rtId, ref string fileName, ref string ext,
            CESEnum_fileFormatWord fileFormat = CESEnum_fileFormatWord.docx, bool tmpChanged = true)
        {
            try
            {
                this.ClearValues();

                if (!this._GetTmpFile(rtId, ref fileName, "", ext))
                {
                    return false;
                }
                return true;
            }
            catch (ESCustomedException ex)
            {
                this.SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTmpWord.GetTmpFile: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Works out the target path and fetches the blob into the work directory through
        /// SourceFilePath. It then moves the file to the target, first deleting any file already at
        /// that path. With an empty fileName the target is the rtId plus extension in the work
        /// directory, for example "57.1.docx". Otherwise the extension is appended to fileName. A
        /// missing blob reports message 52805 with the rtId and returns false.
        /// </summary>
        private bool _GetTmpFile(string rtId, ref string fileName, string workDir = "", string ext = "docx")
        {
            string wkDir = workDir;
            if (string.IsNullOrEmpty(wkDir))
            {
                wkDir = DBHelper.GetKKWkDir(this.m_oConnState, "");
            }
            string newFileName;

            if (string.IsNullOrEmpty(fileName))
            {
                newFileName = Pubfunc.FileSpec(wkDir, rtId + "." + ext);
            }
            else
            {
                newFileName = fileName + "." + ext;
            }
            string dir = "";
            // GetPureFileName hands back the directory part in dir, and that directory is created
            // if it is missing so the move cannot fail for lack of a folder.
            Pubfunc.GetPureFileName(newFileName, ref dir);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            BOTable bt = this.SubTable("ES_TmpAdd");
            bt.ClearValuesAndFilter();
            bt.SetFilter("RtId", rtId);
            bt.SourceFilePath = wkDir;
            if(!bt.GetOne("TmpFile"))
            {
                this.ThrowError(bt.ErrInfo);
            }
            string sourceFileName = bt.GetFldSource("TmpFile", 0);
            if(string.IsNullOrEmpty(sourceFileName))
            {
                //无模板
                this.SetErr(52805, new string[] { rtId });
                return false;
            }
            else
            {
                if(sourceFileName != newFileName)
                {
                    if(File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }
                    File.Move(sourceFileName, newFileName);
                }
            }
            fileName = newFileName;
            return true;
        }

        /// <summary>
        /// ClassId is stored both in ES_TmpWord and in the main object row. This updates both: the
        /// first keyed by RtId, the second by the ObjId of the currently stored object. Both writes
        /// run in one transaction and only the ClassId column changes.
        /// </summary>
        public bool UpdateClassId(string rtId, int classId)
        {
            this.ClearValuesAndFilter();
            cBO oldBO = this.GetOneByRtId(rtId, false);
            BOTable bt = this.SubTable("ES_TmpWord");
            bt.SetFldValue("RtId", rtId, rtId);
            bt.SetFldValue("ClassId", classId, 0);
            this.MainTable.SetFldValue("ObjId", oldBO.ObjId, (object)oldBO.ObjId);
            this.MainTable.SetFldValue("ClassId", classId, 0);
            bool trans = false;

            try
            {
                this.BeginTrans(ref trans);
                if(!bt.Update2DB(-1, "", "ClassId"))
                {
                    return false;
                }
                if(!this.MainTable.Update2DB(-1, "", "ClassId"))
                {
                    return false;
                }
                return this.CommitTrans(ref trans);
            }
            catch(Exception ex)
            {
                this.SetErr("Error in ESTmpWord.UpdateClassId: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }
    }
}
