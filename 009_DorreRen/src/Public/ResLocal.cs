namespace DorreRen.Public
{
    /// <summary>
    /// Resource ids of the SMS and messaging settings windows (the number is the id that
    /// ResourceControl.LoadResString looks up).
    /// </summary>
    public static class ResLocal
    {
        public const int idMsgI41322 = 41322;
        public const int idMsgI41326 = 41326;
        public const int idMsgI41327 = 41327;
        public const int idMsgI41328 = 41328;
        public const int idMsgI41329 = 41329;
        public const int idMsgI41330 = 41330;
        public const int idMsgI41332 = 41332;
        public const int idMsgI41334 = 41334;
        public const int idMsgI41335 = 41335;
        public const int idMsgI41336 = 41336;
        public const int idMsgI41338 = 41338;
        public const int idMsgI41348 = 41348;
        public const int idMsgI41349 = 41349;
        public const int idMsgI41362 = 41362;
        public const int idMsgI41363 = 41363;
        public const int idMsgI41364 = 41364;
        public const int idMsgI41365 = 41365;
        public const int idMsgI41366 = 41366;
        public const int idMsgI41367 = 41367;
    }
}
