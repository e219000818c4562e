/*
 * Forwards add, update, delete, delete-all, single reads and list reads of ES_BITableReFldModel
 * records to ES_BITableReFldDAL, adding the database name from ES_ApplicationBLL.GetDBName(0) to
 * each call; no validation or defaulting happens here.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BITableReFldBLL
    /// </summary>
    public class ES_BITableReFldBLL
    {
        #region =====ִ==============

        public static int Add(ES_BITableReFldModel model)
        {
            return ES_BITableReFldDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BITableReFldModel model)
        {
            return ES_BITableReFldDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BITableReFldDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteAll()
        {
            return ES_BITableReFldDAL.DeleteAll(ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// The model is the lookup argument for the DAL, which decides which of its fields are
        /// used; the result is returned as is.
        /// </summary>
        public static ES_BITableReFldModel Get(ES_BITableReFldModel model)
        {
            return ES_BITableReFldDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BITableReFldModel> GetList(ES_BITableReFldModel model)
        {
            return ES_BITableReFldDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        #endregion
    }
}
