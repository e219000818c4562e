/*
 * Plain data holders for the web layer: LinkVal carries a link's display text, path and number,
 * LinkPara a link parameter with field, base type, value and filter settings, PostCell one posted
 * cell with position, value, text and picture path, and ConstVal fixed integer type codes.
 */
using CLDBCommon;
using System.Web;
using System.Security.Cryptography;
using ESCore;
using EsWeb.Models;
using Microsoft.AspNetCore.Mvc;

namespace EsWeb.Utility.ESWebCore
{
    public class LinkVal
    {
        public string Disp;
        public string Path;
        public string No;
        /// <summary>
        /// A bare string converts to a LinkVal holding it as No, with Disp and Path left null.
        /// </summary>
        public static implicit operator LinkVal(string val)
        {

            return new LinkVal { No = val };
        }
        /// <summary>
        /// Shows Disp when it is non-empty, otherwise No, which may be null.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Disp))
                return Disp;
            else
                return No;
        }

    }

    /// <summary>
    /// 超链参数
    /// </summary>
    public class LinkPara
    {
        /// <summary>
        /// 关联字段名
        /// </summary>
        public string fld;

        /// <summary>
        /// 关联字段基本类型，为0时在目标表取此字段的基本类型
        /// </summary>
        public CESEnum_BaseType bt;

        /// <summary>
        /// 关联字段值
        /// </summary>
        public string val;

        public int cond;//关联参数过滤条件
        public int fill;//关联参数过滤条件的作用范围
    }

    public class PostCell
    {
        public int t { get; set; }
        public int r { get; set; }//从0开始
        public int c { get; set; }//从0开始
        public string v { get; set; }//数据值
        public string txt { get; set; }//显示值
        public string src { get; set; }//图片路径
        public string s { get; set; }
    }

    /// <summary>
    /// Integer type codes; 1 to 3 mirror the names of the number, string and date storage types
    /// used in localDB.
    /// </summary>
    public class ConstVal
    {
        public const int esTypeNum = 1;
        public const int esTypeString = 2;
        public const int esTypeDate = 3;
        public const int esTypeLogic = 4;
        public const int esTypeVar = 5;
        public const int esTypeNone = 0;
        public const int esTypePic = 6;
        public const int esTypeLink = 7;
        public const int esTypeUrl = 20;
        public const int esTypeFp = 21; //手印指纹
        public const int esType2dBarcode = 22; //二维码
        public const int esTypeEncode = 23; //加密信息
        public const int esTypeSign = 24; //签名
    }
}
