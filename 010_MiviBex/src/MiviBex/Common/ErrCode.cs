// MiviBex.Common: the status numbers of the BI answers and their descriptions
// (ES_SesLogBLL.CheckAuth returns 100, 107, 108, 117, 118, 121, 122).
using System.ComponentModel;
using System.Reflection;

namespace MiviBex.Common;

public enum ErrCode
{
    [Description("OK")] Normal = 100,
    Successful = Normal, Success = Normal, successCode = Normal, code_100 = Normal, csOK = Normal,
    [Description("Invalid request")] Invalid = 101,
    err101 = Invalid,
    [Description("Operation failed")] OpFailure = 102,
    csErrSave = OpFailure,
    [Description("Parameter must not be empty")] ERR_PARAMNOTNULL = 103,
    [Description("Cannot connect to the database")] ERR_CONNECTDB = 104,
    [Description("Cross-site request refused")] ERR_403 = 105,
    [Description("Message")] Custom = 106,
    errFloatMsg = Custom,
    [Description("Not logged in or the token is wrong")] WrongToken = 107,
    [Description("No permission")] NoRight = 108,
    [Description("Dependent data exists")] Dependence = 109,
    [Description("Failed")] code_110 = 110,
    err110 = code_110,
    [Description("Wrong file format")] FileFormatError = 111,
    [Description("Wrong file type")] FileTypeError = 112,
    err112 = FileTypeError,
    [Description("Script timed out")] errScriptTimeOut = 113,
    [Description("Object already exists")] errORADuplicateObject = 114,
    [Description("Not logged in")] errNotLogin = 115,
    [Description("Login through another site refused")] errNoForwardLogin = 116,
    [Description("The data analysis role is missing")] NoAnalysisRole = 117,
    [Description("The user lacks the data analysis role")] NotAnalysisUser = 118,
    [Description("Failed")] err119 = 119,
    [Description("Upgrade needed")] errNeedUpgrade = 120,
    [Description("No analysis right on this dataset")] errDtDesignNotAcl = 121,
    err121 = errDtDesignNotAcl,
    [Description("No design right on this dataset")] errDtDesignNoDgn = 122,
    [Description("Dataset not found")] errDtDesignNotFindTable = 123,
    [Description("Built-in datasets cannot be changed")] errBITableIsBuiltIn = 124,
    [Description("This dataset cannot be designed")] errBITableCanNotDiy = 125,
    [Description("Dataset name already exists")] errBITableNameIsExist = 126,
    [Description("Not allowed on this platform")] PlatformNotAllow = 127,
    [Description("The licence has expired or cannot be checked")] errExpired = 128,
    [Description("The licence does not include BI")] errRegFree = 129,
}

public static class EnumExtensions
{
    /// <summary>The member's Description; with lang, the language text of the member name when one is loaded.</summary>
    public static string GetDescription(this Enum value, bool lang = false)
    {
        string name = value.ToString();
        string desc = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        return lang ? LangHelper.GetString(value.GetType().Name + "_" + name, desc) : desc;
    }
}

/// <summary>Numbers the relation graph stores for a join.</summary>
public static class EnumHelper
{
    public enum TableRelationType { Only = 1, Many = 2 }
}
