/*
 * Looks up error texts in the assembly's embedded resources for the current thread culture and
 * fills '@' placeholders with caller values.
 */
using System;
using System.Text;

using System.Globalization;
using System.Threading;
using System.Resources;

using System.Reflection;

public static class ResourceExternal
{
    private static ResourceManager rm = new ResourceManager("RenteRel.Resources.res", Assembly.GetExecutingAssembly());

    public static string LoadResString(string msgId)
    {
        string resultValue ;
        try
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            resultValue = "";
            resultValue = rm.GetString(msgId, culture);
            if (resultValue == null)
            {
                // A missing key yields a readable fallback text instead of null.
                resultValue = "Undefined Resource " + msgId;
            }
            return resultValue;
        }
        catch
        {
            return "Undefined Resource " + msgId;
        }
    }

    public static string ErrMsg(int errCode, params string[] paras)
    {
        string RetMsg = LoadResString("R" + errCode.ToString());

        int iPos = 0;
        // Each parameter replaces the next remaining '@', wrapped in brackets: "open @ failed"
        // with "COM3" gives "open [COM3] failed". Parameters left over when no '@' remains are
        // dropped.
        for (int i = 0; i < paras.Length; i++)
        {
            iPos = RetMsg.IndexOf('@');
            if (iPos >= 0)
            {
                RetMsg = RetMsg.Substring(0, iPos) + "[" + paras[i] + "]" + RetMsg.Substring(iPos + 1);
            }
        }

        return RetMsg;

    }

    public static string Name(int recourceId)
    {
        return ErrMsg(recourceId);
    }

}
