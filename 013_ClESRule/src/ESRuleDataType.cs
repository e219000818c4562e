namespace ClESRule;

/// <summary>
/// Data type an expression must have when it is verified or composed. Conditions (where, join) are
/// verified as 4 and computed fields as 5 (ESRtFieldRepo.cs, ESAttchFieldRepo.cs pass these numbers).
/// </summary>
public enum ESRuleDataType
{
    esUnknow = 0,
    esDTypeNum = 1,
    esDTypeString = 2,
    esDTypeDate = 3,
    esDTypeBool = 4,
    esRuleDTypeAnyType = 5,
    esBool = esDTypeBool, Boolean = esDTypeBool, eBoolean = esDTypeBool, erdtBool = esDTypeBool, eTypeBool = esDTypeBool,
    esBoolean = esDTypeBool, DT_LOGIC = esDTypeBool, eString = esDTypeString, vdtString = esDTypeString,
    esVarChar = esDTypeString, DT_EXP = esRuleDTypeAnyType,
}
