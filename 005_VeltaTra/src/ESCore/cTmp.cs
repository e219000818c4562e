/*
 * Copies a cTmp's rule settings into a new cRuleChgFormState and returns it, with no validation or
 * evaluation along the way. It always copies the access-check fields, the lock-delete expression
 * fields, the hide rule and the change-by-rule names and spec. The workflow-stage fields are
 * copied only when the caller asks for them. Every call builds a fresh state object, so editing it
 * does not write back to the cTmp.
 */
namespace ESCore
{
    public partial class cTmp : cBO
    {
        /// <summary>
        /// When includeWorkflows is false, no FlowState_* member of the returned state is assigned
        /// here, so each keeps whatever cRuleChgFormState gives it on construction.
        /// </summary>
        public cRuleChgFormState RuleChgFormState(bool includeWorkflows)
        {
            cRuleChgFormState state = new cRuleChgFormState();
            state.TmpAccess_Check_Condition = this.TmpAccess_Check_Condition;
            state.TmpAccess_Check_Dts = this.TmpAccess_Check_Dts;
            state.TmpAccess_Check_ErrorInfo = this.TmpAccess_Check_ErrorInfo;
            state.TmpAccess_Check_JoinCondition = this.TmpAccess_Check_JoinCondition;
            state.TmpAccess_Check_RefType = this.TmpAccess_Check_RefType;
            state.TmpAccess_Check_Spec = this.TmpAccess_Check_Spec;
            state.LockDeleteExpText = this.LockDeleteExpText;
            state.LockDeleteDts = this.LockDeleteDts;
            state.LockDeleteJoinCond = this.LockDeleteJoinCond;
            state.LockDeleteExpSpec = this.LockDeleteExpSpec;
            state.LockDeleteExpDependDate = this.LockDeleteExpDependDate;
            // Unlike the lock-delete values, which go into separate state fields, the six
            // hide-rule values are packed into one ESType_ObjRule and handed over as state.HidExp.
            ESType_ObjRule hIdExp = new ESType_ObjRule();
            hIdExp.ExpText = HidExpText;
            hIdExp.Dts = this.HidDts;
            hIdExp.JoinCond = this.HidJoinCond;
            hIdExp.Spec = this.HidExpSpec;
            hIdExp.IfByExp = this.IfHidByExp;
            hIdExp.DependOnDate = HidExpDependDate;

            state.HidExp = hIdExp;
            // The change-by-rule names and spec are copied regardless of includeWorkflows.
            state.ChgByRuleNames = ChgByRuleNames;
            state.ChgByRuleSpec = ChgByRuleSpec;
            // Each of the five workflow moments shown (create flow, after commit, after step 1,
            // after save as draft, on cancel, on flow end) carries its own set of data sets,
            // condition, dependency, join condition, spec and error values, copied one to one.
            if (includeWorkflows)
            {
                state.FlowState_CreateFlow_SpecName = FlowState_CreateFlow_SpecName;
                state.FlowState_CreateFlow_SpecFmt = FlowState_CreateFlow_SpecFmt;
                state.FlowState_CreateFlow_Error = FlowState_CreateFlow_Error;
                state.FlowState_AfterCommitFlow_Dts = FlowState_AfterCommitFlow_Dts;
                state.FlowState_AfterCommitFlow_Condition = FlowState_AfterCommitFlow_Condition;
                state.FlowState_AfterCommitFlow_Depend = FlowState_AfterCommitFlow_Depend;
                state.FlowState_AfterCommitFlow_JoinCond = FlowState_AfterCommitFlow_JoinCond;
                state.FlowState_AfterCommitFlow_Error = FlowState_AfterCommitFlow_Error;
                state.FlowState_AfterCommitFlow_Spec = FlowState_AfterCommitFlow_Spec;
                state.FlowState_AfterStep1_Dts = FlowState_AfterStep1_Dts;
                state.FlowState_AfterStep1_Condition = FlowState_AfterStep1_Condition;
                state.FlowState_AfterStep1_Depend = FlowState_AfterStep1_Depend;
                state.FlowState_AfterStep1_JoinCond = FlowState_AfterStep1_JoinCond;
                state.FlowState_AfterStep1_Spec = FlowState_AfterStep1_Spec;
                state.FlowState_AfterStep1_Error = FlowState_AfterStep1_Error;
                state.FlowState_AfterSaveAsDraft_Dts = FlowState_AfterSaveAsDraft_Dts;
                state.FlowState_AfterSaveAsDraft_Condition = FlowState_AfterSaveAsDraft_Condition;
                state.FlowState_AfterSaveAsDraft_Depend = FlowState_AfterSaveAsDraft_Depend;
                state.FlowState_AfterSaveAsDraft_JoinCond = FlowState_AfterSaveAsDraft_JoinCond;
                state.FlowState_AfterSaveAsDraft_Spec = FlowState_AfterSaveAsDraft_Spec;
                state.FlowState_AfterSaveAsDraft_Error = FlowState_AfterSaveAsDraft_Error;
                state.FlowState_WhenCancelFlow_Dts = FlowState_WhenCancelFlow_Dts;
                state.FlowState_WhenCancelFlow_Condition = FlowState_WhenCancelFlow_Condition;
                state.FlowState_WhenCancelFlow_Depend = FlowState_WhenCancelFlow_Depend;
                state.FlowState_WhenCancelFlow_JoinCond = FlowState_WhenCancelFlow_JoinCond;
                state.FlowState_WhenCancelFlow_Error = FlowState_WhenCancelFlow_Error;
                state.FlowState_WhenCancelFlow_Spec = FlowState_WhenCancelFlow_Spec;
                state.FlowState_WhenFlowEnds_Dts = FlowState_WhenFlowEnds_Dts;
                state.FlowState_WhenFlowEnds_Condition = FlowState_WhenFlowEnds_Condition;
                state.FlowState_WhenFlowEnds_Depend = FlowState_WhenFlowEnds_Depend;
                state.FlowState_WhenFlowEnds_JoinCond = FlowState_WhenFlowEnds_JoinCond;
                state.FlowState_WhenFlowEnds_Spec = FlowState_WhenFlowEnds_Spec;
                state.FlowState_WhenFlowEnds_Error = FlowState_WhenFlowEnds_Error;
            }
            return state;
        }
    }
}
