/*
 * Loads and stores WxMp records in ES_WxMp, which is registered together with the name ES_v_WxMp
 * and the "ESSystem" argument, and converts between MainTable rows and WxMp objects. The
 * constructor registers the field layout through Init_, and the connecting constructor then calls
 * Connect with the same "ESSystem" argument. Reads clear earlier state, set an optional filter,
 * run the query and map each row with _GetBO. Save and Delete run inside a BeginTrans, CommitTrans
 * and finally EndTrans sequence that shares one flag; they turn exceptions into SetErr entries and
 * return a boolean. Db is read into objects, but _SetBO does not write it.
 */
using System;

using System.Collections.Generic;

namespace VeltaTra
{
    /// <summary>
    /// 长表-
    /// </summary>
    public class WxMp
    {
        /// <summary>
        /// key_id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// key_bak_id
        /// </summary>
        public int Id_0 { get; set; }
        /// <summary>
        /// 公众号名称 
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// 微服务应用编号 
        /// </summary>
        public int EsAppId { get; set; }
        /// <summary>
        /// 公众号类型 
        /// </summary>
        public int MpType { get; set; }
        /// <summary>
        /// 公众号账号 
        /// </summary>
        public String WxAccount { get; set; }
        /// <summary>
        /// 公众号AppId 
        /// </summary>
        public String WxAppId { get; set; }
        /// <summary>
        /// 公众号密钥 
        /// </summary>
        public String WxAppSecret { get; set; }
        /// <summary>
        /// 公众号Token 
        /// </summary>
        public String Token { get; set; }
        /// <summary>
        /// 公众号EncodingAESKey 
        /// </summary>
        public String EncodingAESKey { get; set; }
        /// <summary>
        /// 认证的通知callback地址（微服务开放的接口，nginx转发到微服务） 
        /// </summary>
        public String Url { get; set; }
        /// <summary>
        /// 默认回复
        /// </summary>
        public String DefaultReply { get; set; }
        /// <summary>
        /// Filled by _GetBO from the Db column. _SetBO does not write it, so assigning it on an
        /// object does not change what Save puts into row 0.
        /// </summary>
        public String Db { get; set; }

        /// <summary>
        /// Starts new objects with MpType 1. _GetBO's object initializer runs after this
        /// constructor, so loaded objects carry the stored MpType instead.
        /// </summary>
        public WxMp()
        {
            MpType = 1;
        }
    }
    /// <summary>
    /// 仓库-WxMp
    /// </summary>
    public class WxMpRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// 不带参数的初始化方法。
        /// </summary>
        public WxMpRepository()
        {
            // Registers the layout first, so the connecting constructor and every query find
            // MainTable ready.
            Init_();
        }

        /// <summary>
        /// 连接的初始化方法。
        /// </summary>
        /// <param name="st">连接对象</param>
        public WxMpRepository(CESTypeConnState st)
            : this()
        {
            // Runs after the parameterless constructor through this().
            Connect(st);
        }

        /// <summary>
        /// Hides the base Connect. The "ESSystem" passed here matches the last argument given to
        /// SetTableName in Init_.
        /// </summary>
        public new void Connect(CESTypeConnState st)
        {
            base.Connect(st, "ESSystem", "");
        }


        /// <summary>
        /// 实始化。
        /// </summary>
        protected override void Init_()
        {
            // Passes a second name, ES_v_WxMp, beside ES_WxMp. The column names registered below
            // are the keys used by _GetBO, _SetBO and the filters.
            MainTable.SetTableName("ES_WxMp", "ES_v_WxMp", "", "", "ESSystem");
            MainTable.AddField("Id", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, true, CESEnum_SysId.SysIdWxMp, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("Name", CLDBCommon.ESDataTypes.dtString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("EsAppId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("MpType", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("WxAccount", CLDBCommon.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("WxAppId", CLDBCommon.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("WxAppSecret", CLDBCommon.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("Token", CLDBCommon.ESDataTypes.dtString, "", "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("EncodingAESKey", CLDBCommon.ESDataTypes.dtString, "", "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("Url", CLDBCommon.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("DefaultReply", CLDBCommon.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            // Db is the only field here registered with true as the eighth argument, and it is
            // also the only field left out of _SetBO.
            MainTable.AddField("Db", CLDBCommon.ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// Builds a WxMp from result row i, which must be less than MainTable.RecordNum. GetAll
        /// reads every row and GetOne reads row 0.
        /// </summary>
        private WxMp _GetBO(int i = 0)
        {
            WxMp x = new WxMp() 
            {
                Id = MainTable.GetFldValue<int>("Id", i),
                Name = MainTable.GetFldValue<String>("Name", i),
                EsAppId = MainTable.GetFldValue<int>("EsAppId", i),
                MpType = MainTable.GetFldValue<int>("MpType", i),
                WxAccount = MainTable.GetFldValue<String>("WxAccount", i),
                WxAppId = MainTable.GetFldValue<String>("WxAppId", i),
                WxAppSecret = MainTable.GetFldValue<String>("WxAppSecret", i),
                Token = MainTable.GetFldValue<String>("Token", i),
                EncodingAESKey = MainTable.GetFldValue<String>("EncodingAESKey", i),
                Url = MainTable.GetFldValue<String>("Url", i),
                DefaultReply = MainTable.GetFldValue<String>("DefaultReply", i),
                Db = MainTable.GetFldValue<String>("Db", i),
            };
            // Keeps the loaded key so that _SetBO can pass both the current Id and the Id as it
            // was read.
            x.Id_0 = x.Id;

            return x;
        }

        /// <summary>
        /// Copies x into row i, and Save always passes 0. Every property except Db is written, with
        /// Id sent together with Id_0.
        /// </summary>
        private void _SetBO(WxMp x, int i = 0)
        {
            MainTable.SetFldValue("Id", x.Id, x.Id_0, i);
            MainTable.SetFldValue("Name", x.Name, i);
            MainTable.SetFldValue("EsAppId", x.EsAppId, i);
            MainTable.SetFldValue("MpType", x.MpType, i);
            MainTable.SetFldValue("WxAccount", x.WxAccount, i);
            MainTable.SetFldValue("WxAppId", x.WxAppId, i);
            MainTable.SetFldValue("WxAppSecret", x.WxAppSecret, i);
            MainTable.SetFldValue("Token", x.Token, i);
            MainTable.SetFldValue("EncodingAESKey", x.EncodingAESKey, i);
            MainTable.SetFldValue("Url", x.Url, i);
            MainTable.SetFldValue("DefaultReply", x.DefaultReply, i);
        }

        #endregion 私有方法

        #region 公开方法

        /// <summary>
        /// 得到
        /// </summary>
        /// <returns></returns>
        public List<WxMp> GetAll(int appId=-1)
        {
            List<WxMp> st = new List<WxMp>();
            ClearValuesAndFilter();
            // The default of -1 means no filter, so every WxMp is loaded. For example, GetAll()
            // returns all records, while GetAll(3) returns only those with EsAppId 3. An EsAppId
            // of -1 can therefore never be selected through this method.
            if (appId != -1) MainTable.SetFilter("EsAppId", appId, "=");
            // GetList(true) is the base method. An empty list comes back both when it fails and
            // when nothing matches.
            if (!GetList(true))
                return st;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                st.Add(_GetBO(i));
            }
            return st;
        }
        
        /// <summary>
        /// 得到单个对象实体
        /// </summary>
        /// <param name="Id">Id</param>
        /// <returns></returns>
        public WxMp GetOne(int id)
        {
            // 过滤器
            ClearValuesAndFilter();
            // The parameterless GetOne below is the base query, not this method. A null result
            // means that query returned false.
            MainTable.SetFilter("Id", id, "=");

            // 进行查询
            if (!GetOne())
                return null;
            return _GetBO(0);
        }        

        /// <summary>
        /// 删除记录对象实体
        /// </summary>
        /// <param name="Id">Id</param>
        public bool Delete(int id)
        {
            // Shared by reference with BeginTrans and CommitTrans, then passed to EndTrans in
            // finally, which runs on every return and on exceptions.
            bool valOut=false;
            try
            {
                BeginTrans(ref valOut);

                // 过滤器
                ClearValuesAndFilter();
                // Only the row with this Id is matched, and no second delete follows, unlike
                // WxMpMenuRepository.Delete.
                MainTable.SetFilter("Id", id, "=");
                // 删除本身
                if (!Delete(true))
                    return false;

                // The commit result is returned. A false from the base Delete(true) returns before
                // CommitTrans is reached.
                return CommitTrans(ref valOut);
            }
            catch (Exception ex) {
                // Exceptions become an error entry carrying the message, plus a false result.
                SetErr("Error in WxMpRepository.Delete: " + ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(valOut);                
            }
        }       

        /// <summary>
        /// 保存记录对象实体
        /// </summary>
        /// <param name="t">实体对象</param>
        public bool Save(WxMp x)
        {
            bool valOut=false;
            try
            {
                BeginTrans(ref valOut);

                // Clearing and filling row 0 happen after BeginTrans and inside the try block, so
                // an exception from _SetBO is also caught and recorded through SetErr.
                ClearValuesAndFilter();
                _SetBO(x, 0);

                // An Id of 0 means insert. Any other value means update.
                if (x.Id == 0)
                {
                    if (!Add(true))
                        return false;
                    // The generated key is read back from row 0 after Add, so a new WxMp passed
                    // with Id 0 comes back holding its stored Id, while Id_0 stays 0.
                    x.Id = MainTable.GetFldValue<int>("Id",0);
                }
                else
                {
                    if (!Update(true))
                        return false;
                }

                // The commit result is the method's result, and EndTrans then runs in finally.
                return CommitTrans(ref valOut);                
            }
            catch (Exception ex) {
                SetErr("Error in WxMpRepository.Save: " + ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(valOut);                
            }
        }

        #endregion

        /// <summary>
        /// Empty base hooks. Mapping is done by _GetBO and _SetBO instead.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
