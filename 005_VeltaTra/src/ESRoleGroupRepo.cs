/*
 * Maps role groups and their member roles between ESRoleGroup objects and the ES_RoleGroup table
 * with its ES_GrpRole child rows. A group's roles travel as one comma-separated RoleIds string:
 * _SetBO splits it into one child row per id, and _GetBO joins the child RoleId values back,
 * either from all loaded child rows or, in list mode, from the rows LocateInSubTable gives for one
 * group. The m_oPureObj field carries the item between the public calls and SetBO_/GetBO_; Save,
 * CheckUnique and both GetOne overloads go through it.
 */
using System;
using System.Data.Common;
using CLDBCommon;
/// <summary>
/// 业务对象的数据模型
/// </summary>
public class ESRoleGroup : BOItem
{
    public int Id = 0;
    public int Id_0 = 0;   //组标识
    public string Name = "";
    public string Name_0 = "";    //组名称
    /// <summary>
    /// Empty when the group has no roles; otherwise each entry must parse as an int, for example
    /// 3,5,8.
    /// </summary>
    public string RoleIds = "";//角色列表，用逗号分割

    public ESRoleGroup()
    {
        this.Id = 0;
        this.Id_0 = 0;
        this.Name = "";
        this.Name_0 = "";
        this.RoleIds = "";
    }

    /// <summary>
    /// 保存成功后，须要更新的状态
    /// </summary>
    internal override void AfterSave_()
    {
        // Copies the current key and name into the originals so the next save compares against
        // them.
        this.Id_0 = this.Id;
        this.Name_0 = this.Name;
    }
}
public class ESRoleGroups : BOList<ESRoleGroup>
{
    public ESRoleGroups() : base()
    {
    }
}


/// <summary>
/// 业务对象的数据存取（外理数据库操作）
/// </summary>
public class ESRoleGroupRepo : BOSet
{
    #region define
    private const int cstErrStart = 55400;
    private enum ErrCode
    {
        Undefined = -1,

        not_found = 55414,
    }
    #endregion

    /// <summary>
    /// 初始化数据表的结构
    /// </summary>
    protected override void Init_()
    {
        // Unlike role classes, a single table name is given here.
        base.SetMainTable("ES_RoleGroup");

        /* define the fields */
        base.AddFldInMain("GId", ESDataTypes.edtInt, "", "", 0, true);
        base.AddFldInMain("GName", ESDataTypes.edtVarChar, "", "", 50, false);
        base.AddFldInMain("UpdTime", ESDataTypes.edtDateTime, "", "", 0, false);

        // Group names must be unique across all groups; CheckUnique reports a clash through the
        // table's error info.
        base.MainTable.AddAk("GName");

        // Child rows hold one GId and RoleId pair per member role and use the add_upd save action;
        // the foreign key below is declared with cascade as its first delete action.
        base.AddSubTable("ES_GrpRole", "", "", "", true, Enum_SaveAction.add_upd);
        base.AddFldInSub("ES_GrpRole", "GId", ESDataTypes.edtInt, "", "", 0, true);
        base.AddFldInSub("ES_GrpRole", "RoleId", ESDataTypes.edtInt, "", "", 0, true);
        base.AddFldInSub("ES_GrpRole", "UpdTime", ESDataTypes.edtDateTime, "", "", 0, false);

        base.AddFk("ES_GrpRole", "GId", "GId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// 获取界面显示需要的值对象
    /// </summary>
    protected override void GetBO_()
    {
        m_oPureObj = this._GetBO();
    }
    /// <summary>
    /// 转为一个值对象
    /// </summary>
    private ESRoleGroup _GetBO(int index = 0, bool inList = false)
    {
        ESRoleGroup x = new ESRoleGroup();
        x.ExistsInDB = true;
        x.Id = this.MainTable.GetFldValue<int>("GId", index);
        x.Id_0 = x.Id;
        x.Name = this.MainTable.GetFldValue<String>("GName", index);
        x.Name_0 = x.Name;

        BOTable oSubTable = SubTable("ES_GrpRole");

        // Single-item mode joins every loaded child row in order, so child RoleIds 3 and 5 give
        // 3,5.
        if (!inList)
        {
            for (int i = 0; i < oSubTable.RecordNum; i++)
            {
                if (i > 0)
                {
                    x.RoleIds = x.RoleIds + ",";
                }

                x.RoleIds = x.RoleIds + oSubTable.GetFldText("RoleId", i);
            }
        }
        else
        {
            // List mode: LocateInSubTable returns the child-row indexes for main row index as
            // comma text, such as 0,2, and RoleIds is built from those rows; an empty result
            // leaves RoleIds empty.
            string subIds = base.LocateInSubTable("ES_GrpRole", index);

            if (subIds != "")
            {
                string[] arrIndex = subIds.Split(',');

                for (int i = 0; i < arrIndex.Length; i++)
                {
                    if (i > 0)
                    {
                        x.RoleIds = x.RoleIds + ",";
                    }

                    x.RoleIds = x.RoleIds + oSubTable.GetFldText("RoleId", int.Parse(arrIndex[i]));
                }
            }
        }

        return x;
    }

    /// <summary>
    /// 设置界面显示值
    /// </summary>
    protected override void SetBO_()
    {
        this._SetBO(this.m_oPureObj);
    }

    /// <summary>
    /// 转为一个存储表表的结构
    /// </summary>
    private void _SetBO(ESRoleGroup x, int index = 0)
    {
        // Clearing first means the table holds one group only; child rows are written from row 0
        // in RoleIds order, each carrying the group's current Id.
        base.ClearValues();


        MainTable.SetFldValue("GId", x.Id, x.Id_0, index);
        MainTable.SetFldValue("GName", x.Name, x.Name_0, index);

        if (x.RoleIds != "")
        {
            string[] roleIds = x.RoleIds.Split(',');
            BOTable tb = SubTable("ES_GrpRole");

            for (int i = 0; i < roleIds.Length; i++)
            {
                tb.SetFldValue("GId", x.Id, i, false);
                tb.SetFldValue("RoleId", int.Parse(roleIds[i]), i, false);
            }
        }
    }

    #region GetBO
    private ESRoleGroup m_oPureObj = new ESRoleGroup();

    public ESRoleGroupRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// Shared by both GetOne overloads after they set the filter; a failed read returns null, and
    /// an empty result also sets not_found.
    /// </summary>
    private ESRoleGroup _GetOne()
    {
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
    public ESRoleGroup GetOne(int id)
    {
        // Values and the filter are both cleared here, so a filter set by an earlier call does
        // not apply.
        base.ClearValues();
        this.MainTable.ClearFilter();
        this.MainTable.SetFilter("GId", id);

        return this._GetOne();
    }
    public ESRoleGroup GetOne(string name)
    {
        base.ClearValues();
        this.MainTable.ClearFilter();
        this.MainTable.SetFilter("GName", name);

        return this._GetOne();
    }
    #endregion

    #region CheckUnique
    public bool CheckUnique(ESRoleGroup x, ref string msg)
    {
        this.m_oPureObj = x;
        this.SetBO_();

        // On a clash the table's error is copied into m_err and its description into msg.
        bool ok = this.MainTable.CheckUnique(0);

        if (!ok)
        {
            this.m_err = this.MainTable.ErrInfo;
            msg = m_err.ErrDescription;
        }

        return ok;
    }
    #endregion

    #region Delete
    public bool Delete(int id = 0)
    {
        bool success = false;
        // With id 0 the call passes false as the first flag and uses whatever filter is already
        // set; otherwise it filters on GId first.
        if (id == 0)
        {
            success = this.Delete(false, true, true);
        }
        else
        {
            this.MainTable.ClearFilter();
            this.MainTable.SetFilter("GId", id);
            success = this.Delete(true, true, true);
        }
        return success;
    }
    #endregion

    #region SetBO
    public bool Save(ESRoleGroup x)
    {
        try
        {
            // Any new group gets a fresh id from GetSysId, even when Id was already nonzero but
            // ExistsInDB is false.
            bool ifAdd = (x.Id == 0 || x.ExistsInDB == false);

            if (ifAdd)
            {
                int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdGroupId);
                x.Id = id;
            }

            this.m_oPureObj = x;
            this.SetBO_();

            bool success = false;
            if (ifAdd)
            {
                // Add and Update are called with true; this method opens no transaction of its
                // own.
                success = base.Add(true);
            }
            else
            {
                success = base.Update(true);
            }

            x.AfterSave_();
            return success;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
    }
    #endregion

    #region GetList

    public ESRoleGroups GetList()
    {
        ESRoleGroups list = new ESRoleGroups();

        if (!this.GetList(true, false, ""))
        {
            return null;
        }

        // Each row is read in list mode so its roles come from its own child rows, and the item is
        // keyed by group name.
        ESRoleGroup item = new ESRoleGroup();
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            item = this._GetBO(i, true);
            list.Add(item.Name, item);
        }

        return list;
    }

    #endregion
}
