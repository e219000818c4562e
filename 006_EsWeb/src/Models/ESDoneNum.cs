/*
 * Read-only views of per-task done counts for a user. ESDoneNum wraps one DoneNum_ and forwards
 * its values. ESDoneNums fills itself from DoneNumRepository.GetAll(userId), keyed by TaskId, and
 * exposes the repository's error state as err.
 */
using System.Collections.Generic;
using ESCore;

namespace EsWeb.Models
{
    public class ESDoneNum
    {
        private DoneNum_ m_oObject = new DoneNum_();

        public ESDoneNum(DoneNum_ x)
        {
            m_oObject = x;
        }

        public int ComBy { get { return m_oObject.ComBy; } }
        public string RtId { get { return m_oObject.RtId; } }
        public string RtName { get { return m_oObject.RtName; } }
        public int   TaskId { get { return m_oObject.TaskId; } }
        public string TaskName { get{ return m_oObject.TaskName; } }
        public int Num { get { return m_oObject.Num; } }
        public string IconProp { get { return m_oObject.IconProp; } }
    }

    public class ESDoneNums : Dictionary<int, ESDoneNum>
    {
        private CESTypeConnState m_oConnState;

        public CESError err
        {
            get { return m_oRepository.ErrInfo; }
        }
        private DoneNumRepository m_oRepository = new DoneNumRepository();

        public ESDoneNums()
        {
        }
        /// <summary>
        /// Only this constructor binds the repository to a connection state; the parameterless one
        /// keeps a repository built without one.
        /// </summary>
        public ESDoneNums(CESTypeConnState st)
        {
            m_oConnState = st;
            m_oRepository = new DoneNumRepository(st);
        }
        /// <summary>
        /// Clears first, so an empty list from the repository leaves the dictionary empty; two rows
        /// with the same TaskId make Add throw.
        /// </summary>
        public void GetAll(int userId, string filter = "")
        {
            this.Clear();
            List<DoneNum_> arr = m_oRepository.GetAll(userId);

            for (int i = 0; i < arr.Count; i++)
                this.Add(arr[i].TaskId, new ESDoneNum(arr[i]));
        }

    }
}
