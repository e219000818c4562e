/*
 * Holds a list definition: a data source (Ds), a collection of display fields keyed by field id,
 * and paging and grouping flags. GetSpec_ builds the query specs through _getSpec, which fills a
 * cRuleQry from the data source filter and the fields, adds sort XML when grouping by itself, and
 * merges the query's relation sets into Rela. After the specs are built, GetSpec_ rewrites names
 * in the data source and its filter. ToXml_ serializes the settings and fields, nesting tree
 * definitions taken from an optional tree collection. GetSql runs GetSpec_ with no name
 * replacement and returns ExpSpec.
 */
using System.Xml;
namespace ES.ESCore.Std
{
	#region  ListFlds
	/// <summary>
	/// Definition of one list column. TreeId links the column to an ESStdTrees entry, which ToXml_
	/// and the tree-link lookups use. BaseType is stored as an int and cast to CESEnum_BaseType
	/// when it is read.
	/// </summary>
	public class CESType_ListFld { 
        public int FldId;
 		public string FldName = ""; 
        public string DispName = "";
        public string RealName = "";
        public CESEnum_OrdType OrdType;
        public bool IsReturnText = false;
        public bool Hidden;
        public bool DispTotal = false;
        public bool IsGrp = false;
        public int BaseType = 0;
   		public string TreeName = "";
   		public int TreeId = 0;
        public int TreeFldId = 0;
    }
    public class ListFlds : BOList<CESType_ListFld>
    {
    }
    #endregion
    public class ESStdList : StdBase
    {
         
        public int PageSize = 50;  //分页
        public bool ShowByFilter = false;
        public bool Distinct = false;
        public CESEnum_ListGrpType GrpType = CESEnum_ListGrpType.GrpNone;
        public bool NoPage = false;
        public bool RepeatSel = false;
        public CESEnum_StdListQryType QryType = CESEnum_StdListQryType.QryOnlyNode;
        public bool ThumbShowInGrid = false;
        public bool MouseEnterShowPic = false;
         
        public string ExpSpec = "";//表达式式说明
        public string GrpSpec = "";//分组式说明


        /// <summary>
        /// Created once and exposed read-only, so DtName reads and writes go straight through to
        /// this object.
        /// </summary>
        private CESType_StdDt m_oDs = new CESType_StdDt(); 
        public CESType_StdDt Ds { get { return this.m_oDs; } }
        //主表格名
        public string DtName { get { return this.Ds.DtName; } set { this.Ds.DtName = value; } }
        /// <summary>
        /// True only for GrpSelf. GrpOther is handled separately by the tree-link lookups below.
        /// </summary>
        public bool HasGrp { get { return this.GrpType == CESEnum_ListGrpType.GrpSelf; } }

        private ListFlds m_oFlds = new ListFlds();
        public ListFlds Flds { get { return m_oFlds; } }
        /// <summary>
        /// Accumulates the relation sets of every _getSpec call through f_mergeSet, and this class
        /// never clears it.
        /// </summary>
        private ESType_RuleRelation m_tRela = new ESType_RuleRelation();
        internal ESType_RuleRelation Rela { get { return this.m_tRela; } }
       

        /// <summary>
        /// The setter discards the assigned value, so StdType always reads stdList.
        /// </summary>
        public CESEnum_StdType StdType { get { return CESEnum_StdType.stdList; } set { value = CESEnum_StdType.stdList; } }

       
        public int CountListFld { get { return this.m_oFlds.Count; } }//显示
        /// <summary>
        /// The key is FldId as a string, and a duplicate id is silently ignored. For example,
        /// adding two fields with FldId 7 keeps the first one.
        /// </summary>
        public void AddListFld(CESType_ListFld f)
        {
            string k = f.FldId.ToString();
            if (!this.m_oFlds.ContainsKey(k))
            {
                this.m_oFlds.Add(k, f);
            }
        } 
      
        /// <summary>
        /// Looks up by position in the collection, while the string overload looks up by the FldId
        /// key.
        /// </summary>
        public CESType_ListFld ListFld(int i)
        {
            return this.m_oFlds.Item(i);
        }
        public CESType_ListFld ListFld(string fldId)
        {
            return this.m_oFlds.Item(fldId);
        }
        public void ClearListFld()
        {
            this.m_oFlds.Clear();
        }

        #region 根据树形分组名获取绑定列的列面
        /// <summary>
        /// Returns the RealName of the first field with a nonzero TreeId, but only when GrpType is
        /// GrpOther. In every other case it returns "".
        /// </summary>
        public string TreeLinkFldName()
        {
            if (this.GrpType != CESEnum_ListGrpType.GrpOther)
            {
                return "";
            }
            foreach (CESType_ListFld f in this.m_oFlds)
            {
                if (f.TreeId != 0)
                {
                    return f.RealName;
                }
            }
            return "";
        }

            /// <summary>
            /// Uses the same search as TreeLinkFldName but returns that field's BaseType. It falls
            /// back to the string type.
            /// </summary>
            public CESEnum_BaseType TreeLinkFldBaseType()
        {
            if (this.GrpType != CESEnum_ListGrpType.GrpOther)
            {
                return CESEnum_BaseType.esBaseTypeString;
            }
            foreach (CESType_ListFld f in this.m_oFlds)
            {
                if (f.TreeId != 0)
                {
                    return (CESEnum_BaseType)f.BaseType;
                }
            }
            return CESEnum_BaseType.esBaseTypeString;
        }
        #endregion

        /// <summary>
        /// Returns early only when both arguments are empty. Ds.ReplaceName_ needs a table name,
        /// but the filter is rewritten whenever either argument is given, so passing field names
        /// alone still changes DtFilter.
        /// </summary>
        private void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if ((string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)))
            {
                return;
            }

            if (!string.IsNullOrEmpty(replaceDtName))
            {
                this.Ds.ReplaceName_(replaceDtName, replaceFldNames);
            }

            if (!string.IsNullOrEmpty(this.Ds.DtFilter))
            {
                this.Ds.DtFilter = RulePubFunc.ReplaceNameInExpr(this.Ds.DtFilter, replaceDtName, replaceFldNames);
            }
        }

        /// <summary>
        /// The specs are built from the current names first, with the replacements passed into the
        /// query itself. Ds is rewritten only afterwards, so a later call starts from the already
        /// replaced names.
        /// </summary>
        internal void GetSpec_
            (CESTypeConnState st, string rtId = "",
            string filterAppend = "", string replaceDtName = "", string replaceFldNames = "")
        {
            // ExpSpec is assigned only when DsType is 1. Otherwise it keeps its previous value.
            if (this.Ds.DsType == 1) {
                this.ExpSpec = this._getSpec(st, false, rtId,
                    filterAppend, replaceDtName, replaceFldNames);
            }

            if (this.HasGrp) {
                this.GrpSpec = this._getSpec(st, true, rtId,
                    filterAppend, replaceDtName, replaceFldNames);
            }
            this._ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
        private string _getSpec(CESTypeConnState st,
            bool isGrp = false, string rtId = "",
            string filterAppend = "", string replaceDtName = "", string replaceFldNames = "")
        {
            cRuleQry qry = new cRuleQry();
            // RtId is left at the query's default when no id is given.
            if (!string.IsNullOrEmpty(rtId))
            {
                qry.RtId = rtId;
            }

            qry.RuleName = this.Name;
            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            qry.FilterCond = this.Ds.DtFilter;
            // The existing filter is wrapped in parentheses and joined with the text of message
            // 6306. For example, DtFilter "x>1" with filterAppend "y<2" gives "(x>1) <msg 6306>
            // (y<2)". With an empty DtFilter the result is just "(y<2)".
            if ((!string.IsNullOrEmpty(filterAppend)))
            {
                if ((!string.IsNullOrEmpty(qry.FilterCond)))
                {
                    qry.FilterCond = "(" + qry.FilterCond + ") " + this.GetErrMsg(6306) + " ";
                }

                qry.FilterCond = qry.FilterCond + "(" + filterAppend + ")";
            }

            qry.Dts = this.Ds.DtName;
            qry.UseIsNull = this.Ds.UseIsNull;
            // A grouping spec is always distinct, whatever the Distinct flag says.
            qry.IsDistinct = (isGrp || this.Distinct);
            qry.FillManner.Clear();


            string newItems = "";
            System.Collections.Generic.List<CESType_ListFld> sortflds = new System.Collections.Generic.List<CESType_ListFld>();
            for (int i = 0; (i < this.CountListFld); i++)
            {
                CESType_ListFld f = this.ListFld(i);
                // In group mode only IsGrp fields are added, and their order is forced to none.
                // The index i passed in is still the position in the full list, so the indexes can
                // have gaps.
                if ((!isGrp || f.IsGrp))
                {
                    qry.FillManner.Add(f.FldId, f.DispName,
                        (this.Ds.DtName + ("." + f.FldName)),
                        Enum_RuleFillOp.esFillOpSetVal,
                        (isGrp) ? CESEnum_OrdType.eOrderByNone : f.OrdType,
                        i, false, CESEnum_BaseType.esBaseTypeString, 0);
                } // end if

                // Sort fields are collected from every field, including those skipped above.
                // newItems becomes a comma list of FldIds such as "3,8".
                if (f.OrdType != CESEnum_OrdType.eOrderByNone)
                {
                    Pubfunc.f_appItemToList(f.FldId.ToString(), ref newItems, ",", false);
                    sortflds.Add(f);
                } // end if
            } // end for

            // In group mode the sort is expressed as XML instead. Names come from the database
            // field repository by id, not from FldName. The result looks like <sorts><sort
            // fld="T.A" desc="1"/></sorts>, and desc appears only on descending fields.
            if (isGrp && this.GrpType == CESEnum_ListGrpType.GrpSelf && !string.IsNullOrEmpty(newItems))
            {
                ESDBFieldRepo rFld = new ESDBFieldRepo();
                rFld.Connect(st);
                ESDBFields flds = rFld.GetList(newItems);
                System.Xml.XmlDocument tempXml = new System.Xml.XmlDocument();
                System.Xml.XmlElement sorts = tempXml.CreateElement("sorts");
                foreach(var f in sortflds){
                    var fName = this.Ds.DtName + "." + flds.ItemById(f.FldId).Name;
                    System.Xml.XmlElement node = tempXml.CreateElement("sort");
                    node.SetAttribute("fld", fName);
                    if (f.OrdType == CESEnum_OrdType.eOrderByDesc){
                        node.SetAttribute("desc", "1");
                    }
                    sorts.AppendChild(node);
                }
                qry.SortFlds = sorts.OuterXml;
            }
            string ret = qry.GetSpec_(st, replaceDtName,
                replaceFldNames, false);
            // An empty spec is treated as failure and raised with the query's ErrInfo.
            if (string.IsNullOrEmpty(ret))
            {
                this.ThrowError(qry.ErrInfo);
            } // end if

            // Each relation set is merged as a comma-separated set into this list's Rela.
            Pubfunc.f_mergeSet(qry.Rela.RelaDataTables, ref m_tRela.RelaDataTables, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaDataFields, ref m_tRela.RelaDataFields, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaRtts, ref m_tRela.RelaRtts, ',');
            Pubfunc.f_mergeSet(qry.Rela.RelaRtfs, ref m_tRela.RelaRtfs, ',');
            return ret;
        }

        /// <summary>
        /// Flags are written as "1"/"0" and enums as ints. The hasGrp attribute holds the full
        /// GrpType value. Per field, FldId, RealName, BaseType and TreeId are not written.
        /// </summary>
        internal System.Xml.XmlElement ToXml_(System.Xml.XmlDocument xml, ESStdTrees? trees = null)
        {
            System.Xml.XmlElement node = xml.CreateElement("std");
            node.SetAttribute("StdType", ((int) CESEnum_StdType.stdList).ToString());
            node.SetAttribute("Name", this.Name);
            node.SetAttribute("otherCanDesign", (this.OtherCanDesign) ? "1" : "0");
            node.SetAttribute("BuiltIn", (this.BuiltIn) ? "1" : "0");
            node.SetAttribute("BuiltInId", (this.BuiltInId).ToString());
            node.SetAttribute("Distinct", this.Distinct ? "1" : "0");
            node.SetAttribute("DTName", this.Ds.DtName);
            node.SetAttribute("dsType", (this.Ds.DsType).ToString());
            node.SetAttribute("dtFilter", this.Ds.DtFilter);
            node.SetAttribute("hasGrp", ((int)this.GrpType).ToString());
            node.SetAttribute("showByFilter", (this.ShowByFilter) ? "1" : "0");
            node.SetAttribute("useIsNull", (this.Ds.UseIsNull) ? "1" : "0");
            node.SetAttribute("classFullName", ClassFullName);
            node.SetAttribute("NoPage", (this.NoPage) ? "1" : "0");
            node.SetAttribute("RepeatSel", (this.RepeatSel) ? "1" : "0");
            node.SetAttribute("PageSize", this.PageSize.ToString());
            node.SetAttribute("QryType", ((int)this.QryType).ToString());
            node.SetAttribute("ThumbShowInGrid", this.ThumbShowInGrid ? "1" : "0");
            node.SetAttribute("MouseEnterShowPic", this.MouseEnterShowPic ? "1" : "0");

            System.Xml.XmlElement nFlds = xml.CreateElement("ListFlds");
            System.Xml.XmlElement nFld = null;
            ESStdTree? nTree = null;

            node.AppendChild(nFlds);

            CESType_ListFld fld = null;
            for (int i = 0; i < this.CountListFld; i++)
            {
                fld = this.ListFld(i);
                nFld = xml.CreateElement("ListFld");
                nFlds.AppendChild(nFld);
                nFld.SetAttribute("FldName", fld.FldName);
                nFld.SetAttribute("dispName", fld.DispName);
                nFld.SetAttribute("Hidden", (fld.Hidden) ? "1" : "0");
                nFld.SetAttribute("isGrp", (fld.IsGrp) ? "1" : "0");
                nFld.SetAttribute("isReturnText", (fld.IsReturnText) ? "1" : "0");
                nFld.SetAttribute("OrdType", ((int)fld.OrdType).ToString());
                nFld.SetAttribute("TreeName", fld.TreeName);
                nFld.SetAttribute("TreeFldId", fld.TreeFldId.ToString());
                nFld.SetAttribute("dispTotal", (fld.DispTotal) ? "1" : "0");
                // A tree is nested only when the field has a TreeName, a tree collection was
                // passed in, and ItemById finds its TreeId.
                if ((!string.IsNullOrEmpty(fld.TreeName) && trees != null)) {
                    nTree = trees.ItemById(fld.TreeId);
                    if ((nTree != null)) {
                        nFld.AppendChild(nTree.ToXml_(xml));
                    }
                } 
            } 
            return node;
        }

        /// <summary>
        /// Builds the element in a fresh document and returns its outer XML as a string.
        /// </summary>
        internal string ToXml_(ESStdTrees? trees = null)
        {
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            return this.ToXml_(xml, trees).OuterXml;
        }

        /// <summary>
        /// Runs with no rtId, filter append or replacement, so it also adds to Rela on every call.
        /// ExpSpec comes back stale or empty when DsType is not 1.
        /// </summary>
        public string GetSql(CESTypeConnState st)
        {
            this.GetSpec_(st);
            return this.ExpSpec;
        } // end function 

        /// <summary>
        /// Returns the same collection instance as Flds, so any change made through it changes this
        /// list.
        /// </summary>
        public ListFlds GetStdFlds() {
            return m_oFlds;
        }
    }// end class
    public class ESStdLists : BOList<ESStdList>
    {
    }
}// end namespace
