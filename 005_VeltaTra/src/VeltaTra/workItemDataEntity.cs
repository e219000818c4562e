/*
 * Models a workflow work item as a flat record of public and internal fields covering creator,
 * tracker, checkout, return, reminder, state and type, plus read-only properties derived from
 * them. Comma-separated id lists for previous, next and sub items are turned into counts by
 * splitting. State and auto-commit enums are turned into display text through resource lookups.
 * Type checks group items into visible, bridge and joint kinds. CompareTo gives cWorkItem a sort
 * order keyed on previous completion date, completion, type rank and creation date, and cWorkItems
 * is a typed list of these items.
 */
using System;

namespace VeltaTra
{
    public class cWorkItem : BOItem, System.IComparable
    {
        public string WiId = "";
        public string RcId = "";
        public int TId = 0;
        public int First = 0;
        #region 交办人
        public int CreBy = 0;
        public string CreByName = "";
        public int CreBy_A = 0;
        public string CreByName_A = "";
        #endregion
        public string Desc = "";
        public DateTime CreDate = new DateTime();
        public DateTime DlDate = new DateTime();
        #region 跟踪
        public int ComBy = 0;
        public string ComByName = "";
        public int ComBy_A = 0;
        public string ComByName_A = "";
        public DateTime ComDate = new DateTime();
        #endregion
        public int CheckOutBy = 0;
        public string CheckOutByName = "";
        #region 退回
        public int RtnBy = 0;
        public string RtnByName = "";
        public DateTime RtnTime = new DateTime();
        #endregion
        public DateTime RmdTime = new DateTime();
        public CESEnum_wfrmdManner IfRemind = 0;
        public CESEnum_wftimeUnit ReUnit = 0;
        public int ReNum = 0;
        public string RemindText = "";
        public int PId = 0;
        public string PiId = "";
        public CESEnum_wiState State = 0;
        public CESEnum_wiState1 State1 = 0;
        public CESEnum_wiType WiType = 0;
        public bool Commit = false;
        public string MailTo = "";
        #region 自动提交方式
        public Enum_AutoCommitType AutoCommitType = Enum_AutoCommitType.None;

        /// <summary>
        /// Maps each auto-commit type to localized text looked up by resource key; None, or any
        /// value without a case, yields an empty string.
        /// </summary>
        internal string AutoCommitTypeDesc
        { get{
                string sDesc = "";
                switch (AutoCommitType)
                {
                    case Enum_AutoCommitType.DeadLine:
                        sDesc = ResourceExternal.LoadResString("R35559", "到期自动提交");
                        break;
                    case Enum_AutoCommitType.ByURule:
                        sDesc = ResourceExternal.LoadResString("R35560", "回写公式提交");
                        break;
                    case Enum_AutoCommitType.SenderIsSelf:
                        sDesc = ResourceExternal.LoadResString("R35561", "交办人是本人自动提交");
                        break;
                    case Enum_AutoCommitType.ByCond:
                        sDesc = ResourceExternal.LoadResString("R35562", "满足条件自动提交");
                        break;
                }
                return sDesc;
            } }
        #endregion
        public string TName = "";
        public bool IfDel = false;
        public bool IfReadOnly = false;
        public bool QuickOpen = false;
        public bool LogoutAfterCommit = false;
        public bool BackData = false; //是否带出已填写数
        public bool SaveRetData = false; //任务保存时是否返回保存的数据
        public CESEnum_wfTaskReturnType ReturnType = 0;
        /// <summary>
        /// Returning is allowed for any ReturnType other than the zero value.
        /// </summary>
        public bool CanReturn { get { return ReturnType != 0; } }
        public string SavePrompt = "";
        public string RtId = "";
        public string RtName = "";
        public string NoticeTitle = "";
        public string NoticeSpec = "";

        internal string PrevWiIds = "";
        /// <summary>
        /// Counts split segments, so "a,b,c" gives 3 and null or empty gives 0; a trailing comma,
        /// as in "a,", still counts the empty segment and gives 2.
        /// </summary>
        internal int PrevCount { get { if (string.IsNullOrEmpty(PrevWiIds)) return 0; return PrevWiIds.Split(',').Length; } }
        internal string NextWiIds = "";
        internal int NextCount { get { if (string.IsNullOrEmpty(NextWiIds)) return 0; return NextWiIds.Split(',').Length; } }
        /// <summary>
        /// Starts at tick zero and serves as the first sort key in CompareTo.
        /// </summary>
        internal DateTime PrevLstComDate = new DateTime(0);
        internal CESEnum_wftaskCoManner WftFlag = CESEnum_wftaskCoManner.unknown;
        internal string TodoUsers = "";
        internal string TodoUserIds = "";

        /// <summary>
        /// Rank used as the third sort key: JointWi is forced to 8, and every other type uses its
        /// enum's integer value.
        /// </summary>
        internal int WiTyprOrder { get {
                if (this.WiType == CESEnum_wiType.JointWi) return 8; 
                else return (int)this.WiType;
            } }
        /// <summary>
        /// Both the complete and the no state count as finished; CompareTo relies on this to put
        /// finished items ahead.
        /// </summary>
        internal bool Completed { get { return (State == CESEnum_wiState.wiState_Com || State == CESEnum_wiState.wiState_No); } }
        internal bool selfRelated = false; //自关联任务，
        /// <summary>
        /// Builds display text from State and refines the waiting state by State1. The save and
        /// back cases append ComByName or RtnByName in parentheses, open appends CheckOutByName,
        /// and any unmatched combination returns an empty string.
        /// </summary>
        public string StateDesc {
            get{
                string sRet = "";
                switch (this.State)
                {
                    case CESEnum_wiState.wiState_Wait:
                        switch (this.State1)
                        {
                            case CESEnum_wiState1.wiState_Normal:
                                sRet = GetErrMsg(35503);
                                break;
                            case CESEnum_wiState1.wiState_Save:
                                sRet = string.Format("{0}({1})", GetErrMsg(35504), this.ComByName);
                                break;
                            case CESEnum_wiState1.wiState_Back:
                                sRet = string.Format("{0}({1})", GetErrMsg(35505), this.RtnByName);
                                break;
                        }
                        break;
                    case CESEnum_wiState.wiState_Open:
                        sRet = string.Format("{0}({1})", GetErrMsg(35506), this.CheckOutByName);
                        break;
                    case CESEnum_wiState.wiState_Com:
                        sRet = GetErrMsg(35507);
                        break;
                    case CESEnum_wiState.wiState_No:
                        sRet = GetErrMsg(35508);
                        break;
                }
                return sRet;
            }
        }

    /// <summary>
    /// Excludes TransWi, JointWi, InWi and ParallelTransWi; MultiFillVWi is not excluded, so such
    /// an item is both visible and a bridge.
    /// </summary>
    internal bool IsVisible //是否为任务列表所显示的任务
        { get { return WiType != CESEnum_wiType.TransWi && WiType != CESEnum_wiType.JointWi && 
                    this.WiType != CESEnum_wiType.InWi && this.WiType != CESEnum_wiType.ParallelTransWi; } }
        internal bool IsBridge { get { return this.WiType == CESEnum_wiType.TransWi || this.WiType == CESEnum_wiType.ParallelTransWi || this.WiType == CESEnum_wiType.JointWi || this.WiType == CESEnum_wiType.InWi  || this.WiType == CESEnum_wiType.MultiFillVWi; } }
        /// <summary>
        /// True for JointWi and MultiFillVWi, both of which IsBridge also covers.
        /// </summary>
        internal bool IsJoint { get { return this.WiType == CESEnum_wiType.JointWi || this.WiType == CESEnum_wiType.MultiFillVWi; } }

        internal string SubWiIds = "";
        /// <summary>
        /// Same counting rule as PrevCount, applied to SubWiIds; SubWiFinishedNum is kept
        /// separately and is not derived from the list.
        /// </summary>
        internal int SubWiNum { get { if (string.IsNullOrEmpty(SubWiIds)) return 0; return SubWiIds.Split(',').Length; } }
        internal int SubWiFinishedNum = 0; //已完成子任务数量

        internal override void AfterSave_()
        {
            
        }
        /// <summary>
        /// Read-only items can always be undone; otherwise undo needs State at its zero value and
        /// State1 other than the save state.
        /// </summary>
        internal bool CanUndo_ { get
            {
                if (this.IfReadOnly) return true;
                if (this.State == 0 && this.State1 != CESEnum_wiState1.wiState_Save)
                    return true;
                return false;
            } }

        /// <summary>
        /// Orders items by four keys in turn: earlier PrevLstComDate first, then completed before
        /// not completed with earlier ComDate first among completed ones, then lower WiTyprOrder,
        /// then earlier CreDate. For example, two items with equal PrevLstComDate where only the
        /// first is completed give -1. Any failure, such as obj being null or not a cWorkItem, is
        /// rethrown as a plain Exception carrying only the original message.
        /// </summary>
        public int CompareTo(object obj)
        {
            
            try
            {
                int ret;
                cWorkItem wi = (cWorkItem)obj;
                bool[] crts = new bool[4];
                bool[] flgs = new bool[4];
                bool[] equs = new bool[4];
                crts[0] = this.PrevLstComDate < wi.PrevLstComDate;
                flgs[0] = this.PrevLstComDate > wi.PrevLstComDate;
                equs[0] = this.PrevLstComDate == wi.PrevLstComDate;
                crts[1] = (this.Completed && !wi.Completed) || (this.Completed && wi.Completed && this.ComDate < wi.ComDate);
                flgs[1] = this.ComDate > wi.ComDate || (!this.Completed && wi.Completed);
                equs[1] = this.Completed == wi.Completed && this.ComDate == wi.ComDate;
                crts[2] = this.WiTyprOrder < wi.WiTyprOrder;
                flgs[2] = this.WiTyprOrder > wi.WiTyprOrder;
                equs[2] = this.WiTyprOrder == wi.WiTyprOrder;
                // Two items equal on every key compare as 0.
                crts[3] = this.CreDate < wi.CreDate;
                equs[3] = this.CreDate == wi.CreDate;
                // Each clause requires every earlier key to be equal before a later key decides;
                // whatever is neither less nor fully equal returns 1.
                if(crts[0] || (equs[0] && crts[1]) || (equs[0] && equs[1] && crts[2]) || (equs[0] && equs[1] && equs[2] && crts[3]))
                {
                    ret = -1;
                }else if (equs[0] && equs[1] && equs[2] && equs[3]){
                    ret = 0;
                }else{
                    ret = 1;
                }
                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
    
    /// <summary>
    /// Typed BOList of work items with no members of its own.
    /// </summary>
    public class cWorkItems : BOList<cWorkItem>
    {
    }
}
