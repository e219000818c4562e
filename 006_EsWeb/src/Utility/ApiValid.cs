/*
 * Strips line breaks and outer whitespace from a user-entered class name, and throws an
 * ApiException with code -1 if the result is empty or contains a comma.
 */
using System;
using CLDBCommon;

namespace EsWeb.Utility
{
    public static class ApiValid
    {
        public static string ValidClassName(this string txt,string name="")
        {
            txt = txt.Replace("\r","").Replace("\n","").Trim();
            if (string.IsNullOrWhiteSpace(txt)) throw new ApiException(-1, "不能为空");
            if(txt.IndexOf(',')>-1) throw new ApiException(-1, "不能输入 ','号");
            return txt ;
        }

    }


}
