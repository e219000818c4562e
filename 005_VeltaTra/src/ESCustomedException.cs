/*
 * An application exception that can carry an integer error code alongside its message, built
 * either from plain text or from a code run through ResourceExternal.ErrMsg.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// 异常: 异常ESUT错误
/// </summary>
[Serializable()]
public class ESCustomedException : System.ApplicationException
{
	/// <summary>
	/// Set only by the two constructors that take a code; the others leave it at 0.
	/// </summary>
	public int errNumber;
	public ESCustomedException() : base() { }
	public ESCustomedException(string message) : base(message) { }
	/// <summary>
	/// paras fill the message that ResourceExternal.ErrMsg builds for errCode.
	/// </summary>
	public ESCustomedException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { errNumber = errCode; }
	public ESCustomedException(string message, System.Exception inner) : base(message, inner) { }
	protected ESCustomedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	public ESCustomedException(string message, int errCode) : base(message) { errNumber = errCode; }
}
