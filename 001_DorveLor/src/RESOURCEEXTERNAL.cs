/*
 * Looks up localized strings in the assembly's embedded resources for the current UI culture and
 * caches each string it finds. A missing entry falls back to a supplied default or to an
 * "Undefined Resource" text. The ErrMsg helpers load a message by number and replace each '@' in
 * it, left to right, with the given parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Globalization;

/*--------------------------------------------------------------------------------------
    资源加载的集中处理工具
 *---------------------------------------------------------------------------------------*/

    static class ResourceExternal
    {
		/// <summary>
		/// The base name is the assembly's simple name with _x64 or _x86 removed, plus
		/// .Resources.res, so e.g. Foo_x64 and Foo both read Foo.Resources.res.
		/// </summary>
		private static ResourceManager rm = new ResourceManager(Assembly.GetExecutingAssembly().FullName.Split(',')[0].Replace("_x64", "").Replace("_x86", "")+".Resources.res", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Cache keyed by the culture name followed by the resource ID, e.g. "en-US" plus "R1001"
        /// gives "en-USR1001"; only strings that were found are stored.
        /// </summary>
        private static Dictionary<string, string> msgDic = new Dictionary<string, string>();

      /*--------------------------------------------------------------------------
          加载指定资源内容,资源ID可省略R,缺资源内容则使用默认值
      *-------------------------------------------------------------------------*/
      public static string LoadResString(string msgId, string defaultText = "")
      {           
            try{
				// IDs are normalized to start with R, so "1001" and "R1001" reach the same entry.
				if (!msgId.StartsWith("R")) {
					msgId = "R" + msgId;
				}
				string msg = "";
				CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
                if (!msgDic.TryGetValue(ci.Name + msgId, out msg))
                {
                    msg = rm.GetString(msgId, ci);
                    // A missing resource returns the default, or "Undefined Resource R…" when none
                    // is given, without caching it, so the lookup is repeated on every call.
                    if (msg == null)
                    {
                        if (!string.IsNullOrEmpty(defaultText))
                        {
                            msg = defaultText;
                        }
                        else{
                            msg = "Undefined Resource " + msgId;
                        }
                        return msg;
                    }
                    msgDic.Add(ci.Name + msgId, msg);
                }

                return msg;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "Undefined Resource " + msgId;
            }
		}
		/// <summary>
		/// 加载指定资源内容
		/// </summary>
		/// <param name="msgId">资源ID</param>
		/// <param name="ci">区域性</param>
		/// <returns>资源内容，缺资源时为空串</returns>
		internal static string LoadResString(string msgId, CultureInfo ci)
		{
			// Unlike the string overload, this one skips the R prefix, the cache and defaults, and
			// returns an empty string for a missing entry.
			string resString = rm.GetString(msgId, ci);
			if (resString == null)
				return string.Empty;
			return resString;
		}


      public static string LoadResString(int msgId, string defaultText = "")
      {
          // A number such as 1001 becomes the ID "R1001".
          return LoadResString("R" + msgId.ToString(), defaultText);
      }

      /*-----------------------------------------------------------------------------
          将errCode指定的错误资源消息中的@用paras中的字符串顺序(0..N)代替，
              一个@对应一个paras中的字符串
          返回经过转换的错误显示信息串
      *----------------------------------------------------------------------------*/
      public static string ErrMsg(int errCode, params string[] paras)
      {
          return ErrMsg(LoadResString("R" + errCode.ToString()), paras);
      }


      /*-----------------------------------------------------------------------------
          将msg提供内容中的@用paras中的字符串顺序(0..N)代替，
              一个@对应一个paras中的字符串
          返回经过转换的错误显示信息串
      *----------------------------------------------------------------------------*/
      public static string ErrMsg(string msg, params string[] paras)
      {
		  String sTmp = msg;
		  int idx = 0;
          // Each parameter replaces the first '@' still left and is wrapped in brackets; e.g. "@
          // not in @" with ("a","b") gives "[a] not in [b]". Extra parameters are dropped and
          // extra '@' remain. Because each search restarts at the beginning, an '@' inside an
          // inserted parameter is replaced by the next one.
          for (int i = 0; i < paras.Length; i++)
          {
              idx = sTmp.IndexOf('@');
              if (idx >= 0)
              {
                  sTmp = sTmp.Substring(0, idx) + '[' + paras[i] + ']' + sTmp.Substring(idx + 1);
              }
          }
          return sTmp;
      }

      /*-----------------------------------------------------------------------------
          将errCode指定的错误资源消息中的@用paras中的字符串顺序(0..N)代替，
             一个@对应一个paras中的字符串
             返回经过转换的错误显示信息串
       *----------------------------------------------------------------------------*/
      public static string ErrMsg2(int errCode, params string[] paras)
      {
          // Same left-to-right '@' substitution as ErrMsg, but the parameters are inserted without
          // brackets.
          string sTmp = LoadResString("R" + errCode.ToString());
          int idx = 0;
          for (int i = 0; i < paras.Length; i++)
          {
              idx = sTmp.IndexOf('@');
              if (idx >= 0)
              {
                  sTmp = sTmp.Substring(0, idx) + paras[i] + sTmp.Substring(idx + 1);
              }
          }
          return sTmp;
      }

      public static string Name(int recourceId)
      {
          // No parameters are passed, so this returns the loaded message with any '@' left in
          // place.
          return ErrMsg(recourceId);
      }
		
    }
