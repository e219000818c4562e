/*
 * Loads and saves per-user document-list column settings in ES_DMCOL_SETTING. GetAll reads a
 * user's rows and normalizes them against the thirteen default keys. A user with no rows gets all
 * defaults shown in default order, and missing keys are appended hidden. Any result whose size
 * then differs from COL_NUM is replaced by the defaults. Save replaces a user's rows inside one
 * transaction by calling Delete first, then inserting the whole list.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;

public class ESDmColSettingRepo : BOSet
{
    public void Connect(CESTypeConnState st)
    {
        base.Connect(st, "","");
    }
    internal void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
    }

    /// <summary>
    /// Must equal defCols.Count; GetAll falls back to the defaults whenever the list size differs
    /// from it.
    /// </summary>
    private const int COL_NUM = 13;
    /// <summary>
    /// Default column order; each key's position here becomes its ORDER_NO when defaults are built.
    /// </summary>
    List<string> defCols = new List<string>() { "DOC_NAME", "PATH_NAME",
                "FILENAME_USER","SIZE", "CAXDOCTYPE","STATE",
                "VERSION","LOCAL_PATH","CHECKOUT_BY_NAME","CREATOR_NAME",
                "CREATE_TIME","OPERATOR_NAME","OPERATE_TIME"};

    public ESDmColSettingRepo()
    {
        Init_();
    }
    public ESDmColSettingRepo(CESTypeConnState st)
    {
        Init_();
        Connect(st);
    }
    protected override void Init_()
    {
        SetMainTable("ES_DMCOL_SETTING", "", "", "", "ORDER_NO", "");
        // COL_KEY and USER_ID are the two fields flagged true in the key position.
        AddFldInMain("COL_KEY", ESDataTypes.DT_String, "", "", 50, true, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("USER_ID", ESDataTypes.DT_Int, "", "", 0, true, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ORDER_NO", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("SHOW_COL", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
        // The field name is spelled Sorting in mixed case, and _SetBO and _GetBO use the same
        // spelling.
        AddFldInMain("Sorting", ESDataTypes.DT_Int, "", "", 0, false, CESEnum_SysId.Wssid, false, "", "", 0, false, true, "", false, false);
    }

    private void _SetBO(ESDmColSetting x, int index = 0)
    {
        MainTable.SetFldValue("COL_KEY", x.ColKey, index);
        MainTable.SetFldValue("USER_ID", x.UserId, index);
        MainTable.SetFldValue("ORDER_NO", x.OrderNo, index);
        MainTable.SetFldValue("SHOW_COL", x.ShowCol, index);
        MainTable.SetFldValue("Sorting", x.Sorting, index);
    }

    private ESDmColSetting _GetBO(int index = 0)
    {
        ESDmColSetting x = new ESDmColSetting();
        x.ExistsInDB = true;
        x.ColKey = MainTable.GetFldValue<string>("COL_KEY", index);
        x.UserId = MainTable.GetFldValue<int>("USER_ID", index);
        x.OrderNo = MainTable.GetFldValue<int>("ORDER_NO", index);
        x.ShowCol = MainTable.GetFldValue<int>("SHOW_COL", index);
        x.Sorting = MainTable.GetFldValue<int>("Sorting", index);

        return x;
    }

    /// <summary>
    /// Returns null on query failure; otherwise it always returns a list of the default keys,
    /// possibly with their stored settings.
    /// </summary>
    public ESDmColSettings GetAll(int userId)
    {
        ClearErr();
        ClearValuesAndFilter();

        MainTable.SetFilter("USER_ID", userId);

        if (!GetList(true, false, "", false, "", "", false))
        {
            return null;
        }

        ESDmColSettings list = new ESDmColSettings();
        ESDmColSetting item = null;

        if (MainTable.RecordNum == 0)
        {
            // With no stored rows, every default key is added with order i, shown (1) and unsorted
            // (0).
            for (int i = 0; i < defCols.Count; i++)
            {
                item = new ESDmColSetting(defCols[i], userId, i , 1, 0);
                list.Add(item);
            }
        }
        else
        {
            // load and check
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO(i);
                list.Add(item);
            }

            // add lack col
            if (list.Count <= defCols.Count)
            {
                bool aim;
                for (int i = 0; i < defCols.Count; i++)
                {
                    aim = false;
                    foreach (ESDmColSetting x in list)
                    {
                        if (x.ColKey == defCols[i])
                        {
                            aim = true;
                            break;
                        }
                    }

                    if (!aim)
                    {
                        item = new ESDmColSetting(defCols[i], userId, list.Count, 0, 0);
                        list.Add(item);
                    }
                }
            }

            // clear coll whose colkey not match defcols
            if (list.Count != COL_NUM)
            {
                list.Clear();
                for (int i = 0; i < defCols.Count; i++)
                {
                    item = new ESDmColSetting(defCols[i], userId, i, 1, 0);
                    list.Add(item);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// The rows written carry each item's own UserId. The userId argument only selects which rows
    /// Delete removes.
    /// </summary>
    public bool Save(int userId, ESDmColSettings list)
    {
        bool bTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            

            BeginTrans(ref bTrans);

            // Delete clears values and filters itself, so it must run before any rows are staged,
            // or the staged rows would be wiped.
            if (!Delete(userId))
            {
                return false;
            }

            // Each item goes into row i in list order, while ORDER_NO comes from the item's own
            // OrderNo.
            for (int i = 0; i < list.Count; i++)
            {
                _SetBO(list[i], i);
            }

            if (!MainTable.Add2DB(-1, "", false, -1, false, true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref bTrans))
            {
                return false;
            }

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESDmColSettingRepo.Save: " + ex.Message);
            RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// Removes every row for userId inside its own BeginTrans and EndTrans pair. Save calls it
    /// within its own transaction.
    /// </summary>
    public bool Delete(int userId)
    {
        bool bTrans = false;
        try
        {
            ClearErr();
            ClearValuesAndFilter();

            BeginTrans(ref bTrans);

            MainTable.SetFilter("USER_ID", userId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref bTrans))
            {
                return false;
            }

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESDmColSettingRepo.Delete: " + ex.Message);
            RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

}
