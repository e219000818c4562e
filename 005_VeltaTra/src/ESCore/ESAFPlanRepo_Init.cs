/*
 * Extends the base auto-task setup with the ES_AFPlan sub-table that holds the plan-specific
 * columns. base.Init_() runs first. The sub-table is then attached one-to-many on TaskId with save
 * action add_upd, and each column that _GetBO and _SetBO_AFPlan use is declared.
 */
using System;
using CLDBCommon;
using ESBasic;
using System.Data.Common;
namespace ESCore
{
    /// <summary>
    /// ESAFPlanRepo 的摘要说明
    /// </summary>
    public partial class ESAFPlanRepo
    {
        #region 初始化

        protected override void Init_()
        {
            base.Init_();
            //ES_AFPlan
            AddSubTable("ES_AFPlan", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "TaskId");
            AddFldInSub("ES_AFPlan","TaskId",ESDataTypes.Int,GetDisplayName( Enum_DispName.ES_HomeInfo_Id ), "", 0, true, CESEnum_SysId.none, false, "",true);
            AddFldInSub("ES_AFPlan", "UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            // The size argument is 0 for Int columns and a length for Text columns: 200 for RtIds,
            // and 500 for RtNames and UserIds.
            AddFldInSub("ES_AFPlan", "RtIds", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "",true);
            AddFldInSub("ES_AFPlan", "RtNames", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500,false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_AFPlan", "CreatorId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            
            AddFldInSub("ES_AFPlan", "Type", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_AFPlan", "ValidNotNull", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

            AddFldInSub("ES_AFPlan", "UserIds", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500,false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_AFPlan", "FillType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_AFPlan", "TempSave", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

            // Ties ES_AFPlan.TaskId to the task's TaskId, with cascade as the first action and
            // none as the second.
            AddFk("ES_AFPlan", "TaskId", "TaskId", Enum_DelAction.cascade, Enum_DelAction.none);
        }
        #endregion
    }
}
