/*
 * Declares an enum of reference kinds whose members have no explicit numbers, so each takes the
 * previous value plus one, starting at zero.
 */
namespace RenmeZo
{
    public enum Enum_DataRef_RefType
    {
        /// <summary>
        /// Value 0; inserting or reordering members shifts every later value and so changes any
        /// stored or compared integers.
        /// </summary>
        eRefInNode,
        eRefInLockExp,
        eRefInStdFilter,
        eRefInWfLinkExp,
        eRefInNoticeExp,
        eRefInFillStd,
        eRefInView,
        eRefInQry,
        eRefInMultiFill,
        eRefInRuleExp,
        eRefInCmdQry,
        eRefInCustomQry,
        eRefInDelTask,
        eRefInOpCond,
        eRefInOpCondRtLink,
        eRefInMap,
        eRefInLockDeleteExp,
        eRefInSummary,
        eRefInToDoEmailNotify,
        eRefInDeadLineEmailNotify,
        eRefInDoneEmailNotify,
        eRefInToDoSmsNotify,
        eRefInToDoNewsNotify,
        eRefInToDoWxAndDingNotify,
        eRefInRtLink,
        eRefInMbList,
        eRefInMbScenario,
        eRefInNotNullCond,
        eRefInHidExp,
        eRefInMbKpi,
        eRefInWfAuthByField,
        eRefInResaveTask,
        eRefInInitDataTask,
        eRefInAttchFld,
        eRefInWfCommitByCondExp,
        eRefDcRuleMB,
        eRefImpOrExpSolutionMB,
        /// <summary>
        /// These add no new values: mbScenario equals eRefInMbScenario (26) and cESList equals
        /// eRefInMbList (25), so converting those values to text may yield either name.
        /// </summary>
        mbScenario = eRefInMbScenario, cESList = eRefInMbList,
    }
}
