namespace ClESRule;

/// <summary>
/// The result type asked of an expression in CESExpresstion.Verify. The numbers follow
/// CESEnum_BaseType (callers cast a base type to it): 1 number, 2 text, 3 date; 4 is a condition
/// and 5 an expression of any type. The other names are the callers' names for the same values.
/// </summary>
public enum ESRuleDataType
{
    esUnknow = 0,
    esRuleDTypeNum = 1,
    esVarChar = 2,
    esRuleDTypeDate = 3,
    esDTypeBool = 4,
    esRuleDTypeAnyType = 5,
    eString = esVarChar,
    vdtString = esVarChar,
    esBool = esDTypeBool,
    esBoolean = esDTypeBool,
    eTypeBool = esDTypeBool,
    erdtBool = esDTypeBool,
    eBoolean = esDTypeBool,
    Boolean = esDTypeBool,
    DT_LOGIC = esDTypeBool,
    DT_EXP = esRuleDTypeAnyType,
}
