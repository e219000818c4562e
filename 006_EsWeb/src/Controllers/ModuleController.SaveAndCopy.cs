/*
 * Copies templates and creates or replaces their stored files. SaveTmpAs turns a source template
 * into XML and writes the new name, number and class into that XML. It then builds a new template
 * from it and copies the designers and the sheet file. Depending on flags it also copies tables
 * (CopyTabs), ACL entries and the lock expression, rules and the workflow (CopyProcess, then
 * ReplaceProcess). SaveWordTmpAs does the same for document templates through CopyWordTabs and the
 * word table bindings. Table renames are passed around as one comma-separated "old:new" string
 * built from the TmpCopyTabModel list. That string is used both by
 * CESExpresstion.ChangeExpWithNewDtDfNames for expressions and by direct prefix swaps in XML
 * attributes. Each repository call that returns false is reported through EchoError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using EsWeb.Models;
using EsWeb.Utility;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 模块管理
    /// </summary>
    public partial class ModuleController : BaseApiController
    {
        /// <summary>
        /// Copies every mapped source table into template rtId and renames it to Name2. Each table
        /// is turned into XML and rebuilt through ESRtTableRepo.FromXml. Its XML node is gathered
        /// under one Tables element for a second pass. Per table, field ids in the advanced ACL
        /// settings of fTmp are translated in place, and SaveTmpAs later copies those same ACL
        /// objects to the new template. The second pass rewrites field-level table references with
        /// the "old:new" pairs in replacesTabs and applies the field properties to the new tables.
        /// </summary>
        private void CopyTabs(string rtId,ESRtTables fTabs, cTmp fTmp, List<TmpCopyTabModel> map, ClESRule.CESExpresstion oExp, string replacesTabs)
        {
            // One XmlDocument is reused for every table. dElement is created by it but never
            // attached to it, so the LoadXml calls that replace the document's content leave the
            // nodes already moved into dElement untouched.
            var doc = new XmlDocument();
            var dElement = doc.CreateElement("Tables");
            var reps = new List<String>();

            var oRepo = new ESRtTableRepo(); oRepo.Connect(st);
            // Holds the rebuilt tables so the second pass can find each one by its new name.
            var tabs = new ESRtTables();
            foreach (var item in map)
            {
                // Line breaks are stripped from the new name because it becomes both the Name
                // attribute and the lookup key in the second pass.
                item.Name2=Util.ClearCrLf(item.Name2);

                // The source table is looked up by its original name.
                var oTab = fTabs.Item(item.Name);

                var sXml = "";
                if (!oTab.ToXml(ref sXml))
                    EchoError(oTab);
                // A table that serializes to an empty string is skipped entirely. It gets no copy,
                // no ACL field remapping and no second-pass node.
                if (string.IsNullOrEmpty(sXml))
                    continue;
                doc.LoadXml(sXml);
                var node = doc.DocumentElement!;
                // Name carries the new name and OldName the source name. RealName is added only
                // when the two differ.
                node.SetAttribute("Name", item.Name2);
                node.SetAttribute("OldName", item.Name);
                if(item.Name != item.Name2)
                {
                    node.SetAttribute("RealName", item.Name2);
                    reps.Add(item.Name + item.Name2);
                }

                var item2 = new ESRtTable();item2.RtId = rtId;
                // The new table is built for the new template id, and item.Created is passed
                // through to FromXml.
                if (!oRepo.FromXml(node, ref item2, item.Created))
                    EchoError(oRepo);
                // AppendChild moves the node out of doc into dElement, so the next LoadXml does
                // not discard it.
                dElement.AppendChild(node);
                tabs.Add(item2);

                // Every ACL entry of the source template is visited for each copied table. Field
                // ids known to the current source table are switched to the id of the same-named
                // field in the new table, and unknown ids are kept.
                foreach (var a in (List<cBOAci>)fTmp.Acl)
                {
                    if (!string.IsNullOrEmpty(a.AdvRead.ByFlds))
                    {
                        var bys = new List<string>();
                        foreach (var b in a.AdvRead.ByFlds.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries))
                        {
                            // ByFlds entries have the form "fieldId:type". Entries that fail this
                            // pattern, or whose type is MapField, are copied unchanged. For
                            // example, "12:3", where source field 12 is "Amount" and the new
                            // "Amount" has id 40, becomes "40:3".
                            var m = Regex.Match(b, @"^(?<f>\d+):(?<t>\d+)$");
                            var a1 = b;
                            if (m.Success && m.Result("${t}") != ((int)CESEnum_FldType.MapField).ToString())
                            {
                                var f1 = oTab!.Fields.ItemById(int.Parse(m.Result("${f}")));
                                if (f1 != null)
                                {
                                    // The match to the new table is by field name, not id. If the
                                    // new table lacks the name, the old entry is kept.
                                    f1 = item2.Fields.Item(f1!.Name);
                                    if (f1 != null)
                                        a1 = f1.Id + ":" + m.Result("${t}");
                                }
                            }
                            bys.Add(a1);
                        }
                        a.AdvRead.ByFlds = string.Join(",", bys);
                    }
                    if (!string.IsNullOrEmpty(a.AdvUpd.FillFlds))
                    {
                        var fs = new List<string>();
                        // FillFlds is a plain comma list of field ids. Each entry must be an
                        // integer, or int.Parse throws.
                        foreach (var b in a.AdvUpd.FillFlds.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries))
                        {
                            var a1 = b;
                            var f1 = oTab!.Fields.ItemById(int.Parse(b));
                            if (f1 != null)
                            {
                                f1 = item2.Fields.Item(f1.Name);
                                if (f1 != null)
                                    a1 = f1.Id.ToString();
                            }
                            fs.Add(a1);
                        }
                        a.AdvUpd.FillFlds = string.Join(",", fs);
                    }
                    if (!string.IsNullOrEmpty(a.AdvUpd.HiddenFlds))
                    {
                        var fs = new List<string>();
                        // HiddenFlds is remapped the same way as FillFlds, entry by entry, keeping
                        // entries that do not resolve.
                        foreach (var b in a.AdvUpd.HiddenFlds.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries))
                        {
                            var a1 = b;
                            var f1 = oTab!.Fields.ItemById(int.Parse(b));
                            if (f1 != null)
                            {
                                f1 = item2.Fields.Item(f1.Name);
                                if (f1 != null)
                                    a1 = f1.Id.ToString();
                            }
                            fs.Add(a1);
                        }
                        a.AdvUpd.HiddenFlds = string.Join(",", fs);
                    }

                }


            }

                // This runs once after the per-table loop and walks every table node
                // appended to dElement.
                if (dElement.HasChildNodes)
                {
                    // Second pass over the collected table nodes, which now carry their new names.
                    foreach (XmlNode item1 in dElement.ChildNodes)
                    {
                        var node = (item1 as XmlElement)!;
                        // Each table node is expected to have a Fields child; the null-forgiving
                        // operator assumes it.
                        foreach (XmlElement fNode in item1.SelectSingleNode("Fields")!.ChildNodes)
                        {
                            _ReplaceTableNameInLinkXml(fNode, oExp, replacesTabs);

                            // Standard filters and operation conditions are expressions, so they
                            // go through the expression renamer, and only when there are renames.
                            var stds = fNode.SelectSingleNode("FldStds");
                            if (stds != null)
                            {
                                foreach (XmlElement node1 in stds.ChildNodes)
                                {
                                    var v=node1.GetAttribute("StdFilter");
                                    if(!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(replacesTabs))
                                    {
                                        v=oExp.ChangeExpWithNewDtDfNames(replacesTabs, "", v);
                                        node1.SetAttribute("StdFilter",v);
                                    }
                                    v = node1.GetAttribute("opCond");
                                    if(!string.IsNullOrEmpty(v)&& !string.IsNullOrEmpty(replacesTabs))
                                    {
                                        v = oExp.ChangeExpWithNewDtDfNames(replacesTabs, "", v);
                                        node1.SetAttribute("opCond", v);
                                    }
                                }
                            }

                            var idParts =fNode.SelectSingleNode("idParts");
                            if(idParts != null)
                            {
                                foreach ( XmlElement node1 in idParts.ChildNodes)
                                {
                                    // bindRtfName has the form "table.field". Its first segment is
                                    // compared with the "from" side of each pair, and the first
                                    // match swaps only that prefix. For example, with
                                    // "Orders:Orders2", "Orders.Code" becomes "Orders2.Code".
                                    var v = node1.GetAttribute("bindRtfName");
                                    if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(replacesTabs))
                                    {
                                        var arr =v.Split('.');
                                        foreach (var item2a in replacesTabs.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            // Each pair must contain a colon, or IndexOf returns
                                            // -1 and Substring throws. The pairs built in
                                            // SaveTmpAs always contain one.
                                            if(arr[0] == item2a.Substring(0, item2a.IndexOf(":")))
                                            {
                                                v = item2a.Substring(item2a.IndexOf(":") + 1) + v.Substring(arr[0].Length);
                                                node1.SetAttribute("bindRtfName", v);
                                                break;
                                            }
                                        }
                                    }
                                        
                                }
                            }
                        }

                        // The new table is found by the Name attribute, which holds Name2. Its
                        // field properties are then loaded from the rewritten node.
                        var item2 = tabs.Item(Util.GetAttribute(item1, "Name"));
                        if (!oRepo.FldPropFromSXml(item1.OuterXml, st.loginInfo.workDir, ref item2, ""))
                            EchoError(oRepo);
                    }
                }
        }

        /// <summary>
        /// Copies the workflow of sourceRtId to rtId. The source workflow is turned into XML, or a
        /// bare workFlow element is used when that XML is empty. The new process name and
        /// description are set, table references are rewritten by ReplaceProcess, and the result is
        /// saved under rtId.
        /// </summary>
        private void CopyProcess(string rtId, string sourceRtId, ClESRule.CESExpresstion oExp,string replaceTabs, string wfName, string wfDesc)
        {
            var sXml = "";
            var oRepo = new cWorkflowRepo();oRepo.Connect(st);
            var item=oRepo.GetOne(sourceRtId);
            if (item == null)
                EchoError(oRepo);
            if (!item!.ToXml(ref sXml))
                EchoError(oRepo);
            var doc = new XmlDocument();
            // An empty source workflow still yields a document with a root, so the attribute
            // setting and saving below have an element to work on.
            if(!string.IsNullOrEmpty(sXml)) doc.LoadXml(sXml); else doc.AppendChild(doc.CreateElement("workFlow"));
            var node = doc.DocumentElement!;
            node.SetAttribute("pName", wfName);
            node.SetAttribute("pDesc", wfDesc);

            ReplaceProcess(node, oExp, replaceTabs);

            if (!oRepo.FromSXml(node.OuterXml, rtId))
                EchoError(oRepo);
        }

        /// <summary>
        /// Rewrites table names inside a workflow XML tree in place, using the "old:new" pairs in
        /// replaceTabs. Expression attributes go through ChangeExpWithNewDtDfNames. Plain
        /// references are swapped directly, either on an exact DTName match or on a "table." prefix
        /// match. With no pairs the tree is left unchanged.
        /// </summary>
        private void ReplaceProcess(XmlElement node,ClESRule.CESExpresstion oExp, string replaceTabs)
        {
            if(string.IsNullOrEmpty( replaceTabs))
                return;

            // Each pair is split at its first colon, so "Orders:Orders2" gives from "Orders" and
            // to "Orders2". The query is deferred and is split again each time FirstOrDefault runs
            // over it.
            var repTabs = replaceTabs.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries).Select(t => new { from = t.Substring(0, t.IndexOf(":")), to = t.Substring(t.IndexOf(":") + 1) });
            var tasks = node.SelectSingleNode("Tasks");
            var links = node.SelectSingleNode("Links");
            if(links != null)
            {
                foreach (XmlNode item in links.ChildNodes)
                {
                    // Only links flagged hasExp="1" carry an expression in expDesc.
                    if (Util.GetAttribute(item, "hasExp") == "1")
                    {
                        var v = Util.GetAttribute(item, "expDesc");
                        v = oExp.ChangeExpWithNewDtDfNames(replaceTabs, "", v);
                        Util.SetAttribute(item, "expDesc", v);
                    }
                }
            }
            if(tasks != null)
            {
                foreach (XmlNode item in tasks!.ChildNodes)
                {
                    // Every task is expected to have Auth/AuthScopes, Flds, DataTrans, JointConds
                    // and Notices children; the null-forgiving operators assume each exists.
                    foreach (XmlNode item1 in item.SelectSingleNode("Auth")!.SelectSingleNode("AuthScopes")!.ChildNodes)
                    {
                        // Scopes of type "2" list "table.field" names. Each name whose table
                        // prefix matches is rewritten, so "Orders.Owner,Staff.Dept" becomes
                        // "Orders2.Owner,Staff.Dept". Because the dot is part of the prefix test,
                        // "OrdersX.Owner" does not match "Orders".
                        if(Util.GetAttribute(item1, "ScopeType") == "2")
                        {
                            var v = Util.GetAttribute(item1, "rtfNames");
                            if (!string.IsNullOrEmpty(v))
                            {
                                var newN = string.Join(",", v.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries).Select(t =>
                                  {
                                      var r = repTabs.FirstOrDefault(a => t.StartsWith(a.from + "."));
                                      if (r != null)
                                          return r.to + t.Substring(t.IndexOf("."));
                                      else
                                          return t;
                                  }));
                                Util.SetAttribute(item1, "rtfNames", newN);
                            }
                        }
                    }

                    foreach (XmlNode item1 in item.SelectSingleNode("Flds")!.ChildNodes)
                    {
                        var dtName = Util.GetAttribute(item1, "DTName");
                        // DTName holds a bare table name and is replaced only on an exact match.
                        var r=repTabs.FirstOrDefault(t => t.from == dtName);
                        if(r!= null)
                        {
                            Util.SetAttribute(item1, "DTName", r.to);
                        }
                        
                        var v=Util.GetAttribute(item1, "RecAuthDisp");
                        if (!string.IsNullOrEmpty(v))
                        {
                            v = oExp.ChangeExpWithNewDtDfNames(replaceTabs, "", v);
                            Util.SetAttribute(item1, "RecAuthDisp", v);
                        }
                    }

                    foreach (XmlNode item1 in item.SelectSingleNode("DataTrans")!.ChildNodes)
                    {
                        var v = Util.GetAttribute(item1, "rtfIdFromName");
                        // rtfIdFromName is "table.field". A matching table prefix is swapped and
                        // the text from the first dot onward is kept.
                        var r = repTabs.FirstOrDefault(t => v.StartsWith(t.from + "."));
                        if(r!= null)
                        {
                            Util.SetAttribute(item1, "rtfIdFromName", r.to + v.Substring(v.IndexOf(".")));
                        }
                    }

                    foreach (XmlNode item1 in item.SelectSingleNode("JointConds")!.ChildNodes)
                    {
                        var dtName = Util.GetAttribute(item1, "DTName");
                        var r = repTabs.FirstOrDefault(t => t.from == dtName);
                        if (r != null)
                        {
                            Util.SetAttribute(item1, "DTName", r.to);
                        }
                    }

                    foreach (XmlNode item1 in item.SelectSingleNode("Notices")!.ChildNodes)
                    {
                        var v1 = Util.GetAttribute(item1, "noticeSpec");
                        var dtName = Util.GetAttribute(item1, "DTName");
                        var r = repTabs.FirstOrDefault(t => t.from == dtName);
                        if (r != null)
                        {
                            Util.SetAttribute(item1, "DTName", r.to);
                            // When DTName matches, every occurrence of the old table name inside
                            // noticeSpec is replaced by plain string substitution.
                            Util.SetAttribute(item1, "noticeSpec", v1.Replace(dtName,r.to));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 将表单，表格另存为同结构的表单、表格、审批单
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="name"></param>
        /// <param name="no"></param>
        /// <param name="parent"></param>
        /// <param name="saveTbls">true 则保存表单表格到 tbls 以及规则到 ruleIds ， 否则不保存</param>
        /// <param name="saveRules">true 则保存ruleIds规则，否则不保存</param>
        /// <param name="saveWf">true 则保存审批流</param>
        /// <param name="tbls">需要保存的表单表格</param>
        /// <param name="ruleIds">需要保存的规则Id</param>
        /// <param name="wfName"></param>
        /// <param name="wfDesc"></param>
        public ApiResult SaveTmpAs(string rtId, string name, string no, int parent, bool saveTbls=false, bool saveRules=false, bool saveWf=false, List<TmpCopyTabModel>?tbls=null, List<string>? ruleIds=null,string wfName="", string wfDesc="")
        {
            // Line breaks are removed from the new name and number before they are checked for
            // uniqueness and written into the XML.
            name = Util.ClearCrLf(name);
            no = Util.ClearCrLf(no);

            // When saveTbls is true, tbls must not be null.
            if (saveTbls)
            {
                foreach (var item in tbls!)
                {
                    item.Name2 = Util.ClearCrLf(item.Name2);
                }
            }

            var fPropNew = new cTmp();
            var oRepo = new cTmpRepo();
            oRepo.Connect(st);
            cTmp oTmp=oRepo.GetOne(rtId);
            if (oTmp == null)
                EchoError(oRepo);
            // The source template is read in full as XML. That XML is edited below and becomes the
            // new template.
            var sXml = oTmp!.ToXml(st.loginInfo.workDir);

            var doc = new XmlDocument();
            doc.LoadXml(sXml);
            var fPropNode = doc.DocumentElement;
            if(fPropNode == null)
                fPropNode=doc.CreateElement("TmpProp");

            var errMsg1 = "";
            // Uniqueness of the name and number is checked with a fresh cTmp. A conflict is
            // reported with code -1 and the message filled in by IsUnique.
            if (!oRepo.IsUnique(fPropNew,name, no, ref errMsg1))
                EchoError(-1, errMsg1!);

            fPropNode.SetAttribute("rtName", name);fPropNode.SetAttribute("rtNo", no);
            // The class is reset to the root (id 0, empty full name). It is set to parent only if
            // that class exists, so an unknown parent id leaves the copy at the root.
            fPropNode.SetAttribute("classId","0"); fPropNode.SetAttribute("ClassFullName","");
            if(parent != 0)
            {
                var oCRepo = new ESTmpClassRepo(); oCRepo.Connect(st);
                var cItem = oCRepo.GetOne(parent);
                if(cItem != null)
                {
                    fPropNode.SetAttribute("classId", parent.ToString());
                    fPropNode.SetAttribute("ClassFullName", cItem.FullName);
                }
            }
            // FromSXml creates the new template from the edited XML and fills fPropNew, including
            // the RtId used by every later step.
            if (!oRepo.FromSXml(fPropNode.OuterXml, st.loginInfo.workDir, ref fPropNew))
                EchoError(oRepo);

            // The source template's designer list is reused. The first designer of the new
            // template is added only when no designer with that name is already in it.
            var acl = oTmp.DesignAcl;
            var item1 = fPropNew.DesignAcl.Item(0);
            if (!acl.ContainsKey(item1.DesignerName))
            {
                acl.Add(item1);
            }
            fPropNew.DesignAcl = acl;
            if (!oRepo.SetDesigners(fPropNew))
                EchoError(oRepo);

            // Sheets are loaded from the source template and turned into XML. They are then
            // written as the new template's file in the new template's file format, at the path
            // GetTmpFile resolves from the source id.
            if (!oRepo.GetSheets(ref oTmp))
                EchoError(oRepo);
            var str = oTmp.Sheets.ToXml();

            var filePath1 = "";var tmpStr="";
            if (!oRepo.GetTmpFile(oTmp.RtId,ref filePath1,ref tmpStr, (CESEnum_fileFormat)fPropNew.FileFormat))
                EchoError(oRepo);

            if (!oRepo.SaveFile(fPropNew.RtId, filePath1, str, (CESEnum_fileFormat)fPropNew.FileFormat))
                EchoError(oRepo);

            var ftabs=GetRtTables(rtId);
            // Only renamed tables go into the pairs. For example, Orders→Orders2 and Staff→Staff
            // give "Orders:Orders2", and the string is empty when nothing is renamed.
            var repTabs = tbls == null ? "" : string.Join(",", tbls.Where(t => t.Name != t.Name2).Select(t => t.Name + ":" + t.Name2).ToArray());
            var oExp = new ClESRule.CESExpresstion();
            if (saveTbls)
            {
                 // Besides copying tables, CopyTabs rewrites field ids inside oTmp.Acl in place,
                 // and those entries are copied just below.
                 CopyTabs(fPropNew.RtId, ftabs, oTmp, tbls!, oExp,repTabs);

                var acl1 = new cBOAcl();
                foreach (var a in (List<cBOAci>)oTmp.Acl)
                {
                    // AuthId is zeroed on each copied entry. The read expression is rewritten only
                    // when there are renames, and ExpSpec is emptied only in that case.
                    a.AuthId = 0;
                    if (!string.IsNullOrEmpty(a.AdvRead.ExpDesc) && !string.IsNullOrEmpty(repTabs))
                    {
                        a.AdvRead.ExpDesc = oExp.ChangeExpWithNewDtDfNames(repTabs, "", a.AdvRead.ExpDesc);
                        a.AdvRead.ExpSpec = "";
                    }
                    acl1.Add(a);
                }
                fPropNew.Acl = acl1;
                if (!oRepo.SetAcl(ref fPropNew))
                    EchoError(oRepo);

                // The lock settings are rewritten and saved only when tables were renamed and a
                // lock expression exists. Otherwise the copy keeps what FromSXml read from the
                // same XML.
                if (!string.IsNullOrEmpty(repTabs))
                {
                    var exp = fPropNode.GetAttribute("LockExpText");
                    if (!string.IsNullOrEmpty(exp))
                    {
                        exp = oExp.ChangeExpWithNewDtDfNames(repTabs, "", exp);
                        fPropNew.LockExpText = exp;
                        fPropNew.IfLockByExp=fPropNode.GetAttribute("IfLockByExp")=="1";
                        fPropNew.LockDts=fPropNode.GetAttribute("LockDts");
                        if (!oRepo.UpdateProp(ref fPropNew, false, false, true))
                            EchoError(oRepo);
                    }
                }
            }
            if (saveRules)
            {
                // Rules are copied only for the given ruleIds, using the same rename pairs and
                // both template names.
                CopyRules(fPropNew.RtId, rtId, ruleIds!, oExp, repTabs,oTmp.RtName, fPropNew.RtName);
            }

            if (saveWf)
            {
                CopyProcess(fPropNew.RtId,oTmp.RtId, oExp,repTabs,wfName,wfDesc);
            }

            // The cache is cleared for the source template id.
            CacheHelper.ClearTmpCache(oTmp.RtId, st, Cache);
            return Api(new { rtId = fPropNew.RtId });
        }

        /// <summary>
        /// 将文档另存为同结构的文档
        /// </summary>
        /// <param name="rtId">单据Id</param>
        /// <param name="name">新单据名称</param>
        /// <param name="no">新单据编号</param>
        /// <param name="parent">新单据Id</param>
        /// <param name="saveTbls">true 则保存表单表格到 tbls 以及规则到 ruleIds ， 否则不保存</param>
        /// <param name="saveRules">true 则保存ruleIds规则</param>
        /// <param name="tbls">需要保存的表单表格</param>
        /// <param name="ruleIds">需要保存的规则Id</param>
        /// <returns></returns>
        public ApiResult SaveWordTmpAs(string rtId , string name, string no, int parent, bool saveTbls = false, bool saveRules = false , List<TmpCopyTabModel>? tbls = null, List<string>? ruleIds = null)
        {
            name = Util.ClearCrLf(name);
            no = Util.ClearCrLf(no);

            if (saveTbls)
            {
                foreach (var item in tbls!)
                {
                    item.Name2 = Util.ClearCrLf(item.Name2);
                }
            }

            var newWordTmp = new ESTmpWord();
            var rpo = new ESTmpWordRepo(); rpo.Connect(st);
            var tmp1 = rpo.GetOne(rtId);
            if (tmp1 == null)
                EchoError(rpo);

            var sXml = tmp1!.ToXml(st.loginInfo.workDir);

            var doc = new XmlDocument();
            doc.LoadXml(sXml);
            // The source document template is read as XML, and its TmpProp root is edited like in
            // SaveTmpAs.
            var fPropNode = doc.DocumentElement!;
            if (fPropNode == null)
                fPropNode = doc.CreateElement("TmpProp");

            var fD = false; var dD=false;
            // isUnique fills fD when the number is free and dD when the name is free. The source
            // rtId is passed alongside them.
            rpo.isUnique(no, name, ref fD, ref dD,rtId);

            if(!fD)
                return Api(-1,string.Format( Util.GetString(mRm,"R84251", "模板编号 [{0}] 已被使用，请重新输入。"), no));
            if (!dD)
                return Api(-1, string.Format(Util.GetString(mRm, "R84317", "模板名称 [{0}] 已被使用，请重新输入。"), name));

            fPropNode.SetAttribute("rtName", name); fPropNode.SetAttribute("rtNo", no);
            fPropNode.SetAttribute("classId", "0"); fPropNode.SetAttribute("ClassFullName", "");
            if (parent != 0)
            {
                var oCRepo = new ESTmpClassRepo(); oCRepo.Connect(st);
                var cItem = oCRepo.GetOne(parent);
                if (cItem != null)
                {
                    fPropNode.SetAttribute("classId", parent.ToString());
                    fPropNode.SetAttribute("ClassFullName", cItem.FullName);
                }
            }

            var tmpNode = doc.CreateElement("Tmp");
            tmpNode.AppendChild(fPropNode);//创建新的节点，方便全量导入

            // doc is reused for the parameters XML. tmpNode was created by doc but is not attached
            // to it, so this LoadXml keeps the TmpProp node already moved into tmpNode.
            sXml = tmp1.Params.ToXml();
            doc.LoadXml(sXml);
            fPropNode = doc.DocumentElement!;
            tmpNode.AppendChild(fPropNode);

            // The template is built from the wrapper first. Its parameter standards are then read
            // from the same wrapper into the new template.
            if (!rpo.FromXml(tmpNode, ref newWordTmp))
                EchoError(rpo);
            if (!rpo.FromXml_ParamStd(tmpNode, newWordTmp))
                EchoError(rpo);

            var acl = tmp1.DesignAcl;
            var item1 = newWordTmp.DesignAcl.Item(0);
            if (!acl.ContainsKey(item1.DesignerName))
            {
                acl.Add(item1);
            }
            newWordTmp.DesignAcl = acl;
            if (!rpo.SetDesigners(newWordTmp))
                EchoError(rpo);

            // tmpStr starts as the new template's file extension before GetTmpFile resolves the
            // source file path.
            var filePath1 = "";var tmpStr=newWordTmp.FileExt(false);
            if (!rpo.GetTmpFile(tmp1.RtId, ref filePath1, ref tmpStr, newWordTmp.FileFormat))
                EchoError(rpo);

            if (!rpo.SaveFile(newWordTmp.RtId, filePath1, newWordTmp.FileFormat))
                EchoError(rpo);

            var ftabs = GetRtTables(rtId);
            var repTabs = tbls == null ? "" : string.Join(",", tbls.Where(t => t.Name != t.Name2).Select(t => t.Name + ":" + t.Name2).ToArray());
            var oExp = new ClESRule.CESExpresstion();
            if (saveTbls)
            {
                // The document-template table copy handles only tables and field properties; ACL
                // field ids are not remapped here.
                CopyWordTabs(newWordTmp.RtId, ftabs, tmp1, tbls!, oExp, repTabs);

                var filter = new CESType_FilterTable();filter.rtId = tmp1.RtId;
                var wRepo = new ESDBTableWordRepo(); wRepo.Connect(st);
                // The source template's word table bindings are appended to tmpNode. Each
                // binding's TableName is renamed by running "table.field" through the expression
                // renamer and keeping the part before the first dot, so "Orders.Code" gives
                // TableName "Orders2".
                var oWTabs=wRepo.GetAll(filter, true, false, true);
                if (oWTabs != null)
                {
                    sXml=oWTabs.ToXml_Std();
                    doc.LoadXml(sXml);
                    fPropNode=doc.DocumentElement!;
                    tmpNode.AppendChild(fPropNode);
                    foreach (XmlNode item2 in fPropNode.ChildNodes)
                    {
                        var v = Util.GetAttribute(item2, "TableName") + "." + Util.GetAttribute(item2, "FldName");
                        v=oExp.ChangeExpWithNewDtDfNames(repTabs, "", v);
                        Util.SetAttribute(item2, "TableName", v.Split('.')[0]);
                    }
                }

                filter.rtId = newWordTmp.RtId;
                // Bindings are loaded for the new template from tmpNode. If the source had none,
                // tmpNode holds no binding node for FromXml_Std to read.
                oWTabs = wRepo.GetAll(filter,true,false,false);
                if (!wRepo.FromXml_Std(tmpNode, oWTabs))
                    EchoError(wRepo);
            }

            if(repTabs != "")
            {
                // fPropNode was pointed at other nodes above, so TmpProp is found again inside
                // tmpNode before its naming rules are rewritten.
                fPropNode = (tmpNode.SelectSingleNode("TmpProp") as XmlElement)!;
                var exp = fPropNode.GetAttribute("CreateNamingRule");
                var exp1= fPropNode.GetAttribute("ReCreateNamingRule");
                if (exp != "")
                {
                    exp = oExp.ChangeExpWithNewDtDfNames(repTabs, "", exp);
                    fPropNode.SetAttribute("CreateNamingRule", exp);
                }

                if (exp1 != "")
                {
                    exp1 = oExp.ChangeExpWithNewDtDfNames(repTabs, "", exp1);
                    fPropNode.SetAttribute("ReCreateNamingRule", exp1);
                }

                // The rewritten naming rules are applied to the new template from the same
                // wrapper.
                if (!rpo.FromXml_NamingRule(tmpNode, newWordTmp))
                    EchoError(rpo);
            }

            var acl1 = new cBOAcl();
            // ACL entries are copied for document templates whatever the flags are. AuthId is
            // zeroed on each, and no expressions or field ids are rewritten.
            foreach (var a in (List<cBOAci>)tmp1!.Acl)
            {
                a.AuthId = 0;
                acl1.Add(a);
            }
            newWordTmp.Acl = acl1;
  
            if(!rpo.SetAcl(ref newWordTmp))
                EchoError(rpo);

            if(saveRules)
            {
                CopyRules(newWordTmp.RtId, rtId, ruleIds!, oExp, repTabs, tmp1.RtName, newWordTmp.RtName);
            }

            // As in SaveTmpAs, the cache is cleared for the source template id.
            CacheHelper.ClearTmpCache(tmp1.RtId, st, Cache);
            return Api(new { rtId = newWordTmp.RtId });
        }

        /// <summary>
        /// Copies every mapped source table into template rtId under its new name, in the same way
        /// as CopyTabs. Each table is turned into XML, renamed and rebuilt, with no ACL remapping.
        /// After each table is added, every table node gathered so far is applied again through
        /// FldPropFromSXml. Table references inside the field XML are not rewritten.
        /// </summary>
        private void CopyWordTabs(string rtId, ESRtTables fTabs, ESTmpWord fTmp, List<TmpCopyTabModel> map, ClESRule.CESExpresstion oExp, string replacesTabs)
        {
            var doc = new XmlDocument();
            var dElement = doc.CreateElement("Tables");
            var reps = new List<String>();

            var oRepo = new ESRtTableRepo(); oRepo.Connect(st);
            var tabs = new ESRtTables();
            foreach (var item in map)
            {
                item.Name2 = Util.ClearCrLf(item.Name2);

                var oTab = fTabs.Item(item.Name);

                var sXml = "";
                if (!oTab.ToXml(ref sXml))
                    EchoError(oTab);
                if (string.IsNullOrEmpty(sXml))
                    continue;
                // doc is reused for each table. dElement is not attached to it, so nodes already
                // moved there survive each LoadXml.
                doc.LoadXml(sXml);
                var node = doc.DocumentElement!;
                node.SetAttribute("Name", item.Name2);
                node.SetAttribute("OldName", item.Name);
                if (item.Name != item.Name2)
                {
                    node.SetAttribute("RealName", item.Name2);
                    reps.Add(item.Name + item.Name2);
                }

                var item2 = new ESRtTable();item2.RtId = rtId;
                if (!oRepo.FromXml(node, ref item2, item.Created))
                    EchoError(oRepo);
                dElement.AppendChild(node);
                tabs.Add(item2);


                // This pass runs inside the table loop, so the first table's field properties are
                // applied once per table copied.
                if (dElement.HasChildNodes)
                {
                    foreach (XmlNode item1 in dElement.ChildNodes)
                    {
                        item2 = tabs.Item(Util.GetAttribute(item1, "Name"));
                        if (!oRepo.FldPropFromSXml(item1.OuterXml, st.loginInfo.workDir, ref item2, ""))
                            EchoError(oRepo);
                    }
                }
            }
        }

        /// <summary>
        /// 保存单据
        /// </summary>
        /// <param name="name"></param>
        /// <param name="no"></param>
        /// <param name="parent"></param>
        /// <param name="filekey"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public ApiResult SaveTmp(string name, string no, int parent,string filekey,string filename)
        {
            // Templates can be created only when thisConn.feature is 7 or higher; otherwise the
            // call returns -1 with a message.
            if (thisConn.feature < 7)
                return Api(-1, Util.GetString(mRm,"R84311","套餐 7 及以上才可以使用设计模板功能。"));

            var fPropNew = new cTmp();
            fPropNew.RtNo = no; fPropNew.RtName = name;fPropNew.ClassId = parent;
            fPropNew.CreUid = st.loginInfo.userId;
            // New templates start with the calculation formula, update calculation, web filling
            // and web flags all enabled.
            fPropNew.Prop.CalculationFormula=fPropNew.Prop.CalculationFormulaUpd=fPropNew.Prop.WebFillable=fPropNew.Prop.MakeWeb=true;

            var loaclFN = "";
         
            if (!string.IsNullOrEmpty(filekey))
            {
                var cf = Cache.Get<byte[]>(filekey);
                // Uploaded bytes, cached under filekey, are written to workDir as filekey plus the
                // upload's extension.
                loaclFN = st.loginInfo.workDir + Path.DirectorySeparatorChar + filekey + Path.GetExtension(filename);
                // A key that would resolve outside workDir, such as "../x", is rejected before any
                // directory or file is created.
                if (!IsInsideFolder(st.loginInfo.workDir, loaclFN))
                    return Api(-1, "文件标识无效。");
                if (!Directory.Exists(Path.GetDirectoryName(loaclFN)))
                    Directory.CreateDirectory(Path.GetDirectoryName(loaclFN)!);

                // FileMode.Create overwrites any file already at that path.
                using (var fs = new FileStream(loaclFN, FileMode.Create))
                {
                    fs.Write(cf, 0, cf.Length);
                    fs.Close();
                }
            }
            else
            {
                // Without an upload, the bundled empty workbook is used as the template file.
                loaclFN = Util.MapPath("~/Content/empty.xlsx");
            }

            // The file format is the extension parsed as an enum name, so ".xlsx" becomes "xlsx".
            // Enum.Parse throws for an extension that is not a member name.
            fPropNew.FileFormat=(int)Enum.Parse(typeof(CESEnum_fileFormat), Path.GetExtension(loaclFN).ToLower().TrimStart('.'));

            var oRepo= new cTmpRepo();oRepo.Connect(st);
            if (!oRepo.Add(ref fPropNew, loaclFN,true))
                EchoError(oRepo);

          
            CacheHelper.ClearTmpCache(fPropNew.RtId, st, Cache);
            return Api(new { rtId = fPropNew.RtId });
        }

        /// <summary>
        /// 替换模板文件
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="filekey"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public ApiResult ReplaceTmpFile(string rtId,string filekey, string filename)
        {
            var loaclFN = "";

            // Without a filekey nothing is written, and the call still returns success.
            if (!string.IsNullOrEmpty(filekey))
            {
                var cf = Cache.Get<byte[]>(filekey);
                // The same workDir path rule as SaveTmp applies, and keys resolving outside
                // workDir are rejected.
                loaclFN = st.loginInfo.workDir + Path.DirectorySeparatorChar + filekey + Path.GetExtension(filename);
                if (!IsInsideFolder(st.loginInfo.workDir, loaclFN))
                    return Api(-1, "文件标识无效。");
                if (!Directory.Exists(Path.GetDirectoryName(loaclFN)))
                    Directory.CreateDirectory(Path.GetDirectoryName(loaclFN)!);

                using (var fs = new FileStream(loaclFN, FileMode.Create))
                {
                    fs.Write(cf, 0, cf.Length);
                    fs.Close();
                }

                var rpo = new cTmpRepo();rpo.Connect(st);
                if (!rpo.SaveFile(rtId, loaclFN, ""))
                    EchoError(rpo);
                // The cached upload entry is removed only after the file has been saved to the
                // template.
                Cache.Remove<CacheFile>(filekey);
            }

            return Api();
        }


        /// <summary>
        /// 获取导出单据的依赖项数据
        /// </summary>
        /// <param name="rtIds"></param>
        /// <returns></returns>
        public ApiResult GetExportDepend(List<string> rtIds)
        {
            // The root node only collects the results; its Children list is returned.
            var node = new MenuItem();
            // The same doneRtIds dictionary is passed for every requested id.
            var doneRtIds = new Dictionary<string, MenuItem>();
            foreach (var item in rtIds)
            {
                var n= GetTmpDependRt(item, doneRtIds);
                node.Children.Add(n);
            }
            return Api(new { list = node.Children });
        }

        /// <summary>
        /// Tells whether path resolves strictly inside baseDir after both paths are made absolute.
        /// root ends with a separator, so with baseDir "/w", "/w/a.xlsx" passes while "/w2/a" and
        /// "/w/../x" fail. The path "/w/" itself also fails, because the length must exceed root's
        /// length. The comparison is ordinal and case-sensitive. A null baseDir is treated as an
        /// empty string.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            var root = Path.GetFullPath((baseDir ?? "") + Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal) && full.Length > root.Length;
        }
        
    }
}
