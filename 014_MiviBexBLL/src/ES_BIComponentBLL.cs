/*
 * Stores dashboard components and their child records, and turns a component's analysis fields,
 * saved filter, request filters, drill path and linkage state into one SELECT statement for the
 * active DBMS. It then shapes the returned DataTable into pivot cells or ECharts strings. A
 * typical request loads a component with Get, which attaches its BI table, active fields, filter,
 * drills and the user's cached drill path. GetDynamicFilter, GetDrillFilter or GetLinkageFilter
 * then put a filter list on the model, and each rebuilds SQLTxt through GenSQLTxt, which GetTable
 * later runs. Drill and linkage state lives in QZCache under keys built from the session user id
 * and the component id, so the Get, Set and Remove helpers must build the same key. SQL dialect is
 * chosen at every step from the global DBFactory.DBMSType: SQL Server gets Convert and DATEPART,
 * the PostgreSQL types and the remaining types get to_char.
 */
using CLDBCommon;
using CLDBCommon.QZToolBox;
using MiviBex.Common;
using createdb20;
using MiviBex.DAL;
using MiviBex.Model;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;

namespace MiviBex.BLL
{
    /// <summary>
    /// Static-only class with no instance state. Each data call gets the database name from
    /// ES_ApplicationBLL.GetDBName() at call time, so nothing here holds a connection or name
    /// between calls. The two label dictionaries below are filled once, when the type is
    /// initialized, so their localized texts are those LangHelper returned at that moment.
    /// </summary>
    public class ES_BIComponentBLL
    {
        /// <summary>
        /// 增加一条BIComponent
        /// </summary>
        /// <returns></returns>
        public static int Add(ES_BIComponentModel model)
        {
            // Every string column is coalesced to an empty string before the insert. Models built
            // in code with only a few properties set, as AutoCreate and CloneComponent do,
            // therefore never pass null for these columns to the DAL. Non-string properties go
            // through as they are, so their defaults come from the model type.
            model.Title = model.Title ?? string.Empty;
            model.TitleHtml = model.TitleHtml ?? string.Empty;
            model.BGColor = model.BGColor ?? string.Empty;
            model.HintStyle = model.HintStyle ?? string.Empty;
            model.SQLTxt = model.SQLTxt ?? string.Empty;
            model.StaticTxt = model.StaticTxt ?? string.Empty;
            model.StaticPic = model.StaticPic ?? string.Empty;
            model.StaticPicJump = model.StaticPicJump ?? string.Empty;
            model.StaticPageURL = model.StaticPageURL ?? string.Empty;
            model.StaticButtonPic = model.StaticButtonPic ?? string.Empty;
            model.StaticButtonJumpUrl = model.StaticButtonJumpUrl ?? string.Empty;
            model.FilterTableFldIds = model.FilterTableFldIds ?? string.Empty;
            model.FilterOrderByFlds = model.FilterOrderByFlds ?? string.Empty;
            model.FilterCond = model.FilterCond ?? string.Empty;
            model.ChartColor = model.ChartColor ?? string.Empty;
            model.ChartSize = model.ChartSize ?? string.Empty;
            model.ChartFontColor = model.ChartFontColor ?? string.Empty;
            model.Margin = model.Margin ?? string.Empty;
            model.Styles = model.Styles ?? string.Empty;
            model.DefaultVal = model.DefaultVal ?? string.Empty;

            // The DAL result is returned unchanged. AutoCreate and CloneComponent use it as the
            // CId for the child rows they add right after, so the insert has to finish before
            // those calls.
            return ES_BIComponentDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// 更新一条BIComponent
        /// </summary>
        /// <returns></returns>
        public static int Update(ES_BIComponentModel model)
        {
            // Unlike Add, Update coalesces nothing, so null string properties reach the DAL as
            // they are. AutoCreate calls this after setting SQLTxt on a model reloaded through
            // Get, so that model's other columns come from the stored row.
            int retCId = ES_BIComponentDAL.Update(model, ES_ApplicationBLL.GetDBName());

            // A positive DAL result counts as success and is replaced by the model's own CId, so
            // callers always receive the component id on success. A zero or negative result is
            // returned as it is, and the jump list is then left alone.
            if (retCId > 0)
            {
                retCId = model.CId;

                // Jumps are rewritten only for Type 1 components whose StaticButtonClick is 3, and
                // only when the caller sent a JumpList. A null list keeps the stored jumps. An
                // empty list deletes them all and adds none.
                if (model.Type == 1 && model.StaticButtonClick == 3 && model.JumpList != null)
                {
                    // The whole jump set is replaced: every stored jump for this CId is deleted,
                    // then each supplied jump is added. Nothing here sets jump.CId, so each jump
                    // model must already carry this component's id, or it is stored under whatever
                    // CId it holds.
                    ES_BIComponentJumpBLL.Delete(model.CId);

                    foreach (ES_BIComponentJumpModel jump in model.JumpList)
                    {
                        ES_BIComponentJumpBLL.Add(jump);
                    }
                }
            }

            return retCId;
        }

        /// <summary>
        /// 删除一条BIComponent
        /// </summary>
        /// <returns></returns>
        public static int Delete(int CId)
        {
            // Dependent rows go first: analysis fields, filter, drills, linkages and jumps, all
            // keyed by this CId. The component row is deleted last. The return value is the
            // component delete's result alone, and the child deletes' results are not looked at.
            ES_BIAnalyseFldBLL.DeleteByCId(CId);
            ES_BIAnalyseFilterBLL.DeleteByCId(CId);
            ES_BIAnalyseDrillBLL.DeleteByCId(CId);
            ES_BILinkageBLL.Delete(CId);
            ES_BIComponentJumpBLL.Delete(CId);
            return ES_BIComponentDAL.Delete(CId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// 获取ES_BIComponent的GET方法
        /// </summary>
        /// <returns></returns>
        public static ES_BIComponentModel Get(ES_BIComponentModel model)
        {
            // The caller's model is only the lookup key. The child queries below use model.CId
            // rather than the loaded object's CId, so the key model must carry the CId even if the
            // DAL finds the row another way.
            ES_BIComponentModel iBIComponent = ES_BIComponentDAL.Get(model, ES_ApplicationBLL.GetDBName());
            if (iBIComponent != null)
            {
                // Table-bound enrichment runs only when the component points at a BI table. Static
                // components such as labels, pictures and buttons skip straight to the jump and
                // picture handling below.
                if (iBIComponent.TableId > 0)
                {
                    // The table is found in memory in the full list that ES_BITableBLL.GetList()
                    // returns. The match brings the table's FieldList, which every field, drill
                    // and filter lookup below resolves ids against.
                    iBIComponent.Table = ES_BITableBLL.GetList().FirstOrDefault(o => o.TableId == iBIComponent.TableId);
                    // A table id that matches no table blanks the stored SQL, so GetTable returns
                    // null for this component. The field, filter and drill lists and the user
                    // drill data stay unset in that case.
                    if (iBIComponent.Table == null)
                    {
                        iBIComponent.SQLTxt = "";
                    }
                    else
                    {
                        // Only active fields (Status 1) are loaded, resolved against the table's
                        // fields and sorted by OrderNum. GenSQLTxt emits columns from this list,
                        // and GetPivotJSON later pairs result columns with it by index, so the
                        // order set here is the column order downstream.
                        iBIComponent.AnalyseFldList = ES_BIAnalyseFldBLL.GetList(new ES_BIAnalyseFldModel { CId = model.CId, Status = 1 }, iBIComponent.Table.FieldList).OrderBy(o => o.OrderNum).ToList();
                        iBIComponent.AnalyseFilter = ES_BIAnalyseFilterBLL.Get(new ES_BIAnalyseFilterModel { CId = model.CId });
                        iBIComponent.AnalyseDrillList = ES_BIAnalyseDrillBLL.GetList(new ES_BIAnalyseDrillModel { CId = model.CId });
                        // Drill field lists are filled only for Type 3 components. For other types
                        // each drill's DrillFldList is not filled here, and the drill-level logic
                        // in GetDrillFilter and GetPivotJSON works from whatever it holds.
                        if (iBIComponent.Type == 3)
                        {
                            // SyncDrill runs before the loops below. The loops only append to
                            // DrillFldList, so entry order follows the order of the Add calls and
                            // nothing here clears the list first.
                            ES_BIAnalyseDrillBLL.SyncDrill(iBIComponent);

                            // Type 1 (level) drills append Level1 to Level4 in order and skip ids
                            // that match no table field. So a drill with levels 1, 2 and 4 set
                            // gives a three-entry list whose index 2 is the Level4 field.
                            // GetDrillFilter indexes this list by the user's current level, so a
                            // skipped level shifts every later level down by one.
                            foreach (ES_BIAnalyseDrillModel drill in iBIComponent.AnalyseDrillList.Where(o => o.Type == 1))
                            {
                                ES_BITableFieldModel curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.Level1TableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.Level2TableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.Level3TableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.Level4TableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                            }

                            // Type 2 (code) drills append the code field first and its display
                            // field second. When the code field exists, DrillFldList[0] is the
                            // code column, and GetDrillFilter resets the drilled field to that
                            // entry.
                            foreach (ES_BIAnalyseDrillModel drill in iBIComponent.AnalyseDrillList.Where(o => o.Type == 2))
                            {
                                ES_BITableFieldModel curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.CodeTableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.CodeShowTableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                            }

                            // Type 3 (tree) drills append the key, parent key and display fields
                            // in that order. GenSQLTxt and GetDrillFilter read KeyParentTableFldId
                            // from the drill itself rather than from this list, so here the order
                            // matters only for DrillFldList[0].
                            foreach (ES_BIAnalyseDrillModel drill in iBIComponent.AnalyseDrillList.Where(o => o.Type == 3))
                            {
                                ES_BITableFieldModel curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.KeyTableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.KeyParentTableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                                curField = iBIComponent.Table.FieldList.FirstOrDefault(o => o.TableFldId == drill.KeyShowTableFldId);
                                if (curField != null)
                                {
                                    drill.DrillFldList.Add(curField);
                                }
                            }
                        }

                        // The session user's cached drill path for this component is attached.
                        // GenSQLTxt uses it to find a date drill, and GetPivotJSON uses it to
                        // compute the next level for each clickable cell. This needs
                        // ES_SesLogBLL.GetBySesId to return a user, because UserId is read
                        // straight away.
                        ES_SesLogModel user = ES_SesLogBLL.GetBySesId();
                        iBIComponent.UserDrillData = GetCacheDrillData(user.UserId, iBIComponent.CId);
                    }
                }

                // Components whose StaticButtonClick is 3 load their jump list whether or not a
                // table is bound. This is the same value that makes Update rewrite the jumps.
                if (iBIComponent.StaticButtonClick == 3)
                {
                    iBIComponent.JumpList = ES_BIComponentJumpBLL.GetList(new ES_BIComponentJumpModel { CId = iBIComponent.CId });
                }

                // The stored path is copied into a Remote* property for pictures (StaticType 2)
                // and for picture buttons (StaticType 4 with button type 2). The two cases exclude
                // each other, so at most one Remote* property is filled.
                if (iBIComponent.StaticType == 2)
                {
                    iBIComponent.RemoteStaticPic = iBIComponent.StaticPic;
                }
                else if (iBIComponent.StaticType == 4 && iBIComponent.StaticButtonType == 2)
                {
                    iBIComponent.RemoteStaticButtonPic = iBIComponent.StaticButtonPic;
                }
            }

            return iBIComponent;
        }

        /// <summary>
        /// 获取ES_BIComponent的GETLIST方法
        /// </summary>
        /// <returns></returns>
        public static List<ES_BIComponentModel> GetList(ES_BIComponentModel model, bool bindBITable = false)
        {
            // Each listed component gets the same picture and jump handling as Get. The table and
            // the active fields are bound only when bindBITable is true, and even then the filter,
            // drills and user drill data are not loaded, so list entries carry less than a
            // component loaded with Get.
            List<ES_BIComponentModel> iesBIModel = ES_BIComponentDAL.GetList(model, ES_ApplicationBLL.GetDBName());
            if (iesBIModel != null)
            {
                foreach (ES_BIComponentModel modelBI in iesBIModel)
                {
                    if (modelBI.StaticType == 2)
                    {
                        modelBI.RemoteStaticPic = modelBI.StaticPic;
                    }
                    else if (modelBI.StaticType == 4 && modelBI.StaticButtonType == 2)
                    {
                        modelBI.RemoteStaticButtonPic = modelBI.StaticButtonPic;
                    }

                    // Table binding, when asked for, searches the full table list again for every
                    // component, with the same in-memory match as Get.
                    if (bindBITable)
                    {
                        if (modelBI.TableId > 0)
                        {
                            modelBI.Table = ES_BITableBLL.GetList().FirstOrDefault(o => o.TableId == modelBI.TableId);
                            if (modelBI.Table != null)
                            {
                                modelBI.AnalyseFldList = ES_BIAnalyseFldBLL.GetList(new ES_BIAnalyseFldModel { CId = modelBI.CId, Status = 1 }, modelBI.Table.FieldList).OrderBy(o => o.OrderNum).ToList();
                            }
                        }
                    }

                    if (modelBI.StaticButtonClick == 3)
                    {
                        modelBI.JumpList = ES_BIComponentJumpBLL.GetList(new ES_BIComponentJumpModel { CId = modelBI.CId });
                    }
                }
            }

            return iesBIModel;
        }

        /// <summary>
        /// 获取DataTable
        /// </summary>
        /// <returns></returns>
        public static DataTable GetTable(ES_BIComponentModel model, ES_SesLogModel user, ref string errMsg)
        {
            // A component without stored SQL returns null, not an empty table, so callers must
            // null-check. errMsg is written only on the DAL path.
            if (!string.IsNullOrWhiteSpace(model.SQLTxt))
            {
                // System variables in the saved SQL are replaced for the given user just before
                // execution. The stored SQLTxt therefore stays the same for all users, and each
                // caller gets its own user-specific text.
                string execSQLTxt = ES_BITableBLL.ProcSystemVar(model.SQLTxt, user);

                // The result table is named from the title and CId joined by an underscore, e.g.
                // title Sales and CId 12 give Sales_12.
                return ES_BIComponentDAL.GetTable(model.Title + "_" + model.CId.ToString(), execSQLTxt, ES_ApplicationBLL.GetDBName(), user, ref errMsg);
            }

            return null;
        }

        /// <summary>
        /// 快速计算类型
        /// </summary>
        private static Dictionary<int, string> FastCalModeDict = new Dictionary<int, string>()
        {
            {1,LangHelper.GetString("R65467", "") },
            {2,LangHelper.GetString("R65468", "")},
            {3,LangHelper.GetString("R65469", "")},
            {4,LangHelper.GetString("R65470", "")},
            {5,LangHelper.GetString("R65471", "")},
            {6,LangHelper.GetString("R65472", "")},
            {7,LangHelper.GetString("R65473", "")},
            {8,LangHelper.GetString("R65474", "")},
            {9,LangHelper.GetString("R65475", "")},
            {10,LangHelper.GetString("R65476", "")}
        };

        /// <summary>
        /// 统计类型
        /// </summary>
        private static Dictionary<int, string> SumModeDict = new Dictionary<int, string>()
        {
            {1,LangHelper.GetString("R65039", "") },
            {2,LangHelper.GetString("R65040", "") },
            {3,LangHelper.GetString("R65041", "") },
            {4,LangHelper.GetString("R65042", "") },
            {5,LangHelper.GetString("R65043", "") },
            {6,LangHelper.GetString("R65044", "") },
            {7,LangHelper.GetString("R65045", "") },
            {8,LangHelper.GetString("R65046", "") }
        };

        /// <summary>
        /// SQL字符串值转义
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubles every single quote so the value can sit inside a quoted SQL literal, e.g.
            // it's becomes it''s. Null stays null, and string concatenation then turns it into
            // nothing between the quotes. Only the contents of quoted literals go through this;
            // identifiers and operators are added elsewhere.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 判断是否为比较运算符
        /// </summary>
        private static bool IsCompareOperator(string op)
        {
            // Accepts only these seven operators. The argument is trimmed before the check, so '
            // >= ' passes, and null returns false. GetDynamicFilter checks request-supplied
            // operators with this before it puts them into the SQL text.
            string[] ops = { "<", "<=", ">", ">=", "=", "<>", "!=" };
            return op != null && ops.Contains(op.Trim());
        }

        /// <summary>
        /// 获取统计类型后缀
        /// </summary>
        public static string GetFastCalModeName(ES_BIAnalyseFldModel afld)
        {
            // A mode missing from FastCalModeDict, such as 0, gives an empty suffix. A known mode
            // gives an underscore plus its localized label. The result becomes part of column
            // aliases and display names, so GenSQLTxt must build it the same way in both of its
            // passes for the names to match.
            if (!ES_BIComponentBLL.FastCalModeDict.ContainsKey(afld.FastCalMode))
            {
                return "";
            }

            return "_" + ES_BIComponentBLL.FastCalModeDict[afld.FastCalMode];
        }

        /// <summary>
        /// 获取统计类型后缀
        /// </summary>
        public static string GetSumModeName(ES_BIAnalyseFldModel afld)
        {
            // The display name prefers the analysis field's Rename and falls back to the table
            // field name. The parentheses are always added, so an unknown SumMode gives e.g.
            // Amount() with nothing inside.
            string fldName = afld.Rename;
            fldName = string.IsNullOrWhiteSpace(fldName) ? ES_BITableBLL.GetFldName(afld.BITableField) : fldName;

            string rllt = fldName + "(" + (ES_BIComponentBLL.SumModeDict.ContainsKey(afld.SumMode) ? ES_BIComponentBLL.SumModeDict[afld.SumMode] : "") + ")";
            return rllt;
        }

        /// <summary>
        /// 获取统计类型后缀
        /// </summary>
        public static string GetSumModeName(ES_BITableFieldModel tfld)
        {
            // Unlike the analysis-field overload, this one adds the parentheses only for a known
            // SumMode. An unknown mode gives the bare name with no brackets.
            string fldName = tfld.Rename;
            fldName = string.IsNullOrWhiteSpace(fldName) ? ES_BITableBLL.GetFldName(tfld) : fldName;

            string rllt = fldName + (ES_BIComponentBLL.SumModeDict.ContainsKey(tfld.SumMode) ? ("(" + ES_BIComponentBLL.SumModeDict[tfld.SumMode] + ")") : "");
            return rllt;
        }

        /// <summary>
        /// 获取统计类型后缀
        /// </summary>
        public static string GetSumModeName(string asFieldName, int sumMode)
        {
            // Builds the alias of an aggregate column: the field alias, an underscore and the mode
            // label. An unknown mode still leaves the trailing underscore. GenSQLTxt uses this
            // both for the inner select item and for every later ORDER BY, rank, share or outer
            // reference, so all of them refer to one identical alias.
            return asFieldName + "_" + (ES_BIComponentBLL.SumModeDict.ContainsKey(sumMode) ? ES_BIComponentBLL.SumModeDict[sumMode] : "");
        }

        /// <summary>
        /// 获取日期分组类型Sql语句
        /// </summary>
        public static string GetDataGroupTypeClause(string fldName, int dateGroupType, ref string suffix)
        {
            // The dialect comes from the global DBMSType. SQL Server uses Convert with styles 120
            // and 20. PostgreSQL uses to_char with a quarter built through a function named
            // fCONCAT. Every other type falls into the last branch, which uses the same patterns
            // with CONCAT. Each branch also writes the suffix that callers add to the alias.
            if (DBFactory.DBMSType == DBMSTypes.SQLServer)
            {
                // DAY and any group type without its own branch both give the ten-character date,
                // so the inner else and the outer else produce the same text.
                if (dateGroupType != (int)RAZOR_DateGroupType.DAY)
                {
                    if (dateGroupType == (int)RAZOR_DateGroupType.MONTH)
                    {
                        // Style 120 prints yyyy-mm-dd hh:mi:ss, and varchar(7) keeps the first
                        // seven characters, so 2024-03-15 10:20:00 groups as 2024-03. The suffix
                        // returned through ref is added to the field alias by GenSQLTxt, so the
                        // grouped column gets a name of its own.
                        fldName = "Convert(varchar(7), " + fldName + ", 120) ";
                        suffix = "_年月";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.QUARTER)
                    {
                        // The quarter key is the four-digit year, a dash and the DATEPART quarter
                        // digit, e.g. 2024-08-01 gives 2024-3. char(1) is wide enough because the
                        // quarter is always 1 to 4.
                        fldName = "(Convert(varchar(4),YEAR(" + fldName + "))" + " + '-' + Convert(char(1),DATEPART(Q, " + fldName + "))) ";
                        suffix = "_年季度";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.YEAR)
                    {
                        fldName = "Convert(varchar(4), " + fldName + ", 120) ";
                        suffix = "_年";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.HOUR)
                    {
                        // Style 20 has the same yyyy-mm-dd hh:mi:ss layout. Lengths 13, 16 and 19
                        // cut it after the hour, minute and second, e.g. 2024-03-15 10 for HOUR.
                        fldName = "Convert(varchar(13), " + fldName + ", 20) ";
                        suffix = "_年月日时";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.MINUTE)
                    {
                        fldName = "Convert(varchar(16), " + fldName + ", 20) ";
                        suffix = "_年月日时分";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.SECOND)
                    {
                        fldName = "Convert(varchar(19), " + fldName + ", 20) ";
                        suffix = "_年月日时分秒";
                    }
                    else
                    {
                        fldName = "Convert(varchar(10), " + fldName + ", 120) ";
                        suffix = "_年月日";

                    }
                }
                else
                {
                    fldName = "Convert(varchar(10), " + fldName + ", 120) ";
                    suffix = "_年月日";
                }
            }
            else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
            {
                if (dateGroupType != (int)RAZOR_DateGroupType.DAY)
                {
                    if (dateGroupType == (int)RAZOR_DateGroupType.MONTH)
                    {
                        // to_char with yyyy-MM gives the same 2024-03 key as the SQL Server
                        // branch, so drill and linkage values compare the same way in every
                        // dialect.
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM" + "') ";
                        suffix = "_年月";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.QUARTER)
                    {
                        // The year, a dash and to_char's q digit are joined through fCONCAT here,
                        // giving the same 2024-3 shape as SQL Server.
                        fldName = "(fCONCAT(to_char(" + fldName + ",'" + "yyyy" + "'), '-', to_char(" + fldName + ",'q'))) ";
                        suffix = "_年季度";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.YEAR)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy" + "') ";
                        suffix = "_年";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.HOUR)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24" + "') ";
                        suffix = "_年月日时";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.MINUTE)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24:mi" + "') ";
                        suffix = "_年月日时分";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.SECOND)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24:mi:ss" + "') ";
                        suffix = "_年月日时分秒";
                    }
                    else
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd" + "') ";
                        suffix = "_年月日";
                    }
                }
                else
                {
                    fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd" + "') ";
                    suffix = "_年月日";
                }
            }
            else
            {
                // Every DBMS type other than SQL Server and PostgreSQL uses these to_char
                // patterns, with plain CONCAT for the quarter.
                if (dateGroupType != (int)RAZOR_DateGroupType.DAY)
                {
                    if (dateGroupType == (int)RAZOR_DateGroupType.MONTH)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM" + "') ";
                        suffix = "_年月";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.QUARTER)
                    {
                        fldName = "(CONCAT(to_char(" + fldName + ",'" + "yyyy" + "'), '-', to_char(" + fldName + ",'q'))) ";
                        suffix = "_年季度";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.YEAR)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy" + "') ";
                        suffix = "_年";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.HOUR)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24" + "') ";
                        suffix = "_年月日时";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.MINUTE)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24:mi" + "') ";
                        suffix = "_年月日时分";
                    }
                    else if (dateGroupType == (int)RAZOR_DateGroupType.SECOND)
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd HH24:mi:ss" + "') ";
                        suffix = "_年月日时分秒";
                    }
                    else
                    {
                        fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd" + "') ";
                        suffix = "_年月日";
                    }
                }
                else
                {
                    fldName = "to_char(" + fldName + ",'" + "yyyy-MM-dd" + "') ";
                    suffix = "_年月日";
                }
            }

            // The wrapped expression ends in a space, so callers can add AS and an alias straight
            // after it.
            return fldName;
        }

        /// <summary>
        /// 获取日期分组类型Sql语句
        /// </summary>
        public static string GetDataGroupTypeClause(string fldName, int dateGroupType)
        {
            // Overload for callers that need only the expression; the suffix is thrown away.
            string suffix = "";

            return GetDataGroupTypeClause(fldName, dateGroupType, ref suffix);
        }

        /// <summary>
        /// 获取日期分组类型名称
        /// </summary>
        public static string GetDateGroupTypeName(ES_BIAnalyseFldModel afld)
        {
            // A null field gives an empty name instead of throwing.
            if (afld == null)
            {
                return "";
            }

            // The base name is Rename, or the table field name when Rename is blank.
            string rllt = afld.Rename;
            if (string.IsNullOrWhiteSpace(rllt))
            {
                rllt = ES_BITableBLL.GetFldName(afld.BITableField);
            }

            // This column reference is returned only when DateGroupType matches no case, e.g. 0.
            // Otherwise the switch returns the base name plus the same suffix
            // GetDataGroupTypeClause gives. GenSQLTxt relies on that match to refer to the grouped
            // inner column in its outer query and in the date join, when this base name equals the
            // alias used there.
            string fld = " t." + ES_BITableBLL.GetFldName(afld.BITableField);

            switch (afld.DateGroupType)
            {
                case (int)RAZOR_DateGroupType.DAY:
                    fld = rllt + "_年月日";
                    break;
                case (int)RAZOR_DateGroupType.MONTH:
                    fld = rllt + "_年月";
                    break;
                case (int)RAZOR_DateGroupType.QUARTER:
                    fld = rllt + "_年季度";
                    break;
                case (int)RAZOR_DateGroupType.YEAR:
                    fld = rllt + "_年";
                    break;
                case (int)RAZOR_DateGroupType.HOUR:
                    fld = rllt + "_年月日时";
                    break;
                case (int)RAZOR_DateGroupType.MINUTE:
                    fld = rllt + "_年月日时分";
                    break;
                case (int)RAZOR_DateGroupType.SECOND:
                    fld = rllt + "_年月日时分秒";
                    break;
            }

            return fld;
        }

        /// <summary>
        /// 获取日期分组类型名称
        /// </summary>
        public static string GetDateGroupTypeRazorName(int dateGroupType)
        {
            // Gives a bracketed localized label for pivot headers. SECOND and unknown types return
            // an empty string, so grouping to the second adds no label. GetDrillFilter and
            // GetLinkageFilter look for these same bracketed labels inside TFName to decide how to
            // format a date.
            switch (dateGroupType)
            {
                case (int)RAZOR_DateGroupType.DAY:
                    return "(" + LangHelper.GetString("R65459", "") + ")";
                case (int)RAZOR_DateGroupType.MONTH:
                    return "(" + LangHelper.GetString("R65406", "") + ")";
                case (int)RAZOR_DateGroupType.QUARTER:
                    return "(" + LangHelper.GetString("R65460", "") + ")";
                case (int)RAZOR_DateGroupType.YEAR:
                    return "(" + LangHelper.GetString("R65417", "") + ")";
                case (int)RAZOR_DateGroupType.HOUR:
                    return "(" + LangHelper.GetString("R65461", "") + ")";
                case (int)RAZOR_DateGroupType.MINUTE:
                    return "(" + LangHelper.GetString("R65462", "") + ")";
            }

            return "";
        }

        /// <summary>
        /// 获取统计类型名称
        /// </summary>
        public static string GetSumModeRazorName(ES_BIAnalyseFldModel fld)
        {
            // COUNT shows the counted field's name, or a localized fallback when no table field is
            // set, plus any fast-calculation suffix. Other known modes show their mode label plus
            // the suffix. Unknown modes show only the suffix, in parentheses when it is not empty,
            // e.g. (_label).
            if (fld.SumMode == (int)RAZOR_SumMode.COUNT)
            {
                return "(" + (fld.BITableField != null ? ES_BITableBLL.GetFldName(fld.BITableField) : LangHelper.GetString("R65465")) + GetFastCalModeName(fld) + ")";
            }
            else if (SumModeDict.ContainsKey(fld.SumMode))
            {
                return "(" + SumModeDict[fld.SumMode] + GetFastCalModeName(fld) + ")";
            }
            else
            {
                // The suffix already starts with an underscore, so the bracketed text begins with
                // one.
                string fastCalSuffix = GetFastCalModeName(fld);
                if (!string.IsNullOrEmpty(fastCalSuffix))
                {
                    fastCalSuffix = "(" + fastCalSuffix + ")";
                }
                return fastCalSuffix;
            }
        }

        /// <summary>
        /// 生成查询SQL语句
        /// </summary>
        public static string GenSQLTxt(ES_BIComponentModel component)
        {
            // With no analysis fields there is no query, and an empty string comes back. The
            // filter methods store that as SQLTxt, and GetTable then treats it as nothing to run
            // and returns null.
            if (component.AnalyseFldList == null || component.AnalyseFldList.Count == 0)
            {
                return "";
            }

            // 生成的SQL语句
            string sqlTxt = "";

            // 排序部分
            string orderBySQL = "";

            // 组合部分
            string groupBySQL = "";

            // 组合字段
            List<string> groupFld = new List<string>();
            // groupFld collects output aliases, which the rank and share subqueries compare
            // against the inner result. chartGroupFld collects the source expressions that go into
            // GROUP BY and is handed to GenMedianSql. Both grow in field order, so an aggregate
            // only sees the grouping fields processed before it.
            List<string> chartGroupFld = new List<string>();

            // 表达式
            string condClause = "";

            // 数据源名称
            string fromClause = "(" + component.Table.DataView + ") As t ";

            // 规则表达式
            string filterClause = component.AnalyseFilter == null ? "" : (component.AnalyseFilter.RuleSpec);

            //参数化条件拼接条件
            if (component.DynamicFilter != null)
            {
                // Each dynamic rule is ANDed after the saved rule spec. RuleSpec goes in as SQL
                // text, so quoting its values is GetDynamicFilter's job.
                foreach (ES_BIAnalyseFilterModel dynamicFilter in component.DynamicFilter)
                {
                    if (!string.IsNullOrWhiteSpace(filterClause))
                    {
                        filterClause = filterClause + " AND " + dynamicFilter.RuleSpec + "  ";
                    }
                    else
                    {
                        filterClause = dynamicFilter.RuleSpec;
                    }
                }
            }

            //下钻条件拼接条件
            if (component.DrillFilter != null)
            {
                // Drill rules are ANDed the same way. When DrillFilter is set, the root-level
                // conditions in the else branch are not added, because the drill filter already
                // picks the level.
                foreach (ES_BIAnalyseFilterModel drillFilter in component.DrillFilter)
                {
                    if (!string.IsNullOrWhiteSpace(filterClause))
                    {
                        filterClause = filterClause + " AND " + drillFilter.RuleSpec + "  ";
                    }
                    else
                    {
                        filterClause = drillFilter.RuleSpec;
                    }
                }
            }
            else
            {
                // With no drill filter, drillable fields start at their top level. Code drills
                // keep only codes whose length equals the first CodeRange entry. Tree drills keep
                // only rows whose parent key is null, 0 or empty.
                foreach (ES_BIAnalyseFldModel fld in component.AnalyseFldList)
                {
                    string srcFldName = " t." + ES_BITableBLL.GetFldName(fld.BITableField).AddSquareBrackets();
                    if (fld.BIAnalyseDrill != null)
                    {
                        if (fld.BIAnalyseDrill.Type == 2)
                        {//代码分级
                            // Only the first entry of the comma list is used, e.g. CodeRange 2,4,6
                            // gives Len(code)=2, so only two-character codes show at the top
                            // level.
                            int cnt = fld.BIAnalyseDrill.CodeRange.ToIntArray(',')[0];
                            // PostgreSQL and PostgreSQL15 spell the length function Length; every
                            // other type uses Len.
                            if ((DBFactory.DBMSType == DBMSTypes.PostgreSQL) || (DBFactory.DBMSType == DBMSTypes.PostgreSQL15))
                            {
                                if (!string.IsNullOrWhiteSpace(filterClause))
                                {
                                    filterClause = filterClause + " AND Length(" + srcFldName + ")=" + cnt.ToString();
                                }
                                else
                                {
                                    filterClause = " Length(" + srcFldName + ")=" + cnt.ToString();
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(filterClause))
                                {
                                    filterClause = filterClause + " AND Len(" + srcFldName + ")=" + cnt.ToString();
                                }
                                else
                                {
                                    filterClause = " Len(" + srcFldName + ")=" + cnt.ToString();
                                }
                            }
                        }
                        else if (fld.BIAnalyseDrill.Type == 3)
                        {//层次树
                            // The parent key field is looked up in the table's field list, not in
                            // DrillFldList. If it cannot be found, no root filter is added and
                            // rows of every level show.
                            ES_BITableFieldModel curField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == fld.BIAnalyseDrill.KeyParentTableFldId);
                            if (curField != null)
                            {
                                srcFldName = " t." + ES_BITableBLL.GetFldName(curField).AddSquareBrackets();
                                if (!string.IsNullOrWhiteSpace(filterClause))
                                {
                                    filterClause = filterClause + " AND (" + srcFldName + " IS NULL OR " + srcFldName + "=0  OR " + srcFldName + "='')";
                                }
                                else
                                {
                                    filterClause = " (" + srcFldName + " IS NULL OR " + srcFldName + "=0  OR " + srcFldName + "='')";
                                }
                            }
                        }
                    }
                }
            }

            //联动条件拼接条件
            if (component.LinkageFilter != null)
            {
                // Linkage rules with a blank RuleSpec are skipped, unlike dynamic and drill rules,
                // which are appended as they are.
                foreach (ES_BIAnalyseFilterModel linkageFilter in component.LinkageFilter)
                {
                    if (!string.IsNullOrWhiteSpace(linkageFilter.RuleSpec))
                    {
                        if (!string.IsNullOrWhiteSpace(filterClause))
                        {
                            filterClause = filterClause + " AND " + linkageFilter.RuleSpec + "  ";
                        }
                        else
                        {
                            filterClause = linkageFilter.RuleSpec;
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(filterClause))
            {
                // WHERE is added once, after every source has been ANDed, so each piece above must
                // be a bare predicate. Further down the whole clause may be relabelled HAVING.
                filterClause = " WHERE " + filterClause + " ";
            }

            //使用日期分组
            Dictionary<int, string> dbFastCalSql = new Dictionary<int, string>();

            //日期分组数据
            ES_BIAnalyseFldModel dftField = component.AnalyseFldList.FirstOrDefault(o => o.Status == 1 && o.Axis == (int)RAZOR_Axis.BEHAVE && o.DateGroupType > 0 && o.BITableField != null && o.BITableField.DataField != null && o.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime);

            //参数化条件拼接条件
            string drillDateVal = null;
            // dftField drives the period comparisons. It is the first active row-axis DateTime
            // field that has a group type. When there is none, a drill the user is inside whose
            // first level is a date field supplies a made-up driver: AFId 0, so it never equals a
            // real field's AFId, with the group type of the field tied to that drill. This reads
            // AnalyseDrillList.Count, so the drill list must be loaded, as Get does.
            if (dftField == null && component.AnalyseDrillList.Count > 0 && component.UserDrillData != null && component.UserDrillData.Count > 0)
            {
                ES_BIAnalyseDrillModel curDrill = component.AnalyseDrillList.FirstOrDefault(l => l.DrillFldList.Count > 0 && l.DrillFldList[0].DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime);
                if (curDrill != null)
                {
                    ES_BIAnalyseUserDrillDataModel curData = component.UserDrillData.FirstOrDefault(t => t.DrillId == curDrill.DrillId);
                    if (curData != null)
                    {
                        dftField =
                            new ES_BIAnalyseFldModel
                            {
                                AFId = 0,
                                BITableField = curDrill.DrillFldList[0],
                                DateGroupType = component.AnalyseFldList.Where(t => t.DrillId == curDrill.DrillId).Select(t => t.DateGroupType).FirstOrDefault()
                            };
                        // Only the first parameter of the cached step is kept. It later replaces
                        // the outer date reference in the join, so every row is compared against
                        // that single drilled date key.
                        drillDateVal = curData.DrillParams[0].TFValue;
                    }
                }
            }

            // dbFastCal gathers the non-date grouping columns during the loop. Each
            // period-comparison join is built from what has gathered by the time its value field
            // is reached. Grouping fields ordered before a value field take part in its join, and
            // later ones do not.
            FastCalModel dbFastCal = new FastCalModel();

            // A positive count means the combined filter names an aggregate. The query then groups
            // first and applies the whole filter as HAVING instead of WHERE.
            int tableSumModeCnt = ES_BITableBLL.CondHasSumMode(filterClause.ToUpper(), 0);

            // Table fields with an OrderType set add their ordering to every chart, and their
            // grouping to every chart except LIST. They come first in ORDER BY, ahead of the
            // analysis fields' orders. OrderType 1 sorts ascending and any other positive value
            // descending. The table is read again here through ES_BITableBLL.Get rather than taken
            // from component.Table.
            List<ES_BITableFieldModel> criteriaFlds = ES_BITableBLL.Get(new ES_BITableModel { TableId = component.TableId }).FieldList;
            foreach (ES_BITableFieldModel criteriaFld in criteriaFlds.Where(o => o.OrderType > 0))
            {
                string srcFldName = " t." + ES_BITableBLL.GetFldName(criteriaFld).AddSquareBrackets();
                if (component.ChartType != (int)RAZOR_ChartType.LIST)
                {
                    groupBySQL = groupBySQL + srcFldName + ",";
                }

                orderBySQL = orderBySQL + srcFldName + (criteriaFld.OrderType == 1 ? " ASC," : " DESC,");
            }

            // LIST charts select raw row-axis columns with no aggregation, in OrderNum order.
            // Grouping is added only when the filter needs HAVING, and then every selected column
            // is grouped, so the statement stays valid.
            if (component.ChartType == (int)RAZOR_ChartType.LIST)
            {
                foreach (ES_BIAnalyseFldModel analyseFld in component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.BEHAVE).OrderBy(o => o.OrderNum))
                {
                    string fldAsName = ES_BIAnalyseFldBLL.GetFldName(analyseFld);

                    string srcFldName = " t." + ES_BITableBLL.GetFldName(analyseFld.BITableField).AddSquareBrackets();
                    if (analyseFld.DateGroupType > 0 && analyseFld.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime)
                    {
                        // Date columns are wrapped before they get an alias, so the list shows
                        // e.g. 2024-03 instead of the full timestamp. In this branch the alias
                        // gets no group suffix.
                        srcFldName = ES_BIComponentBLL.GetDataGroupTypeClause(srcFldName, analyseFld.DateGroupType);
                    }

                    // Fields without a table field add nothing to the select list, the order or
                    // the grouping.
                    if (analyseFld.BITableField != null)
                    {
                        condClause = condClause + srcFldName + " AS " + fldAsName.AddSquareBrackets() + ",";

                        if (analyseFld.OrderType == (int)RAZOR_OrderType.ASC || analyseFld.OrderType == (int)RAZOR_OrderType.DESC)
                        {
                            orderBySQL = orderBySQL + srcFldName + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                        }

                        if (tableSumModeCnt > 0)
                        {
                            //条件中存在统计-快速计算
                            groupBySQL = groupBySQL + srcFldName + ",";
                            chartGroupFld.Add(srcFldName);
                        }
                    }
                }
            }
            else
            {
                // PIVOT and GANTT use every analysis field in stored order. Other charts use only
                // row (BEHAVE) and value (CFLD) fields sorted by OrderNum, and that is the order
                // of the output columns.
                List<ES_BIAnalyseFldModel> behaveFlds = component.AnalyseFldList;
                if (component.ChartType != (int)RAZOR_ChartType.PIVOT && component.ChartType != (int)RAZOR_ChartType.GANTT)
                {
                    behaveFlds = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.BEHAVE || o.Axis == (int)RAZOR_Axis.CFLD).OrderBy(o => o.OrderNum).ToList();

                }
                foreach (ES_BIAnalyseFldModel analyseFld in behaveFlds)
                {
                    string fldAsName = ES_BIAnalyseFldBLL.GetFldName(analyseFld);

                    string srcFldName = " t." + ES_BITableBLL.GetFldName(analyseFld.BITableField).AddSquareBrackets();
                    // finalFldName is the expression used in GROUP BY and ORDER BY. srcFldName
                    // becomes the select item, alias included. groupFldName is the alias the outer
                    // pass and the date joins refer to.
                    String finalFldName = srcFldName;
                    String groupFldName = fldAsName;

                    // Example on SQL Server with MONTH, for a field aliased OrderDate:
                    // finalFldName becomes Convert(varchar(7), t.OrderDate, 120), groupFldName
                    // becomes OrderDate_年月, and the select item carries that alias, so aggregates
                    // are computed per month.
                    if (analyseFld.DateGroupType > 0 && analyseFld.BITableField != null && analyseFld.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime)
                    {
                        string suffix = "";
                        finalFldName = ES_BIComponentBLL.GetDataGroupTypeClause(srcFldName, analyseFld.DateGroupType, ref suffix);
                        groupFldName = fldAsName + suffix;
                        srcFldName = finalFldName + " AS " + groupFldName.AddSquareBrackets();

                        // The alias, not the expression, is recorded here. Rank and share
                        // subqueries run against the inner result, where only aliases exist.
                        groupFld.Add(groupFldName.Trim().AddSquareBrackets());

                        if (analyseFld.OrderType == (int)RAZOR_OrderType.ASC || analyseFld.OrderType == (int)RAZOR_OrderType.DESC)
                        {
                            orderBySQL = orderBySQL + finalFldName + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                        }
                    }
                    else
                    {

                        if (analyseFld.OrderType == (int)RAZOR_OrderType.ASC || analyseFld.OrderType == (int)RAZOR_OrderType.DESC)
                        {
                            // Non-value fields order by their source expression. Value (CFLD)
                            // fields order by the aggregate's alias, since the aggregate
                            // expression is only built further down.
                            if (analyseFld.Axis != (int)RAZOR_Axis.CFLD)
                            {
                                orderBySQL = orderBySQL + srcFldName + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                            }
                            else
                            {
                                string fldName = "";
                                // Every aggregate except COUNT is ordered by the alias
                                // GetSumModeName builds, which matches the alias given to the
                                // aggregate below. COUNT and unknown modes use the bare alias,
                                // which again matches their select items.
                                switch (analyseFld.SumMode)
                                {
                                    case (int)RAZOR_SumMode.SUM:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.SUM);
                                        break;
                                    case (int)RAZOR_SumMode.AVG:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.AVG);
                                        break;
                                    case (int)RAZOR_SumMode.MAX:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MAX);
                                        break;
                                    case (int)RAZOR_SumMode.MIN:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MIN);
                                        break;
                                    case (int)RAZOR_SumMode.MEDIAN:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MEDIAN);
                                        break;
                                    case (int)RAZOR_SumMode.VAR:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.VAR);
                                        break;
                                    case (int)RAZOR_SumMode.STDEV:
                                        fldName = ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.STDEV);
                                        break;
                                    case (int)RAZOR_SumMode.COUNT:
                                        fldName = fldAsName;
                                        break;
                                    default:
                                        fldName = fldAsName;
                                        break;
                                }


                                orderBySQL = orderBySQL + fldName.AddSquareBrackets() + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                            }
                        }

                        // Grouping columns are the non-value fields, or for GANTT the fields with
                        // no aggregation. They are recorded in groupFld with the t. prefix removed
                        // and then given their alias.
                        if ((component.ChartType == (int)RAZOR_ChartType.GANTT && analyseFld.SumMode == (int)RAZOR_SumMode.NONE) || (component.ChartType != (int)RAZOR_ChartType.GANTT && analyseFld.Axis != (int)RAZOR_Axis.CFLD))
                        {
                            groupFld.Add(srcFldName.Replace("t.", "").Trim());
                            srcFldName = srcFldName + " AS " + fldAsName.AddSquareBrackets();
                        }
                    }

                    if ((component.ChartType == (int)RAZOR_ChartType.GANTT && analyseFld.SumMode == (int)RAZOR_SumMode.NONE) || (component.ChartType != (int)RAZOR_ChartType.GANTT && analyseFld.Axis != (int)RAZOR_Axis.CFLD))
                    {
                        if (component.ChartType == (int)RAZOR_ChartType.GANTT || analyseFld.BITableField != null)
                        {
                            // If the identical item is already in the select list, for instance
                            // the same field placed twice, the alias gets _1, _2 and so on up to
                            // _99, so no two columns share a name. With bracket quoting, a second
                            // Region AS [Region] becomes Region AS [Region_1].
                            if (condClause.Contains(srcFldName))
                            {
                                for (int i = 1; i < 100; i++)
                                {
                                    if (!condClause.Contains(srcFldName.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i.ToString() + SqlHelper.RightSquareBrackets(DBFactory.DBMSType)))
                                    {
                                        srcFldName = srcFldName.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i.ToString() + SqlHelper.RightSquareBrackets(DBFactory.DBMSType);
                                        break;
                                    }
                                }
                            }

                            condClause = condClause + srcFldName + ",";
                            // GROUP BY gets the expression, not the alias, because SQL Server does
                            // not accept select-list aliases there.
                            groupBySQL = groupBySQL + finalFldName + ",";

                            chartGroupFld.Add(finalFldName);

                            //日期分组-参数化条件-快速计算
                            if (dftField != null && dftField.AFId != analyseFld.AFId)
                            {
                                dbFastCal.Fields = dbFastCal.Fields + srcFldName.Replace("t.", "") + ",";
                                dbFastCal.Groupbys = dbFastCal.Groupbys + finalFldName.Replace("t.", "") + ",";
                                dbFastCal.Joins = dbFastCal.Joins + " AND t." + groupFldName.Replace("t.", "").AddSquareBrackets() + "=d{0}." + srcFldName.CutString(" AS ").Replace(" AS ", "").Trim(SqlHelper.LeftSquareBrackets(DBFactory.DBMSType)).Trim(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)).Replace("t.", "").AddSquareBrackets();
                            }
                        }
                    }

                    // Only value fields with an aggregation give aggregate columns. A value field
                    // without a table field is accepted only for COUNT, which can count rows.
                    if (analyseFld.Axis == (int)RAZOR_Axis.CFLD && analyseFld.SumMode > (int)RAZOR_SumMode.NONE)
                    {
                        if (analyseFld.BITableField != null || analyseFld.SumMode == (int)RAZOR_SumMode.COUNT)
                        {
                            string statMode = "";
                            string scalClause = "";
                            // Period-comparison modes with no date driver have nothing to compare
                            // against, so they emit NULL under the usual aggregate alias. The
                            // outer column layout stays the same.
                            if (dftField == null && analyseFld.FastCalMode > 0 && analyseFld.FastCalMode < (int)RAZOR_FastCalMode.GRP_MAX)
                            {
                                scalClause = "NULL AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, analyseFld.SumMode).AddSquareBrackets();
                            }
                            else
                            {
                                switch (analyseFld.SumMode)
                                {
                                    case (int)RAZOR_SumMode.SUM:
                                        scalClause = "SUM(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.SUM).AddSquareBrackets();
                                        statMode = "SUM";
                                        break;
                                    case (int)RAZOR_SumMode.AVG:
                                        scalClause = "AVG(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.AVG).AddSquareBrackets();
                                        statMode = "AVG";
                                        break;
                                    case (int)RAZOR_SumMode.MAX:
                                        scalClause = "MAX(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MAX).AddSquareBrackets();
                                        statMode = "MAX";
                                        break;
                                    case (int)RAZOR_SumMode.MIN:
                                        scalClause = "MIN(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MIN).AddSquareBrackets();
                                        statMode = "MIN";
                                        break;
                                    case (int)RAZOR_SumMode.MEDIAN:
                                        // Median is not a single aggregate call. GenMedianSql gets
                                        // the grouping expressions collected so far, the column
                                        // and the FROM clause and builds the expression. statMode
                                        // stays empty for this case.
                                        scalClause = ES_BITableBLL.GenMedianSql(chartGroupFld, srcFldName, fromClause) + " AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.MEDIAN).AddSquareBrackets();
                                        break;
                                    case (int)RAZOR_SumMode.VAR:
                                        scalClause = "VAR(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.VAR).AddSquareBrackets();
                                        // SQL Server names sample variance VAR. Every other
                                        // dialect here gets VAR_SAMP, and STDEV likewise becomes
                                        // STDDEV_SAMP.
                                        if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                        {
                                            scalClause = "VAR_SAMP(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.VAR).AddSquareBrackets();
                                        }
                                        statMode = "VAR";
                                        break;
                                    case (int)RAZOR_SumMode.STDEV:
                                        scalClause = "STDEV(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.STDEV).AddSquareBrackets();
                                        if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                        {
                                            scalClause = "STDDEV_SAMP(" + srcFldName + ") AS " + ES_BIComponentBLL.GetSumModeName(fldAsName, (int)RAZOR_SumMode.STDEV).AddSquareBrackets();
                                        }

                                        statMode = "STDEV";
                                        break;
                                    case (int)RAZOR_SumMode.COUNT:
                                        // The special TableFldId SystemVariable.All counts rows
                                        // with COUNT(*). A real field counts its distinct values.
                                        // COUNT uses the bare field alias, so it needs no mode
                                        // suffix, matching the COUNT case of the ORDER BY switch
                                        // above.
                                        scalClause = "COUNT(" + (analyseFld.TableFldId == (int)SystemVariable.All ? "*" : "distinct " + srcFldName) + ") AS " + fldAsName.AddSquareBrackets();
                                        statMode = "COUNT";
                                        break;
                                    default:
                                        scalClause = srcFldName + " AS " + fldAsName.AddSquareBrackets();
                                        statMode = "";
                                        break;
                                }
                            }
                            // The same duplicate-alias numbering as for grouping columns, applied
                            // to the whole aggregate item.
                            if (condClause.Contains(scalClause))
                            {
                                for (int i = 1; i < 100; i++)
                                {
                                    if (!condClause.Contains(scalClause.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i.ToString() + SqlHelper.RightSquareBrackets(DBFactory.DBMSType)))
                                    {
                                        scalClause = scalClause.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i.ToString() + SqlHelper.RightSquareBrackets(DBFactory.DBMSType);
                                        break;
                                    }
                                }
                            }
                            condClause = condClause + scalClause + ",";
                            // A value field without a fast calculation is done once its aggregate
                            // is in the select list.
                            if (analyseFld.FastCalMode <= 0)
                            {
                                continue;
                            }
                            //快速计算
                            if (analyseFld.FastCalMode > 0 && analyseFld.FastCalMode < (int)RAZOR_FastCalMode.GRP_MAX && dftField != null)
                            {
                                // Period comparisons (modes below GRP_MAX) need a date driver
                                // whose field is really DateTime. The driver made from a drill
                                // meets this through its first drill field. Without a driver no
                                // join is built, and only the NULL column above remains.
                                if (dftField.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime)
                                {
                                    //日期类型
                                    string sqlRazor = " left join \r\n                                                      (SELECT {0} {1} as FastDate, {2}(d.{3}) as FastCal \r\n                                                         FROM ({4}) as d group by {5} {1}) as d{6} \r\n                                                   on t.{7} = d{6}.FastDate {8}";

                                    // Placeholders in the join: {0} other grouping columns, {1}
                                    // shifted date key, {2} aggregate name, {3} value column, {4}
                                    // data view, {5} grouping list, {6} AFId, which names the
                                    // derived table d{AFId}, {7} outer date alias, {8} extra join
                                    // conditions. COUNT rewrites the aggregate argument in the
                                    // text, so the comparison counts the same way as the select
                                    // item: all rows, or distinct values.
                                    if (analyseFld.SumMode == (int)RAZOR_SumMode.COUNT)
                                    {
                                        if (analyseFld.TableFldId == (int)SystemVariable.All)
                                        {
                                            sqlRazor = sqlRazor.Replace("d.{3}", "*{3}");
                                        }
                                        else
                                        {
                                            sqlRazor = sqlRazor.Replace("d.{3}", "distinct " + "{3}".AddSquareBrackets());
                                        }
                                    }

                                    // When the driver came from a drill, the outer side of the
                                    // join becomes the drilled date as a quoted literal instead of
                                    // the outer row's date column, so every row joins the same
                                    // comparison period.
                                    if (drillDateVal != null)
                                    {
                                        sqlRazor = sqlRazor.Replace("t.{7}", "'" + EscapeSqlValue(drillDateVal) + "'");
                                    }

                                    string rpDate = "";
                                    // The shifted key is computed inside the subquery over the
                                    // data view, from the driver's raw data-field name quoted for
                                    // the DBMS, not from the outer alias.
                                    string fldType = SqlHelper.AddSquareBrackets(dftField.BITableField.DataField.FldName, DBFactory.DBMSType);

                                    // CUR_SUM and CUR_AVG move each source date forward one year.
                                    // Source rows of 2023-03 then get the key 2024-03 and join the
                                    // outer 2024-03 row, which therefore receives the same period
                                    // of the year before.
                                    if ((analyseFld.FastCalMode == (int)RAZOR_FastCalMode.CUR_SUM || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.CUR_AVG))
                                    {
                                        // MSSQLLike2012 pairs dateadd with to_char patterns. Each
                                        // group type formats the shifted date in the same layout
                                        // the grouping used, so the keys compare as equal strings.
                                        if (DBFactory.DBMSType == DBMSTypes.MSSQLLike2012)
                                        {
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(to_char(dateadd(year, 1, d." + fldType + "), 'yyyy') + '-' + to_char(dateadd(year, 1, d." + fldType + "), 'q'))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy-MM-dd')"; }

                                        }
                                        else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                        {
                                            // PostgreSQL adds a one-year interval and formats with
                                            // the patterns GetDataGroupTypeClause uses for that
                                            // dialect.
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(fCONCAT(to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy'), '-', to_char(d." + fldType + " + '1 year'::INTERVAL, 'q')))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd')"; }
                                        }
                                        else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL15)
                                        {
                                            // PostgreSQL15 is the same as PostgreSQL except that
                                            // the quarter key is built with CONCAT.
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(CONCAT(to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy'), '-', to_char(d." + fldType + " + '1 year'::INTERVAL, 'q')))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy-MM-dd')"; }
                                        }
                                        else
                                        {
                                            // The last branch is SQL Server style. For QUARTER it
                                            // adds one to YEAR and keeps DATEPART, e.g. 2023-08-10
                                            // gives 2024-3.
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "convert(varchar(16), dateadd(year, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "convert(varchar(13), dateadd(year, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "convert(varchar(4), dateadd(year, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(Convert(varchar(4),(YEAR( d." + fldType + ") +1)) + '-' + Convert(varchar(1),DATEPART(Q, d." + fldType + ")))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "convert(varchar(7), dateadd(year, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "convert(varchar(10), dateadd(year, 1, d." + fldType + "), 20)"; }
                                        }
                                    }
                                    else if ((analyseFld.FastCalMode == (int)RAZOR_FastCalMode.NEXT_SUM || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.NEXT_AVG))
                                    {
                                        // NEXT_SUM and NEXT_AVG move by one unit of the grouping
                                        // period instead of a year, and QUARTER moves by three
                                        // months. A source row of 2024-02 gets the key 2024-03, so
                                        // the outer 2024-03 row receives the previous period's
                                        // value.
                                        if (DBFactory.DBMSType == DBMSTypes.MSSQLLike2012)
                                        {
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(dateadd(minute, 1, d." + fldType + "), 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(dateadd(hour, 1, d." + fldType + "), 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(dateadd(year, 1, d." + fldType + "), 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(to_char(dateadd(quarter, 1, d." + fldType + "), 'yyyy') + '-' + to_char(dateadd(quarter, 1, d." + fldType + "), 'q'))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(dateadd(month, 1, d." + fldType + "), 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(dateadd(day, 1, d." + fldType + "), 'yyyy-MM-dd')"; }
                                        }
                                        else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                        {
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(d." + fldType + " + '1 minute'::INTERVAL, 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(d." + fldType + " + '1 hour'::INTERVAL, 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(fCONCAT(to_char(d." + fldType + " + '3 month'::INTERVAL, 'yyyy'), '-', to_char(d." + fldType + " + '3 month'::INTERVAL, 'q')))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(d." + fldType + " + '1 month'::INTERVAL, 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(d." + fldType + " + '1 day'::INTERVAL, 'yyyy-MM-dd')"; }
                                        }
                                        else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL15)
                                        {
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "to_char(d." + fldType + " + '1 minute'::INTERVAL, 'yyyy-MM-dd HH24:mi')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "to_char(d." + fldType + " + '1 hour'::INTERVAL, 'yyyy-MM-dd HH24')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "to_char(d." + fldType + " + '1 year'::INTERVAL, 'yyyy')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(CONCAT(to_char(d." + fldType + " + '3 month'::INTERVAL, 'yyyy'), '-', to_char(d." + fldType + " + '3 month'::INTERVAL, 'q')))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "to_char(d." + fldType + " + '1 month'::INTERVAL, 'yyyy-MM')"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "to_char(d." + fldType + " + '1 day'::INTERVAL, 'yyyy-MM-dd')"; }
                                        }
                                        else
                                        {
                                            // Example for MONTH: dateadd(month, 1, 2024-01-31)
                                            // gives 2024-02-29, which formats as 2024-02, so
                                            // month-end dates still land in the next month.
                                            if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MINUTE) { rpDate = "convert(varchar(16), dateadd(minute, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.HOUR) { rpDate = "convert(varchar(13), dateadd(hour, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.YEAR) { rpDate = "convert(varchar(4), dateadd(year, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.QUARTER) { rpDate = "(Convert(varchar(4),YEAR(dateadd(quarter, 1, d." + fldType + "))) + '-' + Convert(varchar(1), DATEPART(Q, dateadd(quarter, 1, d." + fldType + "))))"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.MONTH) { rpDate = "convert(varchar(7), dateadd(month, 1, d." + fldType + "), 20)"; }
                                            else if (dftField.DateGroupType == (int)RAZOR_DateGroupType.DAY) { rpDate = "convert(varchar(10), dateadd(day, 1, d." + fldType + "), 20)"; }
                                        }
                                    }
                                    // The finished join is stored under the field's AFId, with
                                    // Joins formatted by that AFId, so each comparison table
                                    // d{AFId} has its own name. A mode other than the CUR and NEXT
                                    // pairs leaves rpDate empty in the template.
                                    dbFastCalSql.Add(analyseFld.AFId, string.Format(sqlRazor, dbFastCal.Fields, rpDate, statMode, srcFldName.Replace("t.", ""), component.Table.DataView, dbFastCal.Groupbys, analyseFld.AFId, ES_BIComponentBLL.GetDateGroupTypeName(dftField).AddSquareBrackets(), string.Format(dbFastCal.Joins, analyseFld.AFId)));
                                }
                            }
                            else if (analyseFld.FastCalMode > 4 && analyseFld.FastCalMode < (int)RAZOR_FastCalMode.TOTAL_SUM)
                            {
                                //分组最大(小)
                                string scalCalName = analyseFld.SumMode == (int)RAZOR_SumMode.COUNT ? fldAsName : ES_BIComponentBLL.GetSumModeName(fldAsName, analyseFld.SumMode);


                                // Rank modes count distinct aggregate values in the inner result.
                                // For the MAX modes a row gets the number of distinct values at or
                                // below its own, so values 30, 20, 20, 10 give 3, 2, 2, 1. The MIN
                                // modes count values at or above, giving 1, 2, 2, 3. The column is
                                // named after the aggregate alias plus the mode suffix.
                                string scalCalField = scalCalName + ES_BIComponentBLL.GetFastCalModeName(analyseFld);
                                scalCalName = scalCalName.AddSquareBrackets();
                                scalCalField = scalCalField.AddSquareBrackets();


                                // {0} is filled in the outer pass with the complete inner SQL, so
                                // the subquery reads the same grouped rows the outer query wraps
                                // as t.
                                string scalCalSql = "(SELECT  COUNT(DISTINCT " + scalCalName + ")  FROM  ({0}) as dt WHERE ";

                                string groupClause = "";
                                List<string> lstGroupFlds = groupFld.ToList();
                                // Group-rank modes compare inside the parent group, so the last
                                // grouping alias, the innermost level, is dropped. With Region
                                // then City, cities are ranked within their own region by matching
                                // Region only. ALL_MAX and ALL_MIN use no group condition.
                                if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GRP_MAX || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GRP_MIN)
                                {
                                    if (lstGroupFlds.Count > 0)
                                    {
                                        lstGroupFlds.RemoveAt(lstGroupFlds.Count - 1);
                                    }
                                }

                                // Each remaining alias becomes X=t.X followed by AND. The trailing
                                // AND is closed by the comparison added in the switch.
                                groupClause = lstGroupFlds.Aggregate(groupClause, (current, t) => current + t + "=t." + t + " AND ");

                                switch (analyseFld.FastCalMode)
                                {
                                    case (int)RAZOR_FastCalMode.GRP_MAX:
                                        scalCalSql = scalCalSql + groupClause + scalCalName + " <= t." + scalCalName + ") AS " + scalCalField;
                                        break;
                                    case (int)RAZOR_FastCalMode.GRP_MIN:
                                        scalCalSql = scalCalSql + groupClause + scalCalName + " >= t." + scalCalName + ") AS " + scalCalField;
                                        break;
                                    case (int)RAZOR_FastCalMode.ALL_MAX:
                                        scalCalSql = scalCalSql + scalCalName + " <= t." + scalCalName + ") AS " + scalCalField;
                                        break;
                                    case (int)RAZOR_FastCalMode.ALL_MIN:
                                        scalCalSql = scalCalSql + scalCalName + " >= t." + scalCalName + ") AS " + scalCalField;
                                        break;
                                    default:
                                        break;
                                }

                                dbFastCalSql.Add(analyseFld.AFId, scalCalSql);
                            }
                            else if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GROUP_SUM || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.TOTAL_SUM)
                            {
                                //分组/总合计
                                string scalCalName = analyseFld.SumMode == (int)RAZOR_SumMode.COUNT ? fldAsName : ES_BIComponentBLL.GetSumModeName(fldAsName, analyseFld.SumMode);
                                // Share modes divide the row's aggregate by a total taken from the
                                // inner result. A zero total is replaced by 1, and the quotient is
                                // cast to decimal(10,2), e.g. 25 of a total of 200 gives 0.13.
                                string scalCalField = scalCalName + ES_BIComponentBLL.GetFastCalModeName(analyseFld);
                                scalCalName = scalCalName.AddSquareBrackets();
                                scalCalField = scalCalField.AddSquareBrackets();
                                string scalCalSql = "";

                                // The PostgreSQL types use COALESCE where SQL Server uses ISNULL.
                                // The + 0.0 forces decimal division, so integer aggregates are not
                                // divided as integers.
                                if (DBFactory.DBMSType == DBMSTypes.PostgreSQL15)
                                {
                                    scalCalSql = "CAST((COALESCE(t." + scalCalName + " + 0.0, 0))/(SELECT case when SUM(" + scalCalName + ")=0 then 1 else SUM(" + scalCalName + ") end FROM ({0}) as dt ";
                                }
                                else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                {
                                    scalCalSql = "CAST((COALESCE(t." + scalCalName + " + 0.0, 0))/(SELECT case when SUM(" + scalCalName + ")=0 then 1 else SUM(" + scalCalName + ") end FROM ({0}) as dt ";
                                }
                                else
                                {
                                    // TOP 1 here, and LIMIT 1 for PostgreSQL below, keep the total
                                    // subquery to one row, as a scalar subquery needs.
                                    scalCalSql = "CAST((ISNULL(t." + scalCalName + " + 0.0, 0))/(SELECT TOP 1 case when SUM(" + scalCalName + ")=0 then 1 else SUM(" + scalCalName + ") end FROM ({0}) as dt ";

                                }

                                // GROUP_SUM divides by the total of the parent group, matching
                                // every grouping alias except the innermost one. The trailing 1=1
                                // closes the AND chain even when no alias is left. TOTAL_SUM skips
                                // this and uses the grand total.
                                if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GROUP_SUM)
                                {
                                    //分组合计=Group By 
                                    string groupSumClause = "";

                                    List<string> lstGroupFlds = groupFld.ToList();
                                    if (lstGroupFlds.Count > 0)
                                    {
                                        lstGroupFlds.RemoveAt(lstGroupFlds.Count - 1);
                                    }

                                    groupSumClause = lstGroupFlds.Aggregate(groupSumClause, (current, t) => current + t + "=t." + t + " AND ");

                                    scalCalSql = scalCalSql + "where " + groupSumClause + " 1=1 ";
                                }

                                if (DBFactory.DBMSType == DBMSTypes.PostgreSQL15 || DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                {
                                    scalCalSql = scalCalSql + " limit 1 ";
                                }
                                // The closing parenthesis matches the one opened before SELECT.
                                // The result then gets the alias with the mode suffix.
                                scalCalSql = scalCalSql + " ) as decimal(10,2))  AS " + scalCalField;

                                dbFastCalSql.Add(analyseFld.AFId, scalCalSql);
                            }
                        }
                    }
                }
            }

            //Group By Clause
            if (!string.IsNullOrWhiteSpace(groupBySQL))
            {
                // The trailing comma left by the loops is trimmed once, here.
                groupBySQL = " GROUP BY " + groupBySQL.TrimEnd(',');
            }

            //Order By Clause
            if (!string.IsNullOrWhiteSpace(orderBySQL))
            {
                //甘特图-分组最大(小)排序调整
                if (component.ChartType == (int)RAZOR_ChartType.GANTT)
                {
                    // GANTT orders are reversed. DESC is first swapped for a marker, ASC becomes
                    // DESC, and the marker becomes ASC. Two direct replacements would leave every
                    // term in one direction.
                    orderBySQL = orderBySQL.Replace(" DESC,", " @#$%&*()(,");
                    orderBySQL = orderBySQL.Replace(" ASC,", " DESC,");
                    orderBySQL = orderBySQL.Replace(" @#$%&*()(,", " ASC,");
                }

                orderBySQL = " ORDER BY " + orderBySQL.TrimEnd(',');
            }

            // Normal shape: SELECT items from (view) As t WHERE … GROUP BY …
            sqlTxt = "SELECT " + condClause.TrimEnd(',') + " from " + fromClause + filterClause + groupBySQL;
            // When the filter names an aggregate, WHERE is relabelled HAVING and moved after GROUP
            // BY, e.g. WHERE SUM(x)>5 becomes HAVING SUM(x)>5. The whole filter moves, its
            // non-aggregate predicates included.
            if (tableSumModeCnt > 0)
            {
                string wherOrHaving = string.IsNullOrWhiteSpace(filterClause) ? "" : filterClause.Replace(" WHERE ", " HAVING ");
                sqlTxt = "SELECT " + condClause.TrimEnd(',') + " from " + fromClause + groupBySQL + wherOrHaving;
            }

            // Without fast calculations the query is complete once ORDER BY is added.
            if (dbFastCalSql.Count == 0)
            {

                sqlTxt = sqlTxt + orderBySQL;
            }
            else
            {
                #region 使用分组合计或分组/总合计
                // With fast calculations the grouped query becomes the inner table t. A second
                // pass over the fields rebuilds the select list and the order in terms of inner
                // aliases, and attaches the joins and subqueries stored in dbFastCalSql.
                condClause = "";
                orderBySQL = "";


                string clFastCal = "";

                IOrderedEnumerable<ES_BIAnalyseFldModel> behaveFlds = component.AnalyseFldList.OrderBy(o => o.OrderNum);
                // The outer pass keeps every field for PIVOT only. Every other chart, GANTT
                // included, is narrowed to BEHAVE and CFLD fields here.
                if (component.ChartType != (int)RAZOR_ChartType.PIVOT)
                {
                    behaveFlds = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.BEHAVE || o.Axis == (int)RAZOR_Axis.CFLD).OrderBy(o => o.OrderNum);
                }
                foreach (ES_BIAnalyseFldModel analyseFld in behaveFlds)
                {
                    string fldAsName = ES_BIAnalyseFldBLL.GetFldName(analyseFld);

                    // Date-grouped fields are referred to by the suffixed name from
                    // GetDateGroupTypeName, all others by their plain alias.
                    string srcFldName = analyseFld.DateGroupType > 0 && analyseFld.BITableField != null && analyseFld.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime ?
                                        ES_BIComponentBLL.GetDateGroupTypeName(analyseFld) : fldAsName;

                    // Non-value fields are passed through from the inner result, and each keeps
                    // its own order setting.
                    if (analyseFld.Axis != (int)RAZOR_Axis.CFLD && analyseFld.BITableField != null)
                    {
                        // Names not already written as a quoted t. reference get the prefix and
                        // quoting.
                        if (!srcFldName.Trim().StartsWith("t." + String.Concat(SqlHelper.LeftSquareBrackets(DBFactory.DBMSType))))
                        {
                            srcFldName = " t." + srcFldName.Trim().AddSquareBrackets();
                        }

                        condClause = condClause + srcFldName + ",";
                        if (analyseFld.OrderType == (int)RAZOR_OrderType.ASC || analyseFld.OrderType == (int)RAZOR_OrderType.DESC)
                        {
                            orderBySQL = orderBySQL + srcFldName + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                        }
                    }

                    // Value fields with an entry in dbFastCalSql get their computed column. Others
                    // fall back to their inner aggregate alias.
                    if (analyseFld.Axis == (int)RAZOR_Axis.CFLD && analyseFld.SumMode >= (int)RAZOR_SumMode.NONE)
                    {
                        if (analyseFld.BITableField != null || analyseFld.SumMode == (int)RAZOR_SumMode.COUNT)
                        {
                            if (dbFastCalSql.ContainsKey(analyseFld.AFId))
                            {
                                // Period comparisons read FastCal from the joined table d{AFId},
                                // under the same aggregate alias the inner pass gave.
                                if (analyseFld.FastCalMode > 0 && analyseFld.FastCalMode < (int)RAZOR_FastCalMode.GRP_MAX)
                                {
                                    fldAsName = analyseFld.SumMode == (int)RAZOR_SumMode.COUNT ? fldAsName : ES_BIComponentBLL.GetSumModeName(fldAsName, analyseFld.SumMode);

                                    // The AVG modes give relative change, (current minus
                                    // comparison) divided by comparison, with a null or zero
                                    // comparison replaced by 1; current 120 against 100 gives
                                    // 0.20. The SUM modes show the comparison value itself.
                                    if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.CUR_AVG || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.NEXT_AVG)
                                    {
                                        if (DBFactory.DBMSType == DBMSTypes.PostgreSQL15)
                                        {
                                            condClause = condClause + "CAST((COALESCE(t." + fldAsName.AddSquareBrackets() + " + 0.0, 0)- d" + analyseFld.AFId + ".FastCal)/COALESCE(nullif(COALESCE(d" + analyseFld.AFId + ".FastCal, 0),0), 1) as decimal(10,2))  AS " + (fldAsName + ES_BIComponentBLL.GetFastCalModeName(analyseFld)).AddSquareBrackets() + ",";
                                        }
                                        else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                        {
                                            condClause = condClause + "CAST((COALESCE(t." + fldAsName.AddSquareBrackets() + " + 0.0, 0)- d" + analyseFld.AFId + ".FastCal)/COALESCE(nullif(COALESCE(d" + analyseFld.AFId + ".FastCal, 0),0), 1) as decimal(10,2))  AS " + (fldAsName + ES_BIComponentBLL.GetFastCalModeName(analyseFld)).AddSquareBrackets() + ",";
                                        }
                                        else
                                        {
                                            condClause = condClause + "CAST((ISNULL(t." + fldAsName.AddSquareBrackets() + " + 0.0, 0)- d" + analyseFld.AFId + ".FastCal)/isnull(nullif(isnull(d" + analyseFld.AFId + ".FastCal, 0),0), 1) as decimal(10,2))  AS " + (fldAsName + ES_BIComponentBLL.GetFastCalModeName(analyseFld)).AddSquareBrackets() + ",";
                                        }
                                    }
                                    else
                                    {
                                        // For the SUM modes the column is the comparison value
                                        // alone, named with the aggregate alias plus the mode
                                        // suffix.
                                        condClause = condClause + "d" + analyseFld.AFId + ".FastCal AS " + (fldAsName + ES_BIComponentBLL.GetFastCalModeName(analyseFld)).AddSquareBrackets() + ",";
                                    }

                                    // The join text goes after the inner query, so the d{AFId}
                                    // tables exist for the select items above.
                                    clFastCal = clFastCal + dbFastCalSql[analyseFld.AFId];
                                }
                                else if (analyseFld.FastCalMode > 4 || analyseFld.FastCalMode < 11)
                                {
                                    // Rank and share entries get their {0} replaced by the full
                                    // inner SQL, so the subquery repeats the inner query inside
                                    // each row's expression.
                                    condClause = condClause + string.Format(dbFastCalSql[analyseFld.AFId], sqlTxt) + ",";
                                    // Rank modes force their own order, ascending for the MAX
                                    // modes and descending for the MIN modes, over the field's
                                    // OrderType. This changes the field object passed in.
                                    if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GRP_MAX || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.ALL_MAX)
                                    {
                                        analyseFld.OrderType = (int)RAZOR_OrderType.ASC;
                                    }
                                    if (analyseFld.FastCalMode == (int)RAZOR_FastCalMode.GRP_MIN || analyseFld.FastCalMode == (int)RAZOR_FastCalMode.ALL_MIN)
                                    {
                                        analyseFld.OrderType = (int)RAZOR_OrderType.DESC;
                                    }
                                    if (analyseFld.OrderType == (int)RAZOR_OrderType.ASC || analyseFld.OrderType == (int)RAZOR_OrderType.DESC)
                                    {
                                        // The order term is the text after the last ' AS ' in the
                                        // stored SQL, which is the alias with the mode suffix.
                                        int startIndex = dbFastCalSql[analyseFld.AFId].LastIndexOf(" AS ") + 4;
                                        orderBySQL = orderBySQL + dbFastCalSql[analyseFld.AFId].Substring(startIndex, dbFastCalSql[analyseFld.AFId].Length - startIndex) + (analyseFld.OrderType == (int)RAZOR_OrderType.ASC ? " ASC," : " DESC,");
                                    }
                                }
                            }
                            else
                            {
                                //使用字段名(错误情况下执行)
                                condClause = condClause + (analyseFld.SumMode == (int)RAZOR_SumMode.COUNT || analyseFld.SumMode == (int)RAZOR_SumMode.NONE ? fldAsName : ES_BIComponentBLL.GetSumModeName(fldAsName, analyseFld.SumMode)).AddSquareBrackets() + ",";
                            }
                        }
                    }

                }
                // The outer select list has no trailing comma to trim except the last one added in
                // the loop.
                condClause = condClause.TrimEnd(',');
                // The outer ORDER BY replaces the inner one, and GANTT gets the same direction
                // swap as before.
                if (!string.IsNullOrWhiteSpace(orderBySQL))
                {
                    //甘特图-分组最大(小)排序调整
                    if (component.ChartType == (int)RAZOR_ChartType.GANTT)
                    {
                        orderBySQL = orderBySQL.Replace(" DESC,", " @#$%&*()(,");
                        orderBySQL = orderBySQL.Replace(" ASC,", " DESC,");
                        orderBySQL = orderBySQL.Replace(" @#$%&*()(,", " ASC,");
                    }

                    orderBySQL = " ORDER BY " + orderBySQL.TrimEnd(',');
                }
                // Final shape: select … from (inner) As t, then the joins, then ORDER BY. Ordering
                // is applied only at the outer level.
                sqlTxt = "select " + condClause + " from (" + sqlTxt + ") As t " + clFastCal + orderBySQL;
                #endregion
            }
            return sqlTxt;
        }

        #region 获取查询筛选条件

        /// <summary>
        /// 获取动态条件SQL
        /// </summary>
        public static void GetDynamicFilter(ES_BIComponentModel component, string dynamicWhere)
        {
            // The request carries a JSON array of filter values, each tied to the filter
            // component, by CId, that produced it. Null or empty input leaves DynamicFilter and
            // SQLTxt unchanged.
            List<FilterWhere> dynamic = dynamicWhere?.ToJsonObj<List<FilterWhere>>();
            if (dynamic != null && dynamic.Count > 0)
            {
                // A new list replaces any earlier dynamic filters, so filters from a previous call
                // are not carried over.
                component.DynamicFilter = new List<ES_BIAnalyseFilterModel>();

                // Blank values and values containing the literal text 请选择 are skipped before any
                // component is loaded.
                foreach (FilterWhere dc in dynamic.Where(o => !string.IsNullOrWhiteSpace(o.Value) && !o.Value.Contains("请选择")))
                {
                    // Each filter component is loaded in full through Get. Its filter applies only
                    // when the table it filters is this component's table.
                    ES_BIComponentModel curComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = dc.CId });
                    if (curComponent != null && curComponent.FilterTableId == component.TableId)
                    {
                        // The last id in FilterTableFldIds is the column the filter compares. Only
                        // the multi-field case below reads every id.
                        string tableFldId = curComponent.FilterTableFldIds.Split(',').Last();
                        if (!string.IsNullOrWhiteSpace(tableFldId) && component.Table != null)
                        {

                            // The column is looked up in this component's table, so
                            // component.Table must be loaded.
                            ES_BITableFieldModel curField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == ConvertHelper.ToInt32(tableFldId));
                            if (curField != null)
                            {
                                string fldName = ES_BITableBLL.GetFldName(curField);
                                if (!string.IsNullOrWhiteSpace(fldName) && !string.IsNullOrWhiteSpace(dc.Value))
                                {
                                    fldName = fldName.AddSquareBrackets();
                                    string filterClause = "";
                                    string filterCond = "";

                                    // FilterType picks how dc.Value is parsed. A malformed value
                                    // skips just this filter through continue, and the other
                                    // filters still apply.
                                    switch (curComponent.FilterType)
                                    {
                                        case (int)RAZOR_DateFilterType.YEAR:
                                            // The year must parse as an integer, and the parsed
                                            // number, not the raw text, goes into the SQL.
                                            if (!int.TryParse(dc.Value.Trim(), out int yearVal))
                                            {
                                                continue;
                                            }
                                            filterCond = fldName + "=" + dc.Value;
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                filterClause = "to_char(" + fldName + ", 'yyyy')=" + yearVal.ToString();
                                            }
                                            else
                                            {
                                                filterClause = "YEAR(" + fldName + ")=" + yearVal.ToString();
                                            }
                                            break;
                                        case (int)RAZOR_DateFilterType.MONTH:
                                            // Month values come as year,month, e.g. 2024,3 gives
                                            // YEAR(col)=2024 AND MONTH(col)=3 on SQL Server. Both
                                            // parts must parse as integers.
                                            string[] dateList = dc.Value.Split(',');
                                            if (dateList.Length < 2 || !int.TryParse(dateList[0].Trim(), out int monthYearVal) || !int.TryParse(dateList[1].Trim(), out int monthVal))
                                            {
                                                continue;
                                            }
                                            filterCond = fldName + "=" + dateList[0] + "-" + dateList[1];
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                filterClause = "to_char(" + fldName + ", 'yyyy')=" + monthYearVal.ToString() + " AND MONTH(" + fldName + ")=" + monthVal.ToString();
                                            }
                                            else
                                            {
                                                filterClause = "YEAR(" + fldName + ")=" + monthYearVal.ToString() + " AND MONTH(" + fldName + ")=" + monthVal.ToString();
                                            }
                                            break;
                                        case (int)RAZOR_DateFilterType.QUARTER:
                                            string[] valList = dc.Value.Split(',');
                                            // Quarter values come as year,quarter, e.g. 2024,2.
                                            // Outside SQL Server the quarter is compared with
                                            // to_char's q digit.
                                            if (valList.Length < 2 || !int.TryParse(valList[0].Trim(), out int quarterYearVal) || !int.TryParse(valList[1].Trim(), out int quarterVal))
                                            {
                                                continue;
                                            }
                                            filterCond = fldName + "=" + valList[0] + "-" + valList[1];
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                filterClause = "to_char(" + fldName + ", 'yyyy')=" + quarterYearVal.ToString() + " AND to_char(" + fldName + ",'q')=" + quarterVal.ToString();
                                            }
                                            else
                                            {
                                                filterClause = "YEAR(" + fldName + ")=" + quarterYearVal.ToString() + " AND DATEPART(q, " + fldName + ")=" + quarterVal.ToString();
                                            }

                                            break;
                                        case (int)RAZOR_DateFilterType.DATE_RANGE:
                                            // A date range is start,end, both inclusive. Each
                                            // bound is quote-escaped and compared as a string
                                            // literal, e.g. 2024-01-01,2024-01-31.
                                            string[] valueList = dc.Value.Split(',');
                                            if (string.IsNullOrWhiteSpace(valueList[0]) || string.IsNullOrWhiteSpace(valueList[1]))
                                            {
                                                continue;
                                            }
                                            filterCond = string.Format("'{0}' <= {1} <= '{2}'", valueList[0], fldName, valueList[1]);
                                            filterClause = "'" + EscapeSqlValue(valueList[0]) + "'<=" + fldName + " AND " + fldName + "<='" + EscapeSqlValue(valueList[1]) + "'";
                                            break;
                                        case (int)RAZOR_DateFilterType.MONTH_RANGE:
                                            // A month range has four parts: start year, start
                                            // month, end year, end month. Months are left-padded
                                            // to two digits, so 2024,3,2024,11 compares the
                                            // formatted yyyy-MM key between '2024-03' and
                                            // '2024-11'. On SQL Server, CONVERT style 23 cut to
                                            // seven characters gives the same key.
                                            string[] valueRangeList = dc.Value.Split(',');
                                            filterCond = string.Format("'{0}' <= {1} <= '{2}'", valueRangeList[0] + "-" + valueRangeList[1].PadLeft(2, '0'), fldName, valueRangeList[2] + "-" + valueRangeList[3].PadLeft(2, '0'));
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                filterClause = string.Format("'{0}' <= to_char({1}, 'yyyy-MM') AND to_char({1}, 'yyyy-MM') <= '{2}'", EscapeSqlValue(valueRangeList[0] + "-" + valueRangeList[1].PadLeft(2, '0')), fldName, EscapeSqlValue(valueRangeList[2] + "-" + valueRangeList[3].PadLeft(2, '0')));
                                            }
                                            else
                                            {
                                                filterClause = string.Format("'{0}' <= CONVERT(varchar(7), {1}, 23) AND CONVERT(varchar(7), {1}, 23) <= '{2}'", EscapeSqlValue(valueRangeList[0] + "-" + valueRangeList[1].PadLeft(2, '0')), fldName, EscapeSqlValue(valueRangeList[2] + "-" + valueRangeList[3].PadLeft(2, '0')));
                                            }
                                            break;
                                        case (int)RAZOR_DateFilterType.SINGLE_FLD:
                                        case (int)RAZOR_DateFilterType.MULT_FLD:

                                            // Single and multi-field selections compare several
                                            // columns at once. dc.Value holds one bracketed group
                                            // per chosen item, e.g. [East,Shanghai][West,Chengdu].
                                            // Each group becomes an AND of equalities, and the
                                            // groups are ORed.
                                            List<string> orFlds = new List<string>();

                                            // The columns come from the filter component's own
                                            // table and field ids, in the order listed there,
                                            // which must match the order of the values in each
                                            // group.
                                            ES_BITableModel curTable = ES_BITableBLL.Get(new ES_BITableModel { TableId = curComponent.FilterTableId });
                                            int[] tableFldIds = ConvertHelper.ToInt32Array(curComponent.FilterTableFldIds, ',');
                                            for (int i = 0; i < tableFldIds.Length; i++)
                                            {
                                                int fldId = tableFldIds[i];
                                                ES_BITableFieldModel login = curTable.FieldList.FirstOrDefault(o => o.TableFldId == fldId);
                                                if (login != null)
                                                {
                                                    orFlds.Add(ES_BITableBLL.GetFldName(login));
                                                };
                                            }

                                            // The non-greedy pattern matches each bracketed group
                                            // on its own. Values are split on commas, so a value
                                            // that contains a comma is split as well.
                                            var list = new Regex("\\[.*?\\]");
                                            foreach (var m in list.Matches(dc.Value))
                                            {
                                                string[] vals = m.ToString().TrimStart('[').TrimEnd(']').Split(',');
                                                string tempCond = "";
                                                // A group whose value count differs from the number
                                                // of resolved columns is ignored, so values never
                                                // pair with the wrong column.
                                                if (vals.Count() == orFlds.Count)
                                                {
                                                    for (int i = 0; i < vals.Count(); i++)
                                                    {
                                                        if (string.IsNullOrWhiteSpace(tempCond))
                                                        {
                                                            tempCond = string.Format("{0}='{1}'", orFlds[i].AddSquareBrackets(), EscapeSqlValue(vals[i]));
                                                        }
                                                        else
                                                        {
                                                            tempCond += string.Format(" AND {0}='{1}'", orFlds[i].AddSquareBrackets(), EscapeSqlValue(vals[i]));
                                                        }
                                                    }

                                                    if (string.IsNullOrWhiteSpace(filterCond))
                                                    {
                                                        // The readable text swaps AND for a localized
                                                        // connector. The SQL keeps AND, and the groups are
                                                        // ORed within one pair of parentheses per group.
                                                        filterCond = "(" + tempCond.Replace("AND", LangHelper.GetString("R65578", "")) + ")";
                                                        filterClause = "(" + tempCond + ")";
                                                    }
                                                    else
                                                    {
                                                        filterCond = filterCond + " " + LangHelper.GetString("R65579", "") + " (" + tempCond.Replace("AND", LangHelper.GetString("R65578", "")) + ")";
                                                        filterClause = filterClause + " OR (" + tempCond + ")";
                                                    }
                                                }
                                            }

                                            break;
                                        case (int)RAZOR_DateFilterType.YEAR_MONTH_RANGE:
                                            {
                                                string[] valueRangeList1 = dc.Value.Split(',');
                                                // Four parts: left value, left operator, right
                                                // operator, right value. So 2024-01, <=, <, 2024-06
                                                // gives '2024-01' <= col AND col < '2024-06'. A half
                                                // is left out when its value is blank or its
                                                // operator is not one IsCompareOperator accepts.
                                                if (!string.IsNullOrWhiteSpace(valueRangeList1[0]) && !string.IsNullOrWhiteSpace(valueRangeList1[1]) && IsCompareOperator(valueRangeList1[1]))
                                                {
                                                    filterCond = string.Format("{0} {1} {2} ", valueRangeList1[0], valueRangeList1[1], fldName);
                                                    filterClause = string.Format("'{0}' {1} {2} ", EscapeSqlValue(valueRangeList1[0]), valueRangeList1[1].Trim(), fldName);
                                                }
                                                if (!string.IsNullOrWhiteSpace(valueRangeList1[2]) && !string.IsNullOrWhiteSpace(valueRangeList1[3]) && IsCompareOperator(valueRangeList1[2]))
                                                {
                                                    if (string.IsNullOrWhiteSpace(filterCond))
                                                    {
                                                        filterCond = string.Format("{0} {1} {2} ", fldName, valueRangeList1[2], valueRangeList1[3]);
                                                        filterClause = string.Format("{0} {1} '{2}' ", fldName, valueRangeList1[2].Trim(), EscapeSqlValue(valueRangeList1[3]));
                                                    }
                                                    else
                                                    {
                                                        filterCond += string.Format(" AND {0} {1} {2} ", fldName, valueRangeList1[2], valueRangeList1[3]);
                                                        filterClause += string.Format(" AND {0} {1} '{2}' ", fldName, valueRangeList1[2].Trim(), EscapeSqlValue(valueRangeList1[3]));
                                                    }
                                                }
                                                break;
                                            }
                                        default:
                                            // By default the value is a comma list. After
                                            // escaping, each comma becomes ',' so a,b,c becomes IN
                                            // ('a','b','c').
                                            if (string.IsNullOrWhiteSpace(dc.Value))
                                            {
                                                continue;
                                            }
                                            filterCond = fldName + " " + LangHelper.GetString("R65580", "") + " (" + dc.Value + ")";
                                            filterClause = fldName + " IN ('" + EscapeSqlValue(dc.Value).Replace(",", "','") + "')";
                                            break;
                                    }

                                    // Only filters that produced both readable text and SQL are
                                    // kept, along with the filter component's title for display.
                                    if (!string.IsNullOrWhiteSpace(filterCond) && !string.IsNullOrWhiteSpace(filterClause))
                                    {
                                        component.DynamicFilter.Add(new ES_BIAnalyseFilterModel { CId = dc.CId, Title = curComponent.Title, FilterCond = filterCond, RuleSpec = filterClause });
                                    }
                                }
                            }
                        }
                    }
                }

                // The SQL is rebuilt only if at least one filter was kept. GenSQLTxt then ANDs
                // every DynamicFilter rule spec.
                if (component.DynamicFilter.Count > 0)
                {
                    component.SQLTxt = ES_BIComponentBLL.GenSQLTxt(component);
                }
            }
        }

        #endregion

        #region 下钻快速统计

        /// <summary>
        /// 获取下钻快速统计SQL
        /// </summary>
        public static List<ES_BIAnalyseUserDrillDataModel> GetCacheDrillData(int userId, int cId)
        {
            // Drill state is kept in QZCache under DRILL_DATA_<userId>_<cId>, e.g. user 5 on
            // component 12 uses DRILL_DATA_5_12. A missing entry, or one of another type, comes
            // back null through the as cast.
            object cacheData = QZCache.Get("DRILL_DATA_" + userId.ToString() + "_" + cId.ToString());
            return cacheData as List<ES_BIAnalyseUserDrillDataModel>;
        }

        /// <summary>
        /// 获取下钻快速统计SQL
        /// </summary>
        public static void SetCacheDrillData(int userId, int cId, List<ES_BIAnalyseUserDrillDataModel> drillData)
        {
            // Same key format as the getter, so the list set here is the one GetCacheDrillData
            // returns.
            QZCache.Set("DRILL_DATA_" + userId.ToString() + "_" + cId.ToString(), drillData);
        }

        /// <summary>
        /// 获取下钻快速统计SQL
        /// </summary>
        public static void RemoveCacheDrillData(int userId, int cId)
        {
            // Clears the whole drill path of this user on this component.
            QZCache.Remove("DRILL_DATA_" + userId.ToString() + "_" + cId.ToString());
        }

        /// <summary>
        /// 跳转组件下钻层级
        /// </summary>
        public static void SkipDrillFilter(ES_BIComponentModel component, int skip)
        {
            // Going back up the drill path keeps the first skip steps. skip 1 on a three-step path
            // leaves only the first step, and skip 0 leaves an empty list. The trimmed list is
            // cached and also put on the component, so a following GenSQLTxt sees it.
            ES_SesLogModel user = ES_SesLogBLL.GetBySesId();
            List<ES_BIAnalyseUserDrillDataModel> curDrillData = GetCacheDrillData(user.UserId, component.CId);
            if (curDrillData != null)
            {
                curDrillData = curDrillData.Take(skip).ToList();
                SetCacheDrillData(user.UserId, component.CId, curDrillData);
            }

            component.UserDrillData = curDrillData;
        }

        /// <summary>
        /// 获取下钻SQL
        /// </summary>
        public static void GetDrillFilter(ES_BIComponentModel component, string drillWhere = "")
        {
            // Each call adds one drill step from the request JSON to the user's cached path, then
            // rebuilds DrillFilter and SQLTxt from the whole path, so the filter reflects every
            // step taken so far.
            ES_SesLogModel user = ES_SesLogBLL.GetBySesId();
            List<ES_BIAnalyseUserDrillDataModel> cacheList = GetCacheDrillData(user.UserId, component.CId);

            // A null or empty drillWhere adds no step, and the filter is rebuilt from the cached
            // path alone.
            ES_BIAnalyseUserDrillDataModel drill = drillWhere?.ToJsonObj<ES_BIAnalyseUserDrillDataModel>();
            if (cacheList == null)
            {
                cacheList = new List<ES_BIAnalyseUserDrillDataModel>();
                if (drill != null)
                {
                    cacheList.Add(drill);
                }
            }
            else
            {
                if (drill != null)
                {
                    // The first step for a given drill is set to level 1 whatever the client sent.
                    // Later steps for that drill keep the client's level.
                    int drillExistCnt = cacheList.Count(o => o.DrillId == drill.DrillId);
                    drill.Level = drillExistCnt == 0 ? 1 : drill.Level;
                    cacheList.Add(drill);
                }
            }

            // The path is cached even when empty, so the next call finds a list rather than null.
            SetCacheDrillData(user.UserId, component.CId, cacheList);
            if (cacheList != null && cacheList.Count > 0)
            {
                component.DrillFilter = new List<ES_BIAnalyseFilterModel>();
                List<string> filterClauseList = new List<string>();
                List<string> filterCondList = new List<string>();

                foreach (ES_BIAnalyseUserDrillDataModel filter in cacheList)
                {
                    // Entries with a DrillId below 1 carry no drill definition and are ignored.
                    if (filter.DrillId >= 1)
                    {
                        ES_BIAnalyseDrillModel curDrill = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == filter.DrillId);
                        // Level drills, anything other than code range or tree, filter on every
                        // parameter of every step. Each clicked value becomes column = 'value',
                        // and a predicate already in the list is not added twice.
                        if (curDrill.Type != (int)RAZOR_DrillType.CODE_RANGE && curDrill.Type != (int)RAZOR_DrillType.TREE)
                        {
                            foreach (ES_BIAnalyseUserDrillValueModel param in filter.DrillParams)
                            {
                                ES_BITableFieldModel curField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == param.TFid);
                                if (curField != null)
                                {
                                    string curFldName = "";
                                    string curAsName = "";
                                    // A parameter counts as a date when a DateTime analysis field
                                    // uses the same table field. The bracketed group label in
                                    // TFName, from GetDateGroupTypeRazorName, decides how the
                                    // column is formatted so that it equals the clicked value. The
                                    // MONTH label gives Convert(varchar(7), [col], 120) =
                                    // '2024-03' on SQL Server.
                                    ES_BIAnalyseFldModel dtField = component.AnalyseFldList.FirstOrDefault(o => o.TableFldId == param.TFid && o.DateGroupType >= 0 && o.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime);
                                    if (dtField != null)
                                    {
                                        if (param.TFName.Contains("(" + LangHelper.GetString("R65459", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd') ";
                                            }
                                            else
                                            {
                                                curFldName = "Convert(varchar(10), [" + dtField.BITableField.DataField.FldName + "], 120) ";
                                            }
                                            curAsName = LangHelper.GetString("R65459", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else if (param.TFName.Contains("(" + LangHelper.GetString("R65406", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM') ";
                                            }
                                            else
                                            {
                                                curFldName = "Convert(varchar(7), [" + dtField.BITableField.DataField.FldName + "], 120) ";
                                            }
                                            curAsName = LangHelper.GetString("R65406", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else if (param.TFName.Contains("(" + LangHelper.GetString("R65460", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType == DBMSTypes.SQLServer)
                                            {
                                                curFldName = "Convert(char(4),YEAR([" + dtField.BITableField.DataField.FldName + "])) + '-' + Convert(char(1),DATEPART(Q, " + dtField.BITableField.DataField.FldName + ")) ";
                                            }
                                            else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                            {
                                                curFldName = "fCONCAT(to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy'), '-', to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'q'))";
                                            }
                                            else
                                            {
                                                curFldName = "CONCAT(to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy'), '-', to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'q'))";
                                            }
                                            curAsName = LangHelper.GetString("R65460", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else if (param.TFName.Contains("(" + LangHelper.GetString("R65417", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy') ";
                                            }
                                            else
                                            {
                                                curFldName = "Year(" + dtField.BITableField.DataField.FldName + ") ";
                                            }
                                            curAsName = LangHelper.GetString("R65417", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else if (param.TFName.Contains("(" + LangHelper.GetString("R65461", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24') ";
                                            }
                                            else
                                            {
                                                curFldName = "Convert(varchar(13), [" + dtField.BITableField.DataField.FldName + "], 20) ";
                                            }
                                            curAsName = LangHelper.GetString("R65461", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else if (param.TFName.Contains("(" + LangHelper.GetString("R65462", "") + ")"))
                                        {
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24:mi') ";
                                            }
                                            else
                                            {
                                                curFldName = "Convert(varchar(16), [" + dtField.BITableField.DataField.FldName + "], 20) ";
                                            }
                                            curAsName = LangHelper.GetString("R65462", "") + "(" + dtField.BITableField.DataField.FldName + ")";
                                        }
                                        else
                                        {
                                            // A TFName with no known group label falls back to the
                                            // full timestamp down to the second.
                                            if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                            {
                                                curFldName = "to_char(" + dtField.BITableField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24:mi:ss') ";
                                            }
                                            else
                                            {
                                                curFldName = "Convert(varchar(19), [" + dtField.BITableField.DataField.FldName + "], 120) ";
                                            }
                                            curAsName = dtField.BITableField.DataField.FldName;
                                        }
                                    }
                                    else if (string.IsNullOrWhiteSpace(curFldName))
                                    {
                                        // Non-date parameters compare the raw data field name and
                                        // show the parameter's own name in the readable text.
                                        if (curField.DataField != null)
                                        {
                                            curFldName = curField.DataField.FldName;
                                            curAsName = param.TFName;
                                        }
                                    }

                                    // Both lists skip exact duplicates, so clicking the same value
                                    // again adds no second predicate.
                                    if (!string.IsNullOrWhiteSpace(curFldName))
                                    {
                                        if (!filterClauseList.Contains(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'"))
                                        {
                                            filterClauseList.Add(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'");
                                        }
                                        if (!filterCondList.Contains(curAsName + "=" + param.TFValue))
                                        {
                                            filterCondList.Add(curAsName + "=" + param.TFValue);
                                        }
                                    }
                                }
                            }
                        }
                        else if (curDrill.Type == (int)RAZOR_DrillType.CODE_RANGE)
                        {
                            // Code drills filter only on the latest step. The number of cached
                            // steps, across all drills, picks the CodeRange entry n, and rows must
                            // satisfy LEFT(code, length − n) = clicked value. With 2,4,6 and one
                            // cached step, n is 4, so a six-character code 110101 matches the
                            // clicked value 11.
                            int exitDrillLevel = cacheList.Count;
                            int[] codeRanges = curDrill.CodeRange.ToIntArray(',');
                            // The next entry must exist in CodeRange before it can be used as the
                            // cut length.
                            if (codeRanges.Length > exitDrillLevel)
                            {
                                int curRange = codeRanges[exitDrillLevel];
                                foreach (ES_BIAnalyseUserDrillValueModel param in cacheList.Last().DrillParams)
                                {
                                    ES_BITableFieldModel curField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == param.TFid);
                                    if (component.AnalyseFldList.FirstOrDefault(o => o.TableFldId == param.TFid && o.DrillId > 0) != null && curField != null)
                                    {
                                        string curFldName = "LEFT(" + ES_BITableBLL.GetFldName(curField, true) + ", len(" + ES_BITableBLL.GetFldName(curField, true) + ") - " + curRange.ToString() + ")";
                                        if (DBFactory.DBMSType == DBMSTypes.PostgreSQL || DBFactory.DBMSType == DBMSTypes.PostgreSQL15)
                                        {
                                            curFldName = "LEFT(" + ES_BITableBLL.GetFldName(curField, true) + ", length(" + ES_BITableBLL.GetFldName(curField, true) + ") - " + curRange.ToString() + ")";
                                        }
                                        string curAsName = LangHelper.GetString("R65581", "") + "(" + ES_BITableBLL.GetFldName(curField) + ", " + LangHelper.GetString("R65582", "") + "(" + ES_BITableBLL.GetFldName(curField) + ") - " + curRange.ToString() + ")";
                                        if (!filterClauseList.Contains(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'"))
                                        {
                                            filterClauseList.Add(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'");
                                        }
                                        if (!filterCondList.Contains(curAsName + "=" + param.TFValue))
                                        {
                                            filterCondList.Add(curAsName + "=" + param.TFValue);
                                        }
                                    }
                                }

                            }
                            else
                            {
                                // With no CodeRange entry for the next level, the predicate 1=-1
                                // makes the query return no rows, and a message in the readable
                                // text says which level is missing.
                                if (!filterClauseList.Contains("1=-1"))
                                {
                                    filterClauseList.Add("1=-1");
                                }
                                filterCondList.Add("当前组件的代码长度分级未设置第" + (exitDrillLevel + 1).ToString() + "级别长度，查找失效");
                            }
                        }
                        else if (curDrill.Type == (int)RAZOR_DrillType.TREE)
                        {
                            // Tree drills also use only the latest step. Rows whose parent key
                            // equals the clicked key are shown, so each step goes down one level.
                            // Only the first parameter whose field is a drilled analysis field is
                            // used.
                            foreach (ES_BIAnalyseUserDrillValueModel param in cacheList.Last().DrillParams)
                            {
                                ES_BITableFieldModel curField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == param.TFid);
                                if (component.AnalyseFldList.FirstOrDefault(o => o.TableFldId == param.TFid && o.DrillId > 0) != null && curField != null)
                                {
                                    // Without the parent key field the tree step adds nothing and
                                    // the loop ends.
                                    ES_BITableFieldModel parentField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == curDrill.KeyParentTableFldId);
                                    if (parentField == null)
                                    {
                                        break;
                                    }
                                    string curFldName = ES_BITableBLL.GetFldName(parentField);
                                    if (!filterClauseList.Contains(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'"))
                                    {
                                        filterClauseList.Add(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'");
                                    }
                                    if (!filterCondList.Contains(param.TFName + "=" + param.TFValue))
                                    {
                                        filterCondList.Add(param.TFName + "=" + param.TFValue);
                                    }

                                    break;
                                }
                            }

                        }
                    }
                }
                if (filterClauseList.Count > 0)
                {
                    // All predicates are ANDed into one rule and the readable texts joined with
                    // spaces. The whole path gives a single DrillFilter entry.
                    string clause = filterClauseList.Aggregate((a, b) => a + " AND " + b);
                    string cond = filterCondList.Aggregate((a, b) => a + "   " + b);

                    component.DrillFilter.Add(new ES_BIAnalyseFilterModel { CId = component.CId, Title = component.Title, FilterCond = cond, RuleSpec = clause });
                }

                // Each drilled field then moves to the column of the next level. For level drills
                // that is DrillFldList[Level] of the deepest step, so after a level-1 step the
                // field shows DrillFldList[1]. If the path is deeper than the list, the field
                // keeps its column. This changes AnalyseFldList, so GenSQLTxt selects the new
                // column.
                foreach (var drillId in cacheList.Select(o => o.DrillId).Distinct())
                {
                    if (drillId >= 1)
                    {
                        ES_BIAnalyseDrillModel curDrill = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == drillId);
                        if (curDrill.Type != (int)RAZOR_DrillType.CODE_RANGE && curDrill.Type != (int)RAZOR_DrillType.TREE)
                        {
                            ES_BIAnalyseUserDrillDataModel lastParams = cacheList.Where(o => o.DrillId == drillId).OrderByDescending(o => o.Level).FirstOrDefault();
                            if ((lastParams != null) && (lastParams.DrillParams.Count() > 0))
                            {
                                ES_BIAnalyseFldModel curFld = component.AnalyseFldList.FirstOrDefault(o => o.DrillId == drillId);
                                if ((curFld != null) && (curFld.DrillId > 0))
                                {
                                    // The level is used as an index into DrillFldList only when it
                                    // is in range, so the last level keeps the column it has.
                                    if (component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == drillId).DrillFldList.Count > lastParams.Level)
                                    {
                                        curFld.BITableField = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == drillId).DrillFldList[lastParams.Level];
                                    }
                                }
                            }
                        }
                        else if (curDrill.Type == (int)RAZOR_DrillType.CODE_RANGE || curDrill.Type == (int)RAZOR_DrillType.TREE)
                        {
                            // Code and tree drills always keep DrillFldList[0], because their
                            // depth comes from the filter, not from the column.
                            ES_BIAnalyseFldModel curFld = component.AnalyseFldList.FirstOrDefault(o => o.DrillId == drillId);
                            ES_BIAnalyseDrillModel drillModel = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == drillId);
                            if (curFld != null && drillModel != null)
                            {
                                curFld.BITableField = drillModel.DrillFldList[0];
                            }
                        }
                    }
                }

                // GenSQLTxt now sees DrillFilter and, because it is set, skips its top-level code
                // and tree conditions.
                if (component.DrillFilter.Count > 0)
                {
                    component.SQLTxt = ES_BIComponentBLL.GenSQLTxt(component);
                }
            }
        }

        #endregion

        #region 联动快速统计

        /// <summary>
        /// 获取组件联动快速统计SQL
        /// </summary>
        public static List<ES_BIAnalyseUserLinkageDataModel> GetCacheLinkageData(int userId, int cId)
        {
            // Linkage state is kept under LINKAGE_DATA_<userId>_<cId>, keyed by the target
            // component, the one being filtered.
            object cacheData = QZCache.Get("LINKAGE_DATA_" + userId.ToString() + "_" + cId.ToString());
            return cacheData as List<ES_BIAnalyseUserLinkageDataModel>;
        }

        /// <summary>
        /// 设置组件联动SQL
        /// </summary>
        public static void SetCacheLinkageData(int userId, int cId, List<ES_BIAnalyseUserLinkageDataModel> data)
        {
            QZCache.Set("LINKAGE_DATA_" + userId.ToString() + "_" + cId.ToString(), data);
        }

        /// <summary>
        /// 移除联动SQL
        /// </summary>
        public static void RemoveCacheLinkageData(int userId, int cId, int srcCId)
        {
            // Removes only the entry contributed by one source component and leaves the filters
            // from other sources in place. The list is written back even when nothing matched.
            List<ES_BIAnalyseUserLinkageDataModel> cacheData = GetCacheLinkageData(userId, cId);
            if (cacheData != null)
            {
                ES_BIAnalyseUserLinkageDataModel curLinkage = cacheData.FirstOrDefault(o => o.SrcCId == srcCId);
                if (curLinkage != null)
                {
                    cacheData.Remove(curLinkage);
                }
                SetCacheLinkageData(userId, cId, cacheData);
            }
        }

        /// <summary>
        /// 移除联动SQL
        /// </summary>
        public static void RemoveCacheLinkageData(int userId, int cId)
        {
            // Clears every linkage entry of this user on this target component.
            QZCache.Remove("LINKAGE_DATA_" + userId.ToString() + "_" + cId.ToString());
        }

        /// <summary>
        /// 获取组件联动SQL
        /// </summary>
        public static void GetLinkageFilter(ES_BIComponentModel component, string linkageWhere = "")
        {
            // Linkage state holds at most one entry per source component. A new click from the
            // same source replaces its earlier entry, and each source gets its own filter entry.
            ES_SesLogModel user = ES_SesLogBLL.GetBySesId();
            List<ES_BIAnalyseUserLinkageDataModel> cacheList = GetCacheLinkageData(user.UserId, component.CId);

            // A null or empty linkageWhere adds nothing, and the filters are rebuilt from the
            // cached entries alone.
            ES_BIAnalyseUserLinkageDataModel lkWhere = linkageWhere?.ToJsonObj<ES_BIAnalyseUserLinkageDataModel>();
            if (cacheList == null)
            {
                cacheList = new List<ES_BIAnalyseUserLinkageDataModel>();
            }
            if (lkWhere != null)
            {
                ES_BIAnalyseUserLinkageDataModel bfLink = cacheList.FirstOrDefault(o => o.SrcCId == lkWhere.SrcCId);
                if (bfLink != null)
                {
                    cacheList.Remove(bfLink);
                }

                cacheList.Add(lkWhere);
            }

            // The updated list is cached before the filters are built, so it is stored even if
            // building fails later.
            SetCacheLinkageData(user.UserId, component.CId, cacheList);
            if (cacheList != null && cacheList.Count > 0)
            {
                component.LinkageFilter = new List<ES_BIAnalyseFilterModel>();
                List<LinkageFilterModel> linkageList = new List<LinkageFilterModel>();

                foreach (ES_BIAnalyseUserLinkageDataModel lkwhere in cacheList)
                {
                    List<string> filterClauseList = new List<string>();
                    List<string> filterCondList = new List<string>();

                    // The linkage definition and the source component are loaded for every entry.
                    // The source supplies its table fields, for manual mapping, and its chart
                    // type, for map sources.
                    ES_BILinkageModel bILinkage = ES_BILinkageBLL.Get(new ES_BILinkageModel { CId = lkwhere.SrcCId, DesCId = component.CId }, true);
                    ES_BIComponentModel curComp = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = lkwhere.SrcCId });

                    foreach (ES_BIAnalyseUserLinkageValueModel param in lkwhere.LinkageParams)
                    {
                        // By default a parameter maps to the field with the same table field id in
                        // this component's table. That suits components that share a table.
                        ES_BITableFieldModel fld = component.Table.FieldList
                                .FirstOrDefault(o => o.TableFldId == param.TFid);

                        //手动联动字段调整
                        if ((bILinkage != null) && (bILinkage.Auto == false) && (bILinkage.ManualList.Count > 0))
                        {
                            // A manual linkage with pairs drops the default mapping. The parameter
                            // applies only if some pair maps its source field to a field of this
                            // table; otherwise it adds no condition.
                            fld = null;

                            //遍历手工设置的联动字段
                            foreach (var item in bILinkage.ManualList)
                            {
                                foreach (var tfld in item.FldList)
                                {
                                    ES_BITableFieldModel srcField = curComp.Table.FieldList.FirstOrDefault(o => o.TableFldId == tfld.TableFldId);
                                    ES_BITableFieldModel desField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == tfld.DesTableFldId);

                                    if ((srcField != null) && (desField != null) &&
                                    (srcField.TableFldId == param.TFid))
                                    {
                                        fld = desField;
                                        break;
                                    }
                                }

                            }
                        }

                        if (fld != null)
                        {
                            string curFldName = "";
                            // Date fields are formatted by the group label in TFName so the
                            // comparison matches the clicked, already formatted value, the same
                            // rule GetDrillFilter uses.
                            ES_BITableFieldModel srcField = component.Table.FieldList.FirstOrDefault(o => o.TableFldId == fld.TableFldId && o.DataField != null && o.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime);
                            if (srcField != null)
                            {
                                if (param.TFName.Contains("(" + LangHelper.GetString("R65459", "") + ")"))
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd') ";
                                    }
                                    else
                                    {
                                        curFldName = "Convert(varchar(10), " + srcField.DataField.FldName + ", 120) ";
                                    }
                                }
                                else if (param.TFName.Contains("(" + LangHelper.GetString("R65406", "") + ")"))
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM') ";
                                    }
                                    else
                                    {
                                        curFldName = "Convert(varchar(7), " + srcField.DataField.FldName + ", 120) ";
                                    }
                                }
                                else if (param.TFName.Contains("(" + LangHelper.GetString("R65460", "") + ")"))
                                {
                                    if (DBFactory.DBMSType == DBMSTypes.SQLServer)
                                    {
                                        curFldName = "Convert(char(4),YEAR(" + srcField.DataField.FldName + ")) + '-' + Convert(char(1),DATEPART(Q, " + srcField.DataField.FldName + ")) ";
                                    }
                                    else if (DBFactory.DBMSType == DBMSTypes.PostgreSQL)
                                    {
                                        curFldName = "fCONCAT(to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy'), '-', to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'q'))";
                                    }
                                    else
                                    {
                                        curFldName = "CONCAT(to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy'), '-', to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'q'))";
                                    }
                                }
                                else if (param.TFName.Contains("(" + LangHelper.GetString("R65417", "") + ")"))
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy') ";
                                    }
                                    else
                                    {
                                        curFldName = "Year(" + srcField.DataField.FldName + ") ";
                                    }
                                }
                                else if (param.TFName.Contains("(" + LangHelper.GetString("R65461", "") + ")"))
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24') ";
                                    }
                                    else
                                    {
                                        curFldName = "Convert(varchar(13), " + srcField.DataField.FldName + ", 20) ";
                                    }
                                }
                                else if (param.TFName.Contains("(" + LangHelper.GetString("R65462", "") + ")"))
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24:mi') ";
                                    }
                                    else
                                    {
                                        curFldName = "Convert(varchar(16), " + srcField.DataField.FldName + ", 20) ";
                                    }
                                }
                                else
                                {
                                    if (DBFactory.DBMSType != DBMSTypes.SQLServer)
                                    {
                                        curFldName = "to_char(" + srcField.DataField.FldName.AddSquareBrackets() + ", 'yyyy-MM-dd HH24:mi:ss') ";
                                    }
                                    else
                                    {
                                        curFldName = "Convert(varchar(19), " + srcField.DataField.FldName + ", 120) ";
                                    }
                                }
                            }
                            else
                            {
                                // Parameters whose name carries one of the SumModeDict labels in
                                // brackets get no condition, so a clicked aggregate value is never
                                // compared with a row column.
                                if (!param.TFName.Contains("(" + LangHelper.GetString("R65046", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65039", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65040", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65041", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65042", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65044", "") + ")")
                                    && !param.TFName.Contains("(" + LangHelper.GetString("R65045", "") + ")")
                                    && string.IsNullOrWhiteSpace(curFldName)
                                    )
                                {
                                    if (fld.DataField != null)
                                    {
                                        curFldName = fld.DataField.FldName;
                                    }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(curFldName))
                            {
                                if (curComp != null)
                                {
                                    // A map source may send several place names separated by
                                    // commas. Each becomes a LIKE '%name%' test and the tests are
                                    // ORed, so stored names that contain the clicked name also
                                    // match.
                                    if (curComp.ChartType == (int)RAZOR_ChartType.GEOMAP)
                                    {
                                        string orFlds = "";
                                        foreach (string or in param.TFValue.Split(',').Where(o => !o.IsNullOrWhiteSpace()))
                                        {
                                            if (string.IsNullOrWhiteSpace(orFlds))
                                            {
                                                orFlds = "(" + curFldName + " like '%" + EscapeSqlValue(or) + "%' ESCAPE '''' ) ";
                                            }
                                            else
                                            {
                                                orFlds = orFlds + " OR (" + curFldName + " like '%" + EscapeSqlValue(or) + "%' ESCAPE '''' ) ";
                                            }
                                        }

                                        if (!filterClauseList.Contains("(" + orFlds + ")"))
                                        {
                                            filterClauseList.Add("(" + orFlds + ")");
                                        }
                                        if (!filterCondList.Contains(param.TFName + " " + LangHelper.GetString("R65583", "") + " (" + param.TFValue + ")"))
                                        {
                                            filterCondList.Add(param.TFName + " " + LangHelper.GetString("R65583", "") + " (" + param.TFValue + ")");
                                        }
                                    }
                                    else
                                    {
                                        // Other sources give a plain equality on the escaped
                                        // value, and exact duplicates are skipped.
                                        if (!filterClauseList.Contains(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'"))
                                        {
                                            filterClauseList.Add(curFldName + "='" + EscapeSqlValue(param.TFValue) + "'");
                                        }
                                        if (!filterCondList.Contains(param.TFName + "=" + param.TFValue))
                                        {
                                            filterCondList.Add(param.TFName + "=" + param.TFValue);
                                        }

                                    }
                                }
                            }
                        }
                    }

                    // An entry is recorded even when no predicate was built; the loop below skips
                    // entries with no SQL.
                    linkageList.Add(new LinkageFilterModel { SrcCId = curComp.CId, SrcCTitle = curComp.Title, SpecWhere = filterClauseList, CondWhere = filterCondList });
                }

                // Each source with at least one predicate gives one filter: its predicates are
                // ANDed, and its title is kept for display.
                foreach (LinkageFilterModel lf in linkageList.Where(o => o.SpecWhere.Count > 0))
                {
                    string clause = lf.SpecWhere.Count > 0 ? lf.SpecWhere.Aggregate((a, b) => a + " AND " + b) : "";
                    string cond = lf.CondWhere.Aggregate((a, b) => a + "   " + b);

                    component.LinkageFilter.Add(new ES_BIAnalyseFilterModel { CId = lf.SrcCId, Title = lf.SrcCTitle, FilterCond = cond, RuleSpec = clause });
                }

                // SQL is rebuilt only when some source produced a filter.
                if (component.LinkageFilter.Count > 0)
                {
                    component.SQLTxt = ES_BIComponentBLL.GenSQLTxt(component);
                }
            }
        }

        #endregion

        /// <summary>
        /// 获取PIVOTJSON
        /// </summary>
        public static List<Dictionary<string, object>> GetPivotJSON(DataTable table, ES_BIComponentModel component)
        {
            // A null table gives an empty list.
            List<Dictionary<string, object>> rllt = new List<Dictionary<string, object>>();

            if (table == null)
            {
                return rllt;
            }

            Dictionary<string, object> retBehaveVal = null;

            // Each row becomes a dictionary from header HTML to cell HTML. Headers of non-value
            // fields include the AFId, so two fields with the same display name stay apart.
            for (int rIndex = 0; rIndex < table.Rows.Count; rIndex++)
            {
                retBehaveVal = new Dictionary<string, object>();

                // events collects the row's values so far for each axis. Each clickable cell
                // passes every value up to and including its own, joined with $$$, e.g. row fields
                // Region then City give East, then East$$$Shanghai.
                Dictionary<int, List<string>> events = new Dictionary<int, List<string>>();
                events.Add((int)RAZOR_Axis.BEHAVE, new List<string>());
                events.Add((int)RAZOR_Axis.HANDLE, new List<string>());

                // The BEHAVE count is passed as the position offset for HANDLE-axis clicks.
                int behaveCount = component.AnalyseFldList.Count(o => o.Axis == (int)RAZOR_Axis.BEHAVE);

                for (int cIndex = 0; cIndex < component.AnalyseFldList.Count(); cIndex++)
                {
                    var fld = component.AnalyseFldList[cIndex];

                    // drillLevel is the next level to ask for: one more than the deepest cached
                    // step for this drill, or 1 when the user has not drilled.
                    int drillLevel = 1;
                    if (fld.DrillId > 0 && component.UserDrillData != null)
                    {
                        //分组下钻层数
                        IEnumerable<ES_BIAnalyseUserDrillDataModel> curData = component.UserDrillData.Where(o => o.DrillId == fld.DrillId);
                        if (curData.Count() > 0)
                        {
                            drillLevel = curData.Max(o => o.Level) + 1;
                        }

                        // A level drill already at its last field, or a drill id with no
                        // definition, gets -1, which greys the cell.
                        ES_BIAnalyseDrillModel curDrill = component.AnalyseDrillList.FirstOrDefault(o => o.DrillId == fld.DrillId);
                        if ((curDrill == null) || (curDrill.Type != (int)RAZOR_DrillType.CODE_RANGE && curDrill.Type != (int)RAZOR_DrillType.TREE && curDrill.DrillFldList.Count() <= drillLevel))
                        {
                            drillLevel = -1;
                        }
                    }

                    // Columns are read by position and paired with AnalyseFldList by index, so the
                    // query must give one column per analysis field, in the same order. DateTime
                    // columns show as yyyy-MM-dd.
                    string curCellVal = table.Columns[cIndex].DataType == typeof(DateTime) ? ConvertHelper.ToString(table.Rows[rIndex][cIndex], "{0:yyyy-MM-dd}") : ConvertHelper.ToString(table.Rows[rIndex][cIndex]);

                    string postDrillStyle = (drillLevel == -1) ? "style=\"color:#ccc\"" : "style=\"cursor:pointer\"";

                    string fldName = ES_BIAnalyseFldBLL.GetFldName(component.AnalyseFldList[cIndex]);

                    if (fld.Axis == (int)RAZOR_Axis.BEHAVE || fld.Axis == (int)RAZOR_Axis.HANDLE)
                    {
                        events[fld.Axis].Add(curCellVal);

                        // Row and column cells call a client function named postLinkageData<CId>.
                        // The value list is JavaScript-string encoded for the argument, then the
                        // whole handler is HTML-encoded for the attribute, in that order.
                        string postLinkage = "postLinkageData" + component.CId.ToString() + "(" + component.CId.ToString() + ",'" + HttpUtility.JavaScriptStringEncode(string.Join("$$$", events[fld.Axis])) + "', " + (fld.Axis == (int)RAZOR_Axis.BEHAVE ? 0 : behaveCount).ToString() + ");";
                        string evnetTip = fldName + ":" + table.Rows[rIndex][cIndex]?.ToString() + "> " + LangHelper.GetString("R65449", "");
                        curCellVal = "<span data=\"" + WebUtility.HtmlEncode(string.Join("$$$", events[fld.Axis])) + "\" onclick=\"" + WebUtility.HtmlEncode(postLinkage) + "\" title=\"" + WebUtility.HtmlEncode(evnetTip) + "\" " + postDrillStyle + " >" + ES_BIAnalyseFldBLL.NumberFMT(curCellVal, fld) + "</span>";

                        // Date-grouped headers get the group label from GetDateGroupTypeRazorName,
                        // the same bracketed text the drill and linkage code looks for in TFName.
                        if (fld.BITableField.DataField != null && fld.BITableField.DataField.BaseType == (int)RAZOR_JsonBaseType.DateTime && fld.DateGroupType > 0)
                        {
                            fldName = fldName + ES_BIComponentBLL.GetDateGroupTypeRazorName(fld.DateGroupType);
                        }
                    }

                    if (fld.DrillId > 0)
                    {
                        // Drillable fields get an icon that calls postDrillData<CId> with the
                        // values so far, the axis offset, the drill id and the next level.
                        string postDrill = "postDrillData" + component.CId.ToString() + "(" + component.CId.ToString() + ",'" + HttpUtility.JavaScriptStringEncode(string.Join("$$$", events[fld.Axis])) + "'," + (fld.Axis == (int)RAZOR_Axis.BEHAVE ? 0 : behaveCount).ToString() + "," + fld.DrillId.ToString() + ", " + drillLevel.ToString() + ");";
                        string drillTip = fldName + ":" + table.Rows[rIndex][cIndex]?.ToString() + "> " + LangHelper.GetString("R65445", "");
                        curCellVal = curCellVal + " <i class=\"sui-icon icon-pc-bottom pull-right\" onclick=\"" + WebUtility.HtmlEncode(postDrill) + "\" title=\"" + WebUtility.HtmlEncode(drillTip) + "\" " + postDrillStyle + " ></span>";
                    }

                    // Value columns are keyed by their result column name; the others use the afid
                    // span built above.
                    if (fld.Axis == (int)RAZOR_Axis.CFLD)
                    {
                        retBehaveVal.Add(table.Columns[cIndex].ColumnName, curCellVal);
                    }
                    else
                    {
                        retBehaveVal.Add("<span afid=" + fld.AFId + ">" + fldName + "</span>", curCellVal);
                    }
                }

                rllt.Add(retBehaveVal);
            }

            return rllt;
        }

        /// <summary>
        /// 初始化ECharts数据
        /// </summary>
        public static void InitEChartData(ES_BIComponentModel component, DataTable table, ref ES_BIEChartModel echart)
        {
            // Chart types map to ECharts series type names. LINEAREA becomes line, and any type
            // not listed becomes bar.
            string ceType = "";
            switch (component.ChartType)
            {
                case (int)RAZOR_ChartType.BAR:
                    ceType = "bar";
                    break;
                case (int)RAZOR_ChartType.LINE:
                    ceType = "line";
                    break;
                case (int)RAZOR_ChartType.SCATTER:
                    ceType = "scatter";
                    break;
                case (int)RAZOR_ChartType.PIE:
                    ceType = "pie";
                    break;
                case (int)RAZOR_ChartType.GAUGE:
                    ceType = "gauge";
                    break;
                case (int)RAZOR_ChartType.LINEAREA:
                    ceType = "line";
                    break;
                case (int)RAZOR_ChartType.WORDCLOUD:
                    ceType = "wordCloud";
                    break;
                case (int)RAZOR_ChartType.CALENDAR:
                    ceType = "custom";
                    break;
                default:
                    ceType = "bar";
                    break;
            }

            // Stacked bar styles and AREA charts get one shared stack name. A series uses it only
            // when its field style sets BarStack to 1.
            string statck = "";
            if (component.ChartType == (int)RAZOR_ChartType.BAR)
            {
                switch (component.ChartStyle)
                {
                    case (int)RAZOR_EChartStyle.BAR_BASE_NORMAL:
                        statck = "";
                        break;
                    case (int)RAZOR_EChartStyle.BAR_BASE_STACK:
                        statck = "stack: '总量'";
                        break;
                    case (int)RAZOR_EChartStyle.BAR_H_BASE_NORMAL:
                        statck = "";
                        break;
                    case (int)RAZOR_EChartStyle.BAR_H_BASE_STACK:
                        statck = "stack: '总量'";
                        break;
                    default:
                        statck = "";
                        break;
                }
            }
            if (component.ChartType == (int)RAZOR_ChartType.AREA)
            {
                statck = "stack: '总量'";
            }
            StringBuilder strData = new StringBuilder();
            // Without a bound table or a result, Data and Series both become empty arrays.
            if (component.Table != null && table != null)
            {
                if (component.ChartType != (int)RAZOR_ChartType.GANTT)
                {
                    // Value columns are the last columns of the result. The number of value fields
                    // that produce a column, those with a table field or COUNT, is subtracted from
                    // the column total, so 5 columns with 2 value fields put the first value
                    // column at index 3.
                    int fldStartCol = table.Columns.Count - component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.CFLD && (o.BITableField != null || o.SumMode == (int)RAZOR_SumMode.COUNT)).Count();
                    List<ES_BIAnalyseFldModel> fldList = component.AnalyseFldList.Where(o => o.Axis != (int)RAZOR_Axis.HANDLE).OrderBy(o => o.OrderNum).ToList();

                    // Data is built only when the non-HANDLE fields match the result columns one
                    // to one. Otherwise Data becomes an empty array.
                    if (fldList.Count == table.Columns.Count)
                    {
                        for (int Rindex = 0; Rindex < table.Rows.Count; Rindex++)
                        {
                            // CALENDAR emits only the first row's first column, named after the
                            // first field, and stops.
                            if (component.ChartType == (int)RAZOR_ChartType.CALENDAR)
                            {
                                string yAsixFld = ES_BIAnalyseFldBLL.GetFinalFldName(fldList[0]);//分组字段名称

                                bool dtFlg = table.Columns[0].DataType == typeof(DateTime);
                                string curDate = StringHelper.ReplaceString(ConvertHelper.ToString(table.Rows[Rindex][0], dtFlg ? "{0:yyyy-MM-dd}" : ""));

                                strData.Append("{" + string.Format("'name':'{0}', 'value':'{1}'", yAsixFld, curDate) + "}");

                                break;
                            }


                            // The first row also writes the header array, starting with 'xData'
                            // and followed by the value field names, adds one series per value
                            // field, and builds AsixName from the category field names separated
                            // by slashes.
                            if (Rindex == 0)
                            {
                                #region 生成横轴
                                string xData = "'xData'";//X轴数据
                                for (int cIndex = 0; cIndex < table.Columns.Count; cIndex++)
                                {
                                    string curField = ES_BIAnalyseFldBLL.GetFinalFldName(fldList[cIndex]);
                                    if (cIndex < fldStartCol)
                                    {
                                        echart.AsixName = echart.AsixName + curField + "/";
                                    }
                                    else
                                    {
                                        xData = xData + ",'" + curField + "'";

                                        echart.Series = echart.Series + "{ 'type':'" + ceType + "', " + (fldList[cIndex].GetStylesJson().BarStack == 1 ? statck : "") + " },";
                                    }
                                }

                                strData.AppendFormat("[{0}],", xData);
                                #endregion
                            }

                            #region 生成柱状图
                            string aAsixVal = "";//纵轴数据
                            string curVal = "";
                            for (int cIndex = 0; cIndex < table.Columns.Count; cIndex++)
                            {
                                bool BeDateType = table.Columns[cIndex].DataType == typeof(DateTime);
                                string colCell = StringHelper.ReplaceString(ConvertHelper.ToString(table.Rows[Rindex][cIndex], BeDateType ? "{0:yyyy-MM-dd}" : ""));
                                // Single quotes in cell text become a typographic apostrophe,
                                // because the data is written inside single-quoted literals.
                                colCell = colCell.Replace("'", "’");
                                if (cIndex < fldStartCol)
                                {

                                    // Category values are joined with -- for pie-like charts and
                                    // ### for the rest, giving one label per row, e.g.
                                    // East###Shanghai.
                                    if (component.ChartType == (int)RAZOR_ChartType.PIE || component.ChartType == (int)RAZOR_ChartType.GAUGE || component.ChartType == (int)RAZOR_ChartType.FUNNEL || component.ChartType == (int)RAZOR_ChartType.PICTORIAL_BAR || component.ChartType == (int)RAZOR_ChartType.WORDCLOUD)
                                    {
                                        aAsixVal = aAsixVal + colCell + "--";
                                    }
                                    else
                                    {
                                        aAsixVal = aAsixVal + colCell + "###";
                                    }
                                }
                                else
                                {
                                    // Pie-like charts keep only the first value column; other
                                    // charts keep all of them as a comma-prefixed list.
                                    if (component.ChartType != (int)RAZOR_ChartType.PIE && component.ChartType != (int)RAZOR_ChartType.GAUGE && component.ChartType != (int)RAZOR_ChartType.FUNNEL && component.ChartType != (int)RAZOR_ChartType.PICTORIAL_BAR && component.ChartType != (int)RAZOR_ChartType.WORDCLOUD ||
                                        (cIndex <= fldStartCol)
                                        )
                                    {
                                        curVal = curVal + "," + colCell;
                                    }
                                }
                            }

                            //饼图另外处理
                            if (component.ChartType == (int)RAZOR_ChartType.PIE)
                            {
                                // Pie rows become {'name':label,'value':n}, with 0 when there is
                                // no value. Other charts get ['label',v1,v2]. TrimEnd strips the
                                // trailing separator characters from the label.
                                strData.Append("{" + string.Format("'name':'{0}', 'value':{1},", aAsixVal.TrimEnd('-').TrimEnd('-'), curVal.Trim(',') == "" ? "0" : curVal.Trim(',')) + "},");
                            }
                            else
                            {
                                strData.AppendFormat("['{0}'{1}],", aAsixVal.TrimEnd('#').TrimEnd('#').TrimEnd('#'), curVal);
                            }
                            #endregion
                        }// end for
                    }

                    // The trailing commas are trimmed and both strings wrapped as JSON-style
                    // arrays for the client.
                    echart.Data = "[" + strData.ToString().TrimEnd(',') + "]";
                    echart.Series = "[" + echart.Series.TrimEnd(',') + "]";
                }
                else
                {
                    #region 生成甘特图
                    // GANTT output goes entirely into Series. yAsix lists the distinct HANDLE-axis
                    // combinations, and zAsix lists one bar per row with its y index, start and
                    // end dates from the first two columns, the value fields and a progress value.
                    // Any error sets both strings to empty arrays.
                    try
                    {
                        string yVal = "'yAsix':{{{0},{1}}}";
                        string yDim = "'dimensions':[{0}]";
                        string yDat = "'data':[{0}]";

                        string zVal = "'zAsix':{{{0},{1}}}";
                        string zDim = "'dimensions':[{0}]";
                        string zDat = "'data':[{0}]";

                        // HANDLE and CFLD columns are read as contiguous slices, starting at the
                        // first field of that axis and spanning as many columns as the axis has
                        // fields.
                        int handleStartCol = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.HANDLE).ToList().Count;
                        int handleStartInd = component.AnalyseFldList.FindIndex(o => o.Axis == (int)RAZOR_Axis.HANDLE);
                        int fldStartCol = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.CFLD).ToList().Count;
                        int fldStartInd = component.AnalyseFldList.FindIndex(o => o.Axis == (int)RAZOR_Axis.CFLD);
                        int selFldStartCol = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.PROGRESS).ToList().Count;

                        Dictionary<string, int> yAsixLst = new Dictionary<string, int>();
                        List<string> zDatLst = new List<string>();

                        string yClause = "";
                        string zClause = "";
                        for (int r = 0; r < table.Rows.Count; r++)
                        {
                            yClause = "";
                            for (int fldIndex = handleStartInd; fldIndex < handleStartInd + handleStartCol; fldIndex++)
                            {
                                bool beDataType = table.Columns[fldIndex].DataType == typeof(DateTime);
                                string val = StringHelper.ReplaceString(ConvertHelper.ToString(table.Rows[r][fldIndex], beDataType ? "{0:yyyy-MM-dd}" : ""));
                                val = val.Replace("'", "’");
                                Pubfunc.f_appItemToList(string.Format("'{0}'", val), ref yClause);
                            }

                            // Each distinct y combination gets the next index in the order it is
                            // first seen, and bars refer to it by that index.
                            if (!yAsixLst.ContainsKey(yClause))
                            {
                                yAsixLst.Add(yClause, yAsixLst.Count);
                            }

                            zClause = "";
                            for (int fldIndex = fldStartInd; fldIndex < fldStartInd + fldStartCol; fldIndex++)
                            {
                                bool beDataType = table.Columns[fldIndex].DataType == typeof(DateTime);
                                string val = StringHelper.ReplaceString(ConvertHelper.ToString(table.Rows[r][fldIndex], beDataType ? "{0:yyyy-MM-dd}" : ""));
                                val = val.Replace("'", "’");
                                Pubfunc.f_appItemToList(string.Format("'{0}'", val), ref zClause);
                            }

                            // With a PROGRESS field, the last result column is the progress;
                            // otherwise 0 is used.
                            if (selFldStartCol > 0)
                            {
                                Pubfunc.f_appItemToList(table.Rows[r][table.Columns.Count - 1].ToString(), ref zClause);
                            }
                            else
                            {
                                Pubfunc.f_appItemToList("0", ref zClause);
                            }
                            // Row layout: y index, start date, end date, then the value fields and
                            // the progress.
                            zClause = string.Format("{0},'{1}','{2}',{3}", yAsixLst[yClause], ConvertHelper.ToString(table.Rows[r][0], "{0:yyyy-MM-dd}"), ConvertHelper.ToString(table.Rows[r][1], "{0:yyyy-MM-dd}"), zClause);

                            zDatLst.Add(zClause);
                        }

                        //视窗横轴
                        string clause = "";
                        // The y dimensions are named after the HANDLE fields in OrderNum order.
                        var scopeFlds = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.HANDLE).OrderBy(o => o.OrderNum).ToList();
                        for (int fldIndex = 1; fldIndex <= scopeFlds.Count; fldIndex++)
                        {
                            Pubfunc.f_appItemToList("'" + ES_BIAnalyseFldBLL.GetFldName(scopeFlds[fldIndex - 1]) + "'", ref clause);
                        }
                        yDim = string.Format(yDim, clause);

                        //视窗数据
                        clause = "";
                        var yAsixFlds = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.CFLD).OrderBy(o => o.OrderNum).ToList();
                        for (int fldIndex = 1; fldIndex <= yAsixFlds.Count; fldIndex++)
                        {
                            Pubfunc.f_appItemToList("'" + ES_BIAnalyseFldBLL.GetFldName(yAsixFlds[fldIndex - 1]) + "'", ref clause);
                        }

                        // These marker names tell the client whether the last value in each bar is
                        // a real progress.
                        if (selFldStartCol > 0)
                        {
                            Pubfunc.f_appItemToList("'ESBIGanttProg'", ref clause);
                        }
                        else
                        {
                            Pubfunc.f_appItemToList("'NoESBIGanttProg'", ref clause);
                        }

                        //时间横轴
                        var xAsixFlds = component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.BEHAVE).OrderBy(o => o.OrderNum).ToList();
                        // The first two BEHAVE fields name the start and end dimensions, so a
                        // GANTT chart needs at least two of them.
                        zDim = string.Format(zDim, string.Format("'{0}','{1}','{2}',{3}", "yAsixIndex", ES_BIAnalyseFldBLL.GetFldName(xAsixFlds[0]), ES_BIAnalyseFldBLL.GetFldName(xAsixFlds[1]), clause));

                        //甘特数据
                        clause = "";
                        foreach (string aNum in yAsixLst.Keys)
                        {
                            Pubfunc.f_appItemToList(string.Format("[{0}]", aNum), ref clause);
                        }
                        yDat = string.Format(yDat, clause);

                        yVal = string.Format(yVal, yDim, yDat);

                        //时间数据
                        clause = "";
                        foreach (string zNum in zDatLst)
                        {
                            Pubfunc.f_appItemToList(string.Format("[{0}]", zNum), ref clause);
                        }
                        zDat = string.Format(zDat, clause);

                        zVal = string.Format(zVal, zDim, zDat);

                        echart.Series = string.Format("[{{{0},{1}}}]", yVal, zVal);
                        echart.Data = "[]";
                    }
                    catch (Exception)
                    {
                        // Any failure while building the chart leaves both strings as empty
                        // arrays.
                        echart.Data = "[]";
                        echart.Series = "[]";
                    }
                    #endregion
                }
            }
            else
            {
                echart.Data = "[]";
                echart.Series = "[]";
            }
        }

        /// <summary>
        /// 获取个性化表列表
        /// </summary>
        public static List<ES_BITemplateModel> GetESTemplateList(ES_BIComponentModel component, List<string> rowData, ES_SesLogModel user)
        {
            // Builds the templates whose records match a clicked LIST row. errMsg gathers DAL
            // errors across every query below.
            List<ES_BITemplateModel> retList = new List<ES_BITemplateModel>();

            string errMsg = "";

            Dictionary<int, string> fldValueList = new Dictionary<int, string>();
            for (int i = 0; i < component.AnalyseFldList.Count(); i++)
            {
                var fld = component.AnalyseFldList[i];

                // Only plain columns, with no aggregation, fast calculation, number format,
                // table-level aggregation or formula, can identify a source row. Their clicked
                // values in rowData are matched by position, and fields of one data table are
                // ANDed into one query, e.g. select * from T where A='x' AND B='y'.
                if (fld.SumMode == 0 && fld.FastCalMode == 0 && fld.FormatNum == 0 && fld.BITableField.DataField != null && fld.BITableField.SumMode == 0 && string.IsNullOrWhiteSpace(fld.BITableField.CalFormula) && i < rowData.Count)
                {
                    string fldVal = EscapeSqlValue(rowData[i]);
                    if (fldValueList.ContainsKey(fld.BITableField.DataField.DtId))
                    {
                        fldValueList[fld.BITableField.DataField.DtId] = fldValueList[fld.BITableField.DataField.DtId] + " AND " + fld.BITableField.DataField.FldName + "='" + fldVal + "'";
                    }
                    else
                    {
                        // The data table name is looked up once per DtId. A DtId with no data
                        // table is skipped.
                        ES_DataTableModel curDt = ES_DataTableBLL.GetList(new ES_DataTableModel { DtId = fld.BITableField.DataField.DtId, DsId = -1 }).FirstOrDefault();
                        if (curDt == null)
                        {

                            continue;
                        }
                        fldValueList.Add(fld.BITableField.DataField.DtId, "select * from " + curDt.DtName + " where " + fld.BITableField.DataField.FldName + "='" + fldVal + "'");
                    }
                }
            }

            // Templates are looked up only for analysis LIST components. The table's relation
            // chain supplies the object ids, or the table's own ObjId when there is no chain.
            if (component.Type == (int)RAZOR_Type.ANALYSE && component.ChartType == (int)RAZOR_ChartType.LIST)
            {
                List<ES_BITableReNodeModel> chain = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { TableId = component.TableId });
                List<int> tList = new List<int>();
                if (chain == null || chain.Count == 0)
                {
                    if (component.Table.ObjId > 0)
                    {
                        tList.Add(component.Table.ObjId);
                    }
                }
                else
                {
                    tList = chain.Where(o => o.NodeTable.ObjId > 0).Select(o => o.NodeTable.ObjId).ToList();
                }

                foreach (int objId in tList)
                {
                    // Objects with no template are skipped.
                    ES_TmpModel curTmp = ES_TmpBLL.Get(new ES_TmpModel { ObjId = objId });
                    if (curTmp != null)
                    {
                        // Views are left out; only base tables that got a query above are run.
                        List<ES_DataTableModel> allDt = ES_DataTableBLL.GetList(objId).Where(o => o.IsView == 0).ToList();
                        if (allDt.Count == 0)
                        {
                            continue;
                        }
                        foreach (ES_DataTableModel curDt in allDt)
                        {
                            if (fldValueList.ContainsKey(curDt.DtId))
                            {
                                // The component's SQLTxt is overwritten with the lookup query
                                // before it runs.
                                component.SQLTxt = fldValueList[curDt.DtId];
                                string execSQLTxt = ES_BITableBLL.ProcSystemVar(component.SQLTxt, user);

                                string dtName = component.Title + component.CId;
                                DataTable dt = ES_BIComponentDAL.GetTable(dtName, execSQLTxt, ES_ApplicationBLL.GetDBName(), user, ref errMsg);
                                // A template is added only while errMsg is empty, at most once per
                                // template RtId. It carries the first row's id columns, or empty
                                // strings when no row came back.
                                if (string.IsNullOrWhiteSpace(errMsg))
                                {
                                    if (retList.FirstOrDefault(o => o.ExcelServerRTID == curTmp.RtId) == null)
                                    {
                                        retList.Add(new ES_BITemplateModel()
                                        {
                                            ExcelServerRCID = (dt.Rows.Count > 0 ? (ConvertHelper.ToString(dt.Rows[0]["ExcelServerRCID"])) : ""),
                                            ExcelServerWIID = (dt.Rows.Count > 0 ? ConvertHelper.ToString(dt.Rows[0]["ExcelServerWIID"]) : ""),
                                            ExcelServerRTID = curTmp.RtId,
                                            Template = curTmp
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// 上传图片文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileFormName"></param>
        /// <returns></returns>
        public static RetInfo UploadFile(IFormFile file, string fileFormName, ES_BIComponentModel component, ES_SesLogModel user, bool bgColor = false)
        {
            // An empty upload counts as success and changes nothing on the component.
            if (file.GetLength() == 0)
            {
                return new RetInfo(ErrCode.successCode);
            }

            List<string> fileFilt = new List<string>
            {
                ".png",
                ".jpg",
                ".gif",
                ".jpeg"
            };

            // Only png, jpg, gif and jpeg pass, compared in lower case. Any other extension is
            // logged and rejected with err110.
            string fileExt = Path.GetExtension(file.FileName).ToLower();
            if (!fileFilt.Contains(fileExt))
            {
                LogHelper.Error("ES_BIComponentBLL.UploadFile=>fileExt:" + fileExt + ",允许上传文件格式为" + fileFilt.ToArray().ToArrayString() + "格式");
                return new RetInfo(ErrCode.err110, EnumExtensions.GetDescription(ErrCode.err110, true));
            }

            // Files go under the configured Upload root in a board_<ObjId> folder with a generated
            // token as the name, e.g. board_7/<token>.png. The folder is created on first use.
            string fileGuidStr = CommonHelper.GenToken();
            string relativePath = Path.DirectorySeparatorChar + "board_" + component.ObjId.ToString() + Path.DirectorySeparatorChar + fileGuidStr + fileExt;

            if (!Directory.Exists(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "board_" + component.ObjId.ToString() + Path.DirectorySeparatorChar))
            {
                Directory.CreateDirectory(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "board_" + component.ObjId.ToString() + Path.DirectorySeparatorChar);
            }

            string FilePath = ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + relativePath;

            // The file is written before the component is updated, so its path always names a
            // stored file.
            file.SaveAs(FilePath);

            // The stored URL is /UpFiles/ plus the relative path with backslashes turned into
            // slashes. Button and picture components also keep the file bytes in StaticImg.
            if (component.StaticType == (int)RAZOR_StaticType.BUTTON)
            {
                component.StaticButtonPic = "/UpFiles/" + relativePath.Replace("\\", "/").TrimStart('/');
                component.StaticImg = FileHelper.GetFileBytes(FilePath);
            }
            else if (component.StaticType == (int)RAZOR_StaticType.PIC)
            {
                component.StaticPic = "/UpFiles/" + relativePath.Replace("\\", "/").TrimStart('/');
                component.StaticImg = FileHelper.GetFileBytes(FilePath);
            }
            // A background image can be set in addition to the button or picture path.
            if (bgColor)
            {
                component.BGColor = "/UpFiles/" + relativePath.Replace("\\", "/").TrimStart('/');
            }

            return new RetInfo(ErrCode.successCode);
        }

        /// <summary>
        /// 复制组件
        /// </summary>
        public static int CloneComponent(ES_BIComponentModel srcComponent)
        {
            // The source model is inserted as a new component, and its child records are added
            // again under the new id. CId and DrillId are overwritten on the objects passed in, so
            // afterwards the source model describes the copy.
            int dstCId = ES_BIComponentBLL.Add(srcComponent);
            // Only analysis components have fields, drills and a filter to copy; other types copy
            // just the component row.
            if (srcComponent.Type == (int)RAZOR_Type.ANALYSE)
            {
                //复制组件字段、复制过滤条件
                if (srcComponent.AnalyseFldList != null)
                {
                    foreach (ES_BIAnalyseFldModel fld in srcComponent.AnalyseFldList)
                    {
                        fld.CId = dstCId;
                        // The id Add returns for the copied drill replaces the field's DrillId, so
                        // the copied field points at the copied drill.
                        if (fld.DrillId > 0)
                        {
                            //复制分组下钻
                            ES_BIAnalyseDrillModel drill = srcComponent.AnalyseDrillList.FirstOrDefault(o => o.DrillId == fld.DrillId);
                            drill.CId = dstCId;
                            fld.DrillId = ES_BIAnalyseDrillBLL.Add(drill);
                        }
                        ES_BIAnalyseFldBLL.Add(fld);
                    }
                }

                // The saved filter is re-pointed to the new component and added as a new row.
                if (srcComponent.AnalyseFilter != null)
                {
                    srcComponent.AnalyseFilter.CId = dstCId;
                    ES_BIAnalyseFilterBLL.Add(srcComponent.AnalyseFilter);
                }
            }

            return dstCId;
        }

        /// <summary>
        /// 获取图表地图序列
        /// </summary>
        public static List<dynamic> GetEChartMapSeries(ES_BIComponentModel component, DataTable table, List<ES_BITableGeoMatchModel> geoMatchList, ref string loadMapName, List<ES_BIGeoModel> geoList)
        {
            // Row and value fields are taken only when a table is bound; otherwise both lists are
            // empty and no series is built.
            List<ES_BIAnalyseFldModel> xList = component.Table != null ? component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.BEHAVE).ToList() : new List<ES_BIAnalyseFldModel>();
            List<ES_BIAnalyseFldModel> yList = component.Table != null ? component.AnalyseFldList.Where(o => o.Axis == (int)RAZOR_Axis.CFLD).ToList() : new List<ES_BIAnalyseFldModel>();
            List<ES_BIAnalyseFldModel> realList = component.AnalyseFldList.Where(o => o.Axis != (int)RAZOR_Axis.HANDLE).ToList();
            List<dynamic> resList = new List<dynamic>();
            if (component.ChartType == (int)RAZOR_ChartType.GEOMAP && table != null)
            {
                //地图地点处理

                bool matchAll = true;
                string provinceName = "";
                if (xList.Count > 0 && yList.Count > 0 && table != null)
                {
                    // One series per value column after the row columns. The first result column
                    // holds the place name, which is translated through geoMatchList.
                    for (int cIndex = xList.Count; cIndex < table.Columns.Count; cIndex++)
                    {
                        List<dynamic> itemVals = new List<dynamic>();

                        string fldName = table.Columns[cIndex].ColumnName;
                        foreach (DataRow row in table.Rows)
                        {
                            var geoMatch = geoMatchList.FirstOrDefault(o => o.UserGeoName == row[0].ToString());
                            itemVals.Add(new
                            {
                                name = geoMatch == null ? row[0] : geoMatch.GeoName,
                                value = row[fldName]
                            });

                            // matchAll stays true only if every place matched and every parent
                            // name equals the first one seen; in that case the map switches to
                            // that parent's map.
                            if (geoMatch == null)
                            {
                                matchAll = false;
                            }

                            // A ParentGeoName such as (A-B) is split into A and B. Each parent,
                            // and one extra localized entry, receive the row's value too.
                            if (geoMatch != null && !string.IsNullOrWhiteSpace(geoMatch.ParentGeoName))
                            {
                                string[] parentGeo = geoMatch.ParentGeoName.TrimStart('(').TrimEnd(')').Split('-');
                                for (int i = 0; i < parentGeo.Length; i++)
                                {
                                    if (string.IsNullOrWhiteSpace(provinceName))
                                    {
                                        provinceName = parentGeo[i];
                                    }
                                    else if (matchAll && provinceName != parentGeo[i])
                                    {
                                        matchAll = false;
                                    }

                                    itemVals.Add(new { name = parentGeo[i], value = row[fldName] });
                                }
                                itemVals.Add(new { name = LangHelper.GetString("R65551", ""), value = row[fldName], selected = 0 });
                            }
                        }

                        resList.Add(new { name = ES_BIAnalyseFldBLL.GetFinalFldName(realList[cIndex]), data = itemVals });
                    }

                    // The loaded map name changes only when a common parent was found and exists
                    // in geoList; otherwise the caller's value is kept.
                    if (matchAll && !string.IsNullOrWhiteSpace(provinceName))
                    {
                        var curGeo = geoList.FirstOrDefault(o => o.GeoName == provinceName);
                        loadMapName = curGeo != null ? curGeo.MapName : loadMapName;
                    }
                }
            }

            return resList;
        }

        /// <summary>
        /// 自动创建
        /// </summary>
        public static void AutoCreate(ES_BIDashBoardModel board, int tableId, List<AutoCreateFld> selFld)
        {
            // Builds a starter dashboard for one table: a title label, one select filter per
            // chosen non-measure field, a submit button, a bar chart and a detail table. A missing
            // table leaves the board unchanged.
            var table = ES_BITableBLL.Get(new ES_BITableModel { TableId = tableId });
            if (table == null)
            {
                return;
            }

            //添加组件标签
            ES_BIComponentModel component = new ES_BIComponentModel();
            component.ObjId = board.ObjId;
            component.Type = (int)RAZOR_Type.BTN;
            component.StaticType = (int)RAZOR_StaticType.TEXT;
            component.FilterType = (int)RAZOR_FilterType.NONE;
            // Margin is the grid layout JSON: size in cells plus column and row. The label spans
            // four columns on row 1.
            component.Margin = "{\"sizex\":4,\"sizey\":1,\"col\":1,\"row\":1}";
            component.ChartType = (int)RAZOR_ChartType.NONE;
            component.ChartStyle = (int)RAZOR_EChartStyle.DIV;
            component.Title = table.TableName + LangHelper.GetString("R65008", "");
            component.StaticTxt = "<div style=\"text-ali:center;\"><span style=\"font-size:24px\">" + table.TableName + " " + LangHelper.GetString("R65008", "") + "</span></div>";
            component.TitleHtml = component.Title;

            int cId = ES_BIComponentBLL.Add(component);

            //添加筛选器
            int col = 1;
            int row = 2;
            // Filters are two columns wide, placed left to right from row 2 at columns 1, 3, 5, 7
            // and 9. After column 9 the next one wraps to column 1 of the next row, so six filters
            // fill row 2 and put the sixth at column 1, row 3.
            foreach (var autoFld in selFld.Where(o => o.fldtype > 1))
            {
                component = new ES_BIComponentModel();

                component.ObjId = board.ObjId;
                component.Type = (int)RAZOR_Type.FILTER;//过滤器
                component.StaticType = (int)RAZOR_StaticType.NONE;
                component.FilterType = (int)RAZOR_SelFilterType.SELECT;//过滤器
                component.Margin = "{\"sizex\":2,\"sizey\":1,\"col\":" + col.ToString() + ",\"row\": " + row.ToString() + "}";
                component.ChartType = (int)RAZOR_ChartType.NONE;
                component.ChartStyle = (int)RAZOR_EChartStyle.DIV;
                component.Title = autoFld.fldname;

                component.FilterTableId = tableId;
                component.FilterTableFldIds = autoFld.fld.ToString();
                component.TableId = tableId;
                component.TitleHtml = component.Title;

                cId = ES_BIComponentBLL.Add(component);

                if (col >= 9)
                {
                    col = 1;
                    row++;
                }
                else
                {
                    col = col + 2;
                }
            }

            //添加提交按钮
            component = new ES_BIComponentModel();

            component.ObjId = board.ObjId;
            component.Type = (int)RAZOR_Type.BTN;
            component.StaticType = (int)RAZOR_StaticType.BUTTON;
            component.StaticButtonClick = (int)RAZOR_StaticButtonClick.FILTER;//过滤字段
            component.StaticButtonTheme = (int)RAZOR_EButtonStyle.TEXT1;
            component.StaticButtonType = (int)RAZOR_StaticButtonType.NORMAL;
            component.FilterType = (int)RAZOR_FilterType.NONE;
            // The submit button takes the next free slot after the last filter.
            component.Margin = "{\"sizex\":1,\"sizey\":1,\"col\":" + col.ToString() + ",\"row\": " + row.ToString() + "}";
            component.ChartType = (int)RAZOR_ChartType.NONE;
            component.ChartStyle = (int)RAZOR_EChartStyle.DIV;
            component.Title = "提 交";
            component.StaticTxt = "提 交";
            component.FilterTableId = 0;
            component.FilterTableFldIds = "";
            component.TableId = tableId;
            component.TitleHtml = component.Title;

            cId = ES_BIComponentBLL.Add(component);

            #region 添加条柱状图
            //添加柱状图
            component = new ES_BIComponentModel();

            component.ObjId = board.ObjId;
            component.Type = (int)RAZOR_Type.ANALYSE;
            component.StaticType = (int)RAZOR_StaticType.NONE;
            component.FilterType = (int)RAZOR_FilterType.NONE;
            // ++row puts the chart on the row after the filters and the button; it is five rows
            // tall.
            component.Margin = "{\"sizex\":4,\"sizey\":5,\"col\":1,\"row\":" + (++row).ToString() + "}";
            component.ChartType = (int)RAZOR_ChartType.BAR;
            component.ChartStyle = (int)RAZOR_EChartStyle.BAR_BASE_NORMAL;
            component.ChartSize = "70";
            // The title joins the names of fldtype 1 fields with underscores. Aggregate without a
            // seed throws on an empty sequence, so at least one such field is needed.
            component.Title = table.TableName + " " + LangHelper.GetString("R65356", "") + ": " + selFld.Where(o => o.fldtype == 1).Select(o => o.fldname).Aggregate((a, b) => a + "_" + b);
            component.TableId = tableId;
            component.TitleHtml = component.Title;

            cId = ES_BIComponentBLL.Add(component);

            // Fields with sum above 0 become value fields with that value as SumMode, and the rest
            // become row fields. All get OrderNum 1.
            foreach (var autoFld in selFld.OrderBy(o => o.sum))
            {
                ES_BIAnalyseFldBLL.Add(new ES_BIAnalyseFldModel
                {
                    Axis = autoFld.sum > 0 ? (int)RAZOR_Axis.CFLD : (int)RAZOR_Axis.BEHAVE,
                    CId = cId,
                    OrderNum = 1,
                    TableFldId = autoFld.fld,
                    Status = 1,
                    SumMode = autoFld.sum,
                    Rename = autoFld.fldname
                });
            }

            // The chart is reloaded through Get so its table and active fields are attached. Its
            // SQL is then generated and saved with Update, since Add stored an empty SQLTxt.
            var updComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cId });
            updComponent.SQLTxt = ES_BIComponentBLL.GenSQLTxt(updComponent);
            ES_BIComponentBLL.Update(updComponent);
            #endregion

            #region 添加明细表
            //添加明细表
            component = new ES_BIComponentModel();

            component.ObjId = board.ObjId;
            component.Type = (int)RAZOR_Type.ANALYSE;
            component.StaticType = (int)RAZOR_StaticType.NONE;
            component.FilterType = (int)RAZOR_FilterType.NONE;
            // The detail table starts five rows below the chart's row, just under the five-row
            // chart.
            component.Margin = "{\"sizex\":4,\"sizey\":5,\"col\":1,\"row\": " + (row + 5).ToString() + "}";
            component.ChartType = (int)RAZOR_ChartType.TABLE;
            component.ChartStyle = (int)RAZOR_EChartStyle.DIV;
            component.Title = table.TableName;
            component.TableId = tableId;
            component.TitleHtml = component.Title;

            cId = ES_BIComponentBLL.Add(component);

            foreach (var autoFld in selFld.OrderBy(o => o.sum))
            {
                ES_BIAnalyseFldBLL.Add(new ES_BIAnalyseFldModel
                {
                    Axis = autoFld.sum > 0 ? (int)RAZOR_Axis.CFLD : (int)RAZOR_Axis.BEHAVE,
                    CId = cId,
                    OrderNum = 1,
                    TableFldId = autoFld.fld,
                    Status = 1,
                    SumMode = autoFld.sum,
                    Rename = autoFld.fldname
                });
            }

            // The same reload, generate and update sequence gives the detail table its SQL.
            updComponent = ES_BIComponentBLL.Get(new ES_BIComponentModel { CId = cId });
            updComponent.SQLTxt = ES_BIComponentBLL.GenSQLTxt(updComponent);
            ES_BIComponentBLL.Update(updComponent);
            #endregion
        }
    }
}
