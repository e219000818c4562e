using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 系统信息
	/// </summary>
	public class ES_SysInfoBLL
    {
        
	    /// <summary>
        /// 获得系统信息
        /// </summary>
        public static ES_SysInfoModel Get()
        {
            // No database name is passed here, unlike the other lookups.
            return ES_SysInfoDAL.Get();
        }
    }
}
