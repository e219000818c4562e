/*
 * Answers whether a row exists in ES_WfSelfAcl, read through the name ES_v_WxWfSelfAclUser, for a
 * given piId and UserId. The constructor registers four fields, the connecting constructor calls
 * the base Connect directly, and IsShowSelf runs one filtered MainTable query.
 */
using System;


namespace VeltaTra
{
    /// <summary>
    /// 仓库-WxWfSelfAclUser
    /// </summary>
    public class WxWfSelfAclUserRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// 不带参数的初始化方法。
        /// </summary>
        public WxWfSelfAclUserRepository()
        {
            Init_();
        }

        /// <summary>
        /// 连接的初始化方法。
        /// </summary>
        /// <param name="st">连接对象</param>
        public WxWfSelfAclUserRepository(CESTypeConnState st)
            : this()
        {
            base.Connect(st, "", "");
        }


        /// <summary>
        /// 实始化。
        /// </summary>
        protected override void Init_()
        {
            // The column names registered here, including the lower-case piId, are the names that
            // IsShowSelf filters on.
            MainTable.SetTableName("ES_WfSelfAcl", "ES_v_WxWfSelfAclUser", "", "", "");
            MainTable.AddField("piId", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("UserId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("PId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }

        #endregion

        #region 私有方法
        private WfSelfAclUser _GetBO(int i = 0)
        {
            WfSelfAclUser x = new WfSelfAclUser() 
            {
                PiId = MainTable.GetFldValue<String>("piId", i),
                UserId = MainTable.GetFldValue<int>("UserId", i),
                PId = MainTable.GetFldValue<int>("PId", i),
            };
            
            return x;
        }

        #endregion 私有方法

        #region 公开方法

        /// <summary>
        /// Returns true only when the query succeeds and finds at least one row. A successful query
        /// with no match returns false and sets no error. A failed query also returns false, but
        /// copies MainTable.ErrInfo into this repository's error through SetErr, so only the error
        /// state tells the two cases apart.
        /// </summary>
        public Boolean IsShowSelf(string piId,int userId)
        {
            WfSelfAclUser x = new WfSelfAclUser();
            ClearValuesAndFilter();
            MainTable.SetFilter("piId", piId,"=");
            MainTable.SetFilter("UserId", userId, "=");
            // Calls MainTable.GetOne directly rather than the repository's own GetOne.
            if (MainTable.GetOne())
            {
                if (MainTable.RecordNum > 0)
                {
                    return true;
                }
            }
            else
            {
                SetErr(MainTable.ErrInfo);
            }
            return false;

        }

        #endregion

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
