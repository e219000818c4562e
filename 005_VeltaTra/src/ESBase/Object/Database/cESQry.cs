/*
 * Holds one saved query's configuration: a main table (Ds) with its field list, sub tables that
 * each have their own fields and join condition, and reminder settings for IM, mail and SM
 * delivery. GetSpec_ turns this configuration into query specs. It builds one cRuleQry for the
 * main table (two when HasGrp is set), then one per sub table joined to the main table, and merges
 * each built query's relation sets into m_tRela. It then applies any requested table or field
 * renames to the stored names and filter. Sub tables must be registered with AddSubTab before
 * AddSubTabFld can add fields to them. The filter helpers read and rewrite the XML filter format
 * through field ids, looking in the main field list first and then in the sub tables.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace ESBase.Object.Database
{
    /// <summary>
    /// 数据查询配置
    /// </summary>
    public class cESQry : cBO
    {
        /// <summary>
        /// Main table description. UseIsNull is switched on in the constructor and copied into
        /// every cRuleQry built here. Its DtName is the prefix for every main field's qualified
        /// name.
        /// </summary>
        private CESType_StdDt m_oDs = new CESType_StdDt();
        private ESSchedule m_oSche = new ESSchedule();
        public string ImSpec = "";
        public string EmailTitle = "";
        public string EmailBody = "";
        public string SmSpec = "";
        /// <summary>
        /// Main-table spec without grouping, rewritten on every GetSpec_ call.
        /// </summary>
        public string Spec = "";
        /// <summary>
        /// Grouped main-table spec; GetSpec_ resets it to "" whenever HasGrp is false.
        /// </summary>
        public string GrpSpec = "";
        /// <summary>
        /// Main-table fields, keyed by FldName and also indexed by FldId, so they can be looked up
        /// by position, by name or by id.
        /// </summary>
        private cESQryFlds m_oFlds = new cESQryFlds();
        /// <summary>
        /// Sub table settings, keyed by DtName and also indexed by DtId; each sub table carries its
        /// own field list, JoinCond and built Expr.
        /// </summary>
        private cESQrySubTabs m_oSubTabs = new cESQrySubTabs();
        /// <summary>
        /// Relation sets (tables, fields, rtts, rtfs) merged in with Pubfunc.f_mergeSet from every
        /// cRuleQry that _getSpec and _getSpecSubTab build; exposed internally through Rela.
        /// </summary>
        private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
        //自动通知

        public bool AutoRmd;

        public int TaskId;
        /// <summary>
        /// TaskId as it stood at the last save; AfterSave_ writes it.
        /// </summary>
        internal int TaskId_0;
        public bool RmdByIm;

        public bool RmdByMail;

        public bool RmdBySm;

        /// <summary>
        /// DefaultNotice reads this: 0 picks the row-count message text for mail, and any other
        /// value picks the name-plus-data-detail body.
        /// </summary>
        public int RmdCon;

        /// <summary>
        /// When true, GetSpec_ also builds GrpSpec from the fields marked IsGrp.
        /// </summary>
        public bool HasGrp;

        public bool ShowByFilter;

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool MbEnable;
        /// <summary>
        /// Fixes the business-object type and operation type for every query, and turns on
        /// UseIsNull on Ds before any spec is built.
        /// </summary>
        public cESQry()
        {
            ObjType = CESEnum_objType.objQry;
            OpType = CESEnum_opType.opOperator;
            this.Ds.UseIsNull = true;
        }
        /// <summary>
        /// 保存后记录当前的Id、名称和任务Id
        /// </summary>
        internal override void AfterSave_()
        {
            // The base save handling runs first; then Id, Name and TaskId are copied into their _0
            // counterparts, so the values from the last save stay available after later edits.
            base.AfterSave_();
            this.Id_0 = Id;
            this.Name_0 = this.Name;
            this.TaskId_0 = this.TaskId;
        }

        public ESSchedule Schedule { get => m_oSche; set => m_oSche = value; }
        /// <summary>
        /// 添加从表设定
        /// </summary>
        /// <param name="t"></param>
        public void AddSubTab(cESQrySubTab t)
        {
            // A second sub table with the same DtName is silently ignored, so the first one
            // registered wins.
            if (m_oSubTabs.ContainsKey(t.DtName))
                return;
            // Stored under its DtName and indexed by DtId, which is what GetSubTabByDtId,
            // AddSubTabFld and ClearFlds use to find it.
            m_oSubTabs.Add(t.DtName, t, t.DtId);
        }
        /// <summary>
        /// 获取从表数
        /// </summary>
        /// <returns></returns>
        public int SubTabCount()
        {
            return m_oSubTabs.Count;
        }
        /// <summary>
        /// 获取序号为i的从表设置
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public cESQrySubTab GetSubTab(int i)
        {
            // Positional access: i runs from 0 to SubTabCount() - 1, in insertion order.
            return m_oSubTabs.Item(i);
        }
        /// <summary>
        /// 获取表名为dtName的从表设置
        /// </summary>
        /// <param name="dtName"></param>
        /// <returns></returns>
        public cESQrySubTab GetSubTabByDtName(string dtName)
        {
            return this.m_oSubTabs.Item(dtName);
        }
        /// <summary>
        /// 通过表ID获取记录
        /// </summary>
        /// <param name="dtId"></param>
        /// <returns></returns>
        public cESQrySubTab GetSubTabByDtId(int dtId)
        {
            return this.m_oSubTabs.ItemById(dtId);
        }
        public void ClearSubTabs()
        {
            this.m_oSubTabs.Clear();
        }
        /// <summary>
        /// 添加从表字段
        /// </summary>
        /// <param name="dtId"></param>
        /// <param name="f"></param>
        public void AddSubTabFld(int dtId, cESQryFld f)
        {
            // The sub table must already have been added with AddSubTab; t is used without a null
            // check.
            cESQrySubTab t = this.GetSubTabByDtId(dtId);
            // The field is keyed by FldName and indexed by FldId, the same way as the main field
            // list in AddFld.
            t.Flds.Add(f.FldName, f, f.FldId);
        }
        /// <summary>
        /// 获取查询所有的从表配置
        /// </summary>
        public cESQrySubTabs SubTabs
        {
            get { return m_oSubTabs; }
        }
        /// <summary>
        /// 添加字段描述
        /// </summary>
        /// <param name="f"></param>
        public void AddFld(cESQryFld f)
        {
            m_oFlds.Add(f.FldName, f, f.FldId);
        }
        public void ClearFlds(int dtId)
        {
            // dtId 0 clears nothing. The main table's DtId clears the main field list, another id
            // clears that sub table's fields, and an id that matches no sub table is ignored.
            if (dtId != 0)
            {
                if (dtId == this.Ds.DtId)
                {
                    this.m_oFlds.Clear();
                }
                else
                {
                    cESQrySubTab t = this.GetSubTabByDtId(dtId);
                    if (t != null)
                    {
                        t.Flds.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// 获取字段数量
        /// </summary>
        /// <returns></returns>
        public int FldCount()
        {
            return m_oFlds.Count;
        }
        /// <summary>
        /// 获取序号为i的字段设置
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public cESQryFld Fld(int i)
        {
            return m_oFlds.Item(i);
        }
        /// <summary>
        /// 获取字段FFldId的设置
        /// </summary>
        /// <param name="FFldId"></param>
        /// <returns></returns>
        public cESQryFld Fld(string FFldId)
        {
            return m_oFlds.Item(FFldId);
        }
        /// <summary>
        /// Resolves a field name to "table.field" and its id. A query-name match refers to the main
        /// table: with Name "Q", Ds.DtName "orders" and field "amt", the call ("Q", "amt") gives
        /// "orders.amt". Otherwise the first sub table whose DtName equals the argument is used.
        /// When nothing matches, fullName and fldId keep whatever the caller passed in.
        /// </summary>
        public void Fld(string tabNameOrQryName, string fldName, ref string fullName, ref int fldId)
        {
            cESQryFld f;
            if (this.Name == tabNameOrQryName)
            {
                f = this.Flds.Item(fldName);
                fullName = this.Ds.DtName + "." + f.FldName;
                fldId = f.FldId;
            }
            else
            {
                foreach (cESQrySubTab t in SubTabs)
                {
                    if (t.DtName == tabNameOrQryName)
                    {
                        f = t.Flds.Item(fldName);
                        fullName = t.DtName + "." + f.FldName;
                        fldId = f.FldId;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Searches main fields first, then each sub table in order; the first field with a
        /// matching FldId sets fullName and dtId. If no field matches, both refs stay as passed.
        /// </summary>
        public void Fld(int fldId, ref string fullName, ref int dtId)
        {
            foreach (cESQryFld f in this.Flds)
            {
                if (f.FldId == fldId)
                {
                    fullName = this.Ds.DtName + "." + f.FldName;
                    dtId = this.Ds.DtId;
                    return;
                }
            }
            foreach (cESQrySubTab t in SubTabs)
            {
                foreach (cESQryFld f in t.Flds)
                {
                    if (f.FldId == fldId)
                    {
                        fullName = t.DtName + "." + f.FldName;
                        dtId = t.DtId;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same search order as the id-based Fld overload, but returns the qualified name,
        /// or "" when no field has that id.
        /// </summary>
        public string GetFullName(int fldId)
        {
            foreach (cESQryFld f in this.Flds)
            {
                if (f.FldId == fldId)
                    return this.Ds.DtName + "." + f.FldName;
            }
            foreach (cESQrySubTab t in SubTabs)
            {
                foreach (cESQryFld f in t.Flds)
                {
                    if (f.FldId == fldId)
                        return t.DtName + "." + f.FldName;
                }
            }
            return "";
        }
        /// <summary>
        /// 获取查询字段描述
        /// </summary>
        public cESQryFlds Flds
        {
            get { return m_oFlds; }
            set { m_oFlds = value; }
        }
        public CESType_StdDt Ds
        {
            get { return m_oDs; }
        }

        /// <summary>
        /// Runs last in GetSpec_, after the specs were built with the old names. replaceDtName has
        /// the form "old:new", and replaceFldNames is a comma-separated list whose entries
        /// RulePubFunc.ParseChangdFldName splits into table, old field and new field. With neither
        /// given, nothing changes.
        /// </summary>
        private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
                return;

            // A table rename is passed on to Ds and to every sub table, each with the full
            // field-rename list.
            if (!string.IsNullOrEmpty(replaceDtName))
            {
                this.Ds.ReplaceName_(replaceDtName, replaceFldNames);
                for (int i = 0; i < this.SubTabCount(); i++)
                {
                    this.GetSubTab(i).ReplaceName_(replaceDtName, replaceFldNames);
                }
            }
            // The main filter expression is rewritten whenever it is non-empty, even if only field
            // renames were given.
            if (!string.IsNullOrEmpty(this.Ds.DtFilter))
            {
                this.Ds.DtFilter = RulePubFunc.ReplaceNameInExpr(Ds.DtFilter,replaceDtName, replaceFldNames);
            }

            if (string.IsNullOrEmpty(replaceFldNames))
                return;

            string tn = "";
            string fn = "";
            string rfn = "";
            string[] ss = replaceFldNames.Split(',');
            cESQrySubTab tab = null;
            for (int i = 0; i < ss.Length; i++)
            {
                RulePubFunc.ParseChangdFldName(ss[i], ref tn, ref fn, ref rfn);
                // An entry renames a sub-table field only when its table part equals that sub
                // table's DtName and the old field name is a key in that sub table's list.
                for (int j = 0; j < this.SubTabCount(); j++)
                {
                    tab = this.GetSubTab(j);
                    if (tn != tab.DtName)
                        continue;
                    if (tab.Flds.ContainsKey(fn))
                    {
                        tab.Flds.Item(fn).FldName = rfn;
                    }
                }
                // The same entry may also rename a main field, when its table part equals
                // Ds.DtName.
                if (tn != Ds.DtName)
                    continue;
                if (Flds.ContainsKey(fn))
                {
                    Flds.Item(fn).FldName = rfn;
                }
            }

        }
        /// <summary>
        /// 刷新主表spec
        /// </summary>

        public void RefreshSpec(CESTypeConnState st)
        {
            // Rebuilds Spec, GrpSpec and every sub table's Expr and JoinCond, with no renames
            // applied.
            this.GetSpec_(st);
        }

        /// <summary>
        /// Re-adds every rights entry, so the list's keys and ids follow the entries' present
        /// values (CopyAuth from another query clears their AuthIds).
        /// </summary>
        public void RefreshAcl()
        {
            // The entries are copied out first because Acl is cleared before they are added back.
            System.Collections.Generic.List<cBOAci> items = new System.Collections.Generic.List<cBOAci>(Acl);
            Acl.Clear();
            foreach (cBOAci aci in items)
                Acl.Add(aci);
        }

        /// <summary>
        /// 获取所有的Spec
        /// </summary>
        internal void GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Order matters: the main spec and group spec are built first, then the sub-table
            // specs, and only afterwards are names in the stored configuration rewritten.
            this.Spec = this._getSpec(st, false, replaceDtName, replaceFldNames);
            if (HasGrp)
            {
                this.GrpSpec = this._getSpec(st, true, replaceDtName, replaceFldNames);
            }
            else
            {
                this.GrpSpec = "";
            }

            _getSpecSubTab(st,replaceDtName, replaceFldNames);
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
        /// <summary>
        /// 获取主表的Spec
        /// </summary>
        /// <returns></returns>
        private string _getSpec(CESTypeConnState st, bool isGrp = false, string replaceDtName = "", string replaceFldNames = "")
        {

            // Builds a simple single-table rule over the main table with its filter; for the group
            // spec, DISTINCT is forced on and only fields marked IsGrp are output.
            cRuleQry qry = new cRuleQry();

            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            qry.RuleName = this.Name;
            qry.Dts = this.Ds.DtName;
            qry.FilterCond = this.Ds.DtFilter;
            qry.IsDistinct = isGrp || this.Ds.IsDistinct;
            qry.UseIsNull = this.Ds.UseIsNull;
            qry.FillManner.Clear();

            // Applies the field renames to the main field list before the output columns are
            // built, so the qualified names in the fill list use the new field names.
            if(!string.IsNullOrEmpty(replaceFldNames))
            {
                string dtName = "";
                string [] ss=null;
                if (!string.IsNullOrEmpty(replaceDtName))
                {
                     // replaceDtName must contain ':', or ss[1] is out of range. If the old name
                     // is this table's name, entries are matched against the new name. For
                     // example, "t1:t2" with Ds.DtName "t1" matches entries for "t2". Otherwise
                     // they are matched against Ds.DtName.
                     ss = replaceDtName.Split(':');
                    string oldN = ss[0];
                    string newN = ss[1];
                    if (oldN != this.Ds.DtName)
                        newN = this.Ds.DtName;
                    dtName = newN;
                }
                else
                    dtName = this.Ds.DtName;

                string tn = "";
                string fn = "";
                string rfn = "";
                string[] fs = replaceFldNames.Split(',');
                for (int i = 0; i < fs.Length; i++)
                {
                    RulePubFunc.ParseChangdFldName(fs[i], ref tn, ref fn, ref rfn);
                    if (tn != dtName)
                        continue;
                    if (Flds.ContainsKey(fn))
                        Flds.Item(fn).FldName = rfn;
                }

            }

            cESQryFld f = null;
            for (int i = 0; i < this.FldCount(); i++)
            {
                f = this.Fld(i);
                if (isGrp && !f.IsGrp)
                    continue;
                // Output label is Alias when set, else FldName. The source is "DtName.FldName",
                // and the position is i. In a grouped build, skipped fields leave gaps in the
                // positions, because each kept field keeps its index in the full list.
                qry.FillManner.Add(f.FldId, string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, this.Ds.DtName + "." + f.FldName, Enum_RuleFillOp.esFillOpSetVal, f.OrdType, i, false, CESEnum_BaseType.esBaseTypeString, 0);
            }
            string rcName = this.Ds.DtName + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId);
            // The system record-id column is appended only if it exists in the table. It gets id
            // 0, label "_rcId", no ordering, and position FldCount(), after every configured
            // field.
            if (DBHelper.CheckFldExists(st, Ds.DtName, SqlHelper.SysFldName(CESEnum_SysFld.sysRcId)))
            {
                qry.FillManner.Add(0, "_rcId", rcName, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, FldCount(), false, CESEnum_BaseType.esBaseTypeString, 0);
            }

            // Occurrences of the lower-cased "table.rcId" name in the built spec are rewritten to
            // the bracketed table name, also lower-cased. Only lower-case matches are hit. Quote
            // characters from the bracketing are written as the XML entity &quot;.
            string spec = (qry.GetSpec_(st, replaceDtName, replaceFldNames,false)
                .Replace(rcName.ToLower(), (SqlHelper.AddSquareBrackets(this.Ds.DtName, st.dbmsType).Replace("\"", "&quot;") + "." + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId)).ToLower()));
            // An empty spec is taken as a failed build, and qry.ErrInfo is passed to ThrowError.
            if (string.IsNullOrEmpty(spec))
            {
                this.ThrowError(qry.ErrInfo);
            }

            // The main query's relation sets are merged into m_tRela with comma separators, and so
            // are each sub query's in _getSpecSubTab.
            Pubfunc.f_mergeSet(qry.Rela.RelaDataTables, ref m_tRela.RelaDataTables, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaDataFields, ref m_tRela.RelaDataFields, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaRtts, ref m_tRela.RelaRtts, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaRtfs, ref m_tRela.RelaRtfs, ',');
            return spec;
        }
        /// <summary>
        /// 获取从表的Spec
        /// </summary>
        /// <returns></returns>
        private void _getSpecSubTab(CESTypeConnState st,string replaceDtName="",string replaceFldNames="")
        {
            if (SubTabCount() == 0)
                return;
            // Each sub table gets its own rule over "main,sub". It uses the sub table's JoinCond
            // and its own IsDistinct, has an empty filter, and outputs only that sub table's
            // fields.
            for (int index = 0; index < SubTabCount(); index++)
            {
                cESQrySubTab st1 = GetSubTab(index);

                cRuleQry qry = new cRuleQry();

                qry.RuleType = Enum_RuleType.eRuleQrySimple;
                qry.RuleName = this.Name;
                qry.Dts = this.Ds.DtName + "," + st1.DtName;
                qry.FilterCond = "";
                qry.JoinCond = st1.JoinCond;
                qry.UseIsNull = this.Ds.UseIsNull;
                qry.IsDistinct = st1.IsDistinct;
                qry.FillManner.Clear();

                // Same rename handling as in _getSpec, but relative to this sub table's DtName,
                // and applied to its own field list.
                if (!string.IsNullOrEmpty(replaceFldNames))
                {
                    string dtName = st1.DtName;
                    string[] ss = null;
                    if (!string.IsNullOrEmpty(replaceDtName))
                    {
                        ss = replaceDtName.Split(':');
                        string oldN = ss[0];
                        string newN = ss[1];

                        if (oldN != st1.DtName)
                            newN = st1.DtName;
                        dtName = newN;
                    }
                    else
                        dtName = st1.DtName;

                    string tn = "";
                    string fn = "";
                    string rfn = "";
                    string[] fs = replaceFldNames.Split(',');
                    for (int i = 0; i < fs.Length; i++)
                    {
                        RulePubFunc.ParseChangdFldName(fs[i], ref tn, ref fn, ref rfn);
                        if (tn != dtName)
                            continue;
                        if (st1.Flds.ContainsKey(fn))
                            st1.Flds.Item(fn).FldName = rfn;
                    }
                }
                cESQryFld f = null;
                for (int i = 0; i < st1.Flds.Count; i++)
                {
                    f = st1.Fld(i);
                    qry.FillManner.Add(f.FldId, string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias, st1.DtName + "." + f.FldName, Enum_RuleFillOp.esFillOpSetVal, f.OrdType, i, false, CESEnum_BaseType.esBaseTypeString, 0);
                }
                // Builds the joined spec; an empty result is passed to ThrowError with the query's
                // error text.
                string spec=qry.GetSpec_(st, replaceDtName,replaceFldNames, false);
                if (string.IsNullOrEmpty(spec))
                {
                    this.ThrowError(qry.ErrInfo);
                }
                // The join condition is copied back from the built query, replacing the stored
                // one.
                st1.JoinCond = qry.JoinCond;
                Pubfunc.f_mergeSet(qry.Rela.RelaDataTables, ref m_tRela.RelaDataTables, ',');
                Pubfunc.f_mergeSet(qry.Rela.RelaDataFields, ref m_tRela.RelaDataFields, ',');
                Pubfunc.f_mergeSet(qry.Rela.RelaRtts, ref m_tRela.RelaRtts, ',');
                Pubfunc.f_mergeSet(qry.Rela.RelaRtfs, ref m_tRela.RelaRtfs, ',');
                // The sub table's spec is stored on the sub table itself as Expr, not on this
                // object.
                st1.Expr = spec;
            }
        }

        /// <summary>
        /// 反序列化数据过滤器配置
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public CESType_DataFilterCond _DataFilterStr2Object(string filter)
        {
            // Parses filter XML into condition items; null or empty input gives an empty condition
            // list. Every child of the root is cast to XmlElement, so the root may hold only
            // element children.
            CESType_DataFilterCond condition = new CESType_DataFilterCond();
            if (string.IsNullOrEmpty(filter))
            {
                return condition;
            }
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(filter);
            XmlElement root = xml.DocumentElement;

            CESType_DataFilterCondItem item = null;

            int rtfId = 0;
            cESQryFld f = null; string rtTName = "";
            foreach (XmlElement itemNode in root.ChildNodes)
            {
                // rtfId is looked up among main fields first, then across all sub tables; an id
                // found in neither is dropped.
                rtfId = Pubfunc.getNodeAttr(itemNode, "rtfId", 0);
                item = new CESType_DataFilterCondItem();
                if (this.Flds.ContainsId(rtfId))
                {
                    f = Flds.ItemById(rtfId);
                    rtTName = this.Ds.DtName;
                }
                else
                {
                    f = this.m_oSubTabs.FldById(rtfId);
                    if (f == null)
                        continue;
                    else
                        rtTName = GetSubTabByDtId(f.DtId).DtName;
                }
                item.TName = rtTName;
                item.FName = f.RealName;
                item.BaseType = f.BaseType;
                // Attribute names are shifted: "op1" becomes op (default "="), "v1" becomes v,
                // "v2" becomes v1, and "itemData" is cast to the date-value type, with 0 when
                // absent.
                item.op = Pubfunc.getNodeAttr(itemNode, "op1", "=");
                item.v = Pubfunc.getNodeAttr(itemNode, "v1", "");
                item.v1 = Pubfunc.getNodeAttr(itemNode, "v2", "");

                item.DateValueType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(itemNode, "itemData", 0);
                item.TRealName = rtTName;
                item.LeftBracket = Pubfunc.getNodeAttr(itemNode, "leftBracket", "");
                item.RightBracket = Pubfunc.getNodeAttr(itemNode, "rightBracket", "");

                // Logic comes from the item's own "logic" attribute, else from the root's "op",
                // else "and"; an item without "logic" under a root with op="or" gets "or".
                item.Logic = Pubfunc.getNodeAttr(itemNode, "logic", root.GetAttribute("op") == "" ? "and" : root.GetAttribute("op"));

                condition.CondList.Add(item);
            }
            return condition;
        }
        /// <summary>
        /// Reads group-filter XML. Items without an "f" attribute are skipped. Only main-table
        /// fields are used, and ids that match no main field are dropped.
        /// </summary>
        public CESType_DataFilterCond _GrpFilterStr2Object(string filter)
        {
            CESType_DataFilterCond condition = new CESType_DataFilterCond();
            if (string.IsNullOrEmpty(filter))
            {
                return condition;
            }
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(filter);
            XmlElement root = xml.DocumentElement;

            CESType_DataFilterCondItem item = null;
            string fSign = "";
            int rtfId = 0;
            cESQryFld f = null;
            foreach (XmlElement itemNode in root.ChildNodes)
            {
                fSign = Pubfunc.getNodeAttr(itemNode, "f", "");
                if (string.IsNullOrEmpty(fSign))
                {
                    continue;
                }
                // The first character of the "f" value is dropped and the rest is parsed as the
                // field id, so "x12" gives 12; a non-numeric rest makes int.Parse throw.
                rtfId = int.Parse(fSign.Substring(1));
                item = new CESType_DataFilterCondItem();
                if (this.Flds.ContainsId(rtfId))
                {
                    f = Flds.ItemById(rtfId);

                    item.FName = f.RealName;
                    item.BaseType = f.BaseType;
                    item.op = Pubfunc.getNodeAttr(itemNode, "op", "=");
                    item.Logic = "and";
                    item.TName = this.Ds.DtName;
                    item.TRealName = this.Ds.DtName;
                    // A non-empty value is wrapped in double quotes, so abc becomes "abc"; an
                    // empty value stays "". Every item's logic is fixed to "and".
                    if (string.IsNullOrEmpty(Pubfunc.getNodeAttr(itemNode, "v", "")))
                    {
                        item.v = "";
                    }
                    else
                    {
                        item.v = string.Format("\"{0}\"", Pubfunc.getNodeAttr(itemNode, "v", ""));
                    }

                    condition.CondList.Add(item);
                }

            }
            return condition;
        }
        /// <summary>
        /// 对xml数据的过滤器的字段重新赋实际值，即rt_f_xx.f_yy这种型式，改成查询字段翻译之前的名称
        /// </summary>
        /// <param name="dataFilter"></param>
        /// <returns></returns>
        public string ReplaceFilterFlds(string dataFilter)
        {
            if (string.IsNullOrEmpty(dataFilter))
                return "";
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(dataFilter);
            XmlElement root = xml.DocumentElement;

            XmlElement re = xml.CreateElement("filter");

            if (root.HasAttribute("op"))
                re.SetAttribute("op", root.GetAttribute("op"));

            XmlElement reItem = null;

            int rtfId = 0;
            cESQryFld f = null; string rtTName = "";
            foreach (XmlElement itemNode in root.ChildNodes)
            {
                rtfId = Pubfunc.getNodeAttr(itemNode, "rtfId", 0);
                if (this.Flds.ContainsId(rtfId))
                {
                    f = Flds.ItemById(rtfId);
                    rtTName = this.Ds.DtName;
                }
                else
                {
                    f = this.m_oSubTabs.FldById(rtfId);
                    if (f == null)
                        continue;
                    else
                        rtTName = GetSubTabByDtId(f.DtId).DtName;
                }
                reItem = (XmlElement)itemNode.Clone();
                reItem.SetAttribute("rtTName", rtTName);
                reItem.SetAttribute("rtfName", string.IsNullOrEmpty(f.Alias) ? f.FldName : f.Alias);
                reItem.SetAttribute("dataType", ((int)f.BaseType).ToString());
                re.AppendChild(reItem);
            }
            // Returns "" rather than an empty "filter" element when no item survived.
            if (re.HasChildNodes)
                return re.OuterXml;
            else
                return "";
        }
        /// <summary>
        /// 在实体查询的过滤器条件里添加一个查询条件
        /// </summary>
        /// <param name="dataFilter">原始过滤器</param>
        /// <param name="conds">过滤器条件</param>
        /// <returns></returns>
        public string AppendFilterConds(string dataFilter, Dictionary<int,string> conds)
        {
            // conds maps a field id to the value to match with "=". A missing filter starts as an
            // empty "and" filter.
            string FilterStr = dataFilter;
            if (string.IsNullOrEmpty(FilterStr))
                FilterStr = "<filter op=\"and\"></filter>";


            XmlDocument xml = new XmlDocument();
            xml.LoadXml(FilterStr);

            List<XmlElement> reItems = new List<XmlElement>();
            foreach(int i in conds.Keys)
            {
                // Main fields are searched first. While sub tables are searched, rtTName follows
                // the sub table being checked, so on a hit it holds that sub table's name. An id
                // found nowhere is skipped.
                string rtTName = this.Ds.DtName;
                cESQryFld f = this.Flds.ItemById(i);
                if (f == null)
                {
                    foreach (cESQrySubTab st in this.SubTabs)
                    {
                        rtTName = st.DtName;
                        f = st.Flds.ItemById(i);
                        if (f != null)
                            break;
                    }
                }
                if(f!=null)
                {
                    XmlElement reItem = xml.CreateElement("cond");
                    reItem.SetAttribute("rtTName", rtTName);
                    reItem.SetAttribute("rtfName", f.FldName);
                    reItem.SetAttribute("rttId", f.DtId.ToString());
                    reItem.SetAttribute("rtfId", f.FldId.ToString());
                    reItem.SetAttribute("type", "0");
                    reItem.SetAttribute("op", "1");
                    reItem.SetAttribute("op1", "=");
                    reItem.SetAttribute("v1", conds[i]);
                    reItem.SetAttribute("v2", "");
                    reItem.SetAttribute("dataType", ((int)f.BaseType).ToString());
                    reItem.SetAttribute("itemData", "");
                    reItems.Add(reItem);
                }
            }

            // If no id matched a field, the original dataFilter is returned unchanged, including
            // when it was null or empty.
            if (reItems.Count == 0)
                return dataFilter;

            //查比较方式，如果是and则直接在最开头添加
            //如果是or则，先给首尾加上括号，再加and
            XmlElement rootEle = xml.DocumentElement;
            // Under an "and" root, the new items are simply put in front, without setting logic or
            // brackets on them. Because each one is prepended, they end up in reverse order of
            // conds.
            if (rootEle.HasAttribute("op"))
            {
                if(rootEle.GetAttribute("op")=="and")
                {
                    foreach(XmlElement reItem in reItems)
                    rootEle.PrependChild(reItem);
                    return xml.OuterXml;
                }
                else
                {
                    // Any other root op is removed. Every existing item gets logic "or" with its
                    // brackets cleared, so the old group becomes an explicit or-chain before it is
                    // bracketed.
                    rootEle.RemoveAttribute("op");
                    foreach(XmlElement reItem in rootEle.ChildNodes)
                    {
                        reItem.SetAttribute("leftBracket", "");
                        reItem.SetAttribute("rightBracket", "");
                        reItem.SetAttribute("logic", "or");
                    }
                }
            }
            // The existing items are wrapped in one bracket pair: "(" goes before the first item's
            // leftBracket and ")" after the last item's rightBracket. With items A and B, this
            // gives "(A ... B)". A root with no "op" attribute skips straight to this step.
            if(rootEle.HasChildNodes)
            {
                XmlElement item = (XmlElement)rootEle.FirstChild;
                item.SetAttribute("leftBracket", "(" + item.GetAttribute("leftBracket"));
                item = (XmlElement)rootEle.LastChild;
                item.SetAttribute("rightBracket", item.GetAttribute("rightBracket") + ")");
            }

            // New items are put in front with logic "and" and empty brackets. Under an "or" root
            // with items A and B, adding C gives C and (A or B).
            foreach (XmlElement reItem in reItems)
            {
                reItem.SetAttribute("leftBracket", "");
                reItem.SetAttribute("rightBracket", "");
                reItem.SetAttribute("logic", "and");
                rootEle.PrependChild(reItem);
            }
            return xml.OuterXml;
        }
        /// <summary>
        /// 获取从表中主从表连接中用到的主表中的字段
        /// </summary>
        /// <param name="dtId"></param>
        /// <returns></returns>
        public List<cESQryFld> GetMainTabConfFld(int dtId)
        {
            // Collects the main-table fields that the sub table's join uses. Each child of the
            // JoinCond root has "left" and "right" values of the form "table.field", and a side
            // whose table is Ds.DtName adds every main field with that FldName.
            cESQrySubTab sub = this.m_oSubTabs.ItemById(dtId);

            List<cESQryFld> fs = new List<cESQryFld>();

            if (!string.IsNullOrEmpty(sub.JoinCond))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(sub.JoinCond);
                XmlElement xe;
                string[] ff;
                for (int i = 0; i < xd.DocumentElement.ChildNodes.Count; i++)
                {
                    xe = (XmlElement)xd.DocumentElement.ChildNodes[i];

                    // The value must contain a dot, or ff[1] is out of range. A field used on both
                    // sides, or in several join items, is added once for each use.
                    ff = xe.GetAttribute("left").Split('.');
                    if (ff[0] == this.Ds.DtName)
                    {
                        for (int j = 0; j < this.Flds.Count; j++)
                        {
                            if (this.Flds[j].FldName == ff[1])
                                fs.Add(this.Flds[j]);
                        }
                    }

                    ff = xe.GetAttribute("right").Split('.');
                    if (ff[0] == this.Ds.DtName)
                    {
                        for (int j = 0; j < this.Flds.Count; j++)
                        {
                            if (this.Flds[j].FldName == ff[1])
                                fs.Add(this.Flds[j]);
                        }
                    }
                }
            }
            return fs;
        }
        /// <summary>
        /// 获取自动提醒的通知
        /// </summary>
        /// <param name="noticeType"></param>
        /// <param name="title"></param>
        /// <param name="spec"></param>
        public void DefaultNotice(CESEnum_RmdNoticeType noticeType, ref string title, ref string spec)
        {
            // Both refs are reset first. For non-email types, the body comes from message 54010
            // and the title stays "".
            title = "";
            spec = "";
            int pos=0;
            if (noticeType == CESEnum_RmdNoticeType.email)
            {
                // Every "@" in message 54011 is replaced by the temp-name system variable token
                // "[<...>]".
                title = this.GetErrMsg(54011).Replace("@", "[<" + RulePubFunc.cst_SysVar_tmpName + ">]");
                if (RmdCon == 0)
                {
                    spec = this.GetErrMsg(54010);
                    // Message 54010 must contain "@", since pos would be -1 otherwise. The first
                    // "@" becomes the temp-name token and any later "@" becomes the row-count
                    // token. For example, A@B@C becomes A[<tmpName>]B[<QryRowCnt>]C.
                    pos = spec.IndexOf("@");
                    spec = spec.Substring(0, pos) + "[<" + RulePubFunc.cst_SysVar_tmpName + ">]" + spec.Substring(pos + 1);
                    spec = spec.Replace("@", "[<" + RulePubFunc.cst_SysVar_QryRowCnt + ">]");
                }
                else
                {
                    // A non-zero RmdCon uses no message text: the body is the temp-name token, a
                    // newline, then the data-detail token.
                    spec = "[<"+RulePubFunc.cst_SysVar_tmpName+">]"+Environment.NewLine;
                    spec = spec+"[<" + RulePubFunc.cst_SysVar_QryDataDetail + ">]";
                }
            }
            else
            {
                spec = this.GetErrMsg(54010);
                 pos = spec.IndexOf("@");
                spec = spec.Substring(0, pos) + "[<" + RulePubFunc.cst_SysVar_tmpName + ">]" + spec.Substring(pos+1);
                spec = spec.Replace("@", "[<" + RulePubFunc.cst_SysVar_QryRowCnt + ">]");
            }
        }
        /// <summary>
        /// 判断是否有特殊字段，如链接字段、图片字段
        /// 这里只判断1级字段
        /// </summary>
        /// <returns></returns>
        public void HasSpecialFld(ref bool hasPicFld, ref bool hasLinkFld)
        {
            // The flags are only ever set to true, so callers must pass them in as false. A flag
            // already true on entry stays true. The scan covers the main fields and then every sub
            // table's fields.
            cESQryFld fld = null;
            for(int i=0;i<this.FldCount();i++)
            {
                fld = this.Fld(i);
                if(!hasPicFld)
                {
                    if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                        hasPicFld = true;
                }
                if(!hasLinkFld)
                {
                    if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        hasLinkFld = true;
                }
            }

            cESQrySubTab st = null;
            for(int i=0;i<this.SubTabCount();i++)
            {
                st=this.GetSubTab(i);
                for(int j=0;j<st.Flds.Count;j++)
                {
                    fld=st.Fld(j);
                    if (!hasPicFld)
                    {
                        if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                            hasPicFld = true;
                    }
                    if (!hasLinkFld)
                    {
                        if (fld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                            hasLinkFld = true;
                    }
                }
            }
        }

        /// <summary>
        /// 是否导出
        /// </summary>
        public bool bExport { get; internal set; }
        /// <summary>
        /// 是否打印
        /// </summary>
        public bool bPrint { get; internal set; }
        /// <summary>
        /// The relation sets accumulated by the spec builds.
        /// </summary>
        internal ESType_RuleRelation Rela { get => m_tRela;  }
        public int Id { get; internal set; }

        /// <summary>
        /// Id as of the last save; AfterSave_ writes it.
        /// </summary>
        internal int Id_0 { get; set; }
    }
    /// <summary>
    /// List type for several query configurations.
    /// </summary>
    public class cESQrys : BOList<cESQry>
    {
    }
}
