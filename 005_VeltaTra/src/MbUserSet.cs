/*
 * Stores one desk-settings string per user in ES_MbUserSet, keyed by UserId. MbUserSetRepository
 * maps a row to MbUserSet in _GetBO and back in _SetBO. Save chooses insert or update from
 * ExistsInDB, which _GetBO sets on load and AfterSave_ sets after a first insert, so saving the
 * same object twice updates the second time.
 */
using CLDBCommon;
using System;

/// <summary>
/// 手机端数据集
/// </summary>
public class MbUserSet : BOItem
{
    /// <summary>
    /// 用户id
    /// </summary>
    public int UserId { get; set; }

    /// <summary>
    /// Kept equal to UserId by _GetBO and AfterSave_, recording the id as last loaded or stored.
    /// </summary>
    public int UserId_0 { get; set; }

    /// <summary>
    /// 两个一模一样的桌面设置数据集，1、一个是API接口返回数据，2、一个是手机端缓存下的数据
    /// </summary>
    public string DeskSet { get; set; }


    /// <summary>
    /// Called by Add_ only after a successful insert; marking the object stored makes its next Save
    /// an update.
    /// </summary>
    internal override void AfterSave_()
    {
        UserId_0 = UserId;
        this.ExistsInDB = true;
    }
}

public class MbUserSetRepository : BOSet
{
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_MbUserSet", "", "", "", "");
        this.MainTable.AddField("UserId", ESDataTypes.Int, "", "", 0, true);
        this.MainTable.AddField("DeskSet", ESDataTypes.String);
    }

    public MbUserSetRepository() { Init_(); }
    public MbUserSetRepository(CESTypeConnState st) : this()
    {
        this.Connect(st);
    }

    private MbUserSet _GetBO(ref MbUserSet x)
    {
        x.UserId = this.MainTable.GetFldValue<int>("UserId");
        x.UserId_0 = x.UserId;
        x.ExistsInDB = true;
        x.DeskSet = this.MainTable.GetFldValue<string>("DeskSet");

        return x;
    }
    private void _SetBO(ref MbUserSet x)
    {
        this.MainTable.SetFldValue("UserId", x.UserId);
        this.MainTable.SetFldValue("DeskSet", x.DeskSet);

    }

    /// <summary>
    /// ClearValuesAndFilter first removes values and filters from earlier calls on this repository;
    /// a failed read copies the table error and returns null.
    /// </summary>
    public MbUserSet GetOne(int userId)
    {
        MbUserSet x = new MbUserSet();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("UserId", userId);
        if (!this.MainTable.GetOne())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        x = _GetBO(ref x);
        return x;
    }
    /// <summary>
    /// A failed insert is thrown, so Save's catch stores the message and returns false with
    /// CommitTrans skipped; AfterSave_ runs only on success.
    /// </summary>
    private void Add_(MbUserSet r)
    {
        this._SetBO(ref r);
        if (!this.Add())
        {
            this.ThrowError(this.ErrInfo);
        }
        r.AfterSave_();
    }
    private void Update_(MbUserSet r)
    {
        _SetBO(ref r);
        if (!this.Update())
        {
            this.ThrowError(r.ErrInfo);
        }
    }

    /// <summary>
    /// Both overloads run the same steps; MbUserSet is a class, so the caller sees AfterSave_'s
    /// changes either way.
    /// </summary>
    public bool Save(ref MbUserSet x)
    {
        bool trans = false;
        try
        {
            this.BeginTrans(ref trans);
            //新增
            if (!x.ExistsInDB)
            {
                this.Add_(x);
            }
            else
            {
                Update_(x);
            }
            return this.CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbKpiRepository.Save: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }
    public bool Save(MbUserSet x)
    {
        bool trans = false;
        try
        {
            this.BeginTrans(ref trans);



            //新增
            if (!x.ExistsInDB)
            {
                this.Add_(x);
            }
            else
            {
                Update_(x);
            }

            return this.CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbKpiRepository.Save: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }

    /// <summary>
    /// A failed delete stores the table error and returns false before commit; EndTrans in finally
    /// ends the transaction on every path.
    /// </summary>
    public bool Delete(int userId)
    {
        bool trans = false;
        try
        {
            this.BeginTrans(ref trans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("UserId", userId);
            if (!this.MainTable.Delete())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }

            return this.CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbUserSetRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }


    /// <summary>
    /// Left empty: mapping is done by _GetBO and _SetBO, which are called directly.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
