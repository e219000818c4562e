namespace CLDBCommon
{
    // Written from its callers (ESUserRepo's column widths): the width of name-like columns, which
    // the schema gives as varchar(50) (ES_User.UserLogin, ImId, OTelephone).
    public static class CLDBConst
    {
        public const int CNamingNameColWidth = 50;
    }
}
