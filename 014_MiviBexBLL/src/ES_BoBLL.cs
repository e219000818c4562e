/*
 * Business-layer wrappers over ES_BODAL for business-object records, passing the current
 * application's database name on every call. Add fills in defaults for null names and unset
 * timestamps before inserting.
 */
namespace MiviBex.BLL;

public class ES_BoBLL
{
    public static int Add(ES_BOModel model)
    {
        model.ObjName ??= string.Empty;
        model.ObjNo ??= string.Empty;
        model.CreUName ??= string.Empty;
        // Any time before 1970-01-01, including the DateTime default of year 1, becomes the
        // current time. UpdTime follows the same rule.
        model.CreTime = model.CreTime < new DateTime(1970, 1, 1) ? DateTime.Now : model.CreTime;
        model.UpdUName ??= string.Empty;
        model.UpdTime = model.UpdTime < new DateTime(1970, 1, 1) ? DateTime.Now : model.UpdTime;

        return ES_BODAL.Add(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Update(ES_BOModel model)
    {
        return ES_BODAL.Update(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Delete(int id)
    {
        return ES_BODAL.Delete(id, ES_ApplicationBLL.GetDBName());
    }

    public static ES_BOModel Get(ES_BOModel model)
    {
        return ES_BODAL.Get(model, ES_ApplicationBLL.GetDBName());

    }

    public static List<ES_BOModel> GetList(ES_BOModel model)
    {
        return ES_BODAL.GetList(model, ES_ApplicationBLL.GetDBName());
    }
}
