/*
 * An application exception for database-layer failures, built from plain text or from an error
 * code.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// 异常: 异常ESDB错误
/// </summary>
[Serializable()]
public class ESDBException : System.ApplicationException
{
	public int ErrNumber;

	public ESDBException() : base() { }
	public ESDBException(string message) : base(message) { }
	/// <summary>
	/// The message text comes from ResourceExternal.ErrMsg, with paras filled in for errCode.
	/// </summary>
	public ESDBException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { }
	public ESDBException(string message, System.Exception inner) : base(message, inner) { }
	protected ESDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
