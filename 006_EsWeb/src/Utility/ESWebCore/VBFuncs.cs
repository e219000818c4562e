using System;
using System.Globalization;
using System.Resources;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// The spreadsheet engine's small VB-style helpers (cell references,
    /// numbers, serial dates and resource texts).
    /// </summary>
    public static class VBFuncs
    {
        /// <summary>The resource text, or defaultVal where the resource has none.</summary>
        public static string GetString(ResourceManager rm, string name, string defaultVal)
        {
            return Util.GetString(rm, name, defaultVal);
        }

        public static bool IsNumeric(string v)
        {
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>A spreadsheet serial date (days since 1899-12-30) as a date.</summary>
        public static DateTime numToDate(string v)
        {
            return DateTime.FromOADate(double.Parse(v, CultureInfo.InvariantCulture));
        }

        /// <summary>An A1 reference ("B3", "$B$3") as its 1-based row and column.</summary>
        public static void CellInterpreter(string rng, ref int r, ref int c)
        {
            string s = (rng ?? "").Replace("$", "").ToUpperInvariant();
            int i = 0;
            c = 0;
            while (i < s.Length && s[i] >= 'A' && s[i] <= 'Z')
            {
                c = c * 26 + (s[i] - 'A' + 1);
                i++;
            }
            r = int.Parse(s.Substring(i));
        }
    }
}
