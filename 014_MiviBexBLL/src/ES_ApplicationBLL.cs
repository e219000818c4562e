/*
 * Resolves which database the current request works against, and runs a BI table sync for each
 * registered application. GetDBName maps an application id to that application's Db value, taking
 * the id from the cached session user when none is given; the other BLL classes call it on every
 * operation. InitBI saves an admin session for each application, runs ES_BITableBLL.Sync, then
 * clears the session.
 */
using MiviBex.Common;

namespace MiviBex.BLL;


public class ES_ApplicationBLL
{
    public static List<ES_ApplicationModel> GetList(ref string errMsg)
    {
        return ES_ApplicationDAL.GetList(ref errMsg);
    }

    /// <summary>
    /// appId 0 means the logged-in user's application. With no cached user, or no matching
    /// application, the result is an empty string.
    /// </summary>
    public static string GetDBName(int appId = 0)
    {
        if (appId == 0)
        {
            var user = ES_SesLogBLL.GetByCache();
            appId = user?.AppId ?? 0;
        }
        if (appId > 0)
        {
            var errMsg = "";
            // The full application list is read on each call, and errMsg from that read is
            // discarded.
            var model = ES_ApplicationBLL.GetList(ref errMsg).FirstOrDefault(o => o.AppId == appId);
            return model?.Db ?? "";
        }
        return "";
    }

    public static void InitBI(ref string errMsg)
    {
        //同步BI数据 
        var list = ES_ApplicationBLL.GetList(ref errMsg);
        if (list != null)
        {
            foreach (var item in list)
            {
                try
                {
                    var user = new ES_SesLogModel
                    {
                        AppId = item.AppId,
                        AppName = item.Db,
                        UserId = 1,
                        UserName = "Admin",
                        AuthTokenExpire = DateTime.Now.AddHours(2)
                    };
                    // The session is saved before Sync runs, because the user1 passed to Sync
                    // carries no AppId.
                    ES_SesLogBLL.SaveDict(user);

                    var user1 = new ES_SesLogModel
                    {
                        UserName = "Admin",
                        UserId = 1
                    };
                    ES_BITableBLL.Sync(user1);
                }
                catch (Exception ex)
                {
                    // A failure for one application is logged and the loop moves on to the next.
                    LogHelper.Error("InitBITable", ex);
                }
                finally
                {
                    // The session is cleared and abandoned on success or failure, so the next
                    // application does not start under this one's login.
                    MiviBex.Common.HttpContext.Current.Session.Set("LoginSession", null!);
                    MiviBex.Common.HttpContext.Current.Session.Abandon();
                }
            }
        }
    }
}
