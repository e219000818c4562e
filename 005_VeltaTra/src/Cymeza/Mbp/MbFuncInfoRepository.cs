/*
 * Maps mobile function records between the ES_MbFunc table, read through ES_v_MbFunc, and
 * MbFuncInfo objects. It also manages a one-to-many table of watermark settings and provides
 * listing, lookup, saving, cascading deletion, and XML export and import. Reads set filters on
 * MainTable and map rows with the private _GetBO, while writes fill MainTable through _SetBO
 * before Add2DB or Update2DB; watermark rows follow the same pattern through the
 * ES_TmpWaterMarking sub table. The main and sub tables are shared state, so methods that query or
 * write them clear values and filters before setting their own. Export gathers the function, its
 * inventory list, scenarios, KPIs and template properties into one XML string, and import deletes
 * functions with the same LinkName before rebuilding them, translating table and field names back
 * into ids of the target tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace Cymeza.Mbp
{
    /// <summary>
    /// Derives from BOSet, whose MainTable, SubTable, transaction and error members are used
    /// throughout; the schema is declared in Init_, and row-to-object mapping lives in the private
    /// _GetBO and _SetBO methods rather than in the GetBO_ and SetBO_ overrides.
    /// </summary>
    public class MbFuncInfoRepository : BOSet
    {
        #region 初始化和构造函数
        /// <summary>
        /// Declares the schema: the main table with its table and view names and fields, an
        /// alternate key, and the watermark sub table. The field names given here are the strings
        /// that _GetBO, _SetBO, the Update2DB field list in Save and every SetFilter call depend
        /// on, so renaming one means changing all of them together.
        /// </summary>
        protected override void Init_()
        {
            #region 主表
            MainTable.SetTableName("ES_MbFunc", "ES_v_MbFunc");
            MainTable.AddField("FuncId", ESDataTypes.Number, "", "", 0, true, CESEnum_SysId.SysIdMbFuncId);
            MainTable.AddField("FuncNo", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_WebApi_WebApiId));
            MainTable.AddField("FuncName", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_WebApi_WebApiName));
            // FuncNo and FuncName together form the alternate key; both import paths fill FuncNo
            // from RecommandNo, so each imported function gets a fresh number rather than the one
            // it had when exported.
            MainTable.AddAk("FuncNo,FuncName");
            MainTable.AddField("LinkType", ESDataTypes.Number);
            MainTable.AddField("LinkId", ESDataTypes.Text);
            MainTable.AddField("OpType", ESDataTypes.Number);

            MainTable.AddField("Version", ESDataTypes.Number);
            MainTable.AddField("ListId", ESDataTypes.Number);
            // LinkName, ClassId, ClassName, Path, LinkUserName and QryOnly are declared with this
            // longer argument list; _GetBO reads them, but _SetBO writes none of them and the
            // update field list in Save omits them, so this class only loads these columns and
            // never saves them.
            MainTable.AddField("LinkName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none,
                true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("ClassId", ESDataTypes.Number, "", "", 0, false, CESEnum_SysId.none,
                            true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("ClassName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none,
                true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("Path", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none,
                true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("MpId", ESDataTypes.Number);
            // _GetBO takes Icon with GetFldSource and _SetBO passes it as the source argument;
            // ToXml encodes it with File2Base64 and _FromXml2 sets it to a file it has just
            // written, so in those paths it holds a file path.
            MainTable.AddField("Icon", ESDataTypes.image, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, ".png");
            MainTable.AddField("UpdTime", ESDataTypes.DateTime);
            MainTable.AddField("Enable", ESDataTypes.Number);
            MainTable.AddField("DirectFill", ESDataTypes.Number);
            MainTable.AddField("DirectFillName", ESDataTypes.Text);
            MainTable.AddField("IsOuterLink", ESDataTypes.Number);
            MainTable.AddField("LinkUserId", ESDataTypes.Number);
            MainTable.AddField("LinkUserName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none,
                true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("Visitor", ESDataTypes.Number);
            // WaterMarkingUseType decides where watermark data comes from: _GetOneFilterExists
            // loads nothing for none, the row with an empty RtId for system, and the function's
            // own App row otherwise, while Save writes a new row only for custom.
            MainTable.AddField("WaterMarkingUseType", ESDataTypes.Number);
            MainTable.AddField("WaterMarkingUseRange", ESDataTypes.Text);
            MainTable.AddField("IconProp", ESDataTypes.Text);
            MainTable.AddField("QryOnly", ESDataTypes.Number, "", "", 0, false, CESEnum_SysId.none,
                true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            MainTable.AddField("PrtCfg", ESDataTypes.Text);
            MainTable.AddField("ApplyConditionFormat", ESDataTypes.Number);
            #endregion

            #region 子表实体
            #region 表ES_TmpWaterMarking, 临时表水印属性
            // Watermark rows link to functions through RtId, which is matched against the
            // function's LinkId rather than its FuncId, so every function sharing a LinkId sees
            // the same rows.
            AddSubTable("ES_TmpWaterMarking", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            //关联键值
            AddFldInSub("ES_TmpWaterMarking", "RtId", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
            AddFldInSub("ES_TmpWaterMarking", "SheetId", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);

            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingStyle", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingContent", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontName", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontSize", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontColor", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingAngle", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImage", ESDataTypes.image, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImageFormat", ESDataTypes.Text, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingOpacity", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingPosition", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));


            // Every filter on UseFor in this class restricts it to CESEnum_WaterMarkingUseFor.App,
            // and only the system lookup in _GetOneFilterExists reads a row without that
            // restriction.
            AddFldInSub("ES_TmpWaterMarking", "UseFor", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_TmpWaterMarking", "UpdTime", ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "ImgWidth", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "ImgHeight", ESDataTypes.Number, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            #endregion
            #endregion
        }

        /// <summary>
        /// Builds the schema at once, so the tables and their fields exist before any connection is
        /// made.
        /// </summary>
        public MbFuncInfoRepository()
        {
            this.Init_();
        }

        /// <summary>
        /// Chains to the default constructor first so Init_ has declared the tables before Connect
        /// receives the connection state.
        /// </summary>
        public MbFuncInfoRepository(CESTypeConnState st)
            : this()
        {
            base.Connect(st);
        }
        #endregion

        /// <summary>
        /// Copies row i of MainTable into a new MbFuncInfo. Flag columns become true only when the
        /// stored number is exactly 1, so 0 or 2 both give false. ListId lands in FormList and
        /// QryOnly in RtQryOnly. The watermark object is not filled here; callers attach it
        /// afterwards through the watermark helpers.
        /// </summary>
        private MbFuncInfo _GetBO(int i = 0)
        {
            MbFuncInfo x = new MbFuncInfo();
            x.FuncId = MainTable.GetFldValue<int>("FuncId", i);
            x.FuncNo = MainTable.GetFldValue<string>("FuncNo", i);
            x.FuncName = MainTable.GetFldValue<string>("FuncName", i);
            x.LinkType = MainTable.GetFldValue<int>("LinkType", i);
            x.LinkId = MainTable.GetFldValue<string>("LinkId", i);
            x.OpType = MainTable.GetFldValue<int>("OpType", i);
            x.Version = MainTable.GetFldValue<int>("Version", i);
            x.FormList = MainTable.GetFldValue<int>("ListId", i);
            x.LinkName = MainTable.GetFldValue<string>("LinkName", i);
            x.ClassId = MainTable.GetFldValue<int>("ClassId", i);
            x.ClassName = MainTable.GetFldValue<string>("ClassName", i);
            x.Path = MainTable.GetFldValue<string>("Path", i);
            x.MpId = MainTable.GetFldValue<int>("MpId", i);
            x.Icon = MainTable.GetFldSource("Icon", i);
            x.Enable = MainTable.GetFldValue<int>("Enable", i) == 1;
            x.DirectFill = MainTable.GetFldValue<int>("DirectFill", i) == 1;
            x.DirectFillName = MainTable.GetFldValue<string>("DirectFillName", i);
            x.IsOuterLink = MainTable.GetFldValue<int>("IsOuterLink", i) == 1;
            x.LinkUserId = MainTable.GetFldValue<int>("LinkUserId", i);
            x.LinkUserName = MainTable.GetFldValue<string>("LinkUserName", i);
            x.Visitor = MainTable.GetFldValue<int>("Visitor", i) == 1;
            x.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)MainTable.GetFldValue<int>("WaterMarkingUseType", i);
            // With no watermark in use the stored range is discarded, so a WaterMarkingUseRange
            // left in the row from an earlier setting never reaches callers.
            if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.none)
            {
                x.WaterMarkingUseRange = "";
            }
            else
            {
                x.WaterMarkingUseRange = MainTable.GetFldValue<string>("WaterMarkingUseRange", i);
            }
            x.RtQryOnly = MainTable.GetFldValue<int>("QryOnly", i) == 1;
            x.IconProp = MainTable.GetFldValue<string>("IconProp", i);
            x.PrtCfg = MainTable.GetFldValue<string>("PrtCfg", i);
            x.ApplyConditionFormat = MainTable.GetFldValue<int>("ApplyConditionFormat", i) == 1;
            return x;
        }

        /// <summary>
        /// Maps row i of a recent-use query into a lighter MbFuncInfo. It sets Id, ObjType, Name,
        /// RtId and QryId, which _GetBO never sets, forces ClassId to 0 and ClassName to empty, and
        /// turns any positive W into true. Only columns that GetRecent adds to its query can be
        /// read here.
        /// </summary>
        private MbFuncInfo _GetBO_Recent(DBQry qry, int i = 0)
        {
            return new MbFuncInfo(){
                ObjType = qry.GetFldValue<int>("ObjType", i), Id = qry.GetFldValue<int>("ObjId", i),
                Name = qry.GetFldValue<string>("ObjName", i), ClassId = 0, ClassName = "",
                RtId = qry.GetFldValue<string>("RtId", i), QryId = qry.GetFldValue<int>("QryId", i),
                RtQryOnly = qry.GetFldValue<int>("QryOnly", i) == 1,
                FuncNo = qry.GetFldValue<string>("FuncNo", i),
                FuncName = qry.GetFldValue<string>("FuncName", i), 
                Icon = qry.GetFldSource("Icon", i),
                DirectFill =  qry.GetFldValue<int>("DirectFill", i) == 1,
                DirectFillName = qry.GetFldValue<string>("DirectFillName", i),
                IconProp = qry.GetFldValue<string>("IconProp", i),
                W = qry.GetFldValue<int>("W", i) > 0
            };
        }

        /// <summary>
        /// Attaches watermark rows already loaded into the sub table to each function whose LinkId
        /// equals the row's RtId. The scan compares every function with every row; when several
        /// rows match one function each call replaces ESWaterMarking, so the last matching row
        /// wins, and functions without a match keep what they had. An empty sub table returns at
        /// once.
        /// </summary>
        private void _GetBO_WaterMarking(ref List<MbFuncInfo> mbFuncs)
        {
            BOTable t = null;
            t = SubTable("ES_TmpWaterMarking");
            if (t.RecordNum == 0)
            {
                return;
            }
            foreach (MbFuncInfo mbFunc in mbFuncs)
            {
                for (int i = 0; i < t.RecordNum; i++)
                {
                    if (mbFunc.LinkId == t.GetFldValue<string>("RtId", i))
                    {
                        _GetBO_WaterMarking_base(mbFunc, t, i);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the watermark from sub table row i for one function; an empty sub table sets
        /// ESWaterMarking to null instead, so a caller can tell that no row was loaded.
        /// </summary>
        private void _GetBO_WaterMarking(ref MbFuncInfo mbFunc, int i = 0)
        {
            BOTable t = null;
            t = SubTable("ES_TmpWaterMarking");
            if (t.RecordNum == 0)
            {
                mbFunc.ESWaterMarking = null;
                return;
            }
            _GetBO_WaterMarking_base(mbFunc, t, i);
        }

        /// <summary>
        /// Copies one sub table row into a new ESWaterMarking and assigns it to the function. The
        /// stored integer is turned back into a Color with FromArgb, the reverse of ToArgb in
        /// _SetBO_WaterMarking. When the row holds image data it is written to a new file and only
        /// that path is kept, so _SetBO_WaterMarking and ToXml later reread the image from disk.
        /// </summary>
        private void _GetBO_WaterMarking_base(MbFuncInfo mbFunc, BOTable t, int i = 0)
        {
            string fileName;
            ESWaterMarking x = new ESWaterMarking();
            x.RtId = t.GetFldValue<string>("RtId", i);
            x.SheetId = t.GetFldValue<int>("SheetId", i);
            x.UseFor = (CESEnum_WaterMarkingUseFor)t.GetFldValue<int>("UseFor", i);
            x.WaterMarking.Type = t.GetFldValue<int>("WaterMarkingStyle", i);
            x.WaterMarking.Word = t.GetFldValue<string>("WaterMarkingContent", i);
            x.WaterMarking.FontName = t.GetFldValue<string>("WaterMarkingFontName", i);
            x.WaterMarking.FontSize = t.GetFldValue<int>("WaterMarkingFontSize", i);
            x.WaterMarking.Angle = t.GetFldValue<int>("WaterMarkingAngle", i);
            x.WaterMarking.Opacity = t.GetFldValue<int>("WaterMarkingOpacity", i);
            x.WaterMarking.FontColor = Color.FromArgb(t.GetFldValue<int>("WaterMarkingFontColor", i));
            x.WaterMarking.ImageFormat = t.GetFldValue<string>("WaterMarkingImageFormat", i);
            x.WaterMarking.Position = t.GetFldValue<int>("WaterMarkingPosition", i);
            string imageBase64 = t.GetFldSource("WaterMarkingImage", i);
            if (!string.IsNullOrEmpty(imageBase64))
            {
                // The file name joins the source folder, a random number and the ImageFormat text
                // with nothing in between, so the file's ending is exactly whatever ImageFormat
                // holds.
                fileName = m_sSourceFilePath + Pubfunc.RandomNo() + x.WaterMarking.ImageFormat;
                ESWaterMarking.Base64ToImageFile(imageBase64, fileName);
                x.WaterMarking.ImagePath = fileName;
            }
            x.WaterMarking.ImgWidth = t.GetFldValue<int>("ImgWidth", i);
            x.WaterMarking.ImgHeight = t.GetFldValue<int>("ImgHeight", i);
            mbFunc.ESWaterMarking = x;
        }

        /// <summary>
        /// Returns every function, or only those whose LinkName equals linkName when it is not
        /// empty, and with moreInfo also attaches App watermark rows. Any failed query sets the
        /// error and returns null; an empty result gives an empty list and skips the watermark
        /// query.
        /// </summary>
        public List<MbFuncInfo> GetList(bool moreInfo = false, string linkName = "")
        {
            this.ClearErr();
            var mbFuncs = new List<MbFuncInfo>();
            this.ClearValuesAndFilter();
            if(linkName != "")
            {
                // An empty linkName means no filter at all, not a match on functions with an empty
                // name.
                this.MainTable.SetFilter("linkName", linkName, "=");
            }
            if (!this.MainTable.GetList())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                mbFuncs.Add(this._GetBO(i));
            }
            if (moreInfo && mbFuncs.Count > 0)
            {
                // All App watermark rows are read in one query rather than one per function, then
                // matched to functions in memory by _GetBO_WaterMarking.
                BOTable subTable = this.SubTable("ES_TmpWaterMarking");
                subTable.ClearValuesAndFilter();
                subTable.SetFilter("UseFor", CESEnum_WaterMarkingUseFor.App);
                if (!subTable.GetList())
                {
                    this.SetErr(subTable.ErrInfo);
                    return null;
                }
                this._GetBO_WaterMarking(ref mbFuncs);
            }
            return mbFuncs;
        }

        /// <summary>
        /// Reads FuncId values from the user's recent-function view, ordered on OrdNum with num
        /// passed to GetList, and joins them with commas. An empty string means either that no rows
        /// were found or that the query failed; only the error state set by SetErr tells the two
        /// apart.
        /// </summary>
        public string GetRecentFuncIds(int userId, int num = 4)
        {
            DBQry dbq = new DBQry();
            dbq.Connect(this.m_oConnState);
            dbq.SetTableName("ES_v_WxFuncRecent");
            dbq.AddField("FuncId", "", ESDataTypes.Number);
            dbq.AddField("OrdNum", "", ESDataTypes.Number);
            dbq.AddField("UserId", "", ESDataTypes.Number);

            dbq.SetFilter("UserId", userId);

            dbq.SetOrderFld("OrdNum", true);
            if (!dbq.GetList(0, false, num))
            {
                this.SetErr(dbq.ErrInfo);
                return "";
            }
            string keys = "";
            for (int i = 0; i < dbq.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(dbq.GetFldValue<int>("FuncId", i).ToString(), ref keys, ",");
            }
            return keys;
        }
        /// <summary>
        /// Returns the user's recent functions, at most num of them, keeping only those the user
        /// still has access to. The first page of the recent view gives candidate ObjIds, a second
        /// query on ES_v_BoAclUser returns which of them are listed for the user, and the recent
        /// rows are filtered against that set. Empty results at either step give an empty list;
        /// null means a query failed.
        /// </summary>
        public List<MbFuncInfo> GetRecent(int userId, int num = 4)
        {
            DBQry dbq = new DBQry();
            dbq.Connect(this.m_oConnState);
            dbq.SetTableName("ES_v_WxFuncRecent");
            dbq.AddField("ObjType", "", ESDataTypes.Number);
            dbq.AddField("ObjId", "", ESDataTypes.Number);
            dbq.AddField("OrdNum", "", ESDataTypes.Number);
            dbq.AddField("ObjName", "", ESDataTypes.Text);
            dbq.AddField("RtId", "", ESDataTypes.Text);
            dbq.AddField("UserId", "", ESDataTypes.Number);
            dbq.AddField("QryOnly", "", ESDataTypes.Number);
            dbq.AddField("QryId", "", ESDataTypes.Number);
            dbq.AddField("FuncName", "", ESDataTypes.Text);
            dbq.AddField("FuncNo", "", ESDataTypes.Text);
            dbq.AddField("Icon", "", ESDataTypes.image);
            dbq.AddField("IconProp", "", ESDataTypes.Text);
            dbq.AddField("DirectFill", "", ESDataTypes.Number);
            dbq.AddField("DirectFillName", "", ESDataTypes.Text);
            dbq.AddField("W", "", ESDataTypes.Number);
            dbq.AddField("OpType", "", ESDataTypes.Number);
            dbq.SetFilter("UserId", userId);
            dbq.SetOrderFld("OrdNum", true);
            // PageSize together with GetFirstPage limits the read to num rows.
            dbq.PageSize = num;
            if (!dbq.GetFirstPage())
            {
                this.SetErr(dbq.ErrInfo);
                return null;
            }
            // Returning here when there are no recent rows also means the access query never runs
            // with an empty id list.
            if (dbq.RecordNum <= 0)
            {
                return new List<MbFuncInfo>();
            }
            string keys = "";
            for (int i = 0; i < dbq.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(dbq.GetFldValue<int>("ObjId", i).ToString(), ref keys, ",");
            }

            // Access is checked in one query for all candidate ids through SetFilterIn on the
            // comma list, instead of once per recent row.
            DBQry aclUsers = new DBQry();
            aclUsers.Connect(this.m_oConnState);
            aclUsers.SetTableName("ES_v_BoAclUser");
            aclUsers.AddField("ObjId", "", ESDataTypes.Number);
            aclUsers.AddField("UserId", "", ESDataTypes.Number);
            aclUsers.SetFilter("UserId", userId);
            aclUsers.SetFilterIn("ObjId", keys);
            if (!aclUsers.GetList())
            {
                this.SetErr(aclUsers.ErrInfo);
                return null;
            }
            if (aclUsers.RecordNum <= 0)
            {
                return new List<MbFuncInfo>();
            }
            string keysAdj = "";
            for (int i = 0; i < aclUsers.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(aclUsers.GetFldValue<int>("ObjId", i).ToString(), ref keysAdj, ",");
            }
            List<MbFuncInfo> mbFuncs = new List<MbFuncInfo>();

            // Looping over dbq rather than aclUsers keeps the recent order: with recent ObjIds 5,
            // 8, 2 and access rows for 8 and 5, the result holds 5 then 8.
            for (int i = 0; i < dbq.RecordNum; i++)
            {
                if (Pubfunc.f_itemExists(dbq.GetFldValue<int>("ObjId", i).ToString(), keysAdj))
                {
                    mbFuncs.Add(this._GetBO_Recent(dbq, i));
                }
            }
            return mbFuncs;
        }

        /// <summary>
        /// Checks whether ES_v_WxFunc has a row for the given RtId and UserId, which are passed as
        /// parameters rather than written into SQL. A database error is recorded in m_err and also
        /// returns false, so false alone does not separate no access from a failure.
        /// </summary>
        public bool UserHasHunc(string rtId, int userId)
        {
            CLDBCommon.cESParams ESParam = new CLDBCommon.cESParams();
            ESParam.SetText(0, "RtId", rtId);
            ESParam.SetInt(1, "UserId", userId);
            CLDBCommon.IESRecordset rs;
            rs = this.m_oDba.SelectTable("ES_v_WxFunc", "ObjId", ESParam);
            if (this.m_oDba.errNumber != 0)
            {
                m_err.SetError(m_oDba.errNumber, m_oDba.errDescription);
                return false;
            }

            if (rs.eof)
            {
                return false;
            }

            return rs.rowCount > 0 ? true : false;

        }

        /// <summary>
        /// Looks up one function by FuncId through _GetOneFilterExists; null means the lookup
        /// failed and the error is set.
        /// </summary>
        public MbFuncInfo GetOne(int id = 0, bool moreInfo = false)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("FuncId", id);
            return this._GetOneFilterExists(moreInfo);
        }

        /// <summary>
        /// Runs GetOne on MainTable with whatever filter the caller has set, maps row 0, and with
        /// moreInfo loads the matching watermark row. If the watermark GetOne fails, the whole
        /// result is null even though the main row was read.
        /// </summary>
        private MbFuncInfo _GetOneFilterExists(bool moreInfo = false)
        {
            MbFuncInfo x = new MbFuncInfo();
            if (!this.MainTable.GetOne())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            x = this._GetBO(0);

            if (moreInfo && x.WaterMarkingUseType != CESEnum_WaterMarkingUseType.none)
            {
                BOTable btWm = SubTable("ES_TmpWaterMarking");
                btWm.ClearValuesAndFilter();
                // System watermarks come from the row whose RtId is empty, without a UseFor
                // filter; any other type except none reads the function's own row, matched on
                // LinkId and limited to App use.
                if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.system)
                {
                    btWm.SetFilter("RtId", "");
                }
                else
                {
                    btWm.SetFilter("RtId", x.LinkId);
                    btWm.SetFilter("UseFor", CESEnum_WaterMarkingUseFor.App);
                }
                if (!btWm.GetOne())
                {
                    this.SetErr(btWm.ErrInfo);
                    return null;
                }
                _GetBO_WaterMarking(ref x);
            }
            return x;
        }

        /// <summary>
        /// Same lookup as GetOne but filtered on LinkId; ToXml and DeleteFlds use it to turn a link
        /// id into its function.
        /// </summary>
        public MbFuncInfo GetFuncInfoByLinkId(string linkId = "", bool moreInfo = false)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("LinkId", linkId);
            return _GetOneFilterExists(moreInfo);
        }

        /// <summary>
        /// Writes an MbFuncInfo into MainTable row i. Flags go back as 1 or 0 and FormList goes to
        /// ListId, mirroring _GetBO. FuncId is passed twice, and Icon is passed as the source
        /// argument with an empty value.
        /// </summary>
        private void _SetBO(MbFuncInfo x, int i = 0)
        {
            this.MainTable.SetFldValue("FuncId", x.FuncId, x.FuncId, i);
            this.MainTable.SetFldValue("FuncNo", x.FuncNo, i);
            this.MainTable.SetFldValue("FuncName", x.FuncName, i);
            this.MainTable.SetFldValue("LinkType", x.LinkType, i);
            this.MainTable.SetFldValue("LinkId", x.LinkId, i);
            this.MainTable.SetFldValue("OpType", x.OpType, i);
            this.MainTable.SetFldValue("Version", x.Version, i);
            this.MainTable.SetFldValue("ListId", x.FormList, i);

            this.MainTable.SetFldValue("MpId", x.MpId, i);
            this.MainTable.SetFldValue("Icon", "", i, false, x.Icon);
            this.MainTable.SetFldValue("Enable", x.Enable ? 1 : 0, i);
            this.MainTable.SetFldValue("DirectFill", x.DirectFill ? 1 : 0, i);
            this.MainTable.SetFldValue("DirectFillName", x.DirectFillName, i);
            this.MainTable.SetFldValue("IsOuterLink", x.IsOuterLink ? 1 : 0, i);
            this.MainTable.SetFldValue("LinkUserId", x.LinkUserId, i);
            this.MainTable.SetFldValue("Visitor", x.Visitor ? 1 : 0, i);
            this.MainTable.SetFldValue("WaterMarkingUseType", x.WaterMarkingUseType, i);
            this.MainTable.SetFldValue("WaterMarkingUseRange", x.WaterMarkingUseRange, i);
            this.MainTable.SetFldValue("IconProp", x.IconProp, i);
            this.MainTable.SetFldValue("PrtCfg", x.PrtCfg, i);
            this.MainTable.SetFldValue("ApplyConditionFormat", x.ApplyConditionFormat ? 1 : 0, i);
        }

        /// <summary>
        /// Fills sub table row index from an ESWaterMarking. SheetId is always 0, the font color is
        /// stored as its ARGB integer and UseFor as its integer value. The image comes not from the
        /// object's Image property but from the file at ImagePath, encoded to base64 in ImageFormat
        /// and stored as a blob; without a path, or when encoding gives an empty string, the column
        /// is set to null.
        /// </summary>
        private void _SetBO_WaterMarking(ESWaterMarking x, int index = 0)
        {
            BOTable t = null;
            t = SubTable("ES_TmpWaterMarking");
            t.SetFldValue("RtId", x.RtId, x.RtId_0, index);
            t.SetFldValue("SheetId", 0, 0, index);
            t.SetFldValue("WaterMarkingStyle", x.WaterMarking.Type, index);
            t.SetFldValue("WaterMarkingContent", x.WaterMarking.Word, index);
            t.SetFldValue("WaterMarkingFontName", x.WaterMarking.FontName, index);
            t.SetFldValue("WaterMarkingFontSize", x.WaterMarking.FontSize, index);
            t.SetFldValue("WaterMarkingFontColor", x.WaterMarking.FontColor.ToArgb(), index);
            t.SetFldValue("WaterMarkingAngle", x.WaterMarking.Angle, index);
            if (!string.IsNullOrEmpty(x.WaterMarking.ImagePath))
            {
                // The Bitmap replaces any Image the object already had and is disposed right after
                // encoding, so the file at ImagePath is not left open.
                x.WaterMarking.Image = new System.Drawing.Bitmap(x.WaterMarking.ImagePath);
                string imageBase64 = ESWaterMarking.ImageToBase64(x.WaterMarking.Image, x.WaterMarking.ImageFormat);
                if (string.IsNullOrEmpty(imageBase64))
                {
                    t.SetFldValue("WaterMarkingImage", null, index, false, null, Enum_FldValueState.isNull);
                }
                else
                {
                    t.SetFldBlob("WaterMarkingImage", imageBase64, index);
                }
                x.WaterMarking.Image.Dispose();
            }
            else
            {
                t.SetFldValue("WaterMarkingImage", null, index, false, null, Enum_FldValueState.isNull);
            }
            t.SetFldValue("WaterMarkingImageFormat", x.WaterMarking.ImageFormat, index);
            t.SetFldValue("WaterMarkingOpacity", x.WaterMarking.Opacity, index);
            t.SetFldValue("WaterMarkingPosition", x.WaterMarking.Position, index);
            t.SetFldValue("UseFor", (int)x.UseFor, (int)x.UseFor, index);
            t.SetFldValue("ImgWidth", x.WaterMarking.ImgWidth, index);
            t.SetFldValue("ImgHeight", x.WaterMarking.ImgHeight, index);
        }

        /// <summary>
        /// Inserts the function when FuncId is 0 and copies the new FuncId back into x; otherwise
        /// it updates an explicit field list, and with withWaterMarking it then replaces the App
        /// watermark rows. Every exit, including early false returns and exceptions, runs EndTrans
        /// in finally with the failTrans flag, and there any MainTable error number is copied into
        /// this repository's error, which is how an Add2DB failure gets reported.
        /// </summary>
        public bool Save(ref MbFuncInfo x, bool withIcon = true, bool withWaterMarking = true)
        {
            bool failTrans = false;
            try
            {
                this.BeginTrans(ref failTrans);
                this.ClearValuesAndFilter();
                this._SetBO(x);
                if (x.FuncId == 0)
                {
                    // Add2DB is relied on to leave the generated FuncId in row 0; it is read back
                    // so callers such as _FromXml2 can pass x.FuncId on to the scenario import.
                    if (!this.MainTable.Add2DB())
                    {
                        return false;
                    }
                    x.FuncId = this.MainTable.GetFldValue<int>("FuncId", 0);
                }
                else
                {
                    // The update list names the columns _SetBO fills except FuncId; Visitor is
                    // appended separately and Icon only when withIcon is true, so a save with
                    // withIcon false leaves the stored icon as it was.
                    string fldLst = "FuncNo,FuncName,LinkType,LinkId,OpType,Version,ListId,MpId,Enable,DirectFill,IsOuterLink,LinkUserId,WaterMarkingUseType,WaterMarkingUseRange,DirectFillName,IconProp,PrtCfg,ApplyConditionFormat";
                    fldLst += ",Visitor";
                    if (withIcon)
                    {
                        fldLst += ",Icon";
                    }
                    if (!this.MainTable.Update2DB(-1, "", fldLst))
                    {
                        this.SetErr(this.MainTable.ErrInfo);
                        return false;
                    }
                }
                // Watermarks are replaced, not merged: the App rows for this LinkId are deleted
                // first and a new row is added only for custom, so switching to none or system
                // removes an old custom row. For custom, x.ESWaterMarking must be set, and its own
                // RtId, not x.LinkId, goes into the new row.
                if (withWaterMarking)
                {
                    if(!DeleteWaterMarking(x.LinkId))
                    {
                        return false;
                    }
                    if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                    {
                        if (!AddWaterMarking(x.ESWaterMarking))
                        {           
                            return false;
                        }
                    }
                }
                return this.CommitTrans(ref failTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(failTrans);
                if (this.MainTable.ErrNumber != 0)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Deletes every function whose LinkId equals rtId, each through the cascading
        /// Delete(MbFuncInfo). The matches are first copied into a list because the per-function
        /// delete reuses MainTable and clears its values and filters.
        /// </summary>
        public bool Delete(string rtId)
        {
            bool failTrans = false;
            try
            {
                this.BeginTrans(ref failTrans);
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("LinkId", rtId);
                this.MainTable.GetList();
                List<MbFuncInfo> funcs = new List<MbFuncInfo>();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    funcs.Add(this._GetBO(i));
                }
                foreach (MbFuncInfo mbFuncInfo in funcs)
                {
                    if (!this.Delete(mbFuncInfo))
                    {
                        return false;
                    }
                }
                return this.CommitTrans(ref failTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(failTrans);
                if (this.MainTable.ErrNumber != 0)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Removes one function and what depends on it, in this order: its list when FormList is
        /// positive, each of its scenarios, the main row by FuncId, and finally the App watermark
        /// rows for its LinkId. Failures in the list or scenario repositories are raised as
        /// exceptions so that the catch records them. A null function returns false after
        /// BeginTrans, so EndTrans still runs for it.
        /// </summary>
        private bool Delete(MbFuncInfo func)
        {
            bool failTrans = false;
            try
            {
                this.BeginTrans(ref failTrans);

                if (func == null)
                {
                    return false;
                }
                if (func.FormList > 0)
                {
                    MbListRepository listRepo = new MbListRepository(this.st);
                    listRepo.JoinTrans(this.dba);
                    if (!listRepo.Delete(func.FormList))
                    {
                        throw new Exception(listRepo.ErrDescription);
                    }
                }

                MbScenarioRepository scRepo = new MbScenarioRepository(this.st);
                scRepo.JoinTrans(this.dba);
                // GetAll returning null is treated as a failed read, while an empty list just
                // skips the scenario loop.
                List<MbScenario> mbScenarios = scRepo.GetAll(func.FuncId);
                if (mbScenarios == null)
                {
                    this.SetErr(scRepo.ErrInfo);
                    return false;
                }
                if (mbScenarios != null && mbScenarios?.Count > 0)
                {
                    foreach (MbScenario mbScenario in mbScenarios)
                    {
                        if (!scRepo.Delete(mbScenario))
                        {
                            throw new Exception(scRepo.ErrDescription);
                        }
                    }
                }

                // Clearing after the helper repositories have run leaves the FuncId filter as the
                // only one on MainTable when Delete executes.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("FuncId", func.FuncId);
                if (!this.MainTable.Delete())
                {
                    this.SetErr(scRepo.ErrInfo);
                    return false;
                }
                if(!DeleteWaterMarking(func.LinkId))
                {
                    return false;
                }

                return this.CommitTrans(ref failTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(failTrans);
                if (this.MainTable.ErrNumber != 0)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Loads the function by id and hands it to the cascading delete; when GetOne finds nothing
        /// it returns null, which Delete(MbFuncInfo) answers with false.
        /// </summary>
        public bool Delete(int funcId)
        {
            bool failTrans = false;
            try
            {
                this.BeginTrans(ref failTrans);
                MbFuncInfo x = this.GetOne(funcId);
                if (!this.Delete(x))
                {
                    return false;
                }
                return this.CommitTrans(ref failTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(failTrans);
                if (this.MainTable.ErrNumber != 0)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                }
            }
        }

        /// <summary>
        /// Deletes the sub table rows whose RtId equals rtId and whose UseFor is App, leaving rows
        /// for other uses alone. Errors are recorded and reported as false instead of being thrown,
        /// so callers inside a transaction can simply return early.
        /// </summary>
        private bool DeleteWaterMarking(string rtId)
        {
            try
            {
                BOTable subTable = this.SubTable("ES_TmpWaterMarking");
                subTable.ClearValuesAndFilter();
                subTable.SetFilter("RtId", rtId);
                subTable.SetFilter("UseFor", CESEnum_WaterMarkingUseFor.App);
                if (!subTable.Delete())
                {
                    this.SetErr(subTable.ErrInfo);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.DeleteWaterMarking: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Clears the sub table, fills its row 0 from x through _SetBO_WaterMarking and inserts it;
        /// the Add2DB result is returned as it is, with no SetErr call here.
        /// </summary>
        private bool AddWaterMarking(ESWaterMarking x)
        {
            try
            {
                BOTable t = SubTable("ES_TmpWaterMarking");
                t.ClearValuesAndFilter();
                _SetBO_WaterMarking(x);
                return t.Add2DB(-1, "", false);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.AddWaterMarking: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Left empty: mapping from rows to objects goes through _GetBO, _GetBO_Recent and the
        /// watermark helpers instead.
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// Left empty: writing goes through _SetBO and _SetBO_WaterMarking instead.
        /// </summary>
        protected override void SetBO_()
        {
        }
        /// <summary>
        /// Returns the distinct RtfId values of range items that are phone fields, with InputStyle
        /// tel or Phone set to 1, in any range of any scenario belonging to funcId, which goes in
        /// as the single ? parameter. The loop walks rowCount rows with MoveNext; an empty set
        /// means none were found, and null means the query threw.
        /// </summary>
        public HashSet<int> GetTelRtfIds(int funcId)
        {
            try
            {
                CLDBCommon.cESParams ESParam = new CLDBCommon.cESParams();
                ESParam.SetInt(0, "FuncId", funcId);
                string sql = "SELECT distinct(RtfId) FROM ES_MbRangeItem WHERE (InputStyle ='tel' OR Phone = 1) AND RangeId IN (SELECT RangeId FROM ES_MbRange WHERE ScenarioId IN (SELECT ScenarioId FROM ES_MbScenario WHERE FuncId=?))";
                CLDBCommon.IESRecordset rs;
                rs = this.m_oDba.ExecQuery(sql, ESParam);
                HashSet<int> flds = new HashSet<int>();
                for (int i = 0; i < rs.rowCount; i++)
                {
                    flds.Add(rs.get_fieldsInt("RtfId"));
                    rs.MoveNext();
                }
                return flds;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// Removes references to the given field ids from the function linked to rtId. The
        /// inventory list's title, location and icon field ids are reset to 0 and matching advanced
        /// items are dropped; then, in each scenario range, matching range items are deleted and a
        /// matching ListTitleFldId is reset. Nothing happens when no function has that LinkId.
        /// fldIds is a comma list such as 12,15; empty entries are skipped, but a non-numeric entry
        /// makes int.Parse throw.
        /// </summary>
        public void DeleteFlds(string rtId, string fldIds)
        {
            List<int> flds = fldIds.Split(new[]{ ',' }, StringSplitOptions.RemoveEmptyEntries).Select(it => int.Parse(it)).ToList();
            MbFuncInfo func = GetFuncInfoByLinkId(rtId);
            if(func == null)
            {
                return;
            }
            ESDataRef rtRef = new ESDataRef();
            rtRef.Connect(this.st);
            if (func.FormList > 0)
            {
                MbInventoryListRepository listRepo = new MbInventoryListRepository(this.st, false);
                listRepo.JoinTrans(this.m_oDba);
                bool listchanged = false;
                MbInventoryList x = listRepo.GetOne(func.FormList, null);
                if (flds.Contains(x.TitleFldId)) { listchanged = true; x.TitleFldId = 0; }
                if (flds.Contains(x.LocFldId)) { listchanged = true; x.LocFldId = 0; }
                if (flds.Contains(x.IconFldId)) { listchanged = true; x.IconFldId = 0; }
                // Iterating over a ToArray copy lets ItemAdvs.Remove run inside the loop without
                // breaking the enumeration.
                foreach(var item in x.ItemAdvs.ToArray())
                {
                    if(flds.Contains(item.FldId))
                    {
                        listchanged = true;
                        x.ItemAdvs.Remove(item);
                    }
                }
                // The list is saved once, and only if at least one reference was cleared.
                if (listchanged) 
                {
                    listRepo.Save(x);
                }
                rtRef.SetDataRef(Enum_DataRef_RefType.cESList, x.ListId.ToString());
            }
            if(func.FuncId > 0)
            {
                MbScenarioRepository scRepo = new MbScenarioRepository(this.st);
                scRepo.JoinTrans(this.m_oDba);
                MbRangeRepository rgRepo = new MbRangeRepository(this.st);
                rgRepo.JoinTrans(this.m_oDba);
                MbRangeItemRepository rgItemRepo = new MbRangeItemRepository(this.st);
                rgItemRepo.JoinTrans(this.m_oDba);
                foreach (MbScenario sc in scRepo.GetAll(func.FuncId))
                {
                    rtRef.SetDataRef(Enum_DataRef_RefType.mbScenario, sc.ScenarioId.ToString());
                    foreach (MbRange rg in sc.RangeList)
                    {
                        bool rgchanged = false;
                        // Matching range items are deleted one by one through rgItemRepo and do
                        // not set rgchanged, so rgRepo.Update runs only when the range's own
                        // ListTitleFldId was cleared.
                        foreach (MbRangeItem item in rg.Items.Where(it => flds.Contains(it.RtfId)))
                        {
                            rgItemRepo.Delete(item);
                        }
                        if(flds.Contains(rg.ListTitleFldId))
                        {
                            rgchanged = true;
                            rg.ListTitleFldId = 0;
                        }
                        if(rgchanged)
                        {
                            rgRepo.Update(rg);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns each function with the ClassId of its business object, reached in two ways and
        /// combined with union all: functions whose LinkId is a standard query's StdId written as
        /// text, and functions whose LinkId is a template's RtId. With onlyEnable, the same where
        /// clause goes into both halves through the {0} placeholder. Null means the query threw,
        /// and the error is recorded.
        /// </summary>
        public List<MbFuncClass> GetFuncClass(bool onlyEnable = true)
        {
            try
            {
                var ret = new List<MbFuncClass>();
                string sql = @"(select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_StdQry qry on convert(nvarchar, qry.StdId) = func.LinkId inner join ES_BO bo on  qry.objId = bo.objId {0})
            union all (select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_Tmp tmp on tmp.RtId= func.LinkId inner join ES_BO bo on  tmp.objId = bo.objId {0})";
                // MySQL, PostgreSQL and openGauss use cast instead of convert to turn the numeric StdId
                // into text for comparison with LinkId.
                if (this.dba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL || this.dba.DBMSType == CLDBCommon.DBMSTypes.DBMS_PostgreSQL || this.dba.DBMSType == CLDBCommon.DBMSTypes.OpenGauss)
                {
                    // MySQL's CAST accepts CHAR but not VARCHAR as a target type, so char is used
                    // there and varchar for the other two systems.
                    string castType = this.dba.DBMSType == CLDBCommon.DBMSTypes.DBMS_MYSQL ? "char" : "varchar";
                    sql = @"(select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_StdQry qry on cast(qry.StdId as " + castType + @") = func.LinkId inner join ES_BO bo on  qry.objId = bo.objId {0})
                union all (select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_Tmp tmp on tmp.RtId= func.LinkId inner join ES_BO bo on  tmp.objId = bo.objId {0})";
                }
                string enableFilter = onlyEnable ? "where func.Enable = 1" : "";
                sql = string.Format(sql, enableFilter);
                using (var rs = this.dba.ExecQuery(sql))
                {
                    while (!rs.eof)
                    {
                        ret.Add(new MbFuncClass(){
                            FuncId = rs.get_fieldsInt("FuncId"),
                            FuncName = rs.get_fieldsText("FuncName"),
                            LinkType = rs.get_fieldsInt("LinkType"),
                            LinkId = rs.get_fieldsText("LinkId"),
                            ClassId = rs.get_fieldsInt("ClassId")});
                        rs.MoveNext();
                    }
                    rs.Close();
                    rs.Dispose();
                }
                return ret;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbFuncInfoRepository.GetFuncClass: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }


        /// <summary>
        /// Rewrites field placeholders in watermark text between readable names and id form. Each
        /// field of each simple-style table gives a pair: Table.Field, using aliases when set, and
        /// T followed by the table id, then .F and the field id, both in angle brackets. Every
        /// occurrence is replaced: with table alias Order of id 3 and field Amount of id 7,
        /// desc2Spec true turns &lt;Order.Amount&gt; into &lt;T3.F7&gt; and false turns it back.
        /// Null or empty text returns an empty string.
        /// </summary>
        private string WaterMarkingDesc2Spec_(string desc, bool desc2Spec, ESRtTables rtts)
        {
            if (string.IsNullOrEmpty(desc))
            {
                return "";
            }
            string withDesc = desc;
            string desStr, specStr;
            foreach (ESRtTable rt in rtts)
            {
                // 仅描述主数据
                if (rt.Style == CESEnum_TabStyle.simple)
                {
                    foreach (ESRtField fld in rt.Fields)
                    {
                        if (desc2Spec)
                        {
                            // 将描述变成规格
                            desStr = (String.IsNullOrEmpty(rt.Alias) ? rt.Name : rt.Alias) + "." +
                                (String.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias);
                            specStr = "T" + rt.Id.ToString() + ".F" + fld.Id.ToString();
                        }
                        else
                        {
                            // 将规格变为描述
                            desStr = "T" + rt.Id.ToString() + ".F" + fld.Id.ToString();
                            specStr = (String.IsNullOrEmpty(rt.Alias) ? rt.Name : rt.Alias) + "." +
                                     (String.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias);
                        }
                        desStr = "<" + desStr + ">";
                        specStr = "<" + specStr + ">";
                        withDesc = withDesc.Replace(desStr, specStr);
                    }
                }
            }
            return withDesc;
        }

        /// <summary>
        /// Exports the function linked to linkId as an MbModule element holding one MbFunc under
        /// MbFuncs2, the layout FromXml2 reads back. Attributes carry the settings, the icon and
        /// any watermark image as base64, and the watermark text in both id and name form. The
        /// child content is the inventory list XML, then scenario and KPI XML, then a TmpProp
        /// element. A failure, a missing function or FuncId 0 gives an empty string.
        /// </summary>
        public string ToXml(string linkId)
        {
            try
            {
                this.ClearErr();
                this.ClearValuesAndFilter();
                MbFuncInfo x = this.GetFuncInfoByLinkId(linkId, true);
                if (x == null)
                {
                    return "";
                }
                if (x.FuncId == 0)
                {
                    return "";
                }
                ESRtTableRepo rtRepo = new ESRtTableRepo();
                rtRepo.Connect(this.st);
                ESRtTables rtts = rtRepo.GetAll(x.LinkId, true, false);
                if(rtts == null)
                {
                    this.SetErr(rtRepo.ErrInfo);
                    return "";
                }
                // root is never appended to doc; the document only creates the elements, and
                // root.OuterXml is what gets returned.
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("MbModule");


                XmlElement funcsNode = doc.CreateElement("MbFuncs2");
                root.AppendChild(funcsNode);
                XmlElement funcNode = doc.CreateElement("MbFunc");
                funcsNode.AppendChild(funcNode);
                funcNode.SetAttribute("FuncName", x.FuncName);
                funcNode.SetAttribute("LinkType", x.LinkType.ToString());
                funcNode.SetAttribute("OpType", x.OpType.ToString());

                funcNode.SetAttribute("LinkName", x.LinkName);
                funcNode.SetAttribute("MpName", "");
                funcNode.SetAttribute("DirectFill", x.DirectFill ? "1" : "0");
                funcNode.SetAttribute("Enable", x.Enable ? "1" : "0");
                funcNode.SetAttribute("DirectFillName", x.DirectFillName);
                funcNode.SetAttribute("IsOuterLink", x.IsOuterLink ? "1" : "0");
                funcNode.SetAttribute("LinkUserName", x.LinkUserName);
                funcNode.SetAttribute("IconProp", x.IconProp);
                funcNode.SetAttribute("PrtCfg", x.PrtCfg);

                if (!string.IsNullOrEmpty(x.Icon))
                {
                    funcNode.SetAttribute("Icon", Pubfunc.File2Base64(x.Icon));
                }
                funcNode.SetAttribute("WaterMarkingUseType", ((int)x.WaterMarkingUseType).ToString());
                funcNode.SetAttribute("WaterMarkingUseRange", x.WaterMarkingUseRange);
                if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                {
                    funcNode.SetAttribute("WaterMarkingStyle", x.ESWaterMarking.WaterMarking.Type.ToString());
                    funcNode.SetAttribute("WaterMarkingContent", x.ESWaterMarking.WaterMarking.Word);
                    // Both forms are exported: Word holds T and F ids that are valid only for
                    // these tables, while WaterMarkingContentDesc uses names, which _FromXml2
                    // converts into the ids of the target tables.
                    funcNode.SetAttribute("WaterMarkingContentDesc", WaterMarkingDesc2Spec_(x.ESWaterMarking.WaterMarking.Word, false, rtts));
                    funcNode.SetAttribute("WaterMarkingFontName", x.ESWaterMarking.WaterMarking.FontName);
                    funcNode.SetAttribute("WaterMarkingFontSize", x.ESWaterMarking.WaterMarking.FontSize.ToString());
                    funcNode.SetAttribute("WaterMarkingFontColor", x.ESWaterMarking.WaterMarking.FontColor.ToArgb().ToString());
                    funcNode.SetAttribute("WaterMarkingAngle", x.ESWaterMarking.WaterMarking.Angle.ToString());
                    funcNode.SetAttribute("WaterMarkingImageFormat", x.ESWaterMarking.WaterMarking.ImageFormat);
                    funcNode.SetAttribute("WaterMarkingOpacity", x.ESWaterMarking.WaterMarking.Opacity.ToString());
                    funcNode.SetAttribute("UseFor", ((int)x.ESWaterMarking.UseFor).ToString());
                    // Only style 1 with an image path exports the image; the file written during
                    // loading is reopened and encoded again in ImageFormat.
                    if (x.ESWaterMarking.WaterMarking.Type == 1 && !string.IsNullOrEmpty(x.ESWaterMarking.WaterMarking.ImagePath))
                    {
                        using (Bitmap image = new Bitmap(x.ESWaterMarking.WaterMarking.ImagePath))
                        {
                            funcNode.SetAttribute("WaterMarkingImage", 
                                ESWaterMarking.ImageToBase64(image, x.ESWaterMarking.WaterMarking.ImageFormat));
                        }
                    }
                }


                MbInventoryListRepository listRepo = new MbInventoryListRepository(this.st, x.LinkType == 1);
                MbInventoryList xx = listRepo.GetOne(x.FormList, rtts);
                if(xx == null)
                {
                    this.SetErr(listRepo.ErrInfo);
                    return "";
                }
                string strXml = xx.ToXml(rtts);
                // Setting InnerXml replaces only the child nodes, so the attributes set above
                // remain; the scenario, KPI and TmpProp fragments are then appended as text in
                // that order.
                funcNode.InnerXml = strXml;

                MbScenarioRepository scRepo = new MbScenarioRepository(this.st);
                funcNode.InnerXml += scRepo.ToXml(x, rtts);

                MbKpiRepository kpiRepo = new MbKpiRepository(this.st);
                funcNode.InnerXml += kpiRepo.ToXml(x.LinkId);

                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(this.st);
                cTmp tmp = tmpRepo.GetOne(x.LinkId);
                XmlElement tmpNode = doc.CreateElement("TmpProp");
                tmpNode.SetAttribute("RtId", x.LinkId);
                string autoSaveFillRtfNames = "";
                string autoFillRtfName = "";
                int autoFillRtfId;
                // Template field ids are exported as full names so they survive import into tables
                // with other ids. AutoSaveFillRtfIds holds comma-separated entries of the form a.b
                // with the field id after the dot, matching the rtsId.rtfId form _FromXml2 writes,
                // so 2.15,2.16 becomes the full names of fields 15 and 16 joined with commas.
                if(tmp.Prop.AutoFillRtfId > 0)
                {
                    autoFillRtfName = rtts.FindFldFullName(tmp.Prop.AutoFillRtfId);
                }
                if (!string.IsNullOrEmpty(tmp.Prop.AutoSaveFillRtfIds))
                {
                    foreach (var rtfId in tmp.Prop.AutoSaveFillRtfIds.Split(','))
                    {
                        autoFillRtfId = int.Parse(rtfId.Split('.')[1]);
                        Pubfunc.f_appItemToList(rtts.FindFldFullName(autoFillRtfId), ref autoSaveFillRtfNames, ",");
                    }
                }
                tmpNode.SetAttribute("AutoSaveFillRtfNames", autoSaveFillRtfNames);
                tmpNode.SetAttribute("AutoFillRtfName", autoFillRtfName);
                funcNode.InnerXml += tmpNode.OuterXml;
                return root.OuterXml;
            }
            catch (Exception e)
            {
                this.SetErr(e.Message, CESEnum_ErrType.Customed);
                return "";
            }
        }
        /// <summary>
        /// Imports functions for rtId from an exported node. A node with an MbFuncs2 child goes to
        /// FromXml2; otherwise the older MbFuncs layout is read, restoring only name and type
        /// attributes, with template data taken from a separate MbTmp element. In both layouts,
        /// functions whose LinkName equals the first function's LinkName attribute are deleted
        /// first. A null node counts as success with nothing to do.
        /// </summary>
        public bool FromXml(XmlElement node, string rtId, ESRtTables rtts)
        {
            try
            {
                if (node == null)
                {
                    return true;
                }
                if (node.SelectSingleNode("MbFuncs2") != null)
                {
                    return FromXml2(node, rtId, rtts);
                }
                XmlElement funcsNode = (XmlElement)node.SelectSingleNode("MbFuncs");
                // Only the first child's LinkName decides which existing functions are deleted,
                // even when several MbFunc children are imported afterwards.
                XmlElement funcNode = (XmlElement)funcsNode.ChildNodes[0];
                // When that attribute is absent or empty, GetList applies no filter and this loop
                // deletes every function.
                foreach(MbFuncInfo x in this.GetList(false, funcNode.GetAttribute("LinkName")))
                {
                    if (!this.Delete(x))
                    {
                        return false;
                    }
                }
                foreach (XmlElement funcN in funcsNode.ChildNodes)
                {
                    if (!_FromXml(funcN, rtId))
                    {
                        return false;
                    }
                }

                if (!_FromXml_Tmp((XmlElement)node.SelectSingleNode("MbTmp"), rtId, rtts))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr(ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Creates a function from an old-layout node with only FuncName, LinkType and OpType, a
        /// fresh FuncNo, LinkId rtId and Version 1, then saves it without icon or watermark
        /// handling. A missing or non-numeric LinkType or OpType makes int.Parse throw, which
        /// FromXml catches.
        /// </summary>
        private bool _FromXml(XmlElement node, string rtId)
        {

            MbFuncInfo x = new MbFuncInfo();
            x.FuncId = 0;
            x.FuncNo = RecommandNo();
            x.FuncName = node.GetAttribute("FuncName");
            x.LinkType = int.Parse(node.GetAttribute("LinkType"));
            x.OpType = int.Parse(node.GetAttribute("OpType"));
            x.LinkId = rtId;
            x.Version = 1;
            if (!Save(ref x, false, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hands the MbTmp element of the old layout to MbTmpRepository, which applies the template
        /// data for rtId.
        /// </summary>
        public bool _FromXml_Tmp(XmlElement node, string rtId, ESRtTables rtts)
        {
            MbTmpRepository tmpRepo = new MbTmpRepository(this.st);
            return tmpRepo.FromXml(node, rtId, rtts);
        }
        /// <summary>
        /// Runs the same delete-then-recreate pass as FromXml, but sends each MbFunc child through
        /// _FromXml2, which also restores the list, watermark, scenarios, KPIs and template
        /// properties.
        /// </summary>
        public bool FromXml2(XmlElement node, string rtId, ESRtTables rtts)
        {
            if (node == null)
            {
                return true;
            }
            XmlElement funcsNode = (XmlElement)node.SelectSingleNode("MbFuncs2");
            XmlElement funcNode = (XmlElement)funcsNode.ChildNodes[0];

            // 编辑后提交时，如果原先已经存在，需要先删除
            foreach (MbFuncInfo x in this.GetList(false, funcNode.GetAttribute("LinkName")))
            {
                if (!this.Delete(x))
                {
                    return false;
                }
            }
            foreach (XmlElement funcN in funcsNode.ChildNodes)
            {
                if (!_FromXml2(funcN, rtId, rtts))
                {
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        /// Rebuilds one function from an MbFunc node. The list is imported first so its new id can
        /// go into FormList. Then the function is saved with icon and watermark, which yields its
        /// FuncId, and only after that are scenarios imported under that id, followed by KPIs and
        /// template properties. Each failing step sets the error and returns false.
        /// </summary>
        private bool _FromXml2(XmlElement node, string rtId, ESRtTables rtts)
        {
            if (node == null)
            {
                return true;
            }
            MbFuncInfo x = new MbFuncInfo();
            int listId = 0;
            // A missing PrtCfg attribute marks the older export, whose list is an MbList node; the
            // newer one carries MbInventoryList. For the older form, the inventory tables for the
            // new list id are wiped and rebuilt from ES_MbListItem rows with an empty
            // CustomContentInnerSpec. Items take FldIndex as OrdNum, and advanced items get
            // ShowType 0 when FldId is positive and 2 otherwise.
            if (!node.HasAttribute("PrtCfg"))
            {
                var listNode = (XmlElement)node.SelectSingleNode("MbList");
                MbListRepository listRepo = new MbListRepository(this.st);
                if (!listRepo.FromXml(listNode, rtts, ref listId))
                {
                    this.SetErr(listRepo.ErrInfo);
                    return false;
                }

                string sql = "";
                sql += "delete from ES_MbInventoryList where ListId={0};";
                sql += "delete from ES_MbInventoryItem where ListId={0};";
                sql += "delete from ES_MbInventoryItemAdv where ListId={0};";
                sql += "insert into ES_MbInventoryList (ListId,ShowType,TitleFldId,IconFldId,LocFldId,FldTitlePos,ColNumEachRow) values ({0},0,0,0,0,1,1);";
                sql += "insert into ES_MbInventoryItem (ItemId,FldId,ListId,OrdNum) select ListItemId, FldId, ListId,FldIndex from ES_MbListItem where ListId={0} and CustomContentInnerSpec='';";
                sql += "insert into ES_MbInventoryItemAdv (ItemId,FldId,ListId,OrdNum,SysVar,Title,ShowType) select ListItemId, FldId, ListId,FldIndex,SysVar,PreviewContent, (case when FldId > 0 then 0 else 2 end) from ES_MbListItem where ListId={0} and CustomContentInnerSpec='';";
                // All six statements share the one listId placeholder and run in a single ExecSql
                // call.
                sql = string.Format(sql, listId.ToString());
                this.m_oDba.ExecSql(ref sql);
                x.FormList = listId;
            }else
            {
                var listNode = (XmlElement)node.SelectSingleNode("MbInventoryList");
                if(listNode != null)
                {
                    MbInventoryListRepository listRepo = new MbInventoryListRepository(this.st, false);
                    if (!listRepo.FromXml(listNode, rtts, ref listId))
                    {
                        this.SetErr(listRepo.ErrInfo);
                        return false;
                    }
                    x.IconProp = node.GetAttribute("IconProp");
                    x.PrtCfg = node.GetAttribute("PrtCfg");
                    x.FormList = listId;
                }
            }
            x.FuncId = 0;
            x.FuncNo = RecommandNo();
            x.FuncName = node.GetAttribute("FuncName");
            x.LinkType = int.Parse(node.GetAttribute("LinkType"));
            x.OpType = int.Parse(node.GetAttribute("OpType"));
            x.LinkId = rtId;
            x.Version = 1;
            

            // These defaults apply before the optional attributes, so an export without them
            // imports as an enabled function without direct fill.
            x.DirectFill = false;
            x.Enable = true;
            if (node.HasAttribute("DirectFill"))
            {
                x.DirectFill = int.Parse(node.GetAttribute("DirectFill")) == 1;
            }
            if (node.HasAttribute("Enable"))
            {
                x.Enable = int.Parse(node.GetAttribute("Enable")) == 1;
            }
            if(node.HasAttribute("DirectFillName"))
            {
                x.DirectFillName = node.GetAttribute("DirectFillName");
            }
            // XML attribute names are case-sensitive, so this matches only an attribute spelled
            // ICONPROP; the IconProp spelling is read in the inventory-list branch above.
            if(node.HasAttribute("ICONPROP"))
            {
                x.IconProp = node.GetAttribute("ICONPROP");
            }
            if(node.HasAttribute("PrtCfg"))
            {
                x.PrtCfg = node.GetAttribute("PrtCfg");
            }
            if (node.HasAttribute("Icon"))
            {
                string icon = node.GetAttribute("Icon");
                if (!string.IsNullOrEmpty(icon))
                {

                    // The base64 icon is written to a new jpg file in the work folder's extmp
                    // directory, and Icon keeps that path, which Save stores because withIcon is
                    // true.
                    x.Icon = string.Format(@"{0}\extmp\FuncIcon{1}.jpg", this.st.loginInfo.workDir, Pubfunc.RandomNumber(6));
                    Pubfunc.Base642File(icon, x.Icon);
                }
            }
            if (node.HasAttribute("WaterMarkingUseType"))
            {
                x.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)int.Parse(node.GetAttribute("WaterMarkingUseType"));
            }
            if (node.HasAttribute("WaterMarkingUseRange"))
            {
                x.WaterMarkingUseRange = node.GetAttribute("WaterMarkingUseRange");
            }
            // Watermark details are read only for custom, the one type for which Save writes a
            // row; RtId is set to the importing rtId so the new row matches this function's
            // LinkId.
            if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
            {
                x.ESWaterMarking = new ESWaterMarking();
                x.ESWaterMarking.RtId = rtId;
                if (node.HasAttribute("WaterMarkingStyle"))
                {
                    x.ESWaterMarking.WaterMarking.Type = int.Parse(node.GetAttribute("WaterMarkingStyle"));
                }
                if (node.HasAttribute("WaterMarkingContent"))
                {
                    x.ESWaterMarking.WaterMarking.Word = node.GetAttribute("WaterMarkingContent");

                }
                if (node.HasAttribute("WaterMarkingContentDesc"))
                {
                    x.ESWaterMarking.WaterMarking.WordDesc = node.GetAttribute("WaterMarkingContentDesc");
                }
                if (node.HasAttribute("WaterMarkingFontName"))
                {
                    x.ESWaterMarking.WaterMarking.FontName = node.GetAttribute("WaterMarkingFontName");
                }
                if (node.HasAttribute("WaterMarkingFontSize"))
                {
                    x.ESWaterMarking.WaterMarking.FontSize = float.Parse(node.GetAttribute("WaterMarkingFontSize"));
                }
                if (node.HasAttribute("WaterMarkingFontColor"))
                {
                    x.ESWaterMarking.WaterMarking.FontColor = Color.FromArgb(
                        int.Parse(node.GetAttribute("WaterMarkingFontColor")));
                }
                if (node.HasAttribute("WaterMarkingAngle"))
                {
                    x.ESWaterMarking.WaterMarking.Angle = int.Parse(node.GetAttribute("WaterMarkingAngle"));
                }
                if (node.HasAttribute("WaterMarkingImageFormat"))
                {
                    x.ESWaterMarking.WaterMarking.ImageFormat = node.GetAttribute("WaterMarkingImageFormat");
                }
                if (node.HasAttribute("WaterMarkingOpacity"))
                {
                    x.ESWaterMarking.WaterMarking.Opacity = int.Parse(node.GetAttribute("WaterMarkingOpacity"));
                }
                if (node.HasAttribute("UseFor"))
                {
                    x.ESWaterMarking.UseFor = (CESEnum_WaterMarkingUseFor)int.Parse(node.GetAttribute("UseFor"));
                }
                // When the name form is present, it takes precedence over the raw Word: names are
                // translated into the ids of rtts, so text exported as <Order.Amount> gets the
                // target table's and field's ids.
                if (!string.IsNullOrEmpty(x.ESWaterMarking.WaterMarking.WordDesc))
                {
                    x.ESWaterMarking.WaterMarking.Word = WaterMarkingDesc2Spec_(x.ESWaterMarking.WaterMarking.WordDesc, true, rtts);

                }
                if (x.ESWaterMarking.WaterMarking.Type == 1 && node.HasAttribute("WaterMarkingImage"))
                {
                    string icon = node.GetAttribute("WaterMarkingImage");
                    if (!string.IsNullOrEmpty(icon))
                    {
                        x.ESWaterMarking.WaterMarking.ImagePath = string.Format(@"{0}\extmp\FuncWMImage{1}.jpg", this.st.loginInfo.workDir, Pubfunc.RandomNumber(6));
                        Pubfunc.Base642File(icon, x.ESWaterMarking.WaterMarking.ImagePath);
                    }
                }
            }
            if (node.HasAttribute("IsOuterLink"))
            {
                x.IsOuterLink = int.Parse(node.GetAttribute("IsOuterLink")) == 1;
            }
            if (node.HasAttribute("LinkUserName"))
            {
                x.LinkUserName = node.GetAttribute("LinkUserName");
            }
            // An outer link needs a user: the named user is looked up by name, and an empty name
            // or an unknown user falls back to LinkUserId 1.
            if (x.IsOuterLink)
            {

                if (string.IsNullOrEmpty(x.LinkUserName))
                {
                    x.LinkUserId = 1;
                }
                else
                {
                    ESUserRepo userRepo = new ESUserRepo();
                    userRepo.Connect(this.st);
                    ESUser user = userRepo.GetOne(x.LinkUserName, CESEnum_KeyName.esbyname);
                    if (user == null)
                    {
                        // 没找到，需要管理员
                        x.LinkUserId = 1;
                    }
                    else
                    {
                        x.LinkUserId = user.Id;
                    }
                }

            }

            // Since FuncId is 0, Save inserts the function and fills x.FuncId, which the scenario
            // import below depends on.
            if (!this.Save(ref x, true, true))
            {
                return false;
            }

            var scenariosNode = (XmlElement)node.SelectSingleNode("MbScenarios");
            MbScenarioRepository scRepo = new MbScenarioRepository(this.st);
            if (!scRepo.FromXml(scenariosNode, x.FuncId, rtts, rtId))
            {
                this.SetErr(scRepo.ErrInfo);
                return false;
            }

            var kpisNode = (XmlElement)node.SelectSingleNode("MbKpis");
            MbKpiRepository kpiRepo = new MbKpiRepository(this.st);
            if (!kpiRepo.FromXml(kpisNode, rtts, rtId))
            {
                this.SetErr(kpiRepo.ErrInfo);
                return false;
            }

            // Template field names from the export are resolved back into ids of rtts:
            // AutoFillRtfName gives a single field id, and each AutoSaveFillRtfNames entry becomes
            // rtsId.rtfId, so two fields of a table with id 3 might give 3.7,3.9. If the lookup
            // leaves the reset ids untouched, that entry becomes 0.0.
            XmlElement tmpNode = (XmlElement)node.SelectSingleNode("TmpProp");
            if (tmpNode != null)
            {
                int rtsId = 0, rtfId = 0;
                string rtfName = tmpNode.GetAttribute("AutoFillRtfName");
                if (!string.IsNullOrEmpty(rtfName))
                {
                    rtts.FindRtfsByFullName(rtfName.Split('.')[0], rtfName.Split('.')[1], ref rtsId, ref rtfId);
                }

                int autoFillRtfId = rtfId;
                string rtfNames = tmpNode.GetAttribute("AutoSaveFillRtfNames");
                string rtfNamesAdj = "";
                if (!string.IsNullOrEmpty(rtfNames))
                {
                    foreach (var name in rtfNames.Split(','))
                    {
                        rtfId = 0; rtsId = 0;
                        if (!string.IsNullOrEmpty(name))
                        {
                            rtts.FindRtfsByFullName(name.Split('.')[0], name.Split('.')[1], ref rtsId, ref rtfId);
                        }

                        Pubfunc.f_appItemToList(rtsId.ToString() + "." + rtfId.ToString(), ref rtfNamesAdj, ",");
                    }
                }
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(this.st);
                if (!tmpRepo.UpdateMbTmpProp(rtId, autoFillRtfId, rtfNamesAdj))
                {
                    this.SetErr(tmpRepo.ErrInfo);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Proposes the next function number from the highest FuncNo starting with FN, as chosen by
        /// the database's max. The trailing digits are incremented with their width kept, and the
        /// prefix is preserved: FN009 gives FN010 and FN999 gives FN1000. With no rows, an empty
        /// maximum or no trailing digits, the result is FN001.
        /// </summary>
        private string RecommandNo()
        {
            string ret = "FN001";
            string sql = "select max(FuncNo) from ES_MbFunc where FuncNo like 'FN%'";
            CLDBCommon.IESRecordset rs = this.m_oDba.ExecQuery(sql);
            using (rs)
            {
                if (rs.eof)
                {
                    return ret;
                }
                string max = rs.get_fieldsText(0);
                if (string.IsNullOrEmpty(max))
                {
                    return ret;
                }

                int idx = max.Length;
                // Walks back from the last character and stops at the first non-digit; for FN009
                // it stops at N, leaving idx at 1 and the digits 009 as suffix.
                for (idx = max.Length - 1; idx >= 0; idx--)
                {
                    if (!Pubfunc.IsNumeric(max.Substring(idx, 1)))
                    {
                        break;
                    }
                }
                if (idx < max.Length - 1)
                {
                    string suffix = max.Substring(idx + 1);
                    // width keeps leading zeros: 009 plus one is 10, padded back to three digits
                    // as 010, while 999 plus one needs four digits and is not shortened.
                    int width = Math.Max(suffix.Length,  (int.Parse(suffix) + 1).ToString().Length);
                    suffix = (int.Parse(suffix) + 1).ToString();
                    suffix = suffix.PadLeft(width, '0');

                    ret = ""; 
                    // idx is -1 only when every character is a digit; the like 'FN%' filter means
                    // max starts with FN, so the prefix is kept here.
                    if (idx >= 0)
                    {
                        ret = max.Substring(0, idx + 1);
                    }
                    ret += suffix;
                }
                
            }
            return ret;
        }
    }
}
