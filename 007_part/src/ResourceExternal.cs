/*
 * Loads localized strings from the embedded resource set ESSm20.Resources.res and formats messages
 * from them. Numeric ids become resource names by prefixing "R", for example 53145 becomes
 * "R53145". Lookup uses the current thread culture, with zh-CN mapped to zh-Hans. A missing name
 * gives the default text or "Undefined Resource" plus the name, and exceptions turn into text
 * instead of being thrown. ErrMsg fills @ placeholders with bracketed parameters, ErrMsg2 without
 * brackets.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;
using CLDBCommon;
using ESSm20;

public static class ResourceExternal
{
   public static string LoadResString(int msgId, string defaultText = "")
   {
      return LoadResString("R"+msgId.ToString(), defaultText);
   }
   public static string LoadResString(string msgId, string defaultText = "")
   {
      try
      {
         var _culture = System.Threading.Thread.CurrentThread.CurrentCulture;
         // Case-insensitive comparison, so "zh-CN" also matches.
         if (string.Compare(_culture.ToString(), "zh-cn", true) == 0) _culture = new CultureInfo("zh-hans");
         string _text = "";
         _text = rm.GetString(msgId, _culture);
         // ResourceManager.GetString gives null when the name is not found for the culture or its
         // fallbacks.
         if (_text == null)
         {
            if (!string.IsNullOrEmpty(defaultText))
            {
               _text = defaultText;
            }
            else
            {
               _text = "Undefined Resource " + msgId;
            }
         }
         return _text;
      }
      catch (Exception ex)
      {
         // Failures never propagate; the exception message is appended to the returned text.
         return "Undefined Resource " + msgId +"," + ex.Message;
      }
   }

   public static string LoadResString(int msgId)
   {
      return LoadResString("R"+msgId.ToString());
   }
   
   /// <summary>
   /// Created once for the type and shared by every lookup.
   /// </summary>
   private static ResourceManager rm = new ResourceManager("ESSm20.Resources.res", Assembly.GetExecutingAssembly());


   /// <summary>
   /// 加载资源并格式化消息
   /// </summary>
   /// <param name="errCode">错误码</param>
   /// <param name="paras">参数列表（替换消息中的@占位符）</param>
   /// <returns></returns>
   public static string ErrMsg(int errCode, params string[] paras)
   {
      return ErrMsg(LoadResString("R" + errCode.ToString()!), paras);
   }
   /// <summary>
   /// Example: "Field @ too long @" with "A", "5" gives "Field [A] too long [5]". Extra parameters
   /// are ignored and extra @ signs stay. Each search starts from the front, so an @ inside an
   /// inserted parameter becomes the next placeholder.
   /// </summary>
   public static string ErrMsg(string msg, params string[] paras)
   {
      string _msg = msg;
      int _i = 0;
      for (int _j = 0; _j < paras.Length; _j++)
      {
         _i = _msg.IndexOf('@');
         if (_i >= 0) _msg = _msg.Substring(0, _i) + "[" + paras[_j] + "]" + _msg.Substring(_i + 1);
      }
      return _msg;
   }
   /// <summary>
   /// Example: "Hi @" with "Bob" gives "Hi Bob".
   /// </summary>
   public static string ErrMsg2(int errCode, params string[] paras)
   {
      string _msg = LoadResString("R" + errCode.ToString()!);
      int _i = 0;
      for (int _j = 0; _j < paras.Length; _j++)
      {
         _i = _msg.IndexOf('@');
         if (_i >= 0) _msg = _msg.Substring(0, _i) + paras[_j] + _msg.Substring(_i + 1);
      }
      return _msg;
   }

   /// <summary>
   /// Passes no parameters, so the loaded text or its fallback comes back unchanged.
   /// </summary>
   public static string Name(int recourceId)
   {
      return ErrMsg(recourceId);
   }

}
