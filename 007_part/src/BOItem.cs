/*
 * Abstract base for business objects that tracks whether the object already exists in the
 * database, plus the id, name and time of its creator and last updater.
 */
using System;
using System.Xml.Serialization;
using CLDBCommon;

public abstract class BOItem: ESBaseObj
{
   public override DBMSTypes DBMSType2 { get; set; }
   abstract internal void AfterSave_();
   public bool ExistsInDB
   {
      get { return m_bInDB; }
      set { m_bInDB = value; }
   }
   public int CreUid { get; set; }
   public string CreUName { get; set; }
   public DateTime CreTime { get; set; }
   public int UpdUid { get; set; }
   public string UpdUName { get; set; }
   public DateTime UpdTime { get; set; }
   
   public void RefreshDesigner_(CESTypeConnState st)
   {
      // A user id of 0 leaves all stamps unchanged. Creator fields are set only while ExistsInDB
      // is false; updater fields are set on every call.
      if (st.loginInfo.userId == 0) return;
      if (!m_bInDB)
      {
         CreUid = st.loginInfo.userId;
         CreUName = st.loginInfo.userName;
         CreTime = DateTime.Now;
      }
      UpdUid = st.loginInfo.userId;
      UpdUName = st.loginInfo.userName;
      UpdTime = DateTime.Now;
   }
   private bool m_bInDB = false;
}
