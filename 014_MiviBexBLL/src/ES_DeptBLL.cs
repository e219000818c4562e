/*
 * Forwards department lookups to ES_DeptDAL with the application database name. It also serializes
 * all departments as tree nodes linked by DeptId and SuperId.
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    public class ES_DeptBLL
    {

        public static ES_DeptModel Get(ES_DeptModel model)
        {
            return ES_DeptDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_DeptModel> GetList(ES_DeptModel model)
        {
            return ES_DeptDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static string GetZNode(int[] selDeptIds = null)
        {
            // Passes a null filter. Every node is open and not clickable, and a node is checked
            // when its DeptId is in selDeptIds. A null array leaves every node unchecked.
            return ConvertHelper.ToJson(
                GetList(null).Select(c => new { id = c.DeptId, pId = c.SuperId, name = c.DeptName, click = false, open = true, @checked = selDeptIds != null && selDeptIds.Contains(c.DeptId) ? true : false }).ToList());
        }
    }
}
