/*
 * Forwards fill-standard queries to ES_FillStdDAL, each with the application database name.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    public class ES_FillStdBLL
    {
        public static ES_FillStdModel Get(ES_FillStdModel model)
        {
            return ES_FillStdDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_FillStdModel> GetList(ES_FillStdModel model)
        {
            return ES_FillStdDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static ES_FillStdModel Get(int objId)
        {
            return ES_FillStdDAL.Get(objId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// stdType defaults to 0 and is passed through unchanged.
        /// </summary>
        public static List<ES_FillStdModel> GetListByObjId(int objId, int stdType = 0)
        {
            return ES_FillStdDAL.GetListByObjId(objId, stdType, ES_ApplicationBLL.GetDBName());
        }
    }
}
