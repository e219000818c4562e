/*
 * Loads, saves and exchanges as XML the template actions stored in ES_TmpAction for one Rt id.
 * GetList filters the main table by RtId, and optionally by Enable, and _GetBO turns each loaded
 * row into a TmpAction. Save deletes every row of the Rt and writes the new list through _SetBO
 * inside one transaction. ToXml reads the list and replaces stored ids with field, template, rule
 * and operation-group names. FromXml parses such XML, maps the names back to ids of the given Rt
 * and passes the result to Save, so an import replaces the Rt's whole action list. Both
 * conversions fill their lookup lists on first need and drop any item whose reference cannot be
 * resolved.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace VeltaTra
{
    /// <summary>
    /// 模板操作列表。
    /// </summary>
    public class cTmpActionRepo : BOSet
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public cTmpActionRepo() : base()
        {
            // Init_ must run before anything else, because every method here reads or writes the
            // ES_TmpAction fields it declares.
            Init_();
        }

        /// <summary>
        /// 不实现GetBO_。
        /// </summary>
        protected override void GetBO_()
        {
            // Reading goes through the private _GetBO instead, so calling this base hook throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 不实现SetBO_。
        /// </summary>
        protected override void SetBO_()
        {
            // Writing goes through _SetBO, which takes the Rt id explicitly, so calling this base
            // hook throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 子类须实现。
        /// 初始化子类的各表格、字段等。
        /// </summary>
        protected override void Init_()
        {
            // RtId is not declared as a primary key, yet Save treats it as the grouping key by
            // deleting and re-adding all rows that share it.
            SetMainTable("ES_TmpAction", "");
            AddFldInMain("RtId", ESDataTypes.VarChar, strLen: 20, isPk: false);
            AddFldInMain("SheetName", ESDataTypes.VarChar, strLen: 256, isPk: false);
            AddFldInMain("ObjId", ESDataTypes.SInt, isPk: false);
            AddFldInMain("ObjType", ESDataTypes.SInt, isPk: false);
            AddFldInMain("Type", ESDataTypes.SInt, isPk: false);
            AddFldInMain("Target", ESDataTypes.VarChar, strLen: 500);
            AddFldInMain("JumpType", ESDataTypes.SInt, isPk: false);
            AddFldInMain("TriggerLink", ESDataTypes.SInt, isPk: false);
            AddFldInMain("Enable", ESDataTypes.SInt, isPk: false);
            AddFldInMain("UpdTime", ESDataTypes.DateTime, isPk: false);
        }

        /// <summary>
        /// Builds one TmpAction per row currently loaded in MainTable, in row order, so it must
        /// follow a successful GetList(true); RtId and UpdTime are not copied into the objects.
        /// </summary>
        private List<TmpAction> _GetBO()
        {
            List<TmpAction> acts = new();
            TmpAction act = null;
            for (var i = 0; i < MainTable.RecordNum; i++)
            {
                act = new TmpAction();
                act.SheetName = MainTable.GetFldValue<string>("SheetName", i);
                act.ObjId = MainTable.GetFldValue<int>("ObjId", i);
                act.ObjType = (CESEnum_TmpActObjType)(MainTable.GetFldValue<int>("ObjType", i));
                act.Type = (CESEnum_TmpActType)MainTable.GetFldValue<int>("Type", i);
                act.Target = MainTable.GetFldValue<string>("Target", i);
                act.JumpType = (CESEnum_TmpActJumpType)MainTable.GetFldValue<int>("JumpType", i);
                // Flag columns hold integers: only 1 maps to true, so 0, 2 or any other value
                // reads as false.
                act.TriggerLink = MainTable.GetFldValue<int>("TriggerLink", i) == 1;
                act.Enable = MainTable.GetFldValue<int>("Enable", i) == 1;
                acts.Add(act);
            }

            return acts;
        }

        /// <summary>
        /// Writes action i into row i of MainTable and stamps every row with the same rtId; Save
        /// calls it right after ClearValues and the delete of the Rt's old rows.
        /// </summary>
        private void _SetBO(string rtId, List<TmpAction> acts)
        {
            TmpAction act = null;
            for (var i = 0; i < acts.Count; i++)
            {
                act = acts[i];
                MainTable.SetFldValue("RtId", rtId, i);
                MainTable.SetFldValue("SheetName", act.SheetName, i);
                MainTable.SetFldValue("ObjId", act.ObjId, i);
                MainTable.SetFldValue("ObjType", (int)(act.ObjType), i);
                MainTable.SetFldValue("Type", (int)(act.Type), i);
                MainTable.SetFldValue("Target", act.Target, i);
                MainTable.SetFldValue("JumpType", (int)(act.JumpType), i);
                // Booleans are stored as 1 or 0, which matches the == 1 test in _GetBO.
                MainTable.SetFldValue("TriggerLink", act.TriggerLink ? 1 : 0, i);
                MainTable.SetFldValue("Enable", act.Enable ? 1 : 0, i);
            }
        }

        /// <summary>
        /// 得到一个Rt的操作列表。
        /// </summary>
        /// <param name="rtId">Rt的Id。</param>
        /// <param name="onlyEnable">是否只返回可用的操作。</param>
        /// <returns>操作列表。</returns>
        public List<TmpAction> GetList(string rtId, bool onlyEnable = false)
        {
            // Resets the values left from an earlier call before the new filters are set.
            ClearValues();
            try
            {
                MainTable.SetFilter("RtId", rtId, "=");
                if (onlyEnable)
                {
                    // The two filters apply together: with onlyEnable set, only rows of this Rt
                    // with Enable = 1 are read.
                    MainTable.SetFilter("Enable", 1, "=");
                }
                if (!GetList(true))
                {
                    // A failed read and a caught exception both give null rather than an empty
                    // list, so callers must test for null before counting.
                    return null;
                }
                return _GetBO();
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpActionRepo.GetActions: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 保存一个Rt的操作列表。
        /// </summary>
        /// <param name="rtId">Rt的Id。</param>
        /// <param name="acts">操作列表。</param>
        /// <returns>操作是否成功。</returns>
        public bool Save(string rtId, List<TmpAction> acts)
        {
            ClearValues();
            bool bTrans = false;
            try
            {
                // Delete and Add run in one transaction, and EndTrans in the finally block runs on
                // every exit with whatever bTrans holds; a failure after the delete therefore
                // never reaches CommitTrans.
                BeginTrans(ref bTrans);
                MainTable.SetFilter("RtId", rtId, "=");
                // Removes every existing action row selected by the RtId filter, so the new list
                // fully replaces the old one.
                Delete(true, true, true);
                _SetBO(rtId, acts);
                if (!Add())
                {
                    // ThrowError passes control to the catch block, which records the message and
                    // returns false.
                    ThrowError(MainTable.ErrInfo);
                }
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpActionRepo.SaveAction: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 将一个RtId的TmpAction转换为Xml。
        /// </summary>
        /// <param name="rtId">RtId。</param>
        /// <returns>Xml结果逻辑。</returns>
        public string ToXml(string rtId)
        {
            // Reads all actions, enabled or not; when the read fails or finds nothing, the method
            // returns null instead of an empty TmpAction element.
            var acts = GetList(rtId);
            if (acts == null || acts.Count == 0)
            {
                return null;
            }
            var doc = new XmlDocument();
            var el = doc.CreateElement("TmpAction");
            // These lookup lists start as null, are filled the first time an item needs them and
            // are then reused by later items; flds serves both field objects and page jumps to a
            // field.
            List<ESRtField> flds = null;
            cTmpRepo tmpRepo = null;
            cRules rules = null;
            List<cTmpOpGroup> opGrps = null;
            foreach (var it in acts)
            {
                var n = doc.CreateElement("Item");
                n.SetAttribute("ObjType", ((int)(it.ObjType)).ToString());
                n.SetAttribute("Type", ((int)(it.Type)).ToString());
                // Trigger is copied from the action, but _GetBO never reads a Trigger column, so
                // it keeps whatever default TmpAction gives it.
                n.SetAttribute("Trigger", ((int)(it.Trigger)).ToString());
                n.SetAttribute("SheetName", it.SheetName);
                // Field objects are exported by full name instead of id, so ObjId 12 becomes an
                // ObjName attribute holding the full name of field 12 in the Rt's tables; other
                // object types keep their numeric ObjId.
                if (it.ObjType == CESEnum_TmpActObjType.Fld)
                {
                    if (flds == null)
                    {
                        // Gathers the fields of every table on this Rt into one flat list that is
                        // searched by id.
                        var rtFldRepo = new ESRtTableRepo();
                        rtFldRepo.Connect(st);
                        var rtTbls = rtFldRepo.GetRtTablesOnRt(rtId);
                        flds = new List<ESRtField>();
                        foreach (var tt in rtTbls)
                        {
                            flds.AddRange(tt.Fields.ToList());
                        }
                    }
                    ESRtField fld = flds.Find(t => t.Id == it.ObjId);
                    if (fld == null)
                    {
                        // An action whose field can no longer be found is left out of the XML
                        // entirely, and the same happens for the unresolved targets below.
                        continue;
                    }
                    n.SetAttribute("ObjName", fld.FullName);
                }
                else
                {
                    n.SetAttribute("ObjId", it.ObjId.ToString());
                }
                n.SetAttribute("SheetName", it.SheetName);
                // Each action type turns Target from an id into a name: NewCase into the
                // template's RtName, Rule into the rule name and OpGrp into the group name.
                // FromXml reverses each of these.
                if (it.Type == CESEnum_TmpActType.NewCase)
                {
                    if (tmpRepo == null)
                    {
                        tmpRepo = new cTmpRepo();
                        tmpRepo.Connect(st);
                    }
                    cTmp tmp = tmpRepo.GetOne(it.Target, CESEnum_KeyName.esById);
                    if (tmp == null)
                    {
                        continue;
                    }
                    // This overwrites Target on an object of the local list returned by GetList,
                    // so the stored rows are not changed.
                    it.Target = tmp.RtName;
                }
                else if (it.Type == CESEnum_TmpActType.Rule)
                {
                    if (rules == null)
                    {
                        var ruleBaseRepo = new cRuleBaseRepo();
                        ruleBaseRepo.Connect(st);
                        rules = ruleBaseRepo.GetAll(new CESType_FilterRule
                        {
                            rtIds = rtId,
                        });
                    }
                    // rules is keyed by rule id, so the stored Target is looked up directly.
                    if (!rules.ContainsKey(it.Target))
                    {
                        continue;
                    }
                    it.Target = rules.Item(it.Target).RuleName;
                }
                else if (it.Type == CESEnum_TmpActType.OpGrp)
                {
                    if (opGrps == null)
                    {
                        var opGrpRepo = new cTmpOpGroupRepo();
                        opGrpRepo.Connect(st);
                        opGrps = opGrpRepo.GetAll(rtId);
                    }
                    // OpGroupId is compared as text because Target is stored as a string.
                    var opGrp = opGrps.Find(t => t.OpGroupId.ToString() == it.Target);
                    if (opGrp == null)
                    {
                        continue;
                    }
                    it.Target = opGrp.OpGroupName;
                }
                else if (it.Type == CESEnum_TmpActType.Page && it.JumpType == CESEnum_TmpActJumpType.ToField)
                {
                    if (flds == null)
                    {
                        var rtFldRepo = new ESRtTableRepo();
                        rtFldRepo.Connect(st);
                        var rtTbls = rtFldRepo.GetRtTablesOnRt(rtId);
                        flds = new List<ESRtField>();
                        foreach (var tt in rtTbls)
                        {
                            flds.AddRange(tt.Fields.ToList());
                        }
                    }
                    // int.Parse runs once for each field compared and throws if Target is not
                    // numeric; ToXml does not catch that exception.
                    ESRtField fld = flds.Find(t => t.Id == int.Parse(it.Target));
                    if (fld == null)
                    {
                        continue;
                    }
                    // For page jumps to a field, Target stays the field id and the field's full
                    // name is added as TargetFieldName; FromXml uses that name to find the id in
                    // the importing Rt.
                    n.SetAttribute("TargetFieldName", fld.FullName);
                }
                n.SetAttribute("Target", it.Target);
                n.SetAttribute("JumpType", ((int)(it.JumpType)).ToString());
                n.SetAttribute("TriggerLink", it.TriggerLink ? "1" : "0");
                n.SetAttribute("Enable", it.Enable ? "1" : "0");
                el.AppendChild(n);
            }
            // Returns only the markup of the TmpAction element, which is never appended to doc.
            return el.OuterXml;
        }

        /// <summary>
        /// 将Xml转换为TmpAction并保存。
        /// </summary>
        /// <param name="node">Xml内容对象。</param>
        /// <param name="rtId">RtId。</param>
        /// <returns>逻辑结果。</returns>
        public bool FromXml(XmlElement node, string rtId)
        {
            // Items are processed in document order, and any item whose references cannot be
            // resolved is skipped; the items that remain replace the Rt's actions through Save.
            var acts = new List<TmpAction>();
            var nlist = node.SelectNodes("./Item");
            List<ESRtField> flds = null;
            cTmpRepo tmpRepo = null;
            cRules rules = null;
            List<cTmpOpGroup> opGrps = null;
            foreach (XmlElement it in nlist)
            {
                var oAct = new TmpAction();
                // ObjType, Type and Trigger must be present and numeric, because int.Parse throws
                // on an empty attribute and FromXml has no catch. JumpType is optional and keeps
                // its default when it is absent.
                oAct.ObjType = (CESEnum_TmpActObjType)int.Parse(it.GetAttribute("ObjType"));
                oAct.Type = (CESEnum_TmpActType)int.Parse(it.GetAttribute("Type"));
                oAct.Trigger = (CESEnum_TmpActTrigger)int.Parse(it.GetAttribute("Trigger"));
                if (it.HasAttribute("JumpType"))
                {
                    oAct.JumpType = (CESEnum_TmpActJumpType)int.Parse(it.GetAttribute("JumpType"));
                }
                // Any TriggerLink value other than "1", including a missing attribute, gives
                // false.
                oAct.TriggerLink = it.GetAttribute("TriggerLink") == "1";
                oAct.SheetName = it.GetAttribute("SheetName");
                if (oAct.ObjType == CESEnum_TmpActObjType.Fld)
                {
                    if (flds == null)
                    {
                        var rtFldRepo = new ESRtTableRepo();
                        rtFldRepo.Connect(st);
                        var rtTbls = rtFldRepo.GetRtTablesOnRt(rtId);
                        flds = new List<ESRtField>();
                        foreach (var tt in rtTbls)
                        {
                            flds.AddRange(tt.Fields.ToList());
                        }
                    }
                    // Fields are matched by full name in the importing Rt, so the stored ObjId is
                    // that Rt's own id even when it differs from the exporting one.
                    ESRtField fld = flds.Find(t => t.FullName == it.GetAttribute("ObjName"));
                    if (fld == null)
                    {
                        continue;
                    }
                    oAct.ObjId = fld.Id;
                }
                else
                {
                    oAct.ObjId = int.Parse(it.GetAttribute("ObjId"));
                }
                oAct.Target = it.GetAttribute("Target");
                if (oAct.Type == CESEnum_TmpActType.NewCase)
                {
                    if (tmpRepo == null)
                    {
                        tmpRepo = new cTmpRepo();
                        tmpRepo.Connect(st);
                    }
                    // The template is found by name and Target becomes its RtId, which reverses
                    // the id-to-RtName step in ToXml.
                    cTmp tmp = tmpRepo.GetOneByName(oAct.Target);
                    if (tmp == null)
                    {
                        continue;
                    }
                    else
                    {
                        oAct.Target = tmp.RtId;
                    }
                }
                else if (oAct.Type == CESEnum_TmpActType.Rule)
                {
                    if (rules == null)
                    {
                        var ruleBaseRepo = new cRuleBaseRepo();
                        ruleBaseRepo.Connect(st);
                        rules = ruleBaseRepo.GetAll(new CESType_FilterRule
                        {
                            rtIds = rtId,
                        });
                    }
                    // ToXml looks rules up by their id key, but here the rules are searched for a
                    // matching RuleName.
                    cRuleBase rule = rules.Find(t => t.RuleName == oAct.Target);
                    if (rule == null)
                    {
                        continue;
                    }
                    oAct.Target = rule.RuleId;
                }
                else if (oAct.Type == CESEnum_TmpActType.OpGrp)
                {
                    if (opGrps == null)
                    {
                        var opGrpRepo = new cTmpOpGroupRepo();
                        opGrpRepo.Connect(st);
                        opGrps = opGrpRepo.GetAll(rtId);
                    }
                    // If two groups share the same name, List.Find returns the first one.
                    var opGrp = opGrps.Find(t => t.OpGroupName == oAct.Target);
                    if (opGrp == null)
                    {
                        continue;
                    }
                    oAct.Target = opGrp.OpGroupId.ToString();
                }
                else if (oAct.Type == CESEnum_TmpActType.Page && oAct.JumpType == CESEnum_TmpActJumpType.ToField)
                {
                    if (flds == null)
                    {
                        var rtFldRepo = new ESRtTableRepo();
                        rtFldRepo.Connect(st);
                        var rtTbls = rtFldRepo.GetRtTablesOnRt(rtId);
                        flds = new List<ESRtField>();
                        foreach (var tt in rtTbls)
                        {
                            flds.AddRange(tt.Fields.ToList());
                        }
                    }
                    ESRtField fld = flds.Find(t => t.FullName == it.GetAttribute("TargetFieldName"));
                    if (fld == null)
                    {
                        continue;
                    }
                    oAct.Target = fld.Id.ToString();
                }
                if (!it.HasAttribute("Enable"))
                {
                    //兼容从5.2.4升级而来的其他版本。
                    oAct.Enable = true;
                }
                else
                {
                    // Only the value 1 enables the action, and a non-numeric value makes int.Parse
                    // throw.
                    oAct.Enable = int.Parse(it.GetAttribute("Enable")) == 1;
                }
                acts.Add(oAct);
            }
            // Save replaces all current actions of rtId with the resolved list, and its result is
            // the result of the import.
            return Save(rtId, acts);
        }
    }
}
