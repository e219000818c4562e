using System;

public class MbMenu:cBO {
    #region variants

    internal int MenuId_0 = 0;
    #endregion variants

    #region function

    #region Model Attribute

    /// <summary>
    /// 菜单 id
    /// </summary>
    public int MenuId {
        // MenuId is stored in the base ObjId, so both always hold the same value.
        get { return ObjId; }
        set { ObjId = value; }
    }

    /// <summary>
    /// 菜单标题
    /// </summary>
    public string MenuName { get => Name; set => Name = value; }

    /// <summary>
    /// 图标
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// 有效性
    /// </summary>
    public bool Valid { get; set; }


    /// <summary>
    /// 序号
    /// </summary>
    public int OrdNum { get; set; }

    /// <summary>
    /// 0-不是内置 1-内置
    /// </summary>
    public int BuiltIn { get; set; }

    /// <summary>
    /// 菜单类型
    /// </summary>
    public MbMenuType MenuType { get; set; }

    /// <summary>
    /// 菜单路径
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// 资源id
    /// </summary>
    public int ResId { get; set; }

    /// <summary>
    /// 对应的删除id
    /// </summary>
    public string IdName { get; set; }

    /// <summary>
    /// 右上角数字
    /// </summary>
    public int Badge { get; set; }

    /// <summary>
    /// 是否有权限查看
    /// </summary>
    public bool UseAuth { get; set; }

    /// <summary>
    /// 是否允许访客访问
    /// </summary>
    public bool Visitor { get; set; }

    #endregion Model Attribute

    #region 重载基类函数
    /// <summary>
    /// After a save the current id is recorded as MenuId_0 and the menu is marked as stored in the
    /// database.
    /// </summary>
    internal override void AfterSave_() {
        MenuId_0 = MenuId;
        ExistsInDB = true;
    }
    #endregion 重载基类函数
    #endregion function
}
