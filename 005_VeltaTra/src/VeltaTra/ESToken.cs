/*
 * Stores device tokens in the ES_Token table through the BOSet base. Create makes a token with a
 * device name and saves it. The private Save then chooses between inserting and updating based on
 * ExistsInDB. Items loaded by GetOne are marked as existing, so UpdState always reaches the update
 * path, which writes only UserLogin and State. Inserting a new token also calls Clear, which
 * deletes every token created more than an hour earlier. Every public method reports failure
 * through SetErr and a false or null result rather than by throwing.
 */
using System;
using CLDBCommon;
using ESBasic;

namespace VeltaTra
{
    public class ESToken:BOItem
    {
        public string Token = "";
        public string DevName = "";
        public string UserLogin = "";
        /// <summary>
        /// New tokens start as NotInUse; UpdState is the only method here that moves a token to
        /// another state.
        /// </summary>
        public ESEnum_TokenState State = ESEnum_TokenState.NotInUse;
        /// <summary>
        /// Persisted by Init_, but the value saved comes from the database clock function written
        /// in _SetBO and Add_, not from this field.
        /// </summary>
        internal DateTime CreateTime;

        internal override void AfterSave_()
        {
        }
    }

    public enum ESEnum_TokenState
    {
        /// <summary>
        /// 未使用状态：Token生成后将处于此状态
        /// </summary>
        NotInUse = 0,
        /// <summary>
        /// 已登录状态
        /// </summary>
        Logined = 1,
        /// <summary>
        /// 已退出状态
        /// </summary>
        Unlogined = 2,
        /// <summary>
        /// The aliases reuse the three base values, so the int stored in State reads back as 0, 1
        /// or 2. After a round trip through the table, an alias cannot be told apart from its base
        /// member.
        /// </summary>
        Inited = NotInUse, UserInput = Logined, ES_LOGINED = Logined, authed = Logined,
    }

    public class ESTokenRepo : BOSet
    {
        public ESTokenRepo()
        {
            // Field registration must happen before any query, because _GetBO and _SetBO read and
            // write the columns by the names registered in Init_.
            Init_();
        }

        protected override void Init_()
        {
            // Registers five columns whose names match the ESToken fields one to one. A column
            // added here also needs matching lines in _GetBO and _SetBO.
            SetMainTable("ES_Token", "", "", "", "", "");

            AddFldInMain("Token", ESDataTypes.String, "", "", 0, true, CESEnum_SysId.none, false,
                "", "", 0, false, true, "", false, false, false);

            AddFldInMain("DevName", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false,
                             "", "", 0, false, true, "", false, false, false);

            AddFldInMain("UserLogin", ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false,
             "", "", 0, false, true, "", false, false, false);

            AddFldInMain("State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false,
                 "", "", 0, false, true, "", false, false, false);

            AddFldInMain("CreateTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false,
                 "", "", 0, false, true, "", false, false, false);
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }

        private ESToken _GetBO(int index = 0)
        {
            ESToken info = new ESToken();
            // Marking the item as loaded makes a later Save take the update path instead of
            // inserting a duplicate row.
            info.ExistsInDB = true;
            info.Token = this.MainTable.GetFldValue<string>("Token", index, false);
            info.DevName = this.MainTable.GetFldValue<string>("DevName", index, false);
            info.UserLogin = this.MainTable.GetFldValue<string>("UserLogin", index, false);
            // The int is cast straight to the enum. A stored value outside 0–2 becomes an unnamed
            // enum value instead of raising an error.
            info.State = (ESEnum_TokenState)this.MainTable.GetFldValue<int>("State", index, false);
            info.CreateTime = this.MainTable.GetFldValue<DateTime>("CreateTime", index, false);
            
            return info;
        }

        private void _SetBO(ESToken it, int index = 0)
        {
            this.MainTable.SetFldValue("Token", it.Token, index, false, null,
                 Enum_FldValueState.normal, true, false, true);

            this.MainTable.SetFldValue("DevName", it.DevName, index, false, null,
                 Enum_FldValueState.normal, true, false, true);

            this.MainTable.SetFldValue("UserLogin", it.UserLogin, index, false, null,
                 Enum_FldValueState.normal, true, false, true);

            this.MainTable.SetFldValue("State", (int)it.State, index, false, null,
                 Enum_FldValueState.normal, true, false, true);

            // CreateTime is written as a database function in plainText state, so the database
            // clock supplies the time for every save.
            this.MainTable.SetFldValue("CreateTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, this.m_oConnState.dbmsType), index, false, null,
                Enum_FldValueState.plainText, true, false, true);
        }

        /// <summary>
        /// 根据token字符串返回Token实体
        /// </summary>
        public ESToken GetOne(string token)
        {
            try
            {
                // Clears earlier values and filters first, so a previous query cannot narrow this
                // lookup.
                ClearValuesAndFilter();

                this.MainTable.SetFilter("Token", token, "=", null, false);
                if (!GetOne(false, "", "", true, false))
                {
                    // Any error raised here lands in the catch below, which turns it into an error
                    // message and a null result.
                    ThrowError(ErrInfo);
                }

                return _GetBO();

            }
            catch (Exception ex)
            {
                SetErr("Error in ESTokenRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed,"");
                return null;
            }
        }

        /// <summary>
        /// 更新Token的状态
        /// </summary>
        public bool UpdState(string token, string userLogin, ESEnum_TokenState state)
        {            
            ESToken info = GetOne(token);
            // An unknown token yields false; the error text is already set by GetOne.
            if (info == null) return false;

            info.State = state;
            info.UserLogin = userLogin;
            return Save(info);
        }

        /// <summary>
        /// 新建一个带有设备名的Token。
        /// </summary>
        public ESToken Create(string devName)
        {
            // ExistsInDB is not set here, so Save treats the item as new and calls Add_, which
            // also generates the Token.
            ESToken info = new ESToken();            
            info.DevName = devName;
            info.CreateTime = DateTime.Now;            

            if (Save(info))
            {
                return info;
            }
            return null;
        }

        private bool Save(ESToken it)
        {
            bool startTrans = false;
            try
            {
                // BeginTrans sets startTrans by reference. The finally block passes it to EndTrans
                // on every exit, including the early return false from Add_.
                BeginTrans(ref startTrans);
                if (!it.ExistsInDB)
                {
                    if (!Add_(it))
                    {
                        return false;
                    }
                }
                else
                {
                    _SetBO(it, 0);
                    // Only UserLogin and State are listed, so Token, DevName and CreateTime stay
                    // as stored.
                    if (!Update(true, "", false, "UserLogin,State"))
                    {
                        ThrowError(ErrInfo);
                    }
                }

                return CommitTrans(ref startTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESTokenRepo.Save:" + ex.Message, CESEnum_ErrType.Customed,"");
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }

        private bool Add_(ESToken it,int times = 0)
        {
            // A caller-supplied token is kept; only an empty one is replaced by a 10-character
            // random number string.
            if (string.IsNullOrEmpty(it.Token))
            {
                it.Token = Pubfunc.RandomNumberStr(10);
            }

            _SetBO(it, 0);

            // Overwrites the CreateTime set by _SetBO with the system date-time function, again as
            // plain text.
            this.MainTable.SetFldValue("CreateTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null,
                Enum_FldValueState.plainText, true, false, true);

            // On a uniqueness clash, a new random token is drawn and the method recurses. Tracing
            // times from 0, the checks run with times 0 through 5, so at most six checks are made
            // before false is returned.
            if (!this.MainTable.CheckUnique(0, false))
            {
                it.Token = Pubfunc.RandomNumberStr(10);
                times++;
                if (times > 5)
                {
                    return false;
                }
                return Add_(it, times);
            }

            if (!this.Add(true, "", true))
            {
                ThrowError(this.ErrInfo);
            }

            // This is the public Clear, not a value reset. It opens its own transaction and
            // deletes tokens older than one hour, so each insert also prunes expired ones.
            this.Clear();

            return true;
        }

        /// <summary>
        /// 清除过期Token
        /// </summary>
        public bool Clear()
        {
            bool startTrans = false;
            try
            {
                // Clears values and filters first so the delete is not affected by a filter left
                // over from an earlier call.
                this.ClearValuesAndFilter();
                this.BeginTrans(ref startTrans);
                // The default statement uses DATEADD and getdate; PostgreSQL and OpenGauss get an
                // interval expression with the same one-hour cutoff.
                String sql = "delete from ES_Token where CreateTime < DATEADD(HOUR,-1, getdate())";
                if (m_oDba.DBMSType == DBMSTypes.PostgreSQL || m_oDba.DBMSType == DBMSTypes.OpenGauss)
                {
                    sql = "delete from ES_Token where CreateTime < now() - '1 hour'::INTERVAL";
                }

                m_oDba.ExecSql(ref sql, null, "", false, 1, 0);      
                if (!this.CommitTrans(ref startTrans)) return false;
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTokenRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }


        /// <summary>
        /// 删除一个Token
        /// </summary>
        public bool Delete(string token)
        {
            bool startTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref startTrans);
                // Filters on the exact token, so an unknown token deletes nothing rather than
                // everything.
                this.MainTable.SetFilter("Token", token, "=", null, false);
                if (!this.Delete(true, false, true))
                {
                    ThrowError(this.ErrInfo);
                }

                if (!this.CommitTrans(ref startTrans)) return false;
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESTokenRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(startTrans);
            }
        }
    }
}
