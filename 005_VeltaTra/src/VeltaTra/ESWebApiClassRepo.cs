/*
 * Reads and writes the tree of web-API classes through the BOSet base, which maps the
 * ES_WebApiClass table and its view onto MainTable. Every public call first runs
 * ClearValuesAndFilter, then fills row 0 or a filter, then runs a base operation. Saves go through
 * AddItem or Update, which run the row write, the ES_p_AdjustWebApiClassPath call and an action
 * log inside one transaction. Items read from the table carry copies of their key values, so
 * _SetBO can give the table both the new and the original values. Import walks a comma-separated
 * chain of names, reusing nodes that exist and creating the missing ones.
 */
using System.Collections.Concurrent;
using CLDBCommon;
using DorveLor;
using Newtonsoft.Json;

namespace VeltaTra;

public class ESWebApiClassRepo : BOSet
{
    protected override void Init_()
    {
        SetMainTable("ES_WebApiClass", "ES_v_WebApiClass");

        AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            isPk: true);
        // SuperId refers back to ClassId in the same table, which is what makes the classes a
        // tree; Import gives a top-level class SuperId 0.
        AddFldInMain("SuperId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            selfFk: "ClassId", selfPrompt: 59604);
        AddFldInMain("ClassName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            strLen: 50);
        AddFldInMain("FullName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            strLen: 1500);
        AddFldInMain("OrdNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Path", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), strLen: 200);
        // These two are marked read-only and _SetBO never writes them; GetAll sorts on Level.
        AddFldInMain("SuperFullName", ESDataTypes.Text, "", isReadonly: true);
        AddFldInMain("Level", ESDataTypes.Int, "", isReadonly: true);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // The alternate key makes a class name unique among the children of one parent;
        // CheckUnique tests this key.
        MainTable.AddAk("SuperId,ClassName");

        AddSubTable("ES_WebApi");
        AddFldInSub("ES_WebApi", "ClassId", ESDataTypes.Int);
        // ES_WebApi rows point to a class through ClassId, and the setdefault delete action is
        // declared for that link.
        AddFk("ES_WebApi", "ClassId", "ClassId", Enum_DelAction.setdefault);
    }

    /// <summary>
    /// Builds an item from row index of MainTable and sets Id_0, SuperId_0 and Name_0 to the loaded
    /// values, so a later _SetBO on an unedited item passes equal new and old values.
    /// </summary>
    private ESWebApiClassItem _GetBO(int index = 0)
    {
        var x = new ESWebApiClassItem
        {
            Id = MainTable.GetFldValue<int>("ClassId", index)
        };
        x.Id_0 = x.Id;
        x.SuperId = MainTable.GetFldValue<int>("SuperId", index);
        x.SuperId_0 = x.SuperId;
        x.Name = MainTable.GetFldValue<string>("ClassName", index);
        x.Name_0 = x.Name;
        x.FullName = MainTable.GetFldValue<string>("FullName", index);
        x.OrdNum = MainTable.GetFldValue<int>("OrdNum", index);
        x.Path = MainTable.GetFldValue<string>("Path", index);
        return x;
    }

    /// <summary>
    /// Always writes row 0. The key columns get the new value and the _0 value, so the table can
    /// still locate the row after Id, SuperId or Name is edited; FullName, OrdNum and Path use the
    /// longer overload.
    /// </summary>
    private void _SetBO(ESWebApiClassItem x)
    {
        int index = 0;
        MainTable.SetFldValue("ClassId", x.Id, x.Id_0, index);
        MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index);
        MainTable.SetFldValue("ClassName", x.Name, x.Name_0, index);
        MainTable.SetFldValue("FullName", x.FullName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("OrdNum", x.OrdNum, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Path", x.Path, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    public ESWebApiClassRepo()
    {
        Init_();
    }

    /// <summary>
    /// Id 0 marks a new item and sends it to AddItem, which assigns the Id; x is passed by ref so
    /// the caller sees the new Id and the updated copies.
    /// </summary>
    public bool Save(ref ESWebApiClassItem x)
    {
        bool ret;
        if (x.Id == 0)
        {
            ret = AddItem(ref x);
        }
        else
        {
            ret = Update(ref x);
        }

        return ret;
    }

    private bool AddItem(ref ESWebApiClassItem x)
    {
        // The Id is taken from DBHelper.GetSysId before the row is filled, so x.Id stays set even
        // when the insert or the commit fails afterwards.
        x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdClass);
        ClearValuesAndFilter();
        _SetBO(x);

        bool b = false;
        try
        {
            // b records the transaction state set by BeginTrans; the finally block passes it to
            // EndTrans on every exit, including the early return when Add fails.
            BeginTrans(ref b);

            if (!Add())
                return false;
            // The path procedure runs after the row exists and inside the same transaction, so it
            // sees the new class.
            AdjustPath(x.Id);
            LogAction(85809, GetErrMsg(85809) + x.Name, CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            bool ret = CommitTrans(ref b);
            // The _0 copies change only after a successful commit, so a failed save keeps the old
            // values for a retry.
            if (ret)
                x.AfterSave_();
            return ret;
        }
        catch (Exception e)
        {
            SetErr(85812, (e.Message));
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }

    /// <summary>
    /// Calls ES_p_AdjustWebApiClassPath with the class id and a comma as the separator. The call
    /// text depends on the DBMS: "exec" with bare placeholders by default, "exec" with parentheses
    /// on Kingbase, and "call" on MySql.
    /// </summary>
    private void AdjustPath(int id = 0)
    {
        string sSql = "exec ES_p_AdjustWebApiClassPath ?,?";

        if (m_oDba.DBMSType == DBMSTypes.Kingbase)
        {
            sSql = "exec ES_p_AdjustWebApiClassPath (?,?)";
        }else if (m_oDba.DBMSType == DBMSTypes.MySql)
        {
            sSql = "call ES_p_AdjustWebApiClassPath (?,?)";
        }

        cESParams prms = new cESParams();
        DBHelper.SetCol(ref prms, "id", id, ESDataTypes.Int);
        DBHelper.SetCol(ref prms, "splitChar", ",", ESDataTypes.Text);
        m_oDba.ExecSql(ref sSql, prms);
    }

    /// <summary>
    /// Follows the same steps as AddItem but keeps the existing Id, and logs message 85810 or error
    /// 85813.
    /// </summary>
    private bool Update(ref ESWebApiClassItem x)
    {
        ClearValuesAndFilter();
        _SetBO(x);

        bool b = false;
        try
        {
            BeginTrans(ref b);
            if (!Update())
                return false;
            AdjustPath(x.Id);
            LogAction(85810, GetErrMsg(85810) + x.Name, CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);
            bool ret = CommitTrans(ref b);
            if (ret)
                x.AfterSave_();
            return ret;
        }
        catch (Exception e)
        {
            SetErr(85813, (e.Message));
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }

    /// <summary>
    /// Deletes the rows whose ClassId matches and returns the base Delete result; unlike the saves,
    /// it logs no action here.
    /// </summary>
    public bool DeleteItem(int id)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", id);
        if (!Delete(true, true, true))
            return false;

        return true;
    }

    /// <summary>
    /// Loads every row sorted by level and then OrdNum, and adds them to the list keyed by Id. It
    /// returns null with the error set when the query fails or throws.
    /// </summary>
    public ESWebApiClass GetAll()
    {
        try
        {
            ClearValuesAndFilter();
            // AddSquareBrackets quotes each comma-separated column name in the style of the
            // current DBMS.
            if (!MainTable.GetList(orderBy: SqlHelper.AddSquareBrackets("level,OrdNum", ',', DBMSType2)))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            var list = new ESWebApiClass();
            ESWebApiClassItem x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                list.Add(x);
            }

            return list;
        }
        catch (Exception e)
        {
            SetErr(e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// A failed query sets the table's error, and a query that finds no row sets error 85814; both
    /// cases return null.
    /// </summary>
    public ESWebApiClassItem GetOne(int id)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", id);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr(85814);
            return null;
        }

        return _GetBO(0);
    }

    /// <summary>
    /// subIds gives the new order of the children of class id as comma-separated ids. For example,
    /// "12,5,9" sets OrdNum 1 on class 12, OrdNum 2 on class 5 and OrdNum 3 on class 9. Each id
    /// goes into its own row i of MainTable, and Update2DB then writes those rows by ClassId,
    /// changing only OrdNum.
    /// </summary>
    public bool UpdateSubOrder(int id, string subIds)
    {
        bool b = false;

        try
        {
            ClearValuesAndFilter();

            var idArr = subIds.Split(',');
            int row = 0;

            for (int i = 0; i < idArr.Length; i++)
            {
                // int.Parse throws on an empty or non-numeric entry, including an empty subIds,
                // because "".Split gives one empty string; the catch block then returns false.
                row = int.Parse(idArr[i]);
                MainTable.SetFldValue("ClassId", row, row, i);
                MainTable.SetFldValue("OrdNum", i + 1, i, false, null, Enum_FldValueState.normal, true, false, true);
            }

            BeginTrans(ref b);

            if (!MainTable.Update2DB(-1, "ClassId", "OrdNum"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // Paths are recomputed from the parent id, because changing OrdNum changes the order
            // below it.
            AdjustPath(id);

            LogAction(85815, GetErrMsg(85815, subIds), CESEnum_AppNo.ExcelClient,
                CESEnum_LogType.UserOperation);

            return CommitTrans(ref b);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESWebApiClass.UpdateSubOrder: " + ex.Message, CESEnum_ErrType.Customed);
            // The rollback here is explicit, because the exception may come after BeginTrans has
            // run. A parse error before BeginTrans also ends up here, with b still false.
            RollbackTrans(ref b);
            return false;
        }
        finally
        {
            EndTrans(b);
        }
    }

    /// <summary>
    /// Puts only SuperId and Name into row 0 of a blank item and asks the table to test the
    /// SuperId,ClassName alternate key; on a clash it copies the table's error and returns false.
    /// </summary>
    public bool CheckUnique(int superId, string className)
    {
        ESWebApiClassItem itm = new ESWebApiClassItem();
        itm.SuperId = superId;
        itm.Name = className;
        ClearValuesAndFilter();
        _SetBO(itm);

        bool ret = MainTable.CheckUnique(0);
        if (!ret)
        {
            SetErr(MainTable.ErrInfo);
        }
        return ret;
    }

    /// <summary>
    /// Resolves a chain such as "A,B,C" one level at a time. It looks for A under SuperId 0, then
    /// for B under A, and adds each missing node with a FullName built from its parent, so B gets
    /// "A,B". It returns the Id of the last node, or 0 for empty input or a failed AddItem.
    /// </summary>
    internal int Import(string classFullName)
    {
        if(string.IsNullOrEmpty(classFullName))
            return 0;
        
        string[] names = classFullName.Split(',');
        var x1 = new ESWebApiClassItem();
        var x2 = new ESWebApiClassItem();
        for (int i = 0; i < names.Length; i++)
        {
            x1 = new ESWebApiClassItem();
            x1.Name = names[i];
            // x2 holds the previous level; it starts as a blank item, so the first name is looked
            // up under SuperId 0.
            x1.SuperId = x2.Id;
            x1 = GetOne(x1.Name, x1.SuperId);
            if (x1 != null)
            {
                // An existing node becomes the parent of the next name unchanged; its FullName is
                // reused as the prefix for any child that is created.
                x2 = x1;
                continue;
            }
            x1 = new ESWebApiClassItem();
            x1.Name = names[i];
            x1.SuperId = x2.Id;
            if (!string.IsNullOrEmpty(x2.FullName))
            {
                x1.FullName = x2.FullName + "," + x1.Name;
            }
            else
            {
                x1.FullName = x1.Name;
            }

            if (!AddItem(ref x1))
                return 0;
            x2 = x1;
        }

        return x1.Id;

    }

    /// <summary>
    /// Looks up a child by name and parent; when no row is loaded it returns null without setting
    /// an error, and Import then creates the node.
    /// </summary>
    private ESWebApiClassItem GetOne(string className, int superId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassName", className);
        MainTable.SetFilter("SuperId", superId);
        MainTable.GetOne();
        if (MainTable.RecordNum == 0)
            return null;

        return _GetBO();
    }
}
