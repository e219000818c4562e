/*
 * Defines integer codes that classify rule symbols and operators, plus a second set of names that
 * reuse the same codes.
 */
namespace ClESRule;

// Summary:
//    Enum: The Enum of standard type of the symbol.
public enum ESRuleSymbolType
{
    /// <summary>
    /// The negative value marks a symbol whose kind is not recognised, and no alias below maps to
    /// it.
    /// </summary>
    kUnknownSymbol = -1,
    kConstantSymbol = 0,
    kDataFieldSymbol = 4,
    kSmsSymbol = 7,
    kInputSymbol = 8,
    kSysvarSymbol = 10,
    kSysvarUserSymbol = 11,
    kSysvarCaseSymbol = 12,
    kFormFieldSymbol = 13,
    kTempFieldSymbol = 15,
    /// <summary>
    /// Members are not declared in numeric order, and 1–3, 5 and 6 are unused, so the codes must
    /// not be treated as a contiguous range.
    /// </summary>
    kCAXFieldSymbol = 9,
    kCAXEnumSymbol = 29,
    kConstKeywordSymbol = 14,
    kSumOperator = 16,
    kMulticationOperator = 17,
    kComposeStrOperator = 18,
    kComparisonOperator = 19,
    kConditionOperator = 20,
    kNotOperator = 21,
    kJoinOperator = 22,
    kInOperator = 23,
    kSplitSymbol = 24,
    kMinusOperator = 25,
    kIsNullOperator = 26,
    kFuncSymbol = 27,
    kSubSelect = 28,
    /// <summary>
    /// Each alias equals an earlier member, so turning such a value into a string may give either
    /// name.
    /// </summary>
    esRsymConstant = kConstantSymbol, esValue = kConstantSymbol, esRsymFld = kDataFieldSymbol, esField = kDataFieldSymbol,
    esRsymImportIns = kInputSymbol, esRsymCaxFld = kCAXFieldSymbol, esRsymWebApiParam = kSysvarSymbol,
    esRsymThisFldVar = kSysvarCaseSymbol, esRsymToFormVariant = kFormFieldSymbol, esRsymReverTypeIns = kConstKeywordSymbol,
    esRsymTaskFld = kTempFieldSymbol, esAddSub = kSumOperator, esMul = kMulticationOperator, esAndLogical = kComposeStrOperator,
    esEqueal = kComparisonOperator, esOR = kConditionOperator, esSuperEqueal = kNotOperator, esIn = kInOperator,
    /// <summary>
    /// Three aliases share one code, so they cannot be told apart once stored.
    /// </summary>
    esSeperator = kSplitSymbol, esRsymFun = kFuncSymbol, esRsymGroupFun = kFuncSymbol, esFunction = kFuncSymbol,
    esBracket = kSubSelect,
}
