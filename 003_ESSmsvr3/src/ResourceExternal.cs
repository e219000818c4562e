/*
 * Looks up message text in the embedded ESSmsvr3.Resources.res for the current thread's culture,
 * keyed as "R" plus the numeric code, and fills @ placeholders with parameters.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace ESSmsvr3;internal static class ResourceExternal2
{
    private static ResourceManager rm = new ResourceManager("ESSmsvr3.Resources.res", Assembly.GetExecutingAssembly());

    public static string LoadResString(string msgId)
    {
        try
        {
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            string result = "";
            result = rm.GetString(msgId, currentCulture);
            // A missing key, or any exception during lookup, yields "Undefined Resource" plus the
            // key rather than null.
            if (result == null)
            {
                result = "Undefined Resource " + msgId;
            }
            return result;
        }
        catch
        {
            return "Undefined Resource " + msgId;
        }
    }

    public static string ErrMsg(int errCode, params string[] paras)
    {
        string text = LoadResString("R" + errCode);
        int num = 0;
        int num2 = 0;
        // Each parameter replaces the first remaining @ and is wrapped in brackets, so "@ of @"
        // with {"a","b"} becomes "[a] of [b]"; parameters beyond the number of @ are dropped.
        while (num2 < paras.Length)
        {
            num = text.IndexOf('@');
            if (num >= 0)
            {
                text = text.Substring(0, num) + "[" + paras[num2] + "]" + text.Substring(num + 1);
            }
            num2++;
        }
        return text;
    }

    public static string Name(int recourceId)
    {
        return ErrMsg(recourceId);
    }
}
