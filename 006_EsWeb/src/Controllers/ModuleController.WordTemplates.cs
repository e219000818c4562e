using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using VeltaTra;
using CLDBCommon;
using System.Xml;
using EsWeb.Models;
using Microsoft.VisualBasic;

namespace EsWeb.Controllers
{
    public partial class ModuleController : BaseApiController
    {
        private ESTmpWord GetTmpWord(string rtId)
        {
            ESTmpWordRepo rp = new ESTmpWordRepo(); rp.Connect(this.st);
            var tmpWord = rp.GetOne(rtId);
            if (tmpWord == null) { EchoError(rp); }
            return tmpWord;
        }

        public ApiResult GetRuleQryDesc(string id, string rtId, string name, string desc, string dts, List<LinkCondParam> conds, List<SortFldParam> sorts, string filter, int dtId, string dtName, List<RuleFillModel> fills)
        {
            var qry = this.FillRuleQry(id, rtId, name, desc, dts, conds, sorts, filter, dtId, dtName, fills);
            return Api(new { desc = Util.ToXmlNode(qry.RuleDesc) });
        }

        public ApiResult GetWordTmpFormula(string id, string rtId, string pName)
        {
            var tmp = this.GetTmpWord(rtId);
            var par = new ExpParamModel { Name = pName };
            foreach(var p in (tmp as ESTmpWord).Params)
            {
                par.Items.Add(p.ParamName, p.ParamType.ToString());
            }
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(par.ToXml());
            var qry = this.GetRuleQry(id);

            var oQry = new 
            {
                dtId = qry.FillManner.RttIdDest,
                name = qry.RuleName,
                desc = Util.ToXmlNode(qry.RuleDesc),
                dts = qry.Dts,
                filterCond = qry.FilterCond,
                joinCond = LinkCondParam.FromXml(qry.JoinCond),
                sortFlds = SortFldParam.FromXml(qry.SortFlds),
                isDistinct = qry.IsDistinct,
                pageSize = qry.PageSize,
                topN = qry.TopN,
                notAddRcIdRel = qry.NotAddRcIdRel,
                useIsNull = qry.UseIsNull,
                ruleRemark = qry.RuleRemark
            };

            var tables = from t in this.GetESRtTablesWord(rtId)
                         select new
                         {
                             name = t.Name,
                             dtId = t.Id,
                             flds = from f in t.Fields
                                    join fill in qry.FillManner on f.Id equals fill.RtfIdDest into flds2
                                    from tt in flds2.DefaultIfEmpty()
                                    select new
                                    {
                                        fldId = f.Id,
                                        name = f.Name,
                                        type = f.BaseType,
                                        expr = tt == null ? "" : tt.Expr,
                                        ord = tt == null ? 0 : tt.Ord
                                    }
                         };

            return Api(new {
                qry = oQry,
                tbls = tables,
                pars = doc.DocumentElement
            });
        }

        private cRuleQry FillRuleQry(string id, string rtId, string name, string desc, string dts, List<LinkCondParam> conds, List<SortFldParam> sorts, string filter, int rttId, string dtName, List<RuleFillModel> fills, bool useIsNull = false, bool isDistinct=false, bool notAddRcIdRel=false, int pageSize=0, int topN=0, string ruleRemark = "")
        {
            var rp = new cRuleQryRepo();
            rp.Connect(this.st);
            cRuleQry qry = string.IsNullOrEmpty(id) ? new cRuleQry() : rp.GetOne(id);
            if (qry == null) { EchoError(rp); }
            qry.RuleName = name;
            qry.RtId = rtId;
            qry.RuleType = Enum_RuleType.cstOpTable;
            qry.Dts = dts;
            qry.IsDistinct = isDistinct;
            qry.PageSize = pageSize;
            qry.TopN = topN;
            qry.NotAddRcIdRel = notAddRcIdRel;
            qry.UseIsNull = useIsNull;
            qry.RuleRemark = ruleRemark;

            qry.JoinCond = LinkCondParam.ToXml(conds);

            qry.SortFlds = SortFldParam.ToXml(sorts);
            qry.FilterCond = filter;
            qry.FillManner.RttIdDest = rttId;
            qry.FillManner.DtNameDest = dtName;
            qry.FillManner.Clear();

            var nFld = 0;
            if (fills != null)
            {
                foreach (var fill in fills)
                {
                    nFld++;
                    qry.FillManner.Add(new ESRuleQry_FillItem
                    {
                        Expr = fill.Exp,
                        Ord = (CESEnum_OrdType)fill.Ord,
                        Op = (Enum_RuleFillOp)fill.Op,
                        BaseType = (CESEnum_BaseType)fill.Type,
                        RtfIdDest = fill.FldId,
                        FldName = fill.FldName,
                        Locked = fill.Lock,
                        Num = nFld
                    });

                }

            }
            qry.Op = "5";
            qry.FillManner.MakeDesc(false);

            qry.MakeDesc();
            return qry;
        }

        public ApiResult SaveWordTmpFormula(string id, string rtId, string name, string desc, string dts,
            List<LinkCondParam> conds, List<SortFldParam> sorts, string filter, int dtId, 
            string dtName, List<RuleFillModel> fills, bool useIsNull = false, bool isDistinct = false,
            bool notAddRcIdRel = false, int pageSize = 0, int topN = 0, string ruleRemark = "")
        {
            var rp = new cRuleQryRepo();
            rp.Connect(this.st);

            var qry = this.FillRuleQry(id, rtId, name, desc, dts, conds, sorts, filter, dtId, dtName, fills,
                useIsNull, isDistinct, notAddRcIdRel, pageSize, topN, ruleRemark);

            string aa = "";
            if (!rp.CheckUnique(qry, ref aa)) { EchoError(-1, aa); }

            if (!string.IsNullOrEmpty(id))
            {
                if (!rp.Update(ref qry)) { EchoError(rp); }
            }
            else
            {
                if (!rp.Add(ref qry)) { EchoError(rp); }
            }

            return Api();
        }

        private cRuleQrys GetRuleQryAll(string rtId)
        {
            var rp = new cRuleQryRepo();
            rp.Connect(this.st);
            var qrys = rp.GetAll(new CESType_FilterRule { rtIds = rtId });
            if (qrys == null) { EchoError(rp); }
            return qrys;
        }

        private cRuleQry GetRuleQry(string id)
        {
            var rp = new cRuleQryRepo();
            rp.Connect(this.st);
            var qry = rp.GetOne(id);
            if (qry == null) { EchoError(rp); }
            return qry;
        }

        private ESRtTablesWord GetESRtTablesWord(string rtId)
        {
            var rp = new ESRtTableWordRepo();
            rp.Connect(this.st);
            var rtts = rp.GetRtTablesOnRt(rtId);
            if (rtts == null) { EchoError(rp); }
            return rtts;
        }

        private ESDBTablesWord GetESDBTablesWord(string rtId)
        {
            var rp = new ESDBTableWordRepo();
            rp.Connect(this.st);
            var rts = rp.GetAll(new CESType_FilterTable { rtId = rtId});
            if (rts == null) { EchoError(rp); }
            return rts;
        }

        private ESDataDomains GetDataDomains()
        {
            var rp = new ESDataDomainRepo();
            rp.Connect(this.st);
            var ds = rp.GetAll();
            if (ds == null) { EchoError(rp); }
            return ds;
        }

        private bool Valid_NameIsPw(string objName)
        {
            var bRlt = false;
            for (int i = 0; i < 25; i++)
            {
                if (Strings.InStr(1, g_arrPreservedWord[i].ToUpper(), "/" + objName.Trim().ToUpper() + "/") > 0)
                {
                    return true;
                }
            }
            return bRlt;
        }

        private bool Valid_ObjName(string name, ref string errDesc)
        {
            var length = 0;
            for(int i= 1; i <= name.Length; i++)
            { 
                var cChar = Strings.Mid(name, i, 1);
                if (Strings.InStr(1, cstInValidChar, cChar) > 0)
                {
                    var arrString = Util.GetString(mRm, @"R84583", @"名称 @ 不能包含 @，请重新输入").Split('@');
                    errDesc = arrString[0] + "[" + name + "]" + arrString[1] + "[" + cChar + "]" + arrString[2];
                    return false;
                }
                if (Strings.AscW(cChar) > 255 || Strings.AscW(cChar) < 0)
                {
                    length += 2;
                }
                else {
                    length += 1;
                }
            }
            if (length > 256)
            {
                errDesc = Util.GetString(mRm, @"R83774", @"名称 @ 的长度大于256").Replace("@", "[" + name + "]");
                return false;
            }
            return true;
        }

        public ApiResult FindWordTbls(string filekey, string start, string end, bool mm = false)
        {
            byte[] buffer = Cache.Get<byte[]>(filekey);
            if (!XmlWord.IsOpenXml(new MemoryStream(buffer)))
            {
                return Api(-1, "format error");
            }

            var xml = new XmlWord(new MemoryStream(buffer));
            string errMsg = "";
            var tables = xml.MakeDataDefine(start, end, mm, ref errMsg);
            if (tables.Count == 0 || !string.IsNullOrEmpty(errMsg))
            {
                return Api(new { Candidate = new List<string>(), Error = errMsg });
            }

            var ddds = this.GetDataDomains();

            var tbls = new List<WordTmpTblModel>();
            foreach (var tbl in tables)
            {
                int i = 0;
                var t = new WordTmpTblModel();
                t.Name = tbl.Name;
                if (tbl.Name == "simple")
                {
                    t.Style = CESEnum_TabStyle.cstTsFixed;
                }
                else if (tbl.Fields[0].Name.StartsWith("c_"))
                {
                    t.Style = CESEnum_TabStyle.cstTsTwo;
                }
                else
                {
                    t.Style = CESEnum_TabStyle.cstTsFirstRowName;
                }

                foreach (var fld in tbl.Fields)
                {
                    var errDesc = "";
                    if (!Valid_ObjName(fld.Name, ref errDesc))
                    {
                        return Api(-1, errDesc);
                    }
                    var ddd = this.GetDftDataType(ddds, fld.Name);
                    t.Flds.Add(new WordTmpFldModel
                    {
                        Name = fld.Name,
                        Type = ddd != null ? ddd.Id : 0
                    });

                    i++;
                }
                tbls.Add(t);
            }

            var memoryStream = new MemoryStream();
            xml.Save(memoryStream);
            Cache.Set(filekey+"tmp", memoryStream.ToArray());
            var doms = from d in ddds select new { name = d.Name, id = d.Id };
            return Api(new { tbls = tbls, doms = doms });
        }

        private ESDataDomain GetDftDataType(ESDataDomains dds, string fldName)
        {
            if (dds.Count == 0 || string.IsNullOrEmpty(fldName))
            {
                return null;
            }

            var dd = dds.Where(t => t.MatchPattern.IndexOf(fldName) > -1).FirstOrDefault();
            if (dd != null)
            {
                return dd;
            }

            return dds[0];
        }

        private ESDBTablesWord FillDBTablesWord(string rtId, List<WordTmpTblModel> tbls)
        {
            var rp = new ESDBTableWordRepo();
            rp.Connect(this.st);
            var tRawset = string.IsNullOrEmpty(rtId) ? new ESDBTablesWord() : rp.GetAll(new CESType_FilterTable { rtId = rtId});
            if (tRawset == null) { EchoError(rp); }

            var ddds = this.GetDataDomains();

            foreach (var t in tRawset.Where(t => !tbls.Exists(tt => tt.Id == t.Id)).ToArray())
            {
                tRawset.RemoveById(t.Id);
            }

            //newly
            foreach (var tbl in tbls)
            {
                var t = tRawset.ItemById(tbl.Id);
                if (t == null)
                {
                    t = new ESDBTableWord();
                    tRawset.Add(t);
                }

                var flds = new ESDBFieldsWord();

                t.Name = tbl.Name;
                t.RealName = tbl.Name;
                t.Style = (int)tbl.Style;
                var i = 0;
                foreach (var fld in tbl.Flds)
                {
                    var oField = t.Fields.Item(fld.Name);
                    if (oField == null)
                    {
                        oField = new ESDBFieldWord();
                        oField.Name = fld.Name;
                    }

                    var ddd = ddds.Where(t => t.Id == fld.Type).FirstOrDefault();

                    if (ddd == null)
                    {
                        ddd = ddds[0];
                    }
                    oField.RealName = oField.Name;
                    oField.DataType = ddd.Name;
                    oField.BaseType = ddd.BaseType;
                    oField.InnerType = ddd.InnerType;
                    oField.L = ddd.DataLen;
                    oField.No = i++;
                    oField.StdId = fld.StdId;
                    oField.ListFill = fld.ListFill;
                    flds.Add(oField);
                }

                t.Fields = flds;
            }

            return tRawset;
        }

        public ApiResult SaveWordTmp(string rtId, string no, string name, int parent, string filekey, bool mm, int r, int c, List<WordTmpTblModel> tbls, int fileFormat)
        {
            var tabs = this.FillDBTablesWord(rtId, tbls);
            var dba = DBHelper.CreateDba(this.st);
            dba.BeginTrans();
            try
            {
                if (!string.IsNullOrEmpty(filekey))
                {
                    rtId = this.SaveWordTmp(rtId, name, no, parent, filekey, mm, r, c, fileFormat, dba);
                }
                this.SaveTables(rtId, tabs, dba);
                dba.CommitTrans();
            }
            catch
            {
                dba.RollbackTrans();
                throw;
            }
            return Api(new { rtId = rtId});
        }

        private string SaveWordTmp(string rtId, string name, string no, int parent, string filekey, bool mm, int r, int c, int fileFormat, IDBAccessor dba)
        {
            var rp = new ESTmpWordRepo();
            rp.Connect(this.st);
            var rt = string.IsNullOrEmpty(rtId) ? new ESTmpWord() : rp.GetOne(rtId);
            if (rt == null) { EchoError(rp); }
            rt.RtNo = no;
            rt.RtName = name;
            if (parent != 0)
            {
                var cls = GetTmpClasses().Where(it => it.ClassId == parent).FirstOrDefault();
                if (cls != null)
                {
                    rt.ClassId = cls.ClassId;
                    rt.ClassFullName = cls.FullName;
                    rt.ClassName = cls.ClassName;
                    rt.ClassPath = cls.Path;
                }
            }

            rt.Ver = 1;
            rt.ObjType = CESEnum_objType.cstTmpTable;
            rt.OpType = CESEnum_opType.cstOpCreate;
            rt.MailMerge = mm;
            rt.CreUid = this.st.loginInfo.userId;
            rt.MergeRow = r;
            rt.MergeCol = c;
            rt.FileFormat = (CESEnum_fileFormatWord)fileFormat;

            var srcPath = ""; //path where does the file locate
            if (!string.IsNullOrEmpty(filekey))
            {
                byte[] buffer = Cache.Get<byte[]>(filekey + "tmp");
                srcPath = this.st.loginInfo.workDir + Path.DirectorySeparatorChar + filekey + rt.FileExt(true);
                var baseFull = Path.GetFullPath(this.st.loginInfo.workDir + Path.DirectorySeparatorChar);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                var fileFull = Path.GetFullPath(srcPath);
                if (!fileFull.StartsWith(baseFull, StringComparison.Ordinal) || fileFull.Length <= baseFull.Length)
                {
                    EchoError(-1, "invalid file key");
                }
                if (!Directory.Exists(Path.GetDirectoryName(srcPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(srcPath));
                }
                using (var oFile = new FileStream(srcPath, FileMode.Create))
                {
                    oFile.Write(buffer, 0, buffer.Length);
                    oFile.Close();
                }
            }

            if (!rp.Save(ref rt, srcPath, dba))
            {
                EchoError(rp);
            }
            return rt.RtId;
        }

        public ApiResult SaveWordTmpTables(string rtId, List<WordTmpTblModel> tbls)
        {
            var tabs = this.FillDBTablesWord(rtId, tbls);
            this.SaveTables(rtId, tabs, null, tbls);
            return Api();
        }

        private void SaveTables(string rtId, ESDBTablesWord tabs, IDBAccessor dba, List<WordTmpTblModel> tbls = null)
        {
            var rpTabes = new ESDBTableWordRepo();
            rpTabes.Connect(this.st);
            foreach (var t in tabs)
            {
                var tab = t;
                if (!rpTabes.Save(ref tab, true, dba))
                {
                    EchoError(rpTabes);
                }
            }

            //Here ExtDownward is dft true

            var cTables = new CESType_FilterRtTable(); cTables.RtId = rtId;
            var rp = new ESRtTableWordRepo();
            rp.Connect(this.st);
            var rtTabes = rp.GetAll(cTables, true);

            //delete for tables-deleted
            foreach (var rtt in rtTabes.Where(it => !tabs.Exists(tt => tt.Id == it.DtId)).ToArray())
            {
                rp.Delete(rtId, dba, rtt);
            }

            //newly
            var i = 0;
            foreach (var t in tabs)
            {
                i++;
                var rtt = rtTabes.Where(tt => tt.DtId == t.Id).FirstOrDefault();
                if (rtt == null)
                {
                    rtt = new ESRtTableWord();
                    rtt.RtId = rtId;
                    rtt.DtId = t.Id;
                    rtt.Style = (CESEnum_TabStyle)t.Style;
                    rtt.ExtDownward = true;
                }

                rtt.Num = i;
                var flds = rtt.Fields;
                var tbl = tbls != null ? tbls.Where(tt => tt.Id == t.Id).FirstOrDefault() : null;
                foreach (var oField in t.Fields)
                {
                    var oRtField = flds.Where(fld => fld.BaseFldId == oField.Id).FirstOrDefault();
                    if (oRtField == null)
                    {
                        oRtField = new ESRtFieldWord();
                        oRtField.Name = oField.Name;
                        flds.Add(oRtField);
                    }

                    oRtField.RtId = rtId;
                    oRtField.BaseFldId = oField.Id;
                    oRtField.RtfNo = oField.No;
                    if (tbl != null)
                    {
                        var tblFld = tbl.Flds.Where(it => it.Id == oField.Id).FirstOrDefault();
                        if (tblFld != null)
                        {
                            oRtField.Hidden = tblFld.Hidden;
                        }
                    }
                }

                rtt.Fields = flds;
                if (!rp.Save(ref rtt, true, dba))
                {
                    EchoError(rp);
                }
            }
        }

        private ApiResult _SaveWordTmp(string rtId, Action<ESTmpWord> fill, bool checkUni = false)
        {
            var rp = new ESTmpWordRepo();
            rp.Connect(this.st);
            var rt = rp.GetOne(rtId);
            if (rt == null) { EchoError(rp); }
            fill(rt);

            if (checkUni) {
                var bad_name = false ;
                var bad_no = false;
                rp.isUnique(rt.RtNo, rt.RtName, ref bad_no, ref bad_name, rtId);
                if (!bad_name || !bad_no)
                {
                    return Api(new { bad_name, bad_no });
                }
            }

            if (!rp.Save(ref rt))
            {
                EchoError(rp);
            }


            return Api();
        }
        public ApiResult SaveWordTmpProp(string rtId, string no, string name, int parent, 
            bool mm, int r, int c, bool word, bool pdf, bool customSubTmp, string named, string renamed, string logoPath)
        {
            return this._SaveWordTmp(rtId, it =>
            {
                it.No = no;
                it.Name = name;
                it.ClassId = parent;
                it.MailMerge = mm;
                it.MergeRow = r;
                it.MergeCol = c;
                it.ExportFileType = pdf && word ? CESEnum_ExportFileType.cstEft_pdf_word : ( pdf ? CESEnum_ExportFileType.cstEft_pdf: CESEnum_ExportFileType.cstEft_word);
                it.CustomSubTmp = customSubTmp;
                it.NamingRule.CreateNamingRuleSpec = named;
                it.NamingRule.ReCreateNamingRuleSpec = renamed;
                if (logoPath == null || !logoPath.StartsWith("imgs/dynamic/"))
                {
                    it.LogoPath = !string.IsNullOrEmpty(logoPath) ? Util.MapPath("~/" + logoPath) : "";
                }
            }, true);
        }

        [Auth("AuthAdmin")]
        public ApiResult SaveWordTmpAuth(string rtId, List<WordTmpAuthModel> auths)
        {
            return this._SaveWordTmp(rtId, it =>
            {
                it.Acl.Clear();
                if (auths != null)
                {
                    foreach (var auth in auths)
                    {
                        it.Acl.Add(new cBOAci
                        {
                            AuthBy = auth.AuthBy,
                            RoleId = auth.AuthBy == 0 ? auth.Id : 0,
                            RoleName = auth.AuthBy == 0 ? auth.Name : "",
                            UserId = auth.AuthBy == 1 ? auth.Id : 0,
                            UserName = auth.AuthBy == 1 ? auth.Name : "",
                            DeptScope = !string.IsNullOrEmpty(auth.DeptIds) ? 1 : 0,
                            DeptIds = auth.DeptIds,
                            CreateWord = auth.CreateWord,
                            D = auth.D
                        });
                    }
                }
            });
        }

        public ApiResult SaveWordTmpDgn(string rtId, List<int> designers)
        {
            return this._SaveWordTmp(rtId, it =>
            {
                it.DesignAcl.Clear();
                var designer = this._GetAllDesigners();
                if(designers == null){
                    designers = new List<int>();
                }

                if(designers.Contains(this.UserId) == false){
                    var flag = designer.Where(t => t.Id == this.UserId).Count();
                    if(flag > 0){
                        designers.Add(this.UserId);
                    }
                }

                var sd = designer.Where(t => designers.Contains(t.Id))
                .Select(t => new cBODesignAci
                    {
                        DesignerId = t.Id
                    });
                it.DesignAcl.AddRange(sd);
            });
        }
    }
}
