using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Threading;

static class ResourceExternal
{
    public static string LoadResString(string msgId,string defaultText="")
    {
        try
        {
            // Ids are stored with an "R" prefix; a bare "41200" becomes "R41200", and an id
            // already starting with "R" is left as is.
            if (!msgId.StartsWith("R")) msgId = "R" + msgId;
            string s = "";
            CultureInfo currentCi = Thread.CurrentThread.CurrentUICulture;
            // Cache key is culture name plus id, so one id cached under two UI cultures stays
            // separate.
            if (!msgDic.TryGetValue(currentCi.Name + msgId, out s))
            {
                s = rm.GetString(msgId, currentCi);
                // A miss is returned without caching, so a later call looks it up in the resource
                // manager again.
                if (s == null)
                {
					if (!string.IsNullOrEmpty(defaultText))
					{
						s = defaultText;
                    }
					else
					{
                        s = "Undefined Resource " + msgId;
                    }
                    return s;
                }
                // Dictionary.Add throws on a duplicate key, so two threads filling the same key at
                // once could land in the catch.
                msgDic.Add(currentCi.Name + msgId, s);
            }
            return s;
        }
        catch (Exception ee)
        {
            Console.WriteLine(ee.ToString());
            return "Undefined Resource " + msgId;
        }
    }

    /// <summary>
    /// Unlike the public overloads, this adds no "R" prefix, does not cache, and returns an empty
    /// string for a missing id.
    /// </summary>
    static internal string LoadResString(string msgId,CultureInfo ci)
    {
        string s = rm.GetString(msgId,ci);
        if (s == null) return string.Empty;
        return s;
    }

    

    public static string LoadResString(int msgId,string defaultText="")
    {
        return LoadResString("R" + msgId.ToString(),defaultText);
    }

    //get the error message by id and replaced the "@"s with the specified items
    //the items be replaced are specified one by one.

    public static string ErrMsg(int errCode,params string[] paras)
    {
        string msg = LoadResString("R" + errCode.ToString(), "");
        msg = ErrMsg(msg, paras);
        return msg;
    }

    //replace the "@"s in the msg with the specified items with square brackets enclosed.

    public static string ErrMsg(string msg,params string[] paras)
    {
        string s = msg;
        int pos = 0;
        // Each parameter replaces the first remaining "@", so "@ to @" with ("a","b") gives "[a]
        // to [b]"; extra parameters with no "@" left are ignored.
        for (int i = 0; i < paras.Length; i++)
        {
            //find pos of the first "@"
            pos = s.IndexOf('@');
            if (pos >= 0)
            {
                s = s.Substring(0, pos) + "[" + paras[i] + "]" + s.Substring(pos + 1);
            }
        }
        return s;
    }


    //replace the "@"s in the msg with the specified items without square brackets enclosed.

    public static string ErrMsg2(int errCode, params string[] paras)
    {
        string msg = LoadResString("R" + errCode.ToString(), "");
        string s = msg;
        int pos = 0;
        for (int i = 0; i < paras.Length; i++)
        {
            //find pos of the first "@"
            pos = s.IndexOf('@');
            if (pos >= 0)
            {
                s = s.Substring(0, pos) + paras[i] + s.Substring(pos + 1);
            }
        }
        return s;
    }

    public static string Name(int recourceId)
    {
        // Calls ErrMsg with no parameters, so this just loads the resource text, which keeps any
        // "@" it contains.
        return ErrMsg(recourceId);
    }

    /// <summary>
    /// Resource lookups use the base name "DorreRen.Resources.res" in the executing assembly.
    /// </summary>
    static ResourceManager rm = new ResourceManager("DorreRen.Resources.res", Assembly.GetExecutingAssembly());

    static Dictionary<string, string> msgDic = new Dictionary<string, string>();

}
