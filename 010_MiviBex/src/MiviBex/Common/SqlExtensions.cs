// MiviBex.Common: SQL name quoting through 005's SqlHelper.
namespace MiviBex.Common;

public static class SqlExtensions
{
    /// <summary>A name in the quote characters of the configured DBMS.</summary>
    public static string AddSquareBrackets(this string word) => SqlHelper.AddSquareBrackets(word, DBFactory.DBMSType);
}
