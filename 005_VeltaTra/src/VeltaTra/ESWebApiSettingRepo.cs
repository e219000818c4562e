/*
 * Maps rows of the ES_WebApiSetting table to ESWebApiSetting objects and back, on top of the BOSet
 * base class. The constructor declares the columns once. Reads set a filter on MainTable, fetch
 * the rows, then copy each row into an object. Writes fill row 0 from an object and then add,
 * update or delete inside a transaction. MainTable's values and filter are shared by every call,
 * so each public method clears them before it sets its own.
 */
using CLDBCommon;

namespace VeltaTra;

public class ESWebApiSettingRepo : BOSet
{
    protected override void Init_()
    {
        SetMainTable("ES_WebApiSetting");
        AddFldInMain("Id", ESDataTypes.Int, "", "", 0, true);
        AddFldInMain("KeyName", ESDataTypes.String, strLen: 100);
        AddFldInMain("Enable", ESDataTypes.Int);
        AddFldInMain("AppKey", ESDataTypes.String, strLen: 100);
        AddFldInMain("AppSecret", ESDataTypes.String, strLen: 100);
        AddFldInMain("AllowObjIds", ESDataTypes.String, strLen: 4000);
        AddFldInMain("Token", ESDataTypes.String, strLen: 100);
        AddFldInMain("TokenExpDate", ESDataTypes.DateTime);
        AddFldInMain("Names", ESDataTypes.String, strLen: 4000);
    }

    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Builds one object from the fetched row at index, marked as already stored. Id_0 keeps the
    /// key as it was loaded, and _SetBO later passes it next to the current Id.
    /// </summary>
    private ESWebApiSetting _GetBO(int index = 0)
    {
        ESWebApiSetting x = new ESWebApiSetting
        {
            ExistsInDB = true,
            Id = MainTable.GetFldValue<int>("Id", index),
        };

        x.Id_0 = x.Id;

        x.KeyName = MainTable.GetFldValue<string>("KeyName", index);
        // Enable is stored as an int, and only exactly 1 reads as true, so 0 or 2 both give false.
        x.Enable = MainTable.GetFldValue<int>("Enable", index) == 1;
        x.AppKey = MainTable.GetFldValue<string>("AppKey", index);
        x.AppSecret = MainTable.GetFldValue<string>("AppSecret", index);
        x.AllowObjIds = MainTable.GetFldValue<string>("AllowObjIds", index);
        x.Token = MainTable.GetFldValue<string>("Token", index);
        x.TokenExpDate = MainTable.GetFldValue<DateTime>("TokenExpDate", index);
        x.Names = MainTable.GetFldValue<string>("Names", index);

        return x;
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes every column of the object into row 0 after clearing old values, so a save only ever
    /// carries this one record.
    /// </summary>
    private void _SetBO(ESWebApiSetting x)
    {
        //此处为一笔新记录设置业务对象的entry对应的存在table里的值
        ClearValues();
        int rowIndex = 0;
        MainTable.SetFldValue("Id", x.Id, x.Id_0, index: rowIndex);
        MainTable.SetFldValue("KeyName", x.KeyName, index: rowIndex);
        // Stores true as 1 and false as 0, matching the read in _GetBO.
        MainTable.SetFldValue("Enable", x.Enable ? 1 : 0, index: rowIndex);
        MainTable.SetFldValue("AppKey", x.AppKey, index: rowIndex);
        MainTable.SetFldValue("AppSecret", x.AppSecret, index: rowIndex);
        MainTable.SetFldValue("AllowObjIds", x.AllowObjIds, index: rowIndex);
        MainTable.SetFldValue("Token", x.Token, index: rowIndex);
        MainTable.SetFldValue("TokenExpDate", x.TokenExpDate, index: rowIndex);
        MainTable.SetFldValue("Names", x.Names, index: rowIndex);
    }

    public ESWebApiSettingRepo()
    {
        Init_();
    }

    /// <summary>
    /// Save 保存并提交数据库。
    /// (1) 如果bo不存在则新增，否则更新。
    /// </summary>
    public bool Save(ESWebApiSetting x)
    {
        // BeginTrans sets this flag by ref, and EndTrans in finally gets it. The early returns on
        // a failed Add or Update therefore skip the commit and still reach EndTrans.
        bool transBegan = false;
        try
        {
            BeginTrans(ref transBegan);

            // An Id of 0 means no key has been given yet. A new one is drawn before _SetBO, so the
            // row is written with it.
            if (x.Id == 0)
            {
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWebApiSetting);
            }

            _SetBO(x);
            // Add or Update is chosen by ExistsInDB, not by Id, so a new object with a preset Id
            // is still added.
            if (!x.ExistsInDB)
            {
                if (!Add())
                {
                    return false;
                }
            }
            else
            {
                if (!Update())
                {
                    return false;
                }
            }

            // ExistsInDB and Id_0 change only after a successful commit. After a failed save the
            // object keeps its newly drawn Id but is still marked as not stored, so the next Save
            // adds again with that Id.
            bool committed = CommitTrans(ref transBegan);
            if (committed)
            {
                x.ExistsInDB = true;
                x.Id_0 = x.Id;
            }
            return committed;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiSettingRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(transBegan);
        }
    }

    /// <summary>
    /// Delete 删除记录。
    /// </summary>
    public bool Delete(int id)
    {
        bool transBegan = false;
        try
        {
            ClearValuesAndFilter();

            BeginTrans(ref transBegan);

            // The base Delete(true) removes the rows that match this Id filter.
            MainTable.SetFilter("Id", id);
            if (!Delete(true))
            {
                return false;
            }

            return CommitTrans(ref transBegan);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiSettingRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(transBegan);
        }
    }

    /// <summary>
    /// Get one object from database by main table id field.
    /// </summary>
    public ESWebApiSetting GetOne(int id)
    {
        ClearErr();

        ClearValuesAndFilter();
        MainTable.SetFilter("Id", id);

        // Null comes back in two cases: the base fetch fails, or no row matches. ClearErr runs
        // first, so any error present after a null came from this lookup.
        if (!GetOne())
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            //No record found
            return null;
        }

        return _GetBO();
    }
    public ESWebApiSetting GetOne(string appKey)
    {
        ClearErr();

        ClearValuesAndFilter();
        MainTable.SetFilter("AppKey", appKey);

        if (!GetOne())
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            //No record found
            return null;
        }

        // Only row 0 is read, so if several rows share the app key, the first one fetched is
        // returned.
        return _GetBO();
    }

    /// <summary>
    /// Get list objects from database, optionally only the enabled ones.
    /// </summary>
    public ESWebApiSettings GetList(bool onlyEnable = false)
    {
        // Values and filter are both cleared here, so a call with onlyEnable false does not
        // carry a filter left by an earlier lookup.
        ClearValuesAndFilter();

        try
        {
            // The collection is made before the fetch, so a failed fetch returns an empty
            // collection, while an exception returns null.
            ESWebApiSettings data = new ESWebApiSettings();

            if (onlyEnable)
            {
                MainTable.SetFilter("Enable", 1);
            }

            if (!base.GetList())
            {
                return data;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                data.Add(_GetBO(i));
            }

            return data;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiSettingRepo.GetList: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Writes only Token and TokenExpDate on every row whose AppKey matches. There is no catch, so
    /// an exception reaches the caller after EndTrans has run.
    /// </summary>
    public bool UpdateToken(string appKey, string token, DateTime expDate)
    {
        ClearErr();

        // ClearValuesAndFilter runs before the filter and values are set, so nothing left over from an
        // earlier call goes into the update.
        ClearValuesAndFilter();
        MainTable.SetFilter("AppKey", appKey);
        MainTable.SetFldValue("Token", token);
        MainTable.SetFldValue("TokenExpDate", expDate);

        bool transBegan = false;
        try
        {
            BeginTrans(ref transBegan);

            MainTable.UpdateByFilter("Token,TokenExpDate");

            return CommitTrans(ref transBegan);
        }
        finally
        {
            EndTrans(transBegan);
        }
    }
}
