/*
 * Holds a process instance's fields and the work item of its initial node, which is created with
 * the object and exposed read-only.
 */
using System;


namespace VeltaTra
{
    public class cProcInst : BOItem
    {
        public int         PId;     //对应模型流程常量ESD.PId
        public DateTime    InitDate;//只含日期时间
        public int         InitUser;
        public int         State;
        public cWorkItem   WorkItem//初始节点的工作项 
        {
            get { return m_oWi; }
        }
        internal override void AfterSave_()
        {
        }


        private cWorkItem m_oWi = new cWorkItem();
        public string PiId = "";

    }

}
