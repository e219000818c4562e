using System;


namespace ZENMEFEN.ESCore
{
    /// <summary>
    /// 自动任务执行记录过滤条件
    /// </summary>
    public class CESType_FilterTaskSche
    {
        #region 自动任务执行记录过滤条件
        /// <summary>
        /// 自动任务执行记录类型
        /// </summary>
        /// <remarks></remarks>
        public CESEnum_AutoTaskType TaskType;
        /// <summary>
        /// 自动任务开始时间
        /// </summary>
        /// <remarks></remarks>
        public DateTime StartDate = DateTime.MinValue;
        /// <summary>
        /// 自动任务结束时间
        /// </summary>
        /// <remarks></remarks>
        public DateTime EndDate = DateTime.MinValue;
        /// <summary>
        /// 任务状态
        /// </summary>
        /// <remarks></remarks>
        public int State = -1;
        #endregion
    }
    /// <summary>
    /// 自动任务执行记录
    /// </summary>
    /// <remarks></remarks>
    public class ESTaskSche
    {
        #region 自动任务执行记录
        /// <summary>
        /// 自动任务ID
        /// </summary>
        /// <remarks></remarks>
        public int TaskId
        {
            // TaskId and SchNo together identify one run of one job.
            get;
            set;
        }
        /// <summary>
        /// 任务执行No
        /// </summary>
        /// <remarks></remarks>
        public int SchNo
        {
            get;
            set;
        }
        /// <summary>
        /// 自动任务名称
        /// </summary>
        /// <remarks></remarks>
        public string? AppName
        {
            get;
            set;
        }
        /// <summary>
        /// 任务名称
        /// </summary>
        /// <remarks></remarks>
        public string? TaskName
        {
            get;
            set;
        }
        /// <summary>
        /// 自动任务类型
        /// </summary>
        /// <remarks></remarks>
        public CESEnum_AutoTaskType TaskType
        {
            get;
            set;
        }
        /// <summary>
        /// 开始时间
        /// </summary>
        /// <remarks></remarks>
        public DateTime PTime
        {
            // PTime and ETime are the start and end of this run. TaskType is stored on the record
            // itself, so the log can be filtered by type without looking up the job.
            get;
            set;
        }
        /// <summary>
        /// 结束时间
        /// </summary>
        /// <remarks></remarks>
        public DateTime ETime
        {
            get;
            set;
        }
        /// <summary>
        /// 执行状态
        /// </summary>
        /// <remarks></remarks>
        public int State
        {
            get;
            set;
        }
        /// <summary>
        /// 说明
        /// </summary>
        /// <remarks></remarks>
        public string? Msg
        {
            get;
            set;
        }
        #endregion
    }
}
