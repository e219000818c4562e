/*
 * Defines the data object for an auto-fill plan and its list type. Id_0 and ExistsInDB together
 * tell the repository's Save whether to insert or update.
 */
using System;
using ESBasic;

using CLDBCommon;
namespace ESCore
{
    //定义一个BO类，一般会放到NameSpace中，这里为了方便，直接放在这里。

    /// <summary>
    /// ESAFPlan的数据对象
    /// </summary>
    public class ESAFPlan : BOItem
    {
        #region 属性定义	

        public int Id ;	//Plan的Id，对应于任务的任务id

        /// <summary>
        /// Holds the id as loaded or last saved. A value of 0 together with ExistsInDB false marks
        /// a plan not yet inserted.
        /// </summary>
        internal int Id_0	;//
        public string Name="";	//任务名称
        public int UserId		;//运行时的用户（跳过权限验证）
        public int CreatorId		;//创建人ID
        public int Type	;//任务类型为3（自动取数）
        public ESSchedule Schedule =new ESSchedule();
        public string RtIds="";	
        public string RtNames = "";
        public string UserName = "";
        public string CreatorName = "";
        public bool Enable = true;
        public bool ValidNotNull = false;	//是否有效非空

        public string UserIds = "";//取数后需设置权限的用户，用英文逗号隔开
        public int FillType = 2;//取数类型：2-独占，3-共用
        public bool TempSave = false;//是否退回

        #endregion

        public ESAFPlan()
        {
        }

        #region 重载定义
        /// <summary>
        /// Runs after a successful insert so Id_0 matches Id and the next Save updates instead of
        /// inserting.
        /// </summary>
        internal override void AfterSave_()
        {
            Id_0 = Id;
            this.ExistsInDB = true;
        } // 
   
        #endregion
    }

    /// <summary>
    /// ESAFPlans 的摘要说明
    /// </summary>
    public partial class ESAFPlans : BOList<ESAFPlan >
    {
        public ESAFPlans()
        {
        }
    }

}
