using System;

/// <summary>
/// The text of an error code, given on
/// the enum member. Text() gives that text with {0}.. filled, or the resource text of the code's
/// number where the member has none.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class ErrMsgAttribute : Attribute
{
    public string Msg { get; }

    public ErrMsgAttribute(string msg)
    {
        Msg = msg;
    }

    public static string Text(Enum code, params string[] paras)
    {
        var f = code.GetType().GetField(code.ToString());
        var a = f == null ? null : (ErrMsgAttribute)Attribute.GetCustomAttribute(f, typeof(ErrMsgAttribute));
        if (a == null)
            return ResourceExternal.ErrMsg(Convert.ToInt32(code), paras);
        return string.Format(a.Msg, paras);
    }
}
