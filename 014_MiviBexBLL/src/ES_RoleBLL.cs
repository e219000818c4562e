/*
 * Forwards role queries to ES_RoleDAL and serializes roles and role classes as tree-node JSON.
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiviBex.BLL
{
    public class ES_RoleBLL
    {

        public static ES_RoleModel Get(ES_RoleModel model)
        {
            return ES_RoleDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_RoleModel> GetList(ES_RoleModel model)
        {
            return ES_RoleDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static string GetZNode()
        {
            // Produces a flat list: every role gets pId 0, is clickable and starts closed.
            return ConvertHelper.ToJson(GetList(null).Select(c => new { id = c.RoleId, pId = 0, name = c.RoleName, click = true, open = false }).ToList());
        }

        public static string GetRoleClassZNode(int[] selClassIds = null)
        {
            // Role classes form a tree through SuperId, and a class is checked when its ClassId is
            // in selClassIds.
            var list = ES_RoleDAL.GetRoleClassList(ES_ApplicationBLL.GetDBName()).Select(c => new { id = c.ClassId, pId = c.SuperId, name = c.ClassName, click = false, open = true, @checked = selClassIds != null && selClassIds.Contains(c.ClassId) ? true : false }).ToList();
            // Appends a node with id 0, labelled with localized text from LangHelper with a
            // fallback. It is never checked.
            list.Add(new { id = 0, pId = 0, name = LangHelper.GetString("65395", "全部"), click = false, open = true, @checked = false });
            return ConvertHelper.ToJson(list);
        }
    }
}
