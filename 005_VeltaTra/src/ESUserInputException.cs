/*
 * An application exception for invalid or out-of-range user input, built from plain text or from
 * an error code.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// 异常: 因用户输入引起的错误。如输入非法，越界等。
/// </summary>
[Serializable()]
public class ESUserInputException : System.ApplicationException
{
	public ESUserInputException() : base() { }
	public ESUserInputException(string message) : base(message) { }
	/// <summary>
	/// The message comes from ResourceExternal.ErrMsg for errCode; paras fill it in.
	/// </summary>
	public ESUserInputException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { }
	public ESUserInputException(string message, System.Exception inner) : base(message, inner) { }
	protected ESUserInputException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
