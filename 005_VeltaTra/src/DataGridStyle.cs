/*
 * Holds one data grid style: the title (Tit) font, colour, decoration and height settings, the
 * matching CIn settings with their style, width and row-number flags, and four CIn strings.
 * AfterSave_ stores the saved Id in Id_0 and marks the item as present in the database.
 */
using CLDBCommon;

public class DataGridStyle : BOItem
{
	#region "construct function"
	#endregion

	#region "Properties"
	public int Id { get; set; }
	/// <summary>
	/// Keeps the Id as it was last saved; AfterSave_ sets it, and it cannot be set from outside the
	/// assembly.
	/// </summary>
	internal int Id_0 { get; set; }
	public string Name { get; set; }
	public string TitBackColor { get; set; }
	public string TitFontColor { get; set; }
	public string TitFontName { get; set; }
	public int TitFontSize { get; set; }
	public bool TitBold { get; set; }
	public bool TitItalic { get; set; }
	public bool TitOverLine { get; set; }
	public bool TitUnderLine { get; set; }
	public bool TitStrikeout { get; set; }
	public int TitClrj { get; set; }
	public int TitHeight { get; set; }
	public string CInBackColor { get; set; }
	public string CInFontColor { get; set; }
	public string CInFontName { get; set; }
	public int CInFontSize { get; set; }
	public bool CInBold { get; set; }
	public bool CInItalic { get; set; }
	public bool CInOverline { get; set; }
	public bool CInUnderline { get; set; }
	public bool CInStrikeout { get; set; }
	public int CInClrj { get; set; }
	public int CInHeight { get; set; }
	public int CInStyleFlag { get; set; }
	public int CInWidthFlag { get; set; }
	public int CInRowNum { get; set; }
	public string CInTurnOne { get; set; }
	public string CInTurnTwo { get; set; }
	public string CInSelect { get; set; }
	public string CInOver { get; set; }
	#endregion
	#region "AfterSave_"
	internal override void AfterSave_()
	{
		// The copy is taken only after a save, so until then Id_0 keeps its earlier value, which
		// is 0 for an int that was never set.
		this.Id_0 = this.Id;
		this.ExistsInDB = true;
	}
	#endregion
}
