/*
 * Business layer for table relations: every method hands its argument to the same-named
 * ES_BITableRelationDAL method along with the database name from ES_ApplicationBLL.GetDBName(0),
 * and returns the DAL result directly.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BITableRelationBLL
    /// </summary>
    public class ES_BITableRelationBLL
    {
        #region ===ִ==============

        public static int Add(ES_BITableRelationModel model)
        {
            return ES_BITableRelationDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BITableRelationModel model)
        {
            return ES_BITableRelationDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BITableRelationDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteAll()
        {
            return ES_BITableRelationDAL.DeleteAll(ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// Deletes by the table id passed in, unlike Delete, which takes the relation's own id; the
        /// DAL decides which relations match that table.
        /// </summary>
        public static int DeleteByTableId(int tableId)
        {
            return ES_BITableRelationDAL.DeleteByTableId(tableId, ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BITableRelationModel Get(ES_BITableRelationModel model)
        {
            return ES_BITableRelationDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// Unlike the node list, relations come back without any related data loaded here.
        /// </summary>
        public static List<ES_BITableRelationModel> GetList(ES_BITableRelationModel model)
        {
            return ES_BITableRelationDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        #endregion
    }
}
