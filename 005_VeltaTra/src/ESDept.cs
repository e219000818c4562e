/*
 * Holds one department as an ESDept item, with a hashtable for its custom added properties and
 * internal _0 copies of key values that AfterSave_ refreshes. ESDepts is the list type for these
 * items.
 */
using System.Collections;
using CLDBCommon;

public class CESType_DeptAddProp	//部门自定义附加属性
{
	public int DeptId;
	public Hashtable List = new Hashtable();
}

public class ESDept : BOItem
{
	public int Id { get; set; }
	
	public string No { get; set; }
	
	public string Name { get; set; }
	
	public string FullName { get; set; }
	
	public string DispName { get; set; }
	
	public string Path { get; set; }
	
	public int SuperId { get; set; }
	
	public string SuperNo { get; set; }
	
	public string SuperFullName { get; set; }
	
	public bool IsOrg { get; set; }
	
	public bool IsOuter { get; set; }
	
	public int OrdNum { get; set; }
	
	public int LinkId { get; set; }
	
	public int Level { get; set; }
	
	public CESType_DeptAddProp AddProp = new CESType_DeptAddProp();
	
	
	internal int Id_0 { get; set; }
	
	internal string No_0 { get; set; }
	
	internal string Name_0 { get; set; }
	
	internal int SuperId_0 { get; set; }
	
	
	/// <summary>
	/// Copies No, Name and SuperId into their _0 twins and marks the item as stored; Id_0 is left
	/// unchanged.
	/// </summary>
	internal override void AfterSave_()
	{
		No_0 = No;
		Name_0 = Name;
		SuperId_0 = SuperId;
		ExistsInDB = true;
	}
}

public class ESDepts : BOList<ESDept>
{
	
}
