/*
 * Saves rule definitions posted from a rule designer and contains helpers that turn field lists
 * into rows in local tables. SaveWBFormula reads the rule type, ids, join conditions and related
 * tables from the request. It deserializes the posted rule into the model for that type, copies
 * the fields onto a new object or the stored one, and then adds or updates it through that type's
 * repository. GetInputFlds walks an XML field list and appends descriptor strings to a comma list.
 * Data2Local parses a comma list of name:value items and inserts one row per table group into
 * local tables. It uses _GetV to normalise each value and decide whether it is null, and DbType_
 * to pick the column type.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml;
namespace EsWeb.Controllers
{

    public partial class TmpDesignController : BaseApiController
    {
        #region 流程设计-规则设计
        /// <summary>
        /// The ruleType value picks one switch branch, and each branch pairs one model class with
        /// its repository. A type with no matching case saves nothing and still returns Api().
        /// </summary>
        public ApiResult SaveWBFormula()
        {
            // The same request value is read again with ToInt32 inside each branch to set RuleType
            // on the saved object, so the switch and the stored type come from one parameter.
            Enum_RuleType emType = (Enum_RuleType)ConvertHelper.ToInt16(Request["ruleType"]);
            string rtId = Request["rtId"];
            string ruleId = Request["ruleId"];
            // conds is used only by the ROW_INS_DT group, where it becomes JoinCond. The ROW_JS,
            // ROW_DEL and CREATE_ROW branches do not read dsModels.
            List<LinkCondParam> conds = ConvertHelper.ToJsonObj<List<LinkCondParam>>(Request["conds"]);
            List<RulesDsModel> dsModels = ConvertHelper.ToJsonObj<List<RulesDsModel>>(Request["tabs"]);

            switch (emType)
            {
                case Enum_RuleType.CELL_JS:
                    // Only the rule payload is URL-decoded before JSON parsing; conds and tabs are
                    // parsed as they arrive.
                    cRuleUpd o1 = ConvertHelper.ToJsonObj<cRuleUpd>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleUpdRepo r1 = new cRuleUpdRepo();
                    r1.Connect(thisConn.m_stateForBradeTix);
                    cRuleUpd ru1 = new cRuleUpd();
                    // A blank ruleId means a new rule built on a default object. Otherwise the
                    // stored rule is loaded first, so properties this branch does not copy keep
                    // their stored values. If that lookup returns null, the repository is passed
                    // to EchoError.
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru1 = r1.GetOne(ruleId);
                        if (ru1 == null)
                        {
                            EchoError(r1);
                        }
                    }
                    // RuleId and RtId come from the request parameters, not from the posted rule
                    // object. A blank ruleId is copied as is, and Add is chosen below.
                    ru1.RuleId = ruleId;
                    ru1.RtId = rtId;
                    ru1.RuleName = o1.RuleName;
                    ru1.UseIsNull = o1.UseIsNull;
                    ru1.AppHide = o1.AppHide;
                    ru1.AppMenu = o1.AppMenu;
                    ru1.Op = o1.Op;
                    ru1.WftIds = o1.WftIds;
                    ru1.UpdTmpCase = o1.UpdTmpCase;
                    ru1.UpdWfHisData = o1.UpdWfHisData;
                    ru1.NotTriggerWi = o1.NotTriggerWi;
                    ru1.RtIdDest = o1.RtIdDest;
                    ru1.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    // The list is cleared before the posted entries are added, so the saved
                    // SetManner replaces the stored list rather than merging with it.
                    ru1.SetManner.Clear();
                    ru1.SetManner.AddRange(o1.SetManner);
                    ru1.DtIdDest = o1.DtIdDest;
                    ru1.DtNameDest = o1.DtNameDest;
                    ru1.FilterCond = o1.FilterCond;
                    ru1.ExecCond = o1.ExecCond;
                    ru1.RuleRemark = o1.RuleRemark;
                    // The ids of the posted tabs are joined with commas. For example, tabs with
                    // ids 3 and 7 give "3,7", and an empty tabs array gives an empty string.
                    ru1.Rela.RelaDataTables =
                        string.Join(",", dsModels.Select(o => o.Id));
                    ru1.AppVBA = o1.AppVBA;
                    ru1.ReSave = o1.ReSave;
                    // MakeDesc runs after every property has been copied, so it sees the final
                    // values before the save.
                    ru1.MakeDesc();
                    // Add or Update is chosen the same way as the load above: blank ruleId adds
                    // and any other value updates. The object is passed by ref, so the repository
                    // can replace it. A false result sends the repository to EchoError.
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r1.Add(ref ru1) : r1.Update(ref ru1)))
                    {
                        EchoError(r1);
                    }
                    break;
                case Enum_RuleType.CELL_INS:
                    // CELL_INS follows the same load, copy and save steps as CELL_JS, and also
                    // copies Matcher and DistinctFromSelf.
                    cRuleInsDetail o3 = ConvertHelper.ToJsonObj<cRuleInsDetail>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleInsDetailRepo r3 = new cRuleInsDetailRepo();
                    r3.Connect(thisConn.m_stateForBradeTix);
                    cRuleInsDetail ru3 = new cRuleInsDetail();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru3 = r3.GetOne(ruleId);
                        if (ru3 == null)
                        {
                            EchoError(r3);
                        }
                    }
                    ru3.RuleId = ruleId;
                    ru3.RtId = rtId;
                    ru3.RuleName = o3.RuleName;
                    ru3.UseIsNull = o3.UseIsNull;
                    ru3.AppHide = o3.AppHide;
                    ru3.AppMenu = o3.AppMenu;
                    ru3.Op = o3.Op;
                    ru3.WftIds = o3.WftIds;
                    ru3.UpdTmpCase = o3.UpdTmpCase;
                    ru3.UpdWfHisData = o3.UpdWfHisData;
                    ru3.RtIdDest = o3.RtIdDest;
                    ru3.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru3.SetManner.Clear();
                    ru3.SetManner.AddRange(o3.SetManner);
                    ru3.DtIdDest = o3.DtIdDest;
                    ru3.Matcher = o3.Matcher;
                    ru3.DtNameDest = o3.DtNameDest;
                    ru3.FilterCond = o3.FilterCond;
                    ru3.RuleRemark = o3.RuleRemark;
                    ru3.Rela.RelaDataTables =
                        string.Join(",", dsModels.Select(o => o.Id));
                    ru3.AppVBA = o3.AppVBA;
                    ru3.DistinctFromSelf = o3.DistinctFromSelf;
                    ru3.NotTriggerWi = o3.NotTriggerWi;
                    ru3.ReSave = o3.ReSave;
                    ru3.ExecCond = o3.ExecCond;
                    ru3.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r3.Add(ref ru3) : r3.Update(ref ru3)))
                    {
                        EchoError(r3);
                    }
                    break;
                case Enum_RuleType.CELL_DEL:
                    // CELL_DEL copies no SetManner list and no NotTriggerWi. Otherwise it follows
                    // the same load, copy and save steps.
                    cRuleDelDetail o4 = ConvertHelper.ToJsonObj<cRuleDelDetail>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleDelDetailRepo r4 = new cRuleDelDetailRepo();
                    r4.Connect(thisConn.m_stateForBradeTix);
                    cRuleDelDetail ru4 = new cRuleDelDetail();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru4 = r4.GetOne(ruleId);
                        if (ru4 == null)
                        {
                            EchoError(r4);
                        }
                    }
                    ru4.RuleId = ruleId;
                    ru4.RtId = rtId;
                    ru4.RuleName = o4.RuleName;
                    ru4.UseIsNull = o4.UseIsNull;
                    ru4.AppHide = o4.AppHide;
                    ru4.AppMenu = o4.AppMenu;
                    ru4.Op = o4.Op;
                    ru4.WftIds = o4.WftIds;
                    ru4.UpdTmpCase = o4.UpdTmpCase;
                    ru4.UpdWfHisData = o4.UpdWfHisData;
                    ru4.RtIdDest = o4.RtIdDest;
                    ru4.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru4.DtIdDest = o4.DtIdDest;
                    ru4.DtNameDest = o4.DtNameDest;
                    ru4.FilterCond = o4.FilterCond;
                    ru4.RuleRemark = o4.RuleRemark;
                    ru4.Rela.RelaDataTables =
                        string.Join(",", dsModels.Select(o => o.Id));
                    ru4.AppVBA = o4.AppVBA;
                    ru4.ReSave = o4.ReSave;
                    ru4.ExecCond = o4.ExecCond;
                    ru4.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r4.Add(ref ru4) : r4.Update(ref ru4)))
                    {
                        EchoError(r4);
                    }
                    break;
                case Enum_RuleType.ROW_JS:
                    // ROW_JS works with FillManner instead of SetManner and copies the fill,
                    // quick-open and auto-commit settings. It leaves Rela.RelaDataTables as loaded
                    // or default.
                    cRuleNewCase o2 = ConvertHelper.ToJsonObj<cRuleNewCase>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleNewCaseRepo r2 = new cRuleNewCaseRepo();
                    r2.Connect(thisConn.m_stateForBradeTix);
                    cRuleNewCase ru2 = new cRuleNewCase();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        // This lookup passes false as a second argument, unlike the cell rule
                        // repositories above.
                        ru2 = r2.GetOne(ruleId, false);
                        if (ru2 == null)
                        {
                            EchoError(r2);
                        }
                    }
                    ru2.RuleId = ruleId;
                    ru2.RtId = rtId;
                    ru2.RuleName = o2.RuleName;
                    ru2.UseIsNull = o2.UseIsNull;
                    ru2.AppHide = o2.AppHide;
                    ru2.AppMenu = o2.AppMenu;
                    ru2.Op = o2.Op;
                    ru2.WftIds = o2.WftIds;
                    ru2.UpdTmpCase = o2.UpdTmpCase;
                    ru2.UpdWfHisData = o2.UpdWfHisData;
                    ru2.NotTriggerWi = o2.NotTriggerWi;
                    ru2.DistinctFromSelf = o2.DistinctFromSelf;
                    ru2.IsDistinct = o2.IsDistinct;
                    ru2.IfQuickOpen = o2.IfQuickOpen;
                    ru2.ReSave = o2.ReSave;
                    ru2.FillerType = o2.FillerType;
                    ru2.FillerRtfId = o2.FillerRtfId;
                    ru2.AutoCommit = o2.AutoCommit;
                    ru2.RtIdDest = o2.RtIdDest;
                    ru2.RtNameDest = o2.RtNameDest;
                    ru2.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru2.FillManner.Clear();
                    ru2.FillManner.AddRange(o2.FillManner);
                    ru2.DtIdDest = o2.DtIdDest;
                    ru2.FilterCond = o2.FilterCond;
                    ru2.RuleRemark = o2.RuleRemark;
                    ru2.AppVBA = o2.AppVBA;
                    ru2.ExecCond = o2.ExecCond;
                    ru2.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r2.Add(ref ru2) : r2.Update(ref ru2)))
                    {
                        EchoError(r2);
                    }
                    break;
                case Enum_RuleType.ROW_DEL:
                    // ROW_DEL copies the smallest set of properties of any branch. It has no
                    // manner list and no update flags.
                    cRuleDelCase o7 = ConvertHelper.ToJsonObj<cRuleDelCase>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleDelCaseRepo r7 = new cRuleDelCaseRepo();
                    r7.Connect(thisConn.m_stateForBradeTix);
                    cRuleDelCase ru7 = new cRuleDelCase();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru7 = r7.GetOne(ruleId);
                        if (ru7 == null)
                        {
                            EchoError(r7);
                        }
                    }
                    ru7.RuleId = ruleId;
                    ru7.RtId = rtId;
                    ru7.RuleName = o7.RuleName;
                    ru7.UseIsNull = o7.UseIsNull;
                    ru7.AppHide = o7.AppHide;
                    ru7.AppMenu = o7.AppMenu;
                    ru7.Op = o7.Op;
                    ru7.WftIds = o7.WftIds;
                    ru7.RtIdDest = o7.RtIdDest;
                    ru7.RtNameDest = o7.RtNameDest;
                    ru7.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru7.DtIdDest = o7.DtIdDest;
                    ru7.FilterCond = o7.FilterCond;
                    ru7.RuleRemark = o7.RuleRemark;
                    ru7.AppVBA = o7.AppVBA;
                    ru7.ExecCond = o7.ExecCond;
                    ru7.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r7.Add(ref ru7) : r7.Update(ref ru7)))
                    {
                        EchoError(r7);
                    }
                    break;
                // These four rule types share the cRuleInsDT model and repository. They differ
                // only in how the destination table is resolved and in AttPdf.
                case Enum_RuleType.ROW_INS_DT:
                case Enum_RuleType.ROW_UPD_DT:
                case Enum_RuleType.UPD_COPY_TAB:
                case Enum_RuleType.ROW_UPD_SYSTAB:
                    cRuleInsDT o5 = ConvertHelper.ToJsonObj<cRuleInsDT>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleInsDTRepo r5 = new cRuleInsDTRepo();
                    r5.Connect(thisConn.m_stateForBradeTix);
                    cRuleInsDT ru5 = new cRuleInsDT();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru5 = r5.GetOne(ruleId, false);
                        if (ru5 == null)
                        {
                            EchoError(r5);
                        }
                    }
                    ru5.RuleId = ruleId;
                    ru5.RtId = rtId;
                    ru5.RuleName = o5.RuleName;
                    ru5.UseIsNull = o5.UseIsNull;
                    ru5.DistinctFromSelf = o5.DistinctFromSelf;
                    ru5.AppHide = o5.AppHide;
                    ru5.AppMenu = o5.AppMenu;
                    ru5.Op = o5.Op;
                    ru5.WftIds = o5.WftIds;
                    ru5.UpdTmpCase = o5.UpdTmpCase;
                    ru5.UpdWfHisData = o5.UpdWfHisData;
                    ru5.RtIdDest = o5.RtIdDest;
                    ru5.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru5.SetManner.Clear();
                    ru5.SetManner.AddRange(o5.SetManner);
                    ru5.AttForm = o5.AttForm;
                    ru5.AttNames = o5.AttNames;
                    ru5.AttRtfIds = o5.AttRtfIds;
                    ru5.AttShowRtfIds = o5.AttShowRtfIds;
                    ru5.AttShowRtfNames = o5.AttShowRtfNames;
                    ru5.MsgTarget = o5.MsgTarget;
                    // For the first three types the destination table name comes from a resource
                    // string, and the posted DtNameDest is not used. ROW_UPD_SYSTAB takes the
                    // posted name and id along with UpdWhenExists.
                    if (emType == Enum_RuleType.ROW_INS_DT)
                    {
                        ru5.DtNameDest = mRm.GetString("R84101");
                    }
                    else if (emType == Enum_RuleType.ROW_UPD_DT)
                    {
                        ru5.DtNameDest = mRm.GetString("R84102");
                    }
                    else if (emType == Enum_RuleType.UPD_COPY_TAB)
                    {
                        ru5.DtNameDest = mRm.GetString("R84103");
                    }
                    else
                    {
                        ru5.DtNameDest = o5.DtNameDest;
                        ru5.DtIdDest = o5.DtIdDest;
                        ru5.UpdWhenExists = o5.UpdWhenExists;
                    }
                    // For the first three types the destination id is looked up from that name.
                    // For ROW_UPD_SYSTAB it was taken from the request above.
                    if (emType != Enum_RuleType.ROW_UPD_SYSTAB)
                    {
                        // The destination table is looked up by the name just set from the
                        // resource string, and its Id becomes DtIdDest. A null lookup goes to
                        // EchoError before Id is read.
                        ESDBTableRepo r6 = new ESDBTableRepo();
                        r6.Connect(thisConn.m_stateForBradeTix);
                        ESDBTable tbl6 = r6.GetOne(ru5.DtNameDest);
                        if (tbl6 == null)
                        {
                            EchoError(r6);
                        }
                        ru5.DtIdDest = tbl6.Id;
                    }
                    ru5.FilterCond = o5.FilterCond;
                    // The posted link conditions are serialised to XML through LinkCondParam.ToXml
                    // and stored as the join condition.
                    ru5.JoinCond = LinkCondParam.ToXml(conds);
                    ru5.Rela.RelaDataTables = string.Join(",", dsModels.Select(o => o.Id));
                    // Dts holds the tab names in the same order as the ids in RelaDataTables. For
                    // example, tabs (3,"A") and (7,"B") give "3,7" and "A,B".
                    ru5.Dts = string.Join(",", dsModels.Select(o => o.Name));
                    ru5.FilterCond = o5.FilterCond;
                    ru5.RuleRemark = o5.RuleRemark;
                    ru5.AppVBA = o5.AppVBA;
                    ru5.ExecCond = o5.ExecCond;
                    // AttPdf is copied only for ROW_UPD_DT. The other three types keep the loaded
                    // or default value.
                    if (emType == Enum_RuleType.ROW_UPD_DT)
                    {
                        ru5.AttPdf = o5.AttPdf;
                    }
                    ru5.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r5.Add(ref ru5) : r5.Update(ref ru5)))
                    {
                        EchoError(r5);
                    }
                    break;
                case Enum_RuleType.CREATE_ROW:
                    // CREATE_ROW mirrors ROW_JS with FillManner but copies fewer flags. It also
                    // leaves Rela.RelaDataTables untouched.
                    cRuleNewWord o8 = ConvertHelper.ToJsonObj<cRuleNewWord>(HttpUtility.UrlDecode(Request["rule"]));
                    cRuleNewWordRepo r8 = new cRuleNewWordRepo();
                    r8.Connect(thisConn.m_stateForBradeTix);
                    cRuleNewWord ru8 = new cRuleNewWord();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        ru8 = r8.GetOne(ruleId, false);
                        if (ru8 == null)
                        {
                            EchoError(r8);
                        }
                    }
                    ru8.RuleId = ruleId;
                    ru8.RtId = rtId;
                    ru8.RuleName = o8.RuleName;
                    ru8.UseIsNull = o8.UseIsNull;
                    ru8.AppHide = o8.AppHide;
                    ru8.AppMenu = o8.AppMenu;
                    ru8.Op = o8.Op;
                    ru8.WftIds = o8.WftIds;
                    ru8.UpdTmpCase = o8.UpdTmpCase;
                    ru8.UpdWfHisData = o8.UpdWfHisData;
                    ru8.NotTriggerWi = o8.NotTriggerWi;
                    ru8.DistinctFromSelf = o8.DistinctFromSelf;
                    ru8.RtIdDest = o8.RtIdDest;
                    ru8.RtNameDest = o8.RtNameDest;
                    ru8.RuleType = (Enum_RuleType)ConvertHelper.ToInt32(Request["ruleType"]);
                    ru8.FillManner.Clear();
                    ru8.FillManner.AddRange(o8.FillManner);
                    ru8.DtIdDest = o8.DtIdDest;
                    ru8.FilterCond = o8.FilterCond;
                    ru8.ExecCond = o8.ExecCond;
                    ru8.IfQuickOpen = o8.IfQuickOpen;
                    ru8.RuleRemark = o8.RuleRemark;
                    ru8.AppVBA = o8.AppVBA;
                    ru8.MakeDesc();
                    if (!(string.IsNullOrWhiteSpace(ruleId) ? r8.Add(ref ru8) : r8.Update(ref ru8)))
                    {
                        EchoError(r8);
                    }
                    break;
            }
            return Api();
        }
        /// <summary>
        /// Builds descriptor strings of the form prefix.table.field:BaseType:StdId:StdType:Id for
        /// every field named in the XML and appends each to sInputs through
        /// Pubfunc.f_appItemToList. An empty string returns without changing sInputs.
        /// </summary>
        void GetInputFlds(String xml, ESRtTables rtts, ref string sInputs)
        {
            if (xml.Length == 0)
                return;

            XmlDocument Doc1 = new XmlDocument();
            Doc1.LoadXml(xml);
            string s111, s222;

            // The prefix comes from resource R84132 and starts every descriptor built below.
            s111 = mRm.GetString("R84132"); 

            foreach (XmlNode Node1 in Doc1.DocumentElement.ChildNodes)
            {
                // A childless node carries its fields in a "fid" attribute as a comma list of
                // tid|fid pairs. A node with children lists its fields as child nodes instead.
                if (!Node1.HasChildNodes)
                {
                    string[] nn = Util.GetAttribute(Node1, "fid").Split(',');
                    foreach (string s in nn)
                    {
                        // Each pair must contain a '|' or ss[1] will not exist. The field part has
                        // its first character dropped before conversion, so a pair 5|x12 looks up
                        // table id 5 and field id 12 within that table.
                        string[] ss = s.Split('|');
                        string tid = ss[0];
                        string fid = ss[1];

                        ESRtTable tab = rtts.ItemById(ConvertHelper.ToInt32(tid));
                        ESRtField f = tab.Fields.ItemById(ConvertHelper.ToInt32(fid.Substring(1)));

                        // Table and field names come from the looked-up objects here, and StdType
                        // is written as its integer value.
                        s222 = s111 + "." + tab.Name + "." + f.Name + ":" + f.BaseType.ToString() + ":" + f.StdId + ":" + ((int)f.StdType) + ":" + f.Id;

                        Pubfunc.f_appItemToList(s222, ref sInputs);
                    }
                }
                else
                {
                    foreach (XmlNode Node2 in Node1.ChildNodes)
                    {
                        // Only child nodes with a positive id attribute produce a descriptor.
                        // Others are skipped.
                        if (ConvertHelper.ToInt32(Util.GetAttribute(Node2, "id")) > 0)
                        {
                            // In this branch the names are taken from the XML attributes, and the
                            // field is looked up by id across all tables via FindFld rather than
                            // within one table.
                            s222 = s111 + "." + Util.GetAttribute(Node1, "name") + "." + Util.GetAttribute(Node2, "name");

                            // 取得标准库字段属性
                            ESRtField f = rtts.FindFld(ConvertHelper.ToInt32(Util.GetAttribute(Node2, "id")));

                            s222 = s222 + ":" + f.BaseType.ToString() + ":" + f.StdId + ":" + ((int)f.StdType) + ":" + f.Id;

                            Pubfunc.f_appItemToList(s222, ref sInputs);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Normalises a raw value v in place and updates bIsNull for base type bt. bIsNull is
        /// changed only when the caller passes it as true and v is not empty. zeroIsNull decides
        /// whether a literal zero counts as null. timeFmt is passed through when a number is turned
        /// into a date.
        /// </summary>
        void _GetV(ref string v, CESEnum_BaseType bt, ref bool bIsNull,
            bool zeroIsNull = true, CESEnum_TimeFmt timeFmt = 0)
        {
            // A value that is a single non-breaking space (code point 160) is treated as empty.
            if (v == char.ConvertFromUtf32(160)) v = "";

            bool bIsD = false;
            // 当v是日期时，要作简化EXCEL序列号的处理
            if (bIsNull && !string.IsNullOrEmpty(v))
            {
                // A number stays null unless it is numeric. A nonzero value is never null, and
                // zero becomes non-null only when zeroIsNull is false. v itself is not changed
                // here.
                if (bt == CESEnum_BaseType.Number)
                {
                    if (Util.IsNumeric(v))
                    {
                        if (ConvertHelper.ToInt32(v) != 0)
                        {
                            bIsNull = false;
                        }
                        else if (!zeroIsNull)
                        {
                            bIsNull = false;
                        }
                    }
                }
                else if (bt == CESEnum_BaseType.Date)
                {
                    // Whitespace and "0" skip the parse, leave bIsD false, and so end with v set
                    // to null.
                    if (!(string.IsNullOrWhiteSpace(v) || v == "0"))
                    {
                        if (Util.IsDate(v))
                        {
                            // A string that parses as a date is kept only if its OLE Automation
                            // date value is above zero.
                            if (ConvertHelper.ToDateTime(v).ToOADate() > 0)
                            {
                                bIsD = true;
                            }
                            else
                            {
                                bIsD = false;
                            }
                        }
                        else if (Util.IsNumeric(v))
                        {
                            // A numeric string is treated as a serial day number and replaced in v
                            // by the string from XlCaseBook.F_NumToDate. It counts as a date only
                            // if that result is non-empty and parses.
                            v = XlCaseBook.F_NumToDate(ConvertHelper.ToDouble(v), 0, timeFmt);
                            if (v != null && v.Length > 0 && Util.IsDate(v))
                            {
                                bIsD = true;
                            }
                            else
                            {
                                bIsD = false;
                            }
                        }
                        else
                        {
                            bIsD = false;
                        }
                    }

                    if (bIsD)
                    {
                        bIsNull = false;
                    }
                    else
                    {
                        // Any date input that failed the checks above is cleared to null, so the
                        // caller stores a null, not the raw text.
                        v = null;
                        bIsNull = true;
                    }
                }
                else
                {
                    // For text and any other base type, the value is null only when it is exactly
                    // "0" and zeroIsNull is true.
                    if (v.ToString().Length > 0)
                    {
                        bIsNull = zeroIsNull && v == "0";
                    }
                }
            }
        }
        /// <summary>
        /// Maps a base type to the column type passed to DBHelper. Number gives ESNumber, Date
        /// gives ESDateTime, and every other base type is stored as ESString.
        /// </summary>
        CLDBCommon.ESDataTypes DbType_(CESEnum_BaseType bt)
        {
            if (bt == CESEnum_BaseType.Number)
            {
                return ESDataTypes.ESNumber;
            }
            else if (bt == CESEnum_BaseType.Date)
            {
                return ESDataTypes.ESDateTime;
            }
            else
            {
                return ESDataTypes.ESString;
            }
        }
        /// <summary>
        /// Writes input values into the template's local tables. Each item in sInputVals is
        /// name:value, where the name has three dot-separated parts and the last two are the table
        /// and field names. Consecutive items for the same table are gathered into one parameter
        /// set and inserted as one row, with kk added as a final column. An empty list returns
        /// before any connection is made.
        /// </summary>
        void Data2Local(String rtId, string sInputVals, string kk, ESRtTables rtts)
        {
            if (string.IsNullOrEmpty(sInputVals))
                return;

            cESM pcnGr = new cESM();
            pcnGr.Connect(st);
            // The template is refreshed before its local connection is used to create the dbLocal
            // accessor below.
            pcnGr.RefreshTmp(rtId, false);
            int iCol = 0;
            string[] items = sInputVals.Split(',');

            string sTid = "";
            var ps = new CLDBCommon.cESParams();
            bool bIsNull;

            ESRtTable tab = null;
            ESRtTable tab2 = null;
            ESRtField f = null;
            ESRtField f2 = null;
            string sTN2 = "";
            var dbLocal = DBHelper.CreateDba2Local(pcnGr.localConn, "");

            for (int i = 0; i < items.Length; i++)
            {
                // Only the first two colon-separated pieces are read, so anything after a second
                // colon in a value is dropped. A comma inside a value splits the item in two.
                string s = items[i].Split(':')[0];
                string s1 = items[i].Split(':')[1];

                string[] nn = s.Split('.');

                // Items whose name does not have exactly three parts are skipped without changing
                // the buffered row.
                if (nn.Length == 3)
                {
                    string tn = nn[1];
                    string fn = nn[2];

                    tab = rtts.Item(tn);
                    f = tab.Fields.Item(fn);

                    // The buffered row is flushed when the table name changes, or for a VarRow
                    // table when the head mark differs from the previous field's. sTid holds the
                    // previous table name, not an id.
                    if (tab2 != null)
                    {
                        if (tn != sTid || (tab2.Style == CESEnum_TabStyle.VarRow && f.HeadMark != f2.HeadMark))
                        {
                            // The target table is named T plus the table id, with _ plus the head
                            // mark for VarRow tables. For example, table 12 with head mark 2 gives
                            // T12_2.
                            if (tab2.Style == CESEnum_TabStyle.VarRow)
                                sTN2 = "T" + tab2.Id.ToString() + "_" + f2.HeadMark.ToString();
                            else
                                sTN2 = "T" + tab2.Id.ToString();

                            // kk is added at the next column index after the buffered fields. Then
                            // the row is inserted, and the buffer and column counter are reset for
                            // the next group.
                            DBHelper.SetCol(ref ps, "kk", kk,
                                   ESDataTypes.ESString, false, null, false, iCol);

                            dbLocal.InsertTable(sTN2, ps);

                            ps = new CLDBCommon.cESParams();
                            iCol = 0;
                        }
                    }

                    // bIsNull starts true and zeroIsNull is passed as false, so a numeric zero is
                    // stored as a value rather than as null.
                    bIsNull = true;
                    _GetV(ref s1, f.BaseType, ref bIsNull, false, f.TimeFmt);

                    // Each value is stored in column F plus the field id, with the column type
                    // taken from DbType_. For example, field 45 goes to F45.
                    DBHelper.SetColObject(ref ps, "F" + f.Id.ToString(), s1, DbType_(f.BaseType),
                        bIsNull, null, false, iCol);

                    sTid = tn;

                    iCol += 1;
                    tab2 = tab;
                    f2 = f;
                }
            }
            // After the loop the last buffered group is flushed, using the table and field from
            // the last item that was read.
            if (tab.Style == CESEnum_TabStyle.VarRow)
                sTN2 = "T" + tab.Id.ToString() + "_" + f.HeadMark.ToString();
            else
                sTN2 = "T" + tab.Id.ToString();
            DBHelper.SetCol(ref ps, "kk", kk,
                       ESDataTypes.ESString, false, null, false, iCol);

            dbLocal.InsertTable(sTN2, ps);

            // The inserts are committed together in one call after every group has been written.
            dbLocal.CommitTrans();
        }
        #endregion
    }
}
