/*
 * Describes a web API message as tables of fields, each located by a JSON path. ESWebApiTab turns
 * its fields into a BOTable definition named apiT plus the table id, with one F-plus-id column per
 * field and four extra columns. It also maps field paths to the names used in the JSON message.
 * ESWebApiFlds and ESWebApiTabs are lists searched linearly by path, returning the first match or
 * null. Tabs find a parent table by cutting the last "[0]" from a table path.
 */
using ESBasic;
using System;
using System.Linq;
using CLDBCommon;

namespace VeltaTra
{

    public class ESWebApiFld
    {
        public ESWebApiFld() { }
        public ESWebApiFld(string fldPath)
        {
            FldPath = fldPath;
        }

        public int ApiTId;
        public int ApiFId;
        /// <summary>
        /// Together with FldName_0 and InnerType_0, these _0 values hold earlier values to compare
        /// against; DefChanged_ uses the name and type pair.
        /// </summary>
        public int ApiFId_0;
        public bool IsShow = false;
        public int L;
        public int D;
        public int FldId;
        public string FldName = "";
        public string FldName_0 = "";
        public string FldPath = "";
        public bool IgnoreQuotation = false;
        public string DefaultVal = "";
        public string ExpV
        {
            get
            {
                // Char and varchar defaults are wrapped in single quotes, while all other base
                // types pass through unchanged. For example, DefaultVal abc with Varchar gives
                // 'abc', 5 with Num gives 5, and an empty DefaultVal gives an empty string.
                if (String.IsNullOrEmpty(DefaultVal))
                {
                    return "";
                }
                else
                {
                    var defaultValue = "";
                    switch (BaseType)
                    {
                        case CESEnum_BaseType.esBaseTypeChar:
                        case CESEnum_BaseType.esBaseTypeVarchar:
                            defaultValue = $"'{DefaultVal}'";
                            break;
                        default:
                            defaultValue = DefaultVal;
                            break;
                    }

                    return defaultValue;
                }
            }
        }
        public string SuccCode = "";
        public string DataType = "";
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
        public string InnerType = "";
        //类型改变之前的类型，保存时用到（必须在这里赋加初始值，不能由访问器生成默认值）
        public string InnerType_0 { get; internal set; }
        internal bool DefChanged_
        {
            // True when either the field name or the inner type differs from its earlier value.
            get { return FldName != FldName_0 || InnerType != InnerType_0; }
        }
    }
    public class ESWebApiFlds : BOList<ESWebApiFld>
    {
        public ESWebApiFld GetFldByPath(string path)
        {
            // Returns the first field whose FldPath equals path exactly, or null when none
            // matches.
            foreach (var fld in this)
            {
                if (fld.FldPath == path)
                {
                    return fld;
                }
            }
            return null;
        }
    }

    public class ESWebApiTab
    {
        public ESWebApiTab() { }

        public ESWebApiTab(string tabPath, CESEnum_WebApiTabType tabType)
        {
            TabPath = tabPath;
            TabType = tabType;
        }

        public int WebApiId;

        public int ApiTId;

        public int ApiTId_0;

        public CESEnum_WebApiTabType TabType;
        public string TabTypeName
        {
            get
            {
                var tabType = "";
                switch (TabType)
                {
                    case CESEnum_WebApiTabType.Simple:
                        tabType = ResourceExternal.LoadResString("85816", "单一项");
                        break;
                    case CESEnum_WebApiTabType.NonObjectArr:
                        tabType = ResourceExternal.LoadResString("85817", "非对象数组");
                        break;
                    case CESEnum_WebApiTabType.ObjectArr:
                        tabType = ResourceExternal.LoadResString("85818", "对象数组");
                        break;
                    default:
                        // Every other TabType gets a fixed literal that is not loaded from
                        // resources.
                        tabType = "未知";
                        break;
                }
                return tabType;
            }
        }
        public string TabName = "";

        public string TabName_0 = "";

        /// <summary>
        /// 表路径
        /// </summary>
        public string TabPath = "";

        public ESWebApiFlds Flds = new ESWebApiFlds();

        public bool IsRequest;

        public int DtId;

        /// <summary>
        /// 系统决定要生成的字段
        /// </summary>
        internal ESWebApiFlds SysFlds = new ESWebApiFlds();

        /// <summary>
        /// 生成表apiTxxx的表结构
        /// </summary>
        internal BOTable LocalTableDef_()
        {
            // For example, ApiTId 15 gives table apiT15, and a field with ApiFId 23 becomes column
            // F23.
            var localTableName = "apiT" + ApiTId.ToString();
            var table = new BOTable();
            table.SetTableName(localTableName);

            bool allowMagicChar = false;
            foreach (var fld in Flds)
            {
                // The allowMagicChar flag is true for every base type except numeric and date, and
                // is passed into each field definition.
                allowMagicChar = fld.BaseType != CESEnum_BaseType.esBaseTypeNum && fld.BaseType != CESEnum_BaseType.esBaseTypeDate;
                // A bigint inner type is stored as a string column instead of the type mapped from
                // BaseType, L and D.
                if (fld.InnerType == "bigint")
                {
                    table.AddField("F" + fld.ApiFId.ToString(), CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, allowMagicChar, true, "", false, false, false);
                }
                else
                {
                    table.AddField("F" + fld.ApiFId.ToString(), DBHelper.BaseType2DataType(fld.BaseType, fld.L, fld.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, allowMagicChar, true, "", false, false, false);
                }
            }

            // Four extra columns follow the API fields, so an API field must not map to kk, rn, cn
            // or mark.
            table.AddField("kk", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            table.AddField("rn", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            table.AddField("cn", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            table.AddField("mark", CLDBCommon.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            return table;
        }

        /// <summary>
        /// 获取某个字段在JSON报文里的字段名称
        /// </summary>
        public string GetFldJsonNameByPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return "";
            }
            // Works on the text after the last dot. When that part ends a bracket-quoted key, the
            // preceding parts are joined back until one containing "['" is reached. The bracket
            // quotes are then removed.
            var parts = path.Split('.');

            var fldLast = parts[parts.Length - 1];

            // $['comQueueSelfresult']['jd'] -- comQueueSelfresult.jd
            if (fldLast.IndexOf("']") > -1)
            {
                var i = parts.Length - 1;
                while (fldLast.IndexOf("['") == -1 && i > 0)
                {
                    fldLast = parts[i - 1] + "." + fldLast;
                    i = i - 1;
                }
                fldLast = fldLast.Replace("['", "");
                fldLast = fldLast.Replace("']", "");
            }

            // For arrays of non-objects, "[0][n]" collapses to n and a remaining "[0]" is dropped.
            // For example, "rows[0][2]" becomes "rows2" and "vals[0]" becomes "vals".
            if (TabType == CESEnum_WebApiTabType.NonObjectArr)
            {
                if (fldLast.Contains("[0][")) // [[][][..] 数组+二维数组
                {
                    fldLast = System.Text.RegularExpressions.Regex.Replace(fldLast, @"\[0\]\[(\d+)\]", "$1");
                }
                fldLast = fldLast.Replace("[0]", ""); // [][][]二维数组
            }
            return fldLast;
        }
        public string GetFldJsonName(int apiFId)
        {
            return apiFId.ToString();
        }
        /// <summary>
        /// 接口定义字段名称转换json字段名
        /// </summary>
        /// <param name="fxxx">Fxxx</param>
        public string GetFldJsonName(string fxxx)
        {
            // Drops the first character and parses the rest, so "F23" yields "23". Text whose
            // remainder is not an integer makes int.Parse throw.
            var apiFId = int.Parse(fxxx.Substring(1));
            return GetFldJsonName(apiFId);
        }

        public string MakeUniqueFldName(ESWebApiFld fld, string fldName)
        {
            bool isNameOk = false;
            while (!isNameOk)
            {
                isNameOk = true;
                foreach (var f in Flds)
                {
                    // The field itself is skipped by comparing paths. Each clash appends "_1" and
                    // restarts the scan, so if "amt" and "amt_1" are both taken, the result is
                    // "amt_1_1".
                    if (fld.FldPath != f.FldPath && f.FldName == fldName)
                    {
                        fldName += "_1";
                        isNameOk = false;
                        break;
                    }
                }
            }
            return fldName;
        }
    }

    public class ESWebApiTabs : BOList<ESWebApiTab>
    {
        public ESWebApiTab GetTabByFldPath(string path)
        {
            // Returns the first tab, in list order, holding a field with this exact path.
            foreach (var tab in this)
            {
                foreach (var fld in tab.Flds)
                {
                    if (fld.FldPath == path)
                    {
                        return tab;
                    }
                }
            }
            return null;
        }

        public ESWebApiTab GetTabByPath(string path)
        {
            foreach (var tab in this)
            {
                if (tab.TabPath == path) return tab;
            }
            return null;
        }

        public ESWebApiFld GetReturnCodeFld()
        {
            if (Count == 0)
            {
                return null;
            }

            // Returns the first field with a non-empty SuccCode, scanning tabs and then fields in
            // list order.
            foreach (var tab in this)
            {
                foreach (var fld in tab.Flds)
                {
                    if (!String.IsNullOrEmpty(fld.SuccCode))
                    {
                        return fld;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// 返回报文中是否有“前台是否显示”表达式
        /// </summary>
        public bool HasIsShowFld()
        {
            if (Count == 0)
            {
                return false;
            }

            foreach (var tab in this)
            {
                foreach (var fld in tab.Flds)
                {
                    if (fld.IsShow)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public ESWebApiTab SimpleTab
        {
            get
            {
                // Returns the first Simple tab; any later Simple tabs are never returned.
                foreach (var tab in this)
                {
                    if (tab.TabType == CESEnum_WebApiTabType.Simple)
                    {
                        return tab;
                    }
                }
                return null;
            }
        }

        public ESWebApiTab ParentApiTId(string tabPath)
        {
            if (!tabPath.Contains("[0]"))
            {
                return null;
            }
            else
            {
                // Cuts at the last "[0]", so "$.a[0].b[0]" looks up the tab whose path is
                // "$.a[0].b". A path without "[0]" returns null.
                var path = tabPath.Substring(0, tabPath.LastIndexOf("[0]"));
                return GetTabByPath(path);
            }
        }
    }
}
