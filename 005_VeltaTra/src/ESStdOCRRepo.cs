/*
 * Maps OCR standards to storage, with ES_FillStd (read through the view ES_v_StdOCR) holding one
 * row per standard and ES_OCRParts its parts. Init_ declares columns, keys and the link once from
 * the constructor. GetOne by id or name filters, queries and passes the rows to _GetBO. Connect
 * and JoinTrans pass one accessor to both helper objects.
 */
using CLDBCommon;

public class ESStdOCRRepo : BOSet
{
  private ESDataRef m_oDataRef = new ESDataRef();
  private ESTmpBase m_oTmpRef = new ESTmpBase();
  #region 构造函数
  public ESStdOCRRepo()
  {
    Init_();
  }
  #endregion
  /// <summary>
  /// After the base connects, both helpers join its accessor m_oDba; localDbKey is not passed on.
  /// </summary>
  public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
  {
    base.Connect(st, otherDB);
    m_oDataRef.JoinTrans(m_oDba);
    m_oTmpRef.JoinTrans(m_oDba);
  }
  public new void JoinTrans(IDBAccessor dba)
  {
    base.JoinTrans(dba);
    m_oDataRef.JoinTrans(dba);
    m_oTmpRef.JoinTrans(dba);
  }
  public new void JoinTrans(BaseDBOperator x)
  {
    base.JoinTrans(x);
    m_oDataRef.JoinTrans(x);
    m_oTmpRef.JoinTrans(x);
  }
  protected override void Init_()
  {
    SetMainTable("ES_FillStd", "ES_v_StdOCR");

    AddFldInMain("StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
    AddFldInMain("StdName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
    AddFldInMain("StdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
    AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
    AddFldInMain("CreUName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
    AddFldInMain("CreTime", ESDataTypes.DT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    AddFldInMain("UpdUName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
    AddFldInMain("UpdTime", ESDataTypes.DT, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "");
    AddFldInMain("OtherCanUpd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
    AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
    AddFldInMain("OcrName", ESDataTypes.Str, "");
    AddFldInMain("OcrType", ESDataTypes.Int, "");

    // Registers StdName plus StdType as a combined key, so GetOne(string) allows for several rows
    // sharing a name.
    MainTable.AddAk("StdName,StdType");

    AddSubTable("ES_OCRParts", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "StdId,PartId");

    AddFldInSub("ES_OCRParts", "StdId", ESDataTypes.Int, "", "", 0, true);
    AddFldInSub("ES_OCRParts", "PartId", ESDataTypes.Int, "", "", 0, true);
    AddFldInSub("ES_OCRParts", "PartName", ESDataTypes.Str, "", "", 50);
    AddFldInSub("ES_OCRParts", "PartType", ESDataTypes.Int);

    // Parts rows point at their standard through StdId, with cascade given as the first delete
    // action.
    AddFk("ES_OCRParts", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
  }
  /// <summary>
  /// Builds the object from main row index and every record now in the parts sub-table; ExistsInDB
  /// and Id_0 mark it as loaded with its stored id.
  /// </summary>
  private ESStdOCR _GetBO(int index = 0)
  {
    ESStdOCR oStdOCR = new ESStdOCR();
    oStdOCR.ExistsInDB = true;
    oStdOCR.Id = MainTable.GetFldValue<int>("StdId", index);
    oStdOCR.Id_0 = oStdOCR.Id;
    oStdOCR.Name = MainTable.GetFldValue<string>("StdName", index);
    oStdOCR.OCRType = (CESEnum_OCRType)MainTable.GetFldValue<int>("OCRType", index);
    oStdOCR.OCRName = MainTable.GetFldValue<string>("OCRName", 0);
    BOTable oSubTable = SubTable("ES_OCRParts");
    ESOCRPart oOCRPart;
    for (int i = 0; i < oSubTable.RecordNum; ++i)
    {
      oOCRPart = new ESOCRPart();
      oOCRPart.PartId = oSubTable.GetFldValue<int>("PartId", i);
      oOCRPart.PartName = oSubTable.GetFldValue<string>("PartName", i);
      oOCRPart.PartType = oSubTable.GetFldValue<int>("PartType", i);
      oStdOCR.ResultParts.Add(oOCRPart);
    }
    return oStdOCR;
  }
  public ESStdOCR GetOne(int id)
  {
    // Clears earlier values and filters so a previous lookup cannot narrow this one; null comes
    // back when the query fails or finds no row.
    ClearValuesAndFilter();
    MainTable.SetFilter("StdId", id);
    bool b = GetOne();
    if (!b)
      return null;
    if (MainTable.RecordNum == 0)
      return null;
    return _GetBO();
  }
  public ESStdOCR GetOne(string name)
  {
    ClearValuesAndFilter();
    MainTable.SetFilter("StdName", name);
    bool b = GetOne();
    if (!b)
      return null;
    if (MainTable.RecordNum == 0)
      return null;
    // Two matching rows, e.g. one name under two StdType values, make it reload by the first row's
    // StdId, so only that standard and its parts are returned.
    if (MainTable.RecordNum > 1)
      return GetOne(MainTable.GetFldValue<int>("StdId", 0));
    return _GetBO();
  }

}
