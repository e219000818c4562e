using System.Linq;

namespace EsWeb.Models
{
    /// <summary>
    /// Qry子表   
    /// </summary>
    public class QrySubTab20
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public QrySubTab20()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="tab"></param>
        public QrySubTab20(cESQrySubTab tab)
        {
            // The new QryFlds20 holds the same cESQryFld objects as tab.Flds, so a change to a
            // field shows through both.
            Flds = new QryFlds20(tab.Flds);
            DtId = tab.DtId;
            DtName = tab.DtName;
            JoinCond = tab.JoinCond;
        }

        /// <summary>
        /// 字段信息
        /// </summary>
        public QryFlds20 Flds { get; set; }

        /// <summary>
        /// 子表表id
        /// </summary>
        public int DtId { get; set; }

        /// <summary>
        /// 子表名称
        /// </summary>
        public string DtName { get; set; }

        /// <summary>
        /// 连接条件
        /// </summary>
        public string JoinCond { get; set; }

        /// <summary>
        /// 获取一个字段信息
        /// </summary>
        /// <param name="fldName"></param>
        /// <returns></returns>
        public cESQryFld Fld(string fldName)
        {
            // Same lookup as QryFlds20.Item: exact FldName, first match, null if absent.
            return Flds.FirstOrDefault(t => t.FldName == fldName);
        }
    }
}
