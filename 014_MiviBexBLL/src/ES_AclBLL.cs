/*
 * Business-layer wrappers for access-control entries. Every call resolves the current
 * application's database name through ES_ApplicationBLL.GetDBName and hands it, with the model, to
 * ES_AclDAL. Add assigns a fresh AuthId and blanks null text fields before inserting. Get and
 * GetList attach related data: the entry's department rows, and in GetList optionally the user or
 * role the entry is granted to.
 */
namespace MiviBex.BLL;


/// <summary>
/// 授权主体
/// </summary>
public class ES_AclBLL
{
    public static int Add(ES_AclModel model)
    {
        // The id is drawn from the ES_Acl system-id sequence and overwrites any AuthId the caller
        // set.
        model.AuthId = ES_SysIdDAL.GetSysId(CESEnum_SysId.ES_Acl, 1, ES_ApplicationBLL.GetDBName());
        // Nulls become empty strings, so the DAL always receives non-null text for these six
        // fields.
        model.DeptIds ??= string.Empty;
        model.FillFlds ??= string.Empty;
        model.HiddenFlds ??= string.Empty;
        model.ByFlds ??= string.Empty;
        model.ExpDesc ??= string.Empty;
        model.ExpSpec ??= string.Empty;
        return ES_AclDAL.Add(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Update(ES_AclModel model)
    {
        return ES_AclDAL.Update(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Delete(int authId)
    {
        return ES_AclDAL.Delete(authId, ES_ApplicationBLL.GetDBName());
    }

    public static int DeleteByObjId(int objId)
    {
        return ES_AclDAL.DeleteByObjId(objId, ES_ApplicationBLL.GetDBName());
    }

    public static ES_AclModel Get(ES_AclModel model)
    {
        var acl= ES_AclDAL.Get(model, ES_ApplicationBLL.GetDBName());

        //授权单位列表
        acl.DeptList = ES_AclDeptBLL.GetList(new ES_AclDeptModel
        {
            AuthId = acl.AuthId
        });
        return acl;

    }

    public static List<ES_AclModel> GetList(ES_AclModel model, bool bindUserRole = false)
    {
        var list= ES_AclDAL.GetList(model, ES_ApplicationBLL.GetDBName());

        // Department rows are loaded once with a null filter and matched to each entry in memory
        // by AuthId.
        var deptModelList = ES_AclDeptBLL.GetList(null);
        if (bindUserRole)
        {
            foreach (var acl in list)
            {
                // AuthBy 1 binds a user. Any other value loads the role by RoleId, keeping the
                // first match or null.
                if (acl.AuthBy == 1)
                {
                    acl.User = ES_UserBLL.GetUserById(acl.UserId);
                }
                else
                {
                    acl.Role = ES_RoleBLL.GetList(new ES_RoleModel { RoleId = acl.RoleId }).FirstOrDefault();
                }

                // Entries with blank DeptIds keep whatever DeptList the DAL returned.
                if (!string.IsNullOrWhiteSpace(acl.DeptIds))
                {
                    acl.DeptList = deptModelList.Where(o => o.AuthId == acl.AuthId).ToList();
                }
            }
        }


        return list;
    }
}
