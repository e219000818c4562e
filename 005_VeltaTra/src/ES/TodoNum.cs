using System.Collections.Generic;

namespace ES
{
    /// <summary>
    /// 待办数量
    /// </summary>
    public class ESTodoNum
    {
        /// <summary>
        /// The constructor replaces this initial empty instance, so every property reads from the
        /// record passed in.
        /// </summary>
        private TodoNum_ m_oObject = new TodoNum_();
        public ESTodoNum(TodoNum_ x)
        {
            m_oObject = x;
        }
        public int UserId {
            get { return m_oObject.UserId; }
        }

        public string RtId
        {
            get { return m_oObject.RtId; }
        }

        public string RtName
        {
            get { return m_oObject.RtName; }
        }

        public int TaskId
        {
            get { return m_oObject.TaskId; }
        }

        public string TaskName
        {
            get { return m_oObject.TaskName; }
        }

        public int Num
        {
            get { return m_oObject.Num; }
        }

        /// <summary>
        /// 图标属性
        /// </summary>
        public string IconProp
        {
            get { return m_oObject.IconProp; }
        }
        /// <summary>
        /// 已读数量
        /// </summary>
        public int ReadCount
        {
            get { return m_oObject.ReadCount; }
        }
    }

    public class ESTodoNums : Dictionary<int,ESTodoNum>
    {
        private CESTypeConnState m_oConnState;
        /// <summary>
        /// 报错信息
        /// </summary>
        public CESError err
        {
            // Reads the repository's current error, so it reflects the last call made through
            // GetAll.
            get { return m_oRepository.ErrInfo; }
        }

        /// <summary>
        /// 数据仓库
        /// </summary>
        private TodoNumRepository m_oRepository = new TodoNumRepository();

        private WxWorkItemsRepository m_oWiRepository = new WxWorkItemsRepository();

        /// <summary>
        /// Uses the repositories built by the field initializers, with no connection state.
        /// </summary>
        public ESTodoNums()
        { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="st"></param>
        public ESTodoNums(CESTypeConnState st )
        {
            m_oConnState = st;
            m_oRepository = new TodoNumRepository(st);
            m_oWiRepository = new WxWorkItemsRepository(st);
        }

        /// <summary>
        /// 获取所有
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="filter"></param>
        public void GetAll(int userId,string filter="")
        {
            // Clearing first means each call replaces the previous results instead of adding to
            // them.
            Clear();

            List<TodoNum_> all = m_oRepository.GetAll(userId);
            //转换为ESTodoNum型
            for (int i = 0; i < all.Count; i++)
            {
                // Keys are TaskIds, so a second record with the same TaskId makes Dictionary.Add
                // throw ArgumentException.
                Add(all[i].TaskId,new ESTodoNum(all[i]));
            }
        }
    }
}
