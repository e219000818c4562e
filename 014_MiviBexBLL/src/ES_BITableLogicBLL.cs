/*
 * Reads, stores and proposes links between a source BI table and destination BI tables, where each
 * link carries a list of source-to-destination field pairs. Every persistence call forwards to
 * ES_BITableLogicDAL together with the database name from ES_ApplicationBLL.GetDBName.
 * GetLogicList returns the stored links of a table; when it has none, it derives default links
 * from fill standards and rules, saves them, and then fills in field display names.
 * GetWaitLogicFld proposes field pairs for one source/destination link from return-field settings,
 * XML join conditions and filter-condition text, and stops at the first pair that involves a
 * primary key. GetListByReNode and GetListByTableId gather at most one link per destination table
 * and keep only links that have a stored field.
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace MiviBex.BLL
{
    /// <summary>
    /// Stateless static facade; each call resolves the database name again, so the methods can be
    /// called in any order.
    /// </summary>
    public class ES_BITableLogicBLL
    {
        /// <summary>
        /// Returns the DAL's integer result unchanged; the model is not updated with any generated
        /// key here.
        /// </summary>
        public static int Add(ES_BITableLogicModel model)
        {
            return ES_BITableLogicDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }
        public static int Update(ES_BITableLogicModel model)
        {
            return ES_BITableLogicDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }
        public static int Delete(int id)
        {
            return ES_BITableLogicDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Only the database name is passed, so which rows go is decided entirely by the DAL.
        /// </summary>
        public static int DeleteALL()
        {
            return ES_BITableLogicDAL.DeleteALL(ES_ApplicationBLL.GetDBName());
        }

        public static int DeleteByTableId(int TableId)
        {
            return ES_BITableLogicDAL.DeleteByTableId(TableId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Returns null when the DAL finds no match; FldList is loaded by LogicId only for a found
        /// link, so callers must null-check before using it.
        /// </summary>
        public static ES_BITableLogicModel Get(ES_BITableLogicModel model)
        {
            ES_BITableLogicModel result = ES_BITableLogicDAL.Get(model, ES_ApplicationBLL.GetDBName());
            if (result != null)
            {
                result.FldList = ES_BITableLogicFldBLL.GetList(new ES_BITableLogicFldModel { LogicId = result.LogicId });
            }
            return result;
        }

        /// <summary>
        /// Unlike Get, this does not load FldList through ES_BITableLogicFldBLL; each model carries
        /// only what the DAL fills in.
        /// </summary>
        public static List<ES_BITableLogicModel> GetList(ES_BITableLogicModel model)
        {
            return ES_BITableLogicDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_BITableLogicModel> GetLogicList(ES_BITableModel biTable)
        {
            // Ordering by LogicId gives callers a stable sequence regardless of the order the DAL
            // returns.
            var dr = GetList(new ES_BITableLogicModel { TableId = biTable.TableId });
            var logicList = dr.OrderBy(o => o.LogicId).ToList();
            // All BI tables are loaded once and searched in memory to map a data-table DtId to its
            // BI TableId.
            var tableList = ES_BITableBLL.GetList();
            // Defaults are generated only when the table has no stored link at all; an existing
            // partial set is never added to.
            if (logicList.Count == 0)
            {
                // Fill standards with DtId of zero or below are skipped because they cannot map to
                // a BI table.
                var stds = ES_FillStdBLL.GetListByObjId(biTable.ObjId).Where(o => o.DtId > 0);
                foreach (var std in stds)
                {
                    var table = tableList.FirstOrDefault(o => o.DtId == std.DtId);
                    if (table != null)
                    {
                        // A table already linked as either source or destination is not linked
                        // again; for example, two standards both with DtId 7 that map to table 12
                        // yield one link, and a rule naming that table later adds nothing.
                        if (logicList.FirstOrDefault(o => o.SrcTableId == table.TableId || o.DesTableId == table.TableId) == null)
                        {
                            logicList.Add(new ES_BITableLogicModel
                            {
                                TableId = biTable.TableId,
                                SrcTableId = biTable.TableId,
                                SrcTableName = biTable.TableName,
                                DesTableId = table.TableId,
                                DesTableName = table.TableName
                            });
                        }
                    }
                }

                // Rules contribute a link through their SDts value, which is looked up as a
                // data-table name; only the first data table returned is used.
                var rules = ES_RulesBLL.GetListByObjId(biTable.ObjId);
                foreach (var rule in rules)
                {
                    var sdts = ES_DataTableBLL.GetList(new ES_DataTableModel { DtName = rule.SDts });
                    if (sdts != null && sdts.Count > 0)
                    {
                        var table = tableList.FirstOrDefault(o => o.DtId == sdts[0].DtId);
                        if (table != null)
                        {
                            if (logicList.FirstOrDefault(o => o.SrcTableId == table.TableId || o.DesTableId == table.TableId) == null)
                            {
                                logicList.Add(new ES_BITableLogicModel
                                {
                                    TableId = biTable.TableId,
                                    SrcTableId = biTable.TableId,
                                    SrcTableName = biTable.TableName,
                                    DesTableId = table.TableId,
                                    DesTableName = table.TableName
                                });
                            }
                        }
                    }
                }

                // Each generated link is saved, but the integer from Add is discarded, so the
                // models returned below keep whatever LogicId they had when built.
                foreach (var biTableLogic in logicList)
                {
                    Add(biTableLogic);
                }
            }
            // Runs for stored and generated links alike, reloading the destination table so its
            // FieldList can resolve DesTableFldId.
            foreach (var logic in logicList)
            {
                var desTable = ES_BITableBLL.Get(new ES_BITableModel { TableId = logic.DesTableId });
                foreach (var lf in logic.FldList)
                {
                    var srcField = biTable.FieldList.FirstOrDefault(o => o.TableFldId == lf.SrcTableFldId);
                    var desField = desTable.FieldList.FirstOrDefault(o => o.TableFldId == lf.DesTableFldId);
                    // A pair whose source or destination field can no longer be found is left in
                    // the list with its names unchanged.
                    if (desField != null && srcField != null)
                    {
                        // A non-blank Rename wins over the underlying field name: Rename "Cust"
                        // shows "Cust", while a blank Rename falls back to DataField.FldName.
                        lf.SrcTableFldName = string.IsNullOrWhiteSpace(srcField.Rename) ? srcField.DataField.FldName : srcField.Rename;
                        lf.DesTableFldName = string.IsNullOrWhiteSpace(desField.Rename) ? desField.DataField.FldName : desField.Rename;
                    }
                }
            }
            return logicList;
        }

        /// <summary>
        /// Returns an empty new model when desTable is null; otherwise it starts from the stored
        /// link, or an unsaved one, and adds pairs not already present.
        /// </summary>
        public static ES_BITableLogicModel GetWaitLogicFld(ES_BITableModel srcTable, ES_BITableModel desTable)
        {
            ES_BITableLogicModel logic = new ES_BITableLogicModel();
            if (desTable != null)
            {
                // Get only loads FldList when a stored link exists. When none exists an unsaved
                // model with the default empty FldList is used instead.
                logic = Get(new ES_BITableLogicModel { TableId = srcTable.TableId, SrcTableId = srcTable.TableId, DesTableId = desTable.TableId })
                    ?? new ES_BITableLogicModel { TableId = srcTable.TableId, SrcTableId = srcTable.TableId, DesTableId = desTable.TableId };
                var tableList = ES_BITableBLL.GetList();
                // Only sources with BuiltIn 1 or 3 receive proposed pairs; for any other value the
                // link is returned as loaded.
                if (srcTable.BuiltIn == 1 || srcTable.BuiltIn == 3)
                {
                    var rtfs = ES_RtfStdBLL.GetListByObjId(srcTable.ObjId).Where(o => o.StdId > 0);
                    var rtfss = ES_RtfsBLL.GetListByObjId(srcTable.ObjId);
                    // Standard fields are limited to the destination's data table and reduced to
                    // the first entry per FldId.
                    var stdfs = ES_StdFldBLL.GetListByObjId(srcTable.ObjId).Where(o => o.DtId == desTable.DtId).DistinctBy(o => o.FldId);
                    foreach (var rtf in rtfs)
                    {
                        // The rtfs entry with the same RtfId supplies the source field; an rtf
                        // without one is skipped.
                        var rtfszj = rtfss.FirstOrDefault(o => o.RtfId == rtf.RtfId);
                        if (rtfszj != null)
                        {
                            foreach (var std in stdfs.Where(o => o.StdId == rtf.StdId))
                            {
                                // ListFill is a comma list of "a->b" items, where a is a
                                // destination FldId and b an RtfId. For example, "5->9" pairs
                                // destination field 5 with the source field whose FldId equals
                                // that of the rtfs row with RtfId 9.
                                if (!string.IsNullOrWhiteSpace(rtf.ListFill))
                                {
                                    foreach (var lfill in rtf.ListFill.Split(','))
                                    {
                                        string[] ret = lfill.Split(new string[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
                                        rtfszj = rtfss.FirstOrDefault(o => o.RtfId == ConvertHelper.ToInt32(ret[1]));
                                        var stdRet = desTable.FieldList.FirstOrDefault(o => o.FldId == ConvertHelper.ToInt32(ret[0]));
                                        var srcFld = srcTable.FieldList.FirstOrDefault(o => o.FldId == rtfszj.FldId);
                                        var desFld = desTable.FieldList.FirstOrDefault(o => o.FldId == stdRet.FldId);
                                        // The pair is added only if both fields resolve and the
                                        // same source/destination TableFldId pair is not already
                                        // in FldList.
                                        if (srcFld != null && desFld != null && logic.FldList.FirstOrDefault(o => o.SrcTableFldId == srcFld.TableFldId && o.DesTableFldId == desFld.TableFldId) == null)
                                        {
                                            var logicFld = new ES_BITableLogicFldModel
                                            {
                                                LogicId = logic.LogicId,
                                                SrcTableFldId = srcFld.TableFldId,
                                                SrcTableFldName = std.DispName,
                                                DesTableFldId = desFld.TableFldId,
                                                DesTableFldName = std.DispName
                                            };
                                            // A pair involving a primary key on either side
                                            // replaces every pair gathered so far, including
                                            // stored ones, and ends the method, so a key pair
                                            // always stands alone.
                                            if (srcFld.DataField.IfPk == 1 || desFld.DataField.IfPk == 1)
                                            {
                                                logic.FldList.Clear();
                                                logic.FldList.Add(logicFld);
                                                return logic;
                                            }
                                            else
                                            {
                                                logic.FldList.Add(logicFld);
                                            }
                                        }
                                    }
                                    // Once ListFill has been processed, the plain field mapping
                                    // below is skipped for this standard.
                                    continue;
                                }
                                // Plain mapping pairs the rtfs source field with the standard's
                                // own destination field.
                                var srcField = srcTable.FieldList.FirstOrDefault(o => o.FldId == rtfszj.FldId);
                                var desField = desTable.FieldList.FirstOrDefault(o => o.FldId == std.FldId);
                                // The first standard field flagged IsReturn is taken from the
                                // whole filtered set, not only this StdId, and overrides the
                                // destination field.
                                var stdReturn = stdfs.FirstOrDefault(o => o.IsReturn != 0);
                                if (stdReturn != null)
                                {
                                    desField = desTable.FieldList.FirstOrDefault(o => o.FldId == stdReturn.FldId);
                                }
                                if (srcField != null && desField != null && logic.FldList.FirstOrDefault(o => o.SrcTableFldId == srcField.TableFldId && o.DesTableFldId == desField.TableFldId) == null)
                                {
                                    var logicFld = new ES_BITableLogicFldModel
                                    {
                                        LogicId = logic.LogicId,
                                        SrcTableFldId = srcField.TableFldId,
                                        SrcTableFldName = std.DispName,
                                        DesTableFldId = desField.TableFldId,
                                        DesTableFldName = std.DispName
                                    };
                                    if (srcField.DataField.IfPk == 1 || desField.DataField.IfPk == 1)
                                    {
                                        logic.FldList.Clear();
                                        logic.FldList.Add(logicFld);
                                        return logic;
                                    }
                                    else
                                    {
                                        logic.FldList.Add(logicFld);
                                    }
                                }
                                // Only the first standard field matching this rtf's StdId is used
                                // by the plain mapping.
                                break;
                            }
                        }
                    }
                    // Matches are substring tests on table names, so a rule naming a table whose
                    // name contains desTable.TableName also qualifies; a DtName match counts only
                    // when a join condition is present.
                    var rules = ES_RulesBLL.GetListByObjId(srcTable.ObjId).Where(o => o.SDts.Contains(desTable.TableName) || (o.DtName.Contains(desTable.TableName) && !string.IsNullOrWhiteSpace(o.JoinCond)));
                    foreach (var rule in rules)
                    {
                        if (!string.IsNullOrWhiteSpace(rule.JoinCond))
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            // JoinCond is parsed as XML; pairs are read only when the root element
                            // is named joins in any letter case.
                            xmlDoc.LoadXml(rule.JoinCond);
                            XmlElement xmlElement = xmlDoc.DocumentElement;
                            if (xmlElement.Name.ToLower() == "joins")
                            {
                                foreach (XmlNode node in xmlElement.ChildNodes)
                                {
                                    string srcFldName = "", desFldName = "";
                                    // The side whose value contains the source table name is the
                                    // source, otherwise the sides are swapped; the field name is
                                    // the text after the first dot of "Table.Field".
                                    if (node.Attributes["left"].Value.Contains(srcTable.TableName))
                                    {
                                        srcFldName = node.Attributes["left"].Value.Split('.')[1];
                                        desFldName = node.Attributes["right"].Value.Split('.')[1];
                                    }
                                    else
                                    {
                                        srcFldName = node.Attributes["right"].Value.Split('.')[1];
                                        desFldName = node.Attributes["left"].Value.Split('.')[1];
                                    }
                                    // Fields are matched by Rename or by the underlying field
                                    // name, and the first field that matches either is used.
                                    var srcFld = srcTable.FieldList.FirstOrDefault(o => o.Rename == srcFldName || o.DataField.FldName == srcFldName);
                                    var desFld = desTable.FieldList.FirstOrDefault(o => o.Rename == desFldName || o.DataField.FldName == desFldName);
                                    if (srcFld != null && desFld != null && logic.FldList.FirstOrDefault(o => o.SrcTableFldId == srcFld.TableFldId && o.DesTableFldId == desFld.TableFldId) == null)
                                    {
                                        var logicFld = new ES_BITableLogicFldModel
                                        {
                                            LogicId = logic.LogicId,
                                            SrcTableFldId = srcFld.TableFldId,
                                            SrcTableFldName = srcFldName,
                                            DesTableFldId = desFld.TableFldId,
                                            DesTableFldName = desFldName
                                        };
                                        if (srcFld.DataField.IfPk == 1 || desFld.DataField.IfPk == 1)
                                        {
                                            logic.FldList.Clear();
                                            logic.FldList.Add(logicFld);
                                            return logic;
                                        }
                                        else
                                        {
                                            logic.FldList.Add(logicFld);
                                        }
                                    }
                                }
                            }
                        }

                        // FilterCond has the report prefix and closing parentheses removed, is
                        // split on the two localized conjunction strings, and only parts
                        // containing " = " are kept.
                        foreach (string item in rule.FilterCond.Replace("本报表.", "").Replace(")", "").Split(new string[] { 
                            LangHelper.GetString("R65578","与"),
                            LangHelper.GetString("R65579","且")
                        }, StringSplitOptions.RemoveEmptyEntries).Where(o => o.Contains(" = ")))
                        {
                            // Parts containing a comma or a quote are skipped, leaving only
                            // comparisons of one column with another.
                            if (!item.Contains(",") && !item.Contains("'"))
                            {
                                string[] srcT, desT;
                                // The text before and after the first " = " gives the two column
                                // references.
                                string src = item.Split(new string[] { " = " }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                                string des = item.Split(new string[] { " = " }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                                // The reference containing the source table name is used as the
                                // source side; otherwise the two sides are swapped.
                                if (src.Contains(srcTable.TableName))
                                {
                                    srcT = src.Split('.');
                                    desT = des.Split('.');
                                }
                                else
                                {
                                    srcT = des.Split('.');
                                    desT = src.Split('.');
                                }
                                // Both sides must name their respective tables before the part
                                // after the dot is used as a field name.
                                if (srcT[0].Contains(srcTable.TableName) && desT[0].Contains(desTable.TableName))
                                {
                                    var srcFld = srcTable.FieldList.FirstOrDefault(o => o.Rename == srcT[1] || o.DataField.FldName == srcT[1]);
                                    var desFld = desTable.FieldList.FirstOrDefault(o => o.Rename == desT[1] || o.DataField.FldName == desT[1]);
                                    if (srcFld != null && desFld != null && logic.FldList.FirstOrDefault(o => o.SrcTableFldId == srcFld.TableFldId && o.DesTableFldId == desFld.TableFldId) == null)
                                    {
                                        var logicFld = new ES_BITableLogicFldModel
                                        {
                                            LogicId = logic.LogicId,
                                            SrcTableFldId = srcFld.TableFldId,
                                            SrcTableFldName = srcT[1],
                                            DesTableFldId = desFld.TableFldId,
                                            DesTableFldName = desT[1]
                                        };
                                        if (srcFld.DataField.IfPk == 1 || desFld.DataField.IfPk == 1)
                                        {
                                            logic.FldList.Clear();
                                            logic.FldList.Add(logicFld);
                                            return logic;
                                        }
                                        else
                                        {
                                            logic.FldList.Add(logicFld);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no primary-key pair was found; the link may hold stored pairs, newly
            // proposed pairs, or none.
            return logic;
        }

        /// <summary>
        /// Collects links owned by each re-node table of tableId, taking each NodeTableId once.
        /// </summary>
        public static List<ES_BITableLogicModel> GetListByReNode(int tableId)
        {
            var result = new List<ES_BITableLogicModel>();
            var reNodes = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { TableId = tableId });
            foreach (var node in reNodes.DistinctBy(o => o.NodeTableId))
            {
                var logic = new ES_BITableLogicModel();
                logic.TableId = node.NodeTableId;
                foreach (var logicCk in GetList(logic))
                {
                    // The first qualifying link per destination table wins across all nodes;
                    // because the check looks only at links already added, a later link to the
                    // same destination can still be added if earlier ones had no field.
                    if (result.FirstOrDefault(o => o.DesTableId == logicCk.DesTableId) == null)
                    {
                        // A link is kept only when ES_BITableLogicFldBLL.Get returns a field row
                        // for its LogicId.
                        var logicFld = ES_BITableLogicFldBLL.Get(new ES_BITableLogicFldModel { LogicId = logicCk.LogicId });
                        if (logicFld != null)
                        {
                            result.Add(logicCk);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same one-link-per-destination and field checks as GetListByReNode, but only
        /// to links owned by tableId itself.
        /// </summary>
        public static List<ES_BITableLogicModel> GetListByTableId(int tableId)
        {
            var result = new List<ES_BITableLogicModel>();
            var logic = new ES_BITableLogicModel();
            logic.TableId = tableId;
            foreach (var logicCk in GetList(logic))
            {
                if (result.FirstOrDefault(o => o.DesTableId == logicCk.DesTableId) == null)
                {
                    var logicFld = ES_BITableLogicFldBLL.Get(new ES_BITableLogicFldModel { LogicId = logicCk.LogicId });
                    if (logicFld != null)
                    {
                        result.Add(logicCk);
                    }
                }
            }
            return result;
        }
    }
}
