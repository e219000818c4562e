/*
 * Manages the field definitions of data tables and builds SQL column lists from them. The CRUD
 * methods pass the model and the current database name to ES_DataFieldDAL. GetFieldStr and
 * GetFieldRealStr load a table's fields by DtId, drop virtual ones and join column expressions
 * with commas, quoting names through SqlHelper.AddSquareBrackets for the active DBMS. With no
 * fields they fall back to "*". The int overloads read fields by stdId through a separate DAL
 * query.
 */
using CLDBCommon;
using MiviBex.Common;

namespace MiviBex.BLL;

/// <summary>
/// 标准数据字段
/// </summary>
public class ES_DataFieldBLL
{
    public static int Add(ES_DataFieldModel model)
    {
        // Null text fields become empty strings before the insert.
        model.DataType ??= string.Empty;
        model.FldName ??= string.Empty;
        model.InnerType ??= string.Empty;
        model.RealName ??= string.Empty;
        model.PicType ??= string.Empty;
        model.expr ??= string.Empty;

        return ES_DataFieldDAL.Add(model, ES_ApplicationBLL.GetDBName());

    }

    public static int Update(ES_DataFieldModel model)
    {
        return ES_DataFieldDAL.Update(model, ES_ApplicationBLL.GetDBName());
    }

    public static int Delete(int id)
    {
        return ES_DataFieldDAL.Delete(id, ES_ApplicationBLL.GetDBName());
    }

    public static int DeleteByDtId(int dtId)
    {
        return ES_DataFieldDAL.DeleteByDtId(dtId, ES_ApplicationBLL.GetDBName());
    }

    public static ES_DataFieldModel Get(ES_DataFieldModel model)
    {
        return ES_DataFieldDAL.Get(model, ES_ApplicationBLL.GetDBName());

    }

    public static List<ES_DataFieldModel> GetList(ES_DataFieldModel model)
    {
        return ES_DataFieldDAL.GetList(model, ES_ApplicationBLL.GetDBName());
    }

    /// <summary>
    /// 获取字段列表
    /// </summary>
    public static List<ES_DataFieldModel> GetFieldList(ES_DataTableModel model)
    {
        return GetList(new ES_DataFieldModel
        {
            DtId = model.DtId
        });
    }
    /// <summary>
    /// 获取字段列表描述
    /// </summary>
    public static string GetFieldStr(ES_DataTableModel model)
    {
        // Only fields with IsVirtual 0 are emitted. For table T with fields A and B, the result is
        // quoted T, dot, quoted A, a comma, then quoted T, dot, quoted B.
        var fields = GetFieldList(model).Where(o => o.IsVirtual == 0).ToList();
        if (fields.Count == 0)
        {
            // Returning "*" keeps a SELECT valid when a table has no real fields defined.
            return "*";
        }
        else
        {
            return fields.Select(o => SqlHelper.AddSquareBrackets(model.RealName, DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(o.FldName, DBFactory.DBMSType)).Aggregate((a, b) => a + "," + b);
        }
    }

    /// <summary>
    /// 获取字段列表实际描述
    /// </summary>
    public static string GetFieldRealStr(ES_DataTableModel model)
    {
        var fields = GetFieldList(model).Where(o => o.IsVirtual == 0).ToList();
        if (fields.Count == 0)
        {
            return "*";
        }
        else
        {
            // Each field's RealName is emitted unquoted and unqualified, as an expression aliased
            // to the quoted FldName. For example, RealName col1 with FldName Name gives col1 as
            // quoted Name.
            return fields.Select(o => o.RealName + " as " + SqlHelper.AddSquareBrackets(o.FldName, DBFactory.DBMSType)).Aggregate((a, b) => a + "," + b);
        }
    }


    /// <summary>
    /// 获取字段列表
    /// </summary>
    public static List<ES_DataFieldModel> GetFieldList(int stdId)
    {
        return ES_DataFieldDAL.GetList(stdId, ES_ApplicationBLL.GetDBName());
    }

    /// <summary>
    /// 获取字段列表描述
    /// </summary>
    public static string GetFieldStr(int stdId, string dtName)
    {
        // Unlike the DtId overload, virtual fields are not filtered out here, and the table
        // qualifier comes from dtName.
        var fields = GetFieldList(stdId);
        if (fields.Count == 0)
        {
            return "*";
        }
        else
        {
            return fields.Select(o => SqlHelper.AddSquareBrackets(dtName, DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(o.FldName, DBFactory.DBMSType)).Aggregate((a, b) => a + "," + b);
        }
    }
}
