/*
 * Business layer for table relation groups that passes each operation to ES_BITableReGroupDAL with
 * the database name from ES_ApplicationBLL.GetDBName(0). Only Add alters its input before the
 * call. DeleteByTableId removes groups by the owning table id rather than by the group's own id.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    ///ES_BITableReGroupBLL
    /// </summary>
    public class ES_BITableReGroupBLL
    {
        #region ===ִ==============

        public static int Add(ES_BITableReGroupModel model)
        {
            // Replaces a null FilterCond or RuleSpec with an empty string on the caller's own
            // model, so the DAL receives non-null text; Update has no such step and passes nulls
            // through.
            model.FilterCond = model.FilterCond ?? string.Empty;
            model.RuleSpec = model.RuleSpec ?? string.Empty;

            return ES_BITableReGroupDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BITableReGroupModel model)
        {
            return ES_BITableReGroupDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BITableReGroupDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteAll()
        {
            return ES_BITableReGroupDAL.DeleteAll(ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteByTableId(int tableId)
        {
            return ES_BITableReGroupDAL.DeleteByTableId(tableId, ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BITableReGroupModel Get(ES_BITableReGroupModel model)
        {
            return ES_BITableReGroupDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BITableReGroupModel> GetList(ES_BITableReGroupModel model)
        {
            return ES_BITableReGroupDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }

        #endregion
    }
}
