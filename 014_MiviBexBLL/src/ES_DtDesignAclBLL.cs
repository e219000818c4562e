/*
 * Forwards design-ACL rows to ES_DtDesignAclDAL. It also answers per-table permission checks.
 * Admins pass every check; other users pass when any ACL row for that table and user has the
 * relevant flag set to 1.
 */
using MiviBex.DAL;
using MiviBex.Model;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    public class ES_DtDesignAclBLL
    {
        public static int Add(ES_DtDesignAclModel model)
        {
            return ES_DtDesignAclDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Update(ES_DtDesignAclModel model)
        {
            return ES_DtDesignAclDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Delete(int id)
        {
            return ES_DtDesignAclDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        public static ES_DtDesignAclModel Get(ES_DtDesignAclModel model)
        {
            return ES_DtDesignAclDAL.Get(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_DtDesignAclModel> GetList(ES_DtDesignAclModel model)
        {
            return ES_DtDesignAclDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Grants analysis rights when at least one matching row has Analysis == 1. A null or empty
        /// list gives false.
        /// </summary>
        public static bool AclOfAnalysis(int tableId, ES_SesLogModel user)
        {
            if (IsAdmin(user))
                return true;
            var aclList = GetList(new ES_DtDesignAclModel { TableId = tableId, UserId = user.UserId });
            if (aclList != null && aclList.Count > 0)
            {
                return aclList.FirstOrDefault(o => o.Analysis == 1) != null;
            }
            else
                return false;
        }

        /// <summary>
        /// The same rule as AclOfAnalysis, but it tests the Dgn flag.
        /// </summary>
        public static bool AclOfDgn(int tableId, ES_SesLogModel user)
        {
            if (IsAdmin(user))
                return true;
            var aclList = GetList(new ES_DtDesignAclModel { TableId = tableId, UserId = user.UserId });
            if (aclList != null && aclList.Count > 0)
            {
                return aclList.FirstOrDefault(o => o.Dgn == 1) != null;
            }
            else
                return false;
        }

        /// <summary>
        /// True when the user found by UserId has a role whose RoleId is 2. An unknown user gives
        /// false.
        /// </summary>
        public static bool IsAdmin(ES_SesLogModel user)
        {
            var usr = ES_UserBLL.GetUserById(user.UserId);
            if (usr != null)
            {
                return usr.Roles.FirstOrDefault(o => o.RoleId == 2) != null;
            }
            return false;
        }
    }
}
