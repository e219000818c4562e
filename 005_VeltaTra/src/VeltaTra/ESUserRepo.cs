
    /// <summary>
    /// 用戶類別
    /// </summary>
    public partial class ESUserRepo : BOSet
    {
        /// <summary>
        /// Private constant, so changing it affects only this class.
        /// </summary>
        private const int cstErrStart = 1100;      
    }
