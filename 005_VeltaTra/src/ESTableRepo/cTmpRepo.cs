    public partial class cTmpRepo : cBORepo
    {
        /// <summary>
        /// Builds the table layout this repository works with by one fixed run of registration
        /// calls. ES_Tmp is registered first. Sub-tables then follow, each with its fields and then
        /// its AddFk calls. The method ends with _Init_MbTables. Nothing here branches or loops, so
        /// the order in which the calls are written is the order in which they run.
        /// </summary>
        protected override void Init_()
        {
            // The base Init_ runs before anything is registered here. Whatever cBORepo sets up in
            // its own Init_ is therefore already in place when AddSubTable and the other calls
            // below run. Moving this call to the end would reverse that order.
            base.Init_();

            #region 模板ES_Tmp 
            // ES_Tmp is the only AddSubTable call in this method that passes
            // Enum_SaveAction.add_upd; every other sub-table passes none. It is also one of only
            // two One2One registrations, with ES_TmpProp. Its fifth argument is true, a value
            // shared only with ES_TmpProp and ES_TMP_CAXPROP. Most AddFk calls below name ES_Tmp
            // as their first table, and RtId is the column that joins them.
            AddSubTable("ES_Tmp", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            // Every AddFldInSub call in this method has the same shape from the eighth argument
            // on: CESEnum_SysId.none, false, an empty string, a flag, another empty string, then
            // four false values. The flag in the eleventh position is true in every call except
            // Css and WaterMarkingImage. Apart from that flag, the calls differ only in table,
            // field name, data type, display name, length and the seventh-argument flag. RtId is
            // the one ES_Tmp field with that seventh flag set. It is a String of length 20, and
            // the same length is used for RtId in the sub-tables that give it one.
            AddFldInSub("ES_Tmp", "RtId", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // ObjId is not flagged like RtId, but it is the column the five-argument AddFk call
            // below pairs with itself. It is Int32, so like every Int32 field in this method it
            // passes 0 as its length.
            AddFldInSub("ES_Tmp", "ObjId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtNo and RtName are the two ES_Tmp fields that take their own display-name entries.
            // All the other ES_Tmp fields pass the same entry. Both are also named in an AddAk
            // call further down.
            AddFldInSub("ES_Tmp", "RtNo", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_Tmp_RtNo), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtName allows 100 characters, twice the 50 given to RtNo. Each of the two is handed
            // to AddAk on its own rather than as a pair.
            AddFldInSub("ES_Tmp", "RtName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_Tmp_RtName), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // From here on, most ES_Tmp fields are Int32 with length 0. Only the String fields
            // carry a width, so a change of type from Int32 to String also needs a length.
            AddFldInSub("ES_Tmp", "State", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "ClassId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "QryOnly", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "IfCheckout", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "CheckoutBy", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // CheckoutByName and CheckoutBySesId sit next to the Int32 CheckoutBy and use String
            // widths of 50 and 20. If these values are ever written together, the widths bound
            // what each one may hold.
            AddFldInSub("ES_Tmp", "CheckoutByName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "CheckoutBySesId", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "ProtectType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtPwd is one of the wider String fields of ES_Tmp, at 500 characters, which is still
            // below the 2000 and 4000 widths used by the expression groups further down.
            AddFldInSub("ES_Tmp", "RtPwd", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // This opens the first of three matching groups: IfLockByExp here, IfLockDeleteByExp
            // further down and IfHidByExp at the end. Each group has an Int32 switch, Text and
            // Spec Strings of 2000, an Int32 DependDate, a Dts String of 1000 and a JoinCond
            // String of 4000. A change to one group's widths leaves the other two as they were
            // unless they are edited as well.
            AddFldInSub("ES_Tmp", "IfLockByExp", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockExpText", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockExpSpec", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // LockDependDate is Int32 like its LockDelete and Hid counterparts, so it takes no
            // length.
            AddFldInSub("ES_Tmp", "LockDependDate", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "IfMakeWeb", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Ver is a plain Int32 field here. Nothing in this method increments it or checks it;
            // it is only registered.
            AddFldInSub("ES_Tmp", "Ver", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // IndexType, IndexDesc and IndexSpec form a smaller trio. It has one Int32 and two
            // Strings of 1000, without the Dts and JoinCond columns the lock and hide groups
            // carry.
            AddFldInSub("ES_Tmp", "IndexType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "IndexDesc", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "IndexSpec", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HasNoticeExp", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "FileFormat", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "IsCaxForm", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Start of the LockDelete group. It repeats the Lock group's field kinds and widths:
            // Text 2000, Spec 2000, DependDate Int32.
            AddFldInSub("ES_Tmp", "IfLockDeleteByExp", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockDeleteExpText", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockDeleteExpSpec", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockDeleteDependDate", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // OrdNum sits between the two lock groups. The Dts and JoinCond fields for the Lock
            // group are declared after it, not beside LockExpText, so field order here does not
            // follow the grouping.
            AddFldInSub("ES_Tmp", "OrdNum", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // LockDts at 1000 and LockJoinCond at 4000 belong to the Lock group even though they
            // come after the LockDelete fields. LockJoinCond's 4000 is the widest length used
            // anywhere in this method.
            AddFldInSub("ES_Tmp", "LockDts", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockJoinCond", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // LockDeleteDts and LockDeleteJoinCond mirror LockDts and LockJoinCond with the same
            // 1000 and 4000 widths.
            AddFldInSub("ES_Tmp", "LockDeleteDts", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "LockDeleteJoinCond", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // UpdTime uses its own ESDataTypes.UpdTime kind rather than Int32 or String. The same
            // field and type appear in ES_TmpProp, ES_TmpSheet, ES_SheetProp, ES_TmpAdd,
            // ES_TmpPic, ES_TMP_CAXPROP and ES_TmpWaterMarking. They do not appear in the ES_v_
            // tables, ES_RepCase, ES_WorkFlow, ES_Rtts, ES_NewRepBar, ES_RtfLink or
            // ES_UserDataFilter.
            AddFldInSub("ES_Tmp", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // The Hid group is declared last in ES_Tmp and follows the Lock layout in full. Its
            // six fields come together here, unlike the Lock and LockDelete groups, whose Dts and
            // JoinCond fields are split off.
            AddFldInSub("ES_Tmp", "IfHidByExp", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HidExpText", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HidExpSpec", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HidDependDate", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HidDts", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_Tmp", "HidJoinCond", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // This AddFk call uses the five-argument form. It names only ES_Tmp, with ObjId on
            // both sides, and its first delete action is cascade. The one other five-argument call
            // in this method is for ES_v_UserMenu, and that one passes none.
            AddFk("ES_Tmp", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            // AddAk is called once per column, so RtNo gets an entry of its own. RtName is not
            // combined with it.
            AddAk("ES_Tmp", "RtNo");
            // RtName gets a second, separate AddAk entry. Two calls with one column each register
            // something different from a single call naming both columns, so merging them would
            // change what is registered.
            AddAk("ES_Tmp", "RtName");
            #endregion

            #region 模板属性ES_TmpProp
            // ES_TmpProp is the second One2One table. It passes true as its fifth argument like
            // ES_Tmp, but passes Enum_SaveAction.none instead of add_upd. That makes ES_Tmp the
            // one sub-table here registered with a different save action.
            AddSubTable("ES_TmpProp", "", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One, "", "");
            // RtId carries the seventh-argument flag here as it does in ES_Tmp, with the same
            // String length of 20. It is the column the AddFk below pairs with ES_Tmp.RtId.
            AddFldInSub("ES_TmpProp", "RtId", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Almost every ES_TmpProp field after RtId is Int32 with length 0. The only Strings
            // are AutoSaveFillRtfIds and WorkSectionPromptStyle, and both of those also pass 0 as
            // their length.
            AddFldInSub("ES_TmpProp", "SelLockedCell", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "LockFormula", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "NoPaste", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PasteVOnly", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CheckValid", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CheckDataType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "SaveFile", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PopWinOnSave", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PromptNext", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PromptNextSilent", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PromptPrint", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "WebFillable", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CanDownload", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "NoSaveNoPrint", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "QrySaveLocal", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "QryClosePromptSave", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "TmpKind", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "StatCycle", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CycleType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "SetFormat", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "LocalUnprotect", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CloseAfterSave", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "NoPromptAfterSave", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "MakeThumbnail", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "IgnoreFile", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PopMsgBoxOnClose", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // These two field names run over thirty characters. They are passed as plain string
            // literals, so any rename must match whatever name the storage side uses.
            AddFldInSub("ES_TmpProp", "DisableExlEventWhenGetFinger", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "DisableExlEventWhenStdListFill", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ProtectOnOpen", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ExportFileType", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CalculationFormula", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CalculationFormulaUpd", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // TimingSave, TimingSaveInterval and TimingSaveIntervalUnit are three separate Int32
            // fields. Nothing in this method ties the interval to its unit; they are only
            // registered side by side.
            AddFldInSub("ES_TmpProp", "TimingSave", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "TimingSaveInterval", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "TimingSaveIntervalUnit", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "InheritNFS", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "SaveFileInNFS", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "UseWfPrintRead", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // UpdTime appears in the middle of ES_TmpProp rather than at its end. Fields after it,
            // such as PrintTimes, were registered later in the list, and registration order here
            // is the order of these calls.
            AddFldInSub("ES_TmpProp", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PrintTimes", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ProtectOnExport", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ProtectOnExportChg", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "AllowSysCol", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "MergeLink", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "RuleCycle", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ForbiddenCopyNew", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // From this field on, several ES_TmpProp calls pass an empty string as the display
            // name instead of calling GetDisplayName. ThumbShowInGrid and MouseEnterShowPic return
            // to GetDisplayName. The display-name argument is therefore mixed within this one
            // table.
            AddFldInSub("ES_TmpProp", "AutoSaveFillRtfIds", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "AutoFillRtfId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "WaterMarkingUseType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ExportSysCol", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "EnableShareDoc", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "LockSyncData", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // ThumbShowInGrid and MouseEnterShowPic pass the same GetDisplayName entry as the
            // earlier fields, unlike the empty-string neighbours on either side of them.
            AddFldInSub("ES_TmpProp", "ThumbShowInGrid", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "MouseEnterShowPic", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "RelDocSelfDel", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "RelDocAdminDel", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "PasteKeepFormula", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ShowRelDocMark", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "ForbiddenSearch", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "UsePicObj", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "RestoreAutoFilter", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "NoSaveNoExport", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "WebFormCenter", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "CustomOrd", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpProp", "WorkSectionPromptUseType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // WorkSectionPromptStyle is the second ES_TmpProp String field with length 0, the
            // first being AutoSaveFillRtfIds.
            AddFldInSub("ES_TmpProp", "WorkSectionPromptStyle", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_TmpProp is joined to ES_Tmp on RtId on both sides. The first delete action is
            // cascade and the second is none, which is the pairing used by every cascade link in
            // this method.
            AddFk("ES_Tmp", "ES_TmpProp", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            #endregion

            #region 模板表单ES_TmpSheet
            // ES_TmpSheet is the first One2Many table and passes false as its fifth argument. Most
            // tables registered after it pass One2Many, none and false in the same way.
            AddSubTable("ES_TmpSheet", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // RtId keeps the length of 20 and carries the seventh-argument flag. Here it shares
            // that flag with SheetId, so two fields are flagged in this table instead of one.
            AddFldInSub("ES_TmpSheet", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // SheetId is the second flagged field. With RtId it makes the pair that sets
            // ES_TmpSheet apart from the one-flag tables above. ES_TmpWaterMarking flags the same
            // pair plus UseFor.
            AddFldInSub("ES_TmpSheet", "SheetId", CLDBCommon.ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "SheetNo", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "SheetName", CLDBCommon.ESDataTypes.String, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // R1, C1, Rn and Cn are four separate Int32 fields with no length. Nothing here
            // relates them to one another beyond their order in the list.
            AddFldInSub("ES_TmpSheet", "R1", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "C1", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "Rn", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "Cn", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpSheet", "IfProtect", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // UpdTime closes ES_TmpSheet with the same ESDataTypes.UpdTime kind used in ES_Tmp and
            // ES_TmpProp.
            AddFldInSub("ES_TmpSheet", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // The ES_TmpSheet link has the same shape as the ES_TmpProp link: RtId to RtId,
            // cascade then none. One2Many in its AddSubTable call is what sets the two apart.
            AddFk("ES_Tmp", "ES_TmpSheet", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 模板表单属性ES_SheetProp
            // ES_SheetProp flags more fields than any other table in this method. Four of them are
            // flagged: RtId, PropType, PropName and SheetId.
            AddSubTable("ES_SheetProp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_SheetProp", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // PropType is Int32 and flagged. It is declared between RtId and PropName, ahead of
            // SheetId.
            AddFldInSub("ES_SheetProp", "PropType", CLDBCommon.ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // PropName is a flagged String of length 20, the same width as RtId. A longer PropName
            // would need this length raised.
            AddFldInSub("ES_SheetProp", "PropName", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // SheetId is flagged here as in ES_TmpSheet. ES_SheetProp is still joined only to
            // ES_Tmp, through RtId, and no AddFk here pairs it with ES_TmpSheet on SheetId.
            AddFldInSub("ES_SheetProp", "SheetId", CLDBCommon.ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // PropValue1, PropValue2 and DisplayValue share a width of 128 characters each.
            AddFldInSub("ES_SheetProp", "PropValue1", CLDBCommon.ESDataTypes.String, "", "", 128, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_SheetProp", "PropValue2", CLDBCommon.ESDataTypes.String, "", "", 128, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_SheetProp", "DisplayValue", CLDBCommon.ESDataTypes.String, "", "", 128, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_SheetProp", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_SheetProp is joined straight to ES_Tmp on RtId with cascade, not through
            // ES_TmpSheet.
            AddFk("ES_Tmp", "ES_SheetProp", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板附加信息ES_TmpAdd
            // ES_TmpAdd holds binary columns. TmpFile and Css are the only ByteArray fields
            // outside ES_TmpPic and ES_TmpWaterMarking.
            AddSubTable("ES_TmpAdd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_TmpAdd", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // TmpFile is a ByteArray with length 0 and keeps the eleventh-argument flag true, like
            // almost every field in this method.
            AddFldInSub("ES_TmpAdd", "TmpFile", CLDBCommon.ESDataTypes.ByteArray, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Css is one of only two fields in the method whose eleventh argument is false. The
            // other is WaterMarkingImage, also a ByteArray, while TmpFile and Img keep true.
            AddFldInSub("ES_TmpAdd", "Css", CLDBCommon.ESDataTypes.ByteArray, "", "", 0, false, CESEnum_SysId.none, false, "", false, "", false, false, false, false);
            AddFldInSub("ES_TmpAdd", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_TmpAdd is tied to ES_Tmp on RtId with cascade, the same as the sheet tables.
            AddFk("ES_Tmp", "ES_TmpAdd", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 模板图片ES_TmpPic
            // ES_TmpPic is One2Many with false and none, like ES_TmpSheet.
            AddSubTable("ES_TmpPic", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // PicNo, not RtId, is the flagged field in ES_TmpPic. It is a String of 50, while the
            // other flagged identifiers in this method mostly use 20.
            AddFldInSub("ES_TmpPic", "PicNo", CLDBCommon.ESDataTypes.String, "", "", 50, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtId is unflagged here but still 20 characters wide. It is the column the AddFk
            // below pairs with ES_Tmp.RtId.
            AddFldInSub("ES_TmpPic", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Img is the ByteArray column for this table. FileType, a String of 20, is registered
            // next to it.
            AddFldInSub("ES_TmpPic", "Img", CLDBCommon.ESDataTypes.ByteArray, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "FileType", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "UseType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // H, W, L and T are the only Float fields in the method. Like every non-String field,
            // they pass 0 as their length.
            AddFldInSub("ES_TmpPic", "H", CLDBCommon.ESDataTypes.Float, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "W", CLDBCommon.ESDataTypes.Float, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "L", CLDBCommon.ESDataTypes.Float, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "T", CLDBCommon.ESDataTypes.Float, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Sh, R and C are Int32 fields declared after the four Float fields. IsNew and IsMove
            // follow as two more Int32 fields.
            AddFldInSub("ES_TmpPic", "Sh", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "R", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "C", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "IsNew", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "IsMove", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpPic", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_TmpPic is joined on RtId with cascade, the same as ES_TmpAdd.
            AddFk("ES_Tmp", "ES_TmpPic", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 模板相关链接ES_TMP_CAXPROP
            // ES_TMP_CAXPROP passes true as its fifth argument, the only One2Many table to do so.
            // Its field names are in upper case with underscores, unlike the rest of the method.
            AddSubTable("ES_TMP_CAXPROP", "", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // RT_ID is flagged and 20 wide, matching RtId elsewhere in name length. Because its
            // spelling differs, the AddFk below has to name both columns.
            AddFldInSub("ES_TMP_CAXPROP", "RT_ID", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TMP_CAXPROP", "BIND_CAXDOCTYPE", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TMP_CAXPROP", "OP", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TMP_CAXPROP", "DOC_MATCH", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TMP_CAXPROP", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // This link pairs ES_Tmp.RtId with ES_TMP_CAXPROP.RT_ID. Renaming either column means
            // changing this call, because the two names differ.
            AddFk("ES_Tmp", "ES_TMP_CAXPROP", "RtId", "RT_ID", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            #region 锁定报告ES_RepCase
            // ES_RepCase uses none for its first delete action. Unlike the tables above, it is not
            // marked to cascade from ES_Tmp.
            AddSubTable("ES_RepCase", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // RcId is the flagged field of ES_RepCase, and RtId in the next line is left
            // unflagged.
            AddFldInSub("ES_RepCase", "RcId", CLDBCommon.ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtId here is a plain 20-character String that serves only as the join column to
            // ES_Tmp.
            AddFldInSub("ES_RepCase", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // LockState and LockInServer match the Lock group in ES_Tmp. LockDelete and Hid have
            // the same State and InServer pairs below. A new group in ES_Tmp has no matching pair
            // here unless one is added.
            AddFldInSub("ES_RepCase", "LockState", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "LockInServer", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // WiId is a String of 20, like RcId and RtId. CommitByDataWriter follows as a plain
            // Int32.
            AddFldInSub("ES_RepCase", "WiId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "CommitByDataWriter", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "LockDeleteState", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "LockDeleteInServer", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "HidState", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RepCase", "HidInServer", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // This is the first link in the method whose first delete action is none. The same is
            // true of the workflow, the ES_v_ tables and ES_Rtts.
            AddFk("ES_Tmp", "ES_RepCase", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 流程配置ES_WorkFlow
            // ES_WorkFlow registers just one field, RtId, which is all the AddFk below needs to
            // join it.
            AddSubTable("ES_WorkFlow", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // RtId here is a String of 20 and is not flagged.
            AddFldInSub("ES_WorkFlow", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_WorkFlow is joined on RtId with none as its first delete action.
            AddFk("ES_Tmp", "ES_WorkFlow", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板用户权限ES_v_TmpAclUser
            // ES_v_TmpAclUser has no flagged field. Its RtId String passes 0 as its length instead
            // of 20, and the other ES_v_ tables below do the same.
            AddSubTable("ES_v_TmpAclUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // Length 0 on a String appears throughout the ES_v_ tables. The tables that give RtId
            // a width use 20.
            AddFldInSub("ES_v_TmpAclUser", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "RoleId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // C, U, D and R are four single-letter Int32 fields. Prt, SaveLocal, Export, W, Oper
            // and Dgn follow as more Int32 fields of the same kind.
            AddFldInSub("ES_v_TmpAclUser", "C", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "U", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "D", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "R", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "Prt", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "SaveLocal", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "Export", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "W", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "Oper", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "Dgn", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // InitData, DeleteDetails, InitPic and CanWatchWfProc also appear by the same names in
            // ES_v_TmpAclUser_r. A rename in one table leaves the other as it is.
            AddFldInSub("ES_v_TmpAclUser", "InitData", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "DeleteDetails", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "InitPic", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser", "CanWatchWfProc", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_v_TmpAclUser is joined on RtId with none, so it is not marked to cascade from
            // ES_Tmp.
            AddFk("ES_Tmp", "ES_v_TmpAclUser", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板用户数据状态ES_v_TmpUserData
            // ES_v_TmpUserData follows the same pattern as the other ES_v_ tables: no flagged
            // field, RtId with length 0, and a none link.
            AddSubTable("ES_v_TmpUserData", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_TmpUserData", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpUserData", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpUserData", "Fill", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpUserData", "Todo", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpUserData", "Deal", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // The link for ES_v_TmpUserData uses none for both delete actions.
            AddFk("ES_Tmp", "ES_v_TmpUserData", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 有效权代表 
            // ES_v_ValidAgent declares RtId last, after UserId and AgentUserId. The AddFk below
            // still joins on it.
            AddSubTable("ES_v_ValidAgent", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_ValidAgent", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_ValidAgent", "AgentUserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // RtId here is a String with length 0, as in the other ES_v_ tables.
            AddFldInSub("ES_v_ValidAgent", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // The link for ES_v_ValidAgent joins on RtId with none.
            AddFk("ES_Tmp", "ES_v_ValidAgent", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 记录状态
            // ES_Rtts has no ES_v_ prefix, yet its link uses none like theirs. Its RtId keeps the
            // width of 20.
            AddSubTable("ES_Rtts", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_Rtts", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Style is the only field of ES_Rtts besides RtId.
            AddFldInSub("ES_Rtts", "Style", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_Rtts is joined on RtId with none for both delete actions.
            AddFk("ES_Tmp", "ES_Rtts", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 记录用户权限
            // ES_v_TmpAclUser_r repeats many ES_v_TmpAclUser columns and adds ReadScope,
            // PartInProc, FillBySub, FillBySuper, the String fields ByFlds, ExpSpec and
            // HiddenFlds, and the Int32 fields SelfUpd, ExportList, Lock, Unlock and BatchUpd.
            AddSubTable("ES_v_TmpAclUser_r", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_TmpAclUser_r", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "R", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "ReadScope", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "PartInProc", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "FillBySub", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "FillBySuper", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // ByFlds, ExpSpec and HiddenFlds are Strings with length 0, the same as RtId in this
            // table.
            AddFldInSub("ES_v_TmpAclUser_r", "ByFlds", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "ExpSpec", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "HiddenFlds", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "C", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "U", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "D", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "SelfUpd", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "Export", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "ExportList", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "Prt", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Lock and Unlock are two separate Int32 fields. ES_v_TmpAclUser has neither of them.
            AddFldInSub("ES_v_TmpAclUser_r", "Lock", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "Unlock", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "InitData", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "DeleteDetails", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "InitPic", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "CanWatchWfProc", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_TmpAclUser_r", "BatchUpd", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_v_TmpAclUser_r is joined on RtId with none, like ES_v_TmpAclUser.
            AddFk("ES_Tmp", "ES_v_TmpAclUser_r", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 所有报表
            // ES_v_Rtfs has just RtId and BaseType.
            AddSubTable("ES_v_Rtfs", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_v_Rtfs", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_Rtfs", "BaseType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // The link for ES_v_Rtfs joins on RtId with none.
            AddFk("ES_Tmp", "ES_v_Rtfs", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 用户菜单
            // ES_v_UserMenu lists ObjId before RtId. It is the only table here whose AddFk call
            // names neither ES_Tmp nor RtId.
            AddSubTable("ES_v_UserMenu", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // ObjId is Int32, as it is in ES_Tmp.
            AddFldInSub("ES_v_UserMenu", "ObjId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_UserMenu", "RtId", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // ItmType is a String with length 0, next to the Int32 fields UserId and ObjType.
            AddFldInSub("ES_v_UserMenu", "ItmType", CLDBCommon.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_UserMenu", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_UserMenu", "ObjType", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // Like the ES_Tmp call earlier, this is a five-argument AddFk call with ObjId on both
            // sides. Its first delete action is none, not cascade.
            AddFk("ES_v_UserMenu", "ObjId", "ObjId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板底部菜单
            // ES_NewRepBar registers only RtId, with a width of 20.
            AddSubTable("ES_NewRepBar", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_NewRepBar", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_NewRepBar is joined with cascade, unlike the none links just above it.
            AddFk("ES_Tmp", "ES_NewRepBar", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板链接ES_RtfLink
            // ES_RtfLink has an Int32 RtfId and a 20-wide RtId.
            AddSubTable("ES_RtfLink", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_RtfLink", "RtfId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RtfLink", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // The link for ES_RtfLink joins on RtId with cascade.
            AddFk("ES_Tmp", "ES_RtfLink", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            #region 可查数据范围
            // ES_UserDataFilter has RtId at 20 and an Int32 UserId.
            AddSubTable("ES_UserDataFilter", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_UserDataFilter", "RtId", CLDBCommon.ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_UserDataFilter", "UserId", CLDBCommon.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_UserDataFilter is joined on RtId with cascade, like ES_RtfLink.
            AddFk("ES_Tmp", "ES_UserDataFilter", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 用户最近使用  CNO
             // ES_URecent is not added with AddSubTable in this method; only this link is
             // declared. It pairs ES_Tmp.RtId with a column named Pk1, with cascade then none.
             AddFk("ES_Tmp", "ES_URecent", "RtId", "Pk1", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 模板水印ES_TmpWaterMarking
            // ES_TmpWaterMarking is One2Many with false and none. Most of its calls pass
            // GetDisplayName rather than an empty string.
            AddSubTable("ES_TmpWaterMarking", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // RtId is flagged and 20 wide. It is the first of the three flagged fields in this
            // table.
            AddFldInSub("ES_TmpWaterMarking", "RtId", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // SheetId is flagged here as in ES_TmpSheet and ES_SheetProp.
            AddFldInSub("ES_TmpWaterMarking", "SheetId", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingStyle", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingContent", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontName", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontSize", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontColor", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingAngle", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // WaterMarkingImage is a ByteArray whose eleventh argument is false, like Css in
            // ES_TmpAdd.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImage", CLDBCommon.ESDataTypes.ByteArray, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", false, "", false, false, false, false);
            // WaterMarkingImageFormat is a String with length 0, while the content and font-name
            // Strings above it carry 500 and 50.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImageFormat", CLDBCommon.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingOpacity", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingPosition", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // UseFor is the third flagged field in this table. It is declared after the style,
            // content and position fields, so flagged fields are not grouped at the top here.
            AddFldInSub("ES_TmpWaterMarking", "UseFor", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // UpdTime is followed by ImgWidth and ImgHeight. Fields registered after UpdTime are
            // not excluded by anything in this method.
            AddFldInSub("ES_TmpWaterMarking", "UpdTime", CLDBCommon.ESDataTypes.UpdTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "ImgWidth", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_TmpWaterMarking", "ImgHeight", CLDBCommon.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // ES_TmpWaterMarking is joined on RtId with cascade.
            AddFk("ES_Tmp", "ES_TmpWaterMarking", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            #region 模板操作分组定制
            // ES_Tmp_OpGroup is not added with AddSubTable in this method. Only a cascade link on
            // RtId to RtId is declared for it.
            AddFk("ES_Tmp", "ES_Tmp_OpGroup", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion
            #region 模板操作定制
            // ES_TmpAction also gets only a cascade link on RtId here, with no field list in this
            // method.
            AddFk("ES_Tmp", "ES_TmpAction", "RtId", "RtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            #endregion

            // This runs last, after every AddSubTable, AddFldInSub, AddFk and AddAk call above. It
            // receives ES_Tmp, its RtId column and LinkId. Registrations added after this line
            // would come after that call.
            _Init_MbTables("ES_Tmp", "RtId", "LinkId");
        }
    }
