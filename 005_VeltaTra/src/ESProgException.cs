/*
 * An application exception for errors caused by program design, built from plain text or from an
 * error code.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// 异常: 因程序设计问题导致的错误
/// </summary>
[Serializable()]
public class ESProgException : System.ApplicationException
{
	public ESProgException() : base() { }
	public ESProgException(string message) : base(message) { }
	/// <summary>
	/// The message comes from ResourceExternal.ErrMsg for errCode; the code itself is not stored.
	/// </summary>
	public ESProgException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { }
	public ESProgException(string message, System.Exception inner) : base(message, inner) { }
	protected ESProgException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
