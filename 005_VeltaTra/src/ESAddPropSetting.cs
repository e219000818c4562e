using System;

// Written from its callers (ESAddPropSettingRepo, the user and department repositories): one
// extra field of the person or department tables and its setting, and the list of them.

/// <summary>
/// 附加属性设置
/// </summary>
public class ESAddPropSetting : BOItem
{
    public int Id, Id_0, DtId, No, L, D, StdId;
    public string Name = "", Name_0 = "", DataType = "", InnerType = "", InnerType_0 = "", RealName = "", PicType = "", Expr = "", DtName = "", DefaultVal = "", StdName = "";
    public CESEnum_BaseType BaseType;
    public bool IsIdentity, NotNull, IsPk, PersonalCanUpd, ShowInList;
    /// <summary> RealName without the brackets it is stored in ("[APF01]" gives "APF01"). </summary>
    public string RealName_1 => RealName.Trim('[', ']', '"');

    internal override void AfterSave_()
    {
        ExistsInDB = true;
        Id_0 = Id;
        Name_0 = Name;
        InnerType_0 = InnerType;
    }
}

/// <summary>
/// 附加属性设置列表
/// </summary>
public class ESAddPropSettings : BOList<ESAddPropSetting>
{
    /// <summary> The setting of a data column (APF01...). </summary>
    public ESAddPropSetting FindByRealName(string realName)
    {
        return Find(x => x.RealName_1 == realName);
    }
}
