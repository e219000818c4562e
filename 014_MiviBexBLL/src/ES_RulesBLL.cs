/*
 * Passes rule lookups to the data layer together with the application's database name. Get and
 * GetList match on the fields of a model, and GetListByObjId selects by an integer object ID.
 */
using System.Collections.Generic;
using MiviBex.DAL;
using MiviBex.Model;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 检核规则表
	/// </summary>
	public class ES_RulesBLL
    {

        public static ES_RulesModel Get(ES_RulesModel model)
        {
            return ES_RulesDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RulesModel> GetList(ES_RulesModel model)
        {
            return ES_RulesDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RulesModel> GetListByObjId(int objId)
        {
            return ES_RulesDAL.GetListByObjId(objId, ES_ApplicationBLL.GetDBName());
        }
    }
}
