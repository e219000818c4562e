/*
 * Business-layer access to the fields of BI chart components, plus display helpers for those
 * fields. Loaded fields get their linked drill, and in GetList also their table field from a list
 * the caller supplies. The name helpers build a header from the rename or the table field name,
 * then may add a date-group or summary-mode suffix. NumberTitleFMT and NumberFMT apply the field's
 * format settings to the header and to each value.
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    //统计图表字段（图表设计）
    public class ES_BIAnalyseFldBLL
    {
        #region 添加ES_BIAnalyseFld数据
        /// <summary>
        /// 添加ES_BIAnalyseFld底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseFld数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Add(ES_BIAnalyseFldModel model)
        {
            // Null Rename and format texts are stored as empty strings.
            model.Rename = model.Rename ?? string.Empty;
            model.FormatUnit = model.FormatUnit ?? string.Empty;
            model.FormatPrefix = model.FormatPrefix ?? string.Empty;
            model.FormatSuffix = model.FormatSuffix ?? string.Empty;
            return ES_BIAnalyseFldDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 更新ES_BIAnalyseFld数据
        /// <summary>
        /// 更新ES_BIAnalyseFld底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseFld数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Update(ES_BIAnalyseFldModel model)
        {
            return ES_BIAnalyseFldDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 更新ES_BIAnalyseFld底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseFld数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int UpdateStatus(ES_BIAnalyseFldModel model)
        {
            // UpdateStatus and UpdateStyles each pass the whole model to their own DAL method,
            // which decides the columns it writes.
            return ES_BIAnalyseFldDAL.UpdateStatus(model, ES_ApplicationBLL.GetDBName(0));
        }
        public static int UpdateStyles(ES_BIAnalyseFldModel model)
        {
            return ES_BIAnalyseFldDAL.UpdateStyles(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 删除数据
        /// <summary>
        /// 删除ES_BIAnalyseFld底层数据
        /// </summary>
        /// <param name="id">ES_BIAnalyseFld数据主键</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Delete(int id)
        {
            return ES_BIAnalyseFldDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 删除ES_BIAnalyseFld底层数据
        /// </summary>
        /// <param name="CId">ES_BIAnalyseFld数据主键</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int DeleteByCId(int CId)
        {
            return ES_BIAnalyseFldDAL.DeleteByCId(CId, ES_ApplicationBLL.GetDBName(0));
        }
        public static int DeleteStatus(int cid)
        {
            // Takes the component id, like DeleteByCId.
            return ES_BIAnalyseFldDAL.DeleteStatus(cid, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 获取ES_BIAnalyseFld数据
        /// <summary>
        /// 获取ES_BIAnalyseFld数据实体
        /// </summary>
        /// <param name="model">ES_BIAnalyseFld条件实体</param>
        /// <returns>ES_BIAnalyseFld数据实体</returns>
        public static ES_BIAnalyseFldModel Get(ES_BIAnalyseFldModel model)
        {
            // When DrillId is positive, the linked drill is fetched with a second query and
            // attached as BIAnalyseDrill.
            var analyseFld = ES_BIAnalyseFldDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
            if (analyseFld.DrillId > 0)
            {
                analyseFld.BIAnalyseDrill = ES_BIAnalyseDrillBLL.Get(new ES_BIAnalyseDrillModel()
                {
                    DrillId = analyseFld.DrillId
                });
            }
            return analyseFld;
        }

        /// <summary>
        /// 获取ES_BIAnalyseFld数据实体集合
        /// </summary>
        /// <param name="model">ES_BIAnalyseFld条件实体</param>
        /// <returns>ES_BIAnalyseFld数据实体集合</returns>
        public static List<ES_BIAnalyseFldModel> GetList(ES_BIAnalyseFldModel model, List<ES_BITableFieldModel> tfList)
        {
            // TableFldId is resolved against the caller's tfList, not the database. BITableField
            // is null when tfList has no match, and it is not assigned when tfList is null. Each
            // field with a DrillId runs one more query.
            List<ES_BIAnalyseFldModel> biafs = ES_BIAnalyseFldDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
            foreach (var fld in biafs)
            {
                if (fld.TableFldId > 0 && tfList != null)
                {
                    fld.BITableField = (tfList.FirstOrDefault(o => o.TableFldId == fld.TableFldId));
                }
                if (fld.DrillId > 0)
                {
                    fld.BIAnalyseDrill = ES_BIAnalyseDrillBLL.Get(new ES_BIAnalyseDrillModel()
                    {
                        DrillId = fld.DrillId
                    });
                }
            }
            return biafs;
        }
        public static string GetFldName(ES_BIAnalyseFldModel fld)
        {
            if (fld == null)
                return "";
            // Rename takes precedence. If it is blank, the table field's name is used, and if that
            // is also missing the result is "".
            string fldName = fld.Rename;
            if (string.IsNullOrWhiteSpace(fldName))
                fldName = fld.BITableField != null ? ES_BITableBLL.GetFldName(fld.BITableField, false) : "";

            return fldName;
        }

        public static string GetFinalFldName(ES_BIAnalyseFldModel fld)
        {
            return GetFinalFldName(GetFldName(fld), fld);
        }

        /// <summary>
        /// 得到统计图表最后字段名
        /// 如果是维度字段，则加日期类型(日、周)
        /// 如果是度量字段，则加汇总方式(平均、总和、最大、最小)
        /// </summary>
        /// <param name="fldName"></param>
        /// <param name="fld"></param>
        /// <returns></returns>
        public static string GetFinalFldName(string fldName, ES_BIAnalyseFldModel fld)
        {
            // Dimension: only an Axis 1 field whose data field has BaseType 3 and a positive
            // DateGroupType gets the date-group suffix. Measure: Axis 3 with a non-zero SumMode
            // gets the summary suffix. In both cases the suffix is added only when Rename is
            // blank, so a renamed field keeps its name exactly.
            if (fld.Axis == 1 && fld.BITableField != null && fld.BITableField.DataField != null && fld.BITableField.DataField.BaseType == 3)//维度
            {
                if (fld.DateGroupType > 0)
                {
                    fldName += string.IsNullOrWhiteSpace(fld.Rename) ? ES_BIComponentBLL.GetDateGroupTypeRazorName(fld.DateGroupType) : "";
                }
            }
            else if (fld.Axis == 3 && fld.SumMode != 0)//度量
            {
                fldName += string.IsNullOrWhiteSpace(fld.Rename) ? ES_BIComponentBLL.GetSumModeRazorName(fld) : "";
            }
            return fldName;
        }

        public static string GetFinalFldName2(string fldName, ES_BIAnalyseFldModel fld)
        {
            // Same as GetFinalFldName, except that any axis other than 3 can get the date-group
            // suffix, not only Axis 1.
            if (fld.Axis != 3 && fld.BITableField != null && fld.BITableField.DataField != null && fld.BITableField.DataField.BaseType == 3)//维度
            {
                if (fld.DateGroupType > 0)
                {
                    fldName += string.IsNullOrWhiteSpace(fld.Rename) ? ES_BIComponentBLL.GetDateGroupTypeRazorName(fld.DateGroupType) : "";
                }
            }
            else if (fld.Axis == 3 && fld.SumMode != 0)//度量
            {
                fldName += string.IsNullOrWhiteSpace(fld.Rename) ? ES_BIComponentBLL.GetSumModeRazorName(fld) : "";
            }
            return fldName;
        }
        #endregion

        #region 数字格式化
        public static string NumberTitleFMT(string fldName, ES_BIAnalyseFldModel afld)
        {
            // FormatType 0 returns the name unchanged. Type 2 gives "Rate" with suffix "x" →
            // "Rate(%x)". Other types wrap non-blank parts, so prefix "$" and suffix "k" on
            // "Sales" → "($)Sales(k)".
            if (afld.FormatType == 0)
            {
                return fldName;
            }
            else if (afld.FormatType == 2)
            {
                return fldName + "(%" + afld.FormatSuffix + ")";
            }
            if (!string.IsNullOrWhiteSpace(afld.FormatPrefix))
            {
                fldName = "(" + afld.FormatPrefix + ")" + fldName;
            }
            if (!string.IsNullOrWhiteSpace(afld.FormatSuffix))
            {
                fldName = fldName + "(" + afld.FormatSuffix + ")";
            }
            return fldName;
        }
        public static object NumberFMT(object o, ES_BIAnalyseFldModel afld)
        {
            // Null or blank values become "" whatever the format type.
            if (o == null || string.IsNullOrWhiteSpace(ConvertHelper.ToString(o)))
            {
                return "";
            }
            if (afld.FormatType == 0)
            {
                //维度字段不作数字格式化
                if (afld.FastCalMode > BI_FCMType.SumRate && afld.FastCalMode < BI_FCMType.GmRate)
                {
                    return o;
                }
                // In FormatType 0, values of a FastCalMode strictly between SumRate and GmRate
                // come back untouched. Otherwise only fields whose data field has BaseType 1 are
                // rounded to two places, e.g. 3.14159 → "3.14".
                if (afld.BITableField != null && afld.BITableField.DataField != null && afld.BITableField.DataField.BaseType == 1)
                {
                    o = ConvertHelper.ToDecimal(o).ToString("F2");
                }
                return o;
            }
            if (afld.FormatType == 4)
            {
                // FormatType 4 formats the value as a date, using FormatUnit as the pattern.
                // Values not recognised as dates are returned as is.
                string strVal = ConvertHelper.ToString(o);
                if (string.IsNullOrEmpty(strVal))
                {
                    return o;
                }
                if (!DateTimeHelper.IsDateTime(strVal))
                {
                    return o;
                }
                return DateTime.Parse(strVal).ToString(afld.FormatUnit);
            }
            // For types 1 and 2 the value is divided by 10000, 1000000 or 100000000 when
            // FormatUnit equals the localized text of R65364, R65365 or R65366. Any other unit
            // leaves it unscaled. Other format types skip scaling but are still rounded below.
            decimal val = ConvertHelper.ToDecimal(o);
            if (afld.FormatType == 1 || afld.FormatType == 2)
            {
                if (afld.FormatUnit == LangHelper.GetString("R65364"))
                {
                    val = val / (decimal)10000;
                }
                else if (afld.FormatUnit == LangHelper.GetString("R65365"))
                {
                    val = val / (decimal)1000000;
                }
                else if (afld.FormatUnit == LangHelper.GetString("R65366"))
                {
                    val = val / (decimal)100000000;
                }
            }

            if (afld.FormatType == 2)
            {
                // Percent: 0.1234 with FormatNum 1 → 12.34 → "12.3", then "%" is appended →
                // "12.3%".
                val = val * (decimal)100;
            }

            string str = "";
            // "N" adds the current culture's group separators, e.g. 1234567.891 with FormatNum 2 →
            // "1,234,567.89" in a comma-grouping culture. "F" gives "1234567.89".
            if (afld.ThousandSymbol)
            {
                str = val.ToString("N" + afld.FormatNum.ToString());
            }
            else
            {
                str = ConvertHelper.ToDecimal(val).ToString("F" + afld.FormatNum.ToString());
            }
            if (afld.FormatType == 2)
            {
                str = str + "%";
            }
            return str;
        }
        #endregion
    }
}
