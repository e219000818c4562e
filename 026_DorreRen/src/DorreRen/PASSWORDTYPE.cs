/// <summary>CESTypeConnState.pwdPlain: 1 when pwd holds the plain password (as DBHelper.GetConnOnServer sets it
/// after decrypting server.ini's), 0 while it is still encrypted.</summary>
public enum PASSWORDTYPE
{
    ptPasswordPlain = 1
}
