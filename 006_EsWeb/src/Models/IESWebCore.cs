/*
 * GetInstance creates a shared instance on its first call, but the public constructor also allows
 * separate instances, each with its own error object. UserCanNewCase answers a permission check by
 * delegating to cACMgr, and failures surface through err.
 */
using ESBasic;
using System;

using ESBasic.Loggers;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace EsWeb.Models
{
    public class IESWebCore 
    {
        private static IESWebCore m_instance = null;


        //取得实例
        public static IESWebCore GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new IESWebCore();
            }
            return m_instance;
        }

        private CESError m_err;
        public CESError err
        {
            get
            {
                return m_err;
            }
        }
        public IESWebCore()
        {
            m_err = new CESError();
        }



        public bool UserCanNewCase(CESTypeConnState conn, string rtId, int userId, ref cUserTmpAcl userTmpAcl)
        {

            // An AnyOne login is refused before any connection is made.
            if(conn.loginInfo.loginType == CESEnum_LoginType.AnyOne)
                return false;


            try
            {
                cACMgr acMgr = new cACMgr();
                acMgr.Connect(conn, "", "");

                string collectionLimit = "";
                // The collection limit filled by cACMgr is discarded; only the result and
                // userTmpAcl reach the caller.
                return acMgr.UserCanNewCase(CESEnum_KeyName.RnId, rtId, userId, ref collectionLimit, ref userTmpAcl);

            }
            catch (Exception ex)
            {
                // Exceptions are stored in err with number -1 and reported as false.
                m_err.SetError(ex, -1, CESEnum_ErrType.ProtectedByPw);
                return false;
            }

        }


    }


}
