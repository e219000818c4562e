/*
 * Loads the department list for a database through its WeChat helper and maps each JSON department
 * to a WxDept keyed by id. A WxDept can also be converted to the all-string WxDeptToServer form.
 */
using CLDBCommon;
using System.Collections.Generic;

namespace EsWeb.Models
{
	public class WxDept
	{
		public int id { get; set; }
		public string name { get; set; }
		public int parentid { get; set; }
		public long order { get; set; }

        public WxDeptToServer ChangeToServer()
        {
            WxDeptToServer obj = new WxDeptToServer();
            // A zero id or order becomes null rather than "0", while parentid is always converted,
            // so a parentid of 0 stays "0".
            obj.id = id != 0 ? id.ToString() : null;
			obj.name = name;
			obj.parentid = parentid.ToString();
			obj.order = order != 0 ? order.ToString() : null;
			return obj;
        }
    }

	public class WxDeptToServer
	{
		public string id { get; set; }
		public string name { get; set; }
		public string parentid { get; set; }
		public string order { get; set; }
    }

	public class WxDepts : Dictionary<int, WxDept>
	{
		private CESTypeConnState m_st;
		private CESError m_oErrInfo = new CESError();
		public WxDepts()
		{

		}

		public WxDepts(CESTypeConnState st)
		{
			m_st = st;
		}

		public CESError ErrInfo
		{
			get { return m_oErrInfo; }
		}
		public void GetAll()
		{
			Clear();
			string errInfo = "";

			// The helper is chosen by the database name held in the connection state.
			var wxHelper = StateManager.GetWxHelper(m_st.db, ref errInfo);
			
			var data = wxHelper.GetWxDepts();

            // An empty response means the helper call failed, so the helper's error object
            // replaces this one.
            if (string.IsNullOrEmpty(data))
            {
				m_oErrInfo = wxHelper.ErrInfo;
				return;
			}
            // An empty array is treated as a permissions problem and reported as error -1, with a
            // message asking to check the admin group's contacts rights.
            if(data == "[]")
			{
				m_oErrInfo.SetError(-1, "请检查管理组是否有通讯录的管理权限", "");
				return;
			}

            Newtonsoft.Json.Linq.JArray jArray = Newtonsoft.Json.Linq.JArray.Parse(data);
            foreach(var jInfo in jArray)
            {
                var info = new WxDept();
                info = jInfo.ToObject<WxDept>();
                // Keyed by department id, so a repeated id makes Add throw.
                Add(info.id, info);
            }
		}
	}
}
