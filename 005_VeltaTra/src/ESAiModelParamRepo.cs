/*
 * Stores AI model settings in the ES_AiModelParam table of the ESSystem database, converting
 * between table rows and ESAiModelParam objects. Save treats an object with an empty id as new: it
 * draws a fresh id from the system id generator inside the transaction and adds the row. Otherwise
 * it updates the row found by the id loaded earlier. GetList splits records by whether builtin_id
 * is empty, and is_default is kept as an integer flag.
 */
using CLDBCommon;
using VeltaTra;
using System;

public class ESAiModelParamRepo : BOSet
{
     public ESAiModelParamRepo()
    {
        Init_();
    }

     public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem", "");
    }

    protected override void Init_()
    {
        SetMainTable("ES_AiModelParam", "", "", "", "", "ESSystem");
        
        // id is the key, up to 20 characters, and holds the generated system id converted to text.
        AddFldInMain("id", ESDataTypes.String, "", "", 20, isPk: true);
        AddFldInMain("builtin_id", ESDataTypes.String, "", "", 20);
        AddFldInMain("name", ESDataTypes.String, "", "", 100);
        AddFldInMain("model_name", ESDataTypes.String, "", "", 100);
        AddFldInMain("base_url", ESDataTypes.String, "", "", 800);
        AddFldInMain("api_key", ESDataTypes.String, "", "", 200);
        AddFldInMain("api_id", ESDataTypes.String, "", "", 200);
        AddFldInMain("is_default", ESDataTypes.Int);
    }

    protected override void SetBO_() { }
    protected override void GetBO_() { }

    private ESAiModelParam _GetBO(int index = 0)
    {
        var result = new ESAiModelParam() { ExistsInDB = true };
        // id and _id start equal, so if the caller changes id, _SetBO still hands the loaded value
        // to the table as the original key.
        result.id = result._id = MainTable.GetFldValue<string>("id", index);
        result.builtin_id = MainTable.GetFldValue<string>("builtin_id", index);
        result.name = MainTable.GetFldValue<string>("name", index);
        result.model_name = MainTable.GetFldValue<string>("model_name", index);
        result.base_url = MainTable.GetFldValue<string>("base_url", index);
        result.api_key = MainTable.GetFldValue<string>("api_key", index);
        result.api_id = MainTable.GetFldValue<string>("api_id", index);
        // Any stored value other than 1 reads back as false; Save only ever writes 1 or 0.
        result.is_default = MainTable.GetFldValue<int>("is_default", index) == 1;
        return result;
    }

    private void _SetBO(ESAiModelParam x)
    {
        MainTable.SetFldValue("id", x.id, x._id, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("builtin_id", x.builtin_id, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("name", x.name, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("model_name", x.model_name, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("base_url", x.base_url, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("api_key", x.api_key, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("api_id", x.api_id, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("is_default", x.is_default ? 1 : 0, valueState: Enum_FldValueState.normal);
    }

    public bool Save(ESAiModelParam x)
    {
        bool suc = false;
        try
        {
            BeginTrans(ref suc);
            // Insert is chosen from the id alone, not from ExistsInDB, so an object that already
            // has an id is always updated.
            bool isInsert = string.IsNullOrEmpty(x.id);
            if (isInsert)
            {
                // The new id is written onto the caller's object before the row is added, so it
                // stays on x even if Add or the commit later fails.
                x.id = DBHelper.GetSysId(dba, CESEnum_SysId.SysIdAiModelParam).ToString();
            }

            ClearValuesAndFilter();
            _SetBO(x);

            var suc2 = false;
            if (isInsert)
                suc2 = Add(true);
            else
                suc2 = Update(true);

            if (!suc2) return false;

            return CommitTrans(ref suc);
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiModelParamRepo.Save:" + err.Message);
            return false;
        }
        finally
        {
            EndTrans(suc);
        }
    }

    public bool Delete(string id)
    {
        bool suc = false;
        try
        {
            BeginTrans(ref suc);
            ClearValuesAndFilter();
            MainTable.SetFilter("id", id);
            // Deletes rows whose id equals the argument; a false result returns before the commit,
            // while the finally block still calls EndTrans.
            if (!Delete(true, true, true)) return false;
            return CommitTrans(ref suc);
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiModelParamRepo.Delete:" + err.Message);
            return false;
        }
        finally
        {
            EndTrans(suc);
        }
    }

    public ESAiModelParam GetOne(string id)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", id);
            var suc = MainTable.GetOne();
            if (!suc)
                ThrowError(MainTable.ErrInfo);

            return _GetBO();
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiModelParamRepo.GetOne: " + err.Message);
            return null;
        }
    }

    public ESAiModelParams GetList(bool buildIn= false)
    {
        try
        {
            ClearValuesAndFilter();
            var resultList = new ESAiModelParams();

            // buildIn true keeps rows whose builtin_id is not the empty string, and false keeps
            // rows where it equals the empty string; for example, a row with builtin_id "3"
            // appears only in GetList(true).
            if(buildIn) MainTable.SetFilter("builtin_id", "", "<>", null);
            else MainTable.SetFilter("builtin_id", "", "=", null);

            // base is needed here because an unqualified GetList(true) would bind to this class's
            // own GetList(bool) and call itself.
            if (!base.GetList(true)) { SetErr(ErrInfo); return null; }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                resultList.Add(_GetBO(i));
            }

            return resultList;
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiModelParamRepo.GetList: " + err.Message);
            return null;
        }
    }
}
