/*
 * Defines four serializable ApplicationException types that keep programming, user-input, custom
 * and database errors apart, so callers can catch each kind separately. Each type offers the usual
 * constructors plus one taking an error code and parameters, whose message comes from
 * ResourceExternal.ErrMsg. The protected SerializationInfo constructors let instances be rebuilt
 * when deserialized.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[Serializable]
public class ESProgException : ApplicationException
{
    #region "Constructors"
    public ESProgException() { }

    public ESProgException(string message) : base(message) { }
    /// <summary>
    /// The code only selects the message text; this type does not store the code.
    /// </summary>
    public ESProgException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { }

    public ESProgException(string message, Exception inner) : base(message, inner) { }

    protected ESProgException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    #endregion
}

[Serializable]
public class ESUserInputException : ApplicationException
{
    #region "Constructors"
    public ESUserInputException() { }

    public ESUserInputException(string message) : base(message) { }
    public ESUserInputException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)) { }
    public ESUserInputException(string message, Exception inner) : base(message, inner) { }

    protected ESUserInputException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    #endregion
}

[Serializable]
public class ESCustomedException : ApplicationException
{
    /// <summary>
    /// Set by the two constructors that take an error code; the other constructors leave it at 0.
    /// </summary>
    public Int32 errNumber = 0;
    #region "Constructors"
    public ESCustomedException() { }

    public ESCustomedException(string message) : base(message) { }
    public ESCustomedException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)){
        this.errNumber = errCode;
    }
    public ESCustomedException(string message, Exception inner) : base(message, inner) { }

    protected ESCustomedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    #endregion

    /// <summary>
    /// Takes the message as given, unlike the (int, params) constructor that looks it up, and still
    /// records the code.
    /// </summary>
    public ESCustomedException(string message, int errCode) : base(message)
    {
        this.errNumber = errCode;
    }

}

[Serializable]
public class ESDBException : ApplicationException
{
    #region "Constructors"
    /// <summary>
    /// A public field that none of these constructors assigns, so it stays 0 unless a caller sets
    /// it.
    /// </summary>
    public Int32 ErrNumber = 0;
    public ESDBException() { }

    public ESDBException(string message) : base(message) { }
    public ESDBException(int errCode, params string[] paras) : base(ResourceExternal.ErrMsg(errCode, paras)){ }
    public ESDBException(string message, Exception inner) : base(message, inner) { }

    protected ESDBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    #endregion
}
