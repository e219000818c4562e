using CLDBCommon;

public partial class cProcInstRepo : BOSet1
{
    #region "初始化"

    /// <summary>
    /// Each sub-table is declared first, then its fields, then its AddFk link where it has one. The
    /// main record is set up before any of them.
    /// </summary>
    protected override void Init_()
    {
        #region "Main"
        SetMainTable("ES_WfCase", "", "", "", "", "");

        // PiId is a 20-character string carrying the identifier flag. ES_WorkItem.PiId and the
        // view PiId columns join against it, so any change to its type or length must be matched
        // there.
        AddFldInMain("PiId",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)20, (bool)true, CESEnum_SysId.none, (bool)false, "", "", (int)0, (bool)false, (bool)true, "", (bool)false, (bool)false, (bool)false);

        AddFldInMain("PId",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", "", (int)0, (bool)false, (bool)true, "", (bool)false, (bool)false, (bool)false);

        AddFldInMain("InitDate",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", "", (int)0, (bool)false, (bool)true, "", (bool)false, (bool)false, (bool)false);

        AddFldInMain("InitUser",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", "", (int)0, (bool)false, (bool)true, "", (bool)false, (bool)false, (bool)false);

        AddFldInMain("State",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", "", (int)0, (bool)false, (bool)true, "", (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_WorkItem"
        AddSubTable("ES_WorkItem", "", "", "", (bool)(false), Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");

        // WiId is a 20-character string and the identifier of a work item. ES_WiTodo.WiId,
        // ES_MailQ.WiId and the view WiId columns carry the same value.
        AddFldInSub("ES_WorkItem","WiId",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)20, (bool)true, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","RcId",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","TId",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","PiId",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","WiType",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","State",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CreBy",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CreByName",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // Each _A field pairs with the field of the same stem: CreBy_A with CreBy, CreByName_A
        // with CreByName. Each pair keeps the same type and length as its base.
        AddFldInSub("ES_WorkItem","CreBy_A",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CreByName_A",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CreDate",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","DlDate",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","WiDesc",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","ComBy",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","ComByName",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","ComBy_A",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","ComByName_A",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","ComDate",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CheckoutBy",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CheckoutByName",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","CheckoutBySesId",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","State1",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","RtnBy",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","RtnByName",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","RtnTime",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","RmdTime",(ESDataTypes)((long)ESDataTypes.Date), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","IsFirst",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_WorkItem","Temp1",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_WorkItem","AutoCommit",(ESDataTypes)((long)ESDataTypes.Numeric), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        // RemindText is declared with length 0, like the free-text EmBody and ImBody columns.
        // WiDesc, by contrast, is capped at 500.
        AddFldInSub("ES_WorkItem","RemindText",(ESDataTypes)((long)ESDataTypes.String), GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // Work items link to the case by PiId, with a cascade as the first delete action. Removing
        // a case record takes its work items with it, and through them their to-do rows.
        AddFk("ES_WorkItem","PiId","PiId", Enum_DelAction.cascade, Enum_DelAction.none );
        #endregion
        #region "ES_WiTodo"
        // ES_WorkItem and ES_WiTodo are the only sub-tables registered with Enum_SaveAction.add.
        // Every other sub-table in this set is registered with Enum_SaveAction.none.
        AddSubTable("ES_WiTodo", "", "", "", (bool)(false), Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_WiTodo","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)20, (bool)true, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // WiId and UserId both carry the flag that, in this set, is set only on identifier
        // columns. One to-do row therefore stands for one user on one work item. Adding the same
        // user to the same item twice repeats that pair.
        AddFldInSub("ES_WiTodo","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)true, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // ES_WiTodo hangs off ES_WorkItem rather than off the case record, joined on WiId. It is
        // declared after ES_WorkItem, which this call names as its parent. The first delete action
        // is cascade, so a work item's to-do rows go with it. Deleting a case therefore reaches
        // the to-do rows through two cascade steps: case, then work item, then to-do.
        AddFk("ES_WorkItem","ES_WiTodo","WiId","WiId", Enum_DelAction.cascade, Enum_DelAction.none );

        #endregion
        #region "ES_v_WiList"
        // ES_v_WiList and the sub-tables after it down to ES_v_WfStarterByRc are registered with
        // Enum_SaveAction.none. The same holds for ES_v_WiAutoCommit. All their fields are
        // declared with length 0.
        AddSubTable("ES_v_WiList", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiList","RcId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","TName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","TaskName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","CreByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","CreBy",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","CreDate",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","WiDesc",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","DlDate",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","ComDate",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","State",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","State1",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","TId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","PId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","PiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","WiType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","ComBy",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","ComByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // The view spells these columns CheckOutBy and CheckOutByName. ES_WorkItem spells them
        // CheckoutBy and CheckoutByName. Keep each spelling as declared wherever these names are
        // referenced.
        AddFldInSub("ES_v_WiList","CheckOutBy",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","CheckOutByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","RtId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","IfReadOnly",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","ComByName_A",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","RtnBy",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","RtnByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","RtnTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","IsFirst",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiList","RmdTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","IfRemind",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","ReUnit",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","ReNum",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","DelFlag",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","HasGrp",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","AutoCommit",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","LogoutAfterCommit",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","SaveRetData",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        AddFldInSub("ES_v_WiList","RemindText",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_v_NextWi_1"
        // This view is keyed by PrevWiId, giving the work items that follow a given one.
        // ES_v_PrevWi below is keyed by NextWi and runs the other way.
        AddSubTable("ES_v_NextWi_1", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_NextWi_1","PrevWiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","WiType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","State",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","State1",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","ComByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","IsFirst",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","IfReadOnly",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_NextWi_1","RtId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        #endregion
        #region "ES_v_PrevWi"
        // This is the reverse of ES_v_NextWi_1: given NextWi, it lists the preceding work items.
        AddSubTable("ES_v_PrevWi", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_PrevWi","NextWi",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_PrevWi","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_PrevWi","WiType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_PrevWi","TId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_PrevWi","TName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_PrevWi","State",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        #endregion
        #region "ES_v_WfSelfAclUser"
        AddSubTable("ES_v_WfSelfAclUser", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfSelfAclUser","PId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfSelfAclUser","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // This link from the view to the case uses PId, not PiId. It uses none for both delete
        // actions, so deleting a case never touches rows reached through it.
        AddFk("ES_v_WfSelfAclUser","PId","PId", Enum_DelAction.none, Enum_DelAction.none );

        #endregion
        #region "ES_v_WiLinkDesc"
        AddSubTable("ES_v_WiLinkDesc", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiLinkDesc","PiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiLinkDesc","PrevWiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiLinkDesc","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiLinkDesc","LinkDesc",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // This link joins on PiId and, like the other view links, declares no cascade.
        AddFk("ES_v_WiLinkDesc","PiId","PiId", Enum_DelAction.none, Enum_DelAction.none );

        #endregion
        #region "ES_v_WfStarter"
        AddSubTable("ES_v_WfStarter", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfStarter","PiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfStarter","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfStarter","DeptId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfStarter","OrgId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_v_WfStarterByRc"
        AddSubTable("ES_v_WfStarterByRc", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfStarterByRc","PiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfStarterByRc","CreByName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WfStarterByRc","RcId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_v_WiUserInfo"
        AddSubTable("ES_v_WiUserInfo", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiUserInfo","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiUserInfo","DeptId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiUserInfo","OrgId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        #endregion
        #region "ES_SmQSend"
        // The three outgoing queues (SMS, mail, instant message) are the only sub-tables that pass
        // "ESSystem" as the eighth argument. None of them is tied to the case by an AddFk call.
        // Their relaId, WiId, rcId and SourceId columns are plain fields with no declared link.
        AddSubTable("ES_SmQSend", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        // smId is the only field here with the ninth argument set to true. The other queue
        // identifier, EmId, is a 20-character string without that flag. Keep the two distinct if
        // either queue's identifier changes.
        AddFldInSub("ES_SmQSend","smId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)true, CESEnum_SysId.none, (bool)true, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","appId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","smType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","creTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // mobilePhone allows 500 characters while userName allows 300. Longer values must fit
        // these caps.
        AddFldInSub("ES_SmQSend","mobilePhone",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","smText",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","relaId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","userName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)300, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","pri",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","state",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","sendTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","errCount",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_SmQSend","errDesc",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_MailQ"
        AddSubTable("ES_MailQ", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        AddFldInSub("ES_MailQ","EmId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)20, (bool)true, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","AppId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","CreTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","EmType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        // MailTo allows 2000 characters, the widest recipient field in this set.
        AddFldInSub("ES_MailQ","MailTo",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)2000, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","EmSubject",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)200, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","EmBody",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","State",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","sendTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","sendResult",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_MailQ","rcId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)20, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        #endregion
        #region "ES_ImQ"
        // ES_ImQ is given no field with the identifier flag, unlike ES_SmQSend (smId) and ES_MailQ
        // (EmId).
        AddSubTable("ES_ImQ", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        AddFldInSub("ES_ImQ","CreTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","TaskId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","AppId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","ImBody",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","UserName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)300, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","UserLogin",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","SendTime",(ESDataTypes)((long)ESDataTypes.Date), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","SourceType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","SourceId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","State",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","ErrDesc",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)500, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","Target",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_ImQ","FromDisp",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)50, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
        #region "ES_v_WiAutoCommit"
        // This view is read-only and carries the AutoCommitType, ExecRuleQry and CondSpec columns
        // alongside the work-item columns. ES_WorkItem.AutoCommit and ES_v_WiList.AutoCommit are
        // also numeric.
        AddSubTable("ES_v_WiAutoCommit", "", "", "", (bool)(false), Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiAutoCommit","AutoCommitType",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","RtId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","RcId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","WiId",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","TId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","TName",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","UserId",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","WiDesc",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","State1",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","ComBy",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","ExecRuleQry",(ESDataTypes)((long)ESDataTypes.Numeric), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);

        AddFldInSub("ES_v_WiAutoCommit","CondSpec",(ESDataTypes)((long)ESDataTypes.String), "", "", (int)0, (bool)false, CESEnum_SysId.none, (bool)false, "", (bool)true, "", (bool)false, (bool)false, (bool)false, (bool)false);
        #endregion
    }
    #endregion
}
