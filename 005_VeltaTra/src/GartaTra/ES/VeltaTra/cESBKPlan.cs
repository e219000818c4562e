/*
 * Holds one backup task as a business object: the save path, NFS and cleanup options, schedule,
 * selected applications, last run time and whether it is enabled.
 */
using System;
namespace GartaTra.ES.VeltaTra
{
    public class cESBKPlan: BOItem
    {
        public int TaskId = 0;///< 备份任务ID
        internal int TaskId_0 = 0;
        public string TaskName = "";///< 备份任务名称
        public string Path = "";///< 保存备份文件路径
        public bool BkNFSFile = false;///< 是否备份NFS文件
        public bool DelOld = false;///< 是否删除超期的备份文件
        public int DelNum = 0;///< 删除超期的备份文件. 天数/月数
        public int DelUnit = 0;///< 删除超期的备份文件 : 0-不删除; 1-天数; 2-月数;

        public ESSchedule Schedule = new ESSchedule();///< 计划时间
        public string FilePath = "";///< 文件在nfs文件服务器保存的路径
        public string AppIds = "";
        public string DbNames = "";
        public DateTime LastTime = new DateTime(1900, 1, 1);///< 最后备份时间
        public bool Enable = true;///< 计划是否有效

        /// <summary>
        /// After a save, TaskId_0 records the saved TaskId and the item is marked as existing in
        /// the database.
        /// </summary>
        internal override void AfterSave_()
        {
            TaskId_0 = TaskId;
            ExistsInDB = true;

            return;
        }

        public cESBKPlan()
            : base()
        {
        }
    }

}
