/*
 * Passes template lookups to the data layer with the application's database name; Get returns one
 * entity and GetList a list.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 模板基类
	/// </summary>
	public class ES_TmpBLL
    {
        

		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_TmpModel Get(ES_TmpModel model) 
		{
			return ES_TmpDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_TmpModel> GetList(ES_TmpModel model)
		{
			return ES_TmpDAL.GetList(model, ES_ApplicationBLL.GetDBName());
		}
    }
}
