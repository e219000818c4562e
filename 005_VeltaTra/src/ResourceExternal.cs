using System;
/// <summary>
/// Looks up localized messages by ID, caching each hit per UI culture name plus ID.
/// </summary>
public static class ResourceExternal
{
	/// <summary>
	/// The base name drops any "_x64" or "_x86" in the assembly name, so each build looks in the
	/// same ".Resources.res" table.
	/// </summary>
	static System.Resources.ResourceManager rm = new System.Resources.ResourceManager(System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',')[0].Replace("_x64","").Replace("_x86","") + ".Resources.res", System.Reflection.Assembly.GetExecutingAssembly());
	static System.Collections.Generic.Dictionary<string,string> msgDic = new System.Collections.Generic.Dictionary<string, string>();
	/// <summary>
	/// 传入资源ID读取资源信息。可以传入编译后的msgId或原始Id
	/// </summary>
	/// <param name="msgId"></param>
	/// <param name="defaultText">如果没有定义资源信息返回的默认值</param>
	/// <returns>资源信息</returns>
	public static string LoadResString(string msgId,string defaultText="")
	{
		try
		{
			// Both "123" and "R123" resolve to key "R123"; a null msgId throws here and lands in
			// the catch.
			if (!msgId.StartsWith("R")) msgId = "R" + msgId;
			string s="";
			System.Globalization.CultureInfo ci= System.Threading.Thread.CurrentThread.CurrentUICulture;
			// The cache key is the culture name plus the ID; a fallback text is never cached, so a
			// missing ID is looked up again each call.
			bool found;
			lock (msgDic) found = msgDic.TryGetValue(ci.Name+msgId,out s);
			if(!found)
			{
				s= rm.GetString(msgId,ci );
				if (s == null)
				{
					if (!String.IsNullOrEmpty(defaultText)) s = defaultText;
					else s = "Undefined Resource " + msgId;
					return s;
				}
				// Threads that miss at once store the same text under the lock.
				lock (msgDic) msgDic[ci.Name + msgId] = s;
			}
			return s;
		}
		catch (Exception ex)
		{
			// With no resource table at all the manager throws instead of returning null; the
			// fallback text then shows as it does for an undefined id.
			System.Console.WriteLine(ex.ToString());
			return !String.IsNullOrEmpty(defaultText) ? defaultText : "Undefined Resource " + msgId;
		}
	}

	/// <summary>
	/// Unlike the public overload, this one adds no "R" prefix, skips the cache, and gives an empty
	/// string when the ID is not defined.
	/// </summary>
	internal static string LoadResString(string msgId, System.Globalization.CultureInfo ci)
	{
		string result= rm.GetString(msgId, ci);
		if (result == null) return string.Empty;
		return result;
	}
	/// <summary>
	/// 传入资源ID读取资源信息。
	/// </summary>
	/// <param name="msgId">ResourceEx.Designer.cs里定义的msgId</param>
	/// <param name="defaultText">如果没有定义资源信息返回的默认值</param>
	/// <returns>资源信息</returns>
	public static string LoadResString(int msgId, string defaultText = "")
	{
		return LoadResString("R"+msgId.ToString(), defaultText);
	}
	/// <summary>
	/// 传入资源ID和参数读取资源信息,并把参数填入资源信息的'@'符号里
	/// </summary>
	/// <param name="errCode">ResourceEx.Designer.cs里定义的msgId</param>
	/// <param name="paras">参数</param>
	/// <returns></returns>
	public static string ErrMsg(int errCode, params string[] paras)
	{
		return ErrMsg(LoadResString("R" + errCode.ToString()),paras);
	}
	// An error code given as an enum member (its ErrMsg text, else its number's resource).
	public static string ErrMsg(Enum code, params string[] paras)
	{
		return ErrMsgAttribute.Text(code, paras);
	}
	/// <summary>
	/// 把参数填入资源信息的'@'符号里
	/// </summary>
	/// <param name="msg">资源信息</param>
	/// <param name="paras">参数</param>
	/// <returns>已填充参数的资源信息</returns>
	public static string ErrMsg(string msg, params string[] paras)
	{
		string result = msg;
		int p = 0;
		for (int i = 0; i < paras.Length; i++)
		{
			p = result.IndexOf('@');
			if (p >= 0)
			{
				result = result.Substring(0, p) + "[" + paras[i] + "]" + result.Substring(p + 1);
			}
		}
		return result;
	}
	/// <summary>
	/// 传入资源ID读取资源信息。
	/// </summary>
	/// <param name="errCode">ResourceEx.Designer.cs里定义的msgId</param>
	/// <param name="paras">参数</param>
	/// <returns></returns>
	public static string ErrMsg2(int errCode, params string[] paras)
	{
		string result = LoadResString("R" + errCode.ToString());
		int p = 0;
		for (int i = 0; i < paras.Length; i++)
		{
			p = result.IndexOf('@');
			if (p >= 0)
			{
				result = result.Substring(0, p) + paras[i] + result.Substring(p + 1);
			}
		}
		return result;
	}
	/// <summary>
	/// Takes no parameters, so any '@' in the message is left as is.
	/// </summary>
	public static string Name(int recourceId)
	{
		return ErrMsg(recourceId);
	}
}
