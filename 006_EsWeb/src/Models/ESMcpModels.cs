/*
 * Carries the claims of a signed user token as plain public fields, and converts its issued-at and
 * expiry values between Unix seconds and DateTime.
 */
namespace EsWeb.Models
{
    /// <summary>
    /// [用户信息] McpJwtUser
    /// </summary>
    public class McpJwtUser
    {
        public string iss;
        public string aud;
        public string sub;
        public int es_uid;
        public string es_db;
        public string scope;
        public long iat;
        public long exp;
        public string jti;
        public string dotnetSesId;
        public string es_name;
        public string[] es_roles;
        public string client_id;
        public string client_name;
    }

    /// <summary>JWT times (iat, exp): Unix seconds.</summary>
    public static class McpTime
    {
        public static long ToUnixTime(System.DateTime t)
        {
            return new System.DateTimeOffset(t).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns local time, so a Utc or Local DateTime passed through ToUnixTime comes back as
        /// the same instant shown as local wall-clock time.
        /// </summary>
        public static System.DateTime FromUnixTime(long seconds)
        {
            return System.DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }
    }
}
namespace EsWeb.Models
{
    public class MDM
    {
    }

}
