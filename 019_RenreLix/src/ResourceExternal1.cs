/*
 * Looks up strings in the "RenreLix.Resources.res" resources for the current thread culture, and
 * fills '@' placeholders in a message.
 */
using Microsoft.VisualBasic;
using System;
using System.Text;
// for resource
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Globalization;

/// <summary>
/// ResourceExternal 的摘要描述
/// </summary>
/// 
public static class ResourceExternal1
{

  private static ResourceManager rm = new ResourceManager("RenreLix.Resources.res", Assembly.GetExecutingAssembly());
  public static string LoadResString(int msgId, string defaultText = "")
  {
    // Numeric IDs become keys prefixed with "R", so 12 looks up "R12".
    return (LoadResString("R" + msgId.ToString(), defaultText));
  }

  public static string LoadResString(string msgId, string defaultText = "")
  {
    CultureInfo ci;
    string rtn = "";
    try
    {
      ci = Thread.CurrentThread.CurrentCulture;
      rtn = rm.GetString(msgId, ci);      
      // A missing or empty entry falls back to defaultText, or to "Undefined Resource" plus the
      // key; a lookup exception gives the latter too.
      if (string.IsNullOrEmpty(rtn))
      {
        if (string.IsNullOrEmpty(defaultText))
        {
          rtn = "Undefined Resource " + msgId;
        }
        else
        {
          rtn = defaultText;
        }
      }
    }
    catch
    {
      rtn = "Undefined Resource " + msgId;
    }    
    return rtn;
  }

  public static string ErrMsg(string errMsg, params string[] paras)
  {
    string strReturn = errMsg;
    int p = 0;
    for (int i = 0; i < paras.Length; i++)
    {
      // Each parameter replaces the first remaining '@': "@ to @" with "a","b" becomes "[a] to
      // [b]"; surplus parameters are dropped.
      p = strReturn.IndexOf('@');
      if (p >= 0)
        strReturn = strReturn.Substring(0, p) + "[" + paras[i] + "]" +
          strReturn.Substring(p + 1);
    }
    return strReturn;
  }

}
