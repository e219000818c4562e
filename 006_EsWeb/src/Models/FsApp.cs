/*
 * FsApp wraps an FsApp_ record, passing its properties through to it, and loads, saves and deletes
 * that record through FsAppRepository. FsApps is a dictionary of FsApp keyed by FsAppId: GetAll
 * fills it and GetFsAppId looks up an app id by database name. The parameterless constructors
 * create repositories without a connection state, so the CESTypeConnState constructor or Connect
 * is needed before database calls. Url is kept on the wrapper rather than the record, so Save does
 * not pass it on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{   
    /// <summary>
    /// 飞书应用
    /// </summary>
    public class FsApp
    {
        FsApp_ m_oObject = new FsApp_();
        FsAppRepository m_oRepository = new FsAppRepository();

        public FsApp()
        {
        }

        /// <summary>
        /// When x is null the wrapper keeps the empty FsApp_ created by the field initializer.
        /// </summary>
        public FsApp(CESTypeConnState st, FsApp_ x = null)
        {
            m_oRepository = new FsAppRepository(st);
            if (x != null)
            {
                m_oObject = x;
            }
        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public CESError err
        {
            get
            {
                return m_oRepository.ErrInfo;
            }
        }
        public int Id
        {
            get
            {
                return m_oObject.Id;
            }
        }

        public int AppId { get { return m_oObject.AppId; } set { m_oObject.AppId = value; } }

        public string Db
        {
            get
            {
                return m_oObject.Db;
            }
            set
            {
                m_oObject.Db = value;
            }
        }

        public string FsAppId
        {
            get
            {
                return m_oObject.FsAppId;
            }
            set
            {
                m_oObject.FsAppId = value;
            }
        }

        public string FsAppName
        {
            get
            {
                return m_oObject.FsAppName;
            }
            set
            {
                m_oObject.FsAppName = value;
            }
        }

        public string FsAppSecret
        {
            get
            {
                return m_oObject.FsAppSecret;
            }
            set
            {
                m_oObject.FsAppSecret = value;
            }
        }
        public string Url { get; set; }



        public bool Existing { get { return m_oObject.Existing; } }

        public int Id0 { get { return m_oObject.Id0; } }

        public bool GetOne(int id)
        {
            // The loaded record replaces the current one; when the repository returns null this
            // gives false, and property getters then throw until a later GetOne succeeds.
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
    /// 飞书应用集合
    /// </summary>
    public class FsApps : Dictionary<string, FsApp>, IEnumerable<FsApp>
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public CESError err
        {
            get
            {
                return m_oRepository.ErrInfo;
            }
        }


        /// <summary>
        /// Kept so each FsApp built in GetAll gets its own repository on the same connection.
        /// </summary>
        private CESTypeConnState m_oConnState;
        /// <summary>
        /// 与数据库对应的对象串口
        /// </summary>
        FsAppRepository m_oRepository = new FsAppRepository();

        /// <summary>
        /// 构造函数
        /// </summary>
        public FsApps() : base()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public FsApps(CESTypeConnState st) : base()
        {
            Connect(st);
        }

        /// <summary>
        /// 连接到数据库
        /// </summary>
        /// <param name="st"></param>
        public void Connect(CESTypeConnState st)
        {
            m_oConnState = st;
            m_oRepository = new FsAppRepository(st);
        }

        public void GetAll(int appId = 0)
        {
            // Clears before loading. appId 0 loads all apps, and any other value narrows the load.
            // A duplicate FsAppId makes Add throw.
            Clear();
            List<FsApp_> res = null;
            if (appId == 0)
            {
                res = m_oRepository.GetAll();
            }
            else
            {
                res = m_oRepository.GetAll(appId);
            }
            for (int i = 0; i < res.Count; i++)
            {
                Add(res[i].FsAppId, new FsApp(m_oConnState, res[i]));
            }
        }

        /// <summary>
        /// 获取第一个应用
        /// </summary>
        /// <returns></returns>
        public FsApp FirstItem()
        {
            // Enumerable.First throws InvalidOperationException when the collection is empty.
            return Values.First();
        }

        /// <summary>
        /// Because this public method hides Dictionary's enumerator, foreach over an FsApps
        /// variable yields FsApp values instead of key/value pairs.
        /// </summary>
        public IEnumerator<FsApp> GetEnumerator()
        {
            foreach (var item in Values)
            {
                yield return item;
            }
        }

        public string GetFsAppId(string db)
        {
            string fsAppId = "";
            foreach (var item in Values)
            {
                // The comparison ignores case through ToLower and returns the first match, or ""
                // when none matches; a null Db on either side throws.
                if (item.Db.ToLower() == db.ToLower())
                {
                    fsAppId = item.FsAppId;
                    break;
                }
            }
            return fsAppId;
        }
    }



}
