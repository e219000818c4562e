/*
 * Maps rows of the ES_AiCozeParam table in the ESSystem database to ESAiCozeParam objects and
 * back. Reads copy each MainTable row into a new object marked as already stored, and keep the
 * loaded bot_id as its original key. Save writes an object's fields into MainTable, then adds or
 * updates the row inside a transaction. Delete and GetOne filter on bot_id. Each public method
 * clears earlier values and filters first, so one repo instance can serve consecutive calls.
 */
using CLDBCommon;
using VeltaTra;
using System;


#region 系統保留資料表

public class ESAiCozeParam : BOItem
{
    public string name { get; set; }

    public string bot_id { get; set; }
    /// <summary>
    /// Key as last loaded from the database; it stays null on a new object and is passed beside
    /// bot_id when saving, so the stored row can be matched even after bot_id is edited.
    /// </summary>
    internal string _bot_id { get; set; }

    public string pat { get; set; }

    internal override void AfterSave_()
    {
    }
}

public class ESAiCozeParams : BOList<ESAiCozeParam>
{
}


/// <summary>
/// 表格：ES_AiCozeParam
/// </summary>
public class ESAiCozeParamRepo : BOSet
{
    public ESAiCozeParamRepo()
    {
        Init_();
    }

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem", "");
    }

    protected override void Init_()
    {
        SetMainTable("ES_AiCozeParam", "", "", "", "", "ESSystem");
        AddFldInMain("name", ESDataTypes.String, "", "", 50);
        AddFldInMain("bot_id", ESDataTypes.String, "", "", 50, isPk: true); // 主鍵
        AddFldInMain("pat", ESDataTypes.String, "", "", 200);
    }

    protected override void SetBO_() { }
    protected override void GetBO_() { }

    private ESAiCozeParam _GetBO(int index = 0)
    {
        // ExistsInDB is set here so that a loaded object saved back goes through Update rather
        // than Add.
        var result = new ESAiCozeParam() { ExistsInDB = true };
        result.name = MainTable.GetFldValue<string>("name", index);
        result.bot_id = MainTable.GetFldValue<string>("bot_id", index);
        // 儲存原始主鍵值，用於 UPDATE 的 WHERE 條件
        result._bot_id = result.bot_id;
        result.pat = MainTable.GetFldValue<string>("pat", index);
        return result;
    }

    private void _SetBO(ESAiCozeParam x)
    {
        MainTable.SetFldValue("name", x.name, valueState: Enum_FldValueState.normal);
        // 主鍵 'bot_id'
        MainTable.SetFldValue("bot_id", x.bot_id, x._bot_id, valueState: Enum_FldValueState.normal);
        MainTable.SetFldValue("pat", x.pat, valueState: Enum_FldValueState.normal);
    }

    /// <summary>
    /// 保存 (新增或更新)
    /// </summary>
    public bool Save(ESAiCozeParam x)
    {
        bool suc = false;
        try
        {
            // suc is passed by ref to the transaction helpers; if an early return or exception
            // skips CommitTrans, EndTrans in the finally block gets whatever value suc holds at
            // that point.
            BeginTrans(ref suc);

            ClearValuesAndFilter();
            _SetBO(x);

            var suc2 = false;
            // 根據 ExistsInDB 判斷是新增還是更新
            if (!x.ExistsInDB)
                suc2 = Add(true);
            else
                suc2 = Update(true);

            // A failed Add or Update returns before the commit, and the finally block still runs
            // EndTrans.
            if (!suc2) return false;

            return CommitTrans(ref suc);
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiCozeParamRepo.Save:" + err.Message);
            return false;
        }
        finally
        {
            EndTrans(suc);
        }
    }

    /// <summary>
    /// 刪除
    /// </summary>
    public bool Delete(string bot_id)
    {
        bool suc = false;
        try
        {
            BeginTrans(ref suc);
            ClearValuesAndFilter();
            // Since bot_id is the primary key, this filter matches at most the one row with the
            // given value.
            MainTable.SetFilter("bot_id", bot_id);

            if (!Delete(true, true, true)) return false;

            return CommitTrans(ref suc);
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiCozeParamRepo.Delete:" + err.Message);
            return false;
        }
        finally
        {
            EndTrans(suc);
        }
    }

    /// <summary>
    /// 根據 bot_id 獲取單一物件
    /// </summary>
    public ESAiCozeParam GetOne(string bot_id)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("bot_id", bot_id);

            var suc = MainTable.GetOne();
            // When the lookup fails, the table's error info goes through ThrowError; any exception
            // raised is caught below and becomes SetErr plus a null result.
            if (!suc)
                ThrowError(MainTable.ErrInfo);

            return _GetBO();
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiCozeParamRepo.GetOne: " + err.Message);
            return null;
        }
    }

    /// <summary>
    /// 獲取所有列表
    /// </summary>
    public ESAiCozeParams GetList()
    {
        try
        {
            ClearValuesAndFilter();
            var resultList = new ESAiCozeParams();

            // On failure the base error text is copied with SetErr and null is returned, which
            // differs from the empty list returned when no rows exist.
            if (!GetList(true)) { SetErr(ErrInfo); return null; }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                resultList.Add(_GetBO(i));
            }

            return resultList;
        }
        catch (Exception err)
        {
            SetErr("Error in ESAiCozeParamRepo.GetList: " + err.Message);
            return null;
        }
    }
}
#endregion
