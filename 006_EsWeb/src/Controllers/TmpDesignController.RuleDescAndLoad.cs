/*
 * Serves a rule-design API with three jobs: it turns a rule posted in the request into a readable
 * description, renders that description as HTML, and loads a saved or new rule with its target
 * data for an editor. MakeRuleDesc reads the rule type, fill-manner info, join conditions and
 * tables from the request and passes them to GetRuleDesc. GetRuleDesc deserializes the "rule"
 * request parameter into the model class for that type, attaches tables and conditions, and asks
 * the model to build its RuleDesc XML. MakeRuleDesc then colours each child fragment of that XML
 * and wraps each line in a div. GetWBFormula connects several repositories with the same
 * connection state and returns, per rule type, the rule model together with template, table and
 * workflow data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Timers;
using Fleck;
using System.Text.RegularExpressions;
using System.Data;
using System.Runtime.CompilerServices;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using Newtonsoft.Json;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using System.Net.Http;
using System.Web;
using EsWeb.Models;

namespace EsWeb.Controllers
{
    public partial class TmpDesignController : BaseApiController
    {
        /// <summary>
        /// Builds the description from the URL-decoded "rule" request parameter, not from an
        /// argument, so it only works inside a request. The tabs and cond arguments are used only
        /// by the Select, BackSelect, Procedure and WebApi branches, and fillMannerInfo only by
        /// Select, BackSelect and WebApiReader. In every branch, MakeDesc on the sub-parts is
        /// called before the model's own MakeDesc.
        /// </summary>
        public string GetRuleDesc(Enum_RuleType ruleType,
            FillMannerInfo fillMannerInfo, List<LinkCondParam> cond, List<RulesDsModel> tabs)
        {
            string result = "";
            switch (ruleType)
            {
                case Enum_RuleType.Select:
                case Enum_RuleType.BackSelect:
                    {
                        cRuleQry model = ConvertHelper.ToJsonObj<cRuleQry>(HttpUtility.UrlDecode(Request["rule"]));
                        // Names and ids are joined in the same order. For example, tabs [{Id 3,
                        // Name "A"}, {Id 7, Name "B"}] gives Dts "A,B" and RelaDataTables "3,7".
                        // tabs must be non-null here.
                        model.Dts = String.Join<string>(",", tabs.Select(o => o.Name));
                        model.Rela.RelaDataTables = String.Join<int>(",", tabs.Select(o => o.Id));
                        // The join conditions are stored on the model as XML. GetWBFormula reads
                        // them back with LinkCondParam.FromXml.
                        model.JoinCond = LinkCondParam.ToXml(cond);
                        // Applies the posted fill-manner settings onto the model's FillManner.
                        // fillMannerInfo must be non-null here, but MakeRuleDesc passes null when
                        // the request has no fillMannerInfo parameter.
                        fillMannerInfo.Bind(model.FillManner);
                        // Select and WebApiReader pass true here, Procedure passes false, and the
                        // remaining branches call the overload without an argument.
                        model.FillManner.MakeDesc(true);
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                // Update ignores tabs, cond and fillMannerInfo; only its SetManner and the model
                // itself are described.
                case Enum_RuleType.Update:
                    {
                        cRuleUpd model = ConvertHelper.ToJsonObj<cRuleUpd>(HttpUtility.UrlDecode(Request["rule"]));

                        model.SetManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.NewCase:
                    {
                        cRuleNewCase model = ConvertHelper.ToJsonObj<cRuleNewCase>(HttpUtility.UrlDecode(Request["rule"]));
                        model.FillManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.InsDetail:
                    {
                        cRuleInsDetail model = ConvertHelper.ToJsonObj<cRuleInsDetail>(HttpUtility.UrlDecode(Request["rule"]));
                        model.SetManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.DelDetail:
                    {
                        cRuleDelDetail model = ConvertHelper.ToJsonObj<cRuleDelDetail>(HttpUtility.UrlDecode(Request["rule"]));
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.DelCase:
                    {
                        cRuleDelCase model = ConvertHelper.ToJsonObj<cRuleDelCase>(HttpUtility.UrlDecode(Request["rule"]));
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                // These three rule types share the cRuleInsDT model and describe it the same way.
                case Enum_RuleType.Ins2SameDT:
                case Enum_RuleType.Ins2NewDT:
                case Enum_RuleType.NewDT4FlowUser:
                    {
                        cRuleInsDT model = ConvertHelper.ToJsonObj<cRuleInsDT>(HttpUtility.UrlDecode(Request["rule"]));
                        model.SetManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.NewWord:
                    {
                        cRuleNewWord model = ConvertHelper.ToJsonObj<cRuleNewWord>(HttpUtility.UrlDecode(Request["rule"]));
                        model.FillManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                // Both procedure kinds share cRuleProcedure. Besides the tables and conditions,
                // they also describe the ParamSet.
                case Enum_RuleType.Procedure_Native:
                case Enum_RuleType.Procedure_Web:
                    {
                        cRuleProcedure model = ConvertHelper.ToJsonObj<cRuleProcedure>(HttpUtility.UrlDecode(Request["rule"]));
                        model.Dts = string.Join(",", tabs.Select(o => o.Name));
                        model.Rela.RelaDataTables = String.Join<int>(",", tabs.Select(o => o.Id));
                        model.JoinCond = LinkCondParam.ToXml(cond);
                        model.ParamSet.MakeDesc();
                        model.FillManner.MakeDesc(false);
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                // The reader describes two fill manners, FillMannerReq and the bound FillManner.
                case Enum_RuleType.WebApiReader:
                    {
                        cRuleWebApiReader model = ConvertHelper.ToJsonObj<cRuleWebApiReader>(HttpUtility.UrlDecode(Request["rule"]));
                        model.Dts = String.Join<string>(",", tabs.Select(o => o.Name));
                        model.Rela.RelaDataTables = String.Join<int>(",", tabs.Select(o => o.Id));
                        model.JoinCond = LinkCondParam.ToXml(cond);
                        fillMannerInfo.Bind(model.FillManner);
                        model.FillMannerReq.MakeDesc();
                        model.FillManner.MakeDesc(true);
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
                case Enum_RuleType.WebApiWriter:
                    {
                        cRuleWebApiWriter model = ConvertHelper.ToJsonObj<cRuleWebApiWriter>(HttpUtility.UrlDecode(Request["rule"]));
                        model.Dts = String.Join<string>(",", tabs.Select(o => o.Name));
                        model.Rela.RelaDataTables = String.Join<int>(",", tabs.Select(o => o.Id));
                        model.JoinCond = LinkCondParam.ToXml(cond);
                        model.FillManner.MakeDesc();
                        model.MakeDesc();
                        result = model.RuleDesc;
                    }
                    break;
            }
            // Stays "" for any rule type with no case above, such as NewHistDT.
            return result;
        }
        /// <summary>
        /// Returns the rule description as HTML. The result is Api("") when the description is
        /// blank or its root element has no children. Exceptions from GetRuleDesc are raised
        /// outside the try block below, so they are not turned into an error result here.
        /// </summary>
        public ApiResult MakeRuleDesc()
        {
            // The number is cast without checking that it is a defined enum member. An unmatched
            // value leads to an empty description.
            Enum_RuleType ruleType = (Enum_RuleType)ConvertHelper.ToInt16(Request["ruleType"]);
            FillMannerInfo fillMannerInfo = Request["fillMannerInfo"] != null ? ConvertHelper.ToJsonObj<FillMannerInfo>(HttpUtility.UrlDecode(Request["fillMannerInfo"])) : null;
            // Unlike "rule" and "fillMannerInfo", the conds and tabs parameters are deserialized
            // without URL-decoding.
            List<LinkCondParam> cond = ConvertHelper.ToJsonObj<List<LinkCondParam>>(Request["conds"]);
            List<RulesDsModel> tabs = ConvertHelper.ToJsonObj<List<RulesDsModel>>(Request["tabs"]);
            string ruleDesc = GetRuleDesc(ruleType, fillMannerInfo, cond, tabs);
            string rtnDesc = "";
            if (!string.IsNullOrWhiteSpace(ruleDesc))
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(ruleDesc);
                    XmlElement xe = doc.DocumentElement;
                    // A root element with no child nodes leaves rtnDesc empty, even when its txt
                    // attribute has text.
                    if (xe.ChildNodes.Count > 0)
                    {
                        // The root text is HTML-encoded first, so each child's text is searched
                        // for in its encoded form below.
                        string ruleDescTmp = HttpUtility.HtmlEncode(xe.GetAttribute("txt"));
                        foreach (XmlNode xn in xe.ChildNodes)
                        {
                            // Each child needs txt, r, g and b attributes. A missing one throws,
                            // and the catch below turns that into a -1 result.
                            string txt = xn.Attributes["txt"].Value;
                            // FromArgb(r, g, b) sets alpha to 255, so ToArgb is negative. For red
                            // (255, 0, 0) it is -65536, which is 0xFFFF0000.
                            string color = Color.FromArgb(ConvertHelper.ToInt32(xn.Attributes["r"].Value), ConvertHelper.ToInt32(xn.Attributes["g"].Value),
                                ConvertHelper.ToInt32(xn.Attributes["b"].Value)).ToArgb().ToString();
                            // Hex formatting of the negative int gives all eight digits, for
                            // example "ffff0000". Substring(2) drops the alpha "ff", which gives
                            // "#ff0000".
                            string hexColor = String.Format("#{0}",
                                Convert.ToString(Convert.ToInt32(color), 16).Substring(2));
                            // String.Replace wraps every occurrence of the encoded fragment in the
                            // accumulated text, not only the first one.
                            ruleDescTmp = ruleDescTmp.Replace(HttpUtility.HtmlEncode(txt), String.Format("<font color='{0}'>{1}</font>", hexColor, ConvertHelper.ToHtmlEncode(txt)));
                        }

                        // HtmlEncode turns the literal "&#xD;&#xA;" into "&amp;#xD;&amp;#xA;",
                        // which is how that text appears after the root text was encoded. It is
                        // mapped to "\n" so the split below sees a line break.
                        ruleDescTmp = ruleDescTmp.Replace(HttpUtility.HtmlEncode("&#xD;&#xA;"), "\n");
                        ruleDescTmp = ruleDescTmp.Replace(Environment.NewLine, "\n");
                        // The pattern "\n" has no regex metacharacters, so this is a plain split
                        // on newlines. Empty lines still produce an empty indented div.
                        string[] aryDesc = System.Text.RegularExpressions.Regex.Split(ruleDescTmp, "\n");
                        foreach (string str in aryDesc)
                        {
                            // A line such as "Step 1:", with trailing spaces ignored, becomes a
                            // step-title div. All other lines become indented blocks.
                            if (str.Trim().EndsWith(":"))
                            {
                                rtnDesc +=
                                $"<div class='step-title'>{str}</div>";
                            }
                            else
                            {
                                rtnDesc +=
                                $"<div style='margin:20px 0 20px 60px;'>{str}</div>";
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    // Returns code -1 with the exception message instead of partial HTML.
                    return Api(-1, e.Message);
                }

            }
            // Succeeds with the concatenated divs, which is an empty string when there was nothing
            // to render.
            return Api(rtnDesc);
        }
        /// <summary>
        /// Returns whether the template given by "rtId" has a workflow, as reported by
        /// cWorkflowRepo.HasWorkflow with false as its second argument.
        /// </summary>
        public ApiResult DestTmpHasWorkFlow()
        {
            string destTmpId = Request["rtId"];
            cWorkflowRepo repo = new cWorkflowRepo();
            // Each repository in this class is connected with thisConn.m_stateForBradeTix and two
            // empty strings before it is used.
            repo.Connect(thisConn.m_stateForBradeTix, "", "");
            bool hasWf = repo.HasWorkflow(destTmpId, false);
            return Api(hasWf);
        }
        /// <summary>
        /// 插入规则里面，书签对应的目标的全部表格，没有工作流
        /// </summary>
        /// <returns></returns>
        public ApiResult AllTmpsNotHasWf()
        {
            // The response is the negation of the repository call: a repository result of false is
            // returned as true.
            string dtName = Request["dtName"];
            var repo = new ESDBTableRepo();
            repo.Connect(thisConn.m_stateForBradeTix, "", "");
            bool hasWf = repo.AllTmpsNotHasWf(dtName);
            return Api(!hasWf);
        }
        /// <summary>
        /// Loads the data the rule editor needs for one rule type. When ruleId is blank, a new
        /// empty model is used instead of a stored one. When GetOne returns null, EchoError is
        /// called with that repository.
        /// </summary>
        public ApiResult GetWBFormula()
        {
            string ruleId = Request["ruleId"];
            string destTmpId = Request["rtId"];
            Enum_RuleType ruleType = (Enum_RuleType)ConvertHelper.ToInt16(Request["ruleType"]);
            var wbRepo = new cWorkflowRepo();
            wbRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            // Workflow tasks, the template and its rt tables are loaded for every request,
            // including rule types that reach the default case.
            var wfTasks = wbRepo.GetWftsUserCanOperator(destTmpId);
            var tmpRepo = new cTmpRepo();
            tmpRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            var tmp = tmpRepo.GetOne(destTmpId);
            var tRepo = new ESRtTableRepo();
            tRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            var rts = tRepo.GetAll(destTmpId, true);
            // This shared connection is used only for the hasError checks in the Update, InsDetail
            // and DelDetail branches.
            ESDBTableRepo tableRepo = new ESDBTableRepo();
            tableRepo.Connect(thisConn.m_stateForBradeTix, "", "");
            switch (ruleType)
            {
                case Enum_RuleType.Update:
                    cRuleUpdRepo repo1 = new cRuleUpdRepo();
                    repo1.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleUpd model1 = new cRuleUpd();
                    if (!string.IsNullOrWhiteSpace(ruleId)) {
                        model1 = repo1.GetOne(ruleId);
                        if (model1 == null)
                            EchoError(repo1);
                    }
                    //重新获取目标表信息
                    ESDBTables tables1 = new ESDBTables();
                    ESDBTableRepo tableRepo1 = new ESDBTableRepo();
                    tableRepo1.Connect(thisConn.m_stateForBradeTix, "", "");
                    // Reloads the target table by DtIdDest. When it is found, it becomes the only
                    // entry in DBTables; otherwise DBTables is left as loaded.
                    ESDBTable table1 = tableRepo1.GetOne(model1.DtIdDest);
                    if (table1 != null)
                    {
                        model1.DBTables.Clear();
                        model1.DBTables.Add(table1);
                    }
                    return Api(new
                    {
                        ruleUpd = model1,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        wfs = wfTasks,
                        fillManner = new FillMannerInfo(model1.SetManner),
                        hasError = table1 != null ? !tableRepo.AllTmpsNotHasWf(table1.Name) : false
                    });
                case Enum_RuleType.NewCase:
                    cRuleNewCaseRepo repo2 = new cRuleNewCaseRepo();
                    repo2.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleNewCase model2 = new cRuleNewCase();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model2 = repo2.GetOne(ruleId);
                        if (model2 == null)
                            EchoError(repo2);
                    }
                    // Loads the destination template's rt tables. The first one's Id becomes
                    // RttIdDest, or a new ESRtTable's Id is used when there is none.
                    ESRtTables ts2 = tRepo.GetAll(model2.RtIdDest, true);
                    ESRtTable t2 = (ts2 != null ? ts2.FirstOrDefault() : null) ?? new ESRtTable();
                    FillMannerInfo fillManner2 = new FillMannerInfo(model2.FillManner);
                    fillManner2.RttIdDest = t2.Id;
                    return Api(new
                    {
                        ruleNewCase = (object)model2,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        destRts = ts2 != null ? ts2 : new ESRtTables(),
                        hasWf = model2.RtIdDest != "" ? wbRepo.HasWorkflow(model2.RtIdDest, false) : false,
                        wfs = wfTasks,
                        fillManner = fillManner2,
                    });
                case Enum_RuleType.InsDetail:
                    cRuleInsDetailRepo repo3 = new cRuleInsDetailRepo();
                    repo3.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleInsDetail model3 = new cRuleInsDetail();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model3 = repo3.GetOne(ruleId);
                        if (model3 == null)
                            EchoError(repo3);
                    }
                    //重新获取目标表信息
                    ESDBTables tables3 = new ESDBTables();
                    ESDBTableRepo tableRepo3 = new ESDBTableRepo();
                    tableRepo3.Connect(thisConn.m_stateForBradeTix, "", "");
                    ESDBTable table3 = tableRepo3.GetOne(model3.DtIdDest);
                    if (table3 != null)
                    {
                        // Besides the table, InsDetail copies the destination rt ids and names
                        // onto it before it replaces DBTables.
                        table3.MapByRtIds = model3.RtIdDest;
                        table3.MapByRtNames = model3.RtNameDest;
                        model3.DBTables.Clear();
                        model3.DBTables.Add(table3);
                    }
                    return Api(new
                    {
                        ruleInsDetail = model3,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        wfs = wfTasks,
                        fillManner = new FillMannerInfo(model3.SetManner),
                        hasError = table3 != null ? !tableRepo.AllTmpsNotHasWf(table3.Name) : false
                    });
                case Enum_RuleType.DelDetail:
                    cRuleDelDetailRepo repo4 = new cRuleDelDetailRepo();
                    repo4.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleDelDetail model4 = new cRuleDelDetail();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model4 = repo4.GetOne(ruleId);
                        if (model4 == null)
                        {
                            EchoError(repo4);
                        }
                    }
                    //重新获取目标表信息
                    ESDBTables tables4 = new ESDBTables();
                    ESDBTableRepo tableRepo4 = new ESDBTableRepo();
                    tableRepo4.Connect(thisConn.m_stateForBradeTix, "", "");
                    ESDBTable table4 = tableRepo4.GetOne(model4.DtIdDest);
                    if (table4 != null)
                    {
                        table4.MapByRtIds = model4.RtIdDest;
                        table4.MapByRtNames = model4.RtNameDest;
                        model4.DBTables.Clear();
                        model4.DBTables.Add(table4);
                    }
                    // DelDetail has no fill manner, so an empty object is returned in its place.
                    return Api(new
                    {
                        ruleDelDetail = (object)model4,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        wfs = wfTasks,
                        fillManner = new object(),
                        hasError = table4 != null ? !tableRepo.AllTmpsNotHasWf(table4.Name) : false
                    });
                case Enum_RuleType.DelCase:
                    cRuleDelCaseRepo repo5 = new cRuleDelCaseRepo();
                    repo5.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleDelCase model5 = new cRuleDelCase();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model5 = repo5.GetOne(ruleId);
                        if (model5 == null)
                            EchoError(repo5);
                    }
                    // DelCase returns no table, error or workflow flag, only the model and the
                    // shared data.
                    return Api(new
                    {
                        ruleDelCase = (object)model5,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        wfs = wfTasks,
                        fillManner = new object()
                    });
                case Enum_RuleType.Ins2SameDT:
                case Enum_RuleType.Ins2NewDT:
                case Enum_RuleType.NewDT4FlowUser:
                case Enum_RuleType.NewHistDT:
                    cRuleInsDTRepo repo6 = new cRuleInsDTRepo();
                    repo6.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleInsDT model6 = new cRuleInsDT();
                    // Applies only to a new rule. A stored rule replaces model6 with the
                    // repository's object, along with its own setting.
                    model6.DistinctFromSelf = true;
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model6 = repo6.GetOne(ruleId);
                        if (model6 == null)
                            EchoError(repo6);
                    }
                    // Rebuilds the join conditions from the stored XML. They are sent back under
                    // "dts", and the list is empty when JoinCond is blank.
                    List<LinkCondParam> cond6 = new List<LinkCondParam>();
                    if (!string.IsNullOrWhiteSpace(model6.JoinCond))
                    {
                        cond6.AddRange(LinkCondParam.FromXml(model6.JoinCond));
                    }
                    ESDBTableRepo repo16 = new ESDBTableRepo();
                    repo16.Connect(thisConn.m_stateForBradeTix, "", "");
                    // Each comma-separated entry of Dts is looked up, and names with no table are
                    // skipped. A blank Dts still produces one lookup of "".
                    foreach (string tabStr in model6.Dts.Split(','))
                    {
                        ESDBTable tab = repo16.GetOne(tabStr);
                        if (tab != null)
                        {
                            model6.DBTables.Add(tab);
                        }
                    }
                    // For these three types the destination name is replaced by a resource string.
                    // NewHistDT keeps its own name.
                    if (ruleType == Enum_RuleType.Ins2SameDT)
                        model6.DtNameDest = mRm.GetString("R84101");
                    else if (ruleType == Enum_RuleType.Ins2NewDT)
                        model6.DtNameDest = mRm.GetString("R84102");
                    else if (ruleType == Enum_RuleType.NewDT4FlowUser)
                        model6.DtNameDest = mRm.GetString("R84103");
                    ESDBTable table6 = null;
                    if (ruleType == Enum_RuleType.NewHistDT)
                    {
                        // NewHistDT builds its destination table from the model itself instead of
                        // looking it up.
                        table6 = model6.MakeRuleUserTable();
                    }
                    else
                    {
                        table6 = repo16.GetOne(model6.DtNameDest);
                    }

                    if (table6 == null)
                        EchoError(repo16);
                    // The destination id is always taken from the table that was resolved,
                    // overwriting any stored DtIdDest.
                    model6.DtIdDest = table6.Id;
                    return Api(new
                    {
                        ruleInsDT = (object)model6,
                        dts = cond6,//联接杂项
                        tmp = tmp,
                        rts = rts,
                        wfs = wfTasks,
                        destDT = (object)table6,
                        fillManner = new FillMannerInfo(model6.SetManner)
                    });
                case Enum_RuleType.NewWord:
                    cRuleNewWordRepo repo17 = new cRuleNewWordRepo();
                    repo17.Connect(thisConn.m_stateForBradeTix, "", "");
                    cRuleNewWord model17 = new cRuleNewWord();
                    if (!string.IsNullOrWhiteSpace(ruleId))
                    {
                        model17 = repo17.GetOne(ruleId);
                        if (model17 == null)
                            EchoError(repo17);
                    }
                    // NewWord follows the NewCase steps but returns no hasWf flag.
                    ESRtTables ts17 = tRepo.GetAll(model17.RtIdDest, true);
                    ESRtTable t17 = (ts17 != null ? ts17.FirstOrDefault() : null) ?? new ESRtTable();
                    FillMannerInfo fillManner17 = new FillMannerInfo(model17.FillManner);
                    fillManner17.RttIdDest = t17.Id;
                    return Api(new
                    {
                        ruleNewWord = (object)model17,
                        dts = new List<object>(),
                        tmp = tmp,
                        rts = rts,
                        destRts = ts17 != null ? ts17 : new ESRtTables(),
                        wfs = wfTasks,
                        fillManner = fillManner17,
                    });
                // Every other rule type, including Select, BackSelect, Procedure and WebApi, gets
                // an empty Api() result.
                default:
                    break;
            }
            return Api();
        }
    }
}
