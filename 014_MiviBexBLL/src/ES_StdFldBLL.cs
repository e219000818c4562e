/*
 * Passes standard field view lookups to the data layer together with the application's database
 * name from ES_ApplicationBLL. Get and GetList filter on a model, while GetListByStdId and
 * GetListByObjId each select by one integer ID. No checks or changes are made to the input or the
 * results.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 标准字段视图
	/// </summary>
	public class ES_StdFldBLL
    {
        
		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_StdFldModel Get(ES_StdFldModel model) 
		{
			return ES_StdFldDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_StdFldModel> GetList(ES_StdFldModel model)
		{
			return ES_StdFldDAL.GetList(model, ES_ApplicationBLL.GetDBName());
		}
        /// <summary>
        /// 获得标准字段视图列表
        /// </summary>
        public static List<ES_StdFldModel> GetListByStdId(int stdId)
        {
            return ES_StdFldDAL.GetListByStdId(stdId, ES_ApplicationBLL.GetDBName());
        }
        /// <summary>
        /// 获得标准字段视图列表
        /// </summary>
        public static List<ES_StdFldModel> GetListByObjId(int objId)
        {
            return ES_StdFldDAL.GetListByObjId(objId, ES_ApplicationBLL.GetDBName());
        }
    }
}
