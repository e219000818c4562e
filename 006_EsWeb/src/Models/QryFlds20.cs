using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{
    /// <summary>
    /// 字段类
    /// </summary>
    public class QryFlds20 : List<cESQryFld>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public QryFlds20()
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public QryFlds20(IEnumerable<cESQryFld> collection) : base(collection)
        {
        }

        /// <summary>
        /// 字段
        /// </summary>
        /// <param name="fldId"></param>
        /// <returns></returns>
        public cESQryFld ItemById(int fldId)
        {
            // Returns the first field whose FldId matches, or null when none does.
            return this.FirstOrDefault(t => t.FldId == fldId);
        }
        
        /// <summary>
        /// 根据名称获取字段信息
        /// </summary>
        /// <param name="fldName"></param>
        /// <returns></returns>
        public cESQryFld Item(string fldName)
        {
            // Matches FldName exactly and case-sensitively. An alias is not looked at, and null
            // comes back when nothing matches.
            return this.FirstOrDefault(t => t.FldName == fldName);
        }
    }

}
