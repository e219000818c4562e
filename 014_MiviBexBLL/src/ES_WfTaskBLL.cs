/*
 * Passes workflow task lookups to the data layer with the application's database name; GetList
 * selects by object ID.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{   
	public class ES_WfTaskBLL
    {
		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_WfTaskModel Get(ES_WfTaskModel model) 
		{
			return ES_WfTaskDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_WfTaskModel> GetList(int objId)
		{
			return ES_WfTaskDAL.GetList(objId, ES_ApplicationBLL.GetDBName());
		}
    }
}
