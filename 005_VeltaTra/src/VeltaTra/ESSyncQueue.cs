using System;
using System.Collections.Generic;
using CLDBCommon;

namespace VeltaTra
{
    #region Queue

    /// <summary>
    /// One entry in the synchronization queue. It records which data or flow step, identified by
    /// RtId, RcId and WiId, should be carried out on which database.
    /// </summary>
    public class ESSyncQueue : BOItem
    {
        public ESSyncQueue()
        {
        }
        /// <summary>
        /// 队列编号
        /// </summary>
        public int QueueId { get; set; }

        public int SubServerId { get; set; }
        /// <summary>
        /// 任务类型
        /// </summary>
        public CESEnum_SyncQueueType Type { get; set; }
        /// <summary>
        /// 操作类型
        /// </summary>
        public CESEnum_SyncQueueOp Op { get; set; }
        /// <summary>
        /// 从队列，当前操作的数据库
        /// </summary>
        public string DB { get; set; }
        /// <summary>
        /// 表示工作id（任务id）
        /// </summary>
        public string RtId { get; set; }
        /// <summary>
        /// 表示数据id
        /// </summary>
        public string RcId { get; set; }
        /// <summary>
        /// 同步流程时才有此值
        /// </summary>
        public string WiId { get; set; }
        /// <summary>
        /// 同步流程时才有此值
        /// </summary>
        public int WftId { get; set; }
        /// <summary>
        /// 回退信息
        /// </summary>
        public string BackData { get; set; }
        /// <summary>
        /// 如果是当前节点判断，此字段存放下一步流程模板
        /// </summary>
        public string NextWfts { get; set; }
        /// <summary>
        /// 是否撤销下一步任务
        /// </summary>
        public bool UndoNext { get; set; }
        /// <summary>
        /// 添加此任务的库名
        /// </summary>
        public string CreateBySubServerNo { get; set; }

        /// <summary>
        /// After a save, the entry counts as already stored, so the next save updates it instead of
        /// adding it.
        /// </summary>
        internal override void AfterSave_()
        {
            ExistsInDB = true;
        }
    }
    public class ESSyncQueues : BOList<ESSyncQueue>
    {
        public ESSyncQueues()
        { 
         
        }
    }

    #endregion
}
