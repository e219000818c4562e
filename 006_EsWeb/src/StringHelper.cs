namespace EsWeb
{
    /// <summary>
    /// String helper that StringExtensions.ToSubString calls.
    /// </summary>
    internal static class StringHelper
    {
        /// <summary>At most length characters; with endDot, a cut text ends in "...".</summary>
        public static string SafeSubString(string s, int length, bool endDot)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= length) return s;
            return s.Substring(0, length) + (endDot ? "..." : "");
        }
    }
}
