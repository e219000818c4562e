/*
 * Holds style records as MbStyle objects and moves them between the ES_MbStyle table and code.
 * MbStyleRepository registers the columns in Init_ and converts records with _GetBO and _SetBO. It
 * offers reads by theme, of the currently active styles and by id, plus a transactional Save that
 * inserts or updates according to StyleId. Enable and Readonly are stored as the integers 1 and 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;

/// <summary>
/// Plain data holder with no behaviour. Instances are built by MbStyleRepository._GetBO and written
/// by its _SetBO.
/// </summary>
public class MbStyle
{
    /// <summary>
    /// 标识
    /// </summary>
    public int StyleId { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 启用
    /// </summary>
    public bool Enable { get; set; }

    /// <summary>
    /// 只读
    /// </summary>
    public bool Readonly { get; set; }

    /// <summary>
    /// 应用选择器
    /// </summary>
    public string Selecter { get; set; }

    /// <summary>
    /// 生效范围
    /// </summary>
    public string Scope { get; set; }

    /// <summary>
    /// 预览
    /// </summary>
    public string Preview { get; set; }

    /// <summary>
    /// 页
    /// </summary>
    public string Page { get; set; }

    /// <summary>
    /// 分类
    /// </summary>
    public string Category { get; set; }

    /// <summary>
    /// 过滤
    /// </summary>
    public string Filter { get; set; }

    /// <summary>
    /// 内容
    /// </summary>
    public string Content { get; set; }

    /// <summary>
    /// 附件
    /// </summary>
    public string Attached { get; set; }

    /// <summary>
    /// 主题
    /// </summary>
    public int ThemeId { get; set; }
}

public class MbStyleRepository : BOSet
{
    /// <summary>
    /// 初始化
    /// </summary>
    protected override void Init_()
    {
        // This column list must stay in step with _GetBO, _SetBO and the hand-written SELECT in
        // GetActiveStyles, all of which refer to columns by name.
        MainTable.SetTableName("ES_MbStyle");
        MainTable.AddField("StyleId", ESDataTypes.TypeInt, "", "", 0, true, CESEnum_SysId.SysIdMbStyleId);
        MainTable.AddField("Name", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Enable", ESDataTypes.TypeInt, "");
        MainTable.AddField("Readonly", ESDataTypes.TypeInt, "");
        MainTable.AddField("Selecter", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Scope", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Preview", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Page", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Category", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Filter", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Content", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("Attached", ESDataTypes.TypeVarChar, "");
        MainTable.AddField("ThemeId", ESDataTypes.TypeInt, "");
        MainTable.AddField("UpdTime", ESDataTypes.TypeQDateTime, "");

    }
    #region 构造
    public MbStyleRepository()
        : base()
    {
        this.Init_();
    }
    /// <summary>
    /// The chained this() call registers the fields before Connect uses the connection state.
    /// </summary>
    public MbStyleRepository(CESTypeConnState st)
        : this()
    {
        this.Connect(st);
    }
    #endregion

    #region 对象转换
    /// <summary>
    /// Reads record i of MainTable, defaulting to the first record as GetOne uses it. Only a stored
    /// 1 makes Enable or Readonly true.
    /// </summary>
    private MbStyle _GetBO(int i = 0)
    {
        return new MbStyle()
        {
            StyleId = MainTable.GetFldValue<int>("StyleId", i),
            Name = MainTable.GetFldValue<string>("Name", i),
            Enable = MainTable.GetFldValue<int>("Enable", i) == 1,
            Readonly = MainTable.GetFldValue<int>("Readonly", i) == 1,
            Selecter = MainTable.GetFldValue<string>("Selecter", i),
            Scope = MainTable.GetFldValue<string>("Scope", i),
            Preview = MainTable.GetFldValue<string>("Preview", i),
            Page = MainTable.GetFldValue<string>("Page", i),
            Category = MainTable.GetFldValue<string>("Category", i),
            Filter = MainTable.GetFldValue<string>("Filter", i),
            Content = MainTable.GetFldValue<string>("Content", i),
            Attached = MainTable.GetFldValue<string>("Attached", i),
            ThemeId = MainTable.GetFldValue<int>("ThemeId", i)
        };
    }

    /// <summary>
    /// Writes every property, StyleId included, onto the current record. When updating, Save sets
    /// StyleId again with an old value.
    /// </summary>
    private void _SetBO(MbStyle x)
    {
        MainTable.SetFldValue("StyleId", x.StyleId);
        MainTable.SetFldValue("Name", x.Name);
        MainTable.SetFldValue("Enable", x.Enable ? 1 : 0);
        MainTable.SetFldValue("Readonly", x.Readonly ? 1 : 0);
        MainTable.SetFldValue("Selecter", x.Selecter);
        MainTable.SetFldValue("Scope", x.Scope);
        MainTable.SetFldValue("Preview", x.Preview);
        MainTable.SetFldValue("Page", x.Page);
        MainTable.SetFldValue("Category", x.Category);
        MainTable.SetFldValue("Filter", x.Filter);
        MainTable.SetFldValue("Content", x.Content);
        MainTable.SetFldValue("Attached", x.Attached);
        MainTable.SetFldValue("ThemeId", x.ThemeId);
    }
    #endregion

    #region 业务

    /// <summary>
    /// The filter is an equality on ThemeId, so the default of 0 returns only styles with ThemeId
    /// 0, not every style. On a failed read the error is set and an empty list is returned, so an
    /// empty result alone does not separate failure from no rows.
    /// </summary>
    public List<MbStyle> GetAll(int themeId = 0)
    {
        List<MbStyle> bizCustomChanges = new List<MbStyle>();
        ClearValuesAndFilter();
        MainTable.SetFilter("ThemeId", themeId);
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return bizCustomChanges;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            bizCustomChanges.Add(_GetBO(i));
        }
        return bizCustomChanges;
    }

    /// <summary>
    /// Returns styles with ThemeId 0 together with styles whose theme has Selected=1 in ES_MbTheme.
    /// With theme 2 selected and theme 3 not, it returns the rows of themes 0 and 2.
    /// </summary>
    public List<MbStyle> GetActiveStyles()
    {
        List<MbStyle> bizCustomChanges = new List<MbStyle>();

        // The selected columns must cover every field _GetBO reads, since _GetBO converts the
        // records that GetListFromRs loads from this result.
        string sql = "SELECT StyleId,Name,Enable,Readonly,Selecter,Scope,Preview,Page,Category,Filter,Content,Attached,ThemeId\r\n  FROM ES_MbStyle where ThemeId =0 or exists (select 1 from ES_MbTheme where Selected=1 and ThemeId=ES_MbStyle.ThemeId)";
        // 调用DBA
        IESRecordset rs = m_oDba.ExecQuery(sql);
        MainTable.GetListFromRs(rs);
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            bizCustomChanges.Add(_GetBO(i));
        }
        return bizCustomChanges;
    }

    /// <summary>
    /// Returns null with MainTable's error when the filtered read fails; otherwise converts the
    /// first loaded record.
    /// </summary>
    public MbStyle GetOne(int styleId)
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("StyleId", styleId);
        if (!MainTable.GetOne())
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }
        return _GetBO();
    }

    /// <summary>
    /// 保存
    /// </summary>
    /// <param name="x">生效规格</param>
    /// <returns></returns>
    public bool Save(MbStyle x)
    {
        // The transaction is always ended in the finally block. An exception becomes a custom
        // error and false; otherwise CommitTrans decides the result.
        bool isNewTrans = false;
        try
        {
            BeginTrans(ref isNewTrans);
            ClearValuesAndFilter();
            _SetBO(x);
            // StyleId 0 means a new style, which is inserted as _SetBO wrote it. Any other id
            // updates the existing row.
            if (x.StyleId == 0)
            {
                if (!MainTable.Add2DB())
                {
                    SetErr(MainTable.ErrInfo); return false;
                }
            }
            else
            {
                // The id is given as both the new and the old value, so the update keeps the key
                // as it was.
                MainTable.SetFldValue("StyleId", v: x.StyleId, oldV: x.StyleId);
                if (!MainTable.Update2DB())
                {
                    SetErr(MainTable.ErrInfo); return false;
                }
            }
            return CommitTrans(ref isNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbStyleRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isNewTrans);
        }
    }
    /// <summary>
    /// Empty; conversion goes through _GetBO and _SetBO.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
