using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{
    /// <summary>
    /// 后端查询信息
    /// 用于包含了子表就不能被直接序列化，因此需要格式化一下
    /// </summary>
    public class Qry20
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public Qry20()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="qry"></param>
        public Qry20(cESQry qry)
        {
            // Subtables are rebuilt as QrySubTab20 lists so the result serializes as plain lists.
            Id = qry.Id;
            Ds = qry.Ds;
            Flds = new QryFlds20(qry.Flds);
            SubTabs = new List<QrySubTab20>(qry.SubTabs.Select(t => new QrySubTab20(t)));
        }

        /// <summary>
        /// 查询编号
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 主表信息
        /// </summary>
        public CESType_StdDt Ds { get; set; }

        /// <summary>
        /// 字段信息
        /// </summary>
        public QryFlds20 Flds { get; set; }

        /// <summary>
        /// 子表
        /// </summary>
        public List<QrySubTab20> SubTabs { get; set; }

        /// <summary>
        /// 根据表id获取子表信息
        /// </summary>
        /// <param name="dtId"></param>
        /// <returns></returns>
        public QrySubTab20 SubTabById(int dtId)
        {
            // Returns null when no subtable has this DtId.
            return SubTabs.FirstOrDefault(t => t.DtId == dtId);
        }

        /// <summary>
        /// 字段
        /// </summary>
        /// <param name="fldName"></param>
        /// <returns></returns>
        public cESQryFld Fld(string fldName)
        {
            // Searches only the main-table fields, by exact FldName.
            return Flds.FirstOrDefault(t => t.FldName == fldName);
        }
    }
}
