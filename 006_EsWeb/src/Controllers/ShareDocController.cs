/*
 * Serves share-document endpoints for authenticated callers. GetShareDoc checks that sharing is
 * enabled both in the system settings and on the case's template, builds the share server's
 * host:port addresses, and returns them with the caller's session id, auth token and database
 * schema. CheckStackBeUpd lists update stack entries for a case against its open time. The last
 * two actions run SM4 with one shared constant key, so output of one round-trips through the
 * other. Every repository is connected with the same st context before use.
 */
using VeltaTra;
using EsWeb.Utility;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace EsWeb.Controllers
{
    [Auth]
    public class ShareDocController : BaseApiController
    {
        /// <summary>
        /// Key shared by ShareDocEncrypt and ShareDocDecrypt; changing it makes earlier ciphertext
        /// undecryptable.
        /// </summary>
        const String cstCiper = "<SM4_KEY_PLACEHOLDER>";

        public ApiResult GetShareDoc()
        {
            string rcId = Request["rcId"];
            // When CheckWbExists reports true for this case, sharing is refused outright.
            if (CheckWbExists(rcId, false))
            {
                return Api(new { Result = false });
            }

            ESSysSettingRepo r = new ESSysSettingRepo();
            r.Connect(st, "", "");
            ESShareDocSetting setting = r.GetShareDocSetting();
            if (setting == null)
            {
                EchoError(r);
            }
            if (!setting.UseShareDoc)
            {
                return Api(new { Result = false });
            }

            string rtId = Request["rtId"];
            // These three values are not template ids; the real RtId is read from the case record
            // named by rcId.
            if (rtId == "todo" || rtId == "redo" || rtId == "open")
            {
                cRepCaseRepo cr = new cRepCaseRepo();
                cr.Connect(st, "", "");
                cRepCase rc = cr.GetOne(rcId);
                if (rc == null)
                {
                    return Api(new { Result = false });
                }
                rtId = rc.RtId;
            }
            if (String.IsNullOrEmpty(rtId))
            {
                return Api(new { Result = false });
            }
            
            cTmpRepo tr = new cTmpRepo();
            tr.Connect(st, "", "");
            cTmp tm = tr.GetOne(rtId, CESEnum_KeyName.RtId, false, false);
            if (tm == null)
            {
                EchoError(tr);
            }

            bool enshare = tm.Prop.EnableShareDoc;
            if (!enshare)
            {
                return Api(new { Result = false });
            }

            string host = "";
            string setHost = Util.GetSetting("Host");
            if(!ComputerHelper.IsLocalHost(setHost))
            {
                host = setHost;
            }
            else
            {
                host = Request.GetHost();
                if (host.Contains(":"))
                {
                    host = host.ToArray(":")[0];
                }
                if (host.ToLower() == "localhost")
                {
                    host = "127.0.0.1";
                }
            }
            // The port is chosen per host by the share settings.
            int port = setting.GetConnPort(host);
            string shareAddress = $"{host}:{port.ToString()}";
            string shareAddress1 = "";
            // HTTPS pages need the SSL share port too, so without ShareDocUseSSL the whole call
            // fails; over HTTP Address1 stays empty.
            if (Request.IsHttps)
            {
                if (!setting.ShareDocUseSSL)
                {
                    return Api(new { Result = false });
                }
                int portssl = setting.GetConnPortSSL(host);
                shareAddress1 = $"{host}:{portssl.ToString()}";
            }

            return Api( new { 
                Result = enshare, 
                Address = shareAddress,
                Address1 = shareAddress1,
                SessionId = st.loginInfo.sesId,
                Token = st.loginInfo.authToken,
                DBSchema = st.db
            });
        }

        public ApiResult CheckStackBeUpd()
        {
            string rcId = Request["rcId"];
            DateTime openTime = Request["OpenTime"].ToDateTime();
            ESShareDocRepo r = new ESShareDocRepo();
            r.Connect(st, "", "", "");
            // Entries are selected relative to openTime; a null list signals a repository failure,
            // whose error code and text are returned.
            List<ESShareDocUpdStack> stacks = r.GetUpdStack(rcId, openTime);
            if (stacks == null)
            {
                return Api(r.ErrNumber, r.ErrDescription);
            }
            return Api(stacks);
        }

        public ApiResult ShareDocEncrypt()
        {
            string cipher = DBHelper.EncryptSM4(Request["msg"], cstCiper);
            return Api(cipher);
        }

        public ApiResult ShareDocDecrypt()
        {
            string content = DBHelper.DecryptSM4(Request["msg"], cstCiper);
            return Api(content);
        }
    }
}
