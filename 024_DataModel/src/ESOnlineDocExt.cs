/*
 * Defines the request and response exchanged with the ESWeb online document endpoint. A request
 * holds the database, document id, operation, a Unix-time stamp and the service settings. It
 * travels as SM4-encrypted JSON, made by ToSM4 and read back by the sign-taking constructor. A
 * response holds an error code, a message and an optional reading URL.
 */
using System;
using System.Web;
using CLDBCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

// 互联网智能内容服务API接口

public class ESOnlineDocReq
{
    public string Db;
    public int DocId;
    public int Op;
    public string Timestamp;

    //系统设置
    public ESDmOnline Setting;

    public ESOnlineDocReq()
    {

    }
    public ESOnlineDocReq(string db, int docId, CesEnum_OnlineDocOp op, ESDmOnline setting)
    {
        Db = db;
        DocId = docId;
        Op = (int)op;
        // Timestamp is whole seconds since the Unix epoch in UTC: 90.7 seconds after it gives
        // "90".
        Timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(); ;
        Setting = setting;
    }
    public ESOnlineDocReq(string sign)
    {
        // Decrypts the sign, deserializes the JSON into a request and copies each field onto this
        // instance.
        ESOnlineDocReq req = JsonConvert.DeserializeObject<ESOnlineDocReq>(DBHelper.DecryptSM4(sign, ""));
        Db = req.Db;
        DocId = req.DocId;
        Op = req.Op;
        Timestamp = req.Timestamp;
        Setting = req.Setting;
    }

    public string ToSM4()
    {
        return DBHelper.EncryptSM4(JsonConvert.SerializeObject(this), "SM4_KEY_PLACEHOLDER");
    }
}

public class ESOnlineDocResp
{
    public int Errcode;
    public string Errmsg;
    public string OnlineReadUrl;

    public ESOnlineDocResp()
    {

    }
    public ESOnlineDocResp(string errmsg)
    {
        // A message-only response uses error code 999, which callers treat as failure because only
        // 0 means success.
        Errcode = 999;
        Errmsg = errmsg;
    }
    public ESOnlineDocResp(int errcode, string errmsg)
    {
        Errcode = errcode;
        Errmsg = errmsg;
    }
    public ESOnlineDocResp(int errcode, string errmsg, string onlineReadUrl)
    {
        Errcode = errcode;
        Errmsg = errmsg;
        OnlineReadUrl = onlineReadUrl;
    }
}
