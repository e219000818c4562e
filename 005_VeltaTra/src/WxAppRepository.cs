/*
 * Loads, saves and deletes app configuration rows in table ES_WxApp (view ES_v_WxApp) and maps
 * them to WxApp_ objects. The connection is opened with "ESSystem" as an extra argument. Every
 * public method works on the one shared MainTable, clearing its values and filters first, so calls
 * on one instance must not interleave. Reads go through _GetBO, which also records the loaded key
 * as Id0 and keeps a text form of the row. Save2DB and both Delete overloads run in a transaction
 * that EndTrans closes in finally, and they catch exceptions, returning false with the message
 * stored via SetErr.
 */
using CLDBCommon;

public class WxAppRepository : BOSet
{
    // public
    public WxAppRepository()
    {
        Init_();
    }

    public WxAppRepository(CESTypeConnState st) : this()
    {
        Connect(st, "ESSystem");
    }

    /// <summary>
    /// Shared tail of the single-row lookups, so the caller must have cleared and set the filters
    /// already. A failed query sets the error and returns null. Otherwise it maps the row at index
    /// 0, relying on GetOne's result alone and not on RecordNum.
    /// </summary>
    private WxApp_? _GetOneFilterExists()
    {
        WxApp_? ret = null;
        if ( MainTable.GetOne() )
        {
            ret = _GetBO(0);
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }
        return ret;
    }

    /// <summary>
    /// AppType is always filtered, defaulting to 0, while AgentId is filtered only when nonzero.
    /// For example, (5, 0, 0) matches AppId 5 of type 0 with any AgentId.
    /// </summary>
    public WxApp_? GetOneByAppId(int appId, int appType = 0, int agentId = 0)
    {
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilter("AppId", appId);
        MainTable.SetFilter("AppType", appType);
        if(agentId != 0)
        {
            MainTable.SetFilter("AgentId", agentId);
        }
        return _GetOneFilterExists(); 
    }

    public WxApp_? GetOne(int id)
    {
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilter("Id", id); 
        return _GetOneFilterExists();
    }

    /// <summary>
    /// Matches WxAppName exactly; this is one of the two columns registered through AddAk in Init_.
    /// </summary>
    public WxApp_? GetOne(string name)
    {
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilter("WxAppName", name); 
        return _GetOneFilterExists();
    }

    /// <summary>
    /// Picks insert or update from wxapp.Existing, that is, whether Id is nonzero. After a
    /// successful insert, the new Id is written into both Id and the key value. A later Save2DB on
    /// the same object therefore updates instead of inserting again.
    /// </summary>
    public bool Save2DB(WxApp_ wxapp)
    {
        bool beginTran = false;
        try
        {
            // beginTran is passed by ref through BeginTrans and CommitTrans. EndTrans in finally
            // sees it on every exit path, including the early returns and the catch.
            BeginTrans(ref beginTran);

            ClearValuesAndFilter();
            // _SetBO fills MainTable from every property before either branch, including the key
            // pair Id and Id0.
            _SetBO(wxapp); 
            if(!wxapp.Existing)
            {
                if(MainTable.Add2DB() == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // Reads back the Id left in MainTable by Add2DB, so the caller's object carries
                // the key of the inserted row.
                wxapp.Id = MainTable.GetFldValue<int>("Id");
                wxapp.SetKeyValue(MainTable.GetFldValue<int>("Id"));
            }
            else
            {
                // An update writes only these columns. AppId, Db, WxAppName and AppType, though
                // set by _SetBO, stay unchanged in the stored row, so edits to those properties
                // are not persisted by an update.
                string flds = "CorpId,AgentId,Secret,AdminSecret,Token,EncodingAESKey,CustomMenu,RedirectDomain,Url,UpdTime,ScanLogin";
                if(MainTable.Update2DB(-1, "", flds) == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }

            // The CommitTrans result is returned directly, so a failed commit also yields false.
            return CommitTrans(ref beginTran);
        }
        catch(Exception ex)
        {
            SetErr("Error in WxAppRepository.Save2DB: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(beginTran);
        }
    }

    /// <summary>
    /// Deletes by wxapp.Id only and leaves the object untouched, so its Existing still reports true
    /// afterwards.
    /// </summary>
    public bool Delete(WxApp_ wxapp)
    {
        bool beginTran = false;
        try
        {
            BeginTrans(ref beginTran);

            ClearValuesAndFilter();
            MainTable.SetFilter("Id", wxapp.Id);
            if(!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref beginTran);
        }
        catch(Exception ex)
        {
            SetErr("Error in WxAppRepository.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(beginTran);
        }
    }

    // private
    private void _SetBO(WxApp_ wxapp)
    {
        // Id is set together with Id0, the key recorded by SetKeyValue when the object was loaded
        // or inserted.
        MainTable.SetFldValue("Id", wxapp.Id, wxapp.Id0, 0);
        MainTable.SetFldValue("AppId", wxapp.AppId);
        MainTable.SetFldValue("Db", wxapp.Db);
        MainTable.SetFldValue("CorpId", wxapp.CorpId);
        MainTable.SetFldValue("AgentId", wxapp.AgentId);
        MainTable.SetFldValue("WxAppName", wxapp.WxAppName);
        MainTable.SetFldValue("Token", wxapp.Token);
        MainTable.SetFldValue("EncodingAESKey", wxapp.EncodingAESKey);
        MainTable.SetFldValue("Secret", wxapp.Secret);
        MainTable.SetFldValue("AdminSecret", wxapp.AdminSecret);
        MainTable.SetFldValue("CustomMenu", wxapp.CustomMenu);
        MainTable.SetFldValue("RedirectDomain", wxapp.RedirectDomain);
        MainTable.SetFldValue("Url", wxapp.Url);
        // Stored as 1 or 0, and _GetBO reads true back only for 1, so the flag round-trips
        // unchanged.
        MainTable.SetFldValue("ScanLogin", wxapp.ScanLogin == true? 1 : 0);
        MainTable.SetFldValue("AppType", wxapp.AppType);
        MainTable.SetFldValue("UpdTime", wxapp.UpdTime);
    }

    /// <summary>
    /// Maps record i of the last query. SetKeyValue stores the loaded Id as Id0, which _SetBO later
    /// passes along with Id, and SetText keeps MainTable's text rendering of that record.
    /// </summary>
    private WxApp_? _GetBO(int i = 0)
    {
        WxApp_? boe = new WxApp_()
        {
            Id = MainTable.GetFldValue<int>("Id", i),
            AppId = MainTable.GetFldValue<int>("AppId", i),
            Db = MainTable.GetFldValue<string>("Db", i),
            CorpId = MainTable.GetFldValue<string>("CorpId", i),
            AgentId = MainTable.GetFldValue<int>("AgentId", i),
            WxAppName = MainTable.GetFldValue<string>("WxAppName", i),
            Token = MainTable.GetFldValue<string>("Token", i),
            EncodingAESKey = MainTable.GetFldValue<string>("EncodingAESKey", i),
            Secret = MainTable.GetFldValue<string>("Secret", i),
            AdminSecret = MainTable.GetFldValue<string>("AdminSecret", i),
            CustomMenu = MainTable.GetFldValue<int>("CustomMenu", i),
            RedirectDomain = MainTable.GetFldValue<string>("RedirectDomain", i),
            Url = MainTable.GetFldValue<string>("Url", i),
            ScanLogin = MainTable.GetFldValue<int>("ScanLogin", i) == 1,
            AppType = MainTable.GetFldValue<int>("AppType", i),
            UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", i)
        };
        boe.SetKeyValue(MainTable.GetFldValue<int>("Id", i));
        boe.SetText(MainTable.ToString(i));
        return boe;
    }

    /// <summary>
    /// No filter is set after clearing, so every row is returned. On failure the list is empty and
    /// the error is set.
    /// </summary>
    public List<WxApp_> GetAll()
    {
        List<WxApp_> boes = new List<WxApp_>();

        ClearValuesAndFilter();
        if (MainTable.GetList())
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                WxApp_? boe = _GetBO(i);
                boes.Add(boe);
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }
        return boes;
    }

    /// <summary>
    /// Unlike GetOneByAppId, this filters only on AppId, so rows of every AppType and AgentId are
    /// returned.
    /// </summary>
    public List<WxApp_> GetAll(int appId)
    {
        List<WxApp_> boes = new List<WxApp_>();

        ClearValuesAndFilter();
        MainTable.SetFilter("AppId", appId);
        if (MainTable.GetList())
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                WxApp_? boe = _GetBO(i);
                boes.Add(boe);
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }
        return boes;
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Same transaction pattern as Delete(WxApp_), for callers that hold only the key.
    /// </summary>
    public bool Delete(int id)
    {
        bool beginTran = false;
        try
        {
            BeginTrans(ref beginTran);

            ClearValuesAndFilter();
            MainTable.SetFilter("Id", id);
            if(!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref beginTran);
        }
        catch(Exception ex)
        {
            SetErr("Error in WxAppRepository.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(beginTran);
        }
    }

    protected override void Init_()
    {
        // Id is the primary key and is tied to the system id CESEnum_SysId.SysIdWxApp. Save2DB
        // reads Id back after an insert.
        MainTable.SetTableName( tableName:"ES_WxApp",viewName:"ES_v_WxApp", tableNameDisp: "微信应用"); 

        // 编号,专用类型
        MainTable.AddField( fldName: "Id", 
            fldNameDisp: "编号",          
            dataType: ESDataTypes.Integer, 
            isPk: true, 
            sysIdName: CESEnum_SysId.SysIdWxApp); 

        // 应用系统
        MainTable.AddField( fldName: "AppId", 
            dataType: ESDataTypes.Integer);

        // 数据库    
        MainTable.AddField( fldName: "Db", 
            dataType: ESDataTypes.Text);

        // 企业 Id
        MainTable.AddField( fldName: "CorpId", 
            dataType: ESDataTypes.Text, 
            strLen:100);
  
        // 微信应用 Id
        MainTable.AddField( fldName: "AgentId", 
            fldNameDisp: "微信中的应用号", 
            dataType: ESDataTypes.Integer);

        // 微信应用名称
        MainTable.AddField( fldName: "WxAppName",  
            fldNameDisp: "微信中的应用名称",   
            dataType: ESDataTypes.Text, 
            strLen:100);

        // 微信密钥
        MainTable.AddField( fldName: "Secret", 
            dataType: ESDataTypes.Text, 
            strLen:100);

        // 微信通讯录密钥
        MainTable.AddField( fldName: "AdminSecret", 
            dataType: ESDataTypes.Text, 
            strLen:100);

        // Token,在微信端
        MainTable.AddField( fldName: "Token", 
            dataType: ESDataTypes.Text, 
            strLen:100);

        // 会话内容存档密钥
        MainTable.AddField( fldName: "EncodingAESKey", 
            dataType: ESDataTypes.Text, 
            strLen:100);

        // 应用菜单
        MainTable.AddField( fldName: "CustomMenu", 
            dataType: ESDataTypes.Integer);

        // 域名
        MainTable.AddField( fldName: "RedirectDomain", 
            dataType: ESDataTypes.Text);

        // 回调地址
        MainTable.AddField( fldName: "Url", 
            dataType: ESDataTypes.Text);

        // 是否支持扫码登录
        MainTable.AddField( fldName: "ScanLogin", 
            dataType: ESDataTypes.Integer);

        // 应用类型
        MainTable.AddField( fldName: "AppType", 
            dataType: ESDataTypes.Integer);

        // 更新时间
        MainTable.AddField( fldName: "UpdTime", 
            dataType: ESDataTypes.DateTime);

        // AgentId and WxAppName are registered through AddAk, matching the columns the
        // GetOneByAppId and GetOne(string) lookups filter on.
        MainTable.AddAk("AgentId", 0);
        MainTable.AddAk("WxAppName", 0);   
    }
}
