// MiviBex.Common: value conversions and the JSON answers of the API.
using System.Data;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace MiviBex.Common;

/// <summary>An API answer: status (ErrCode number, 100 is success) and message.</summary>
public class RetInfo
{
    public int status { get; set; }
    public string msg { get; set; }
    public RetInfo() { }
    public RetInfo(ErrCode code, string msg = null) : this((int)code, msg ?? code.GetDescription(true)) { }
    public RetInfo(int status, string msg = null) { this.status = status; this.msg = msg ?? ""; }
}

public static class ConvertHelper
{
    public static JsonResult ToResMsg(this RetInfo ret) => new JsonResult(ret);

    /// <summary>The answer with an HTTP status other than 200.</summary>
    public static IActionResult ToResMsg(this RetInfo ret, HttpStatusCode code) => new JsonResult(ret) { StatusCode = (int)code };

    /// <summary>true gives success; false a failed operation.</summary>
    public static JsonResult ToResMsg(this bool ok) => ToResMsg(ok ? new RetInfo(ErrCode.Successful) : new RetInfo(ErrCode.OpFailure));

    public static int ToInt32(this object o) => ToInt(o);
    public static int ToInt32(this string o) => ToInt(o);
    public static int ToInt(object o)
    {
        if (o == null || o is DBNull) return 0;
        if (o is bool b) return b ? 1 : 0;
        if (o is Enum) return Convert.ToInt32(o);
        string s = o.ToString().Trim();
        if (int.TryParse(s, out int i)) return i;
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? (int)d : 0;
    }

    public static decimal ToDecimal(object o)
    {
        if (o == null || o is DBNull) return 0;
        return decimal.TryParse(o.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
    }

    /// <summary>"true", "on", "1" give true.</summary>
    public static bool ToBoolean(this string o) => ToBoolean((object)o);
    public static bool ToBoolean(object o)
    {
        if (o == null || o is DBNull) return false;
        if (o is bool b) return b;
        string s = o.ToString().Trim().ToLower();
        return s == "true" || s == "on" || s == "1";
    }

    public static string ToString(object o) => o == null || o is DBNull ? "" : o.ToString();

    /// <summary>A value through a composite format such as "{0:yyyy-MM-dd}"; a blank format gives the plain text.</summary>
    public static string ToString(this object o, string format) =>
        o == null || o is DBNull ? "" : string.IsNullOrEmpty(format) ? o.ToString() : string.Format(format, o);

    public static string SafeToString(this object o) => ToString(o);

    public static bool Contains<T>(this IEnumerable<T> items, Func<T, bool> match) => items != null && items.Any(match);

    public static DateTime ToDateTime(this string s) => DateTime.TryParse(s, out DateTime d) ? d : DateTime.MinValue;

    public static string ToJson(this object o) => JsonConvert.SerializeObject(o);

    public static T ToJsonObj<T>(this string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try { return JsonConvert.DeserializeObject<T>(json); }
        catch (JsonException) { return default; }
    }

    public static int[] ToInt32Array(this string s, char sep = ',') =>
        (s ?? "").Split(sep, StringSplitOptions.RemoveEmptyEntries).Select(t => ToInt(t)).ToArray();
    public static int[] ToIntArray(this string s, char sep = ',') => ToInt32Array(s, sep);

    /// <summary>The items joined with commas.</summary>
    public static string ToArrayString(this string[] items) => string.Join(",", items ?? new string[0]);

    public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

    public static string RemoveHtmlTag(this string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

    /// <summary>A file name without the characters a file system refuses.</summary>
    public static string FilterInvalidChar(this string s) =>
        string.Concat((s ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)));

    /// <summary>The text before sep ("t.x AS y" cut at " AS " gives "t.x").</summary>
    public static string CutString(this string s, string sep)
    {
        int i = (s ?? "").IndexOf(sep, StringComparison.OrdinalIgnoreCase);
        return i < 0 ? s : s.Substring(0, i);
    }

    public static string SafeSubString(this string s, int start, int length)
    {
        if (string.IsNullOrEmpty(s) || start >= s.Length) return "";
        return s.Substring(start, Math.Min(length, s.Length - start));
    }

    /// <summary>The parts between the separator (a plain text, not a pattern).</summary>
    public static string[] RegSplit(this string o, string sep) => Regex.Split(o, Regex.Escape(sep), RegexOptions.IgnoreCase);

    /// <summary>A colour written "rgba(r,g,b,a)".</summary>
    public static System.Drawing.Color ColorToRgba(this string s)
    {
        var n = Regex.Matches(s ?? "", @"[\d.]+").Select(m => m.Value).ToArray();
        int a = n.Length > 3 ? (int)(ToDecimal(n[3]) * 255) : 255;
        return System.Drawing.Color.FromArgb(a, ToInt(n.ElementAtOrDefault(0)), ToInt(n.ElementAtOrDefault(1)), ToInt(n.ElementAtOrDefault(2)));
    }

    public static long GetLength(this Microsoft.AspNetCore.Http.IFormFile file) => file?.Length ?? 0;

    public static void SaveAs(this Microsoft.AspNetCore.Http.IFormFile file, string path)
    {
        using var fs = new FileStream(path, FileMode.Create);
        file.CopyTo(fs);
    }
}

public static class DataTableExtensions
{
    /// <summary>Page pageId (from 1) of pageSize rows, in memory; pageCount gets the number of pages.
    /// A pageSize of 0 keeps every row.</summary>
    public static DataTable Page(this DataTable table, int pageId, ref int pageCount, int pageSize)
    {
        if (table == null || pageSize <= 0) { pageCount = 1; return table; }
        pageCount = Math.Max(1, (table.Rows.Count + pageSize - 1) / pageSize);
        DataTable page = table.Clone();
        foreach (DataRow r in table.Rows.Cast<DataRow>().Skip((Math.Max(1, pageId) - 1) * pageSize).Take(pageSize)) page.ImportRow(r);
        return page;
    }
}

public static class StringExtensions
{
    /// <summary>The first n rows of a query, in the configured DBMS's dialect.</summary>
    public static string ToSqlTop(this string sql, int n) => DBFactory.IsPg
        ? $"select * from ({sql}) t limit {n}"
        : $"select top {n} * from ({sql}) t";
}

public static class StringHelper
{
    /// <summary>A value made safe inside a quoted script string.</summary>
    public static string ReplaceString(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");

    /// <summary>At most len characters; with dots, a cut text ends in "...".</summary>
    public static string SafeSubString(string s, int len, bool dots)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= len) return s ?? "";
        return s.Substring(0, len) + (dots ? "..." : "");
    }
}

public static class RegexHelper
{
    /// <summary>A name with the characters that could end or comment out SQL removed.</summary>
    public static string SqlFilter(string s) => Regex.Replace(s ?? "", @"['"";]|--|/\*|\*/", "");
}

public enum RandomType { Number, Letter, Mixed }

public static class RandomHelper
{
    public static string RandCode(int len, RandomType type)
    {
        string chars = type == RandomType.Number ? "0123456789" : type == RandomType.Letter ? "abcdefghijklmnopqrstuvwxyz" : "0123456789abcdefghijklmnopqrstuvwxyz";
        return new string(Enumerable.Range(0, len).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
    }
}

public static class DateTimeHelper
{
    public static bool IsDateTime(string s) => DateTime.TryParse(s, out _);
}
