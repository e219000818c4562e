using System;
using CLDBCommon;

/// <summary>
/// One extra-field definition of users or departments (ES_DataField row plus its setting row),
/// as ESAddPropSettingRepo reads and saves it.
/// </summary>
public class ESAddPropSetting : BOItem
{
	public int Id { get; set; }
	public string DataType { get; set; }
	public int DtId { get; set; }
	public string DtName { get; set; }
	public string Name { get; set; }
	public int No { get; set; }
	public CESEnum_BaseType BaseType { get; set; }
	public string InnerType { get; set; }
	public bool IsIdentity { get; set; }
	public bool NotNull { get; set; }
	/// <summary>Column name wrapped in one character on each side, e.g. "[APF01]".</summary>
	public string RealName { get; set; }
	public bool IsPk { get; set; }
	public string PicType { get; set; }
	public int L { get; set; }
	public int D { get; set; }
	public string Expr { get; set; }
	public string DefaultVal { get; set; }
	public int StdId { get; set; }
	public string StdName { get; set; }
	public bool PersonalCanUpd { get; set; }
	public bool ShowInList { get; set; }
	/// <summary>The bare column name ("APF01"), the key of the user's AddProp.List.</summary>
	public string RealName_1 => (RealName ?? "").Trim('[', ']', '"', '`');
	/// <summary>A column of the add-prop table (APF01..APF50) rather than one of the user's own.</summary>
	public bool IsAddPropFld => RealName_1.StartsWith("APF", StringComparison.OrdinalIgnoreCase);

	internal int Id_0 { get; set; }
	internal string Name_0 { get; set; }
	internal string InnerType_0 { get; set; }

	internal override void AfterSave_()
	{
		Id_0 = Id;
		Name_0 = Name;
		InnerType_0 = InnerType;
		ExistsInDB = true;
	}
}

public class ESAddPropSettings : BOList<ESAddPropSetting>
{
	/// <summary>
	/// The setting whose column is realName (bare, as "APF01", or wrapped); null when none.
	/// </summary>
	public ESAddPropSetting FindByRealName(string realName)
	{
		string name = realName.Trim('[', ']', '"', '`');
		foreach (ESAddPropSetting x in this)
		{
			if (string.Equals((x.RealName ?? "").Trim('[', ']', '"', '`'), name, StringComparison.OrdinalIgnoreCase))
				return x;
		}
		return null;
	}
}
