using CLDBCommon;

namespace ESPub
{
    /// <summary>
    /// Lark App
    /// </summary>
    public class FsApp_
    {
        /// <summary>
        /// Id of FsApp
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Not an alternate key; GetOneByAppId returns only the first matching row.
        /// </summary>
        public int AppId { get; set; }
        /// <summary>
        /// database name
        /// </summary>
        public string Db { get; set; }
        /// <summary>
        /// Lark Id
        /// </summary>
        public string FsAppId { get; set; }
        /// <summary>
        /// Lark name
        /// </summary>
        public string FsAppName { get; set; }
        /// <summary>
        /// Lark Secret
        /// </summary>
        public string FsAppSecret { get; set; }
        /// <summary>
        /// url
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 是否扫码登录
        /// </summary>
        public bool ScanLogin { get; set; }
        /// <summary>
        /// if current object exist
        /// </summary>
        public bool Existing
        {
            get
            {
                // An Id of 0 marks an unsaved object, which Save2DB inserts instead of updating.
                return Id != 0;
            }
        }
        /// <summary>
        /// Key value as loaded or last inserted; the repository uses it as the original key when
        /// updating.
        /// </summary>
        int m_iId0 = 0;
        /// <summary>
        /// original key value
        /// </summary>
        public int Id0
        {
            get
            {
                return m_iId0;
            }
        }
        /// <summary>
        /// Set key value
        /// </summary>
        /// <param name="id"></param>
        public void SetKeyValue(int id)
        {
            m_iId0 = id;
        }
        private string m_sText = "";
        /// <summary>
        /// text
        /// </summary>
        public string Text
        {
            get
            {
                return m_sText;
            }
        }
        /// <summary>
        /// 设置文本
        /// </summary>
        /// <param name="s">FsApp对象转换得到的文本</param>
        public void SetText(string s)
        {
            m_sText = s;
        }
    }
}
