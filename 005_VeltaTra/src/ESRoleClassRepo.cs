/*
 * Maps role classes between ESRoleClassItem objects and the ES_RoleClass table, reading also
 * through the ES_v_RoleClass name. Init_ declares the main-table fields, a unique key on name
 * within a parent, and the link from ES_Role rows. _GetBO and _SetBO copy one table row to and
 * from an item, and the m_oPureObj field carries that item between the public calls and
 * GetBO_/SetBO_. Save writes the row inside a transaction and then runs ES_p_AdjustRoleClassPath
 * for that id before committing. GetList returns every class ordered by Level then OrdNum, and
 * UpdateSubOrder rewrites OrdNum for a list of ids.
 */
using System;
using System.Data.Common;
using CLDBCommon;

/// <summary>
/// 业务对象的数据模型
/// </summary>
public class ESRoleClassItem : BOItem
{
    public int Id;//角色分类标识
    /// <summary>
    /// Id_0, Name_0 and SuperId_0 hold the values last read from or saved to the database; _SetBO
    /// passes them beside the current values so the table receives both the new and the loaded key
    /// values.
    /// </summary>
    public int Id_0 { get; internal set; }
    public string Name_0 { get; internal set; }

    public string Name = "";//角色分类名称
    public string FullName = "";//全路径显示名称
    public int SuperId;//上级角色分类标识
    public int SuperId_0 { get; internal set; }
    public string SuperFullName = "";
    public int OrdNum;
    public string Path = "";

    public ESRoleClassItem()
    {
        Id_0 = 0;
        Name_0 = "";
        SuperId_0 = 0;
    }

    /// <summary>
    /// 保存成功后，须要更新的状态
    /// </summary>
    internal override void AfterSave_()
    {
        // Moves the saved id and name into the originals so a later Save starts from what is now
        // stored, and marks the item as existing so the next Save updates instead of adding.
        Id_0 = Id;
        Name_0 = Name;
        ExistsInDB = true;
    }
}
public class ESRoleClasses : BOList<ESRoleClassItem>
{
    public ESRoleClasses() : base()
    {
    }
}

/// <summary>
/// 业务对象的数据存取（外理数据库操作）
/// </summary>
public class ESRoleClassRepo : BOSet
{
    #region define
    private const int cstErrStart = 60100;
    /// <summary>
    /// Codes reported through SetErr by GetOne and CheckUnique, or attached to the SuperId field in
    /// Init_.
    /// </summary>
    private enum ErrCode
    {
        Undefined = -1,

        can_not_delete_cz_sub_exist = 60102,
        not_found = 60103,
        duplicate = 60105,
    }
    #endregion

    /// <summary>
    /// 初始化数据表的结构
    /// </summary>
    protected override void Init_()
    {
        // ES_RoleClass and ES_v_RoleClass are passed together as the main table; GetList sorts on
        // Level, which is declared below only as a virtual field.
        this.SetMainTable("ES_RoleClass", "ES_v_RoleClass");

        /* define the fields */
        this.AddFldInMain("ClassId", ESDataTypes.edtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        this.AddFldInMain("ClassName", ESDataTypes.edtVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        this.AddFldInMain("FullName", ESDataTypes.edtVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false);
        // The trailing arguments tie SuperId to ClassId of the same table and attach
        // can_not_delete_cz_sub_exist to that parent-child relation.
        this.AddFldInMain("SuperId", ESDataTypes.edtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", (int)ErrCode.can_not_delete_cz_sub_exist);
        this.AddFldInMain("OrdNum", ESDataTypes.edtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        this.AddFldInMain("Path", ESDataTypes.edtVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
        this.AddFldInMain("UpdTime", ESDataTypes.edtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);

        /* virtual fields */
        this.AddFldInMain("SuperFullName", ESDataTypes.edtVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
        this.AddFldInMain("Level", ESDataTypes.edtInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);

        // A class name must be unique within one parent: two classes named Admin may exist under
        // different SuperIds but not under the same one. CheckUnique relies on this key.
        this.MainTable.AddAk("ClassName,SuperId");

        this.AddSubTable("ES_Role", "", "", "", false, Enum_SaveAction.none);
        this.AddFldInSub("ES_Role", "ClassId", ESDataTypes.edtVarChar, "", "", 0, false, CESEnum_SysId.none, false, "");

        // ES_Role rows reference a class through ClassId; this foreign key is declared with
        // setdefault as its first delete action.
        this.AddFk("ES_Role", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
    }

    /// <summary>
    /// 转为一个值对象
    /// </summary>
    private ESRoleClassItem _GetBO(int index = 0)
    {
        // Every item built here is marked as existing, and its originals are copied from the
        // loaded values, so passing it back to Save leads to an update.
        ESRoleClassItem obj = new()
        {
            ExistsInDB = true,
            Id = this.MainTable.GetFldValue<int>("ClassId", index),
            Name = this.MainTable.GetFldValue<string>("ClassName", index),
            FullName = this.MainTable.GetFldValue<string>("FullName", index),
            SuperId = this.MainTable.GetFldValue<int>("SuperId", index),
            OrdNum = this.MainTable.GetFldValue<int>("OrdNum", index),
            Path = this.MainTable.GetFldValue<string>("Path", index),
        };

        obj.Id_0 = obj.Id;
        obj.Name_0 = obj.Name;
        obj.SuperId_0 = obj.SuperId;

        return obj;
    }

    /// <summary>
    /// 获取界面显示需要的值对象
    /// </summary>
    protected override void GetBO_()
    {
        this.m_oPureObj = this._GetBO();
    }


    /// <summary>
    /// 转为一个存储表表的结构
    /// </summary>
    private void _SetBO(ESRoleClassItem x, int index = 0)
    {
        // Key fields get both current and original values; renaming class 7 from A to B passes
        // Name B with Name_0 A. The remaining fields take only the new value.
        this.MainTable.SetFldValue("ClassId", x.Id, x.Id_0, index);
        this.MainTable.SetFldValue("ClassName", x.Name, x.Name_0, index);
        this.MainTable.SetFldValue("FullName", x.FullName, index, false);
        this.MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index);
        this.MainTable.SetFldValue("OrdNum", x.OrdNum, index, false);
        this.MainTable.SetFldValue("Path", x.Path, index, false);
    }
    /// <summary>
    /// 设置界面显示值
    /// </summary>
    protected override void SetBO_()
    {
        // Clearing first leaves only the single row at index 0 that _SetBO writes.
        this.ClearValues();

        this._SetBO(this.m_oPureObj);
    }

    #region GetBO
    private ESRoleClassItem m_oPureObj = new ESRoleClassItem();

    public ESRoleClassRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// 取得一条记录
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public ESRoleClassItem GetOne(int id)
    {
        // Values and filter are both reset so a row or filter from an earlier call does not carry
        // into this query.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", id);

        // A false GetOne returns null without setting an error here; an empty result instead sets
        // not_found.
        if (!this.GetOne())
        {
            return null;
        }

        if (this.MainTable.RecordNum == 0)
        {
            this.SetErr((int)ErrCode.not_found);
            return null;
        }

        this.GetBO_();

        return this.m_oPureObj;
    }
    #endregion

    #region SetBO
    public bool Save(ESRoleClassItem x)
    {
        bool isTrans = false;

        try
        {
            this.BeginTrans(ref isTrans);

            // An item counts as new if it has no id or was never stored: Id 0 gets a fresh id from
            // GetSysId, while Id 7 with ExistsInDB false is added under 7.
            bool ifAdd = (x.Id == 0 || x.ExistsInDB == false);

            if (ifAdd && x.Id == 0)
            {
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRoleClassId);
            }

            this.m_oPureObj = x;
            this.SetBO_();

            bool success = false;
            if (ifAdd)
            {
                success = this.Add(false);
            }
            else
            {
                success = this.Update();
            }

            if (!success)
            {
                return false;
            }

            // The path procedure receives the item id and a comma separator and runs inside the
            // same transaction, so an exception here skips the commit and Save returns false.
            CLDBCommon.cESParams oParams = new cESParams();
            oParams.SetInt(0, "id", this.m_oPureObj.Id, false);
            oParams.SetText(1, "splitChar", ",", false, false);

            string sql;

            // Only the call syntax differs by DBMS: Oracle uses exec with parentheses, Dm uses
            // call, all others use exec with bare placeholders.
            if (this.m_oDba.DBMSType == DBMSTypes.Oracle)
            {
                sql = "exec ES_p_AdjustRoleClassPath (?,?)";
            }
            else if (this.m_oDba.DBMSType == DBMSTypes.Dm)
            {
                sql = "call ES_p_AdjustRoleClassPath (?,?)";
            }
            else
            {
                sql = "exec ES_p_AdjustRoleClassPath ?,?";
            }

            this.m_oDba.ExecSql(ref sql, oParams);

            success = this.CommitTrans(ref isTrans);

            // AfterSave_ runs only after a successful commit, so the originals stay unchanged when
            // any step fails.
            if (success)
            {
                x.AfterSave_();
            }

            return success;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
        finally
        {
            // EndTrans receives isTrans on every exit, including the early false return and
            // exceptions.
            this.EndTrans(isTrans);
        }
    }
    #endregion

    public bool DeleteItem(int id)
    {
        try
        {
            // Only the filter is reset here; the deletion is driven by the ClassId filter set on
            // the next line.
            this.MainTable.ClearFilter();
            this.MainTable.SetFilter("ClassId", id);

            return this.Delete(true, true, true);
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
    }
    #region GetList

    public ESRoleClasses GetList()
    {
        ESRoleClasses list = new ESRoleClasses();

        // Rows come back ordered by Level, then OrdNum, with the names bracketed for the DBMS in
        // DBMSType2; each item is keyed as K plus its id, for example K12.
        if (!this.GetList(true, false, SqlHelper.AddSquareBrackets("Level,OrdNum", ',', DBMSType2)))
        {
            return null;
        }

        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            ESRoleClassItem item = this._GetBO(i);
            list.Add("K" + item.Id.ToString(), item);
        }

        return list;
    }

    #endregion

    #region UpdateSubOrder
    public bool UpdateSubOrder(int id, string subIds)
    {
        bool isTrans = false;
        try
        {
            // Each id in subIds becomes one row whose OrdNum is its 1-based position: 12,15,9
            // gives OrdNum 1, 2 and 3 to classes 12, 15 and 9. A non-numeric entry throws from
            // int.Parse before the transaction starts.
            this.MainTable.ClearValues();

            string[] arryIds = subIds.Split(',');
            for (int seq = 0; seq < arryIds.Length; seq++)
            {
                int subId = int.Parse(arryIds[seq]);
                ESRoleClassItem item = new ESRoleClassItem();
                item.Id = subId;
                item.Id_0 = subId;
                item.OrdNum = seq + 1;

                this._SetBO(item, seq);
            }

            this.BeginTrans(ref isTrans);

            // OrdNum is named as the column for this update; the rows built above carry meaningful
            // values only in ClassId and OrdNum.
            if (!this.MainTable.Update2DB(-1, "", "OrdNum"))
            {
                return false;
            }

            return this.CommitTrans(ref isTrans);
        }
        finally
        {
            this.EndTrans(isTrans);
        }
    }

    #endregion

    #region CheckUnique
    /// <summary>
    /// Loads the name and parent into row 0 and asks the table to check the ClassName,SuperId key;
    /// a clash sets duplicate.
    /// </summary>
    public bool CheckUnique(int superId, string className)
    {
        ESRoleClassItem o = new ESRoleClassItem();

        o.Name = className;
        o.SuperId = superId;

        this._SetBO(o);

        bool success = this.MainTable.CheckUnique(0, false);

        if (!success)
        {
            this.SetErr((int)ErrCode.duplicate);
        }

        return success;
    }
    #endregion
}
