namespace ESCore
{
    /// <summary>
    /// 公告
    /// </summary>
    public class ESNotice : BOItem
    {
        /// <summary>
        /// id,由数据库sequence生成
        /// </summary>
        public string Id { get; internal set; }

        /// <summary>
        /// Id as last saved; AfterSave_ copies Id into it so later saves treat the notice as
        /// existing.
        /// </summary>
        internal string Id_0= "";

        /// <summary>
        /// 标题
        /// </summary>
        public string Title = "";

        /// <summary>
        /// 内容。关联对象等信息。
        /// </summary>
        public string Content = "";

        /// <summary>
        /// 关联对象的数据库
        /// </summary>
        public string DB = "";

        /// <summary>
        /// 关联的对象编号
        /// </summary>
        public string RcId = "";

        /// <summary>
        /// 关联对象的Rt
        /// </summary>
        public string RtId = "";

        /// <summary>
        /// 应用id
        /// </summary>
        public int AppId = 0;

        /// <summary>
        /// 公告类型
        /// </summary>
        public CESEnum_NoticeType NoticeType;

        /// <summary>
        /// 有效日期数
        /// </summary>
        public int ValidDates = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ESNotice() : base()
        {
            // Starts empty until a save assigns the id.
            this.Id = "";
        }

        internal override void AfterSave_()
        {
            this.ExistsInDB = true;
            this.Id_0 = this.Id;
        }
    }



    /// <summary>
    /// 公告集合
    /// </summary>
    public class ESNoticeList : BOList<ESNotice>
    {
        public ESNoticeList() : base()
        {
        }
    }


}
