/*
 * Forwards queries to ES_RttsDAL, passing the application database name from
 * ES_ApplicationBLL.GetDBName with each call.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    public class ES_RttsBLL
    {
        public static ES_RttsModel Get(ES_RttsModel model)
        {
            return ES_RttsDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RttsModel> GetList(ES_RttsModel model)
        {
            return ES_RttsDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RttsModel> GetList(int objId)
        {
            return ES_RttsDAL.GetList( objId, ES_ApplicationBLL.GetDBName());
        }
    }
}
