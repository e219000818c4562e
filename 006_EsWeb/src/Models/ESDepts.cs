/*
 * Keeps departments in a dictionary keyed by department Id. The constructor that takes a
 * connection state connects the repository. GetAll clears the dictionary and refills it from the
 * repository's list, and err exposes the repository's error object.
 */
using System.Collections.Generic;
using System.Web;
using ESBasic;

namespace EsWeb.Models
{
    public class ESDepts : Dictionary<int, ESDept>
    {
        private CESTypeConnState m_oConnState = default;

        private ESDeptRepo m_oRepository = new ESDeptRepo();
        public CESError err
        {
            get
            {
                return m_oRepository.ErrInfo;
            }
        }
        public ESDepts()
        {
        }

        public ESDepts(CESTypeConnState st)
        {
            m_oConnState = st;
            m_oRepository .Connect(st);
        }



        public void GetAll()
        {
            this.Clear();
            // Dictionary.Add throws if two listed departments share an Id.
            global::ESDepts resultList = m_oRepository.GetList(-1);
            for (int i = 0; i < resultList.Count; i++)
            {
                this.Add(resultList[i].Id, resultList[i]);
            }
        }

    }


}
