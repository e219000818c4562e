/*
 * Installation helpers: the machine name, and a password rule check whose messages come from
 * ResourceExternal. GetWindowsPwdLength, CheckDBExists_ and PreInstallSQLExpress return fixed
 * values whatever they are given.
 */
using System;
using System.Text;

using CLDBCommon;

public class modInstallPub
{
	public static string ComputerName()
	{
		return Environment.MachineName;

	}

	public static long GetWindowsPwdLength()
	{
        return 0;
	}

    public static bool VerifyComplexPwd(string pwd, long len,ref string errMsg)
    {
        if (pwd.Length < len)
        {
            errMsg = ResourceExternal.LoadResString(41207, "密码长度不符合要求");
            return false;
        }

        if (pwd.IndexOf("|") > -1)
        {
            errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString(41208, "密码不能包括 @"), "|");
            return false;
        }

        string s;
        long n1 = 0, n2 = 0, n3 = 0, n4 = 0;
        // Each character falls into one class: digit, A–Z, a–z, or other printable code 33–136.
        // Anything else, such as a space, is rejected with that character named in the message.
        for (int i = 0; i < pwd.Length; i++)
        {
            s = pwd.Substring(i, 1);
            if (Pubfunc.IsNumeric(s))
            {
                n1 = 1;
            }
            else if (Str2ACSII(s) >= 65 && Str2ACSII(s) <= 90)//A-Z
            {
                n2 = 1;
            }
            else if (Str2ACSII(s) >= 97 && Str2ACSII(s) <= 122)//a-z
            {
                n3 = 1;
            }
            else if (Str2ACSII(s) >= 33 && Str2ACSII(s) <= 136)//other
            {
                n4 = 1;
            }
            else
            {
                errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString(41208, "密码不能包括 @"), s);
                return false;
            }
        }
        // The sum exceeds 3 only when all four classes occur. For example, "Abc1234!" passes, but
        // "Abc12345" fails because it has no character from the other class.
        if (n1 + n2 + n3 + n4 > 3)
        {
        }
        else
        {
            errMsg = ResourceExternal.LoadResString(41210, "密码需要满足所有条件");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Encoding.ASCII turns a non-ASCII character into '?' (code 63), so such characters count as
    /// other.
    /// </summary>
    private static int Str2ACSII(string s)
    {
        byte[] b = new byte[1];
        b = System.Text.Encoding.ASCII.GetBytes(s);
        return (int)b[0];
    }

    public static bool CheckDBExists_(CLDBCommon.DBMSTypes dBMSType)
    {
        return false;
    }

    public static bool PreInstallSQLExpress(string pwd)
    {
        return true;
    }
}
