/*
 * Stores authentication token records in the ES_OAuthToken table through the CLDBCommon
 * business-object framework. ESOAuthToken carries one row's values, with Id_0 holding the Id as
 * last loaded or saved. ESOAuthTokenRepo declares the columns in Init_ and copies between the
 * table buffer and objects with _GetBO and _SetBO. On top of these it offers lookup by token,
 * save, delete by token and a sweep of expired rows. Each write runs between BeginTrans,
 * CommitTrans and EndTrans and reports failure through SetErr and a false or null result, not
 * through exceptions.
 */
using System;
using CLDBCommon;
using Newtonsoft.Json;

/// <summary>
/// 统一认证令牌
/// </summary>
public class ESOAuthToken : BOItem
{
    /// <summary>
    /// A token saved without setting AuthTokenExpireTime keeps this creation time, so
    /// SweepExpiredTokens deletes it once the database clock passes that moment.
    /// </summary>
    public ESOAuthToken()
    {
        this.Id = "";

        this.Id_0 = "";

        this.AppId = 0;

        this.Computer = "";

        this.Ip = "";

        this.ClientId = "";

        this.UserLogin = "";

        this.UserId = 0;

        this.UserName = "";

        this.AuthToken = "";

        this.AuthTokenIssueTime = DateTime.Now;

        this.AuthTokenExpireTime = DateTime.Now;

        this.AuthRequestContext = "";
    }

    public string Id { get; set; }

    /// <summary>
    /// An empty Id_0 makes Save take the insert path. _GetBO and Save both set Id_0 equal to Id.
    /// </summary>
    internal string Id_0 { get; set; }

    /// <summary>
    /// 系统ID
    /// </summary>

    public int AppId { get; set; }

    /// <summary>
    /// 计算机名称
    /// </summary>

    public string Computer { get; set; }

    /// <summary>
    /// 计算机IP地址
    /// </summary>

    public string Ip { get; set; }

    /// <summary>
    /// 客户ID
    /// </summary>

    public string ClientId { get; set; }

    /// <summary>
    /// 登录用户登录账号
    /// </summary>

    public string UserLogin { get; set; }

    /// <summary>
    /// 登录用户ID
    /// </summary>

    public int UserId { get; set; }

    /// <summary>
    /// 登录用户名
    /// </summary>

    public string UserName { get; set; }

    /// <summary>
    /// 认证令牌
    /// </summary>

    public string AuthToken { get; set; }

    /// <summary>
    /// 令牌签发时间
    /// </summary>

    public DateTime AuthTokenIssueTime { get; set; }

    /// <summary>
    /// 令牌过期时间
    /// </summary>

    public DateTime AuthTokenExpireTime { get; set; }

    /// <summary>
    /// 原始请求信息
    /// </summary>

    public string AuthRequestContext { get; set; }

    internal override void AfterSave_() { }
}

/// <summary>
/// 统一认证令牌
/// </summary>
public class ESOAuthTokenRepo : BOSet
{
    public ESOAuthTokenRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        this.SetMainTable("ES_OAuthToken", "", "", "", "", "");

        this.AddFldInMain("Id", ESDataTypes.ofdtString, "", "", 20, true);

        this.AddFldInMain("AppId", ESDataTypes.ofdtInteger);

        this.AddFldInMain("Computer", ESDataTypes.ofdtString, "", "", 50);

        this.AddFldInMain("Ip", ESDataTypes.ofdtString, "", "", 256);

        this.AddFldInMain("ClientId", ESDataTypes.ofdtString, "", "", 50);

        this.AddFldInMain("UserLogin", ESDataTypes.ofdtString, "", "", 50);

        this.AddFldInMain("UserId", ESDataTypes.ofdtInteger);

        this.AddFldInMain("UserName", ESDataTypes.ofdtString, "", "", 50);

        this.AddFldInMain("AuthToken", ESDataTypes.ofdtString, "", "", 50);

        this.AddFldInMain("AuthTokenIssueTime", ESDataTypes.ofdtDateTime);

        this.AddFldInMain("AuthTokenExpireTime", ESDataTypes.ofdtDateTime);

        this.AddFldInMain("AuthRequestContext", ESDataTypes.ofdtString, "", "", 4000);

        this.MainTable.AddAk("Id");
    }

    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Reads row index of the loaded MainTable. Setting ExistsInDB and copying Id into Id_0 makes a
    /// later Save take the update path.
    /// </summary>
    private ESOAuthToken _GetBO(int index = 0)
    {
        ESOAuthToken user = new ESOAuthToken
        {
            ExistsInDB = true,

            Id = this.MainTable.GetFldValue<string>("Id", index, false),
        };

        user.Id_0 = user.Id;

        user.AppId = this.MainTable.GetFldValue<int>("AppId", index, false);

        user.Computer = this.MainTable.GetFldValue<string>("Computer", index, false);

        user.Ip = this.MainTable.GetFldValue<string>("Ip", index, false);

        user.ClientId = this.MainTable.GetFldValue<string>("ClientId", index, false);

        user.UserLogin = this.MainTable.GetFldValue<string>("UserLogin", index, false);

        user.UserId = this.MainTable.GetFldValue<int>("UserId", index, false);

        user.UserName = this.MainTable.GetFldValue<string>("UserName", index, false);

        user.AuthToken = this.MainTable.GetFldValue<string>("AuthToken", index, false);

        user.AuthTokenIssueTime = this.MainTable.GetFldValue<DateTime>("AuthTokenIssueTime", index, false);

        user.AuthTokenExpireTime = this.MainTable.GetFldValue<DateTime>("AuthTokenExpireTime", index, false);

        user.AuthRequestContext = this.MainTable.GetFldValue<string>("AuthRequestContext", index, false);

        return user;
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes every property into row index of MainTable. Id is passed together with Id_0.
    /// </summary>
    private void _SetBO(ESOAuthToken x, int index = 0)
    {
        this.MainTable.SetFldValue("Id", x.Id,x.Id_0, index);

        this.MainTable.SetFldValue("AppId", x.AppId, index);

        this.MainTable.SetFldValue("Computer", x.Computer, index);

        this.MainTable.SetFldValue("Ip", x.Ip, index);

        this.MainTable.SetFldValue("ClientId", x.ClientId, index);

        this.MainTable.SetFldValue("UserLogin", x.UserLogin, index);

        this.MainTable.SetFldValue("UserId", x.UserId, index);

        this.MainTable.SetFldValue("UserName", x.UserName, index);

        this.MainTable.SetFldValue("AuthToken", x.AuthToken, index);

        this.MainTable.SetFldValue("AuthTokenIssueTime", x.AuthTokenIssueTime, index);

        this.MainTable.SetFldValue("AuthTokenExpireTime", x.AuthTokenExpireTime, index);

        this.MainTable.SetFldValue("AuthRequestContext", x.AuthRequestContext, index);
    }

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, "");
    }

    /// <summary>
    /// Unlike the write methods, this one does not clear earlier filters, and with an empty
    /// AuthToken it adds none. It returns null both when no row matches and on error. Only the
    /// error paths record a message through SetErr.
    /// </summary>
    public ESOAuthToken GetOne(string AuthToken = "")
    {
        try
        {
            if (AuthToken != "")
                this.MainTable.SetFilter("AuthToken", AuthToken);

            if (!this.MainTable.GetOne())
            {
                this.SetErr(this.MainTable.ErrInfo);

                return null;
            }

            if (this.MainTable.RecordNum == 0)
                return null;

            return this._GetBO(0);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESOAuthTokenRepo.GetOne:" + ex.Message);

            return null;
        }
    }

    /// <summary>
    /// A new object (empty Id_0 or not ExistsInDB) first deletes every row with the same ClientId,
    /// then gets a fresh Id from DBHelper.GetSysId_s. Saving a new token therefore replaces that
    /// client's earlier ones, while an existing object is updated in place. x.Id and x.Id_0 change
    /// even if the insert fails.
    /// </summary>
    public bool Save(ESOAuthToken x)
    {
        bool openSelfDBConn = false;

        try
        {
            this.ClearValuesAndFilter();

            this.BeginTrans(ref openSelfDBConn);

            bool r1 = false;

            if (x.Id_0 == "" || !x.ExistsInDB)
            {
                this.MainTable.SetFilter("ClientId", x.ClientId);

                this.MainTable.Delete();

                x.Id = DBHelper.GetSysId_s(this.st, CESEnum_SysId.SysIdOAuthToken);

                x.Id_0 = x.Id;

                this._SetBO(x);

                r1 = this.MainTable.Add2DB();
            }
            else
            {
                this._SetBO(x);

                r1 = this.MainTable.Update2DB();
            }

            if (!r1)
            {
                this.SetErr(this.MainTable.ErrInfo);

                return false;
            }

            // CommitTrans gives the final result. EndTrans in finally receives the flag BeginTrans
            // filled in, on every path, including the early false return.
            return this.CommitTrans(ref openSelfDBConn);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESOAuthTokenrRepo.Save:" + ex.Message);

            return false;
        }
        finally
        {
            this.EndTrans(openSelfDBConn);
        }
    }

    /// <summary>
    /// Deletes rows whose AuthToken equals the argument, inside a transaction. Returns false with
    /// the table's error text if the delete fails.
    /// </summary>
    public bool Delete(string AuthToken)
    {
        bool openSelfDBConn = false;

        try
        {
            this.ClearValuesAndFilter();

            this.BeginTrans(ref openSelfDBConn);

            this.MainTable.SetFilter("AuthToken", AuthToken);

            if (!this.MainTable.Delete())
            {
                this.SetErr(this.MainTable.ErrInfo);

                return false;
            }

            return this.CommitTrans(ref openSelfDBConn);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESOAuthTokenrRepo.Delete:" + ex.Message);

            return false;
        }
        finally
        {
            this.EndTrans(openSelfDBConn);
        }
    }

    /// <summary>
    /// The cutoff is the database server's current time, built by SqlHelper.dbFuncSpec for the
    /// connected DBMS, so rows expire by the database clock rather than the application's. The
    /// method returns nothing, so failures appear only through SetErr.
    /// </summary>
    public void SweepExpiredTokens()
    {
        bool openSelfDBConn = false;

        try
        {
            this.ClearValuesAndFilter();

            this.BeginTrans(ref openSelfDBConn);

            this.MainTable.SetFilter("AuthTokenExpireTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, dba.DBMSType), "<", null, true);

            if (!this.MainTable.Delete())
            {
                this.SetErr(this.MainTable.ErrInfo);

                return;
            }

            this.CommitTrans(ref openSelfDBConn);

            return;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESOAuthTokenrRepo.SweepExpiredTokens:" + ex.Message);

            return;
        }
        finally
        {
            this.EndTrans(openSelfDBConn);
        }
    }
}
