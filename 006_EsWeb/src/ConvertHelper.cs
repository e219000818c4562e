using System;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EsWeb
{
    /// <summary>
    /// Lenient conversions of request values and JSON: a value that is empty
    /// or does not parse gives the type's default (0, false, DateTime.MinValue, "").
    /// </summary>
    public static class ConvertHelper
    {
        public static int ToInt32(this object v)
        {
            int r;
            return v != null && int.TryParse(v.ToString(), out r) ? r : (int)ToDouble(v);
        }

        public static short ToInt16(object v)
        {
            return (short)ToInt32(v);
        }

        public static long ToInt64(object v)
        {
            long r;
            return v != null && long.TryParse(v.ToString(), out r) ? r : (long)ToDouble(v);
        }

        public static long ToLong(object v)
        {
            return ToInt64(v);
        }

        public static double ToDouble(object v)
        {
            double r;
            return v != null && double.TryParse(v.ToString(), out r) ? r : 0;
        }

        public static float ToFloat(object v)
        {
            return (float)ToDouble(v);
        }

        public static bool ToBoolean(object v)
        {
            if (v == null) return false;
            var s = v.ToString().Trim();
            bool r;
            if (bool.TryParse(s, out r)) return r;
            return ToDouble(s) != 0;
        }

        public static DateTime ToDateTime(this object v)
        {
            DateTime r;
            return v != null && DateTime.TryParse(v.ToString(), out r) ? r : DateTime.MinValue;
        }

        public static string ToString(object v)
        {
            return v == null || v is DBNull ? "" : v.ToString();
        }

        /// <summary>"1,2,3" to its numbers; parts that are not numbers are left out.</summary>
        public static int[] ToInt32Array(string v)
        {
            int r;
            return (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => int.TryParse(t.Trim(), out r)).Select(t => int.Parse(t.Trim())).ToArray();
        }

        public static string ToJson(object v)
        {
            return JsonConvert.SerializeObject(v);
        }

        /// <summary>JSON with camelCase member names, as the front end reads them.</summary>
        public static string ToCamelJson(object v)
        {
            return JsonConvert.SerializeObject(v, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        public static T ToJsonObj<T>(this string json)
        {
            return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }

        public static string UrlDecode(this string v)
        {
            return HttpUtility.UrlDecode(v);
        }

        public static string ToHtmlDecode(this string v)
        {
            return HttpUtility.HtmlDecode(v);
        }

        public static string ToHtmlEncode(string v)
        {
            return HttpUtility.HtmlEncode(v);
        }
    }
}
