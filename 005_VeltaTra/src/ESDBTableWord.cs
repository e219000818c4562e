/*
 * Holds a data table's definition together with its fields and a snapshot of those fields as last
 * saved, and renders linked field standards as XML. After a save, AfterSave_ refreshes the
 * snapshot, and FldIdsTobeDeleted_ compares snapshot and current fields to produce the comma list
 * of removed field ids.
 */
using System.Xml;
using CLDBCommon;


public class ESDBTableWord : BOItem
{
	public int Id { get; internal set; }
	public int Id_0 { get; internal set; }
	public string Name = "";
	public bool Created;
	public string Name_0 { get; internal set; }
	public ESDBFieldsWord Fields
	{
		get => m_lFields;
		set => m_lFields = value;
	}
	internal ESDBFieldsWord Fields_0
	{
		get => m_lFields_0;
		set => m_lFields_0 = value;
	}
	protected ESDBFieldsWord m_lFields = new ESDBFieldsWord();
	protected ESDBFieldsWord m_lFields_0 = new ESDBFieldsWord();
	public string ViewClassPath = "";
	public bool CanMap = true;
	public string MapByRtIds = "";
    public string MapByRtNames = "";
    public ESDtDesignerAcl Acl
	{
		get => m_oAcl;
		set => m_oAcl = value;
	}
	private ESDtDesignerAcl m_oAcl = new ESDtDesignerAcl();
	public string RealName = "";
	public bool ReadOnly { get; internal set; }
	public int Style;
	public bool IsView;
	public bool BuiltIn { get; internal set; }
	// This function is also used in ESDBDesignerBO.Save. But save should use AfterSave_ of Main and all SubTables separately
	internal override void AfterSave_()
	{
		ExistsInDB = true;
		Id_0 = Id;
		Name_0 = Name;
		// The snapshot is rebuilt from the current fields, each keyed by Name and Id.
		m_lFields_0.Clear();
		foreach (ESDBFieldWord p in m_lFields)
		{
			p.Id_0 = p.Id;
			p.Name_0 = p.Name;
			m_lFields_0.Add(p.Name, p, p.Id);

			if (!m_lFields.ContainsId(p.Id))
				m_lFields.AddId(p.Id, p.Name);
		}
	}
	/// <summary>
	/// Snapshot ids 3,4,5 with only 4 still current give "3,5"; an empty string means no field was
	/// removed.
	/// </summary>
	internal string FldIdsTobeDeleted_()
	{
		var idsDeleted = "";
		foreach(ESDBFieldWord f0 in m_lFields_0)
		{
			if (!m_lFields.ContainsId(f0.Id))
			{
				if (!string.IsNullOrEmpty(idsDeleted))
					idsDeleted += ",";
				idsDeleted += f0.Id.ToString();
			}
		}
		return idsDeleted;
	}
}
public class ESDBTablesWord: BOList<ESDBTableWord>
{
	public ESDBTableWord FindId(int id)
	{
		foreach (var dt in this)
		{
			if (dt.Id == id)
				return dt;
		}
		return null;
	}
	/// <summary>
	/// Looks up by key first, then falls back to the first table whose RealName equals key; returns
	/// null if neither matches.
	/// </summary>
	public new ESDBTableWord Item(string key)
	{
		var o = base.Item(key);
		if (o == null)
		{
			for (int i=0; i<Count; i++)
			{
				if (Item(i).RealName == key)
				{
					o = Item(i);
					break;
				}
			}
		}
		return o;
	}
	/// <summary>
	/// Emits one wordStd element under a wordStds root for each field with a nonzero StdId. When a
	/// field's StdXml_ is set, it is loaded into the same document and its root is appended to that
	/// element.
	/// </summary>
	public string ToXml_Std()
	{
		var s = new System.Xml.XmlDocument();
		var e0 = s.CreateElement("wordStds");
		XmlElement e = null;
		ESDBFieldWord f = null;
		for (int i = 0; i < this.Count; i++)
		{
			for (int j = 0; j < Item(i).Fields.Count; j++)
			{
				f = Item(i).Fields.Item(j);
				if (f.StdId != 0)
				{
					e = s.CreateElement("wordStd");
					e.SetAttribute("TableName", Item(i).Name);
					e.SetAttribute("FldName", f.Name);
					e.SetAttribute("StdName", f.StdName);
					e.SetAttribute("StdType", ((int)f.StdType).ToString());
					e.SetAttribute("ListFillDesc", f.ListFillDesc);
					if (!string.IsNullOrEmpty(f.StdXml_))
					{
						s.LoadXml(f.StdXml_);
						e.AppendChild(s.DocumentElement);
					}
					e0.AppendChild(e);
				}
			}
		}
		return e0.OuterXml;
	}
}
