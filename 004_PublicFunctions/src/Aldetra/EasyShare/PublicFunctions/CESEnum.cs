namespace Aldetra.EasyShare.PublicFunctions
{
    /// <summary>
    /// 业务对象类型
    /// </summary>
    public enum CESEnum_BusiTypeID
    {
        /// <summary>
        /// 团队配置
        /// </summary>
        ItemType_TeamEnv = 1,
        /// <summary>
        /// 对象类型
        /// </summary>
        ItemType_MajorType = 3,
        /// <summary>
        /// 小对象类型
        /// </summary>
        ItemType_MinorType = 33,
        /// <summary>
        /// 业务对象类型
        /// </summary>
        ItemType_Businesstype = 5,
        /// <summary>
        /// 状态
        /// </summary>
        ItemType_ItemStatus = 6,
        /// <summary>
        /// 附件文挡类型
        /// </summary>
        ItemType_AttachedDocType = 7,
        /// <summary>
        /// 访问级别
        /// </summary>
        ItemType_AccessLevel = 16,
        /// <summary>
        /// 视图类型
        /// </summary>
        ItemType_ViewerType = 17,
        /// <summary>
        /// 动作类型
        /// </summary>
        ItemType_ActionType = 18,
    }

    /// <summary>
    /// 动作对象类型
    /// </summary>
    public enum CESEnum_ActionItemType
    {
        /// <summary>
        /// 文挡
        /// </summary>
        Doc = 3,
        /// <summary>
        /// 活动
        /// </summary>
        Task = 23,
    }

    /// <summary>
    /// 访问级别
    /// </summary>
    public enum CESEnum_AccessLevel
    {
        /// <summary>
        /// 个人
        /// </summary>
        Personal = 1,
        /// <summary>
        /// 团队
        /// </summary>
        Team = 3,
        /// <summary>
        /// 任务与团队关联
        /// </summary>
        TaskForTeam = 5
    }

    /// <summary>
    /// 文件传输内容类型
    /// </summary>
    public enum CESEnum_ContentType
    {
        /// <summary>
        /// 对象属性
        /// </summary>
        ItemProps = 1,
        /// <summary>
        /// 对象附件
        /// </summary>
        ItemAttchedFiles = 3,
        /// <summary>
        /// 对象索引文件，如pro多文件
        /// </summary>
        IndexFile = 5,
        /// <summary>
        /// 版本附件,消息附件,都存储在eshare_redist_att目录下，VarID中存储versionID或msg.ID
        /// </summary>
        VersionFile = 7,
        /// <summary>
        /// 发布文件访问
        /// </summary>
        PublishRes = 9,
        /// <summary>
        /// 前置编辑器控件
        /// </summary>
        OCXFiles = 17,
        /// <summary>
        /// Has the same number as EsDesktopModules in CESEnum_PathType. The content and path values
        /// are kept equal where they pair up: 17, 18, 21 and 23.
        /// </summary>
        Desktop = 18,
        /// <summary>
        /// 身份前置认证交换文件
        /// </summary>
        LocalAuthExchange = 21,
        /// <summary>
        /// 在线编辑器存储目录
        /// </summary>
        PubDrawingStoreOnline = 23
    }

    /// <summary>
    /// 文件传输路径类型
    /// </summary>
    public enum CESEnum_PathType
    {
        /// <summary>
        /// 默认下载过来编辑的文件存储目录
        /// </summary>
        DefaultDocDir = 0,
        /// <summary>
        /// 均为客户端文件存储位置
        /// </summary>
        CADHomePath = 1,
        /// <summary>
        /// Windows and Linux variants of the client path, kept distinct from CADHomePath.
        /// </summary>
        CADHomePath_Win = 3,
        CADHomePath_Lnx = 5,
        /// <summary>
        /// CAD service的warkPath
        /// </summary>
        WorkDir = 7,
        /// <summary>
        /// The temporary folder value also sets the numbering that ToleranceDir continues.
        /// </summary>
        TMPDir = 9,
        ToleranceDir = 11,
        /// <summary>
        /// Matches CESEnum_ContentType.OCXFiles, which is 17.
        /// </summary>
        OCXFilesDir=17,
        EsDesktopModules = 18,
        /// <summary>
        /// 本地认证辅助目录
        /// </summary>
        LocalAuthAssisDir = 21,
        /// <summary>
        /// 在线编辑器存储目录
        /// </summary>
        PubDrawingStoreOnline = 23,
    }

    /// <summary>
    /// 操作系统类型
    /// </summary>
    public enum CESEnum_OSType
    {
        /// <summary>
        /// OS_ALL is 99, well apart from the single-system values.
        /// </summary>
        OS_WIN=1,
        OS_LINUX=3,
        OS_ALL=99
    }

    /// <summary>
    /// im目标客户端
    /// </summary>
    public enum CESEnum_ImQTargetEnable
    {
        /// <summary>
        /// These values are single bits, 1, 2 and 4, so CheckImTargetEnable can combine them in one
        /// mask. A new target must take the next power of two.
        /// </summary>
        微信企业号=1,
        钉钉=2,
        腾讯通=4
    }
}
