/*
 * Manages app connection records and department data for a "Ding" integration. DingApp wraps one
 * DingApp_ record and passes load, save and delete through a DingAppRepository bound to a
 * connection state. DingApps loads those records into a dictionary keyed by AgentId and offers
 * lookups by database name. DingDepts fetches department JSON from the IDingHelper that
 * StateManager returns for the connection's db and parses each element into a DingDept keyed by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EsWeb.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EsWeb.Models
{
    /// <summary>
    /// Most properties read and write straight through to the wrapped DingApp_, so changes persist
    /// on the next Save. JumpWiId and Url live only on this wrapper and are never passed to the
    /// repository.
    /// </summary>
    public class DingApp
    {
        DingApp_ m_oObject = new DingApp_();
        DingAppRepository m_oRepository = new DingAppRepository();

        public DingApp()
        {
        }

        /// <summary>
        /// Binds the repository to st. When x is null, the wrapper keeps the empty DingApp_ created
        /// by the field initializer.
        /// </summary>
        public DingApp(CESTypeConnState st, DingApp_ x = null)
        {
            this.m_oRepository = new DingAppRepository(st);
            if(x!=null)
                this.m_oObject = x;

        }

        public CESError err
        {
            get
            {
                return this.m_oRepository.ErrInfo;
            }
        }


        public int Id
        {
            get
            {
                return this.m_oObject.Id;
            }
        }
        public int AppId
        {
            get
            {
                return this.m_oObject.AppId;
            }
            set
            {
                this.m_oObject.AppId = value;
            }
        }

        string m_JumpWiId = "";

        public string JumpWiId
        {
            get
            {
                return this.m_JumpWiId;
            }
            set
            {
                this.m_JumpWiId = value;
            }
        }

        public string Db
        {
            get
            {
                return this.m_oObject.Db;
            }
            set
            {
                this.m_oObject.Db = value;
            }
        }
        public string CorpId
        {
            get
            {
                return this.m_oObject.CorpId;
            }
            set
            {
                this.m_oObject.CorpId = value;
            }
        }

        public long AgentId
        {
            get
            {
                return this.m_oObject.AgentId;
            }
            set
            {
                this.m_oObject.AgentId = value;
            }
        }

        public string DingAppName
        {
            get
            {
                return this.m_oObject.DingAppName;
            }
            set
            {
                this.m_oObject.DingAppName = value;
            }
        }

        public string Secret
        {
            get
            {
                return this.m_oObject.Secret;
            }
            set
            {
                this.m_oObject.Secret = value;
            }
        }
        public string AppKey
        {
            get
            {
                return this.m_oObject.AppKey;
            }
            set
            {
                this.m_oObject.AppKey = value;
            }
        }

        public string Token
        {
            get
            {
                return this.m_oObject.Token;
            }
            set
            {
                this.m_oObject.Token = value;
            }
        }
        public string EncodingAESKey
        {
            get
            {
                return this.m_oObject.EncodingAESKey;
            }
            set
            {
                this.m_oObject.EncodingAESKey = value;
            }
        }

        /// <summary>
        /// Stored as an int: true writes 1 and false writes 0. Reading treats only 1 as true, so a
        /// stored 2 reads as false.
        /// </summary>
        public bool CustomMenu
        {
            get
            {
                return this.m_oObject.CustomMenu==1;
            }
            set
            {
                this.m_oObject.CustomMenu = value?1:0;
            }
        }

        public string Url
        {
            set;
            get;
        }

        public bool Existing
        {
            get
            {
                return this.m_oObject.Existing;
            }
        }

        public int Id0
        {
            get
            {
                return this.m_oObject.Id0;
            }
        }

        /// <summary>
        /// Replaces the wrapped record with the loaded one. On a null result the wrapped record
        /// itself becomes null and false is returned, so callers should check the result before
        /// reading any property.
        /// </summary>
        public bool GetOne(int id)
        {
            m_oObject = m_oRepository.GetOne(id);
            if (m_oObject == null)
            {
                return false;
            }

            return true;
        }

        public bool Save()
        {
           return m_oRepository.Save2DB(m_oObject);
        }

        public bool Delete()
        {
           return m_oRepository.Delete(m_oObject);
        }

    }

    /// <summary>
    /// The public GetEnumerator hides the dictionary's own, so a foreach over DingApps yields
    /// DingApp values rather than key/value pairs.
    /// </summary>
    public class DingApps : Dictionary<long, DingApp>, IEnumerable<DingApp>
    {
        CESTypeConnState m_oConnState;

        public CESError err
        {
            get
            {
                return this.m_oRepository.ErrInfo;
            }
        }
        /// <summary>
        /// Starts without a connection state; the constructor taking st, or Connect, replaces it.
        /// </summary>
        DingAppRepository m_oRepository = new DingAppRepository();

        public DingApps()
            : base()
        {
        }

        public DingApps(CESTypeConnState st)
        {
            this.Connect(st);
        }

        /// <summary>
        /// Keeps st so that each DingApp created by GetAll gets a repository on the same
        /// connection.
        /// </summary>
        public void Connect(CESTypeConnState st)
        {
            m_oConnState = st;
            this.m_oRepository = new DingAppRepository(st);
        }

        /// <summary>
        /// 取所有数据
        /// </summary>
        /// <param name="appId"> 0 所有应用实例的数据</param>
        public void GetAll(int appId=0)
        {
            // Clears first, so repeated calls replace the contents instead of merging; appId 0
            // loads the rows of every app.
            this.Clear();
            List<DingApp_> dingapp_all = null;
            if (appId == 0)
            {
                dingapp_all = m_oRepository.GetAll();
            }
            else
            {
                dingapp_all = m_oRepository.GetAll(appId);
            }
            for (int c = 0; c < dingapp_all.Count; c++)
            {
                // Keyed by AgentId, so two rows with the same AgentId, for example 1001, make Add
                // throw ArgumentException.
                this.Add(dingapp_all[c].AgentId, new DingApp(this.m_oConnState, dingapp_all[c]));
            }
        }

        /// <summary>
        /// Takes the first value in dictionary enumeration order and throws
        /// InvalidOperationException when the collection is empty.
        /// </summary>
        public DingApp FirstItem()
        {
            return this.Values.First();
        }

        public IEnumerator<DingApp> GetEnumerator()
        {
            foreach (DingApp a in this.Values)
            {
                yield return a;
            }
        }

        /// <summary>
        /// Matches Db case-insensitively through ToLower and returns the AgentId of the first
        /// match, or -1 when nothing matches. A null db throws NullReferenceException.
        /// </summary>
        public long GetAgentId(string db)
        {
            long c = -1;

            foreach (DingApp a in this.Values)
            {
                if (a.Db.ToLower() == db.ToLower())
                {
                    c = a.AgentId;
                    break;
                }
            }
            return c;
        }

        /// <summary>
        /// Uses the same matching as GetAgentId but returns CorpId, with an empty string when no
        /// item matches.
        /// </summary>
        public string GetCorpId(string db)
        {
            string c = "";

            foreach (DingApp a in this.Values)
            {
                if (a.Db.ToLower() == db.ToLower())
                {
                    c = a.CorpId;
                    break;
                }
            }
            return c;
        }

    }



    /// <summary>
    /// Filled from each JSON array element by Json.NET ToObject, which maps element properties onto
    /// these names.
    /// </summary>
    public class DingDept
    {
        public string name { set; get; }
        public int parentid { set; get; }
        public int order { set; get; }
        public int id { set; get; }
        public bool createDeptGroup { set; get; }
        public bool deptHiding { set; get; }
        public string deptPerimits { set; get; }
        public string userPerimits { set; get; }
        public bool outerDept { set; get; }
        public string outerPermitDepts { set; get; }
        public string outerPermitUsers { set; get; }
        public bool autoAddUser { set; get; }

    }




    /// <summary>
    /// Keyed by department id. The constructor taking st is required before GetAll, because GetAll
    /// reads m_st.db.
    /// </summary>
    public class DingDepts : Dictionary<int, DingDept>
    {
        CESError m_oErrInfo= new CESError();

        CESTypeConnState m_st;

        public DingDepts() : base()
        {
        }

        public DingDepts(CESTypeConnState st)
        {
            this.m_st = st;
        }

        public CESError ErrInfo
        {
            get
            {
                return this.m_oErrInfo;
            }
        }

        /// <summary>
        /// 取所有数据
        /// </summary>
        public void GetAll()
        {
            this.Clear();
            string providerName = "";
            // providerName is filled by reference but not used afterwards.
            IDingHelper ding = StateManager.GetDingHelper(m_st.db, ref providerName);
            String ret = ding.GetDepts();
            // A null or empty response means the helper failed, so its ErrInfo becomes this
            // collection's error and the dictionary stays empty.
            if(string.IsNullOrEmpty(ret))
            {
                m_oErrInfo = ding.ErrInfo;
                return;
            }
            // Only the exact text "[]" sets error -1, whose message asks to check whether the
            // admin group has contacts management permission. An empty array written differently,
            // such as "[ ]", parses to no elements and leaves the dictionary empty with no error.
            if(ret=="[]")
            {
                m_oErrInfo.SetError(-1, "请检查管理组是否有通讯录的管理权限");
                return;
            }
            JArray array = JArray.Parse(ret);
            foreach (JToken jt in array)
            {
                DingDept dept = new DingDept();
                dept = jt.ToObject<DingDept>();
                // A repeated department id makes Add throw ArgumentException.
                this.Add(dept.id, dept);
            }
        }
    }


}
