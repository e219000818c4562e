using CLDBCommon;
using System.Text;

/// <summary>
/// Error state holder: ErrNumber 0 means no error, and any other value is an error.
/// </summary>
public class CESError
{
	private string m_sErrDesc = "";
	private int m_iErrNumber = 0;
	private string m_sSource = "";
	private CESEnum_ErrType m_iErrType;
	private string m_sErrLocation;
	private string m_sErrMethodName;

	#region 公开属性方法

	/// <summary>
	/// 是否需要重新登录。
	/// </summary>
	public bool NeedRelogin { get; set; }

	/// <summary>
	/// get 错误代码，=0表示无异常
	/// </summary>
	public int ErrNumber
	{
		get
		{
			return m_iErrNumber;
		}
	}

	/// <summary>
	/// 错误描述
	/// </summary>
	public string ErrDescription
	{
		get
		{
			return m_sErrDesc;
		}
	}

	/// <summary>
	/// 错误来源
	/// </summary>
	public string ErrSource
	{
		get
		{
			return m_sSource;
		}
	}

	/// <summary>
	/// 错误类型
	/// </summary>
	public CESEnum_ErrType ErrType
	{
		get
		{
			return m_iErrType;
		}
	}

	/// <summary>
	/// 发生错误的行或函数
	/// </summary>
	public string ErrLocation
	{
		get
		{
			return m_sErrLocation;
		}
	}

	/// <summary>
	/// 发生错误的方法名称
	/// </summary>
	public string ErrMethodName
	{
		get
		{
			return m_sErrMethodName;
		}
	}

	/// <summary>
	/// 当前错误对象的错误描述串，形如“Error from [来源]:描述(5)”
	/// </summary>
	/// <returns>描述信息</returns>
	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("Error ");
		// With no source set, the result looks like "Error :desc(-1)".
		if (m_sSource != "")
		{
			sb.Append("from [");
			sb.Append(m_sSource);
			sb.Append("]");
		}
		sb.Append(":");
		sb.Append(m_sErrDesc);
		sb.Append("(");
		sb.Append(m_iErrNumber.ToString());
		sb.Append(")");
		return sb.ToString();
	}

	/// <summary>
	/// 错误对象是否无异常
	/// </summary>
	/// <returns>无异常为“真”</returns>
	public bool IsOk()
	{
		return m_iErrNumber == 0;
	}

	/// <summary>
	/// 错误对象是否有异常
	/// </summary>
	/// <returns>有异常为“真”</returns>
	public bool HasError()
	{
		return m_iErrNumber != 0;
	}

	#endregion

	/// <summary>
	/// 将对象重置
	/// </summary>
	public void Reset()
	{
		m_sErrDesc = "";
		m_iErrNumber = 0;
		m_sSource = "";
		m_iErrType = CESEnum_ErrType.Customed;
		m_sErrLocation = "";
		m_sErrMethodName = "";
	}

	/// <summary>
	/// 设置错误对象
	/// </summary>
	/// <param name="errCode">错误代码</param>
	/// <param name="errMsg">错误描述</param>
	/// <param name="source">错误来源</param>
	/// <param name="errType">错误类型</param>
	public void SetError(int errCode, string errMsg, string source = "", CESEnum_ErrType errType = CESEnum_ErrType.Customed)
	{
		m_iErrNumber = errCode;
		m_sErrDesc = errMsg;
		// An empty or null source leaves the previous source in place rather than clearing it.
		if (!string.IsNullOrEmpty(source))
		{
			m_sSource = source;
		}
		m_iErrType = errType;
	}

	/// <summary>
	/// 设置错误对象
	/// </summary>
	/// <param name="errMsg">错误描述</param>
	/// <param name="errType">错误类型</param>
	public void SetError(string errMsg, CESEnum_ErrType errType = CESEnum_ErrType.Customed)
	{
		// This overload always uses -1 as the code and keeps the earlier source, location and
		// method name.
		m_iErrNumber = -1;
		m_sErrDesc = errMsg;
		m_iErrType = errType;
	}

	/// <summary>
	/// 设置错误对象
	/// </summary>
	/// <param name="ex">异常对象</param>
	/// <param name="errCode">错误代码</param>
	/// <param name="errType">错误类型</param>
	public void SetError(System.Exception ex, int errCode = -1, CESEnum_ErrType errType = CESEnum_ErrType.Undefined)
	{
		// Unlike the overloads above, this one always overwrites the source, even with null.
		m_sErrDesc = ex.Message;
		m_sSource = ex.Source;
		m_sErrLocation = ex.StackTrace;
		m_sErrMethodName = ex.TargetSite == null ? "" : ex.TargetSite.Name;
		m_iErrNumber = errCode;
		m_iErrType = errType;
	}

	/// <summary>
	/// 设置错误对象
	/// </summary>
	/// <param name="err">异常对象</param>
	public void SetError(CESError err)
	{
		m_sErrDesc = err.ErrDescription;
		m_iErrNumber = err.ErrNumber;
		m_sSource = err.ErrSource;
		m_iErrType = err.ErrType;
		m_sErrLocation = err.ErrLocation;
		m_sErrMethodName = err.ErrMethodName;
	}

	/// <summary>
	/// 将某errMsg中顺序出现的'@'替换成pars中的相应对象
	/// </summary>
	/// <param name="errMsg">带'@'的字符串</param>
	/// <param name="pars">替换的参数</param>
	/// <returns>替换后的字符串</returns>
	public string GetErrMsg(string errMsg, params string[] pars)
	{
		int i, j;
		string s = errMsg;

		// Each '@' is replaced once, left to right. Extra pars are ignored and extra '@' stay. For
		// example, "a@b@" with ("1") gives "a1b@".
		for (i = 0; i <= pars.Length - 1; i++)
		{
			// The search restarts from the start of the string, so an '@' inside an inserted par
			// is taken by the next par.
			j = s.IndexOf('@');
			if (j < 0)
			{
				break;
			}
			s = s.Substring(0, j) + pars[i] + s.Substring(j + 1);
		}

		return s;
	}

	/// <summary>
	/// 向errDesc中添加错误信息
	/// </summary>
	/// <param name="errMsg">附加的错误信息</param>
	public void AppendErrMsg(string errMsg)
	{
		m_sErrDesc += errMsg;
	}
}
