/*
 * Gathers what is needed to lay out one function's form: the function record, its shared form
 * list, its scenarios and, for LinkType 0, the workflow tasks of the linked item. The two-argument
 * constructor stores the function id and builds four repositories on the same connection state;
 * Init must then be called to fill the read-only properties, and only that constructor creates the
 * repositories Init uses.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;

namespace ESPub
{
    /// <summary>
    /// 界面布局信息
    /// </summary>
    public class FormLayoutInfo:ESBaseObj
    {
        private MbFuncInfoRepository m_oMbFuncInfoRep;
        private MbListRepository m_oMbListRep;
        private MbScenarioRepository m_oMbScenarioRep;
        private WfTaskRepository m_oWfTaskRep;
        private int m_iFuncId;

        /// <summary>
        /// DBMS Type to connect. must set it before Connect.
        /// </summary>
        public override DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public FormLayoutInfo() { }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="st">状态</param>
        /// <param name="funcId">功能id</param>
        public FormLayoutInfo(CESTypeConnState st, int funcId)
        {
            m_iFuncId = funcId;

            m_oMbFuncInfoRep = new MbFuncInfoRepository(st);
            m_oMbListRep = new MbListRepository(st);
            m_oMbScenarioRep = new MbScenarioRepository(st);
            m_oWfTaskRep = new WfTaskRepository(st);
        }

        private MbFuncInfo m_oMbFuncInfo = new MbFuncInfo();
        /// <summary>
        /// 功能信息
        /// </summary>
        public MbFuncInfo MbFuncInfo
        {
            get { return m_oMbFuncInfo; }
        }
        /// <summary>
        /// Stays null when the function's FormList is 0, since Init then skips the list query.
        /// </summary>
        private MbList m_oMbFormList;
        /// <summary>
        /// 窗口统一的列表字段
        /// </summary>
        public MbList MbFormList
        {
            get { return m_oMbFormList; }
        }
        private List<MbScenario> m_oScenarioList = new List<MbScenario>();
        /// <summary>
        /// 场景列表
        /// </summary>
        public List<MbScenario> ScenarioList
        {
            get { return m_oScenarioList; }
        }
        private List<WfTask> m_oWfTaskList = new List<WfTask>();
        /// <summary>
        /// 工作活动列表
        /// </summary>
        public List<WfTask> WfTaskList
        {
            get { return m_oWfTaskList; }
        }

        /// <summary>
        /// 初始
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            m_oMbFuncInfo = m_oMbFuncInfoRep.GetOne(m_iFuncId, false);

            if (m_oMbFuncInfo.FormList != 0)
            {
                m_oMbFormList = m_oMbListRep.GetOne(m_oMbFuncInfo.FormList, 0);
                // Each repository reports failure through its ErrInfo; the description is copied
                // into this object's ErrInfo and Init stops, leaving whatever was loaded so far in
                // place.
                if (m_oMbListRep.ErrInfo.ErrNumber != 0)
                {
                    this.ErrInfo.SetError(m_oMbListRep.ErrInfo.ErrDescription,CESEnum_ErrType.Customed);
                    return false; 
                }
            }

            m_oScenarioList= m_oMbScenarioRep.GetAll(m_iFuncId);
            if (m_oMbScenarioRep.ErrInfo.ErrNumber != 0)
            {
                this.ErrInfo.SetError(m_oMbScenarioRep.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }

            // Tasks are loaded only for LinkType 0, keyed by LinkId; for any other link type
            // WfTaskList keeps its previous value, an empty list on first use.
            if (m_oMbFuncInfo.LinkType == 0)
            {
                m_oWfTaskList = m_oWfTaskRep.GetAll(m_oMbFuncInfo.LinkId);
                if (m_oWfTaskRep.ErrInfo.ErrNumber != 0)
                {
                    this.ErrInfo.SetError(m_oWfTaskRep.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                    return false;
                }
            }
            return true;
        }
    }
}
