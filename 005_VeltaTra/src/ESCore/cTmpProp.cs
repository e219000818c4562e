/*
 * Builds a new cRuleChgFormState from a cTmpProp. It copies the access-check fields and the
 * lock-delete expression fields, and packs the hide rule into an ESType_ObjRule. Unlike the cTmp
 * version, it sets no change-by-rule or workflow fields.
 */
namespace ESCore
{
    public partial class cTmpProp : cBO
    {
        public cRuleChgFormState RuleChgFormState()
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
            // The hide rule goes into state.HidExp as one object, the same way the cTmp version
            // builds it.
            ESType_ObjRule hIdExp = new ESType_ObjRule();
            hIdExp.ExpText = HidExpText;
            hIdExp.Dts = this.HidDts;
            hIdExp.JoinCond = this.HidJoinCond;
            hIdExp.Spec = this.HidExpSpec;
            hIdExp.IfByExp = this.IfHidByExp;
            hIdExp.DependOnDate = HidExpDependDate;

            state.HidExp = hIdExp;
            return state;
        }
    }
}
