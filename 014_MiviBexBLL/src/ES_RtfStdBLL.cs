/*
 * Forwards queries to ES_RtfStdDAL, passing the application database name from
 * ES_ApplicationBLL.GetDBName with each call.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    public class ES_RtfStdBLL
    {
        public static ES_RtfStdModel Get(ES_RtfStdModel model)
        {
            return ES_RtfStdDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RtfStdModel> GetList(ES_RtfStdModel model)
        {
            return ES_RtfStdDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RtfStdModel> GetListByObjId(int objId)
        {
            return ES_RtfStdDAL.GetListByObjId(objId, ES_ApplicationBLL.GetDBName());
        }
    }
}
