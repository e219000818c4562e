namespace Aldetra.EasyShare.PublicFunctions
{
    /// <summary>
    /// 学习系统枚举
    /// </summary>
    public enum LrnOperationRecTargetType
    {
        /// <summary>
        /// 课程
        /// </summary>
        课程 = 1,
        /// <summary>
        /// 课程下某一单元或：课件、视频、测验、创建者，
        /// </summary>
        课程对象 = 3,
        /// <summary>
        /// 作业计划任务下某操作项
        /// </summary>
        作业项 = 4,
    }

    /// <summary>
    /// 对象操作
    /// </summary>
    public enum LrnOperMethod
    {
        /// <summary>
        /// 提交
        /// </summary>
        提交 = 1,
        /// <summary>
        /// 删除
        /// </summary>
        删除 = 3,
        /// <summary>
        /// 重命名
        /// </summary>
        重命名 = 4,
        /// <summary>
        /// 创建计划任务
        /// </summary>
        添加计划任务 = 6,
        /// <summary>
        /// 移动计划任务
        /// </summary>
        移动计划任务 = 7,
        /// <summary>
        /// 删除计划任务
        /// </summary>
        删除计划任务 = 8,
        /// <summary>
        /// 设置时间，标准时间、修正时间
        /// </summary>
        设置时间 = 9,
        /// <summary>
        /// 修改名称
        /// </summary>
        修改名称 = 10,
        /// <summary>
        /// 修改内容、文件
        /// </summary>
        修改内容 = 11,
        /// <summary>
        /// 设置角色
        /// </summary>
        设置角色 = 12,
        /// <summary>
        /// 修改描述
        /// </summary>
        修改描述 = 13,
        /// <summary>
        /// 修改状态
        /// </summary>
        修改状态 = 14,
        /// <summary>
        /// 修改链接
        /// </summary>
        修改链接 = 15,
    }
}
