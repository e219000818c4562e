/*
 * Reads work items from ES_WorkItems through the name ES_v_WxWorkItems and maps each result row to
 * a WorkItem with _GetBO. GetList starts from one wiId, takes that item's piId, and then loads
 * every item sharing that piId in an order that depends on the DBMS. GetPiId and GetOneByWiId look
 * up a single item by wiId, and GetDoing lists items by State and user. Failed queries copy
 * MainTable.ErrInfo through SetErr and return an empty or default result instead of throwing. The
 * one exception is the first lookup in GetList, which returns an empty list without setting an
 * error.
 */
using System;

using System.Collections.Generic;

namespace VeltaTra
{
    public class WorkItem
    { 
        public string PiId { get; set; }
        /// <summary>
        /// 当前环节的前一个环节
        /// </summary>
        public string PrevWi { get; set; }
        public string WiId { get; set; }
        public string TaskName { get; set; }
        public string WiDesc { get; set; }
        public int State { get; set; }
        /// <summary>
        /// Holds the date as the text returned by GetFldText, not as a DateTime; CreDate is filled
        /// the same way.
        /// </summary>
        public string ComDate { get; set; }
        public string ComByName { get; set; }
        public string RcId { get; set; }
        public int CreBy { get; set; }
        public string CreByName { get; set; }
        public string CreDate { get; set; }
        public int UserId { get; set; }
        public String toDoUser { get; set; }
        public int ComBy { get; set; }
        public string StateDesc { get; set; }

        public int TId { get; set; }

        /// <summary>
        /// 标记当前待办环节是否为网站新增结算申请环节
        /// </summary>
        public int WiType { get; set; }
    }
    /// <summary>
    /// 仓库-WxWorkItems
    /// </summary>
    public class WxWorkItemsRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// 不带参数的初始化方法。
        /// </summary>
        public WxWorkItemsRepository()
        {
            // Registers the layout before any connection or query.
            Init_();
        }

        /// <summary>
        /// 连接的初始化方法。
        /// </summary>
        /// <param name="st">连接对象</param>
        public WxWorkItemsRepository(CESTypeConnState st)
            : this()
        {
            // Calls the base Connect with empty strings directly, because this class does not hide
            // Connect.
            base.Connect(st, "", "");
        }


        /// <summary>
        /// 实始化。
        /// </summary>
        protected override void Init_()
        {
            // The column names registered here, with their mixed casing such as piId, prevwi and
            // tName, are the exact names that _GetBO and the filters use. ComDate and CreDate are
            // registered as dtDateTime but are read back as text.
            MainTable.SetTableName("ES_WorkItems", "ES_v_WxWorkItems", "", "", "");
            MainTable.AddField("piId", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("prevwi", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("wiId", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("tName", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("wiDesc", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("State", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("ComDate", CLDBCommon.ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("ComByName", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("RcId", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("CreBy", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("CreByName", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("CreDate", CLDBCommon.ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("UserId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("userName", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("ComBy", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("StateDesc", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            
            MainTable.AddField("TId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("WiType", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// Maps result row i, which must be below MainTable.RecordNum, into a new WorkItem.
        /// </summary>
        private WorkItem _GetBO(int i = 0)
        {
            WorkItem x = new WorkItem() 
            {
                PiId = MainTable.GetFldValue<String>("piId", i),
                PrevWi = MainTable.GetFldValue<String>("prevwi", i),
                WiId = MainTable.GetFldValue<String>("wiId", i),
                TaskName = MainTable.GetFldValue<String>("tName", i),
                WiDesc = MainTable.GetFldValue<String>("wiDesc", i),
                State = MainTable.GetFldValue<int>("State", i),
                ComDate = MainTable.GetFldText("ComDate",i),
                ComByName = MainTable.GetFldValue<String>("ComByName", i),
                RcId = MainTable.GetFldValue<String>("RcId", i),
                CreBy = MainTable.GetFldValue<int>("CreBy", i),
                CreByName = MainTable.GetFldValue<String>("CreByName", i),
                CreDate = MainTable.GetFldText("CreDate",i),
                UserId = MainTable.GetFldValue<int>("UserId", i),
                toDoUser=MainTable.GetFldValue<string>("userName",i),
                ComBy = MainTable.GetFldValue<int>("ComBy", i),
                StateDesc = MainTable.GetFldValue<String>("StateDesc", i),
                TId = MainTable.GetFldValue<int>("TId", i),
                WiType = MainTable.GetFldValue<int>("WiType", i),
            };
            
            return x;
        }

        #endregion 私有方法

        #region 公开方法

        /// <summary>
        /// Runs two queries. The first finds the item with this wiId and takes its piId; the second
        /// loads every item with that piId. For example, asking for the third item of an instance
        /// that has three items returns all three. If the first lookup returns false, the list is
        /// empty and no error is set.
        /// </summary>
        public List<WorkItem> GetList(string  wiId)
         {
            List<WorkItem> prs = new List<WorkItem>();
            WorkItem ctx = new WorkItem();
             ClearValuesAndFilter();
             MainTable.SetFilter("wiId", wiId, "=");
             if (MainTable.GetOne())
             { 
                 // Only row 0 of the first result is used.
                 string piId=_GetBO(0).PiId;
                 ClearValuesAndFilter();
                 MainTable.SetFilter("piId", piId, "=");
                 // Sorts by wiId, then by the function that SqlHelper.IsNullFunc gives for
                 // DBMSType2, applied to ComDate with getdate() as its second argument. Because
                 // wiId is a string column, it sorts as text, so "10" comes before "9".
                 string orderBy = string.Format("wiId,{0}(ComDate,getdate())",SqlHelper.IsNullFunc(DBMSType2));
                 // For DM and OpenGauss the getdate() text is replaced with now(), so
                 // "wiId,F(ComDate,getdate())" becomes "wiId,F(ComDate,now())". Every other DBMS
                 // type keeps getdate().
                 if (DBMSType2 == CLDBCommon.DBMSTypes.DM || DBMSType2 == CLDBCommon.DBMSTypes.OpenGauss)
                    orderBy = orderBy.Replace("getdate()","now()");
                 // On failure the list stays empty and the table error is copied through SetErr.
                 if (MainTable.GetList(false, "", orderBy))
                 {
                     for (int i = 0; i < MainTable.RecordNum; i++)
                     {
                         prs.Add(_GetBO(i));
                     }
                 }
                 else
                 {
                     SetErr(MainTable.ErrInfo);
                 }

             }
            return prs;
        }

        /// <summary>
        /// Returns the piId of the item with this wiId. When MainTable.GetOne returns false, it
        /// returns an empty string and records the error through SetErr.
        /// </summary>
        public string GetPiId(string wiId)
        {
            string piId = "";
            WorkItem ctx = new WorkItem();
            ClearValuesAndFilter();
            MainTable.SetFilter("wiId", wiId, "=");
            if (MainTable.GetOne())
            {
                piId = _GetBO(0).PiId;
            }
            else
            {
                SetErr(MainTable.ErrInfo);
            }
            return piId;
        }

        /// <summary>
        /// Never returns null. When MainTable.GetOne returns false, the result is a new WorkItem
        /// with default values (null strings, zero numbers) and the error is recorded, so callers
        /// have to test a field such as WiId instead of checking for null.
        /// </summary>
        public WorkItem GetOneByWiId(string wiId)
        {
            WorkItem ctx = new WorkItem();
            ClearValuesAndFilter();
            MainTable.SetFilter("wiId", wiId, "=");
            if (MainTable.GetOne())
            {
                ctx = _GetBO(0);
            }
            else
            {
                SetErr(MainTable.ErrInfo);
            }
            return ctx;
        }

        /// <summary>
        /// Lists items whose State equals 1 and whose UserId equals uId, by calling
        /// MainTable.GetList with no arguments. A failure yields an empty list plus a SetErr entry.
        /// </summary>
        public List<WorkItem> GetDoing(int uId)
        {
            List<WorkItem> prs = new List<WorkItem>();
            ClearValuesAndFilter();
            MainTable.SetFilter("State", 1, "=");
            MainTable.SetFilter("UserId", uId, "=");
            if (MainTable.GetList())
            {
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    prs.Add(_GetBO(i));
                }
            }
            else
            {
                SetErr(MainTable.ErrInfo);
            }
            return prs;
        }
        #endregion

        /// <summary>
        /// Empty base hooks. Rows are mapped only by _GetBO.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
