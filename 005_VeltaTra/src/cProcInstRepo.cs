/*
 * Describes, through the inherited BOSet1 registration calls, the table shape a cProcInstRepo
 * object set works with. ES_WfCase is the main table, and fourteen sub tables hang off it, each a
 * one-to-many relation: work items, their to-do rows, a set of ES_v_ views, and three queue tables
 * for short messages, mail and instant messages. The Init_ override only declares tables, columns
 * and links; it reads and writes no rows. Each column call names its table by string and follows
 * the AddSubTable call for that table.
 */
using CLDBCommon;

public partial class cProcInstRepo : BOSet1
{
    #region "初始化"

    /// <summary>
    /// Overrides the BOSet1 setup hook and fills it with a fixed series of declarations with no
    /// branches, so every instance gets the same tables and columns in the same order. The method
    /// declares the main table and its fields first, then works through the sub tables one region
    /// at a time. Within each region the AddFk links come after the columns they join, and the
    /// shape here decides which column names the rest of the object set can refer to.
    /// </summary>
    protected override void Init_()
    {
        #region "Main"
        // Names ES_WfCase as the main table and leaves its five further string arguments empty.
        // The AddFldInMain calls below take no table name because they attach to this table.
        SetMainTable("ES_WfCase", "", "", "", "", "");

        // PiId is the only main field that passes true in the sixth position, and it is a String
        // with length 20. The PiId column in ES_WorkItem uses the same type and length, and the
        // link at the end of that region joins the two. Each main field passes the same
        // GetDisplayName(Enum_DispName.ES_HomeInfo_Id) label, so labels are not unique per column
        // here.
        AddFldInMain("PiId",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        // PId is numeric with length 0. Numeric and Date fields pass 0 as the length throughout
        // Init_, and only String fields carry a nonzero size. The PId column of ES_v_WfSelfAclUser
        // is joined to this field further down.
        AddFldInMain("PId",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        AddFldInMain("InitDate",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        AddFldInMain("InitUser",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        AddFldInMain("State",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        #endregion
        #region "ES_WorkItem"
        // Only two sub tables pass Enum_SaveAction.add: ES_WorkItem and ES_WiTodo. Every other sub
        // table passes Enum_SaveAction.none. Every AddSubTable call in Init_ uses
        // Enum_RelaType.One2Many, so each ES_WfCase row can relate to many rows of each sub table.
        AddSubTable("ES_WorkItem", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");

        // Within ES_WorkItem, WiId is the only column that passes true in the sixth position. Its
        // String length of 20 matches the WiId column in ES_WiTodo, and the two are joined at the
        // end of the next region. Like the main fields, every ES_WorkItem column passes the
        // ES_HomeInfo_Id display name.
        AddFldInSub("ES_WorkItem","WiId",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // The sub column calls take the table name as their first argument. If a sub table is
        // renamed, the AddSubTable call, every AddFldInSub call and every AddFk call that uses
        // that name must change together, or the column will name a table that was never declared.
        AddFldInSub("ES_WorkItem","RcId",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","TId",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // This String column of length 20 carries the same name as the main PiId field. The
        // three-string AddFk call below joins ES_WorkItem to ES_WfCase through this pair.
        AddFldInSub("ES_WorkItem","PiId",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","WiType",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","State",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CreBy",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CreByName",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // The _A columns (CreBy_A, CreByName_A, and later ComBy_A and ComByName_A) repeat the
        // numeric-plus-name pairing of the columns declared just before them. The name columns use
        // length 50, as CreByName does.
        AddFldInSub("ES_WorkItem","CreBy_A",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CreByName_A",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CreDate",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","DlDate",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // WiDesc is the longest String declared in ES_WorkItem, at 500. Any value stored through
        // this object set should fit that size.
        AddFldInSub("ES_WorkItem","WiDesc",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","ComBy",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","ComByName",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","ComBy_A",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","ComByName_A",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","ComDate",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CheckoutBy",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","CheckoutByName",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // CheckoutBySesId is a String of length 20, while CheckoutBy is numeric. Keep the two
        // types distinct when reading or filling these columns.
        AddFldInSub("ES_WorkItem","CheckoutBySesId",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // State1 sits beside State as a second numeric column. ES_v_WiList, ES_v_NextWi_1 and
        // ES_v_WiAutoCommit also declare a State1 column.
        AddFldInSub("ES_WorkItem","State1",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","RtnBy",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","RtnByName",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","RtnTime",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","RmdTime",ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WorkItem","IsFirst",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Temp1 and AutoCommit are numeric columns with length 0, declared the same way as the
        // columns above them.
        AddFldInSub("ES_WorkItem","Temp1",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_WorkItem","AutoCommit",ESDataTypes.Numeric, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // RemindText is the one String column in ES_WorkItem with length 0 instead of an explicit
        // size. ES_v_WiList declares a RemindText column with the same settings.
        AddFldInSub("ES_WorkItem","RemindText",ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Uses the three-string form of AddFk: the sub table, then PiId on both sides, with
        // Enum_DelAction.cascade followed by Enum_DelAction.none. ES_WiTodo is linked with the
        // same pair of delete actions.
        AddFk("ES_WorkItem","PiId","PiId", Enum_DelAction.cascade, Enum_DelAction.none );
        #endregion
        #region "ES_WiTodo"
        // ES_WiTodo has just two columns. It passes empty display names, as all the sub tables
        // declared after ES_WorkItem do.
        AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");

        // Both ES_WiTodo columns pass true in the sixth position. That makes WiId plus UserId the
        // flagged pair here, where the other flagged tables mark a single column.
        AddFldInSub("ES_WiTodo","WiId",ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_WiTodo","UserId",ESDataTypes.Numeric, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Uses the four-string form of AddFk. It names ES_WorkItem and ES_WiTodo with WiId on both
        // sides, so this link runs between the two sub tables on WiId rather than from ES_WfCase.
        // The delete actions are cascade and none, the same as the ES_WorkItem link above.
        AddFk("ES_WorkItem","ES_WiTodo","WiId","WiId", Enum_DelAction.cascade, Enum_DelAction.none );

        #endregion
        #region "ES_v_WiList"
        // ES_v_WiList is the first of several sub tables passed Enum_SaveAction.none. None of its
        // columns passes true in the sixth position, and every String here passes length 0. Its
        // column list mostly mirrors ES_WorkItem, and it adds columns such as TName, TaskName,
        // PId, RtId, IfReadOnly and the reminder settings.
        AddSubTable("ES_v_WiList", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        // RcId and WiId keep the same names as their ES_WorkItem counterparts, but here they are
        // declared with length 0 instead of 20.
        AddFldInSub("ES_v_WiList","RcId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","WiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","TName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","TaskName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","CreByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","CreBy",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","CreDate",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","WiDesc",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","DlDate",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","ComDate",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","State",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","State1",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","TId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","PId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","PiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","WiType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","ComBy",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","ComByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // These two columns are spelled CheckOutBy and CheckOutByName, while ES_WorkItem uses
        // CheckoutBy and CheckoutByName. Names are passed as written, so copy each spelling from
        // the table it belongs to.
        AddFldInSub("ES_v_WiList","CheckOutBy",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","CheckOutByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","RtId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","IfReadOnly",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // ES_v_WiList declares ComByName_A but not ComBy_A. It declares none of the CreBy_A pair
        // either.
        AddFldInSub("ES_v_WiList","ComByName_A",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","RtnBy",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","RtnByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","RtnTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","IsFirst",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiList","RmdTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // IfRemind, ReUnit and ReNum are numeric columns that appear only in this view. None of
        // them is declared in ES_WorkItem.
        AddFldInSub("ES_v_WiList","IfRemind",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","ReUnit",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","ReNum",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // DelFlag, HasGrp, LogoutAfterCommit and SaveRetData are numeric columns found only in
        // ES_v_WiList within Init_.
        AddFldInSub("ES_v_WiList","DelFlag",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","HasGrp",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","AutoCommit",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","LogoutAfterCommit",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","SaveRetData",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_v_WiList","RemindText",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
        #region "ES_v_NextWi_1"
        // ES_v_NextWi_1 pairs PrevWiId with WiId. ES_v_PrevWi below pairs NextWi with WiId, and
        // ES_v_WiLinkDesc adds LinkDesc to a PrevWiId and WiId pair. None of these three views is
        // given a link to the main table except ES_v_WiLinkDesc.
        AddSubTable("ES_v_NextWi_1", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_NextWi_1","PrevWiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","WiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","WiType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","State",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","State1",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","ComByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","IsFirst",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","IfReadOnly",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_NextWi_1","RtId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        #endregion
        #region "ES_v_PrevWi"
        // ES_v_PrevWi declares six columns, with TId numeric and TName a String, matching the
        // types these names have in ES_v_WiList.
        AddSubTable("ES_v_PrevWi", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_PrevWi","NextWi",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_PrevWi","WiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_PrevWi","WiType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_PrevWi","TId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_PrevWi","TName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_PrevWi","State",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        #endregion
        #region "ES_v_WfSelfAclUser"
        // ES_v_WfSelfAclUser holds only PId and UserId, both numeric.
        AddSubTable("ES_v_WfSelfAclUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfSelfAclUser","PId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfSelfAclUser","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Joins this view to the main table on PId, passing Enum_DelAction.none for both delete
        // actions. ES_v_WiLinkDesc is linked the same way.
        AddFk("ES_v_WfSelfAclUser","PId","PId", Enum_DelAction.none, Enum_DelAction.none );

        #endregion
        #region "ES_v_WiLinkDesc"
        // ES_v_WiLinkDesc is one of the four sub tables given an AddFk link in Init_; the other
        // three are ES_WorkItem, ES_WiTodo and ES_v_WfSelfAclUser.
        AddSubTable("ES_v_WiLinkDesc", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiLinkDesc","PiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiLinkDesc","PrevWiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiLinkDesc","WiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiLinkDesc","LinkDesc",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // Links ES_v_WiLinkDesc to ES_WfCase on PiId with none for both delete actions. The PiId
        // column here has length 0, while the main PiId field has length 20.
        AddFk("ES_v_WiLinkDesc","PiId","PiId", Enum_DelAction.none, Enum_DelAction.none );

        #endregion
        #region "ES_v_WfStarter"
        // ES_v_WfStarter and ES_v_WiUserInfo both declare numeric UserId, DeptId and OrgId
        // columns. ES_v_WfStarter also has a PiId column, and neither view is given an AddFk link.
        AddSubTable("ES_v_WfStarter", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfStarter","PiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfStarter","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfStarter","DeptId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfStarter","OrgId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
        #region "ES_v_WfStarterByRc"
        // ES_v_WfStarterByRc keys its rows by PiId and RcId as Strings and carries CreByName
        // beside them.
        AddSubTable("ES_v_WfStarterByRc", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WfStarterByRc","PiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfStarterByRc","CreByName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WfStarterByRc","RcId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
        #region "ES_v_WiUserInfo"
        AddSubTable("ES_v_WiUserInfo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiUserInfo","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiUserInfo","DeptId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiUserInfo","OrgId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        #endregion
        #region "ES_SmQSend"
        // ES_SmQSend, ES_MailQ and ES_ImQ pass "ESSystem" as the eighth argument, where the other
        // sub tables pass an empty string. Like the views, they pass Enum_SaveAction.none and have
        // no AddFk link.
        AddSubTable("ES_SmQSend", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        // smId is the only column in Init_ that passes true in the ninth position as well as the
        // sixth. Every other column passes false in the ninth position.
        AddFldInSub("ES_SmQSend","smId",ESDataTypes.Numeric, "", "", 0, true, CESEnum_SysId.none, true, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","appId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","smType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","creTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // mobilePhone and smText both have length 500. userName has length 300, the same as
        // UserName in ES_ImQ.
        AddFldInSub("ES_SmQSend","mobilePhone",ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","smText",ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","relaId",ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","userName",ESDataTypes.String, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","pri",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","state",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","sendTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // errCount is numeric and errDesc is a String of length 500, so the queue row carries both
        // a count and a text.
        AddFldInSub("ES_SmQSend","errCount",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_SmQSend","errDesc",ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
        #region "ES_MailQ"
        // ES_MailQ marks EmId, a String of length 20, in the sixth position, as ES_SmQSend does
        // with smId. ES_ImQ below marks no column that way.
        AddSubTable("ES_MailQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        AddFldInSub("ES_MailQ","EmId",ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","AppId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","CreTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","EmType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // MailTo has length 2000, the largest explicit size in Init_. EmSubject has length 200.
        AddFldInSub("ES_MailQ","MailTo",ESDataTypes.String, "", "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","EmSubject",ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // EmBody passes length 0, as ImBody does in ES_ImQ, while the other queue text columns
        // have fixed sizes.
        AddFldInSub("ES_MailQ","EmBody",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // WiId here has length 20, matching WiId in ES_WorkItem. rcId, spelled in lower case, has
        // length 20 like RcId in ES_WorkItem.
        AddFldInSub("ES_MailQ","WiId",ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","State",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","sendTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","sendResult",ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_MailQ","rcId",ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        #endregion
        #region "ES_ImQ"
        // ES_ImQ declares fourteen columns with no column flagged in the sixth position. It
        // carries a SourceType and SourceId pair and a numeric Target.
        AddSubTable("ES_ImQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        AddFldInSub("ES_ImQ","CreTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","TaskId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","AppId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","ImBody",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","UserName",ESDataTypes.String, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // UserLogin and FromDisp have length 50 and SourceId also has length 50. ErrDesc has
        // length 500, as errDesc in ES_SmQSend does.
        AddFldInSub("ES_ImQ","UserLogin",ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","SendTime",ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","SourceType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","SourceId",ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","State",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","ErrDesc",ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","Target",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_ImQ","FromDisp",ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
        #region "ES_v_WiAutoCommit"
        // ES_v_WiAutoCommit is the last sub table declared. Like the other views, it passes
        // Enum_SaveAction.none, uses length 0 for every column and has no AddFk link.
        AddSubTable("ES_v_WiAutoCommit", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_v_WiAutoCommit","AutoCommitType",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","RtId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","RcId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","WiId",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","TId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","TName",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","UserId",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","WiDesc",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","State1",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","ComBy",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        // ExecRuleQry is numeric. CondSpec, declared next, is a String with length 0 and is the
        // last column Init_ declares.
        AddFldInSub("ES_v_WiAutoCommit","ExecRuleQry",ESDataTypes.Numeric, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_v_WiAutoCommit","CondSpec",ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        #endregion
    }
    #endregion
}
