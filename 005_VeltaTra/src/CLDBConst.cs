// The column width of short naming columns, as the
// schema scripts have it (ES_User.imId varchar(50), WxAccount 2x, ImSignature 4x).
namespace CLDBCommon
{
    public static class CLDBConst
    {
        public const int CNamingNameColWidth = 50;
    }
}
