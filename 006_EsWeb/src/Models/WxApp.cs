/*
 * Holds WeChat app settings read from the database. WxApp wraps one WxApp_ record and a
 * WxAppRepository: its properties read and write the record's fields, and GetOne, Save and Delete
 * pass the record to the repository. WxApps loads records through its own repository into a
 * dictionary keyed by AgentId. It wraps each record in a WxApp that shares the same connection
 * state, and it offers a lookup by database name.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;

namespace EsWeb.Models
{
    //微信企业应用
	public class WxApp
	{
		/// <summary>
		/// The record that every mapped property reads and writes; GetOne replaces it, so after a
		/// failed lookup it is null.
		/// </summary>
		private WxApp_ m_oObject = new WxApp_();

		private WxAppRepository m_oRepository = new WxAppRepository();

		//构造函数
		public WxApp()
		{

		}
		/// <summary>
		/// Binds the repository to st. When x is given, that record is wrapped directly; otherwise
		/// a new empty record is kept.
		/// </summary>
		public WxApp(CESTypeConnState st, WxApp_ x = null)
		{
			m_oRepository = new WxAppRepository(st);
			if (x != null)
			{
				m_oObject = x;
			}
		}

		//属性
		public CESError err
		{
			// Reads from the current repository, so after ResetDb it reports the new repository's
			// errors.
			get { return m_oRepository.ErrInfo; }
		}

        //表字段
        /// <summary>
		/// Id
		/// </summary>	
		public int Id
		{
			get { return m_oObject.Id; }
		}

        /// <summary>
		/// 微信平台的AppId（ISV独立的）
		/// </summary>	
		public int AppId
		{
			get { return m_oObject.AppId; }
			set { m_oObject.AppId = value; }
		}

        /// <summary>
		/// db
		/// </summary>	
		public string Db
		{
			get { return m_oObject.Db; }
			set { m_oObject.Db = value; }
		}

        /// <summary>
		/// CorpId
		/// </summary>	
		public string CorpId
		{
			get { return m_oObject.CorpId; }
			set { m_oObject.CorpId = value; }
		}

        /// <summary>
		/// 微信平台的AgentId或MpId，=整数最大值为菜单中的AppId
		/// </summary>	
		public int AgentId
		{
			get { return m_oObject.AgentId; }
			set { m_oObject.AgentId = value; }
		}

        /// <summary>
		/// 微信号名称
		/// </summary>	
		public string WxAppName
		{
			get { return m_oObject.WxAppName; }
			set { m_oObject.WxAppName = value; }
		}

        /// <summary>
		/// 微信平台的Secret
		/// </summary>	
		public string Secret
		{
			get { return m_oObject.Secret; }
			set { m_oObject.Secret = value; }
		}
        /// <summary>
		/// 微信平台的通讯录更新用的Secret
		/// </summary>	
		public string AdminSecret
        {
            get { return m_oObject.AdminSecret; }
            set { m_oObject.AdminSecret = value; }
        }
        /// <summary>
        /// Token
        /// </summary>	
        public string Token
		{
			get { return m_oObject.Token; }
			set { m_oObject.Token = value; }
		}

        /// <summary>
		/// EncodingAESKey
		/// </summary>	
		public string EncodingAESKey
		{
			get { return m_oObject.EncodingAESKey; }
			set { m_oObject.EncodingAESKey = value; }
		}

        /// <summary>
		/// CustomMenu
		/// </summary>	
		public bool CustomMenu
		{
			// Stored as an int: only 1 reads as true, and a write maps true to 1 and false to 0.
			get { return m_oObject.CustomMenu == 1; }
			set { m_oObject.CustomMenu = (value == true ? 1 : 0); }
		}

        /// <summary>
		/// 0：微信企业应用，1：微信公众号
		/// </summary>	
		public int AppType
		{
			get { return m_oObject.AppType; }
			set { m_oObject.AppType = value; }
		}

        /// <summary>
		/// url
		/// </summary>	
		public string Url
		{
            // A plain auto-property held on this wrapper, not in the record, so Save does not
            // write it.
            get;set;
		}
        public bool Existing
        {
            get { return m_oObject.Existing; }
        }

        // 非数据表字段
        ///<summary>
        ///数据库对应的id
        ///</summary>
        public int Id0
		{
			get { return m_oObject.Id0; }
		}

		//
		//重新设置m_oObject关联数据库的st
		//
		public void ResetDb(CESTypeConnState st)
		{
			// Only the repository changes and the loaded record stays, so a later Save writes that
			// record through the new connection.
			m_oRepository = new WxAppRepository(st);
		}

        //一，查询函数
		//
		public bool GetOne(int id)
		{
			m_oObject = m_oRepository.GetOne(id);
			if (m_oObject == null)
				return false;
			else
				return true;
		}



		//二. 写数据库函数

		//保存修改数据到数据库
		public bool Save()
		{
			return m_oRepository.Save2DB(m_oObject);
		}


		//三. 删除对象的函数
		//
		public bool Delete()
		{
			return m_oRepository.Delete(m_oObject);
		}

	}

	//微信企业应用设置
	public class WxApps : Dictionary<int, WxApp>, IEnumerable<WxApp>
	{
		private CESTypeConnState m_oConnState;

		public CESError err
		{
			get { return m_oRepository.ErrInfo; }
		}

		private WxAppRepository m_oRepository = new WxAppRepository();
		//构造函数
		public WxApps()
		{

		}

		public WxApps(CESTypeConnState st)
		{
			Connect(st);
		}

		public void Connect(CESTypeConnState st)
		{
			m_oConnState = st;
			m_oRepository = new WxAppRepository(st);
		}

		/// <summary>
		/// Clears the dictionary and reloads it. An appId of 0 loads every record; any other value
		/// loads through the repository's filtered GetAll.
		/// </summary>
		public void GetAll(int appId = 0)
		{
			Clear();
			List<WxApp_> objs = null;
            if (appId == 0)
            {
				objs = m_oRepository.GetAll();
			}
            else
            {
				objs = m_oRepository.GetAll(appId);
			}
			for (int i = 0; i < objs.Count; i++)
			{
				// Keyed by AgentId, so two records with the same AgentId make Add throw.
				Add(objs[i].AgentId, new WxApp(m_oConnState, objs[i]));
			}
		}

		public WxApp FirstItem()
		{
			// Throws if nothing has been loaded.
			return this.Values.First();
		}

        /// <summary>
        /// Hides Dictionary's enumerator, so foreach over a WxApps variable yields WxApp values
        /// rather than key-value pairs. Through a Dictionary reference, the base enumerator is
        /// still used.
        /// </summary>
        public new System.Collections.Generic.IEnumerator<WxApp> GetEnumerator()
        {
            foreach (WxApp m in Values)
			{
				yield return m;
			}
        }

        //以下代码用于兼容原先的微信机制
        public int GetAgentId(string db)
		{
			// Returns the AgentId of the first app whose Db matches db ignoring case, skipping
			// AgentIds 9999999 and 9999998; returns -1 when nothing matches.
			int result = -1;
			foreach (WxApp item in Values)
			{
				if (item.Db.ToLower() == db.ToLower() &&
					item.AgentId != 9999999 && item.AgentId != 9999998)
				{
					result = item.AgentId;
					break;
				}
			}
			return result;
		}
	}
}
