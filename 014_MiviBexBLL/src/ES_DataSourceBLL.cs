/*
 * Registers, edits and lists external data sources. Add and Update first test the connection, then
 * copy the model onto a cESDataSource and save it through ESDataSourceRepo, which connects with
 * the cached session's Conn string. Delete also goes through the repo, while Get and GetList read
 * through ES_DataSourceDAL with the current application's database name. Results are RetInfo with
 * status 100 on success, and 101 or 55009 on failure. UploadFile stores an Access database file
 * under the configured upload folder and points the model's DataSrc at it.
 */
using CLDBCommon;
using Microsoft.AspNetCore.Http;
using MiviBex.Common;
using MiviBex.DAL;

namespace MiviBex.BLL;

/// <summary>
/// 数据源
/// </summary>
public class ES_DataSourceBLL
{
    /// <summary>
    /// 测试服务器是否可以连接
    /// </summary>
    public static bool TestConn(ES_DataSourceModel model, ref string errMsg)
    {
        var agent = new DBAgent();
        var result = true;
        // Only DbmsType 0 is actually tested, and only when the platform's own DBMS is MSSQL.
        // Every other combination returns true without connecting.
        if (model.DbmsType == 0)
        {
            if (DBFactory.DBMSType == DBMSTypes.MSSQL)
            {
                result = agent.CanConnect((DBMSTypes)(model.DbmsType), model.DataSrc, model.Port, model.Db, model.UId, model.Pwd, false, EnumDriverType.None, "", "", "", "");
                if (!result)
                {
                    // On a failed connection the agent's ErrDesc becomes the error text, or an
                    // empty string if it is null.
                    errMsg = agent.ErrDesc ?? "";
                }

            }

        }

        return result;
    }

    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    public static RetInfo Add(ES_DataSourceModel model, ES_SesLogModel user)
    {
        var errMsg = "";
        // A failed test returns status 101 with the connection error as msg, and nothing is saved.
        if (TestConn(model, ref errMsg))
        {
            model.CreTime = DateTime.Now;
            var repo = new ESDataSourceRepo();
            // Repository calls use the Conn string of the cached session, not GetDBName.
            repo.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");

            // SqlHomeInst is true only when SubType is 1. The numeric type fields are cast
            // straight to their enums.
            cESDataSource ds = new cESDataSource
            {
                Name = model.DsName,
                SqlHomeInst = model.SubType == 1,
                DsType = (CESEnum_DsType)(model.DsType),
                DbmsType = (CLDBCommon.DBMSTypes)model.DbmsType,
                DataSrc = model.DataSrc,
                Port = model.Port,
                UId = model.UId,
                Pwd = model.Pwd,
                Db = model.Db,
                LnkServerName = model.LnkServerName,
                SubType = model.SubType,
                TransType = (CESEnum_DBTransType)(model.SupportTrans),
                CreTime = DateTime.Now,
                CreUid = user.UserId,
                CreUName = user.UserName,
                State = model.State
            };

            // A duplicate is rejected with status 55009 and a localized message. The text
            // CheckUnique writes to errMsg is not returned.
            if (!repo.CheckUnique(ds, ref errMsg))
            {
                return new RetInfo
                {
                    status = 55009,
                    msg = LangHelper.GetString("R65711", "")
                };
            }
            if (!repo.RegisterFDS(ds))
            {
                return new RetInfo
                {
                    status = 101,
                    msg = LangHelper.GetString("R65712", "")
                };
            }
            else
            {
                // The id assigned during registration is copied back, so the caller sees the new
                // DsId.
                model.DsId = ds.Id;
                return new RetInfo { status = 100 };
            }


        }
        else
        {
            return new RetInfo
            {
                status = 101,
                msg = errMsg
            };
        }
    }

    public static RetInfo Update(ES_DataSourceModel model, ES_SesLogModel user)
    {
        var errMsg = "";
        if (TestConn(model, ref errMsg))
        {
            var repo = new ESDataSourceRepo();
            repo.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");
            // The stored record is loaded by DsId and overwritten field by field. Its Name and
            // creation fields are left unchanged.
            var ds = repo.GetOne(model.DsId);
            ds.SqlHomeInst = model.SubType == 1;
            ds.DsType = (CESEnum_DsType)model.DsType;
            ds.DbmsType = (CLDBCommon.DBMSTypes)model.DbmsType;
            ds.DataSrc = model.DataSrc;
            ds.Port = model.Port;
            ds.UId = model.UId;
            ds.Pwd = model.Pwd;
            ds.Db = model.Db;
            ds.Pwd = model.Pwd;
            ds.LnkServerName = model.LnkServerName;
            ds.SubType = model.SubType;
            ds.TransType = (CESEnum_DBTransType)(model.SupportTrans);
            ds.State = model.State;
            ds.UpdUid = user.UserId;
            ds.UpdUName = user.UserName;
            ds.UpdTime = DateTime.Now;

            // Unlike Add, no uniqueness check runs before saving.
            if (!repo.RegisterFDS(ds))
            {
                return new RetInfo
                {
                    status = 101,
                    msg = LangHelper.GetString("R65712", "")
                };
            }
            return new RetInfo { status = 100 };
        }
        else
        {
            return new RetInfo
            {
                status = 101,
                msg = errMsg
            };
        }
    }

    public static bool Delete(int dsId)
    {
        var repo = new ESDataSourceRepo();
        repo.Connect(ES_SesLogBLL.GetByCache().Conn, "", "");
        // Delete skips the connection test and returns the repository's result directly.
        return repo.Delete(dsId);
    }


    public static ES_DataSourceModel? Get(ES_DataSourceModel model)
    {
        return ES_DataSourceDAL.Get(model, ES_ApplicationBLL.GetDBName());

    }

    public static List<ES_DataSourceModel> GetList()
    {
        return ES_DataSourceDAL.GetList(ES_ApplicationBLL.GetDBName()).ToList();
    }


    public static string GetZNode()
    {
        // Each data source becomes a root node (pid 0) of a flat JSON tree, with a fixed database
        // icon and its DsId as id.
        return GetList().Select(c => new { id = c.DsId, pid = 0, name = c.DsName, flag = false, isOpen = false, icon = "../Styles/Images/ztree/diy/db.png", afterCreate = 0, chk = 0, title = c.DsName, tableCount = 0 }).ToJson();
    }


    public static RetInfo UploadFile(IFormFile file, string fileFormName, ES_DataSourceModel ds)
    {
        // An empty file returns code_100, the same as success, without saving anything.
        if (file.GetLength() == 0)
        {
            return new RetInfo(ErrCode.code_100);
        }
        //允许上传的文件格式文件格式
        var fileFormatArray = new List<string> { ".accdb", ".mdb" };
        // The extension is compared in lower case, so .MDB passes just as .mdb does.
        var fileExt = Path.GetExtension(file.FileName).ToLower();
        //验证文件格式
        if (!fileFormatArray.Contains(fileExt))
        {
            LogHelper.Error("ES_DataSourceBLL.UploadFile=>fileExt:" + fileExt + ",允许上传文件格式为" + fileFormatArray.ToArray().ToArrayString() + "格式");
            return new RetInfo(ErrCode.code_110, LangHelper.GetString("R65713", "") + fileFormatArray.ToArray().ToArrayString().Replace(".", " "));
        }

        CommonHelper.GenToken();

        // Backslashes become slashes, so GetFileName strips a Windows-style client path on any OS;
        // C:\dir\db.mdb gives db.mdb.
        var fileName = Path.GetFileName(file.FileName.Replace('\\', '/'));
        // Each occurrence of the extension in the name becomes "_", and 8 random digits are
        // appended, so db.mdb is stored as accessDb/db_ plus the digits plus .mdb.
        var path = Path.DirectorySeparatorChar + "accessDb" +
            Path.DirectorySeparatorChar + fileName.Replace(fileExt, "_") + RandomHelper.RandCode(8, RandomType.Number) + fileExt;


        // The accessDb folder under the Upload setting is created on first use.
        if (!Directory.Exists(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "accessDb" + Path.DirectorySeparatorChar))
        {
            Directory.CreateDirectory(ConfigHelper.GetValue("Upload") + Path.DirectorySeparatorChar + "accessDb" + Path.DirectorySeparatorChar);
        }

        var newPath = ConfigHelper.GetValue("Upload") + path;
        file.SaveAs(newPath);

        // DataSrc receives the full saved path. The model is not persisted here.
        ds.DataSrc = newPath;

        return new RetInfo(ErrCode.code_100);
    }
}
