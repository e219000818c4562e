/*
 * Passes rule fill lookups straight to the data layer and adds the application's database name
 * from ES_ApplicationBLL to each call. Get returns one record matched from the model, GetList a
 * list filtered by the model, and GetListByRuleId those for one rule ID.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 强制数据类型
	/// </summary>
	public class ES_RuleFillBLL
    {

		/// <summary>
		/// 获得单个实体
		/// </summary>
		public static ES_RuleFillModel Get(ES_RuleFillModel model) 
		{
			return ES_RuleFillDAL.Get(model, ES_ApplicationBLL.GetDBName());
		}

		/// <summary>
		/// 获得实体列表
		/// </summary>
		public static List<ES_RuleFillModel> GetList(ES_RuleFillModel model)
		{
			return ES_RuleFillDAL.GetList(model, ES_ApplicationBLL.GetDBName());
		}
        /// <summary>
        /// 获得强制数据类型列表
        /// </summary>
        public static List<ES_RuleFillModel> GetListByRuleId(string ruleId)
        {
            return ES_RuleFillDAL.GetListByRuleId(ruleId, ES_ApplicationBLL.GetDBName());
        }
    }
}
