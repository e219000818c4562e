/*
 * Stores the online document service settings, one ES_DMOnline row per platform, and opens a
 * document through that service. GetEnableOne loads the enabled settings row, and UpdateToken
 * rewrites a platform's access token and expiry. CallOnlineDoc reads the ESWeb address from the
 * home settings and checks the enabled settings. It encrypts a request into a Sign header and
 * posts it to ESWeb. It then records a document log entry and reports success from the response's
 * error code.
 */
using System;
using System.Data.SqlTypes;
using System.Collections.Generic;
using CLDBCommon;
using DataModel;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

// 在线文档服务配置兼管理
public class ESDmOnlineRepo : BOSet
{

    //实例化后需要调用Connect方法
    //自动设置operator为正在connect的operator
    public void Connect(CESTypeConnState st)
    {
        base.Connect(st, "", "");
    }


    public ESDmOnlineRepo() : base()
    {
        Init_();
    }

    public ESDmOnlineRepo(CESTypeConnState st) : base()
    {
        Init_();
        Connect(st);
    }

    #region Init...
    protected override void Init_()
    {
        //和Init_每个都要做的事情(两个Init_的差别), 生成主从表的实例

        base.SetMainTable("ES_DMOnline", "", "", "", "", "");
        base.AddFldInMain("PlatformId", ESDataTypes.Int, "", "", 0, isPk: true);
        base.AddFldInMain("Url", ESDataTypes.String, "", "", 256);
        base.AddFldInMain("AppKey", ESDataTypes.String, "", "", 256);
        base.AddFldInMain("AppSecret", ESDataTypes.String, "", "", 256);
        base.AddFldInMain("Account", ESDataTypes.String, "", "", 256);
        base.AddFldInMain("AccessToken", ESDataTypes.String, "", "", 256);
        base.AddFldInMain("TokenExpDate", ESDataTypes.DateTime, "", "", 0);
        base.AddFldInMain("Enable", ESDataTypes.Int, "", "", 0);

    }


    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    private void _SetBO(ESDmOnline x, int index = 0)
    {
        base.MainTable.SetFldValue("PlatformId", x.PlatformId, index);
        base.MainTable.SetFldValue("Url", x.Url, index);
        base.MainTable.SetFldValue("AppKey", x.AppKey, index);
        base.MainTable.SetFldValue("AppSecret", x.AppSecret, index);
        base.MainTable.SetFldValue("Account", x.Account, index);
        base.MainTable.SetFldValue("AccessToken", x.AccessToken, index);
        base.MainTable.SetFldValue("TokenExpDate", x.TokenExpDate, index);
        // Enable is stored as 1 or 0. On reading, only 1 counts as enabled.
        base.MainTable.SetFldValue("Enable", x.Enable == true ? 1 : 0, index);
    }

    private ESDmOnline _GetBO(int index = 0)
    {
        ESDmOnline x = new ESDmOnline();
        x.ExistsInDB = true;

        x.PlatformId = base.MainTable.GetFldValue<int>("PlatformId", index);
        x.Url = base.MainTable.GetFldValue<string>("Url", index);
        x.AppKey = base.MainTable.GetFldValue<string>("AppKey", index);
        x.AppSecret = base.MainTable.GetFldValue<string>("AppSecret", index);
        x.Account = base.MainTable.GetFldValue<string>("Account", index);
        x.AccessToken = base.MainTable.GetFldValue<string>("AccessToken", index);
        x.TokenExpDate = base.MainTable.GetFldValue<DateTime>("TokenExpDate", index);
        x.Enable = base.MainTable.GetFldValue<int>("Enable", index) == 1;

        return x;
    }
    #endregion

    /// <summary>
    /// Returns whether an enabled settings row can be loaded. Exceptions become false with the
    /// error set.
    /// </summary>
    public bool HasEnableOne()
    {
        try
        {
            base.ClearErr();
            base.ClearValuesAndFilter();

            return GetEnableOne() != null;
        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            return false;
        }
    }

    public ESDmOnline GetEnableOne()
    {
        base.ClearErr();
        base.ClearValuesAndFilter();

        // Filters on Enable = 1 and reads row 0, so if several platforms are enabled, the first
        // row returned is used.
        base.MainTable.SetFilter("Enable", 1);

        if (!base.MainTable.GetOne())
            return null;
        //判断配置表未连接网盘
        if (base.MainTable.RecordNum == 0)
        {
            base.SetErr(ResourceExternal.LoadResString("R1075", "请先配置云文档接口参数"));
            return null;
        }

        ESDmOnline info = _GetBO(0);
        info.AfterSave_();
        return info;
    }

    /// <summary>
    /// Changes only the AccessToken and TokenExpDate columns, on rows whose PlatformId matches.
    /// Other settings stay as stored.
    /// </summary>
    public bool UpdateToken(int platformId,string token, DateTime expDate)
    {
        bool transOwner = false;
        try
        {
            base.ClearErr();
            base.ClearValuesAndFilter();
            base.BeginTrans(ref transOwner);

            base.MainTable.SetFilter("PlatformId", platformId);
            base.MainTable.SetFldValue("AccessToken", token);
            base.MainTable.SetFldValue("TokenExpDate", expDate);
            if (!base.MainTable.UpdateByFilter("AccessToken,TokenExpDate"))
            {
                base.SetErr(base.MainTable.ErrInfo);
                return false;
            }
            return base.CommitTrans(ref transOwner);
        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            base.RollbackTrans(ref transOwner);
            return false;
        }
        finally
        {
            base.EndTrans(transOwner);
        }
    }

    public bool CallOnlineDoc(int docId, CesEnum_OnlineDocOp op, ref ESOnlineDocResp resp)
    {
        try
        {
            ESHomeRepo eshomeRepo = new ESHomeRepo();
            eshomeRepo.Connect(st, "", "");
            ESHome esHomeInfo = eshomeRepo.GetOne();
            if (esHomeInfo == null)
            {
                base.SetErr(eshomeRepo.ErrInfo);
                return false;
            }

            string esWebUrl = esHomeInfo.ESWebUrl;
            if (string.IsNullOrEmpty(esWebUrl))
            {
                base.SetErr(ResourceExternal.LoadResString("1076", "请先到系统管理中设置ESWeb地址"));
                return false;
            }
            // A trailing slash is added when missing, so the base address and OnlineDoc/OnlineRead
            // join into one valid path.
            if (!esWebUrl.EndsWith("/"))
                esWebUrl += "/";


            // Checks run in order: ESWeb address, enabled settings, Url, AppKey, AppSecret,
            // Account. The first one missing sets its message and returns false.
            ESDmOnline setting = GetEnableOne();
            if (setting == null)
                return false;
            if (string.IsNullOrEmpty(setting.Url))
            {
                base.SetErr(ResourceExternal.LoadResString("1077", "请先设置云文档Url"));
                return false;
            }
            if (string.IsNullOrEmpty(setting.AppKey))
            {
                base.SetErr(ResourceExternal.LoadResString("1078", "请先设置云文档AppKey"));
                return false;
            }
            if (string.IsNullOrEmpty(setting.AppSecret))
            {
                base.SetErr(ResourceExternal.LoadResString("1079", "请先设置云文档AppSecret"));
                return false;
            }
            if (string.IsNullOrEmpty(setting.Account))
            {
                base.SetErr(ResourceExternal.LoadResString("1080", "请先设置云文档Account"));
                return false;
            }

            ESOnlineDocReq req = new ESOnlineDocReq(st.db, docId, op, setting);
            // The request, including the settings, is serialized and encrypted. Line breaks are
            // stripped from the result because HTTP header values cannot carry CR or LF.
            string sign = req.ToSM4();

            Dictionary<string, string> heads = new Dictionary<string, string>();
            heads.Add("Sign", sign.Replace("\r", "").Replace("\n", ""));
            string ret = "";

            // Only Read sends a request: it posts to OnlineDoc/OnlineRead on the ESWeb address.
            // Other operations leave ret empty.
            switch ((CesEnum_OnlineDocOp)op)
            {
                case CesEnum_OnlineDocOp.Read:
                    string path = string.Format("{0}OnlineDoc/OnlineRead", esWebUrl);
                    ret = ESHttpHelper.Call(path, "", "", heads, "post", true);
                    break;
                default:
                    break;
            }
            resp = JsonConvert.DeserializeObject<ESOnlineDocResp>(ret);

            ESDmDocRepo docRepo = new ESDmDocRepo();
            docRepo.Connect(st);
            ESDmDoc doc = docRepo.GetOne(docId);
            // A document log entry is written before Errcode is checked, so failed opens are
            // logged too, with the response's error message as the description. When the document
            // id is not found, no entry is written.
            if (doc != null)
            {
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1081", "打开云文档"),
                    resp.Errcode==0? "成功": resp.Errmsg,
                    doc.DocId, CESENUM_DMLOG_OBJTYPE.ObjectDoc, CESENUM_DMLOG_OPTYPE.Read,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1082", "云文档打开 @ ( @ ), 版本号:  @ , 路径:  @"), doc.DocName, doc.FilenameUser, doc.Version, doc.PathName),
                    doc.RepositoryId, doc.PathId, "", doc.Revision);
            }

            // Errcode 0 means success. Any other code returns false with Errmsg as the error.
            if (resp.Errcode != 0)
            {
                base.SetErr(resp.Errmsg);
                return false;
            }
            else
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            base.SetErr(ex);
            return false;
        }
    }
}
