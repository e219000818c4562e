/*
 * Business layer for relation nodes that forwards writes, deletes and reads to ES_BITableReNodeDAL
 * with the database name from ES_ApplicationBLL.GetDBName(0). GetList differs from the rest: after
 * the DAL returns the nodes, it loads each node's table through ES_BITableBLL, so callers receive
 * nodes with NodeTable already filled.
 */
using System.Collections.Generic;
using MiviBex.Model;
using MiviBex.DAL;

namespace MiviBex.BLL
{
    /// <summary>
    /// ES_BITableReNodeBLL
    /// </summary>
    public class ES_BITableReNodeBLL
    {
        #region ===ִ==============

        /// <summary>
        /// 基本表关系-小节点
        /// </summary>
        public static int Add(ES_BITableReNodeModel model)
        {
            return ES_BITableReNodeDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Update(ES_BITableReNodeModel model)
        {
            return ES_BITableReNodeDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static int Delete(int id)
        {
            return ES_BITableReNodeDAL.Delete(id, ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteAll()
        {
            return ES_BITableReNodeDAL.DeleteAll(ES_ApplicationBLL.GetDBName(0));
        }

        public static int DeleteByTableId(int tableId)
        {
            return ES_BITableReNodeDAL.DeleteByTableId(tableId, ES_ApplicationBLL.GetDBName(0));
        }

        public static ES_BITableReNodeModel Get(ES_BITableReNodeModel model)
        {
            return ES_BITableReNodeDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }

        public static List<ES_BITableReNodeModel> GetList(ES_BITableReNodeModel model)
        {
            var list = ES_BITableReNodeDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
            // A null list is returned as null and an empty list comes back empty; otherwise one
            // ES_BITableBLL.Get call is made per node, so ten nodes mean ten extra lookups.
            if (list != null)
            {
                foreach (var item in list)
                {
                    item.NodeTable = ES_BITableBLL.Get(new ES_BITableModel { TableId = item.NodeTableId });
                }
            }

            return list;
        }

        #endregion
    }
}
