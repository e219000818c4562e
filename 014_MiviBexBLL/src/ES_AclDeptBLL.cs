/*
 * Thin wrappers over ES_AclDeptDAL for the department rows of an access-control entry, each
 * passing the current application's database name.
 */
namespace MiviBex.BLL;


public class ES_AclDeptBLL
{
    public static int Add(ES_AclDeptModel model)
    {
        return ES_AclDeptDAL.Add(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Delete(int authId)
    {
        return ES_AclDeptDAL.Delete(authId, ES_ApplicationBLL.GetDBName());
    }

    public static ES_AclDeptModel? Get(ES_AclDeptModel model)
    {
        return ES_AclDeptDAL.Get(model, ES_ApplicationBLL.GetDBName());
    }

    /// <summary>
    /// A null model is accepted. ES_AclBLL.GetList passes null and filters the result by AuthId
    /// itself.
    /// </summary>
    public static List<ES_AclDeptModel> GetList(ES_AclDeptModel? model)
    {
        return ES_AclDeptDAL.GetList(model, ES_ApplicationBLL.GetDBName());
    }
}
