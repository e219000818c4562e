/*
 * Backs the designer screens for expressions and saved queries. Expression endpoints first call
 * InitExp, which builds a connected cExpressionWrapper whose option flags depend on the use-for
 * kind, then either list the options or verify an expression. Query endpoints rebuild a cESQry
 * from the posted table, field and join parameters in FillQry, then run it (ExecQry, PreviewQry)
 * or save it (SaveQry) through ESQryRepo. StdQryDesc2Spec converts message templates between
 * placeholder form and display form. The ACL endpoints read, copy or replace a query's access list
 * and write it back with UpdateAcl.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using CLDBCommon;

using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using EsWeb.Models;
using System.Data;
using System.Xml;
using System.Collections.Generic;

namespace EsWeb.Controllers
{
    [Auth(Roles = "Admin,Designer")]
    public partial class ModuleController : BaseApiController
    {
        /// <summary>
        /// Builds a wrapper for one use-for kind. The switch chooses which variable groups the
        /// expression may use, and a value that no case matches keeps the defaults of a new
        /// CESType_ExpOptionExists. The wrapper is connected and given its flags before setRt and
        /// setDts run. It then receives the optional rt id and the comma-separated table list that
        /// the later GetOptions calls read.
        /// </summary>
        private cExpressionWrapper InitExp(Enum_esExpUseFor useFor, string rtId, string tabs)
        {
            CESType_ExpOptionExists eo = new CESType_ExpOptionExists();
            switch (useFor)
            {
                case Enum_esExpUseFor.二次开发_校验: /*3*/
                case Enum_esExpUseFor.二次开发_数据验证: /*4*/
                    eo.hasInputVar = true;
                    eo.hasDT_SysVar_Rep = true;
                    eo.hasSysVar_User = true;
                    eo.hasSysVar_CurrentForm = true;
                    break;
                case Enum_esExpUseFor.二次开发_业务逻辑_常规: /*5*/
                case Enum_esExpUseFor.二次开发_业务逻辑_明细: /*6*/
                case Enum_esExpUseFor.二次开发_业务逻辑_注解: /*8*/
                    eo.hasDT_SysVar_Rep = true;
                    eo.hasSysVar_User = true;
                    eo.hasSysVar_CurrentForm = true;
                    break;
                case Enum_esExpUseFor.二次开发_条件选择: /*1*/
                case Enum_esExpUseFor.二次开发_数据选择: /*2*/
                case Enum_esExpUseFor.二次开发_填充规则: /*9*/
                    eo.hasSysVar_Rep = true;
                    break;
                case Enum_esExpUseFor.报表_过滤条件: /*7*/
                    eo.hasDT_SysVar_Rep = true;
                    eo.hasSysVar_User = true;
                    eo.hasSysVar_CurrentForm = true;
                    break;
                case Enum_esExpUseFor.报表_改写语句: /*11*/
                case Enum_esExpUseFor.工作流_节点指派: /*12*/
                    eo.hasDT_SysVar_Rep = true;
                    break;
                case Enum_esExpUseFor.审计公式: /*10*/
                    eo.hasSysVar_User = true;
                    eo.hasSysVar_CurrentForm = true;
                    break;
                case Enum_esExpUseFor.T_SQL_前置: /*13*/
                    eo.hasSysVar_User = true;
                    eo.hasSysVar_CurrentForm = true;
                    break;
                case Enum_esExpUseFor.T_SQL_后置: /*14*/
                    eo.hasDT_SysVar_Rep = true;
                    eo.hasSysVar_User = true;
                    break;
            }

            cExpressionWrapper exp = new cExpressionWrapper();
            exp.Conn(st);
            exp.expOptionExists = eo;
            if (!string.IsNullOrEmpty(rtId))
            {
                bool succ0 = exp.setRt(rtId);
                // Only a failure that carries both a non-zero error number and a non-empty
                // description is passed to EchoError. A false result without error details is
                // ignored.
                if (!succ0 && exp.ErrNumber != 0 && exp.ErrDescription != "")
                {
                    EchoError(exp);
                }
            }
            if (!string.IsNullOrEmpty(tabs))
            {
                exp.setDts(tabs);
            }

            return exp;
        }

        /// <summary>
        /// Returns the option tree keyed by section. "dt" holds one node per requested table under
        /// a "tabs" element. "local" holds the rt options, and the rest are the general sections.
        /// </summary>
        [AuthAttribute("AuthAdmin")]
        public ApiResult GetExpOpt(Enum_esExpUseFor useFor, string rtId, string tabs, bool createOnly = true, string db = "")
        {
            // A non-blank db switches the connection state's database before InitExp connects the
            // wrapper, so all option lookups run against that database.
            if (!string.IsNullOrWhiteSpace(db))
            {
                thisConn.m_stateForBradeTix.db = db;
            }
            cExpressionWrapper exp = InitExp(useFor, rtId, tabs);

            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            Dictionary<string, XmlNode> dict = new Dictionary<string, XmlNode>();
            string res = null;
            if (!string.IsNullOrEmpty(tabs))
            {
                // Each comma-separated table name adds its own options element. The shared "tabs"
                // container is created on the first pass and reused for the rest.
                foreach (string tab in tabs.Split(','))
                {
                    res = exp.GetOptions_DT(tab);
                    if (res == "")
                    {
                        EchoError(exp);
                    }

                    xml.LoadXml(res);
                    if (!dict.ContainsKey("dt"))
                    {
                        dict.Add("dt", xml.CreateElement("tabs"));
                    }
                    dict["dt"].AppendChild(xml.DocumentElement);
                }
            }

            if (!string.IsNullOrEmpty(rtId))
            {
                bool eps_rtpt = true;
                // The kinds marked 3, 4 and 8 request rt options with the last flag false. All
                // other kinds pass true.
                if (useFor == Enum_esExpUseFor.二次开发_校验 /*3*/
                    || useFor == Enum_esExpUseFor.二次开发_数据验证 /*4*/
                    || useFor == Enum_esExpUseFor.二次开发_业务逻辑_注解 /*8*/)
                {
                    eps_rtpt = false;
                }
                res = exp.GetOptions_rtts(rtId, createOnly, eps_rtpt);
                if (string.IsNullOrEmpty(res))
                {
                    EchoError(exp);
                }

                xml.LoadXml(res);
                // Only one rt id is handled per call, so the "local" key is added once and Add
                // cannot hit a duplicate.
                dict.Add("local", xml.DocumentElement);
            }

            res = exp.GetOptions();
            if (string.IsNullOrEmpty(res))
            {
                EchoError(exp);
            }

            xml.LoadXml(res);
            // General sections are mapped by position. With five children they become func, op,
            // input, sys and other. With four, input is dropped, so the children map to func, op,
            // sys and other.
            List<string> tagNames = new List<string>() { "func", "op", "input", "sys", "other" };
            if (xml.DocumentElement.ChildNodes.Count == 4)
            {
                tagNames.Remove("input");
            }
            for (int i = 0; i < tagNames.Count; i++)
            {
                dict.Add(tagNames[i], xml.DocumentElement.ChildNodes[i]);
            }

            return Api(dict);
        }

        /// <summary>
        /// Verifies an expression with the same wrapper setup as GetExpOpt. The response echoes the
        /// expression text along with the output length and the f0asRt flag that Verify fills in
        /// through its ref parameters.
        /// </summary>
        [AuthAttribute("AuthAdmin")]
        public ApiResult SetExp(string exp, Enum_esExpUseFor useFor, string rtId, string tabs, Enum_ExpDataType type = Enum_ExpDataType.属性多值)
        {
            cExpressionWrapper expWrapper = InitExp(useFor, rtId, tabs);
            string errMsg = "";
            bool f0asRt_String = false;
            int out_len = 0;

            if (!expWrapper.Verify((int)type, exp, ref errMsg, ref f0asRt_String, ref out_len))
            {
                EchoError(expWrapper);
            }

            return Api(new { exp = exp, out_len = out_len, f0asRt = f0asRt_String });
        }

        /// <summary>
        /// Lists fill standards of one type, or of every type except it when exlcude is true. The
        /// extra types are sent as comma-joined integers, so a list of types 2 and 5 becomes "2,5"
        /// and null becomes an empty string.
        /// </summary>
        public ApiResult GetStds(CESEnum_StdType std, bool exlcude = false, List<CESEnum_StdType> types = null)
        {
            ESFillStdRepo repo = new ESFillStdRepo();
            repo.Connect(st);
            CESType_FilterDropdown filter = new CESType_FilterDropdown();
            filter.stdType = std;
            filter.StdTypeIsExcludeFilter = exlcude;
            filter.StdTypes = types == null ? string.Empty : string.Join(',', types.Select(t => (int)t).ToArray());
            ESFillStds stds = repo.GetAll(filter);
            if (stds == null)
            {
                EchoError(repo);
            }
            // Safe is true for standards that others may design. Otherwise it is true only when
            // the current user created the standard.
            var list = stds.Select(t => new { Name = t.Name, Id = t.Id, Path = t.Path, StdType = t.StdType, BuiltInStatus = t.BuiltIn, Safe = !t.OtherCanDesign ? t.CreUid == st.loginInfo.userId : t.OtherCanDesign });

            return Api(new { stds = list });
        }

        /// <summary>
        /// Copies access rules either from this query to the named queries, or from a named query
        /// into this one. toQryNames wins when both are given. When neither is given, the call
        /// returns an empty result and changes nothing.
        /// </summary>
        [AuthAttribute("AuthAdmin")]
        public ApiResult CopyQryAuth(int id, string toQryNames, string fromQryName)
        {
            ESQryRepo repo = new ESQryRepo();
            repo.Connect(st);
            cESQry qry = repo.GetOne(id, true, 0);
            if (qry == null)
            {
                EchoError(repo);
            }

            if (!string.IsNullOrEmpty(toQryNames))
            {
                if (!repo.CopyAuth(ref qry, toQryNames))
                {
                    EchoError(repo);
                }
            }
            else if (!string.IsNullOrEmpty(fromQryName))
            {
                if (!repo.CopyAuth(fromQryName, ref qry))
                {
                    EchoError(repo);
                }
            }
            else
            {
                return Api();
            }

            // The ACL is refreshed after the copy and before it is persisted, and the response is
            // built from that refreshed list.
            qry.RefreshAcl();
            if (!repo.UpdateAcl(ref qry))
            {
                EchoError(repo);
            }
            // Name and OwnerId come from the role fields when AuthBy is 0 and from the user fields
            // for any other value.
            var auths = qry.Acl.Select(aci => new { AuthBy = aci.AuthBy, Name = aci.AuthBy == 0 ? aci.RoleName : aci.UserName, DeptScope = aci.DeptScope, DeptIds = aci.DeptIds, DeptNames = aci.DeptNames, R = aci.R, Export = aci.Export, Prt = aci.Prt, AuthId = aci.AuthId, OwnerId = aci.AuthBy == 0 ? aci.RoleId : aci.UserId });
            return Api(new { auths = auths });
        }

        /// <summary>
        /// Resolves the query that belongs to an object id and returns only its query id.
        /// </summary>
        public ApiResult GetQryIdByObjId(int id)
        {
            ESQryRepo repo = new ESQryRepo();
            repo.Connect(st);
            cESQry qry = repo.GetOneByObjId(id, false);
            if (qry == null)
            {
                EchoError(repo);
            }

            return Api(new { id = qry.Id });
        }

        /// <summary>
        /// id 0 means a new, empty query. The response grows with the caller's rights:
        /// non-designers who are not auth admins get only the name, auth admins who are not
        /// designers also get the ACL, and designers get the full design, reminder and designer
        /// data.
        /// </summary>
        [AuthAttribute("AuthAdmin")]
        public ApiResult GetQry(int id = 0)
        {
            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            cESQry qry = id == 0 ? new cESQry() : qryRepo.GetOne(id);
            if (qry == null)
            {
                EchoError(qryRepo);
            }

            // A caller counts as a designer when creating a new query, when listed in the query's
            // design ACL, or when their id is in the global comma-separated DesignAllUserIds list.
            bool isDesigner = id == 0;
            if (qry.DesignAcl.Exists(t => t.DesignerId == st.loginInfo.userId))
            {
                isDesigner = true;
            }
            if (!isDesigner)
            {
                isDesigner = GetDgnGlobalSafe().DesignAllUserIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Contains(this.UserId.ToString());
            }
            if (!isDesigner && !st.loginInfo.isAuthAdmin)
            {
                return Api(new { name = qry.Name });
            }

            var acl = qry.Acl.Select(aci => new { AuthBy = aci.AuthBy, Name = aci.AuthBy == 0 ? aci.RoleName : aci.UserName, DeptScope = aci.DeptScope, DeptIds = aci.DeptIds, DeptNames = aci.DeptNames, R = aci.R, Export = aci.Export, Prt = aci.Prt, AuthId = aci.AuthId, OwnerId = aci.AuthBy == 0 ? aci.RoleId : aci.UserId });
            if (!isDesigner)
            {
                return Api(new { name = qry.Name, acl = acl });
            }

            var dsp = new
            {
                no = qry.No,
                name = qry.Name,
                logoPath = Util.DynamicImgPath(qry.LogoPath),
                id = qry.Id,
                parent = qry.ClassId,
                ds = qry.Ds,
                flds = qry.Flds.Select(f => QryFldParam.FromQryFld(f)),
                subs = qry.SubTabs.Select(t => new { name = t.DtName, label = t.Alias, labelColor = DataFmtParam.ToRgbString(t.LabelColor.ToString()), tableId = t.DtId, isDistinct = t.IsDistinct, flds = t.Flds.Select(f => QryFldParam.FromQryFld(f)) }),
                showByFilter = qry.ShowByFilter,
                mbEnable = qry.MbEnable
            };
            // DesignerIds is a comma-separated id list, and empty entries are dropped. Each
            // designer is flagged if listed and if it is the calling user.
            string[] exists = qry.DesignerIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var users = _GetAllDesigners().Select(t => new { Id = t.Id, Name = t.Name, Exists = exists.Contains(t.Id.ToString()), IsMe = t.Id == this.UserId });
            if (id != 0)
            {
                // Stored message templates use the "<Q{id}.F{fldId}>" field form. Existing queries
                // convert them to the table.field display form before sending. A new query has
                // nothing to convert.
                qry.SmSpec = StdQryDesc2Spec(qry.SmSpec, false, qry);
                qry.ImSpec = StdQryDesc2Spec(qry.ImSpec, false, qry);
                qry.EmailTitle = StdQryDesc2Spec(qry.EmailTitle, false, qry);
                qry.EmailBody = StdQryDesc2Spec(qry.EmailBody, false, qry);
            }
            var rm = new
            {
                AutoRmd = qry.AutoRmd,
                RmdByMail = qry.RmdByMail,
                RmdByIm = qry.RmdByIm,
                RmdBySm = qry.RmdBySm,
                Schedule = new
                {
                    cycle = qry.Schedule.Cycle,
                    cycleNum = qry.Schedule.CycleNum,
                    wks = qry.Schedule.Wks,
                    monthDay = qry.Schedule.MonthDay,
                    timesOneDay = qry.Schedule.TimesOneDay,
                    startTime = qry.Schedule.StartTime,
                    endTime = qry.Schedule.EndTime,
                    interval = qry.Schedule.Interval,
                    valUnit = qry.Schedule.ValUnit,
                    months = qry.Schedule.Months,
                    cycleDesc = (int)qry.Schedule.Cycle > 0 ? qry.Schedule.Description() : "",
                    baseTime = qry.Schedule.BaseTime,
                    customInterval = qry.Schedule.CustomInterval,
                    customUnit = qry.Schedule.CustomUnit
                },
                SmSpec = qry.SmSpec,
                ImSpec = qry.ImSpec,
                Email = qry.EmailTitle,
                EmailBody = qry.EmailBody
            };
            var tmpClasses = MakeTmpClassesForTree(GetTmpClasses());
            List<LinkCondParam> conditions = new List<LinkCondParam>();
            // Join conditions are kept per sub-table as XML, so all of them are merged back into
            // one flat list for the editor.
            foreach (var subQry in qry.SubTabs)
            {
                conditions.AddRange(LinkCondParam.FromXml(subQry.JoinCond));
            }
            return Api(new { name = qry.Name, dsp = dsp, acl = acl, users = users, rm = rm, tmpClasses = tmpClasses, conditions = conditions });
        }

        /// <summary>
        /// Converts a template in both directions. With desc2Spec true, the prefixed resource
        /// labels become {vTmpName}, {vQryRowCnt} and {vQryDataDetail}, and "&lt;table.field&gt;"
        /// becomes "&lt;Q{id}.F{fldId}&gt;". With false, the same replacements run in reverse. For
        /// example, with query id 12, table Orders and field Amount with id 7,
        /// "&lt;Orders.Amount&gt;" and "&lt;Q12.F7&gt;" map to each other. Null or empty input
        /// returns "".
        /// </summary>
        private string StdQryDesc2Spec(string s, bool desc2Spec, cESQry qry)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            string origName, newName;
            string pfix = mRm.GetString("R84123");
            if (desc2Spec)
            {
                s = s.Replace(pfix + "." + Util.GetString(mRm, "R84114", "模板名称"), "{vTmpName}");
                s = s.Replace(pfix + "." + Util.GetString(mRm, "R84690", "数据条数"), "{vQryRowCnt}");
                s = s.Replace(pfix + "." + Util.GetString(mRm, "R84691", "数据详细"), "{vQryDataDetail}");
            }
            else
            {
                s = s.Replace("{vTmpName}", pfix + "." + Util.GetString(mRm, "R84114", "模板名称"));
                s = s.Replace("{vQryRowCnt}", pfix + "." + Util.GetString(mRm, "R84690", "数据条数"));
                s = s.Replace("{vQryDataDetail}", pfix + "." + Util.GetString(mRm, "R84691", "数据详细"));
            }

            foreach (cESQryFld fld in qry.Flds)
            {
                if (desc2Spec)
                {
                    origName = qry.Ds.DtName + "." + fld.FldName;
                    newName = "Q" + qry.Id.ToString() + ".F" + fld.FldId.ToString();
                }
                else
                {
                    origName = "Q" + qry.Id.ToString() + ".F" + fld.FldId.ToString();
                    newName = qry.Ds.DtName + "." + fld.FldName;
                }

                // The angle brackets are added so that only whole field tokens are replaced, not
                // bare text that merely contains the name.
                origName = "<" + origName + ">";
                newName = "<" + newName + ">";
                s = s.Replace(origName, newName);
            }
            return s;
        }

        /// <summary>
        /// Loads the query, or creates one for id 0, and overwrites its main table, fields and
        /// sub-tables from the posted parameters. Each table's fields are looked up in tbls under
        /// "t" plus its table id, so table 5 reads tbls["t5"]. The main table and every sub-table
        /// must have an entry.
        /// </summary>
        private cESQry FillQry(int id, DsParam ds, List<DsParam> subs, List<LinkCondParam> conds, Dictionary<string, QryTabFldsParam> tbls, bool showByFilter = false)
        {
            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            cESQry qry = id == 0 ? new cESQry() : qryRepo.GetOne(id);
            if (qry == null)
            {
                EchoError(qryRepo);
            }

            qry.Ds.DtId = ds.DtId;
            qry.Ds.DtName = ds.DtName;
            qry.Ds.DtFilter = ds.DtFilter;
            qry.Ds.UseIsNull = ds.UseIsNull;
            qry.Ds.IsDistinct = ds.IsDistinct;
            qry.Ds.Alias = ds.Alias;
            qry.ShowByFilter = showByFilter;
            // Fields and grouping are rebuilt from scratch. HasGrp becomes true as soon as any
            // main-table field is marked as a group field.
            qry.Flds.Clear();
            qry.HasGrp = false;
            foreach (var f in tbls["t" + qry.Ds.DtId].Flds)
            {
                qry.AddFld(f.ToQryFld(qry.Ds.DtId, false));
                if (f.IsGrp)
                {
                    qry.HasGrp = true;
                }
            }
            qry.SubTabs.Clear();
            if (subs != null)
            {
                foreach (DsParam ds1 in subs)
                {
                    cESQrySubTab t = new cESQrySubTab();
                    t.DtId = ds1.DtId;
                    t.DtName = ds1.DtName;
                    t.IsDistinct = ds1.IsDistinct;
                    t.Alias = ds1.Alias;
                    t.LabelColor = DataFmtParam.FromRgbString(ds1.LabelColorHtml);
                    // A parsed label colour of 0 is stored as -1.
                    if (t.LabelColor == 0)
                    {
                        t.LabelColor = -1;
                    }
                    if (conds != null)
                    {
                        // A sub-table keeps only the conditions whose left side names the main
                        // table and whose right side names this sub-table. With main table A and
                        // sub-table B, "A.x = B.y" is kept, while "B.y = A.x" and conditions for
                        // other tables are dropped.
                        t.JoinCond = LinkCondParam.ToXml(conds.Where(c => c.Left.StartsWith(qry.Ds.DtName + ".") && c.Right.StartsWith(t.DtName + ".")).ToList());
                    }
                    foreach (var f in tbls["t" + t.DtId].Flds)
                    {
                        t.Flds.Add(f.ToQryFld(t.DtId, true));
                    }
                    qry.AddSubTab(t);
                }
            }

            return qry;
        }

        /// <summary>
        /// Runs an unsaved query built from the posted design, with id 0, and returns one page of
        /// data with link columns appended.
        /// </summary>
        public ApiResult ExecQry(DsParam ds, List<DsParam> subs, List<LinkCondParam> conds, Dictionary<string, QryTabFldsParam> tbls, int page = 1, int size = 20)
        {
            cESQry qry = FillQry(0, ds, subs, conds, tbls);
            qry.RefreshSpec(st);
            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);

            int rowCount = 0;
            string strColumns = "";
            DataTable dt = Util.ToDataTable(qryRepo.GetData(qry, ref rowCount, ref strColumns, size, page, "", "", false), null, "");
            DataTable appendDt = Util.AppendLinks(dt, st, qry.Flds);
            // The repository error is checked after GetData and AppendLinks have both run.
            if (qryRepo.ErrNumber != 0)
            {
                EchoError(qryRepo);
            }

            return Api(new
            {
                width = 100.0 / qry.Flds.Count,
                widthWithBOTI = 75.0 / qry.Flds.Count,
                dp = new
                {
                    page = Util.TruePage(rowCount, page, size),
                    cnt = rowCount,
                    cols = Util.ArrStr2Lab(strColumns.Split(new string[] { "|", "}|{" }, StringSplitOptions.RemoveEmptyEntries)),
                    data = appendDt
                }
            });
        }

        /// <summary>
        /// Fills each main and sub-table field's RealName by matching its field id against the
        /// table definition. A field whose id is not found gets null.
        /// </summary>
        private  void FillRealNameForPreviewQry(cESQry qry)
        {
            ESDBTableRepo repo = new ESDBTableRepo();
            repo.Connect(st);
            var daddy = repo.GetOne(qry.Ds.DtId);

            foreach (var f in qry.Flds)
            {
                f.RealName = daddy.Fields.Where(it => it.Id == f.FldId).Select(it => it.RealName).FirstOrDefault();
            }
            foreach (var dt in qry.SubTabs)
            {
                var sons = repo.GetOne(dt.DtId);
                foreach (var f in dt.Flds)
                {
                    f.RealName = sons.Fields.Where(it => it.Id == f.FldId).Select(it => it.RealName).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Previews an unsaved query in one of three shapes. With isGrp, it returns a tree of group
        /// columns. With a non-zero dtId, it returns a page of that sub-table's rows, filtered by
        /// cond. Otherwise it returns a page of main rows plus table metadata.
        /// </summary>
        public ApiResult PreviewQry(DsParam ds, List<DsParam> subs, List<LinkCondParam> conds, Dictionary<string, QryTabFldsParam> tbls, bool isGrp = false, int dtId = 0, int page = 1, int size = 0, string sort = "", int order = 0, string grp = "", string kw = "", Dictionary<string, string> cond = null)
        {
            cESQry qry = FillQry(0, ds, subs, conds, tbls);

            FillRealNameForPreviewQry(qry);

            qry.RefreshSpec(st);
            // Every main and sub-table field is marked HasBigValue for the preview.
            foreach (var f in qry.Flds)
            {
                f.HasBigValue = true;
            }
            foreach (var sub in qry.SubTabs)
            {
                foreach (var f in sub.Flds)
                {
                    f.HasBigValue = true;
                }
            }

            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            int rowCount = 0;
            string strColumns = "";
            // Conditions are built only for a sub-table request, from that table's configured
            // fields. The main preview passes an empty condition.
            string cond1 = dtId == 0 ? "" : Util.ToQryCond(cond, qry.GetMainTabConfFld(dtId));
            DataTable dt = Util.ToDataTable(qryRepo.GetData(qry, ref rowCount, ref strColumns, size, page, cond1, Util.ToGroupFilter(grp), isGrp, sort, (CESEnum_OrdType)order, Util.ToKeywordFilter(kw), 0, dtId: dtId), null, "");
            if (qryRepo.ErrNumber != 0)
            {
                EchoError(qryRepo);
            }

            if (isGrp)
            {
                // Columns are walked from last to first so that RemoveAt does not shift the
                // columns still to be visited. A column is matched to a field by alias, or by
                // field name when there is no alias, ignoring case. It is renamed "F" plus the
                // field id, so field 7 becomes "F7".
                for (int j = dt.Columns.Count - 1; j >= 0; j--)
                {
                    var fld = qry.Flds.Find(t => string.Equals(!string.IsNullOrEmpty(t.Alias) ? t.Alias : t.FldName, dt.Columns[j].ColumnName, StringComparison.OrdinalIgnoreCase));
                    if (fld == null || !fld.IsGrp)
                    {
                        dt.Columns.RemoveAt(j);
                    }
                    else
                    {
                        dt.Columns[j].ColumnName = "F" + fld.FldId.ToString();
                    }
                }

                var tree = Util.MakeTree(dt);
                return Api(tree);
            }

            if (dtId != 0)
            {
                var subQry = qry.GetSubTabByDtId(dtId);
                DataTable appendDt2 = Util.AppendLinks(dt, st, subQry.Flds);
                return Api(Util.MakeDataPage(appendDt2, page, size, rowCount, strColumns));
            }

            DataTable appendDt = Util.AppendLinks(dt, st, qry.Flds);

            var qryMeta = new
            {
                IsGrp = qry.HasGrp,
                Name = qry.Name,
                Main = new
                {
                    id = qry.Ds.DtId,
                    name = qry.Ds.DtName
                },
                Subs = qry.SubTabs.Select(t => new
                {
                    id = t.DtId,
                    name = t.DtName
                })
            };
            return Api(Util.Mixin(Util.MakeDataPage(appendDt, page, size, rowCount, strColumns), qryMeta));
        }

        /// <summary>
        /// Saves a query built by FillQry after setting its header fields. The name check must pass
        /// before saving, and the new id is returned.
        /// </summary>
        public ApiResult SaveQry(int id, string no, string name, int parent, DsParam ds, List<DsParam> subs, List<LinkCondParam> conds, Dictionary<string, QryTabFldsParam> tbls, string logoPath, bool showByFilter, bool mbEnable)
        {
            cESQry qry = FillQry(id, ds, subs, conds, tbls, showByFilter);
            qry.No = no;
            qry.Name = name;
            qry.ClassId = parent;
            qry.MbEnable = mbEnable;
            if (!string.IsNullOrEmpty(logoPath))
            {
                // Paths already under "imgs/dynamic/" leave LogoPath unchanged. Other paths are
                // mapped to a server path from the site root.
                if (!logoPath.StartsWith("imgs/dynamic/"))
                {
                    qry.LogoPath = !string.IsNullOrEmpty(logoPath) ? Util.MapPath("~/" + logoPath) : "";
                }
            }

            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            string errMsg = "";
            if (!qryRepo.CheckUnique(qry, ref errMsg))
            {
                EchoError(-1, errMsg);
            }

            // A new query is owned by its creator, who becomes its only designer.
            if (id == 0)
            {
                qry.DesignerIds = this.UserId.ToString();
                qry.DesignerNames = st.loginInfo.userName;
            }
            if (!qryRepo.Save(ref qry))
            {
                EchoError(qryRepo);
            }

            return Api(new
            {
                id = qry.Id
            });
        }

        /// <summary>
        /// Returns a page of log entries filtered by the query id, which is passed as the rtIds
        /// filter.
        /// </summary>
        public ApiResult GetQryLog(string qryId, int page = 1, int size = 0, string sort = "", int order = 0)
        {
            ESLogRepo repo = new ESLogRepo();
            repo.Connect(st);
            CESType_FilterLog filter = new CESType_FilterLog();
            filter.rtIds = qryId;
            int rc = 0;
            CLDBCommon.IESRecordset rs = repo.GetAll(filter, ref rc, size, page, sort, (CESEnum_OrdType)order);
            if (rs == null)
            {
                EchoError(repo);
            }

            return Api(Util.MakeDataPage(Util.ToDataTable(rs, null, ""), page, size, rc, new List<string>() { "AppName", "RtName" }));
        }

        /// <summary>
        /// Replaces the whole ACL with the posted list, so a null or empty list clears all access.
        /// AuthBy 0 fills the role id and 1 fills the user id, and any other value leaves both at
        /// 0.
        /// </summary>
        [AuthAttribute("AuthAdmin")]
        public ApiResult SaveQryAuth(int id, List<QryAuthModel> auths)
        {
            ESQryRepo qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            cESQry qry = qryRepo.GetOne(id, true, 0);
            if (qry == null)
            {
                EchoError(qryRepo);
            }

            qry.Acl.Clear();
            if (auths != null)
            {
                foreach (var role in auths)
                {
                    cBOAci aci = new cBOAci();
                    aci.AuthBy = role.AuthBy;
                    aci.RoleId = role.AuthBy == 0 ? role.Id : 0;
                    aci.RoleName = role.AuthBy == 0 ? qry.Name : "";
                    aci.UserId = role.AuthBy == 1 ? role.Id : 0;
                    aci.UserName = role.AuthBy == 1 ? qry.Name : "";
                    // Department scope is 1 when department ids are given and 0 otherwise. Read
                    // access is granted on every entry.
                    aci.DeptScope = string.IsNullOrEmpty(role.DeptIds) ? 0 : 1;
                    aci.DeptIds = role.DeptIds;
                    aci.DeptNames = role.DeptNames;
                    aci.R = true;
                    aci.Prt = role.Prt;
                    aci.Export = role.Export;
                    qry.Acl.Add(aci);
                }
            }

            if (!qryRepo.UpdateAcl(ref qry))
            {
                EchoError(qryRepo);
            }

            return Api();
        }
    }
}
