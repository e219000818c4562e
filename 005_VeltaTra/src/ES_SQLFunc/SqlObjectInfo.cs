/*
 * Holds a database routine's name and kind, and maps the kind codes read from different catalogs
 * onto Enum_SqlObjectType. From that kind it also derives whether a result set is guaranteed,
 * possible, or can be gathered into a value. Type is set through one of the TypeString2Enum
 * variants, which throw ESCustomedException on an unknown code and leave Type unchanged.
 */
#region 引用命名空间
using System;
using System.Web;
using System.Data.Common;
using CLDBCommon;
#endregion

namespace ES_SQLFunc
{
    /// <summary>
    /// 对象信息
    /// </summary>
    public class SqlObjectInfo
    {
        /// <summary>
        /// 对象类型
        /// </summary>
        public Enum_SqlObjectType Type = Enum_SqlObjectType.P;
        /// <summary>
        /// 对象名称
        /// </summary>
        public string Name = "";
        /// <summary>
        /// 存储过程执行后，留下结果，就会插入到这个表中
        /// </summary>
        private const string Prefix = "ES_Res_";
        /// <summary>
        /// A Name of "Calc" gives "ES_Res_Calc"; the value is recomputed from Name on every read.
        /// </summary>
        internal string ResTabName
        {
            get { return Prefix + this.Name; }
        }
        /// <summary>
        /// 从字符串转化为枚举
        /// </summary>
        internal void TypeString2Enum(string typeName)
        {
            // The input is trimmed but compared case-sensitively, so " FN " maps to FN while "fn"
            // throws.
            switch (typeName.Trim())
            {
                case "P": this.Type = Enum_SqlObjectType.P; break;
                case "FN": this.Type = Enum_SqlObjectType.FN; break;
                case "TF": this.Type = Enum_SqlObjectType.TF; break;
                case "IF": this.Type = Enum_SqlObjectType.IF; break;
                default: throw new ESCustomedException("unknow " + typeName);
            }
        }
        /// <summary>
        /// 从达梦的值，转换为枚举
        /// </summary>
        internal void TypeString2Enum_DM(string objType, string pipelined)
        {
            // Only PROCEDURE and FUNCTION are accepted after trimming and upper-casing; a function
            // becomes TF when pipelined equals YES in any letter case, and FN otherwise.
            switch (objType.Trim().ToUpper())
            {
                case "PROCEDURE":
                    this.Type = Enum_SqlObjectType.P; break;
                case "FUNCTION":
                    if (pipelined.ToUpper() == "YES")
                        this.Type = Enum_SqlObjectType.TF;
                    else
                        this.Type = Enum_SqlObjectType.FN;
                    break;
                default: throw new ESCustomedException("unknow " + objType);
            }
        }
        /// <summary>
        /// 从金仓的值，转换为枚举
        /// </summary>
        internal void TypeString2Enum_KB(string prokind, int proretset)
        {
            // prokind P maps to P; F maps to TF when proretset is exactly 1 and to FN for any
            // other value, so IF is never produced here.
            switch (prokind.Trim().ToUpper())
            {
                case "P": this.Type = Enum_SqlObjectType.P; break;
                case "F":
                    if (proretset == 1)
                    {
                        this.Type = Enum_SqlObjectType.TF;
                    }
                    else
                        this.Type = Enum_SqlObjectType.FN;
                    break;
                default: throw new ESCustomedException("unknow " + prokind);
            }
        }

        /// <summary>
        /// 从Gauss的值，转换为枚举
        /// </summary>
        internal void TypeString2Enum_OpenGauss(string prokind, int proretset)
        {
            // Uses the same mapping as TypeString2Enum_KB.
            switch (prokind.Trim().ToUpper())
            {
                case "P": this.Type = Enum_SqlObjectType.P; break;
                case "F":
                    if (proretset == 1)
                    {
                        this.Type = Enum_SqlObjectType.TF;
                    }
                    else
                        this.Type = Enum_SqlObjectType.FN;
                    break;
                default: throw new ESCustomedException("unknow " + prokind);
            }
        }
        /// <summary>
        /// 必有结果集
        /// </summary>
        internal bool MustBeReturnRecordset
        {
            get
            {
                // Among the four types set by these methods, each one makes exactly one of this
                // property, ValueBeRecordset and MayBeReturnRecordset true.
                return this.Type == Enum_SqlObjectType.IF
                    || this.Type == Enum_SqlObjectType.TF;
            }
        }
        /// <summary>
        /// 值可以是记录集（将多行值组合起来）
        /// </summary>
        internal bool ValueBeRecordset
        {
            get
            {
                return this.Type == Enum_SqlObjectType.FN;
            }
        }
        /// <summary>
        /// 可能有结果集
        /// </summary>
        internal bool MayBeReturnRecordset
        {
            get
            {
                return this.Type == Enum_SqlObjectType.P;
            }
        }
        public string RecordsetCols = "";
    }

}
