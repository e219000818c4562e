/*
 * Serves the mobile designer's API calls. They save global and login styles, list form and query
 * functions grouped by class with recently viewed ones first, edit KPI charts, and move layouts
 * between storage and the front end. Read paths (GetFormLayout, GetQryLayout, PreviewForm,
 * PreviewQry) load function info, tables or query, and scenarios, then turn stored ranges into
 * Layout parts through MbRanges2LayoutParts, MbRange2LayoutPart and MbRangItem2PartItem. Save
 * paths (SaveFormLayout, SaveQryLayout) reverse that through Part2MbRange inside one transaction
 * that every repository joins through JoinTrans. Unsaved KPI and list edits are held in WebCache
 * under keys built from st.db and an id, so designer previews can read them before they reach the
 * database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using ESWebCore = EsWeb.Utility.ESWebCore;

namespace EsWeb.Controllers
{
    /// <summary>
    /// The Admin,Designer role list sits on the class-level attribute, so it covers every action
    /// below, including the preview actions.
    /// </summary>
    [MobileDgn(new string[] { }, Roles = "Admin,Designer")]
    public class MbFuncController : MbFormBaseController
    {
        // Maps the chart kinds stored in a template's chart XML onto the five family names the
        // client draws. GetChartList uses "bar" for any kind missing from this table. The table is
        // static and is only read, so all requests share one instance.
        private static Dictionary<ESWebCore.XlChartType, string> ChartTypeDic = new Dictionary<ESWebCore.XlChartType, string>()
        {
            { ESWebCore.XlChartType.xlColumnClustered, "bar" },
            { ESWebCore.XlChartType.xlColumnStacked100, "bar" },
            { ESWebCore.XlChartType.xl3DColumnClustered, "bar" },
            { ESWebCore.XlChartType.xl3DColumnStacked, "bar" },
            { ESWebCore.XlChartType.xl3DColumnStacked100, "bar" },
            { ESWebCore.XlChartType.xl3DColumn, "bar" },
            { ESWebCore.XlChartType.xlCylinderColClustered, "bar" },
            { ESWebCore.XlChartType.xlCylinderColStacked, "bar" },
            { ESWebCore.XlChartType.xlLine, "line" },
            { ESWebCore.XlChartType.xlLineStacked, "line" },
            { ESWebCore.XlChartType.xlLineStacked100, "line" },
            { ESWebCore.XlChartType.xlLineMarkers, "line" },
            { ESWebCore.XlChartType.xlLineMarkersStacked, "line" },
            { ESWebCore.XlChartType.xlLIneMarkersStacked100, "line" },
            { ESWebCore.XlChartType.xl3DLine, "line" },
            { ESWebCore.XlChartType.xlPie, "pie" },
            { ESWebCore.XlChartType.xl3Dpie, "pie" },
            { ESWebCore.XlChartType.xlPieOfPie, "pie" },
            { ESWebCore.XlChartType.xlPieExploded, "pie" },
            { ESWebCore.XlChartType.xl3DPieExploded, "pie" },
            { ESWebCore.XlChartType.xlBarOfPie, "pie" },
            { ESWebCore.XlChartType.xlArea, "area" },
            { ESWebCore.XlChartType.xlAreaStacked, "area" },
            { ESWebCore.XlChartType.xlAreaStacked100, "area" },
            { ESWebCore.XlChartType.xl3DArea, "area" },
            { ESWebCore.XlChartType.xl3DAreaStacked, "area" },
            { ESWebCore.XlChartType.xl3DAreaStacked100, "area" },
            { ESWebCore.XlChartType.xlXYScatter, "scatter" },
            { ESWebCore.XlChartType.xlXYScatterLines, "scatter" },
            { ESWebCore.XlChartType.xlXYScatterLinesNoMarkers, "scatter" },
            { ESWebCore.XlChartType.xlXYScatterSmooth, "scatter" },
            { ESWebCore.XlChartType.xlXYScatterSmoothNoMarkers, "scatter" },
        };

        // The type argument picks which group of settings is taken from the request. 0 sets theme
        // and background colors and FuncOrg and merges the header, footer, func, desk and app
        // sections of style. 1 sets scenario layout, label span and required-color and merges the
        // form sections. 2 sets barcode search, work-item prompt, the scan and doingInTodo flags
        // and visitor. Any other value saves the setting unchanged. loginTitle is used only when
        // no setting exists yet.
        public ApiResult SaveGlobalStyle(int type, string style, string loginTitle, bool scan = false, bool visitor = false, bool doingInTodo=false)
        {
            // One settings record is loaded and updated in place, and the same repository saves it
            // at the end.
            MbSettingRepository MbSettingRepo = new MbSettingRepository();
            MbSettingRepo.Connect(st);
            MbSetting MbSetting = MbSettingRepo.GetMbSetting();
            // A first save creates the record with only LoginTitle filled. Every other field keeps
            // its default until one of the branches below sets it.
            if (MbSetting == null)
            {
                MbSetting = new MbSetting()
                {
                    LoginTitle = loginTitle
                };
            }

            if (type == 0)
            {
                // Both colors are copied raw from the request, so a missing field overwrites the
                // stored color with whatever the request indexer returns.
                MbSetting.ThemeColor = Request["themeColor"];
                MbSetting.BgColor = Request["bgColor"];
                var JSon_0 = "";
                JObject JsonObj = null;
                // A stored Style that is empty or fails to parse leaves JsonObj null, and the
                // empty catch swallows the parse error. The code below then starts from a new
                // object, so unparseable old style content is dropped on this save.
                try
                {
                    JSon_0 = !string.IsNullOrEmpty(MbSetting.Style) ? MbSetting.Style : "";
                    JsonObj = !string.IsNullOrEmpty(JSon_0) ? ConvertHelper.ToJsonObj<JObject>(JSon_0) : null;

                }
                catch
                { }

                if (JsonObj == null)
                {
                    JsonObj = new JObject();
                }
                // FuncOrg is written into the stored JSON before the merge so that the merge below
                // works on the updated document.
                JsonObj["FuncOrg"] = ConvertHelper.ToInt32(Request["FuncOrg"]);
                MbSetting.Style =ConvertHelper.ToJson(JsonObj);
                // MergeJson receives the posted style together with the list of section keys. Only
                // those sections of the posted style take part, and other keys already in Style
                // are passed through as the stored JSON.
                MbSetting.Style = Util.MergeJson(MbSetting.Style, style, new string[] { "header", "footer", "func", "desk", "app" });
            }
            else if (type == 1)
            {
                // The integer is cast straight to the enum, so any number the client posts is
                // stored even if no enum member has that value.
                MbSetting.ScenarioLayout = (Enum_ScenarioLayout)ConvertHelper.ToInt32(Request["scenarioLayout"]);
                MbSetting.LabelSpan = ConvertHelper.ToInt32(Request["labelSpan"]);
                MbSetting.RequireColor = Request["requireColor"];
                // Same merge as in type 0, but limited to the form field and form part sections.
                // Header, footer and the other page sections stay as stored.
                MbSetting.Style= Util.MergeJson(MbSetting.Style, style, new string[] { "form.fld", "form.fld.title", "form.part.title", "form.fld.nonEditable" });
            }
            else if (type == 2)
            {
                // Type 2 never calls MergeJson, so the style argument is ignored on this path.
                MbSetting.BarcodeSearchForm = ConvertHelper.ToBoolean(Request["barcodeSearchForm"]);
                MbSetting.WorkItemPrompt = Request["workItemPrompt"];
                var JSon_0 = "";
                JObject JsonObj = null;
                try
                {
                    // Same parse-or-start-fresh pattern as in type 0. Only the scan and
                    // doingInTodo keys are written, and the rest of the stored JSON is kept as
                    // parsed.
                    JSon_0 = !string.IsNullOrEmpty(MbSetting.Style) ? MbSetting.Style : "";
                    JsonObj = !string.IsNullOrEmpty(JSon_0) ? ConvertHelper.ToJsonObj<JObject>(JSon_0) : null;

                }
                catch
                { }

                if (JsonObj == null)
                {
                    JsonObj = new JObject();
                }
                // These two flags live inside the Style JSON, not in their own columns, so readers
                // must parse Style to get them.
                JsonObj["scan"] = scan;
                JsonObj["doingInTodo"] = doingInTodo;
                MbSetting.Style =ConvertHelper.ToJson(JsonObj);
                // Visitor is the only setting in this branch with a cache to clear, so
                // ClrVisitorCache is called right after it changes.
                MbSetting.Visitor = visitor;
                ClrVisitorCache();
            }

            // A failed save is passed to EchoError with the repository, which carries the error
            // details. A successful save returns an empty Api result.
            if (!MbSettingRepo.Save(MbSetting))
            {
                EchoError(MbSettingRepo);
            }

            return Api();
        }

        // Updates the login-page part of the settings record from request fields. Only the "title"
        // section of the posted style is merged into Style.
        public ApiResult SaveLoginConfig(string style)
        {
            MbSettingRepository MbSettingRepo = new MbSettingRepository();
            MbSettingRepo.Connect(st);
            // If no settings record exists yet, a blank one is created here, and LoginTitle is
            // filled from the request a few lines below.
            MbSetting MbSetting = MbSettingRepo.GetMbSetting();
            if (MbSetting == null)
            {
                MbSetting = new MbSetting();
            }

            MbSetting.LoginTitle = Request["loginTitle"];
            // ConvertHelper.ToInt32 turns the posted ratio and font size into integers, so
            // non-numeric text does not reach the record as text.
            MbSetting.LoginHeightRatio = ConvertHelper.ToInt32(Request["loginHeightRatio"]);
            MbSetting.LoginBgColor = Request["loginBgColor"];
            MbSetting.LoginFontColor = Request["loginFontColor"];
            // The background image has three accepted forms. Empty clears it. A value starting
            // with "http" is made relative to this host. A value starting with "chart/" is stored
            // as it is. Any other non-empty value leaves the stored image unchanged.
            var loginBgImage = Request["loginBgImg"];
            if (string.IsNullOrEmpty(loginBgImage))
            {
                MbSetting.LoginBgImg = "";
            }
            else
            {
                if (loginBgImage.StartsWith("http"))
                {
                    MbSetting.LoginBgImg = loginBgImage;
                    MbSetting.LoginBgImg = MbSetting.LoginBgImg.Replace(GetHostUrl().TrimEnd('/') + "/", "");
                }
                else if (loginBgImage.StartsWith("chart/"))
                {
                    MbSetting.LoginBgImg = loginBgImage;
                }
            }

            MbSetting.LoginFont = Request["loginFont"];
            MbSetting.LoginFontSize = ConvertHelper.ToInt32(Request["loginFontSize"]);
            // Only the "title" key is passed to MergeJson, so the other style sections stored by
            // SaveGlobalStyle are left to the merge untouched.
            MbSetting.Style= Util.MergeJson(MbSetting.Style, style, new string[] { "title" });
            if (!MbSettingRepo.Save(MbSetting))
            {
                EchoError(MbSettingRepo);
            }

            return Api();
        }

        // Builds the flat list of mobile functions the designer shows. Every table, and every form
        // listed by GetIfMakeWeb, becomes an MbFuncInfo. Existing records are refreshed and
        // missing ones are built in memory but not saved. Items are grouped by top-level class,
        // ClassId 0 items come after them, and recently viewed functions are copied to the front.
        public ApiResult GetFuncs()
        {
            CESEnum_objType[] tempTypes = { CESEnum_objType.form, CESEnum_objType.table };
            // The filter takes object types as text: the numeric values of form and table joined
            // by a comma.
            string objTypes = string.Join(",", tempTypes.Select(t => ((int)t).ToString()));
            var UserId = st.loginInfo.userId;
            // Users listed in AclRule.DesignAllUserIds get user id 0 in the filter instead of
            // their own login id.
            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                UserId = 0;
            }
            var AllBOs = new cBORepo();
            AllBOs.Connect(st);
            var oFilterObj = new CESType_FilterObj
            {
                OpType = -1,
                ObjTypes = objTypes,
                UserId = UserId,
                rtClassId = 0
            };

            var bos = AllBOs.GetAllForDesigner(oFilterObj);
            if (bos == null)
            {
                EchoError(AllBOs);
            }

            // FillQryId2RtId runs on the business objects before any RtId is read below, because
            // RtId is the key used to match function records and the GetIfMakeWeb set.
            FillQryId2RtId(bos);

            #region 获取分组

            var tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            var allClasss = tmpClassRepo.GetAll();
            if (tmpClassRepo.ErrNumber != 0)
            {
                EchoError(tmpClassRepo);
            }

            // Top-level classes are the ones with SuperId 0. Grouping below compares only against
            // these, so deeper classes never become group names.
            var PClasss = allClasss.Where(o => o.SuperId == 0);

            #endregion

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var oMbFuncInfos = funcInfoRepo.GetList();
            if (funcInfoRepo.ErrNumber != 0)
            {
                EchoError(funcInfoRepo);
            }

            var notUseMbFuncInfos = new List<MbFuncInfo>();

            var MC = new cTmpRepo();
            MC.Connect(st);
            var dictIfMakeWeb = MC.GetIfMakeWeb();

            // Tables are always listed, while forms appear only when their RtId is in the
            // GetIfMakeWeb collection. Existing function records whose business object is filtered
            // out here are not returned at all.
            foreach (var bo in bos.Where(o => o.ObjType == CESEnum_objType.table || dictIfMakeWeb.Contains(o.RtId)).ToList())
            {
                // The stored record is found by LinkId equal to the object's RtId. When none
                // exists, a disabled record with DirectFill set is built and returned without
                // being saved.
                var mst = oMbFuncInfos.FirstOrDefault(o => o.LinkId == bo.RtId);
                if (mst == null)
                {
                    var extJsonP = new IconColorProp();
                    extJsonP.useThemeColor = true;

                    var extPStr = ConvertHelper.ToJson(extJsonP);

                    // A table without a logo gets the icon name "FileSearchTwo" wrapped in
                    // IconProp JSON. Forms, and tables with a logo, keep only the color part with
                    // useThemeColor set.
                    if (bo.ObjType == CESEnum_objType.table)
                    {
                        if (string.IsNullOrWhiteSpace(bo.LogoPath))
                        {
                            extJsonP = new IconColorProp();
                            extJsonP.useThemeColor = true;
                            extPStr = ConvertHelper.ToJson(new IconProp()
                            {
                                icon = "FileSearchTwo",
                                iconProp = extJsonP
                            });
                        }
                    }

                    mst = new MbFuncInfo
                    {
                        DirectFill = true,
                        IsOuterLink = false,
                        LinkUserId = 0,
                        LinkId = bo.RtId,
                        FuncName = bo.Name,
                        FuncNo = bo.Name,
                        ClassId = bo.ClassId,
                        ClassName = bo.ClassName,
                        Path = bo.ClassPath,
                        Enable = false,
                        LinkType = bo.ObjType == CESEnum_objType.table ? (int)MbFuncLinkType.AskSheet : (int)MbFuncLinkType.Form,
                        Icon = bo.LogoPath,
                        IconProp = extPStr,
                        LinkName = bo.Name
                    };
                    // When a logo path exists, the file on disk is renamed to add ".png" unless
                    // that .png already exists, and Icon then points at the .png path. For
                    // "…/logo" this moves the file to "…/logo.png". Listing functions therefore
                    // changes files on the server.
                    if (!string.IsNullOrWhiteSpace(mst.Icon))
                    {
                        if (!System.IO.File.Exists(mst.Icon + ".png"))
                        {
                            System.IO.File.Move(mst.Icon, mst.Icon + ".png");
                        }

                        mst.Icon = mst.Icon + ".png";
                    }
                }
                else
                {

                    // Existing records take their class and path from the current business object,
                    // so moving a template to another class shows up here without a separate save.
                    mst.Path = bo.ClassPath;
                    mst.ClassId = bo.ClassId;
                    mst.ClassName = bo.ClassName;
                    // If IconProp holds an icon name, that name replaces Icon. IconProp is then
                    // rewritten to hold only the inner color properties, so the returned IconProp
                    // has a different shape from the stored JSON.
                    IconProp extJson = string.IsNullOrWhiteSpace(mst.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(mst.IconProp);
                    mst.Icon = extJson == null ? mst.Icon : extJson.icon;
                    mst.IconProp = ConvertHelper.ToJson(extJson == null ? new IconColorProp() { useThemeColor = true } : extJson.iconProp);
                }
                // Every candidate, whether newly built or already stored, collects here before
                // grouping.
                notUseMbFuncInfos.Add(mst);
            }

            #region 分组节点

            var outOfGrpMbFuncInfo = new List<MbFuncInfo>();
            // An item joins a group when the first segment of its Path equals the top-level class
            // id. Path ".12.34." is trimmed to "12.34", and its first segment "12" matches class
            // 12. Items with a nonzero ClassId whose first segment matches no top-level class are
            // never added to the output.
            foreach (var p in PClasss)
            {
                foreach (var f in notUseMbFuncInfos.Where(o => o.ClassId != 0).ToList())
                {
                    var tClassId = f.Path.Trim('.').Split('.')[0];
                    if (tClassId == p.ClassId.ToString())
                    {
                        f.Grp = p.ClassName;
                        // Icons stored as server paths under a chart directory are turned into
                        // URLs for the client. Other icon values are left as they are.
                        if (!string.IsNullOrWhiteSpace(f.Icon) && f.Icon.Contains(Path.DirectorySeparatorChar + "chart" + Path.DirectorySeparatorChar))
                        {
                            f.Icon = ServerFilePathToUrl(f.Icon, false);
                        }
                        // A blank IconProp is filled with the icon and useThemeColor, so the
                        // client always finds an IconProp for grouped items.
                        f.IconProp = string.IsNullOrWhiteSpace(f.IconProp) ? ConvertHelper.ToJson(new IconProp()
                        {
                            icon = f.Icon,
                            iconProp = new IconColorProp()
                            {
                                useThemeColor = true
                            }
                        }) : f.IconProp;

                        outOfGrpMbFuncInfo.Add(f);
                    }
                }
            }

            // Items without a class follow all grouped items. Their class name and group are
            // forced empty, and their icons get the same URL and IconProp handling.
            foreach (var f in notUseMbFuncInfos.Where(o => o.ClassId == 0).ToList())
            {
                f.ClassId = 0;
                f.ClassName = "";
                f.Grp = "";
                if (!string.IsNullOrWhiteSpace(f.Icon) && f.Icon.Contains(Path.DirectorySeparatorChar + "chart" + Path.DirectorySeparatorChar))
                {
                    f.Icon = ServerFilePathToUrl(f.Icon, false);
                }
                f.IconProp = string.IsNullOrWhiteSpace(f.IconProp) ? ConvertHelper.ToJson(new IconProp()
                {
                    icon = f.Icon,
                    iconProp = new IconColorProp()
                    {
                        useThemeColor = true
                    }
                }) : f.IconProp;

                outOfGrpMbFuncInfo.Add(f);
            }

            #endregion

            #region 获取最近使用

            var M = new cESM();
            M.Connect(this.thisConn.m_stateForBradeTix);

            // GetURecent returns a comma-separated list of link ids, the same list that
            // GetFormLayout and GetQryLayout add to through SaveURecent.
            var str = M.GetURecent(this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.viewcfg);
            if (!string.IsNullOrEmpty(str))
            {
                var index = 0;
                // Each recent id that matches a listed function is cloned and inserted at the
                // front, in list order. For "a,x,b" where x is not listed, the clones of a and b
                // land at positions 0 and 1, and x does not use up a position.
                foreach (var linkId in str.Split(','))
                {
                    var mbFuncInfoOne = notUseMbFuncInfos.FirstOrDefault(o => o.LinkId == linkId);
                    if (mbFuncInfoOne != null)
                    {
                        // The clone is marked with ClassId -1 and Path ".-1.". Cloning keeps the
                        // original in its normal group unchanged while the copy appears in the
                        // recent section.
                        var mbFuncInfoRecentOne = Util.Clone(mbFuncInfoOne);
                        mbFuncInfoRecentOne.ClassId = -1;
                        mbFuncInfoRecentOne.ClassName = "";
                        mbFuncInfoRecentOne.Grp = "";
                        mbFuncInfoRecentOne.Path = ".-1.";

                        outOfGrpMbFuncInfo.Insert(index, mbFuncInfoRecentOne);
                        index++;
                    }
                }
            }

            #endregion

            return Api(outOfGrpMbFuncInfo);
        }

        // Turns a stored KPI into the shape the chart editor reads. Items with ItemType 2 are
        // returned as targets and carry group-by expressions. Items with ItemType 1 are returned
        // as analysisItems and carry aggregate expressions. SaveKpi writes post.grpFlds as
        // ItemType 2 and post.targets as ItemType 1, so each list comes back under the other
        // list's name.
        private object LoadKpi(MbKpi kpi)
        {
            if (kpi.IsStdQry)
            {
                ESQryRepo ESqryRepo = new ESQryRepo();
                ESqryRepo.Connect(st);
                var qryObj = ESqryRepo.GetOne(int.Parse(kpi.RtId), true);
            }
            #region 分析项

            var targets = new List<object>();
            // Group-by items with no FullName are skipped. The rest must have FullName in
            // "table.field" form, because info[0] and info[1] are read without a length check.
            foreach (var item in kpi.Items.Where(o => o.ItemType == 2).ToArray())
            {
                if (string.IsNullOrEmpty(item.FullName))
                {
                    continue;
                }

                var info = item.FullName.Split('.');
                string fldStr = "";
                // GrpType is looked up in GrpDicStr. An unknown value gives "", which leaves
                // funcCalFld empty and grp empty.
                var grpTypeStr = MbKpiRepository.GrpDicStr.ContainsKey(item.GrpType) ? MbKpiRepository.GrpDicStr[item.GrpType] : "";
                switch (grpTypeStr)
                {
                    // These cases build SQL date-bucket expressions. With FullName "T.D" and the
                    // date 2021-02-03, "y" gives 2021, "m" gives year*100+month = 202102, and "d"
                    // uses convert style 23, giving "2021-02-03".
                    case "y":
                        fldStr = $"year({item.FullName})";
                        break;
                    case "m":
                        fldStr = $"year({item.FullName})*100+month({item.FullName})";
                        break;
                    case "d":
                        fldStr = $"convert(varchar(100), {item.FullName},23)";
                        break;
                }

                targets.Add(new
                {
                    name = (MbKpiRepository.GrpDicStrCh.ContainsKey(item.GrpType)
                               ? MbKpiRepository.GrpDicStrCh[item.GrpType] + " - "
                               : "") + item.FullName,
                    //分组可以用函数转换, 将 2021-02-03 转换为月份 到月份的话， 需要再扣掉日期，
                    //才能分组， 否则将只返回一条记录， 所以使用数据库中的时间函数进行分组较好。
                    dtName = info[0],
                    fldName = info[1],
                    fullName = item.FullName,
                    funcCalFld = fldStr,
                    fldId = item.DtId + "." + item.FldId,
                    grp = grpTypeStr == "" ? "" : grpTypeStr,
                    grpType = item.GrpType,
                    ordType = item.OrdType,
                    baseType = item.BaseType
                });
            }

            var analysisItems = new List<object>();
            // Aggregate items are ordered by OrdNum, which SaveKpi numbers from 1 across both item
            // kinds.
            foreach (var item in kpi.Items.Where(o => o.ItemType == 1).OrderBy(o => o.OrdNum))
            {
                var temp = item.FullName.Split('.');
                // opStr is the SQL function name for StaticType. An unknown StaticType gives "",
                // and then funcCalFld is "" too.
                string opStr = MbKpiRepository.OpDicStr.ContainsKey(item.StaticType)
                                   ? MbKpiRepository.OpDicStr[item.StaticType]
                                   : "";

                var opStrCh = MbKpiRepository.OpDicStrCh.ContainsKey(item.StaticType)
                                  ? MbKpiRepository.OpDicStrCh[item.StaticType]
                                  : "";
                // StaticType 19 is handled apart from the others: its name is the bare label, and
                // its field becomes "*". For other types, if OpDicStr gives "sum" and FullName is
                // "T.Amt", funcCalFld is "sum(T.Amt)" and the name is the label followed by
                // "(T.Amt)".
                if (item.StaticType != 19)
                {
                    opStrCh = opStrCh + "(" + item.FullName + ")";
                }
                analysisItems.Add(new
                {
                    name = opStrCh,
                    dtName = temp[0],
                    fldName = (temp.Length > 1 ? temp[1] : ""),
                    fullName = item.StaticType == 19 ? "*" : item.FullName,
                    funcType = MbKpiRepository.OpDicStr.ContainsKey(item.StaticType)
                                   ? MbKpiRepository.OpDicStr[item.StaticType]
                                   : "",
                    funcCalFld = opStr == ""
                                     ? ""
                                     : opStr + "(" + (item.StaticType == 19 ? "*" : item.FullName) +
                                       ")",
                    fldId = item.DtId + "." + item.FldId,
                    ordType = item.OrdType,
                    baseType = item.BaseType
                });
            }

            #endregion
            // The chart icon and its properties come from the IconProp JSON. When IconProp is
            // blank, both are returned as empty strings.
            IconProp jsonObj = string.IsNullOrWhiteSpace(kpi.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(kpi.IconProp);
            return new
            {
                chartType = kpi.ChartType,
                chartIcon = jsonObj == null ? "" : jsonObj.icon,
                chartIconProp = jsonObj == null ? "" : ConvertHelper.ToJson(jsonObj.iconProp),
                id = kpi.KPId,
                title = kpi.Title,
                rtId = kpi.RtId,
                rtName = kpi.RtName,
                targets = targets,
                analysisItems = analysisItems,
                dataScope = kpi.DataScope,
                filterDesc = kpi.FilterDesc,
                filterSpec = kpi.FilterSpec,
                dts = kpi.Dts,
                joinCond = EsWeb.Models.LinkCondParam.FromXml(kpi.JoinCond),
            };
        }

        // Returns every KPI for the rtId request field, each shaped by LoadKpi.
        public ApiResult GetAllKpi()
        {
            var rtId = Request["rtId"];

            var kpiRepo = new MbKpiRepository(st);
            var kpis = kpiRepo.GetAll(rtId);

            var arr = new List<object>();

            foreach (var kpi in kpis)
            {
                arr.Add(LoadKpi(kpi));
            }
            return Api(arr);
        }

        // Drops the cached copy left by SaveKpi before reading from the repository. Any unsaved
        // designer edits held in the cache are thrown away and the stored version is returned.
        public ApiResult ReloadKpi()
        {
            int KPId = ConvertHelper.ToInt32(Request["kPId"]);
            // The cache key is "MbKpi-", then st.db, "-" and the KPI id, the same format SaveKpi
            // and GetKpi use.
            WebCache.Remove<MbKpi>("MbKpi-" + st.db + "-" + KPId);
            var kpiRepo = new MbKpiRepository(st);
            var kpi = kpiRepo.GetOne(KPId);
            return Api(LoadKpi(kpi));
        }

        // Produces chart data for one KPI. In designer mode (dgn not 0) the cached, possibly
        // unsaved KPI from SaveKpi is used when present. With dgn 0, or on a cache miss, the
        // stored KPI is read.
        public ApiResult GetKpi(int kPId)
        {
            int dgn = ConvertHelper.ToInt32(Request["dgn"]);
            var kpiRepo = new MbKpiRepository(st);
            var kpi = WebCache.Get<MbKpi>("MbKpi-" + st.db + "-" + kPId);
            if (dgn == 0 || kpi == null)
            {
                kpi = kpiRepo.GetOne(kPId);
            }

            // Data is queried only when the KPI has a Spec. Otherwise InitEChartData gets a null
            // table.
            var dataTable = string.IsNullOrWhiteSpace(kpi.Spec) ? null : kpiRepo.GetData(kpi).ToDataTable();
            var option = kpiRepo.InitEChartData(kpi, dataTable);

            // Data and Series arrive as JSON strings and are parsed back into objects, so they
            // serialize as nested JSON instead of quoted strings.
            return Api(new
            {
                data = ConvertHelper.ToJsonObj<object>(option.Data),
                series = ConvertHelper.ToJsonObj<object>(option.Series),
                asixName = option.AsixName
            });
        }

        // Rebuilds a KPI from the posted editor state. With saveToDb 1 it is saved. Otherwise only
        // its Spec is computed in memory. Either way the result is cached so GetKpi can preview
        // it.
        public ApiResult SaveKpi()
        {
            int savetoDb = ConvertHelper.ToInt32(Request["saveToDb"]);
            var post = ConvertHelper.ToJsonObj<PostKpi>(Request["PostStr"]);

            #region 读取

            var kpiRepo = new MbKpiRepository(st);
            var kpi = new MbKpi();
            kpi.Items = new List<MbKpiItem>();
            // A positive post.id loads the existing KPI so fields the editor does not post keep
            // their stored values. Otherwise a fresh KPI with an empty item list is used.
            if (post.id > 0)
            {
                kpi = kpiRepo.GetOne(post.id);
            }

            kpi.KPId = post.id;
            kpi.ChartType = post.chart;
            kpi.DataScope = post.dataScope;
            kpi.FilterDesc = post.filterDesc;
            kpi.FilterSpec = post.filterSpec;
            kpi.RtId = post.rtId;
            kpi.Title = post.name;
            kpi.DataScope = post.dataScope;
            kpi.Dts = post.dts;
            kpi.JoinCond = EsWeb.Models.LinkCondParam.ToXml(post.joinCond);

            #endregion

            #region 分析对象

            // All items are replaced. ordNum runs on from the targets into the group fields, so
            // two targets and one group field get OrdNum 1, 2 and 3.
            kpi.Items.Clear();
            int ordNum = 1;

            if (kpi.IsStdQry)
            {
                var QryRepo = new ESQryRepo();
                QryRepo.Connect(st);
                var qryObj = QryRepo.GetOne(int.Parse(post.rtId), true);
            }
            else
            {
                //自定义表格
                var tableRepo = new ESRtTableRepo();
                tableRepo.Connect(st);
                var newRts = tableRepo.GetAll(post.rtId);
            }

            foreach (var t in post.targets)
            {
                var fldId = 0;
                // The field id is the part after the dot in fldLongId, so "5.37" gives 37. A
                // target without a table name, without a field name, or with "*" has FldId 0 and
                // is forced to the "recCount" operation.
                if (!string.IsNullOrWhiteSpace(t.dtName) && !string.IsNullOrWhiteSpace(t.fullName) && t.fullName != "*")
                {
                    fldId = int.Parse(t.fldLongId.Split('.')[1]);
                }
                else
                {
                    t.op = "recCount";
                }
                kpi.Items.Add(new MbKpiItem()
                {
                    KPId = 0,
                    FldId = fldId,
                    ItemType = 1,
                    StaticType = MbKpiRepository.OpDicInt.ContainsKey(t.op)
                                 ? MbKpiRepository.OpDicInt[t.op]
                                 : 0,
                    GrpType = 0,
                    ItemId = 0,
                    OrdNum = ordNum,
                    FullName = t.fullName,
                    OrdType = (CESEnum_OrdType)t.ordType
                });
                ordNum++;
            }

            foreach (var g in post.grpFlds)
            {
                var fldId = 0;
                // Group fields use the same fldLongId parsing. Those without a usable field keep
                // FldId 0 but are not given an operation.
                if (!string.IsNullOrWhiteSpace(g.dtName) && !string.IsNullOrWhiteSpace(g.fullName) && g.fullName != "*")
                {
                    fldId = int.Parse(g.fldLongId.Split('.')[1]);
                }
                kpi.Items.Add(new MbKpiItem()
                {
                    KPId = 0,
                    FldId = fldId,
                    ItemType = 2,
                    StaticType = 0,
                    GrpType = MbKpiRepository.GrpDicInt.ContainsKey(g.tmCycle)
                              ? MbKpiRepository.GrpDicInt[g.tmCycle]
                              : 0,
                    ItemId = 0,
                    OrdNum = ordNum,
                    FullName = g.fullName,
                    OrdType = (CESEnum_OrdType)g.ordType
                });

                ordNum++;
            }


            #endregion

            #region 保存
            // Save takes the KPI by ref, so any id it assigns is in kpi.KPId before the cache key
            // is built. The unsaved path keeps the posted id, so a new, unsaved KPI is cached
            // under id 0.
            if (savetoDb == 1)
            {
                if (!kpiRepo.Save(ref kpi, false))
                {
                    EchoError(kpiRepo);
                }
            }
            else
            {
                kpi.GetSpec_(st);
            }

            // The five-minute entry is what GetKpi reads in designer mode and what ReloadKpi
            // removes.
            WebCache.Set("MbKpi-" + st.db + "-" + kpi.KPId, kpi, minutes: 5);

            #endregion

            // The returned id lets the client ask GetKpi or ReloadKpi for this KPI.
            return Api(new { id = kpi.KPId });
        }

        // Loads the KPI by the KPId request field, then passes the loaded object to Delete.
        public ApiResult DelKpi()
        {

            var KPId = ConvertHelper.ToInt32(Request["KPId"]);
            var kpiRepo = new MbKpiRepository(st);
            var kpi = kpiRepo.GetOne(KPId);
            if (!kpiRepo.Delete(kpi))
            {
                EchoError(kpiRepo);
            }
            return Api();
        }

        // Collects the fields of all given tables whose cell span lies inside the rectangle in the
        // node's r1, r2, c1 and c2 attributes, each 0 when absent. When r1 < r2, a field must fit
        // between rows r1 and r2 and columns c1 and c2. Otherwise it must start on row r1, end on
        // row r2 or later, and fit the columns. With r1=r2=3, c1=2 and c2=5, a field at Rf=3,
        // Rt=3, Cf=2, Ct=4 matches, and one at Rf=4 does not.
        public ESRtFields GetRtFlds(System.Xml.XmlNode node, ESRtTables rtts)
        {
            int r1 = Util.GetAttributeInt(node, "r1", 0);
            int r2 = Util.GetAttributeInt(node, "r2", 0);
            int c1 = Util.GetAttributeInt(node, "c1", 0);
            int c2 = Util.GetAttributeInt(node, "c2", 0);
            var flds = new ESRtFields();
            foreach (ESRtTable rtt in rtts)
            {
                if (r1 < r2)
                {
                    flds.AddRange(rtt.Fields.Where(o => o.Rf >= r1 && o.Rt <= r2 && o.Cf >= c1 && o.Ct <= c2));
                }
                else
                {
                    flds.AddRange(rtt.Fields.Where(o => o.Rf == r1 && o.Rt >= r2 && o.Cf >= c1 && o.Ct <= c2));
                }
            }

            return flds;
        }

        // Reads the chart definitions from the template's XML under WebContent/charts and returns
        // one descriptor per chart. Each descriptor has its category fields (nameFields), its
        // value fields (valueFields), a chart family from ChartTypeDic, a title, a 1-based id, and
        // a style string. A blank XML or no chart nodes gives an empty list.
        public List<object> GetChartList(string rtId, ESRtTables rtts)
        {
            var list = new List<object>();
            var MC = new cTmpRepo();
            MC.Connect(st);
            var css = MC.GetCss(rtId);
            if (string.IsNullOrWhiteSpace(css))
            {
                return list;
            }

            var CssXml = new System.Xml.XmlDocument();
            CssXml.LoadXml(css);
            System.Xml.XmlNode chartsNd = (System.Xml.XmlElement)CssXml.SelectSingleNode("WebContent/charts");
            if (chartsNd == null || chartsNd.ChildNodes.Count == 0)
            {
                return list;
            }

            var index = 1;
            foreach (System.Xml.XmlElement chartNd in chartsNd.ChildNodes)
            {
                var nameFields = new List<ChartItem>();
                var valueFields = new List<ChartItem>();
                var qryDtId = 0;
                // Fields found through GetRtFlds are de-duplicated by RtfId within each list.
                // qryDtId ends up as the table of the last field seen across all series,
                // categories and values.
                foreach (System.Xml.XmlNode node in chartNd.SelectNodes("datasource/series"))
                {
                    var catagoryNds = node.SelectNodes("catagory/item");
                    if (catagoryNds.Count > 0)
                    {
                        foreach (System.Xml.XmlNode item in catagoryNds)
                        {
                            foreach (var fld in GetRtFlds(item, rtts))
                            {
                                if (nameFields.FirstOrDefault(o => o.RtfId == fld.Id) == null)
                                {
                                    nameFields.Add(new ChartItem()
                                    {
                                        Name = fld.Name,
                                        RtfId = fld.Id,
                                        Type = "namefield",

                                    });
                                }

                                qryDtId = fld.RttId;
                            }
                        }
                    }

                    var valueNds = node.SelectNodes("values/item");
                    if (valueNds.Count > 0)
                    {
                        foreach (System.Xml.XmlNode item in valueNds)
                        {
                            foreach (var fld in GetRtFlds(item, rtts))
                            {
                                if (valueFields.FirstOrDefault(o => o.RtfId == fld.Id) == null)
                                {
                                    valueFields.Add(new ChartItem()
                                    {
                                        Name = fld.Name,
                                        RtfId = fld.Id,
                                        Type = "valuefield",
                                    });
                                }

                                qryDtId = fld.RttId;
                            }
                        }
                    }
                }

                // The ChartType attribute is read as an integer and cast to the chart kind enum.
                // Kinds not in ChartTypeDic are drawn as "bar".
                var xlType = (EsWeb.Utility.ESWebCore.XlChartType)Convert.ToInt32(chartNd.GetAttribute("ChartType"));

                // SelectNodes(...)[0] returns null when there is no title node. The chart then
                // keeps the built-in default title followed by its index.
                var chartOptionTitle = chartNd.SelectNodes("chartOption/title")[0];
                var title = "图表" + index;
                var titleAlign = "";
                var titleColor = "";
                if (chartOptionTitle != null)
                {
                    title = Util.GetAttribute(chartOptionTitle, "caption");
                    titleColor = Util.GetAttribute(chartOptionTitle.SelectNodes("Font")[0], "ForeColor");
                    titleAlign = Util.GetAttribute(chartOptionTitle.SelectNodes("Font")[0], "Align");
                }

                list.Add(new
                {
                    chartType = ChartTypeDic.ContainsKey(xlType) ? ChartTypeDic[xlType] : "bar",
                    title = title,
                    id = index,
                    valueFields = valueFields,
                    nameFields = nameFields,
                    qryDtId = qryDtId,
                    style = "title.left=" + titleAlign + "&title.textStyle.color=" + titleColor
                });
                index++;
            }

            return list;
        }

        // Returns the node's r1, r2, c1 and c2 attributes as integers in an anonymous object, or
        // null for a null node.
        private Object GetRng(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                return null;
            }

            return new
            {
                r1 = Convert.ToInt32(Util.GetAttribute(node, "r1")),
                r2 = Convert.ToInt32(Util.GetAttribute(node, "r2")),
                c1 = Convert.ToInt32(Util.GetAttribute(node, "c1")),
                c2 = Convert.ToInt32(Util.GetAttribute(node, "c2")),
            };
        }

        // Forces full opacity, then formats the ARGB integer as hex and drops the alpha digits.
        // R=18, G=52, B=86 gives ToArgb 0xFF123456. Convert.ToString(…, 16) gives "ff123456", and
        // the result is "#123456". Because alpha is always ff, the output always has eight hex
        // digits before the cut, so leading zeros of red survive.
        private string getHTMLColor(System.Drawing.Color color)
        {
            System.Drawing.Color Color = System.Drawing.Color.FromArgb(ConvertHelper.ToInt32(color.R), ConvertHelper.ToInt32(color.G), ConvertHelper.ToInt32(color.B));
            return "#" + Convert.ToString(Convert.ToInt32(Color.ToArgb().ToString()), 16).Substring(2);
        }

        // Returns the form's prepared option list for fields with a dropdown or tree input source,
        // looked up by input data source name. Any other case returns a plain empty object.
        private object GetOptions(MbForm fm, RtFld fld)
        {
            object options = new object();
            var inputDsName = Util.GetInputDsName(fld);
            if (!string.IsNullOrEmpty(inputDsName))
            {
                if (fld.UiProp.InputDsType == CESEnum_InputDsType.dropdown && fm.MbFormData.Dropdowns.ContainsKey(inputDsName))
                {
                    options = fm.MbFormData.Dropdowns[inputDsName];
                }
                if (fld.UiProp.InputDsType == CESEnum_InputDsType.tree && fm.MbFormData.Dropdowns.ContainsKey(inputDsName))
                {
                    options = fm.MbFormData.Dropdowns[inputDsName];
                }
            }

            return options;
        }

        // Turns one stored range item into the PartItem the layout editor shows. The id encodes
        // what the item is. Field items use "RttId.RtfId", or "tabId.RtfId" when a tabId is given,
        // as query callers do. System variables and text use "typ-<showType>.<ItemId>". Everything
        // else uses "ItemId.ItemId". Part2MbRange splits this id on '.' to recover table and
        // field, so the format must stay in step with it.
        public PartItem MbRangItem2PartItem(MbRangeItem ri, Dictionary<int, ArrayList> stdOps = null, Dictionary<int, bool> stdCheckType = null, List<Trigger> triggers = null, int tabId = 0, ESRtField rtf = null, string wftid = "_fill")
        {
            string id = ri.ItemId + "." + ri.ItemId;
            if (ri.ShowType == Enum_MbInventoryItemAdvShowType.rtField)
            {
                if (tabId == 0)
                {
                    // A field item with RttId 7 and RtfId 42 gets id "7.42" when no tabId is
                    // passed.
                    id = ri.RttId + "." + ri.RtfId;
                }
                else
                {
                    id = tabId + "." + ri.RtfId;
                }
            }
            else if (ri.ShowType == Enum_MbInventoryItemAdvShowType.sysVar || ri.ShowType == Enum_MbInventoryItemAdvShowType.text)
            {
                id = "typ-" + (int)ri.ShowType + "." + ri.ItemId;
            }
            int baseType = ri.BaseType;
            string fldGuiStyle = "";
            int stdId = 0;
            string fldAliasOrName = "";
            // Only field items have their base type, GUI style, display name and standard control
            // id resolved through GetFldBaseTypeAndStyle. Other items keep ri.BaseType, an empty
            // style and stdId 0.
            if (ri.ShowType == Enum_MbInventoryItemAdvShowType.rtField)
            {
                GetFldBaseTypeAndStyle(ref baseType, ref fldGuiStyle, ref fldAliasOrName, ref stdId, ri.InputStyle, rtf, ri.StyleFactor);
            }

            // The item's DynamicLayout holds a JSON list of triggers. Only those whose wftid
            // matches the layout being built join the shared list, which the caller returns as
            // dynamicLayout. Query callers pass null and get no triggers.
            if (!string.IsNullOrWhiteSpace(ri.DynamicLayout) && triggers != null)
            {
                List<Trigger> tmptriggers = ConvertHelper.ToJsonObj<List<Trigger>>(ri.DynamicLayout);
                foreach (var t in tmptriggers)
                {
                    if (t.wftid == wftid)
                    {
                        triggers.Add(t);
                    }
                }
            }

            #region 获取chart属性

            MbChart chart = null;
            // Each chart item costs one repository read, and the loaded chart travels inside the
            // PartItem so Part2MbRange can save it back.
            if (ri.ChartId > 0)
            {
                chart = new MbChartRepository(st).GetOne(ri.ChartId);
            }

            #endregion

            #region 标准类型

            ListSpec stdListSpec = null;
            // A standard record-list item is expanded from its inventory list. Its title is the
            // title field id when set, otherwise the list's SysVar. Filter and text-filter items
            // become filter fields, and every other use type becomes a description field.
            if (ri.StdType == CESEnum_StdType.stdRecList && ri.ListId != 0)
            {
                var stdInventoryListRepo = new MbInventoryListRepository(st, true);
                var stdInventoryList = stdInventoryListRepo.GetOne(ri.ListId);
                if (stdInventoryList != null)
                {
                    stdListSpec = new ListSpec()
                    {
                        titleFld = stdInventoryList.TitleFldId > 0
                                       ? stdInventoryList.TitleFldId.ToString()
                                       : stdInventoryList.SysVar,
                        multiFldArrange = (int)stdInventoryList.MultiFldArrange,
                        containTitle = stdInventoryList.ContainTitle,
                    };
                    foreach (var it in stdInventoryList.Items)
                    {
                        if (it.UseType == Enum_MbFldUseType.filter)
                        {
                            stdListSpec.filterFlds.Add(new FilterFld()
                            {
                                FldId = it.FldId.ToString()
                            });
                        }
                        else if (it.UseType == Enum_MbFldUseType.filterTextFld)
                        {
                            stdListSpec.filterFlds.Add(new FilterFld()
                            {
                                FldId = it.FldId.ToString(),
                                UseText = true,
                            });
                        }
                        else
                        {
                            stdListSpec.descFlds.Add(it.FldId.ToString());
                        }
                    }
                }
            }

            #endregion

            // The label falls back to the field's alias or name when no title is stored, which
            // matches Part2MbRange storing an empty Title for unchanged labels.
            return new PartItem()
            {
                bt = baseType,
                colSpan = ri.ColSpan,
                dynamicHidden = false,
                dynamicLayout = "",
                hidden = ri.Hidden == 1,
                hideLabel = ri.HideLabel == 1,
                id = id,
                label = !string.IsNullOrWhiteSpace(ri.Title) ? ri.Title : ri.fldAliasOrName,
                fldAliasOrName = fldAliasOrName,
                mark = ri.HeadMark,
                notNull = ri.NotNull,
                options = stdId > 0 && stdOps != null && stdOps.ContainsKey(stdId) && stdOps[stdId].Count > 0
                             ? stdOps[stdId]
                             : new ArrayList()
                             {
                                 Util.GetString(mRm, "R35012", "选项") + 1,
                                 Util.GetString(mRm, "R35012", "选项") + 2,
                             },
                stdId = stdId,
                stdType = (int)ri.StdType,
                sty = fldGuiStyle,
                typ = ri.ShowType,
                v = "",
                txt = "",
                chartId = ri.ChartId,
                chart = chart,
                attrs = ri.Attrs,
                multi = ri.RtfId > 0 && stdCheckType != null && stdCheckType.ContainsKey(ri.RtfId)
                        ? stdCheckType[ri.RtfId]
                        : false,
                switchOpt = string.IsNullOrEmpty(ri.SwitchOpt) ? new SwitchOpt() : ConvertHelper.ToJsonObj<SwitchOpt>(ri.SwitchOpt),
                taOpt = string.IsNullOrEmpty(ri.TAOpt) ? new TAOpt(1, 10) : ConvertHelper.ToJsonObj<TAOpt>(ri.TAOpt),
                onlyCamera = ri.OnlyCamera,
                style = ri.Style,
                listSpec = stdListSpec,
            };
        }

        // Builds a part with neutral defaults: one column, no title, and empty field arrays
        // instead of null. The id is "p_" plus the given number. Callers then overwrite the fields
        // they have data for.
        private Layout.Part NewLayoutPart(List<PartItem> items, int sty, int rttId, string name, string listTitleFldName, int tabId, int id)
        {
            return new Layout.Part()
            {
                coln = 1,
                dftState = 0,
                fldNamesInGrid = new string[] { },
                fldsInGrid = new string[] { },
                fldNamesInList = new string[] { },
                fldsInList = new string[] { },
                fstRowLabel = false,
                hideLabel = false,
                title = false,
                id = "p_" + id,
                listIconFld = new List<string>(),
                listTitleFld = "",
                listTitleFldName = listTitleFldName,
                name = name,
                partLayout = "",
                recLayout = 0,
                rttId = rttId,
                sty = sty,
                items = items,
                itemsInGrid = new List<List<LabelV>>(),
                itemsInList = new List<List<LabelV>>(),
                showType = 0,
                tabId = tabId,
                leftFixColNum = 0,
                mark = 0,
                totalFlds = new string[]{},
                style="",
            };
        }

        // Turns a stored range into a layout part. An empty name means a form caller. The name
        // then comes from the range title or the table, and the style and table id come from rtt.
        // A non-empty name marks a query caller. Then qry must be set, and the part style is 1
        // when the range's TabId is the query's main table and 2 otherwise.
        private Layout.Part MbRange2LayoutPart(List<PartItem> items, int rttId, string name, string listTitleFldName, int id, MbRange r, ESRtTable rtt, cESQry qry = null)
        {
            bool isFromQry = false;
            if (string.IsNullOrEmpty(name))
            {
                name = !string.IsNullOrWhiteSpace(r.RangeTitle) ? r.RangeTitle : (rtt != null ? rtt.Name : "");
            }
            else
            {
                isFromQry = true;
            }

            int sty = isFromQry ? (qry.Ds.DtId == r.TabId ? 1 : 2) : (rtt != null ? (int)rtt.Style : 1);
            int tabId = isFromQry ? r.TabId : (rtt != null ? rtt.Id : 0);
            // For forms, a list title field id is turned into the field's name by looking it up in
            // the range's table. The name is left empty if that field is gone.
            if (!isFromQry)
            {
                if (string.IsNullOrEmpty(listTitleFldName) && r.ListTitleFldId > 0 && rtt != null)
                {
                    var f = rtt.Fields.ItemById(r.ListTitleFldId);
                    if (f != null)
                    {
                        listTitleFldName = f.Name;
                    }

                }

            }
            var part = NewLayoutPart(items, sty, rttId, name, listTitleFldName, tabId, id);
            part.coln = r.ColNumEachNum;
            part.dftState = r.DftState;
            part.fstRowLabel = r.FstRowLabel == 1;
            part.hideLabel = r.HideLabel == 1;
            part.title = r.RangeShowTitle == 1;
            part.listTitleFld = r.ListTitleFldId.ToString();
            // FldTitlePos is stored as a code and turned into the client's part layout value.
            // SetPartLayout turns it back on save.
            part.partLayout = FromLayoutUtils.GetPartLayout(r.FldTitlePos);
            part.recLayout = r.RecLayout;
            part.showType = (int)r.ShowType;
            part.leftFixColNum = r.LeftFixColNum;
            part.mark = r.CrossMark;

            part.style = r.Style;
            part.multiFldArrange = (int)r.MultiFldArrange;
            part.containTitle = r.ContainTitle;
            part.pageId = r.PageId;

            // FldsInGrid is JSON with comma lists of ids, names, totals and widths. Trim and
            // RemoveEmptyEntries turn ",3,5," into ["3","5"]. Ids and names are split separately,
            // so their pairing relies on both lists being saved in the same order, as Part2MbRange
            // does.
            if (!string.IsNullOrEmpty(r.FldsInGrid))
            {
                var fldIdNames = ConvertHelper.ToJsonObj<FldIdNames>(r.FldsInGrid);
                if (!string.IsNullOrEmpty(fldIdNames.FldIds))
                {
                    part.fldsInGrid = fldIdNames.FldIds.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    part.fldNamesInGrid = fldIdNames.FldNames.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Totals and widths are read only when ids are present. A grid without ids
                    // keeps the empty arrays from NewLayoutPart.
                    if (!string.IsNullOrEmpty(fldIdNames.Totals))
                    {
                        part.totalFlds = fldIdNames.Totals.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    if (!string.IsNullOrEmpty(fldIdNames.Widths))
                    {
                        part.colWidthsInGrid = fldIdNames.Widths.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            }

            if (!string.IsNullOrEmpty(r.FldsInList))
            {
                var fldIdNames = ConvertHelper.ToJsonObj<FldIdNames>(r.FldsInList);
                if (!string.IsNullOrEmpty(fldIdNames.FldIds))
                {
                    part.fldsInList = fldIdNames.FldIds.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    part.fldNamesInList = fldIdNames.FldNames.Trim(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            return part;
        }

        // Builds one part per stored range that has items. Ranges without items produce no part.
        // The part id comes from RangeId, so form part ids read "p_<RangeId>".
        private List<Layout.Part> MbRanges2LayoutParts(List<MbRange> oMbRanges, ESRtTables oESRtTables, Dictionary<int, ArrayList> stdOps = null, Dictionary<int, bool> stdCheckType = null, List<Trigger> triggers = null, string wftid = "_fill")
        {
            var parts = new List<Layout.Part>();
            foreach (var mbrng in oMbRanges)
            {
                var items = new List<PartItem>();
                if (mbrng.Items != null && mbrng.Items.Count > 0)
                {
                    // A range without a table takes the first nonzero table id among its items.
                    // This writes to the range object itself, which the caller keeps using.
                    if (mbrng.TabId == 0)
                    {
                        mbrng.TabId = mbrng.Items.Where(t => t.RttId != 0).Select(t => t.RttId).FirstOrDefault();
                    }
                    var rtt = oESRtTables.FirstOrDefault(o => o.Id == mbrng.TabId);
                    foreach (var ri in mbrng.Items)
                    {
                        // Field items whose field no longer exists in the loaded tables are
                        // dropped. Non-field items are always kept.
                        var rtf = ri.RtfId > 0 ? oESRtTables.FindFld(ri.RtfId) : null;
                        if (ri.ShowType != Enum_MbInventoryItemAdvShowType.rtField || rtf != null)
                        {
                            items.Add(MbRangItem2PartItem(ri, stdOps, stdCheckType, triggers, 0, rtf, wftid));
                        }
                    }
                    parts.Add(MbRange2LayoutPart(items, mbrng.Items[0].RttId, "", "", mbrng.RangeId, mbrng, rtt));
                }
            }

            return parts;
        }

        // Wraps parts in a layout with the default solid, icon-on-top action bar and no buttons.
        // wftid names the scenario the layout belongs to.
        private Layout NewSenialLayout(List<Layout.Part> oLyParts, string wftid, int showType, bool isDefault)
        {
            return new Layout()
            {
                abBtnStyle = "solid",
                abIconPosition = "top",
                btns = new List<object>(),
                customActionBar = false,
                parts = oLyParts,
                wftid = wftid,
                ShowType = showType,
                isDefault = isDefault
            };
        }

        // Assembles everything the form designer needs for one function: a layout per scenario,
        // action bars, field lists per table, workflow task layouts, list settings, template
        // properties, charts and watermark. The function is found by rtId when given, otherwise by
        // id. A missing function is first created with InitFormOrQryFunc.
        public ApiResult GetFormLayout()
        {
            var funcId = ConvertHelper.ToInt32(Request["id"]);
            var rtId = Request["rtId"];

            if ((funcId == 0 && string.IsNullOrWhiteSpace(rtId)))
            {
                return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));
            }

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            // rtId takes precedence over the numeric id when both are posted.
            var mbFuncInfo = string.IsNullOrWhiteSpace(rtId) ? funcInfoRepo.GetOne(funcId, true) : funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            if (mbFuncInfo.FuncId == 0)
            {
                InitFormOrQryFunc(rtId, false, false);
                mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
                if (mbFuncInfo == null)
                {
                    EchoError(funcInfoRepo);
                }
            }

            var dtRepo = new ESRtTableRepo();
            dtRepo.Connect(st);
            var dts = dtRepo.GetAll(mbFuncInfo.LinkId, true, false, false, true);
            if (dts == null)
            {
                EchoError(dtRepo);
            }

            var senarioRepo = new MbScenarioRepository(st);
            var senarios = senarioRepo.GetAll(mbFuncInfo.FuncId);

            if (senarios == null)
            {
                EchoError(senarioRepo);
            }

            // Read, fill and print scenarios are added as unsaved placeholders (ScenarioId 0) when
            // not stored, so the client always gets those three layouts.
            if (senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.readData) == null) //自动加入一个浏览界面
            {
                senarios.Add(new MbScenario()
                {
                    ScenarioId = 0,
                    TId = 0,
                    ScenarioType = Enum_ScenarioType.readData,
                    ShowType = Enum_ScenarioShowType.mixedView
                });
            }
            if (senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.fillData) == null) //自动加入一个填表界面
            {
                senarios.Add(new MbScenario()
                {
                    ScenarioId = 0,
                    TId = 0,
                    ScenarioType = Enum_ScenarioType.fillData,
                    ShowType = Enum_ScenarioShowType.mixedView
                });
            }
            if (senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.printData) == null) //自动加入一个打印界面
            {
                senarios.Add(new MbScenario()
                {
                    ScenarioId = 0,
                    TId = 0,
                    ScenarioType = Enum_ScenarioType.printData,
                    ShowType = Enum_ScenarioShowType.mixedView
                });
            }

            // A filtrate placeholder is always added last. Its layout is not sent as a scenario.
            // It becomes dftLayout, the template that BindTasks clones for tasks without a stored
            // layout.
            senarios.Add(new MbScenario()
            {
                ScenarioId = 0,
                TId = 0,
                ScenarioType = Enum_ScenarioType.filtrate,
                ShowType = Enum_ScenarioShowType.mixedView
            });

            // dropDowns is keyed by standard control id. Global dropdowns come from GetDropdown,
            // and global checkboxes from their control's value set. Each id is loaded once even
            // when many fields share it.
            var dropDowns = new Dictionary<int, ArrayList>();
            //下拉选项
            var stdFormCtlRepo = new ESStdFormControlRepo();
            stdFormCtlRepo.Connect(st);

            //勾选
            var checkDict = new Dictionary<int, bool>();

            ESStdFormControls stdFormControls = new ESStdFormControls();
            foreach (ESRtTable dt in dts)
            {
                foreach (var fld in dt.Fields.Where(o => o.StdType == CESEnum_StdType.glbDropDown || o.StdType == CESEnum_StdType.glbCheckbox))
                {
                    if (!dropDowns.ContainsKey(fld.StdId))
                    {
                        if (fld.StdType == CESEnum_StdType.glbDropDown)
                        {
                            dropDowns.Add(fld.StdId, EsWeb.Utility.EsWebCore.GetDropdown(thisConn, fld.StdId));
                        }
                        else
                        {
                            // Standard controls are cached in stdFormControls, so each is read
                            // from the repository only once and the checkbox check below can reuse
                            // it.
                            if (!stdFormControls.ContainsId(fld.StdId))
                            {
                                var stdCtl = stdFormCtlRepo.GetOne(fld.StdId);
                                stdFormControls.Add(stdCtl.Id.ToString(), stdCtl, stdCtl.Id);
                            }

                            var tempStdCtl = stdFormControls.ItemById(fld.StdId);

                            dropDowns.Add(fld.StdId, new ArrayList(tempStdCtl.ValSet.Select(o => o.Val).ToArray()));
                        }
                    }

                    if (fld.StdType == CESEnum_StdType.glbCheckbox)
                    {
                        // checkDict is keyed by field id and records whether the field's control
                        // type is checkbox. MbRangItem2PartItem reads it as the multi flag.
                        checkDict.Add(fld.Id, stdFormControls.ItemById(fld.StdId).ControlType == CESEnum_StdFormControlType.checkbox);
                    }
                }
            }
            #region 表单界面

            var items = new List<object>();

            MbChartRepository chartRepo = new MbChartRepository(st);
            Layout dftLayout = null;
            List<EsWeb.Models.Layout> scenarios = new List<EsWeb.Models.Layout>();
            List<EsWeb.Models.Trigger> triggers = new List<EsWeb.Models.Trigger>();
            Layout tmplayout = null;

            List<Layout.Part> parts = null;
            List<Layout.Part> defalutParts = null;

            #endregion

            // Each scenario gets a wftid that the client and SaveFormLayout use as its key: "_prt"
            // for print, "_fill" for fill, "_read" for read, empty for filtrate, and the task id
            // text for task scenarios. A task with TId 15 gets "15".
            foreach (var scenario in senarios)
            {
                parts = null;

                bool isDefault = false;
                string wftidOfScenarioLayout = scenario.TId.ToString();
                if (scenario.ScenarioType == Enum_ScenarioType.printData)
                {
                    wftidOfScenarioLayout = "_prt";
                }
                else if (scenario.ScenarioType == Enum_ScenarioType.fillData)
                {
                    wftidOfScenarioLayout = "_fill";
                }
                else if (scenario.ScenarioType == Enum_ScenarioType.readData)
                {
                    wftidOfScenarioLayout = "_read";
                }
                else if (scenario.ScenarioType == Enum_ScenarioType.filtrate)
                {
                    wftidOfScenarioLayout = "";
                }

                // A scenario's stored action bar is added to items. Scenarios without one add
                // nothing, and the fallback below covers the case where none has a bar.
                if (!string.IsNullOrEmpty(scenario.ActionBar))
                {
                    items.Add(ConvertHelper.ToJsonObj<ActionBar>(scenario.ActionBar));
                }

                List<MbRange> rngs = null;
                // Placeholder scenarios share one default part list. The first builds it from
                // MakeDefaultMbRanges, and later ones reuse the same list object. Default-range
                // triggers are therefore collected only once.
                if (scenario.ScenarioId == 0)
                {
                    isDefault = true;
                    if (defalutParts != null)
                    {
                        parts = defalutParts;
                    }
                    else
                    {
                        rngs = EsFuncBook.MakeDefaultMbRanges(dts);
                    }
                }
                else
                {
                    rngs = scenario.RangeList;
                }

                if (parts == null)
                {
                    parts = MbRanges2LayoutParts(rngs, dts, dropDowns, checkDict, triggers, wftidOfScenarioLayout);
                }
                tmplayout = NewSenialLayout(parts, wftidOfScenarioLayout, (int)scenario.ShowType, isDefault);

                // Pages are set after the parts exist, because AppendPage groups the layout's
                // parts by page.
                AppendPage(tmplayout, scenario);//分页
                if (isDefault && defalutParts == null)
                {
                    defalutParts = parts;
                }
                // The filtrate layout is kept aside as dftLayout and returned as defaultLy. All
                // other layouts go into the layouts list.
                if (scenario.ScenarioType != Enum_ScenarioType.filtrate)
                {
                    scenarios.Add(tmplayout);
                }
                else
                {
                    dftLayout = tmplayout;
                }
            }

            // With no stored action bar at all, one empty link-style bar is sent so the client has
            // something to edit.
            if (items.Count == 0)
            {
                items.Add(new
                {
                    type = "link",
                    items = new List<object>(),
                    showLabel = true,
                    showPosition = "top",
                    style = "text"
                });
            }

            #region 增加流程可选按钮

            // For each table, lists every field with the metadata the workflow-button editor
            // needs. Options follow the same prepared-list-or-placeholder rule as
            // MbRangItem2PartItem. fullName falls back to "table.field" when the field has none.
            var flowOptBtns = new List<object>();
            foreach (var dt in dts)
            {
                var flds = new List<object>();
                foreach (var f in dt.Fields)
                {
                    var baseType = (int)f.BaseType;
                    var fldGuiStyle = "";

                    var stdId = 0;
                    var fldAliasOrName = "";
                    GetFldBaseTypeAndStyle(ref baseType, ref fldGuiStyle, ref fldAliasOrName, ref stdId, "", f, "");
                    flds.Add(new
                    {
                        bt = baseType,
                        fldId = f.Id,
                        fldLongId = dt.Id + "." + f.Id,
                        fullName = !string.IsNullOrWhiteSpace(f.FullName) ? f.FullName : dt.Name + "." + f.Name,
                        headMark = f.HeadMark,
                        name = f.Name,
                        alias = f.Alias,
                        notNull = f.NotNull,
                        options = f.StdId > 0 && dropDowns.ContainsKey(f.StdId) && dropDowns[f.StdId].Count > 0
                                      ? dropDowns[f.StdId]
                                      : new ArrayList()
                                      {
                                             Util.GetString(mRm, "R35012", "选项") + 1,
                                             Util.GetString(mRm, "R35012", "选项") + 2,
                                      },
                        stdId = f.StdId,
                        stdType = (int)f.StdType,
                        stdName = f.StdName,
                        style = dt.Style,
                        tabId = dt.Id,
                        type = f.DataType,
                        sty = fldGuiStyle,
                        isVirtual = f.IsVirtual,
                    });
                }
                // Attachment fields are listed apart, with only name, base type and ids, under the
                // same "tableId.fieldId" long-id format.
                var attchFlds = dt.AttchFields.Select(f => new
                    {
                        name = f.Name,
                        bt = f.BaseType,
                        fldId = f.Id,
                        fullName = dt.Name + "." + f.Name,
                        fldLongId = dt.Id + "." + f.Id
                    }
                ).ToList();

                flowOptBtns.Add(new
                {
                    tabId = dt.Id,
                    tabName = dt.Name,
                    tabStyle = (int)dt.Style,
                    flds = flds,
                    attchFlds = attchFlds
                });
            }

            #endregion

            #region 任务栏配置

            var tasks = new List<object>();
            var taskRepo = new WfTaskRepository(st);
            var taskList = taskRepo.GetAll(mbFuncInfo.LinkId);
            if (taskList == null)
            {
                EchoError(taskRepo);
            }

            var oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(st);
            // Tasks of TType 1 are bound first and those of TType 0 or 2 after, so flows lists
            // them in that order. BindTasks also adds a cloned layout for each task that has none
            // yet.
            BindTasks(taskList.Where(o => o.TType == 1).ToList(), scenarios, tasks, oWfRepo, dftLayout);
            BindTasks(taskList.Where(o => o.TType == 0 || o.TType == 2).ToList(), scenarios, tasks, oWfRepo, dftLayout);

            #endregion

            // Without a FormList id an empty list is used. A lookup that returns null is also
            // replaced with an empty list, after SyncCustomContentTable has been skipped for it.
            MbInventoryList formList = new MbInventoryList();
            //列表信息
            if (mbFuncInfo.FormList > 0)
            {
                formList = new MbInventoryListRepository(st, false).GetOne(mbFuncInfo.FormList, dts);
            }

            if (formList != null)
            {
                SyncCustomContentTable(formList, dts);
            }

            formList = formList == null ? new MbInventoryList() : formList;

            // The title field falls back to the list's SysVar when no field id is set, so system
            // variables can title the list.
            var listSpec = new ListSpec()
            {
                coln = formList.ColNumEachRow,
                hideLabel = false,
                iconFld = formList.IconFldId > 0 ? formList.IconFldId.ToString() : "",
                locFld = formList.LocFldId > 0 ? formList.LocFldId.ToString() : "",
                id = "",
                name = "",
                partLayout = FromLayoutUtils.GetPartLayout(formList.FldTitlePos),
                titleFld = formList.TitleFldId > 0 ? formList.TitleFldId.ToString() : formList.SysVar,
                typ = ((int)formList.ShowType).ToString(),
                multiFldArrange = (int)formList.MultiFldArrange,
                containTitle = formList.ContainTitle,
            };

            foreach (var item in formList.Items)
            {
                // Description items whose SysVar starts with "sysVar." are sent by that name.
                // Other description items are sent by field id. Use types other than description,
                // filter, text filter and total are not sent.
                if (item.UseType == Enum_MbFldUseType.desc)
                {
                    if (!string.IsNullOrEmpty(item.SysVar) && item.SysVar.StartsWith("sysVar."))
                    {
                        listSpec.descFlds.Add(item.SysVar);
                    }
                    else
                    {
                        listSpec.descFlds.Add(item.FldId.ToString());
                    }
                }
                else if (item.UseType == Enum_MbFldUseType.filter)
                {
                    listSpec.filterFlds.Add(new FilterFld()
                    {
                        FldId = item.FldId.ToString()
                    });
                }
                else if (item.UseType == Enum_MbFldUseType.filterTextFld)
                {
                    listSpec.filterFlds.Add(new FilterFld()
                    {
                        FldId = item.FldId.ToString(),
                        UseText = true
                    });
                }
                else if (item.UseType == Enum_MbFldUseType.total)
                {
                    listSpec.totalFlds.Add(item.FldId.ToString());
                }
            }
            // Advanced list items use "TabId.FldId" for fields and "typ-<showType>.<OrdNum>" for
            // system variables and text. Other kinds get an empty id.
            foreach (var item in formList.ItemAdvs)
            {
                var id = "";
                if (item.ShowType == Enum_MbInventoryItemAdvShowType.rtField)
                {
                    id = item.TabId + "." + item.FldId;
                }
                else if (item.ShowType == Enum_MbInventoryItemAdvShowType.sysVar || item.ShowType == Enum_MbInventoryItemAdvShowType.text
                 || item.ShowType == Enum_MbInventoryItemAdvShowType.textVirtual)
                {
                    id = "typ-" + (int)item.ShowType + "." + item.OrdNum;
                }

                listSpec.items.Add(new PartItem()
                {
                    colSpan = item.ColSpan,
                    label = item.Title.Contains(".") ? item.Title.Split('.')[1] : item.Title,
                    fldAliasOrName = item.FldName,
                    id = id,
                    hideLabel = item.HideLabel == 1,
                    typ = item.ShowType,
                    sysVar = item.SysVar,
                    sty = "listDgnText",
                    style = item.Style
                });
            }

            // The list is cached under "MbInventoryList-", st.db, "-" and rtId. That is the same
            // key SaveInventorySet writes when it saves without touching the database.
            WebCache.Set("MbInventoryList-" + st.db + "-" + rtId, formList, 5);

            #region 获取模板属性

            var tcRepo = new cTmpRepo();
            tcRepo.Connect(st);
            // The template record gives the auto-save fields, prompt-next flags and query-only
            // flag returned below.
            var oRttSystem = tcRepo.GetOne(mbFuncInfo.LinkId, CESEnum_KeyName.RtId);
            if (oRttSystem == null)
            {
                EchoError(tcRepo);
            }
            #endregion

            IconProp jsonObj = string.IsNullOrWhiteSpace(mbFuncInfo.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(mbFuncInfo.IconProp);

            // The watermark wrapper is built before the watermark text is converted by Desc2Spec_.
            MakeWaterMarkingWrapper(mbFuncInfo);
            mbFuncInfo.ESWaterMarking.WaterMarking.Word = Desc2Spec_(mbFuncInfo.LinkType, mbFuncInfo.LinkId, mbFuncInfo.ESWaterMarking.WaterMarking.Word);
            // Icons under a chart path are sent as URLs. Any other stored Icon is cleared, so
            // non-file icons reach the client only through IconProp.
            mbFuncInfo.Icon = mbFuncInfo.Icon.Contains("chart") ? ServerFilePathToUrl(mbFuncInfo.Icon, false) : "";

            #region 保存最近使用，使用集合来保持最近5次使用的界面，按时间顺序来排序。
            var M = new cESM();
            M.Connect(this.thisConn.m_stateForBradeTix);
            // Records rtId as recently viewed. GetFuncs and GetFuncsTree read this list back
            // through GetURecent with the same record type.
            M.SaveURecent(this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.viewcfg, rtId, 10);
            #endregion

            return Api(new
            {
                items = items,
                autoSaveFillRtfIds = string.IsNullOrWhiteSpace(oRttSystem.Prop.AutoSaveFillRtfIds) ? new string[] { } : oRttSystem.Prop.AutoSaveFillRtfIds.Split(','),
                dftActIsFlw = mbFuncInfo.DirectFill ? 1 : 2,
                id = "",
                icon = jsonObj == null ? mbFuncInfo.Icon : jsonObj.icon,
                iconProp = jsonObj == null ? new IconColorProp() { useThemeColor = true } : jsonObj.iconProp,
                funcId = mbFuncInfo.LinkId,
                funcName = mbFuncInfo.FuncName,
                layouts = scenarios,
                listSpec = listSpec,
                mbFuncName = mbFuncInfo.LinkName,
                customFlows = new List<object>(),
                flowOptBtns = flowOptBtns,
                flows = tasks,
                dynamicLayout = triggers,
                autoActiveFld = GetAutoActiveFld(oRttSystem.Prop,dts),
                isOuterLink = mbFuncInfo.IsOuterLink,
                linkUserId = mbFuncInfo.LinkUserId,
                linkUserName = mbFuncInfo.LinkUserName,
                visitor = mbFuncInfo.Visitor,
                saveToFldCol = !string.IsNullOrWhiteSpace(oRttSystem.Prop.AutoSaveFillRtfIds) && oRttSystem.Prop.AutoSaveFillRtfIds.Split(',').Length > 0,
                promptNext = oRttSystem.Prop.PromptNext,
                charts = GetChartList(mbFuncInfo.LinkId, dts),
                dbType = st.db,
                enable = mbFuncInfo.Enable,
                waterMarking = mbFuncInfo.ESWaterMarking,
                waterMarkingUseRange = mbFuncInfo.WaterMarkingUseRange,
                waterMarkingUseType = mbFuncInfo.WaterMarkingUseType,
                isQryOnly = oRttSystem.QryOnly,
                prtCfg = mbFuncInfo.PrtCfg,
                defaultLy = dftLayout,
                applyConditionFormat = mbFuncInfo.ApplyConditionFormat,
                promptNextSilent = oRttSystem.Prop.PromptNextSilent
            });
        }

        // Sets the layout's pages. With no stored pages, a mixed view gets one untitled page
        // holding every part, and any other view gets one page per part titled with the part's
        // name. With stored pages, each page collects the parts whose pageId equals its PageId,
        // and parts with no matching page appear on no page.
        private void AppendPage(Layout ly, MbScenario scena)
        {
            if (scena.PageList == null || scena.PageList.Count == 0)
            {
                ly.pages = new List<Layout.Page>();
                if (scena.ShowType == Enum_ScenarioShowType.mixedView)
                {
                    ly.pages.Add(
                          new Layout.Page()
                          {
                              title = "",
                              parts = ly.parts.Select(p => p.id).ToList()
                          });
                    return;
                }
                ly.pages.AddRange(ly.parts.Select(p =>
                       new Layout.Page()
                       {
                           title = p.name,
                           parts = new List<string>() { p.id }
                       }));
                return;
            }

            ly.pages = scena.PageList.Select(t => new Layout.Page()
            {
                title = t.PageTitle,
                parts = ly.parts.Where(p => p.pageId == t.PageId).Select(p => p.id).ToList()
            }).ToList();
        }

        #region 任务栏配置

        // For each workflow task, lists its editable fields and returns them with the task id and
        // name. A task without its own layout gets a copy of dftLayout, so dftLayout must not be
        // null. GetFormLayout always supplies the filtrate layout here.
        private void BindTasks(List<WfTask> taskList, List<Layout> layouts, List<object> tasks, cWorkflowRepo oWfRepo, Layout dftLayout)
        {
            foreach (var t in taskList)
            {
                var wfs = new List<object>();
                var flds = new cWftFlds();
                // InitWftFlds fills the field collection through its ref argument.
                oWfRepo.InitWftFlds(t.RtId, t.TaskId, ref flds);
                foreach (var fld in flds)
                {
                    wfs.Add(new
                    {
                        tabId = fld.RttId,
                        tabName = fld.DtName,
                        fldId = fld.RtfId,
                        fldName = fld.RtfName,
                        editable = fld.Editable
                    });
                }

                #region 任务栏界面

                if (layouts.FirstOrDefault(o => o.wftid == t.TaskId.ToString()) == null) //自动加入一个填表界面
                {
                    // The template is cloned so the shared default parts are not changed. Part ids
                    // are renamed "p_-1_<TaskId>_<index>" to keep them apart from "p_<RangeId>"
                    // ids. Task 8 with three parts gets p_-1_8_0, p_-1_8_1 and p_-1_8_2.
                    var newLayout = Util.Clone(dftLayout);
                    newLayout.wftid = t.TaskId.ToString();
                    for (int i = 0; i < newLayout.parts.Count; i++)
                    {
                        newLayout.parts[i].id = "p_-1_" + t.TaskId + "_" + i;
                    }

                    layouts.Add(newLayout);
                }

                #endregion

                tasks.Add(new
                {
                    wfFlds = wfs,
                    wfid = t.TaskId,
                    wfName = t.TaskName
                });
            }
        }

        #endregion

        // Reverses MbRangItem2PartItem and MbRange2LayoutPart for one posted part and returns an
        // unsaved range. Along the way it collects each item's triggers, saves chart items again,
        // and rebuilds standard-list settings. Item ids are split on '.' to recover table and
        // field ids, so field items must carry "table.field" ids.
        MbRange Part2MbRange(int rangeId, int rangeOrder, MbFormLayout formLayout, MbScenario scena, Layout.Part part, MbChartRepository chartRepo, string mbFuncLinkId, string wftidOfScenarioLayout)
        {
            MbRange rng = new MbRange();
            rng.RangeId = rangeId;
            var fldOrder = 1;
            var rngItems = new List<MbRangeItem>();
            var tabId = 0;
            string fldGuiConfigStr = "";
            string labelOnlyConfigStr = "";

            foreach (PartItem pitem in part.items)
            {
                #region 动态配置

                List<Trigger> triggers = new List<Trigger>();
                fldGuiConfigStr = "";
                labelOnlyConfigStr = "";
                // Both option strings and tabId are reset for every item. After the loop, tabId
                // therefore holds the table of the last item only, or 0 if the last item is not a
                // field.
                tabId = 0;

                // Print layouts store no triggers. Task scenarios take triggers whose wftid is
                // numeric and equals the task id. Other scenarios match wftid text such as
                // "_fill". Triggers are matched to items through fid equal to the item id.
                if (scena.ScenarioType != Enum_ScenarioType.printData)
                {
                    if (scena.ScenarioType == Enum_ScenarioType.task)
                    {
                        triggers = formLayout.triggers.Where(o => o.fid == pitem.id && (Pubfunc.IsNumeric(o.wftid) && ConvertHelper.ToInt32(o.wftid) == scena.TId)).ToList();
                    }
                    else
                    {
                        triggers = formLayout.triggers.Where(o => o.fid == pitem.id && o.wftid == wftidOfScenarioLayout).ToList();
                    }
                    foreach (var trigger in triggers)
                    {
                        trigger.v = trigger.v.Trim();
                    }
                }

                // A chart item's existing chart is deleted, and the chart is saved again with
                // ChartId reset to 0. The ChartId left on pitem.chart after Save is what the range
                // item records below.
                if (pitem.typ == Enum_MbInventoryItemAdvShowType.chart)
                {
                    if (pitem.chart.ChartId > 0)
                    {
                        chartRepo.Delete(pitem.chart);
                    }

                    pitem.chart.ChartId = 0;
                    chartRepo.Save(pitem.chart);
                }
                else if (pitem.typ == Enum_MbInventoryItemAdvShowType.rtField)
                {
                    tabId = pitem.id.Split('.')[0].toInt();
                    switch (pitem.sty)
                    {
                        case "switch":
                            // Switch settings are kept only for global-dropdown fields. Empty open
                            // or close values default to "true" and "false" before being stored as
                            // JSON.
                            if (pitem.stdType == (int)CESEnum_StdType.glbDropDown && pitem.switchOpt != null)
                            {
                                if (string.IsNullOrEmpty(pitem.switchOpt.openV))
                                {
                                    pitem.switchOpt.openV = "true";
                                }
                                if (string.IsNullOrEmpty(pitem.switchOpt.closeV))
                                {
                                    pitem.switchOpt.closeV = "false";
                                }
                                fldGuiConfigStr = ConvertHelper.ToJson(pitem.switchOpt);
                            }
                            break;
                        case "textArea":
                            if (pitem.taOpt != null)
                            {
                                labelOnlyConfigStr = ConvertHelper.ToJson(pitem.taOpt);
                            }
                            break;
                        default:
                            break;
                    }
                }

                #endregion
                MbInventoryList stdList = null;
                // A standard record-list item gets its list rebuilt from listSpec. A non-numeric
                // title field, such as a system variable, gives TitleFldId 0 through TryParse.
                // Field ids that GetInventoryFld does not resolve to a positive number are stored
                // as 0.
                if (pitem.stdType == (int)CESEnum_StdType.stdRecList && pitem.listSpec != null)
                {
                    stdList = new MbInventoryList();
                    var titleFldId = 0;
                    int.TryParse(pitem.listSpec.titleFld, out titleFldId);
                    stdList.TitleFldId = titleFldId;
                    stdList.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)pitem.listSpec.multiFldArrange;
                    stdList.ContainTitle = pitem.listSpec.containTitle;
                    foreach (var fld in pitem.listSpec.descFlds)
                    {
                        var fid = GetInventoryFld(fld);
                        stdList.Items.Add(new MbInventoryItem()
                        {
                            UseType = Enum_MbFldUseType.desc,
                            ListId = stdList.ListId,
                            FldId = fid > 0 ? fid : 0
                        });
                    }
                    foreach (var fld in pitem.listSpec.filterFlds)
                    {
                        var fid = GetInventoryFld(fld.FldId);
                        stdList.Items.Add(new MbInventoryItem()
                        {
                            UseType = fld.UseText ? Enum_MbFldUseType.filterTextFld : Enum_MbFldUseType.filter,
                            ListId = stdList.ListId,
                            FldId = fid > 0 ? fid : 0
                        });
                    }
                }
                // FldOrder numbers the items from 1 in posted order, and that order decides how
                // they are shown when loaded again.
                rngItems.Add(new MbRangeItem()
                {
                    RangeId = rangeId,
                    RtfId = pitem.typ == Enum_MbInventoryItemAdvShowType.rtField ? pitem.id.Split('.')[1].toInt() : 0,
                    ColSpan = pitem.colSpan,
                    DynamicLayout = triggers.Count == 0 ? "" : ConvertHelper.ToJson(triggers),
                    FldOrder = fldOrder++,
                    Hidden = pitem.hidden == true ? 1 : 0,
                    HideLabel = pitem.hideLabel == true ? 1 : 0,
                    ShowType = pitem.typ,
                    Title = pitem.typ != Enum_MbInventoryItemAdvShowType.rtField ||
                            (!string.IsNullOrEmpty(pitem.fldAliasOrName) && pitem.label != pitem.fldAliasOrName)
                                ? pitem.label
                                : "",
                    InputStyle = pitem.sty,
                    ChartId = pitem.typ == Enum_MbInventoryItemAdvShowType.chart ? pitem.chart.ChartId : 0,
                    Style = pitem.style,
                    Attrs = pitem.attrs,
                    SwitchOpt = fldGuiConfigStr,
                    TAOpt = labelOnlyConfigStr,
                    StyleFactor = ConvertHelper.ToJson(new StyleFactor(pitem.bt, pitem.stdType)),
                    OnlyCamera = pitem.onlyCamera,
                    StdList = stdList
                });

            }

            rng.AutoExpend = 1;
            rng.ColNumEachNum = part.coln;
            rng.DftState = part.dftState;
            // Grid settings are written back as the same comma-list JSON that MbRange2LayoutPart
            // reads. A part without grid fields stores an empty string.
            rng.FldsInGrid = part.fldsInGrid == null || part.fldsInGrid.Count() == 0
                             ? ""
                             : ConvertHelper.ToJson(new FldIdNames()
                             {
                                 FldIds = string.Join(",", part.fldsInGrid),
                                 FldNames = string.Join(",", part.fldNamesInGrid),
                                 Totals = string.Join(",", part.totalFlds),
                                 Widths = string.Join(",", part.colWidthsInGrid)
                             });
            rng.FldsInList = part.fldsInList == null || part.fldsInList.Count() == 0
                             ? ""
                             : ConvertHelper.ToJson(new FldIdNames()
                             {
                                 FldIds = string.Join(",", part.fldsInList),
                                 FldNames = string.Join(",", part.fldNamesInList)
                             });
            rng.FldTitlePos = FromLayoutUtils.SetPartLayout(part.partLayout);
            rng.FstRowLabel = part.fstRowLabel == true ? 1 : 0;
            rng.HideLabel = part.hideLabel == true ? 1 : 0;
            rng.LeftFixColNum = part.leftFixColNum;
            rng.Items = rngItems;
            rng.RecLayout = part.recLayout;
            rng.ScenarioId = scena.ScenarioId;
            rng.RangeOrder = rangeOrder;
            // With items [7.42, text], tabId is 0 after the loop, so the range falls back to the
            // part's tabId. The range is marked as the form itself only when that last table id
            // equals the function's link id. Any other value, including 0, marks it as a related
            // table.
            rng.TabId = tabId > 0 ? tabId : part.tabId;
            rng.ShowType = mbFuncLinkId == tabId.ToString()
                           ? Enum_RangeShowType.form
                           : Enum_RangeShowType.relatedTable;
            rng.ListTitleFldId = part.listTitleFld.toInt();
            rng.ListId = 0;
            rng.RangeTitle = part.name;
            rng.RangeShowTitle = part.title == true ? 1 : 0;
            rng.CrossMark = part.mark;
            rng.Style = part.style;
            rng.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)part.multiFldArrange;
            rng.ContainTitle = part.containTitle;
            rng.PageId = part.pageId;
            return rng;
        }

        // Saves the posted form layouts in one transaction that the scenario, range, page, link
        // and chart repositories join. For each layout it saves the scenario, rebuilds its pages
        // and ranges, and finally saves the print configuration. All of this commits together at
        // the end.
        public ApiResult SaveFormLayout()
        {
            var layoutPost = ConvertHelper.ToJsonObj<MbFormLayout>(Request["PostStr"]);
            string rtId = Request["rtId"];
            var funcId = ConvertHelper.ToInt32(Request["id"]);
            if (funcId == 0 && string.IsNullOrWhiteSpace(rtId))
            {
                return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));
            }

            //将前端的表单界面，流程界面生成后台模板。
            MbFuncInfoRepository funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var transBegined = false;
            funcInfoRepo.BeginTrans(ref transBegined);

            var mbFuncInfo = string.IsNullOrWhiteSpace(rtId) ? funcInfoRepo.GetOne(funcId, true) : funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            if (mbFuncInfo == null)
            {
                EchoError(funcInfoRepo);
            }

            var senarioRepo = new MbScenarioRepository(st);
            senarioRepo.JoinTrans(funcInfoRepo);
            var rangeRepo = new MbRangeRepository(st);
            rangeRepo.JoinTrans(funcInfoRepo);

            var pageRepo = new MbPageRepository(st);
            pageRepo.JoinTrans(funcInfoRepo);

            var scenarios = senarioRepo.GetAll(mbFuncInfo.FuncId);
            if (scenarios == null)
            {
                EchoError(senarioRepo);
            }

            var flowlyRepo = new MbScenarioLinkRepository(st);
            flowlyRepo.JoinTrans(funcInfoRepo);
            var layouts = new List<EsWeb.Models.Layout>();
            // Only layouts marked changed are saved. The print layout is also saved when no print
            // scenario is stored yet, so it gets created on the first save.
            if (scenarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.printData) == null)
            {
                layouts = layoutPost.layouts.Where(o => o.chg || o.wftid == "_prt").ToList();
            }
            else
            {
                layouts = layoutPost.layouts.Where(o => o.chg).ToList();
            }

            foreach (var sy in layouts)
            {
                MbScenario scenario = null;
                Enum_ScenarioType scenarioType = Enum_ScenarioType.readData;
                int tid = 0;
                if (sy.wftid == "_read")
                {
                    scenario = scenarios.FirstOrDefault(o => o.TId == 0 && o.ScenarioType == Enum_ScenarioType.readData);
                    scenarioType = Enum_ScenarioType.readData;
                }
                else if (sy.wftid == "_fill")
                {
                    scenario = scenarios.FirstOrDefault(o => o.TId == 0 && o.ScenarioType == Enum_ScenarioType.fillData);
                    scenarioType = Enum_ScenarioType.fillData;
                }
                else if (sy.wftid == "_prt")
                {
                    scenario = scenarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.printData);
                    scenarioType = Enum_ScenarioType.printData;
                }
                else if (!Pubfunc.IsInt(sy.wftid) || ConvertHelper.ToInt32(sy.wftid) <= 0)
                {
                    continue;
                }
                else
                {
                    tid = ConvertHelper.ToInt32(sy.wftid);
                    scenario = scenarios.FirstOrDefault(o => o.TId == tid);
                    scenarioType = Enum_ScenarioType.task;
                }

                var actionBarChanges = layoutPost.actionBars.FirstOrDefault(o => o.wftid == sy.wftid);
                bool scenarioExisted = false;

                if (scenario == null)
                {
                    scenario = new MbScenario()
                    {
                        ScenarioType = scenarioType,
                        TId = tid
                    };

                    // For a newly created task scenario, scenarioExisted is set when the task id
                    // is positive, so the scenario is linked to its task right after its first
                    // save.
                    scenarioExisted = tid > 0;
                }

                scenario.FuncId = mbFuncInfo.FuncId;
                scenario.ShowType = (Enum_ScenarioShowType)sy.ShowType;
                scenario.State = 1;
                // The posted action bar for the same wftid is stored as JSON. Print layouts never
                // store an action bar.
                scenario.ActionBar = actionBarChanges == null || sy.wftid == "_prt"
                                     ? ""
                                     : ConvertHelper.ToJson(actionBarChanges);

                if (!senarioRepo.Save(scenario))
                {
                    EchoError(senarioRepo);
                }

                if (scenario.TId > 0 && scenarioExisted)
                {
                    if (!flowlyRepo.SetLinks(scenario.ScenarioId, scenario.TId.ToString()))
                    {
                        EchoError(flowlyRepo);
                    }
                }

                // Pages are cleared before being rebuilt, because new page ids are assigned as
                // each page is saved.
                if (!pageRepo.Clear(scenario.ScenarioId))
                {
                    EchoError(rangeRepo);
                }

                if (sy.ShowType != (int)Enum_ScenarioShowType.mixedView)
                {
                    foreach (var p in sy.pages)
                    {
                        var page = new MbPage()
                        {
                            PageTitle = p.title,
                            ScenarioId = scenario.ScenarioId
                        };
                        if (!pageRepo.Save(page))
                        {
                            EchoError(pageRepo);
                        }

                        // Parts on each page are tagged with the new page id and moved to the end
                        // in page order. With parts [p1,p2,p3], page A [p2,p1] and page B [p3],
                        // the list becomes [p3,p2,p1] and then [p2,p1,p3]. Parts on no page stay
                        // at the front.
                        foreach (var t in sy.parts.Where(t => p.parts.Contains(t.id)).OrderBy(t => p.parts.IndexOf(t.id)).ToList())
                        {
                            t.pageId = page.PageId;
                            sy.parts.Remove(t);
                            sy.parts.Add(t);
                        }
                    }

                }
                // Ranges are cleared and then recreated from the parts, so stored ranges always
                // mirror the latest save.
                if (!rangeRepo.Clear(scenario.ScenarioId))
                {
                    EchoError(rangeRepo);
                }

                var rangOrder = 1;
                var chartRepo = new MbChartRepository(st);
                chartRepo.JoinTrans(funcInfoRepo);
                // One call reserves as many range ids as there are parts. The ids are then handed
                // out in sequence: if the call returns 100 for three parts, the ranges get 100,
                // 101 and 102.
                var rangeId = DBHelper.GetSysId(thisConn.m_stateForBradeTix, CESEnum_SysId._MbRange, sy.parts.Count, ""); //批量获取注销号
                foreach (var part in sy.parts)
                {
                    MbRange rng = Part2MbRange(rangeId, rangOrder, layoutPost, scenario, part, chartRepo, mbFuncInfo.LinkId, sy.wftid);
                    if (!rangeRepo.Save(rng))
                    {
                        EchoError(rangeRepo);
                    }

                    rangeId++;
                    rangOrder++;
                }
            }

            // The print configuration is saved only when posted non-empty. An empty value leaves
            // the stored one in place.
            if (!string.IsNullOrEmpty(layoutPost.prtCfg))
            {
                mbFuncInfo.PrtCfg = layoutPost.prtCfg;
                if (!funcInfoRepo.Save(ref mbFuncInfo, true))
                {
                    EchoError(funcInfoRepo);
                }
            }

            if (!funcInfoRepo.CommitTrans(ref transBegined))
            {
                EchoError(funcInfoRepo);
            }

            return Api();
        }

        // Deletes the stored scenario for one layout key: "_fill", "_read", "_prt" or a task id.
        // Afterwards GetFormLayout shows that layout rebuilt from defaults. Both rtId and wftId
        // are required.
        public ApiResult ResetFormLayout()
        {
            var rtId = Request["rtId"];
            var wftId = Request["wftId"];
            if (string.IsNullOrWhiteSpace(wftId) || string.IsNullOrWhiteSpace(rtId))
            {
                return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));
            }

            var scenariotype = Enum_ScenarioType.readData;
            var tid = 0;
            var senarioRepo = new MbScenarioRepository(st);
            senarioRepo.Connect(st);
            switch (wftId)
            {
                case "_fill":
                    scenariotype = Enum_ScenarioType.fillData;
                    break;
                case "_read":
                    scenariotype = Enum_ScenarioType.readData;
                    break;
                case "_prt":
                    scenariotype = Enum_ScenarioType.printData;
                    break;
                default:
                    tid = ConvertHelper.ToInt32(wftId);
                    scenariotype = Enum_ScenarioType.task;
                    break;
            }
            // Nothing is deleted when no scenario is found, or when the one returned has no id.
            var scenario = senarioRepo.GetOne(rtId, scenariotype, tid);
            if (scenario != null)
            {
                if (scenario.ScenarioId > 0)
                {
                    if (!senarioRepo.Delete(scenario))
                    {
                        EchoError(senarioRepo);
                    }
                }
            }

            return Api();
        }

        #region 自定义表单列表界面配置保存
        // Stores the form list settings posted as a ListSpec. The list is always cached under the
        // same key GetFormLayout uses. It is written to the database, and linked to the function
        // when its id changes, only when saveToDb is 1.
        public ApiResult SaveInventorySet()
        {
            var rtId = Request["rtId"];
            var saveToDb = ConvertHelper.ToInt32(Request["saveToDb"]);
            var post = ConvertHelper.ToJsonObj<ListSpec>(Request["PostStr"]);

            #region 获取信息

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId);

            var rttRepo = new ESRtTableRepo();
            rttRepo.Connect(st);
             var rtts = rttRepo.GetAll(mbFuncInfo.LinkId, true, false, false, true);

            var invListRepo = new MbInventoryListRepository(st, mbFuncInfo.LinkType == (int)MbFuncLinkType.AskSheet);
            var inventoryList = invListRepo.GetOne(mbFuncInfo.FormList);
            if (inventoryList == null || inventoryList.ListId == 0)
            {
                inventoryList = new MbInventoryList();
            }

            #endregion

            #region 明细字段

            // A title that GetInventoryFld resolves to a field is stored as a field id. Otherwise
            // the raw text is kept in SysVar, which is how system variables title the list.
            inventoryList.TitleFldId = string.IsNullOrWhiteSpace(post.titleFld) ? 0 : GetInventoryFld(post.titleFld);
            inventoryList.SysVar = inventoryList.TitleFldId == 0 ? post.titleFld : "";
            inventoryList.IconFldId = string.IsNullOrWhiteSpace(post.iconFld) ? 0 : post.iconFld.toInt();
            inventoryList.LocFldId = string.IsNullOrWhiteSpace(post.locFld) ? 0 : post.locFld.toInt();
            inventoryList.ColNumEachRow = post.coln;
            inventoryList.FldTitlePos = FromLayoutUtils.SetPartLayout(post.partLayout);
            inventoryList.ShowType = (Enum_MbInventoryShowType)ConvertHelper.ToInt32(post.typ);
            inventoryList.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)post.multiFldArrange;
            // ContainTitle is kept only for multi-column arrangements. A one-column list always
            // stores false.
            inventoryList.ContainTitle = inventoryList.MultiFldArrange != Enum_MbInventoryMultiFldArrange.oneColumn ? post.containTitle : false;

            inventoryList.Items.Clear();
            foreach (var fld in post.descFlds)
            {
                var fldId = GetInventoryFld(fld);
                // Description entries look for their table among fields and attachment fields.
                // Filter and total entries below look only in regular fields. Entries that are not
                // fields are stored by SysVar with FldId 0 and TabId 0.
                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = inventoryList.ListId,
                    FldId = fldId > 0 ? fldId : 0,
                    TabId = fldId > 0 ?
                            rtts.Find(
                                    t =>
                                            t.Fields.Exists(f => f.Id == fldId) ||
                                            t.AttchFields.Exists(f => f.Id == fldId)).Id
                                         : 0,
                    SysVar = fldId == 0 ? fld : ""
                });
            }
            foreach (var fld in post.filterFlds)
            {
                var fldId = GetInventoryFld(fld.FldId);

                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = inventoryList.ListId,
                    FldId = fldId > 0 ? fldId : 0,
                    TabId = fldId > 0 ? rtts.Find(t => t.Fields.ContainsId(fldId)).Id : 0,
                    SysVar = fldId == 0 ? fld.FldId : "",
                    UseType = fld.UseText ? Enum_MbFldUseType.filterTextFld : Enum_MbFldUseType.filter
                });
            }
            foreach (var fld in post.totalFlds)
            {
                var fldId = GetInventoryFld(fld);
                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = inventoryList.ListId,
                    FldId = fldId > 0 ? fldId : 0,
                    TabId = fldId > 0 ? rtts.Find(t => t.Fields.ContainsId(fldId)).Id : 0,
                    SysVar = fldId == 0 ? fld : "",
                    UseType = Enum_MbFldUseType.total
                });
            }

            #endregion
            inventoryList.ItemAdvs.Clear();
            foreach (var item in post.items)
            {
                // A field item is matched by the id after the dot against each table's fields,
                // then its attachment fields. It is added once for every table containing that id,
                // and items matching no table are dropped.
                if (item.typ == Enum_MbInventoryItemAdvShowType.rtField)
                {
                    foreach (var rtt in rtts)
                    {
                        var fld = rtt.Fields.Select(f => new { Id = f.Id })
                            .FirstOrDefault(o => o.Id.ToString() == item.id.Split('.')[1]) ??
                                  rtt.AttchFields.Select(f => new { Id = f.Id }).FirstOrDefault(o => o.Id.ToString() == item.id.Split('.')[1]);
                        if (fld != null)
                        {
                            inventoryList.ItemAdvs.Add(new MbInventoryItemAdv()
                            {
                                HideLabel = item.hideLabel == true ? 1 : 0,
                                ColSpan = item.colSpan,
                                ListId = inventoryList.ListId,
                                FldId = fld.Id,
                                Title = item.label,
                                ShowType = item.typ,
                                SysVar = item.sysVar,
                                TabId = rtt.Id,
                                Style = item.style,
                            });
                        }
                    }
                    continue;
                }

                inventoryList.ItemAdvs.Add(new MbInventoryItemAdv()
                {
                    HideLabel = item.hideLabel == true ? 1 : 0,
                    ColSpan = item.colSpan,
                    ListId = inventoryList.ListId,
                    FldId = 0,
                    Title = item.label,
                    ShowType = item.typ,
                    SysVar = item.sysVar,
                    Style = item.style,
                });
            }

            // The cache is written before the optional database save, so the designer preview sees
            // the settings even when saveToDb is not 1.
            WebCache.Set("MbInventoryList-" + st.db + "-" + rtId, inventoryList, 5);

            if (saveToDb == 1)
            {
                if (!invListRepo.Save(inventoryList))
                {
                    EchoError(invListRepo);
                }
                // When saving creates a new list id, the function record is updated to point at
                // it.
                if (mbFuncInfo.FormList != inventoryList.ListId)
                {
                    mbFuncInfo.FormList = inventoryList.ListId;
                    if (!funcInfoRepo.Save(ref mbFuncInfo, true))
                    {
                        EchoError(funcInfoRepo);
                    }
                }
            }

            return Api();
        }

        #endregion

        #region 保存自动激活字段和通知user配置
        // Saves a form function's properties and the related template settings. These are icon,
        // default action, outer link and visitor flags, name, enabled state, watermark, auto-save
        // fields, auto-activate field and prompt-next options.
        public ApiResult SaveTmpProp()
        {
            var tmpProp = ConvertHelper.ToJsonObj<TmpProp>(Request["PostStr"]);
            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var func = funcInfoRepo.GetFuncInfoByLinkId(tmpProp.id, true);
            if (func == null)
            {
                EchoError(funcInfoRepo);
            }

            if (tmpProp.icon.Contains("chart/"))
            {
                tmpProp.icon = tmpProp.icon.Substring(tmpProp.icon.IndexOf("chart/"));
                func.Icon = Util.MapPath(tmpProp.icon);
                func.IconProp = "";
            }
            else
            {
                func.Icon = "";
                func.IconProp = ConvertHelper.ToJson(new { icon = tmpProp.icon, iconProp = tmpProp.iconProp });
            }

            var tcRepo = new cTmpRepo();
            tcRepo.Connect(st);
            var tmpTemp = tcRepo.GetOne(func.LinkId, CESEnum_KeyName.RtId);
            if (tmpTemp == null)
            {
                EchoError(tcRepo);
            }
            // dftAct 1 means open directly into filling, and query-only templates are always set
            // to open directly.
            func.DirectFill = tmpProp.dftAct == 1;
            if (tmpTemp.QryOnly)
            {
                func.DirectFill = true;
            }

            func.IsOuterLink = tmpProp.outerFill;
            func.LinkUserId = tmpProp.LinkUserId;
            func.Visitor = tmpProp.visitor;
            func.LinkId = tmpProp.id;
            func.FuncName = tmpProp.title;
            func.FuncNo = tmpProp.title;
            func.Enable = tmpProp.enable;
            func.ApplyConditionFormat = tmpProp.applyConditionFormat;
            func.LinkType = (int)MbFuncLinkType.Form;
            BindWaterMark(tmpProp, func);
            // A function without a list gets an empty list created first, so FormList points at a
            // real list id when the function is saved.
            if (func.FormList == 0)
            {
                var funcRepo = new MbInventoryListRepository(st, func.LinkType == (int)MbFuncLinkType.AskSheet);
                var formList = new MbInventoryList();
                funcRepo.Save(formList);
                func.FormList = formList.ListId;
            }
            if (!funcInfoRepo.Save(ref func, true))
            {
                EchoError(funcInfoRepo);
            }


            // The visitor cache and the "outlink" cache are cleared after the save, since visitor
            // and outer link flags may have changed.
            ClrVisitorCache();

            WebCache.Remove("outlink");

            #region 保存自动激活字段

            tmpTemp.Prop.AutoSaveFillRtfIds = tmpProp.asTriggerFld == null ? "" : string.Join(",", tmpProp.asTriggerFld.ToArray());
            // The auto-activate field arrives as "table.field". Only the field id is kept, so
            // "3.17" stores 17, and a blank value stores 0.
            tmpTemp.Prop.AutoFillRtfId = string.IsNullOrWhiteSpace(tmpProp.autoActiveFld) ? 0 : tmpProp.autoActiveFld.Split('.')[1].toInt();

            tmpTemp.Prop.PromptNext = tmpProp.autoNext;
            tmpTemp.Prop.PromptNextSilent = tmpProp.PromptNextSilent;
            if (!tcRepo.UpdateProp(ref tmpTemp, false, false))
            {
                EchoError(tcRepo);
            }



            #endregion

            return Api();

        }
        #endregion

        #region 桌面配置

        // Stores the current login user's desk blocks as JSON in their user settings, creating the
        // settings record on first use.
        public ApiResult UserDeskSet()
        {
            var blks = ConvertHelper.ToJsonObj<List<Blk>>(Request["blksStr"]);

            var mbUserSetRepo = new MbUserSetRepository();
            mbUserSetRepo.Connect(st);
            var userSet = mbUserSetRepo.GetOne(st.loginInfo.userId);
            if (userSet == null || userSet.UserId == 0)
            {
                userSet = new MbUserSet()
                {
                    UserId = st.loginInfo.userId
                };
            }

            userSet.DeskSet = ConvertHelper.ToJson(blks);
            if (!mbUserSetRepo.Save(userSet))
            {
                EchoError(mbUserSetRepo);
            }

            return Api();
        }

        #endregion

        public ApiResult GetUsers()
        {
            var userRepo = new ESUserRepo();
            userRepo.Connect(st);
            // Returns only the id, login and name of each user, so the client's user picker gets
            // no other user data.
            var newUsers = userRepo.GetList("", 0, -1, "", false, "", false, 0, false, true, false).Select(u => new
            {
                id = u.Id,
                login = u.Login,
                name = u.Name
            });

            return Api(newUsers);
        }

        #region 查询表界面

        // The query-designer counterpart of GetFormLayout. Each stored scenario becomes a layout
        // whose parts are built from its ranges. When there are none, default parts are built from
        // the query's fields: the main part with style 1, then one part per sub-table with style
        // 2. The response also lists the query's fields and the list settings.
        public ApiResult GetQryLayout()
        {
            var funcId = ConvertHelper.ToInt32(Request["id"]);
            var rtId = Request["qryId"];

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var mbFuncInfo = string.IsNullOrWhiteSpace(rtId) ? funcInfoRepo.GetOne(funcId, true) : funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            if (mbFuncInfo.FuncId == 0)
            {
                InitFormOrQryFunc(rtId, true, false);
                mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
                if (mbFuncInfo == null)
                {
                    EchoError(funcInfoRepo);
                }
            }

            var qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            var qryObj = qryRepo.GetOne(mbFuncInfo.LinkId.toInt(), true);
            if (qryObj == null)
            {
                EchoError(qryRepo);
            }
            var senarioRepo = new MbScenarioRepository(st);
            var senarios = senarioRepo.GetAll(mbFuncInfo.FuncId);
            if (senarios == null)
            {
                EchoError(senarioRepo);
            }

            var layouts = new List<object>();
            // With no stored scenarios, one placeholder with no ranges is added. It produces the
            // default parts from the query fields.
            if (senarios.Count == 0) //自动加入一个界面
            {
                senarios.Add(new MbScenario()
                {
                    ScenarioId = 0,
                });
            }

            var showType = 0;
            foreach (var scenario in senarios)
            {
                if (scenario.ScenarioId == 0)
                {
                    scenario.ShowType = Enum_ScenarioShowType.mixedView;
                }

                var rngs = scenario.ScenarioId == 0 ? new List<MbRange>() : scenario.RangeList;
                var parts = new List<Layout.Part>();
                foreach (var rng in rngs)
                {

                    var items = new List<PartItem>();
                    if (rng.Items != null && rng.Items.Count > 0)
                    {
                        var listTitleFldName = "";
                        foreach (var ri in rng.Items)
                        {
                            // The list title field's display name is taken from the range item
                            // whose field id equals ListTitleFldId.
                            if (rng.ListTitleFldId > 0 && ri.RtfId == rng.ListTitleFldId)
                            {
                                listTitleFldName = ri.fldAliasOrName;
                            }
                            items.Add(MbRangItem2PartItem(ri, null, null, null, rng.TabId));
                        }
                        var name = !string.IsNullOrWhiteSpace(rng.RangeTitle) ? rng.RangeTitle : qryObj.Name;
                        // Query part ids are positional ("p_1", "p_2", …), unlike form parts,
                        // which use range ids. Passing a non-empty name puts MbRange2LayoutPart on
                        // its query path.
                        parts.Add(MbRange2LayoutPart(items, rng.TabId, name, listTitleFldName, parts.Count + 1, rng, null, qryObj));
                    }
                }

                if (parts.Count == 0)
                {
                    var items = new List<PartItem>();
                    foreach (var f in qryObj.Flds)
                    {
                        items.Add(new PartItem(f));
                    }
                    // The main part's table is that of the first query field, or 0 for a query
                    // without fields.
                    var tabId = qryObj.Flds.Count > 0 ? qryObj.Flds[0].DtId : 0;
                    parts.Add(NewLayoutPart(items, 1, tabId, qryObj.Name, "", tabId, parts.Count + 1));
                    if (qryObj.SubTabs.Count > 0)
                    {
                        foreach (var sub in qryObj.SubTabs)
                        {
                            items = new List<PartItem>();
                            foreach (var f in sub.Flds)
                            {
                                items.Add(new PartItem(f));
                            }
                            parts.Add(NewLayoutPart(items, 2, sub.DtId, qryObj.Name, "", sub.DtId, parts.Count + 1));
                        }
                    }
                }

                layouts.Add(new
                {
                    actionBarStyle = "solid",
                    showPosition = "top",
                    btns = new List<object>(),
                    customActionBar = false,
                    parts = parts,
                    wftid = scenario.ScenarioType == Enum_ScenarioType.printData ? "_prt" : scenario.TId.ToString(),
                    showType = (int)scenario.ShowType,
                });
                // The response's showType is that of the last scenario in the loop.
                showType = (int)scenario.ShowType;
            }

            #region 获取表名

            var allFields = new List<object>();

            // The main query is listed with tabStyle and type 1, and each sub-table with tabStyle
            // and type 2. Field options are always empty here.
            allFields.Add(new
            {
                tabId = qryObj.Flds.Count > 0 ? qryObj.Flds[0].DtId : 0,
                tabName = qryObj.Name,
                tabStyle = 1,
                fields = qryObj.Flds.Select(o => new
                {
                    baseType = o.BaseType,
                    name = o.FldName,
                    headMark = 0,
                    fldId = o.FldId,
                    fldLongId = o.DtId + "." + o.FldId,
                    fullName = o.FldName,
                    notNull = 0,
                    options = new List<object>(),
                    stdId = o.StdId,
                    spec = 0,
                    type = 1,
                    tabId = o.DtId,
                    tabName = qryObj.Ds.DtName,
                }).ToList()
            });

            foreach (var sub in qryObj.SubTabs)
            {
                allFields.Add(new
                {
                    tabId = sub.DtId,
                    tabName = sub.DtName,
                    tabStyle = 2,
                    fields = sub.Flds.Select(o => new
                    {
                        baseType = o.BaseType,
                        name = o.FldName,
                        headMark = 0,
                        fldId = o.FldId,
                        fldLongId = o.DtId + "." + o.FldId,
                        fullName = o.FldName,
                        notNull = 0,
                        options = new List<object>(),
                        stdId = o.StdId,
                        spec = 0,
                        type = 2,
                        tabId = o.DtId,
                        tabName = sub.DtName,
                    }).ToList()
                });
            }

            #endregion

            #region 获取表单属性配置界面定义for查询ITEM中去除备注和图片
            var tmpInventoryList = new MbInventoryListRepository(st, true).GetOne(mbFuncInfo.FormList);
            tmpInventoryList = tmpInventoryList ?? new MbInventoryList();
            var listSpec = new ListSpec()
            {
                coln = tmpInventoryList.ColNumEachRow,
                hideLabel = false,
                iconFld = tmpInventoryList.IconFldId != 0 ? tmpInventoryList.IconFldId.ToString() : "",
                locFld = tmpInventoryList.LocFldId != 0 ? tmpInventoryList.LocFldId.ToString() : "",
                id = "",
                name = "",
                partLayout = FromLayoutUtils.GetPartLayout(tmpInventoryList.FldTitlePos),
                titleFld = tmpInventoryList.TitleFldId != 0 ? tmpInventoryList.TitleFldId.ToString() : "",
                typ = ((int)tmpInventoryList.ShowType).ToString(),
                multiFldArrange = (int)tmpInventoryList.MultiFldArrange,
                containTitle = tmpInventoryList.ContainTitle,
            };

            foreach (var item in tmpInventoryList.Items)
            {
                // Use types other than filter, text filter and total are all treated as
                // description fields here.
                if (item.UseType == Enum_MbFldUseType.filter)
                {
                    listSpec.filterFlds.Add(new FilterFld()
                    {
                        FldId = item.FldId.ToString()
                    });
                }
                else if (item.UseType == Enum_MbFldUseType.filterTextFld)
                {
                    listSpec.filterFlds.Add(new FilterFld()
                    {
                        FldId = item.FldId.ToString(),
                        UseText = true
                    });
                }
                else if (item.UseType == Enum_MbFldUseType.total)
                {
                    listSpec.totalFlds.Add(item.FldId.ToString());
                }
                else
                {
                    listSpec.descFlds.Add(item.FldId.ToString());
                }
            }

            if (tmpInventoryList.ItemAdvs != null)
            {
                foreach (var item in tmpInventoryList.ItemAdvs)
                {
                    // Advanced items are always sent with "TabId.FldId" ids, whatever their show
                    // type.
                    listSpec.items.Add(new PartItem()
                    {
                        colSpan = item.ColSpan,
                        label = item.Title.Contains(".") ? item.Title.Split('.')[1] : item.Title,
                        fldAliasOrName= item.FldName,
                        id = item.TabId + "." + item.FldId,
                        hideLabel = item.HideLabel == 1,
                        typ = item.ShowType,
                        sysVar = item.SysVar,
                        sty = "listDgnText",
                        style = item.Style
                    });
                }
            }
            #endregion
            // Cached under "MbQryList-" with the query id. SaveQryInventorySet writes the same key
            // format with its "id" request field.
            WebCache.Set("MbQryList-" + st.db + "-" + rtId, tmpInventoryList, 5);

            mbFuncInfo.ESWaterMarking.WaterMarking.Word = Desc2Spec_(mbFuncInfo.LinkType, mbFuncInfo.LinkId, mbFuncInfo.ESWaterMarking.WaterMarking.Word);
            MakeWaterMarkingWrapper(mbFuncInfo);

            IconProp jsonObj = string.IsNullOrWhiteSpace(mbFuncInfo.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(mbFuncInfo.IconProp);
            // As in GetFormLayout, only icons under a chart path are sent as URLs, and other
            // stored icons reach the client only through IconProp.
            mbFuncInfo.Icon = mbFuncInfo.Icon.Contains("chart") ? ServerFilePathToUrl(mbFuncInfo.Icon, false) : "";

            #region 保存最近使用，使用集合来保持最近5次使用的界面，按时间顺序来排序。
            var M = new cESM();
            M.Connect(this.thisConn.m_stateForBradeTix);
            M.SaveURecent(this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.viewcfg, rtId, 10);
            #endregion

            return Api(new
            {
                actionBars = new List<string>(),
                autoSavePromptFlds = new List<string>(),
                dftActIsFlw = mbFuncInfo.DirectFill ? 1 : 2,
                id = "",
                icon = jsonObj == null ? mbFuncInfo.Icon : jsonObj.icon,
                iconProp = jsonObj == null ? new IconColorProp() { useThemeColor = true } : jsonObj.iconProp,
                funcId = mbFuncInfo.LinkId,
                funcName = mbFuncInfo.FuncName,
                showType = showType,
                layouts = layouts,
                listSpec = listSpec,
                mbFuncName = mbFuncInfo.LinkName,
                phoneFields = new List<object>(),
                allFields = allFields,
                customActContent = new List<object>(),
                customFlows = new List<object>(),
                dynamicLayout = "",
                isOuterLink = mbFuncInfo.IsOuterLink,
                linkUserId = mbFuncInfo.LinkUserId,
                linkUserName = mbFuncInfo.LinkUserName,
                visitor = false,
                isBarcodeInput = false,
                phoneRtfs = new List<object>(),
                dbType = st.db,
                enable = mbFuncInfo.Enable,
                waterMarking = mbFuncInfo.ESWaterMarking,
                waterMarkingUseRange = mbFuncInfo.WaterMarkingUseRange,
                waterMarkingUseType = mbFuncInfo.WaterMarkingUseType,
            });
        }

        // Saves the first posted layout as the query's read scenario (task id 0), creating it if
        // needed, and rebuilds its ranges inside one transaction. Items keep no triggers, and
        // their titles are always the posted label.
        public ApiResult SaveQryLayout()
        {
            var layoutPost = ConvertHelper.ToJsonObj<MbFormLayout>(Request["PostStr"]);
            var funcId = ConvertHelper.ToInt32(Request["id"]);
            var rtId = Request["qryId"];
            MbFuncInfoRepository funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var transBegined = false;
            funcInfoRepo.BeginTrans(ref transBegined);

            var mbFuncInfo = string.IsNullOrWhiteSpace(rtId) ? funcInfoRepo.GetOne(funcId, true) : funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            if (mbFuncInfo == null)
            {
                EchoError(funcInfoRepo);
            }

            var senarioRepo = new MbScenarioRepository(st);
            senarioRepo.JoinTrans(funcInfoRepo);
            var rangeRepo = new MbRangeRepository(st);
            rangeRepo.JoinTrans(funcInfoRepo);

            var scenarios = senarioRepo.GetAll(mbFuncInfo.FuncId);
            if (scenarios == null)
            {
                EchoError(senarioRepo);
            }

            var sy = layoutPost.layouts[0];
            MbScenario scenario = scenarios.FirstOrDefault(o => o.TId == 0 && o.ScenarioType == Enum_ScenarioType.readData);
            if (scenario == null)
            {
                scenario = new MbScenario()
                {
                    ScenarioType = Enum_ScenarioType.readData,
                    TId = 0,
                    RangeList = new List<MbRange>()
                };
            }

            scenario.FuncId = mbFuncInfo.FuncId;
            scenario.ShowType = (Enum_ScenarioShowType)sy.ShowType;
            scenario.State = 1;
            scenario.ActionBar = "";
            if (!senarioRepo.Save(scenario))
            {
                EchoError(senarioRepo);
            }

            if (!rangeRepo.Clear(scenario.ScenarioId))
            {
                EchoError(rangeRepo);
            }

            var rangOrder = 1;
            // Range ids are reserved in one block sized to the part count and handed out in
            // sequence, as in SaveFormLayout.
            var rangeId = DBHelper.GetSysId(thisConn.m_stateForBradeTix, CESEnum_SysId._MbRange, sy.parts.Count, ""); //批量获取注销号
            foreach (var part in sy.parts)
            {
                MbRange rng = new MbRange();
                var fldOrder = 1;

                var rngItems = new List<MbRangeItem>();
                // tabId is reset per part but not per item, so it ends as the table of the last
                // field item in the part, or 0 when the part has no field items.
                var tabId = 0;
                foreach (PartItem pitem in part.items)
                {
                    if (pitem.typ == Enum_MbInventoryItemAdvShowType.rtField)
                    {
                        tabId = pitem.id.Split('.')[0].toInt();
                    }

                    rngItems.Add(new MbRangeItem()
                    {
                        RangeId = rangeId,
                        RtfId = pitem.typ == Enum_MbInventoryItemAdvShowType.rtField ? pitem.id.Split('.')[1].toInt() : 0,
                        ColSpan = pitem.colSpan,
                        DynamicLayout = "",
                        FldOrder = fldOrder++,
                        Hidden = pitem.hidden == true ? 1 : 0,
                        HideLabel = pitem.hideLabel == true ? 1 : 0,
                        ShowType = pitem.typ,
                        Title = pitem.label,
                        InputStyle = pitem.sty,
                        ChartId = pitem.typ == Enum_MbInventoryItemAdvShowType.chart ? pitem.chart.ChartId : 0,
                        Style = pitem.style,
                    });

                }

                rng.AutoExpend = 1;
                rng.ColNumEachNum = part.coln;
                rng.DftState = part.dftState;
                rng.FldsInGrid = part.fldsInGrid == null || part.fldsInGrid.Count() == 0
                                 ? ""
                                 : ConvertHelper.ToJson(new FldIdNames()
                                 {
                                     FldIds = string.Join(",", part.fldsInGrid),
                                     FldNames = string.Join(",", part.fldNamesInGrid),
                                     Totals = string.Join(",", part.totalFlds),
                                     Widths = string.Join(",", part.colWidthsInGrid)
                                 });
                rng.FldsInList = part.fldsInList == null || part.fldsInList.Count() == 0
                                 ? ""
                                 : ConvertHelper.ToJson(new FldIdNames()
                                 {
                                     FldIds = string.Join(",", part.fldsInList),
                                     FldNames = string.Join(",", part.fldNamesInList)
                                 });
                rng.FldTitlePos = FromLayoutUtils.SetPartLayout(part.partLayout);
                rng.FstRowLabel = part.fstRowLabel == true ? 1 : 0;
                rng.HideLabel = part.hideLabel == true ? 1 : 0;
                rng.LeftFixColNum = part.leftFixColNum;
                rng.Items = rngItems;
                rng.RecLayout = part.recLayout;
                rng.ScenarioId = scenario.ScenarioId;
                rng.RangeOrder = rangOrder;
                // TabId is first set from the part and then replaced by tabId at the later
                // assignment, so the stored table is the last field item's table.
                rng.TabId = part.tabId;
                rng.ShowType = mbFuncInfo.LinkId == tabId.ToString()
                               ? Enum_RangeShowType.form
                               : Enum_RangeShowType.relatedTable;
                rng.ListTitleFldId = part.listTitleFld.toInt();
                rng.RangeId = rangeId;
                rng.ListId = 0;
                rng.RangeTitle = part.name;
                rng.RangeShowTitle = part.title == true ? 1 : 0;
                rng.TabId = tabId;
                rng.CrossMark = part.mark;
                rng.Style = part.style;
                if (!rangeRepo.Save(rng))
                {
                    EchoError(rangeRepo);
                }

                rangOrder++;
                rangeId++;
            }

            if (!funcInfoRepo.CommitTrans(ref transBegined))
            {
                EchoError(funcInfoRepo);
            }

            return Api();
        }

        // Checks and fills in watermark settings before a function is saved. Use type 0 clears the
        // range, and any other use type needs a range. Use type 1 needs watermark text or an
        // image. Text is converted through Desc2Spec_, the font color is rebuilt as opaque RGB,
        // and an image's size is read from the file.
        private void BindWaterMark(TmpProp tmpProp, MbFuncInfo func)
        {
            if (tmpProp.waterMarkingUseType == 0 && !string.IsNullOrEmpty(tmpProp.waterMarkingUseRange))
            {
                tmpProp.waterMarkingUseRange = "";
            }
            if (tmpProp.waterMarkingUseType != 0 && string.IsNullOrEmpty(tmpProp.waterMarkingUseRange))
            {
                EchoError(-1, Util.GetString(mRm, "R84592", "请选择水印的应用范围"));
            }

            #region 保存水印 

            if (tmpProp.waterMarkingUseType == 1)
            {
                if (tmpProp.waterMarking.WaterMarking.Type == 0)
                {
                    if (string.IsNullOrEmpty(tmpProp.waterMarking.WaterMarking.Word))
                    {
                        EchoError(-1, Util.GetString(mRm, "R84593", "水印内容不能为空"));
                    }

                    tmpProp.waterMarking.WaterMarking.Word = Desc2Spec_(func.LinkType, func.LinkId, tmpProp.waterMarking.WaterMarking.Word, true);

                    var colorStr = tmpProp.waterMarking.WaterMarking.FontColor.Name;
                    // An eight-character color name starting with "ff" is taken as opaque ARGB
                    // hex. "ff1a2b3c" gives R=26, G=43 and B=60. Named colors, which do not have
                    // that form, are kept as they are.
                    if (colorStr.Length == 8 && colorStr.StartsWith("ff"))
                    {
                        colorStr = "#" + colorStr.Substring(2);
                        int r = Convert.ToInt32("0x" + colorStr.Substring(1, 2), 16);  //转换得到R值 
                        int g = Convert.ToInt32("0x" + colorStr.Substring(3, 2), 16);  //转换得到G值 
                        int b = Convert.ToInt32("0x" + colorStr.Substring(5, 2), 16);  //转换得到B值
                        tmpProp.waterMarking.WaterMarking.FontColor = System.Drawing.Color.FromArgb(r, g, b);
                    }
                }
                else if (string.IsNullOrEmpty(tmpProp.waterMarking.WaterMarking.ImagePath))
                {
                    EchoError(-1, Util.GetString(mRm, "R84594", "请选择水印图片"));
                }

                var pth = tmpProp.waterMarking.WaterMarking.ImagePath;
                if (!string.IsNullOrWhiteSpace(pth))
                {
                    // An image path is cut to start at "chart/" and mapped to a server path. Other
                    // paths have forward slashes turned into backslashes. The image is then opened
                    // to record its height and width.
                    var chartIndex = pth.IndexOf("chart/");
                    if (chartIndex >= 0)
                    {
                        pth = pth.Substring(chartIndex);
                    }
                    if (pth.StartsWith("chart/"))
                    {
                        pth = Util.MapPath(pth);
                    }
                    else
                    {
                        pth = pth.Replace("/", "\\");
                    }

                    using (var stream = ExportUtil.GetMemoryStream(pth))
                    {
                        System.Drawing.Bitmap image = new System.Drawing.Bitmap(stream);
                        tmpProp.waterMarking.WaterMarking.ImgHeight = image.Height;
                        tmpProp.waterMarking.WaterMarking.ImgWidth = image.Width;
                    }

                }

                tmpProp.waterMarking.WaterMarking.ImagePath = pth;
                tmpProp.waterMarking.RtId = func.LinkId;
                tmpProp.waterMarking.UseFor = CESEnum_WaterMarkingUseFor.form;
            }

            // The function always takes the posted range, use type and watermark object, even when
            // use type is not 1 and the checks above were skipped.
            func.WaterMarkingUseRange = tmpProp.waterMarkingUseRange;
            func.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)tmpProp.waterMarkingUseType;
            func.ESWaterMarking = tmpProp.waterMarking;

            #endregion

        }
        // The query version of SaveTmpProp. It handles the icon, name, enabled and visitor flags,
        // and watermark, and sets the link type to AskSheet. It does not touch template properties
        // such as auto-save or prompt-next settings.
        public ApiResult SaveQryProp()
        {
            var tmpProp = ConvertHelper.ToJsonObj<TmpProp>(Request["PostStr"]);
            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var func = funcInfoRepo.GetFuncInfoByLinkId(tmpProp.id, true);
            if (func == null)
            {
                EchoError(funcInfoRepo);
            }

            if (tmpProp.icon.Contains("chart/"))
            {
                tmpProp.icon = tmpProp.icon.Substring(tmpProp.icon.IndexOf("chart/"));
                func.Icon = Util.MapPath(tmpProp.icon);
                func.IconProp = "";
            }
            else
            {
                func.Icon = "";
                func.IconProp = ConvertHelper.ToJson(new { icon = tmpProp.icon, iconProp = tmpProp.iconProp });
            }
            func.LinkId = tmpProp.id;
            func.FuncName = tmpProp.title;
            func.FuncNo = tmpProp.title;
            func.Enable = tmpProp.enable;
            func.Visitor = tmpProp.visitor;
            func.LinkType = (int)MbFuncLinkType.AskSheet;
            BindWaterMark(tmpProp, func);

            if (func.FormList == 0)
            {
                var funcRepo = new MbInventoryListRepository(st, func.LinkType == (int)MbFuncLinkType.AskSheet);
                var formList = new MbInventoryList();
                funcRepo.Save(formList);
                func.FormList = formList.ListId;
            }

            if (!funcInfoRepo.Save(ref func, true))
            {
                EchoError(funcInfoRepo);
            }

            ClrVisitorCache();

            return Api();

        }

        // Finds the table id and field name for a field id, first among the query's own fields and
        // then sub-table by sub-table, taking the first match. When nothing matches, dtId and
        // fldName keep the caller's values, which the callers below set to 0 and "".
        private void GetDtIdByFldId(cESQry qry, int fldId, ref int dtId, ref string fldName)
        {
            var fld = qry.Flds.FirstOrDefault(o => o.FldId == fldId);
            if (fld != null)
            {
                dtId = fld.DtId;
                fldName = fld.FldName;
            }
            else
            {
                foreach (var sub in qry.SubTabs)
                {
                    fld = sub.Flds.FirstOrDefault(o => o.FldId == fldId);
                    if (fld != null)
                    {
                        dtId = fld.DtId;
                        fldName = fld.FldName;
                        break;
                    }
                }
            }
        }
        // The query version of SaveInventorySet. Field ids are posted as plain integers and
        // resolved to table and name through the query definition. The list id is forced to the
        // function's FormList. The result is cached under "MbQryList-" and saved to the database
        // only when saveToDb is 1.
        public ApiResult SaveQryInventorySet()
        {
            var rtId = Request["id"];
            var saveToDb = ConvertHelper.ToInt32(Request["saveToDb"]);
            var post = ConvertHelper.ToJsonObj<ListSpec>(Request["PostStr"]);

            #region 获取信息

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId);

            var qryRepo = new ESQryRepo();
            qryRepo.Connect(st);
            var qryObj = qryRepo.GetOne(mbFuncInfo.LinkId.toInt(), true);

            var invListRepo = new MbInventoryListRepository(st, true);
            var inventoryList = invListRepo.GetOne(mbFuncInfo.FormList);
            inventoryList = inventoryList ?? new MbInventoryList();

            #endregion

            #region 明细字段

            inventoryList.TitleFldId = string.IsNullOrWhiteSpace(post.titleFld) ? 0 : post.titleFld.toInt();
            inventoryList.IconFldId = string.IsNullOrWhiteSpace(post.iconFld) ? 0 : post.iconFld.toInt();
            inventoryList.LocFldId = string.IsNullOrWhiteSpace(post.locFld) ? 0 : post.locFld.toInt();
            inventoryList.ColNumEachRow = post.coln;
            inventoryList.FldTitlePos = FromLayoutUtils.SetPartLayout(post.partLayout);
            inventoryList.ListId = mbFuncInfo.FormList;
            inventoryList.ShowType = (Enum_MbInventoryShowType)ConvertHelper.ToInt32(post.typ);
            inventoryList.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)post.multiFldArrange;
            inventoryList.ContainTitle = inventoryList.MultiFldArrange != Enum_MbInventoryMultiFldArrange.oneColumn ? post.containTitle : false;

            inventoryList.Items.Clear();
            foreach (var item in post.descFlds)
            {
                var fld = ConvertHelper.ToInt32(item);
                var tabId = 0;
                var fldName = "";
                GetDtIdByFldId(qryObj, fld, ref tabId, ref fldName);
                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = mbFuncInfo.FormList,
                    FldId = fld,
                    TabId = tabId,
                    FldName = fldName
                });
            }
            foreach (var item in post.filterFlds)
            {
                var fld = ConvertHelper.ToInt32(item.FldId);
                var tabId = 0;
                var fldName = "";
                GetDtIdByFldId(qryObj, fld, ref tabId, ref fldName);
                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = mbFuncInfo.FormList,
                    FldId = fld,
                    TabId = tabId,
                    FldName = fldName,
                    UseType = item.UseText ? Enum_MbFldUseType.filterTextFld : Enum_MbFldUseType.filter
                });
            }
            foreach (var item in post.totalFlds)
            {
                var fld = ConvertHelper.ToInt32(item);
                var tabId = 0;
                var fldName = "";
                GetDtIdByFldId(qryObj, fld, ref tabId, ref fldName);
                inventoryList.Items.Add(new MbInventoryItem()
                {
                    ListId = mbFuncInfo.FormList,
                    FldId = fld,
                    TabId = tabId,
                    FldName = fldName,
                    UseType = Enum_MbFldUseType.total
                });
            }

            #endregion
            inventoryList.ItemAdvs = new List<MbInventoryItemAdv>();
            foreach (var item in post.items)
            {
                if (item.typ == Enum_MbInventoryItemAdvShowType.rtField)
                {
                    // The field id is the part after the dot in the item id. Non-field items are
                    // stored with FldId 0 and their SysVar.
                    var fldId = ConvertHelper.ToInt32(item.id.Split('.')[1]);
                    var tabId = 0;
                    var fldName = "";
                    GetDtIdByFldId(qryObj, fldId, ref tabId, ref fldName);
                    inventoryList.ItemAdvs.Add(new MbInventoryItemAdv()
                    {
                        HideLabel = item.hideLabel == true ? 1 : 0,
                        ColSpan = item.colSpan,
                        ListId = mbFuncInfo.FormList,
                        FldId = fldId,
                        Title = item.label,
                        ShowType = item.typ,
                        TabId = tabId,
                        FldName = fldName,
                        Style = item.style,
                    });
                }
                else
                {
                    inventoryList.ItemAdvs.Add(new MbInventoryItemAdv()
                    {
                        HideLabel = item.hideLabel == true ? 1 : 0,
                        ColSpan = item.colSpan,
                        ListId = inventoryList.ListId,
                        FldId = 0,
                        Title = item.label,
                        ShowType = item.typ,
                        SysVar = item.sysVar,
                        Style = item.style,
                    });
                }
            }

            WebCache.Set("MbQryList-" + st.db + "-" + rtId, inventoryList, 5);

            if (saveToDb == 1)
            {
                if (!invListRepo.Save(inventoryList))
                {
                    EchoError(invListRepo);
                }
                if (mbFuncInfo.FormList != inventoryList.ListId)
                {
                    mbFuncInfo.FormList = inventoryList.ListId;
                    if (!funcInfoRepo.Save(ref mbFuncInfo, true))
                    {
                        EchoError(funcInfoRepo);
                    }
                }
            }

            return Api();
        }
        #endregion


        // Returns every template class combined with its mobile settings. When a mobile record
        // exists, its folder name is used, and its icon name from IconProp takes precedence over a
        // relative icon path. Classes without a mobile record are returned as built from the
        // template class alone.
        public ApiResult GetTmpClass()
        {
            var tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            var allClasss = tmpClassRepo.GetAll();
            if (tmpClassRepo.ErrNumber != 0)
            {
                EchoError(tmpClassRepo);
            }

            var mbTmpClassRepo = new MbTmpClassRepository();
            mbTmpClassRepo.Connect(st);
            var mbTmpClasss = mbTmpClassRepo.GetAll();
            if (tmpClassRepo.ErrNumber != 0)
            {
                EchoError(tmpClassRepo);
            }
            var clss = new List<MbTmpClass>();

            foreach (var cls in allClasss)
            {
                var tmpClass = new MbTmpClass(cls);
                var mbTmpCls = mbTmpClasss.FirstOrDefault(o => o.ClassId == cls.ClassId);
                if (mbTmpCls != null)
                {
                    var extJson = string.IsNullOrWhiteSpace(mbTmpCls.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(mbTmpCls.IconProp);
                    tmpClass.FolderName = mbTmpCls.FolderName;
                    if (!string.IsNullOrWhiteSpace(mbTmpCls.Icon))
                    {
                        // Icon paths are made relative before they are sent.
                        mbTmpCls.Icon = Util.MakeRelative(mbTmpCls.Icon);
                    }

                    tmpClass.Icon = extJson == null ? mbTmpCls.Icon : extJson.icon;
                    tmpClass.IconProp = ConvertHelper.ToJson(extJson == null ? new IconColorProp() { useThemeColor = true } : extJson.iconProp);
                }

                clss.Add(tmpClass);
            }

            return Api(new { tmpClass = clss });
        }

        // Sets the enabled flag on each function in a comma-separated list of link ids, skipping
        // empty entries. Existing records are saved only when the flag actually changes.
        public ApiResult BatchFuncEnable(string linkIds, bool enable)
        {
            if (string.IsNullOrWhiteSpace(linkIds))
            {
                return Api(-1, Util.GetString(mRm, "R84054", "参数错误"));
            }

            var funcInfoRepo = new MbFuncInfoRepository(st);

            foreach (string linkId in linkIds.Split(','))
            {
                if (string.IsNullOrWhiteSpace(linkId))
                {
                    continue;
                }

                var func = funcInfoRepo.GetFuncInfoByLinkId(linkId);

                if (func == null || func.FuncId == 0)
                {
                    // A link id without a dot that parses to a positive number, such as "12", is
                    // treated as a form. An id such as "12.3" is not. Either kind is created
                    // through InitFormOrQryFunc with the requested enabled flag.
                    var isForm = (!linkId.Contains(".") && linkId.toInt() > 0);
                    InitFormOrQryFunc(linkId, isForm, enable);
                    continue;
                }

                if (func.Enable != enable)
                {
                    func.Enable = enable;
                    if (!funcInfoRepo.Save(ref func, false))
                    {
                        EchoError(funcInfoRepo);
                    }
                }
            }

            return Api();

        }




        #region 页面编辑器中，预览界面

        // Builds a preview of one form layout for the editor, using a connection opened for the
        // given database. The layout is chosen by wftid: "_fill", "_read", "_prt" or a task id. A
        // missing scenario becomes a fill placeholder, and missing ranges are built from the
        // tables.
        public ActionResult PreviewForm(string rtId, string db, string wftid = "_fill")
        {

            var conn = GetConnBeforeLogin("", 0, db);
            // The preview connection's working directory is set to the chart path of the current
            // session.
            conn.loginInfo.workDir = Util.GetChartPath(st.loginInfo.sesId);

            #region 表单部分

            var layouts = new List<object>();
            var flag = 0;
            var triggers = new List<Trigger>();

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(conn);
            var mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            mbFuncInfo = mbFuncInfo == null ? new MbFuncInfo() : mbFuncInfo;
            if (mbFuncInfo.FuncId == 0) //自动加入一个填表界面
            {
                InitFormOrQryFunc(rtId, true, false);
                mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(rtId, true);
            }

            var actionBars = new List<object>();
            var chartRepo = new MbChartRepository(conn);
            var senarioRepo = new MbScenarioRepository(conn);
            var senarios = senarioRepo.GetAll(mbFuncInfo.FuncId);
            MbScenario scenario = null;

            switch (wftid)
            {
                case "_fill":
                    scenario = senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.fillData);
                    break;
                case "_read":
                    scenario = senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.readData);
                    break;
                case "_prt":
                    scenario = senarios.FirstOrDefault(o => o.ScenarioType == Enum_ScenarioType.printData);
                    break;
                default:
                    scenario = senarios.FirstOrDefault(o => o.TId == ConvertHelper.ToInt32(wftid));
                    break;
            }

            if (scenario == null) //自动加入一个填表界面
            {
                scenario = new MbScenario()
                {
                    ScenarioId = 0,
                    TId = 0,
                    ScenarioType = Enum_ScenarioType.fillData,
                    ShowType = Enum_ScenarioShowType.mixedView
                };
            }

            if (!string.IsNullOrEmpty(scenario.ActionBar))
            {
                actionBars.Add(ConvertHelper.ToJsonObj<ActionBar>(scenario.ActionBar));
            }

            var rttRepo = new ESRtTableRepo();
            rttRepo.Connect(conn);
            var rtts = rttRepo.GetAll(rtId, true, false, false, false);

            var oRttTabs = WebUtility.ToRtTableList(rtts);

            //下拉选项
            Dictionary<int, ArrayList> dropDowns = new Dictionary<int, ArrayList>();
            Dictionary<int, bool> checkDict = new Dictionary<int, bool>();

            ESStdFormControls stdFormControls = new ESStdFormControls();
            var stdFormCtlRepo = new ESStdFormControlRepo();
            stdFormCtlRepo.Connect(conn);

            // thisConn is replaced with a wrapper around the preview connection before dropdowns
            // are loaded, because GetDropdown receives thisConn. The rest of this request keeps
            // using the new value.
            thisConn = new ConnInfo();
            thisConn.m_stateForBradeTix = conn;
            foreach (var oRttTab in oRttTabs)
            {
                foreach (var fld in oRttTab.Fields.Where(o => o.StdType == (int)CESEnum_StdType.glbDropDown || o.StdType == (int)CESEnum_StdType.glbCheckbox))
                {
                    if (!dropDowns.ContainsKey(fld.StdId))
                    {
                        if (fld.StdType == 3)
                        {
                            // A dropdown that fails to load is skipped silently. Its fields then
                            // show the placeholder options.
                            try
                            {
                                dropDowns.Add(fld.StdId, EsWeb.Utility.EsWebCore.GetDropdown(thisConn, fld.StdId));
                            }
                            catch
                            { }
                        }
                        else
                        {
                            if (!stdFormControls.ContainsId(fld.StdId))
                            {
                                var stdCtl = stdFormCtlRepo.GetOne(fld.StdId);
                                stdFormControls.Add(stdCtl.Id.ToString(), stdCtl, stdCtl.Id);
                            }
                            var tempStdCtl = stdFormControls.ItemById(fld.StdId);
                            dropDowns.Add(fld.StdId, new ArrayList(tempStdCtl.ValSet.Select(o => o.Val).ToArray()));
                        }
                    }
                    if (fld.StdType == 12)
                    {
                        // checkDict is keyed by RtfId here, the id MbRangItem2PartItem uses for
                        // its multi lookup.
                        checkDict.Add(fld.RtfId, stdFormControls.ItemById(fld.StdId).ControlType == CESEnum_StdFormControlType.checkbox);
                    }
                }
            }

            // A scenario with no range list gets default ranges from the tables before parts are
            // built.
            if (scenario.RangeList == null)
            {
                scenario.RangeList = EsFuncBook.MakeDefaultMbRanges(rtts);
            }
            var parts = MbRanges2LayoutParts(scenario.RangeList, rtts, dropDowns, checkDict, triggers, wftid);

            layouts.Add(NewSenialLayout(parts, wftid, (int)scenario.ShowType, false));
            if (actionBars.Count == 0)
            {
                actionBars.Add(new
                {
                    type = "link",
                    items = new List<object>(),
                    showLabel = true,
                    showPosition = "top",
                    style = "text"
                });
            }
            #endregion
            MakeWaterMarkingWrapper(mbFuncInfo);
            // showType is always 0 (flag), prtCfg is always "{}", and listSpec is an empty object
            // in the preview.
            return Api(new
            {
                actionBars = actionBars,
                dftActIsFlw = mbFuncInfo.DirectFill ? 1 : 2,
                //以下是前端页面必须的数据
                autoSavePromptFlds = "",
                id = mbFuncInfo.LinkId,
                funcName = mbFuncInfo.FuncName,
                showType = flag,
                layouts = layouts,
                listSpec = new object(),
                mbFuncName = mbFuncInfo.LinkName,
                customFlows = new List<object>(),
                staffStaffFlwDesign = new List<object>(),
                dynamicLayout = triggers,
                isOuterLink = mbFuncInfo.IsOuterLink,
                linkUserId = mbFuncInfo.LinkUserId,
                linkUserName = mbFuncInfo.LinkUserName,
                charts = AddJsConfgOnForm(st, false, false),
                waterMarking = mbFuncInfo.ESWaterMarking,
                waterMarkingUseRange = mbFuncInfo.WaterMarkingUseRange,
                waterMarkingUseType = mbFuncInfo.WaterMarkingUseType,
                prtCfg = "{}",
            });
        }

        // Builds a preview of a query's layout from its first scenario only. Stored ranges become
        // parts. When there are none, a single part with style 2 is built from the query's main
        // fields.
        public ActionResult PreviewQry(string qryId, string db)
        {
            var conn = GetConnBeforeLogin("", 0, db);
            conn.loginInfo.workDir = Util.GetChartPath(st.loginInfo.sesId);
            //获取qrys的定义，

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(conn);
            var mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(qryId, true);
            mbFuncInfo = mbFuncInfo == null ? new MbFuncInfo() : mbFuncInfo;
            if (mbFuncInfo.FuncId == 0) //自动加入一个填表界面
            {
                InitFormOrQryFunc(qryId, true, false);
                mbFuncInfo = funcInfoRepo.GetFuncInfoByLinkId(qryId, true);
            }

            var qryRepo = new ESQryRepo();
            qryRepo.Connect(conn);
            var qryObj = qryRepo.GetOne(mbFuncInfo.LinkId.toInt(), true);

            var senarioRepo = new MbScenarioRepository(conn);

            //获取表单界面
            var senarios = senarioRepo.GetAll(mbFuncInfo.FuncId);
            var layouts = new List<object>();

            if (senarios.Count == 0) //自动加入一个界面
            {
                senarios.Add(new MbScenario()
                {
                    ScenarioId = 0,
                });
            }

            var scenario = senarios[0];
            var rngs = scenario.ScenarioId == 0 ? new List<MbRange>() : scenario.RangeList;
            var parts = new List<Layout.Part>();
            foreach (var rng in rngs)
            {

                var items = new List<PartItem>();
                if (rng.Items != null && rng.Items.Count > 0)
                {
                    var listTitleFldName = "";
                    foreach (var ri in rng.Items)
                    {
                        if (rng.ListTitleFldId > 0 && ri.RtfId == rng.ListTitleFldId)
                        {
                            listTitleFldName = ri.fldAliasOrName;
                        }
                        items.Add(MbRangItem2PartItem(ri, null, null, null, rng.TabId));
                    }
                    // A range without its own title takes the query's name, or an empty name when
                    // the query was not found.
                    var name = !string.IsNullOrWhiteSpace(rng.RangeTitle) ? rng.RangeTitle : (qryObj != null ? qryObj.Name : "");

                    parts.Add(MbRange2LayoutPart(items, rng.TabId, name, listTitleFldName, parts.Count + 1, rng, null, qryObj));
                }
            }

            if (parts.Count == 0)
            {
                var items = new List<PartItem>();
                foreach (var f in qryObj.Flds)
                {
                    items.Add(new PartItem(f));
                }
                var tabId = qryObj.Flds.Count > 0 ? qryObj.Flds[0].DtId : 0;
                // The fallback part takes its number from the table id, so its id reads
                // "p_<tabId>".
                parts.Add(NewLayoutPart(items, 2, tabId, qryObj.Name, "", tabId, tabId));
            }

            layouts.Add(new
            {
                actionBarStyle = "solid",
                showPosition = "top",
                btns = new List<object>(),
                customActionBar = false,
                parts = parts,
                wftid = "",
                showType = (int)scenario.ShowType,
            });

            MakeWaterMarkingWrapper(mbFuncInfo);

            return Api(new
            {
                actionBars = new List<string>(),
                autoSavePromptFlds = new List<string>(),
                dftActIsFlw = 2,
                id = "",
                funcId = mbFuncInfo.LinkId,
                funcName = mbFuncInfo.FuncName,
                layouts = layouts,
                listSpec = new ListSpec(),
                mbFuncName = mbFuncInfo.LinkName,
                allFields = new List<object>(),
                phoneFields = new List<object>(),
                customFlows = new List<object>(),
                dynamicLayout = "",
                isOuterLink = false,
                linkUserId = mbFuncInfo.LinkUserId,
                linkUserName = mbFuncInfo.LinkUserName,
                charts = AddJsConfgOnForm(st, false, false),
                waterMarking = mbFuncInfo.ESWaterMarking,
                waterMarkingUseRange = mbFuncInfo.WaterMarkingUseRange,
                waterMarkingUseType = mbFuncInfo.WaterMarkingUseType,
                prtCfg = "{}",
            });
        }

        #endregion

        // Saves a template class's mobile settings: folder name, and an icon that is either a
        // mapped "chart/" file path or an icon name stored in IconProp. The class record is found
        // by classId and saved under the same id.
        public ApiResult SaveMbTmpClass()
        {
            var classProp = ConvertHelper.ToJsonObj<TmpClassProp>(Request["PostStr"]);
            var mbTmpClassRepo = new MbTmpClassRepository();
            mbTmpClassRepo.Connect(st);
            var tmpClass = mbTmpClassRepo.GetOne(classProp.classId);
            if (classProp.icon.Contains("chart/"))
            {
                classProp.icon = classProp.icon.Substring(classProp.icon.IndexOf("chart/"));
                tmpClass.Icon = Util.MapPath(classProp.icon);
                tmpClass.IconProp = "";
            }
            else
            {
                tmpClass.Icon = "";
                tmpClass.IconProp = ConvertHelper.ToJson(new { icon = classProp.icon, iconProp = classProp.iconProp });
            }

            tmpClass.ClassId = classProp.classId;
            tmpClass.FolderName = classProp.folderName;
            if (!mbTmpClassRepo.Save(tmpClass))
            {
                EchoError(mbTmpClassRepo);
            }

            return Api();
        }

        // Returns the data for the function tree: every template class flattened with superId and
        // path, so the client can build the hierarchy, plus the class-function data from
        // GetFuncClass and the recently viewed list.
        public ApiResult GetFuncsTree(bool withQry = true)
        {
            var tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            var allClasss = tmpClassRepo.GetAll();
            if (tmpClassRepo.ErrNumber != 0)
            {
                EchoError(tmpClassRepo);
            }

            var M = new cESM();
            M.Connect(st);
            // The recent list is the same comma-separated list that GetFormLayout and GetQryLayout
            // add to.
            var recent = M.GetURecent(this.thisConn.m_stateForBradeTix.loginInfo.userId, Enum_URecType.viewcfg);

            var funcInfoRepo = new MbFuncInfoRepository();
            funcInfoRepo.Connect(st);
            var funcClasses = funcInfoRepo.GetFuncClass(true);

            return Api(new
            {
                classes = allClasss.Select(t => new
                {
                    name = t.ClassName,
                    id = t.ClassId,
                    fullName = t.FullName,
                    superId = t.SuperId,
                    path = t.Path
                }),
                funcClasses = funcClasses,
                recent = recent
            });
        }
    }
}
