/*
 * Passes each create, update, delete, single-read and list request for component jump records
 * straight to ES_BIComponentJumpDAL. It adds only the database name that
 * ES_ApplicationBLL.GetDBName resolves on every call, and returns the data layer's results
 * unchanged.
 */
using MiviBex.DAL;
using MiviBex.Model;
using System.Collections.Generic;

namespace MiviBex.BLL
{
    public class ES_BIComponentJumpBLL
    {
        public static int Add(ES_BIComponentJumpModel model)
        {
            return ES_BIComponentJumpDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Update(ES_BIComponentJumpModel model)
        {
            return ES_BIComponentJumpDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Delete(int id)
        {
            return ES_BIComponentJumpDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        public static ES_BIComponentJumpModel Get(ES_BIComponentJumpModel model)
        {
            return ES_BIComponentJumpDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_BIComponentJumpModel> GetList(ES_BIComponentJumpModel model)
        {
            return ES_BIComponentJumpDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

    }

}
