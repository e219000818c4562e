/*
 * ESTmpNotice holds one notice's settings as public fields on top of the BOItem base, and
 * ESTmpNotices is its list type. After a save, the object is marked as stored and Expr_0 is set to
 * Expr.
 */
using CLDBCommon;
using ESBaseII;
using System.Xml.Serialization;

namespace ESBaseII
{
    /// <summary>
    /// 临时批注对象类
    /// </summary>
    public class ESTmpNotice : BOItem
    {
        public int AppId=0;                 //应用程序号，见CESEnum_AppNo枚举常量
        public bool  ExpHasSysDate=false;   //表达式中是否包括系统日期，用于指示采集事务是否有截至日
        public bool HasEndTime = false;     //是否有截至日，表示采集已经结束，无法输入
        public int ValidDays = 0;           //事项有效期，单位天，0表示永久
        /// <summary>
        /// After a save, the current expression becomes the baseline that later edits to Expr are
        /// compared against.
        /// </summary>
        internal override void AfterSave_()
        {
            ExistsInDB = true;
            this.Expr_0 = this.Expr;
        }
        public string RtId = "";
        public string RtName = "";
        public string Expr = "";
        internal string Expr_0 = "";
        public string Spec = "";
        public string Db = "";
        public ESTmpNotice(){}
    }

    /// <summary>
    /// 临时批注对象集合类
    /// </summary>
    public class ESTmpNotices : BOList<ESTmpNotice> { public ESTmpNotices() { } }
}
