/*
 * Reads, lists, sets and builds JSON through Newtonsoft.Json tokens that are addressed by dotted
 * paths with [0] array markers. JsonValueTraverse collects the path of every leaf value once. It
 * can take only the first item of each array, but arrays nested directly in that item (paths with
 * "[0][") are listed in full. Paths of that form are what JsonSelectToken_n_String and
 * CreateJsonByPath expect. JsonSelectToken_n_String expands such a path to every array item
 * through the two _GetArrayV overloads. The other methods read one leaf as text, overwrite one
 * existing leaf, or turn loose values into typed tokens.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// 本类JsonPath虽与jsonpath-(path为键路径,但有些差异）不同，但有些共性，供参考对比：https://www.baeldung.com/guide-to-jayway-jsonpath#basic-json-paths
/// </summary>
public static class ESJsonHelper
{
    /// <summary>
    /// json遍历所有字段（不会展开数组）
    /// </summary>
    /// <param name="json">至少有两行的json以提高稳定性，否则可能引发非线程安全线程报错</param>
    /// <param name="jsonPath"></param>
    public static void JsonValueTraverse(string json, ref List<string> jsonPath, bool arrGetFirst = false)
    {
        //只展开第一个，如果单行字符串解析会引发“未将对象引用设置到对象的实例。 类型: System.NullReferenceException”，可能线程不安全，目前至少两行没问题
        JsonValueTraverse(JToken.Parse(json), ref jsonPath, arrGetFirst);
    }

    //这里虽使用了递归，但递归只是为了遍历，不是为了实现路径，这里是 如果（是对象或数组的后代）递归 else 直接查询，否则在是数组children的情形下引发非线程安全执行
    /// <summary>
    /// json遍历所有字段（不会遍历其数组的children）
    /// </summary>
    /// <param name="jt"></param>
    /// <param name="jsonPath"></param>
    public static void JsonValueTraverse(JToken jt, ref List<string> jsonPath, bool arrGetFirst = false)
    {
        //数组ancestors 下级都不再遍历了
        if (jt.Parent != null && jt.Parent.Type == JTokenType.Array)
        {
            //但数组直接子级进行遍历
            if (arrGetFirst && jt != jt.Parent.First) return;
        }
        //只取无val的不再遍历
        if (!jt.HasValues && jt.GetType() == typeof(JValue) && !jsonPath.Contains(jt.Path)) jsonPath.Add(jt.Path);
        //有val的继续递归遍历(包括数组)
        foreach (JToken c in jt.Children()) JsonValueTraverse(c, ref jsonPath, arrGetFirst && !c.Path.Contains("[0]["));
    }

    /// <summary>
    /// Returns the text of the single leaf at path, or "" when the path matches nothing, points to
    /// an object or array, or holds JSON null; malformed JSON or a bad path throws here, which
    /// ReadString absorbs.
    /// </summary>
    public static string JsonSelectToken_1_String(string json, string path)
    {
        JToken jt = JToken.Parse(json);
        JToken v = jt.SelectToken(path);
        if (v == null) return "";
        if (v.HasValues) return "";
        object rtv = v.Value<object>();
        if (rtv == null) return "";

        return rtv.ToString();
    }

    /// <summary>
    /// Empty input, malformed JSON and a failing path all yield "", so callers cannot tell them
    /// apart from a missing or empty value.
    /// </summary>
    public static string ReadString(string json, string path)
    {
        if (string.IsNullOrEmpty(json)) return "";
        try
        {
            return JsonSelectToken_1_String(json, path);
        }
        catch
        {
            return "";
        }
    }

    //非常强，已迭代支持子嵌套数组：原单行字符串解析会引发“未将对象引用设置到对象的实例。 类型: System.NullReferenceException”，可能线程不安全
    /// <summary>
    /// 只支持数组的，如果是子字段children的形式则无法遍历
    /// </summary>
    /// <param name="json"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public static List<object> JsonSelectToken_n_String(string json, string path, ref List<int> parentR)
    {
        // Collects one field from every item of the arrays marked [0] in path, in document order,
        // and for each value adds to parentR the 1-based position of the array item enclosing the
        // innermost array; e.g. "A.B[0].C" selects A.B, then reads C from each of its items.
        List<object> arrV = new List<object>();

        JToken jt = JToken.Parse(json);
        #region 拿到数组path
        string v = "";
        List<string> arrayPath = new List<string>();
        // Each dot segment loses its [0] markers (and a [0][n] pair) and is gathered into v via
        // Pubfunc.f_appItemToList; a segment that carried [0] closes one array level, so arrayPath
        // holds one entry per array, each relative to an item of the array before it.
        string[] subPaths = path.Split('.');
        for (int i = 0; i < subPaths.Length; i++)
        {
            //必需这样把所有的[0]都去掉，不然当数组内部元素的索引值变化时会引发找不到值，如：“CR1.CRVehicles [0] [1] .CRChildren [0] .CreName”，则必需连[0][1]跟去掉，否则
            //在CRVehicles取值时为了保证取所有的CRStateName每次也得取[0],但是由于[0][1]没去掉，导致CRChildren[1]下标值不对取空
            Pubfunc.f_appItemToList(Regex.Replace(subPaths[i], @"\[0\]\[\d+\]", "").Replace("[0]", ""), ref v);
            if (subPaths[i].Contains("[0]"))
            {
                arrayPath.Add(v);
                v = "";
            }
        }
        // Splitting on "[0]" leaves the prefix up to the first array in subPaths[0], which selects
        // the outermost array, and the text after the last marker, whose leading dot is dropped to
        // give the field read from each innermost item.
        subPaths = path.Split(new string[] { "[0]" }, System.StringSplitOptions.None);
        string fld = string.IsNullOrEmpty(subPaths[subPaths.Length - 1]) ? "" : subPaths[subPaths.Length - 1].Substring(1);
        //特别处理，如：CR1.CRVehicles[0][1].CRChildren[0].CreName
        if (path.Contains("[0]["))
        {
            // For nested arrays the field instead starts three characters after the last "[0][",
            // so "CR1.CRVehicles[0][1].CRChildren[0].CreName" gives "[1].CRChildren[0].CreName".
            fld = path.Substring(path.LastIndexOf("[0][") + 3);
        }
        #endregion
        int level = 0;
        _GetArrayV(jt.SelectToken(subPaths[0]), arrayPath, level, fld, ref arrV, ref parentR);

        return arrV;
    }

    /// <summary>
    /// At each level, arrayPath[level] is selected from every item of the current array and
    /// recursed into; at the last level fldPath is read from the items, and a null or non-array
    /// token ends that branch silently.
    /// </summary>
    private static void _GetArrayV(JToken jt, List<string> arrayPath, int level, string fldPath, ref List<object> arrV, ref List<int> parentR)
    {
        //再次取所有的ztstates，如果是数组则继续找里面的ztstate;如果不是数组直接找ztstate
        if (jt == null || jt.Type != JTokenType.Array) return;

        //遍历到最后一层再查找路径取值
        if (level == arrayPath.Count - 1)
        {
            _GetArrayV(jt, fldPath, ref arrV, ref parentR);
            return;
        }
        //到这里剩下的都是数组了
        JToken child = jt.First;
        if (child == null) return;
        // level is raised once before the loop so every item is searched with the next entry; it
        // is passed by value, so siblings keep their own level.
        level++;
        while (child != null)
        {
            _GetArrayV(child.SelectToken(arrayPath[level]), arrayPath, level, fldPath, ref arrV, ref parentR);
            child = child.Next;
        }
    }

    /// <summary>
    /// Adds one string per item of jt: a container item gives its fld value, a plain item gives
    /// itself, and a missing or null value gives "".
    /// </summary>
    private static void _GetArrayV(JToken jt, string fld, ref List<object> arrV, ref List<int> parentR)
    {
        if (jt == null) return;

        JToken child = jt.First;
        JToken jtFld;
        string sVal = "";
        int i = 0;
        int j = 1;
        while (child != null)
        {
            if (child.HasValues) jtFld = child.SelectToken(fld); else jtFld = child;

            object v = jtFld == null ? null : jtFld.Value<object>();
            if (v == null) sVal = ""; else sVal = v.ToString();
            arrV.Add(sVal);
            if (parentR != null)
            {
                // Only for the first item: climbs from jt to the first token whose parent is an
                // array and counts its earlier siblings, so j becomes its 1-based index, e.g. 3
                // for the third item of an outer array; with no array above, j stays 1.
                if (i == 0)
                {
                    while (jt.Parent != null)
                    {
                        if (jt.Parent.Type == JTokenType.Array)
                        {
                            while (jt.Previous != null)
                            {
                                j++;
                                jt = jt.Previous;
                            }
                            break;
                        }
                        jt = jt.Parent;
                    }
                }
                // The same j is recorded for every value of this array, keeping parentR aligned
                // one-to-one with arrV.
                parentR.Add(j);
            }
            child = child.Next;
            i++;
        }
    }

    /// <summary>
    /// With errorWhenNoMatch true, a path that matches nothing throws from SelectToken; the long,
    /// decimal, string and bool variants below follow the same rules.
    /// </summary>
    public static void SetV_1_int(JToken jt, string path, int v, bool errorWhenNoMatch = true)
    {
        JToken jtFld = jt.SelectToken(path, errorWhenNoMatch);
        // Object or array targets are left unchanged, so only leaf values get replaced. With
        // errorWhenNoMatch false, a missing path gives null here and nothing is set.
        if (jtFld == null || jtFld.HasValues) return;
        // Replace swaps the token inside its parent, so the change shows in the document jt
        // belongs to.
        jtFld.Replace(v);
    }

    public static void SetV_1_long(JToken jt, string path, long v, bool errorWhenNoMatch = true)
    {
        JToken jtFld = jt.SelectToken(path, errorWhenNoMatch);
        if (jtFld == null || jtFld.HasValues) return;
        jtFld.Replace(v);
    }

    public static void SetV_1_decimal(JToken jt, string path, decimal v, bool errorWhenNoMatch = true)
    {
        JToken jtFld = jt.SelectToken(path, errorWhenNoMatch);
        if (jtFld == null || jtFld.HasValues) return;
        jtFld.Replace(v);
    }

    public static void SetV_1_string(JToken jt, string path, string v, bool errorWhenNoMatch = true)
    {
        JToken jtFld = jt.SelectToken(path, errorWhenNoMatch);
        if (jtFld == null || jtFld.HasValues) return;
        jtFld.Replace(v.ToString());
    }

    /// <summary>
    /// v's text is parsed as a bool, so null or any text other than true/false in any letter case
    /// writes false.
    /// </summary>
    public static void SetV_1_bool(JToken jt, string path, object v, bool errorWhenNoMatch = true)
    {
        JToken jtFld = jt.SelectToken(path, errorWhenNoMatch);
        if (jtFld == null || jtFld.HasValues) return;
        bool rtv = false;
        if (v != null) bool.TryParse(v.ToString(), out rtv);
        jtFld.Replace(rtv);
    }

    /// <summary>
    /// int, decimal and bool get their own converters; every other type, long included, becomes a
    /// string token.
    /// </summary>
    public static JValue NewJValue(System.Type dataType, object v)
    {
        if (dataType == typeof(int))
        {
            return NewJValue_int(v);
        }
        else if (dataType == typeof(decimal))
        {
            return NewJValue_decimal(v);
        }
        else if (dataType == typeof(bool))
        {
            return NewJValue_bool(v);
        }
        else
        {
            return NewJValue_string(v);
        }
    }

    /// <summary>
    /// Null gives 0; other values are parsed from their text as a long, so values past int range
    /// are kept and non-integer text throws.
    /// </summary>
    public static JValue NewJValue_int(object v)
    {
        if (v == null) return new JValue(0);

        return new JValue(long.Parse(v.ToString()));
    }

    public static JValue NewJValue_decimal(object v)
    {
        // Null gives an integer 0 token; other text goes through decimal.Parse, which uses the
        // current culture and throws on non-numeric text.
        if (v == null) return new JValue(0);

        return new JValue(decimal.Parse(v.ToString()));
    }

    public static JValue NewJValue_string(object v)
    {
        if (v == null) return new JValue("");

        return new JValue(v.ToString());
    }

    public static JValue NewJValue_bool(object v)
    {
        if (v == null) return new JValue(false);
        bool rtn = false;
        bool.TryParse(v.ToString(), out rtn);

        return new JValue(rtn);
    }

    /// <summary>
    /// Builds an indented JSON skeleton with every leaf set to ""; the root is an array when the
    /// first path starts with "[", else an object.
    /// </summary>
    public static string CreateJsonByPath(List<string> paths)
    {
        JsonMergeSettings jMergeSetings = new JsonMergeSettings();
        jMergeSetings.MergeArrayHandling = MergeArrayHandling.Merge;
        JContainer jtAll = new JObject();
        if (paths.Count > 0 && paths[0].StartsWith("["))
        {
            jtAll = new JArray();
        }
        JToken jt = null;
        JToken jtChild;
        string[] fldSs;
        string fld;
        foreach (string item in paths)
        {
            jtChild = null;
            fldSs = item.Split('.');
            // Segments are built from last to first, so jtChild holds the deeper part:
            // "Rs.Rows[0].RowNo" gives {"RowNo":""}, then {"Rows":[{"RowNo":""}]}, then
            // {"Rs":{...}}.
            for (int i = fldSs.Length - 1; i >= 0; i--)
            {
                fld = fldSs[i];
                if (!fld.Contains("[0]"))
                {
                    jt = new JObject();
                    ((JObject)jt).Add(fld, jtChild == null ? "" : jtChild);
                }
                else
                {
                    // A segment starting with [0], such as the front of a path beginning with "[",
                    // becomes a bare array around the deeper token, or an empty array when nothing
                    // follows.
                    if (fld.StartsWith("[0]"))
                    {
                        //最后一个
                        if (fld.StartsWith("[0]["))
                        {
                            // The token from the deeper segment becomes the item of a new inner
                            // array, which is wrapped in the outer array.
                            //形如： "Rs.Rows[0][0].item.text"
                            jt = new JArray(new JArray(jtChild == null ? "" : jtChild));
                        }
                        else
                        {
                            //形如：Rs.Rows[0].RowNo
                            jt = jtChild == null ? new JArray() : new JArray(jtChild);
                        }
                    }
                    else
                    {
                        // A named segment like "Rows[0]" becomes {"Rows":[deeper token]}; every
                        // [0] is stripped from the name, so "Rows[0][0]" also gets one array
                        // level.
                        jt = new JObject();
                        ((JObject)jt).Add(fld.Replace("[0]", ""), new JArray(jtChild == null ? "" : jtChild));
                    }
                    //这里不可能有.第二层[0][0]这种，那种在上一个判断里已处理跳出
                }
                jtChild = jt;
            }

            // MergeArrayHandling.Merge joins arrays item by item by index, so paths sharing
            // "Rows[0]" fill the same first element.
            jtAll.Merge(jtChild, jMergeSetings);
        }

        return JsonConvert.SerializeObject(jtAll, Formatting.Indented);
    }
}
