
namespace VeltaTra
{
    /// <summary>
    /// 用戶類別
    /// </summary>
    public partial class ESUserRepo : BOSet
    {
        /// <summary>
        /// Private constant, so changing it affects only this class.
        /// </summary>
        private const int cstErrStart = 1100;      
        /// <summary>
        /// Home/environment settings this repository works with.
        /// </summary>
        private ESHome m_oHomeInfo; 
    }
}
