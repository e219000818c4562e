/*
 * Maps two-dimensional barcode standards between database rows and ESStd2dBarCode objects: a main
 * row in ES_FillStd (read through the ES_v_Std2dBarcode view), a one-to-one ES_2dBarcode settings
 * row, and ordered ES_2dBarcodePart rows. Init_ declares this table layout once, from the
 * constructor. _GetBO turns a loaded row plus its matching part rows into an object, and _SetBO
 * writes an object back into row 0 and the part rows. Save, Delete, the GetOne overloads, GetAll
 * and the XML import all build on these two mappers. The filters and values they leave in
 * MainTable and its subtables carry over between calls. Connect must run first so the two helper
 * objects share this repository's database transaction.
 */
using System;
using System.Xml;
using System.Drawing;
namespace ES {
    /// <summary>
    /// 条码标准的仓库
    /// </summary>
    public class ESStd2dBarCodeRepo : BOSet {
        /// <summary>
        /// ///BO结构
        /// </summary>
        protected override void Init_() {          
            // Rows are written to ES_FillStd but read through the ES_v_Std2dBarcode view, which
            // also supplies the joined barcode columns declared below.
            SetMainTable("ES_FillStd", "ES_v_Std2dBarcode", "");
            AddFldInMain("StdId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("StdName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false);
            AddFldInMain("StdType", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("CreUId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("CreUName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false);
            AddFldInMain("CreTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("UpdUId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("UpdUName", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false);
            AddFldInMain("UpdTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0, false);
            AddFldInMain("OtherCanUpd", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInMain("ClassId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // Fields from here on pass an extra true flag. _GetBO reads all of them from the main
            // view, but _SetBO never writes them to the main table. It writes the barcode settings
            // among them to ES_2dBarcode, and never writes Path, ClassFullName, BuiltIn or
            // BuiltInId at all.
            AddFldInMain("Path", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("ClassFullName", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("PartNum", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("SplitChars", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("CodeType", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("PartsDesc", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("LogoFileName", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("LogoImgData", CLDBCommon.ESDataTypes.Image, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("PureBarcode", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none,true);
            AddFldInMain("TextStyle", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("ErrorCorrectionLevel", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none,true);
            AddFldInMain("ProtectiveStrip", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("WebUrl", CLDBCommon.ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none,true);
            AddFldInMain("BuiltIn", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("BuiltInId", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            // The alternate key is the name together with the type, so the same name may exist
            // under another StdType; CheckExists tests this key.
            MainTable.AddAk("StdName,StdType");
            // Holds one settings row per standard, keyed by StdId; _SetBO fills it at row 0
            // alongside the main row.
            AddSubTable("ES_2dBarcode", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            AddFldInSub("ES_2dBarcode", "StdId", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_2dBarcode", "PartNum", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "SplitChars", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 20, false);
            AddFldInSub("ES_2dBarcode", "CodeType", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "PartsDesc", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInSub("ES_2dBarcode", "LogoFileName", CLDBCommon.ESDataTypes.Str,GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInSub("ES_2dBarcode", "LogoImgData", CLDBCommon.ESDataTypes.Image, "", "", 0, false);
            AddFldInSub("ES_2dBarcode", "UpdTime", CLDBCommon.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "PureBarcode", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "TextStyle", CLDBCommon.ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInSub("ES_2dBarcode", "ErrorCorrectionLevel", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "ProtectiveStrip", CLDBCommon.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            AddFldInSub("ES_2dBarcode", "WebUrl", CLDBCommon.ESDataTypes.Str, "", "", 500, false);

            // Cascading foreign keys here and below mean that Delete(int) on a standard also
            // removes its settings, parts and rows in ES_RTF_STD and ES_RTF_IDBIND that reference
            // the same StdId.
            AddFk("ES_2dBarcode", "StdId", "StdId", Enum_DelAction.cascade);
            // Parts are one-to-many per standard, with "StdId,No" passed as the last argument.
            AddSubTable("ES_2dBarcodePart", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many,"","StdId,No");
            AddFldInSub("ES_2dBarcodePart", "StdId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            AddFldInSub("ES_2dBarcodePart", "PartId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            AddFldInSub("ES_2dBarcodePart", "PartName", CLDBCommon.ESDataTypes.Str, "", "", 50, false);
            AddFldInSub("ES_2dBarcodePart", "No", CLDBCommon.ESDataTypes.Int, "", "", 0, false);
            AddFldInSub("ES_2dBarcodePart", "BaseType", CLDBCommon.ESDataTypes.Int, "", "", 0, false);
            AddFldInSub("ES_2dBarcodePart", "UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0, false);
            AddFk("ES_2dBarcodePart", "StdId", "StdId", Enum_DelAction.cascade);
            AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade);
            AddFk("ES_RTF_IDBIND", "StdId", "StdId", Enum_DelAction.cascade);
        }
        /// <summary>
        /// Builds an object from main row index. Id_0 and Name_0 keep the loaded key values, so
        /// _SetBO can pass both old and new values when the key or name changes.
        /// </summary>
        ESStd2dBarCode _GetBO(int index = 0) {
            ESStd2dBarCode bo = new ESStd2dBarCode();
            bo.ExistsInDB = true;
            bo.Id = MainTable.GetFldValue<int>("StdId", index);
            bo.Id_0 = bo.Id;
            bo.Name = MainTable.GetFldValue<string>("StdName", index);
            bo.Name_0 = bo.Name;
            bo.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            bo.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            bo.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            bo.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            bo.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            bo.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            bo.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", index) == 1;
            bo.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            bo.ClassFullName= MainTable.GetFldValue<string>("ClassFullName", index);
            bo.PartNum = MainTable.GetFldValue<int>("PartNum", index);
            bo.SplitChars = MainTable.GetFldValue<string>("SplitChars", index);
            bo.CodeType = (CESEnum_CodeType)MainTable.GetFldValue<int>("CodeType",index);
            bo.PartsDesc = MainTable.GetFldValue<string>("PartsDesc",index);
            bo.LogoName = MainTable.GetFldValue<string>("LogoFileName", index);
            // LogoPath is taken from the LogoImgData field's source only when a logo file name is
            // stored and the source is non-empty; otherwise it keeps the object's default.
            if (!string.IsNullOrEmpty(bo.LogoName))
            {
                string path = MainTable.GetFldSource("LogoImgData", index).ToString();
                if (!string.IsNullOrEmpty(path))
                {
                    bo.LogoPath = path;
                }
            }
            bo.PureBarcode = MainTable.GetFldValue<int>("PureBarcode", index)==1;
            bo.TextStyle = MainTable.GetFldValue<string>("TextStyle", index);
            bo.ErrorCorrectionLevel = (CESEnum_ErrorCorrectionLevel)MainTable.GetFldValue<int>("ErrorCorrectionLevel", index);
            bo.ProtectiveStrip = MainTable.GetFldValue<int>("ProtectiveStrip", index) == 1;
            bo.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) == 1;
            bo.BuiltInId= MainTable.GetFldValue<int>("BuiltInId", index);
            bo.WebUrl = MainTable.GetFldValue<string>("WebUrl",index);
            BOTable t = null;
            t = SubTable("ES_2dBarcodePart");
            CESType_2dBarCodePart p = null;
            int i = -1;
            // Scans every loaded part row, not just those after this standard, because the part
            // table can hold parts of several standards (GetAll loads many). Matching parts get
            // consecutive slots 0,1,2… in load order, and _MaxPartId ends at the largest PartId
            // seen, so _SetBO can number new parts above it.
            for (int j = 0; j < t.RecordNum; j++) {
                if (t.GetFldValue<int>("StdId",j) == bo.Id) {
                    p = new CESType_2dBarCodePart();
                    p.PartId = t.GetFldValue<int>("PartId",j);
                    p.PartName = t.GetFldValue<string>("PartName",j);
                    p.No = t.GetFldValue<int>("No",j);
                    p.BaseType = (CESEnum_BaseType)t.GetFldValue<int>("BaseType", j);
                    if (p.PartId > bo._MaxPartId) {
                        bo._MaxPartId = p.PartId;
                    }
                    i++;
                    bo.SetPart(p, i);
                }
            }
            return bo;
        }
        /// <summary>
        /// Writes the object into row 0 of the main and settings tables and rows 0..PartNum-1 of
        /// the part table. ClearValues first drops values from any earlier load, so only this
        /// object's data is saved.
        /// </summary>
        void _SetBO(ESStd2dBarCode x) {
            ClearValues();
            int idx = 0;
            MainTable.SetFldValue("StdId", x.Id, x.Id_0, idx);
            MainTable.SetFldValue("StdName", x.Name, x.Name_0, idx);
            // StdType is passed as both new and old value, unlike StdId and StdName.
            MainTable.SetFldValue("StdType", x.StdType, x.StdType,idx);

            MainTable.SetFldValue("CreUId", x.CreUid, idx, false);
            MainTable.SetFldValue("CreUName", x.CreUName, idx, false);
            MainTable.SetFldValue("CreTime", x.CreTime, idx, false);
            MainTable.SetFldValue("UpdUId", x.UpdUid, idx, false);
            MainTable.SetFldValue("UpdUName", x.UpdUName, idx, false);
            MainTable.SetFldValue("UpdTime", x.UpdTime, idx, false);
            MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, idx, false);
            MainTable.SetFldValue("ClassId", x.ClassId, idx, false);


            BOTable t = null;
            t = SubTable("ES_2dBarcode");
            t.SetFldValue("StdId",x.Id,x.Id_0,idx);
            t.SetFldValue("PartNum", x.PartNum,idx, false);
            t.SetFldValue("SplitChars", x.SplitChars,idx, false);
            t.SetFldValue("CodeType", x.CodeType, idx, false);
            t.SetFldValue("PartsDesc", x.PartsDesc, idx, false);
            t.SetFldValue("LogoFileName", x.LogoName,idx, false);
            // The image value itself is empty; x.LogoPath is passed as the field's source, the
            // counterpart of GetFldSource in _GetBO.
            t.SetFldValue("LogoImgData", "", idx, false, x.LogoPath);
            t.SetFldValue("PureBarcode", x.PureBarcode ? 1 : 0, idx, false);
            t.SetFldValue("TextStyle", x.TextStyle, idx, false);
            t.SetFldValue("ErrorCorrectionLevel", (int)x.ErrorCorrectionLevel, idx, false);
            t.SetFldValue("ProtectiveStrip", x.ProtectiveStrip ? 1 : 0, idx, false);
            t.SetFldValue("WebUrl",x.WebUrl, idx, false);
            t = SubTable("ES_2dBarcodePart");
            CESType_2dBarCodePart p = null;
            int n = 0;
            // Finds the smallest part No, then turns it into an offset that shifts that smallest
            // No to 1. Example: Nos 3,4,6 give minno 3, offset -2, stored Nos 1,2,4; gaps are
            // kept, only the start moves. With PartNum 0 neither loop runs, so the int.MaxValue
            // start is never used.
            int minno = int.MaxValue;
            for (int i = 0; i < x.PartNum; i++) {
                minno = Math.Min(minno,x.Getpart(i).No);
            }
            minno = 1-minno;
            for (int i = 0; i < x.PartNum; i++) {
                p = x.Getpart(i);
                t.SetFldValue("StdId", x.Id, i, false);
                n = p.PartId;
                // A PartId of 0 marks a part without an id yet. It gets _MaxPartId+1, and the
                // counter stays raised so the next such part in this loop gets the following
                // number. Example: max 5 and two new parts give 6 and 7.
                if (n == 0) {
                    x._MaxPartId++;
                    n = x._MaxPartId;
                }
                t.SetFldValue("PartId", n, i, false);
                t.SetFldValue("PartName", p.PartName, i, false);
                t.SetFldValue("No", p.No+minno, i, false);
                t.SetFldValue("BaseType", p.BaseType, i, false);
            }
        }

        /// <summary>
        /// Helper objects joined to this repository's transaction by Connect; m_oTmpRef refreshes
        /// template versions after an update in Save.
        /// </summary>
        ESDataRef m_oDataRef = new ESDataRef();
        ESTmpBase m_oTmpRef = new ESTmpBase();
        public ESStd2dBarCodeRepo() {
            Init_();
        }
        /// <summary>
        /// base.Connect must come before JoinTrans, since both helpers join m_oDba, which the
        /// connection sets up.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey="") {
            base.Connect(st, otherDB);
            m_oDataRef.JoinTrans(m_oDba);
            m_oTmpRef.JoinTrans(m_oDba);
        }

        /// <summary>
        /// 保存条码
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Save(ref ESStd2dBarCode x) {
            // i tracks whether BeginTrans opened a transaction; it is passed to EndTrans in
            // finally on every exit path, including the early returns and the catch.
            bool i = false;
            try {
                var ruleRel = new ESType_RuleRelation();

                // A record counts as new when it has no id or was not loaded from the database. An
                // id is drawn from the system id sequence only when Id is 0, so an object with an
                // id but ExistsInDB false is added under the id it already has.
                bool notExists = (x.Id == 0 || !x.ExistsInDB);
                if (notExists) {
                    if (x.Id == 0) {
                        int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
                        x.Id = id;
                    }
                }
                // These preparation calls and the id assignment must come before _SetBO, which
                // copies the object's current values, including the id, into the tables.
                x.SplitChars = x.MakeSymbolCharsSpec(x.SplitChars);
                x.MakePartDesc_();
                // 刷新TmpInfo
                x.RefreshDesigner_(m_oConnState);
                _SetBO(x);
                BeginTrans(ref i);
                bool b = false;
                // Inserts for new records. Existing ones are updated, and references to this
                // standard in templates get a version refresh inside the same transaction; if that
                // fails, its error becomes this repository's error and Save returns false without
                // committing.
                if (notExists) {
                    b = Add(false);
                }
                else {
                    b = Update();
                    if (!m_oTmpRef.RefreshVer(Enum_DataRef_RefType.eRefInFillStd,x.Id.ToString())) {
                        SetErr(m_oTmpRef.ErrInfo);
                        return false;
                    }

                }
                if (!b)
                    return b;
                b = CommitTrans(ref i);

                // AfterSave_ runs only after a successful commit, not after a failed add, update
                // or commit.
                if (b) {
                    x.AfterSave_();
                }
                return b;
            }
            catch (Exception ex) {
                SetErr("Error in ESStd2BarCode.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            } finally {
                EndTrans(i);
            }
        }
        /// <summary>
        /// Clearing the id and the ExistsInDB flag forces Save to draw a new id and insert. The
        /// caller's object is changed too, so it ends up with the new Id.
        /// </summary>
        public bool SaveAs(ESStd2dBarCode x) {
            x.ExistsInDB = false;
            x.Id = 0;
            return Save(ref x);
        }

        public ESStd2dBarCode GetOne(int id) {
            // Resets values and filters, then loads by id. The working directory returned by
            // GetKKWkDir is created if missing and set as MainTable.SourceFilePath before loading.
            // Returns null when the load fails or finds no row.
            ClearValuesAndFilter();
            MainTable.SetFilter("StdId", id);
#pragma warning disable CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
            string path = DBHelper.GetKKWkDir(m_oConnState);
#pragma warning restore CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
            if (!string.IsNullOrEmpty(path)) {
                if (!System.IO.Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                MainTable.SourceFilePath = path;
            }

            if (!GetOne(false)) {
                return null;
            }
            if (MainTable.RecordNum == 0) {
                return null;
            }
            return _GetBO();
        }
        /// <summary>
        /// Loads by name only, with no StdType filter. If more than one row matches, _GetBO() reads
        /// the first. Returns null on failure or when nothing matches.
        /// </summary>
        public ESStd2dBarCode GetOne(string name) {
            ESStd2dBarCode bo = null;
            ClearValuesAndFilter();
            MainTable.SetFilter("StdName", name);
#pragma warning disable CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
            string path = DBHelper.GetKKWkDir(m_oConnState);
#pragma warning restore CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
            if (!string.IsNullOrEmpty(path)) {
                if (!System.IO.Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                MainTable.SourceFilePath = path;
            }
            if (!GetOne(false)) {
                return null;
            }
            if (MainTable.RecordNum > 0) {
                bo = _GetBO();
            }
            return bo;
        }




        /// <summary>
        /// Filters on the id and deletes inside a transaction; the cascading keys from Init_ remove
        /// the dependent rows. Exceptions are caught, recorded through SetErr and reported as
        /// false.
        /// </summary>
        public bool Delete(int id) {
            bool i = false;
            try {
                ClearFilter();
                MainTable.SetFilter("StdId",id);
                BeginTrans(ref i);
                if (!Delete(true)) {
                    return false;
                }
                return CommitTrans(ref i);
            }
            catch (Exception ex) {
                SetErr("Error in ESStd2BarCode.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            } finally {
                EndTrans(i);
            }
        }
        /// <summary>
        /// Checks the StdName/StdType alternate key using row 0. With a non-zero id, that standard
        /// is loaded first, so name and type are written over its own values rather than an empty
        /// row. On a clash msg receives the table's error description and the result is false.
        /// </summary>
        public bool CheckExists(string name,ref string msg/*为失败则返回已存在的标准情况*/, int id = 0) {
            ClearValues();
            if (id!=0) {
                GetOne(id);
            }
            MainTable.SetFldValue("StdName",name,0,false);
            MainTable.SetFldValue("StdType", 8, 0, false);
            bool r= MainTable.CheckUnique(0);
            if (!r) {
                msg = MainTable.ErrDescription;
            }
            return r;
        }

        /// <summary>
        /// Imports one standard from XML, or reuses one that already exists under stdName and
        /// returns its id without reading the node. Otherwise it builds a new object from node
        /// attributes and saves it. A failed save is raised through ThrowError, so callers get an
        /// exception rather than a false result.
        /// </summary>
        internal int FromXml_(XmlElement node,string folder,string stdName) {
            ESStd2dBarCode x=GetOne(stdName);
            if (x != null) {
                return x.Id;
            }
            x = new ESStd2dBarCode();
            // The new standard's name comes from the node's Name attribute, while the lookup above
            // used the stdName argument.
            x.Name = Pubfunc.getNodeAttr(node, "Name", "");
            x.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;

            x.PartNum = Pubfunc.getNodeAttr(node, "PartNum",0);
            x.SplitChars = Pubfunc.getNodeAttr(node, "SplitChars", "");
            x.CodeType = (CESEnum_CodeType)Pubfunc.getNodeAttr(node, "CodeType", 0);
            x.PartsDesc = Pubfunc.getNodeAttr(node, "PartsDesc", "");
            x.LogoName = Pubfunc.getNodeAttr(node, "LogoName", "");
            // 此处会相对路径转化为full恩
            x.LogoPath = Pubfunc.getNodeAttr(node, "LogoExportPath", "");
            // The exported logo path is joined to folder by plain string concatenation, so folder
            // must already end with a path separator.
            if (!string.IsNullOrEmpty(x.LogoPath)) {
                x.LogoPath = folder+x.LogoPath; 
            }

            x.ClassFullName= Pubfunc.getNodeAttr(node, "classFullName", "");
            // The class is imported by full name through a separate class repository on the same
            // connection state, and its returned id becomes ClassId.
            if (!string.IsNullOrEmpty(x.ClassFullName)) {
                var repo = new ESStdClassRepo();
                repo.Connect(m_oConnState);
                x.ClassId = repo.Import(x.ClassFullName, CESEnum_StdType.std2dBarcode);
            }
            x.PureBarcode = Pubfunc.getNodeAttr(node, "PureBarcode",0)==1;
            x.TextStyle = Pubfunc.getNodeAttr(node, "TextStyle", "");
            // ErrorCorrectionLevel defaults to 1 when the attribute is missing, unlike the other
            // numeric attributes here, which default to 0.
            x.ErrorCorrectionLevel = (CESEnum_ErrorCorrectionLevel)Pubfunc.getNodeAttr(node, "ErrorCorrectionLevel",1);
            x.ProtectiveStrip = Pubfunc.getNodeAttr(node, "ProtectiveStrip", 0) == 1; 

            XmlElement stdParts = (XmlElement)node.SelectSingleNode("StdParts");            
            // parts
            CESType_2dBarCodePart p = null;
            int n = 0;
            // Each child element of StdParts becomes one part in document order, at slots 0,1,2….
            // PartId is kept from the file, and Save later shifts the No values to start at 1.
            foreach (XmlElement part in stdParts.ChildNodes) {
                p = new CESType_2dBarCodePart();
                p.PartId = Pubfunc.getNodeAttr(part, "PartId", 0);
                p.PartName = Pubfunc.getNodeAttr(part, "PartName", "");
                p.No = Pubfunc.getNodeAttr(part, "No", 0);
                p.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(part, "BaseType",0);
                x.SetPart(p, n);
                n++;
            }
            if (!Save(ref x)) {
                ThrowError(ErrInfo);
            }
            
            return x.Id;
        }

        /// <summary>
        /// Builds the list for the fill-standard dropdown from filtered queries. Exceptions are
        /// caught, recorded through SetErr, and reported as a null result, as is any failed
        /// GetList.
        /// </summary>
        public ESStd2dBarCodes GetAll(CESType_FilterDropdown filter) {
            try {
                ESStd2dBarCodes list = new ESStd2dBarCodes();
                ESStd2dBarCode std = null;
                // 这是提供给FillStd;过滤条件要求很简单
                ClearValuesAndFilter();
                // 1.选择“条码规则”分类（内置的不在条码规则分类下，或在特殊虚拟分类下）
                if (filter.ClassId != 0) {
                    // Matches the class id anywhere in the dotted Path. Example: ClassId 12 gives
                    // the pattern "%.12.%", which matches a Path containing ".12.".
                    MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
                }
#pragma warning disable CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
                string path = DBHelper.GetKKWkDir(m_oConnState);
#pragma warning restore CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可为 null 的引用类型的注释。
                if (!string.IsNullOrEmpty(path)) {
                    if (!System.IO.Directory.Exists(path)) {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    MainTable.SourceFilePath = path;
                }
                //2.一般用户，内置码都可用（如果交给排序处理，复杂一点，放弃）
                MainTable.SetFilter("OtherCanUpd",1);                
                if (!GetList(true)) {                  
                    return null;
                }
                // 3.produser
                if (filter.DesignerId != 0) {
                    MainTable.SetFilter("OtherCanUpd", 0);
                    MainTable.SetFilter("CreUId", filter.DesignerId);
                    if (!GetList(true, true, "", true, "", "", false)) {
                        return null;
                    }
                }
                for (int n = 0; n < MainTable.RecordNum; n++) {
                    std = _GetBO(n);
                    // Entries are keyed by standard name.
                    list.Add(std.Name, std);
                }

                return list;
            }
            catch (Exception ex) {
                SetErr("Error in ESStd2dBarCodeRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        /// <summary>
        /// 获取所有的条码规则(包括条码规则规则)
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        internal ESStd2dBarCodes GetAll(string ids) {
            ClearValuesAndFilter();
            ESStd2dBarCodes list = new ESStd2dBarCodes();
            ESStd2dBarCode bo = null;
            if (!string.IsNullOrEmpty(ids)) {
                string[] vs = ids.Split(',');
                MainTable.SetFilter("StdId", int.Parse(vs[0]), "in");
                for (int n = 1; n < vs.Length; n++) {
                    MainTable.AddValue2Filter("StdId", int.Parse(vs[n]));
                }
            }
            
            // ES_2dBarcodePart is passed to GetList here; _GetBO then picks each standard's parts
            // out of the loaded part rows by StdId.
            if(!GetList(true,false,"",false,"","ES_2dBarcodePart")){
                return null;
            }
           
            for (int n = 0; n < MainTable.RecordNum; n++) {
                bo = _GetBO(n);
                // Entries are added with the name as key and the id as an extra argument.
                list.Add(bo.Name, bo,bo.Id);
            }
            return list;
        }
    }
    /// <summary>
    /// Plain data holder with public fields only and no behavior.
    /// </summary>
    public class CESType_IdPart {
        public CESEnum_IdPartType PartType;
        public string FixText;
        public CESEnum_IdSysVar SysVar;
        public CESEnum_YmdStyle YmdStyle;
        public int NumLen;
        public int PartId;
    }
    public class CESType_IdRec {
        public int StdId;
        public string Prefix;
        public string Postfix;
        public int MaxNum;
        public string MaxNumTxt;
        public string NextNumTxt;
        public DateTime GenDate;
    }
    /// <summary>
    /// Plain data holder; Ymd and the separate Yy, Mm and Dd fields are independent and nothing
    /// here keeps them in step.
    /// </summary>
    public class CESType_IdUsed {
        public string TheId;
        public int StdId;
        public string SesId;
        public string RcId;
        public string WiId;
        public int State;
        public string Prefix_1;
        public DateTime Ymd;
        public int Yy;
        public int Mm;
        public int Dd;
        public string Prefix;
    }
    public class CESType_IdDel {
        public int StdId;
        public string TheId;
        public string Prefix;
        public string Prefix_1;
        public DateTime Ymd;
        public int Yy;
        public int Mm;
        public int Dd;
        public string RcId;
    }
}
