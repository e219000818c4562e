/*
 * Defines a dropdown standard whose values come from one field of a data table, optionally sorted
 * by another field. GetSpec_ builds a distinct simple query rule from the table, filter and
 * fields, keeps the spec and relation that rule yields, then applies any table or field renames to
 * the stored configuration. ToXml_ writes the settings as an "std" element. AfterSave_ records
 * that the object is persisted.
 */
using System;
using System.Xml;
using ES.Data;
using ESBasic;
using Newtonsoft.Json.Linq;

namespace ES.ES_Standard {
    public class ESStdDropdown : StdBase {
        public int VFldId;
        public int OrderFldId;
        public CESEnum_OrdType OrderType;
        public string ExpSpec { get; set; }
        public string VFldName = "";
        public string OrderFldName = "";

        readonly CESType_StdDt m_oDs = new();
        readonly ESStdValSet m_lValSet = new();
        /// <summary>
        /// Replaced on every successful GetSpec_ with the relation of the query rule built there.
        /// </summary>
        ESType_RuleRelation m_tRela = new();

        public CESType_StdDt Ds => m_oDs;

        public ESStdValSet ValSet => m_lValSet;

        public ESStdDropdown() { }

        internal ESType_RuleRelation Rela => m_tRela;
        public string DtName {
            get => Ds.DtName;
            set => Ds.DtName = value;
        }

        /// <summary>
        /// Copies the current Id and Name into Id_0 and Name_0 so they serve as the saved baseline.
        /// </summary>
        internal override void AfterSave_() {
            ExistsInDB = true;
            Id_0 = Id;
            Name_0 = Name;
        }

        /// <summary>
        /// Runs after the spec is generated, so the spec is built from the names as they were
        /// before the renames.
        /// </summary>
        void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "") {
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) {
                return;
            }

            if (!string.IsNullOrEmpty(replaceDtName)) {
                Ds.ReplaceName_(replaceDtName, replaceFldNames);
            }

            if (!string.IsNullOrEmpty(replaceFldNames)) {
                var bVFldName = false;
                // With no order field there is nothing to rename, so it counts as done and the
                // loop can stop once the value field matches.
                var bOrderFldName = string.IsNullOrEmpty(OrderFldName);
                var dtName = "";
                var oldDtFldName = "";
                var newDtFldName = "";
                // Each comma-separated entry is parsed into a table name, an old field name and a
                // new field name, and entries for other tables are skipped.
                var s = replaceFldNames.Split(',');
                for (var i = 0; i < s.Length; i++) {
                    if (bVFldName && bOrderFldName) {
                        break;
                    }

                    RulePubFunc.ParseChangdFldName(s[i], ref dtName, ref oldDtFldName, ref newDtFldName);
                    // The check uses Ds.DtName as it stands after Ds.ReplaceName_ has already been
                    // given the renames.
                    if (dtName != Ds.DtName) {
                        continue;
                    }

                    if (VFldName == oldDtFldName) {
                        VFldName = newDtFldName;
                        bVFldName = true;
                    }

                    if (OrderFldName == oldDtFldName) {
                        OrderFldName = newDtFldName;
                        bOrderFldName = true;
                    }
                }
            }
        }



        /// <param name="replaceFldNames">原来的: “合同表.合同编号->合同表1.合同编号”，里面包括了DtName</param>
        internal void GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") {
            var rule = new cRuleQry();
            rule.RuleName = Name;
            rule.RuleType = Enum_RuleType.eRuleQrySimple;
            rule.Dts = Ds.DtName;
            rule.FilterCond = Ds.DtFilter;
            rule.IsDistinct = true;
            rule.UseIsNull = Ds.UseIsNull;

            var orderType = CESEnum_OrdType.eOrderByNone;
            // The sort type goes on column 0 only when the value field is also the order field.
            // For example, value "A" with order "B" leaves column 0 unsorted and adds "B" as
            // column 1 with OrderType. An empty order field adds no sort.
            if (VFldName == OrderFldName) {
                orderType = OrderType;
            }

            rule.FillManner.Add(0, VFldName, Ds.DtName + "." + VFldName, Enum_RuleFillOp.esFillOpSetVal, orderType);
            if (!string.IsNullOrEmpty(OrderFldName) && OrderFldName != VFldName) {
                rule.FillManner.Add(1, OrderFldName, Ds.DtName + "." + OrderFldName, Enum_RuleFillOp.esFillOpSetVal, OrderType);
            }

            string spec = rule.GetSpec_(st, replaceDtName, replaceFldNames, false);
            // An empty spec counts as failure: the rule's error text is thrown, and ExpSpec and
            // Rela keep their old values.
            if (string.IsNullOrEmpty(spec)) {
                throw new ESProgException(rule.ErrDescription);
            }

            m_tRela = rule.Rela;
            ExpSpec = spec;
            //替换配置
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }

        internal XmlElement ToXml_(XmlDocument xml) {
            var stdNode = xml.CreateElement("std");
            stdNode.SetAttribute("StdType", 3.ToString());
            stdNode.SetAttribute("Name", Name);
            stdNode.SetAttribute("otherCanDesign", OtherCanDesign ? "1" : "0");
            stdNode.SetAttribute("BuiltIn", BuiltIn ? "1" : "0");
            stdNode.SetAttribute("BuiltInId", BuiltInId.ToString());

            stdNode.SetAttribute("DTName", Ds.DtName);
            stdNode.SetAttribute("dsType", Ds.DsType.ToString());
            stdNode.SetAttribute("dtFilter", Ds.DtFilter);
            stdNode.SetAttribute("vfldName", VFldName);
            stdNode.SetAttribute("ordFldName", OrderFldName);
            stdNode.SetAttribute("OrdType", ((int)OrderType).ToString());
            stdNode.SetAttribute("useIsNull", Ds.UseIsNull ? "1" : "0");
            stdNode.SetAttribute("classFullName", ClassFullName);

            // The value set is appended only when the data source type is 0.
            if (Ds.DsType == 0) {
                stdNode.AppendChild(ValSet.ToXml_(xml));
            }

            return stdNode;
        }

        /// <summary>
        /// Builds the element in a throwaway document and returns only its markup.
        /// </summary>
        internal string ToXml_() {
            var xm = new XmlDocument();
            XmlElement stdNode = ToXml_(xm);
            return stdNode.OuterXml;
        }
    }

    public class ESStdDropdowns : BOList<ESStdDropdown> {
    }
}
