/*
 * Business-layer wrapper for BI table field records. Each data method forwards its arguments, plus
 * the database name from ES_ApplicationBLL.GetDBName(0), to the matching ES_BITableFieldDAL call
 * and returns that result unchanged. The remaining methods classify a field without touching the
 * database. A bound field (FldId above zero with DataField set) takes its type from
 * DataField.BaseType; otherwise its CalFormula text is scanned for localized function markers and
 * arithmetic operators. GetBaseType combines these checks, and GetSumModeByCalFormula derives the
 * summary mode from the same formula text.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using CLDBCommon;
using ESBasic;
using MiviBex.Model;
using MiviBex.DAL;


namespace MiviBex.BLL
{
    public class ES_BITableFieldBLL
    {
        #region 公共方法
        public static int Add(ES_BITableFieldModel model)
        {
            // Null Rename and CalFormula are stored as empty strings. The classification methods
            // below call CalFormula.Contains, so any model that reaches the formula check needs a
            // non-null formula.
            model.Rename = model.Rename ?? string.Empty;
            model.CalFormula = model.CalFormula ?? string.Empty;
            return ES_BITableFieldDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BITableFieldModel model)
        {
            return ES_BITableFieldDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BITableFieldDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteByTableId(int tableId)
        {
            return ES_BITableFieldDAL.DeleteByTableId(tableId, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteByTableId(int tableId, int srcReNodeId)
        {
            return ES_BITableFieldDAL
                .DeleteByTableId(tableId, srcReNodeId, ES_ApplicationBLL.GetDBName(0));
        }

        public static  int DeleteAll()
        {
            return ES_BITableFieldDAL.DeleteAll(ES_ApplicationBLL.GetDBName(0));
        }


        public static ES_BITableFieldModel Get(ES_BITableFieldModel model)
        {
            return ES_BITableFieldDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BITableFieldModel> GetList(ES_BITableFieldModel model)
        {
            return ES_BITableFieldDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int SyncInit()
        {
            return ES_BITableFieldDAL.SyncInit(ES_ApplicationBLL.GetDBName(0));
        }

        public static int SyncEnd()
        {
            return ES_BITableFieldDAL.SyncEnd(ES_ApplicationBLL.GetDBName(0));
        }

        public static bool IsNumberFld(ES_BITableFieldModel model)
        {
            // A bound field answers from the column's base type alone and never reaches the
            // formula scan, so a bound text column whose formula contains '+' is still not
            // numeric.
            if (model.FldId > 0 && model.DataField != null)
            {
                return model.DataField.BaseType == (int)ESEnums.BITableFieldBaseType.NumberType;
            }

            //内置字段
            if (model.CalFormula.Contains(LangHelper.GetString("R65590", "年(")) || //R65590=年(
                model.CalFormula.Contains(LangHelper.GetString("R65593", "半年(")) || //R65593=半年(
                model.CalFormula.Contains(LangHelper.GetString("R65596", "季度(")) || //R65596=季度(
                model.CalFormula.Contains(LangHelper.GetString("R65599", "月(")) || //R65599=月(
                model.CalFormula.Contains(LangHelper.GetString("R65602", "周(")) || //R65602=周(
                model.CalFormula.Contains(LangHelper.GetString("R65605", "日(")) ||
                model.CalFormula.Contains("+") || model.CalFormula.Contains("-") || model.CalFormula.Contains("*") ||
                model.CalFormula.Contains("/") ||
                //求和、平均数、最大值、最小值、计数等函数、日期之差
                model.CalFormula.Contains(LangHelper.GetString("R65650", "求和(")) ||
                model.CalFormula.Contains(LangHelper.GetString("R65653", "平均数(")) ||
                model.CalFormula.Contains(LangHelper.GetString("R65656", "最大值(")) ||
                model.CalFormula.Contains(LangHelper.GetString("R65659", "最小值(")) ||
                model.CalFormula.Contains(LangHelper.GetString("R65662", "计数(")) ||
                model.CalFormula.Contains(LangHelper.GetString("R65632", "日期之差(")) //R65632=日期之差(
                )
            {
                // Reached when any marker matches. Each LangHelper lookup falls back to the
                // Chinese default shown, and the test is a plain substring search, so a formula
                // such as 'A-B' counts as numeric through the '-' alone.
                return true;
            }

            return false;
        }

        public static bool IsTxtFld(ES_BITableFieldModel model)
        {
            // Only bound fields can be text here; an unbound calculated field returns false
            // whatever its formula.
            if (model.FldId > 0 && model.DataField != null)
            {
                return model.DataField.BaseType == (int)ESEnums.BITableFieldBaseType.TxtType;
            }

            return false;
        }

        public static bool IsDateTimeFld(ES_BITableFieldModel model)
        {
            if (model.FldId > 0 && model.DataField != null)
            {
                return model.DataField.BaseType == (int)ESEnums.BITableFieldBaseType.DateTimeType;
            }

            return false;
        }

        public static int GetBaseType(ES_BITableFieldModel model)
        {
            // Number is checked first. Because IsDateTimeFld is false for unbound fields, a
            // calculated field resolves to Number when its formula matches a marker and to Txt
            // otherwise. For example, an unbound field with CalFormula '月(Date)' yields
            // NumberType.
            if (IsNumberFld(model))
            {
                return (int)ESEnums.BITableFieldBaseType.NumberType;
            }

            if (IsDateTimeFld(model))
            {
                return (int)ESEnums.BITableFieldBaseType.DateTimeType;
            }

            return (int)ESEnums.BITableFieldBaseType.TxtType;
        }

        /// <summary>
        /// 如果公式里面包含 聚合函数，那么返回100
        /// </summary>
        public static int GetSumModeByCalFormula(ES_BITableFieldModel model)
        {
            //如果是函数字段，那么一定是100
            if (model.CalFormula.Contains(LangHelper.GetString("R65650", "求和") + "(") || //R65650=求和
                model.CalFormula.Contains(LangHelper.GetString("R65653", "平均数") + "(") || //R65653=平均数
                model.CalFormula.Contains(LangHelper.GetString("R65656", "最大值") + "(") || //R65656=最大值
                model.CalFormula.Contains(LangHelper.GetString("R65659", "最小值") + "(") || //R65659=最小值
                model.CalFormula.Contains(LangHelper.GetString("R65662", "计数") + "(") //R65662=计数
               )
            {
                // Any aggregate call in the formula forces NoSum whatever the stored SumMode is;
                // these markers append '(' to each looked-up name.
                return (int)ESEnums.BITableSumMode.NoSum;
            }
            
            if (model.SumMode != (int)ESEnums.BITableSumMode.NoSum)
            {
                return model.SumMode;
            }

            // A stored SumMode equal to NoSum with no aggregate in the formula yields 0 rather
            // than NoSum. For example, SumMode = NoSum with CalFormula '[a]+[b]' returns 0.
            return 0;
        }

        #endregion
    }
}
