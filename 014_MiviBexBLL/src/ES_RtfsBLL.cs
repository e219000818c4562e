/*
 * Forwards queries to ES_RtfsDAL, passing the application database name from
 * ES_ApplicationBLL.GetDBName with each call.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    public class ES_RtfsBLL
    {
        public static ES_RtfsModel Get(ES_RtfsModel model)
        {
            return ES_RtfsDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RtfsModel> GetList(ES_RtfsModel model)
        {
            return ES_RtfsDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RtfsModel> GetListByObjId(int objId)
        {
            return ES_RtfsDAL.GetListByObjId(objId, ES_ApplicationBLL.GetDBName());
        }
    }
}
