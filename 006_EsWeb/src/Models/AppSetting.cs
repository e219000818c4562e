/*
 * Keeps a process-wide cache of MbSetting per database name and a fixed table of controller/action
 * access rules. AppSetting.Current is the single instance. Its indexer loads a database's setting
 * on first request through MbSettingRepository, using StateManager.StaticConn with db set, and
 * then keeps serving the cached object. ReLoad empties the cache, so the next lookup of each
 * database reads it again. AuthInfo describes one access rule, and AuthConfig.GetAll returns the
 * full list of them.
 */
using EsWeb.Utility;
using System.Collections.Generic;

namespace EsWeb.Models
{
    public class AppSetting
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and every caller shares one
        /// cache.
        /// </summary>
        public static AppSetting Current = new AppSetting();

        /// <summary>
        /// Keyed by the db string exactly as passed, using the default case-sensitive comparer, so
        /// "Sales" and "sales" would be loaded and stored as two entries. The dictionary also
        /// serves as the lock object for both lookup and ReLoad.
        /// </summary>
        Dictionary<string, MbSetting> AppSettings = new Dictionary<string, MbSetting>();


        /// <summary>
        /// The lock covers the check, the load and the add together, so two threads asking for the
        /// same new db load it only once. The repository read runs while the lock is held, so every
        /// other lookup waits for it. A null db throws ArgumentNullException from ContainsKey.
        /// </summary>
        public MbSetting this[string db]
        {
            get
            {
                lock (AppSettings)
                {
                    if (!AppSettings.ContainsKey(db))
                    {
                        // Only a missing key triggers a database read; later calls for the same db
                        // return the stored object without going back to the repository.
                        AppSettings.Add(db, GetAppSetting(db));
                    }
                    return AppSettings[db];
                }
            }
        }

        private AppSetting()
        {
        }

        /// <summary>
        /// Writes db onto the state returned by StateManager.StaticConn before building the
        /// repository, so the read targets that database.
        /// </summary>
        private MbSetting GetAppSetting(string db)
        {
            CESTypeConnState state = StateManager.StaticConn;
            state.db = db;
            MbSetting mbSetting = new MbSettingRepository(state).GetMbSetting();
            // A null result is replaced by a default-constructed MbSetting, so the cache, and
            // therefore the indexer, never hands out null.
            if (mbSetting == null)
            {
                mbSetting = new MbSetting();
            }
            return mbSetting;
        }

        /// <summary>
        /// Only drops entries; nothing is read here. Each database is reloaded lazily on its next
        /// indexer access, so a reload costs nothing until a setting is used again. It takes the
        /// same lock, so it cannot interleave with a load in progress.
        /// </summary>
        public void ReLoad()
        {
            lock (AppSettings)
            {
                AppSettings.Clear();
            }
        }

    }

    /// <summary>
    /// The parameterless constructor leaves Controller and Action null and all three flags false.
    /// </summary>
    public class AuthInfo
    {
        public AuthInfo()
        {
        }

        /// <summary>
        /// The argument order is controller, action, needAuth, auth_isAdmin, auth_isDesigner; the
        /// bool entries in AuthConfig.GetAll follow this order.
        /// </summary>
        public AuthInfo(string controller, string action, bool needAuth, bool auth_isAdmin, bool auth_isDesigner)
        {
            this.Controller = controller;
            this.Action = action;
            this.NeedAuth = needAuth;
            this.Auth_IsAdmin = auth_isAdmin;
            this.Auth_IsDesigner = auth_isDesigner;
        }
        public string Controller { get; set; }
        public string Action { get; set; }
        public bool NeedAuth { get; set; }
        public bool Auth_IsAdmin { get; set; }
        public bool Auth_IsDesigner { get; set; }
    }

    /// <summary>
    /// The access rule table is written in code rather than read from storage.
    /// </summary>
    public class AuthConfig
    {
        /// <summary>
        /// Builds a new list on each call, so a caller may modify the result without affecting
        /// other callers. Every entry has Auth_IsAdmin true. NeedAuth is true only for the
        /// AppSetting, StyleSetting, ImportUser, Main and WxSetting entries, plus FormLayout State.
        /// Auth_IsDesigner is false only for Home StartUp and the ImportUser, Main, Qry, WxLink and
        /// WxSetting entries.
        /// </summary>
        public List<AuthInfo> GetAll()
        {
            return new List<AuthInfo>()
            {
                 new AuthInfo("AppSetting","Index",true,true,true)
                ,new AuthInfo("AppSetting","Save",true,true,true)

                  ,new AuthInfo("StyleSetting","Theme",true,true,true)
                ,new AuthInfo("StyleSetting","List",true,true,true)
                ,new AuthInfo("StyleSetting","Setting",true,true,true)
                ,new AuthInfo("StyleSetting","Save",true,true,true)
                ,new AuthInfo("StyleSetting","Upload",true,true,true)

                ,new AuthInfo("FormLayout","State",true,true,true)
                ,new AuthInfo("FormLayout","Index",false,true,true)
                ,new AuthInfo("FormLayout","ShowMbFuncs",false,true,true)
                ,new AuthInfo("FormLayout","FormLayoutSetting",false,true,true)
                ,new AuthInfo("FormLayout","FormLayoutInfo",false,true,true)
                ,new AuthInfo("FormLayout","ListDesign",false,true,true)
                ,new AuthInfo("FormLayout","SaveListDesigner",false,true,true)
                ,new AuthInfo("FormLayout","SaveFormDesigner",false,true,true)
                ,new AuthInfo("FormLayout","GetTempClass",false,true,true)
                ,new AuthInfo("FormLayout","GetRtfs",false,true,true)
                ,new AuthInfo("FormLayout","DeleteMbFunc",false,true,true)
                ,new AuthInfo("FormLayout","SaveMbFunc",false,true,true)
                ,new AuthInfo("FormLayout","UploadFile",false,true,true)
                ,new AuthInfo("FormLayout","FormDesign",false,true,true)
                ,new AuthInfo("FormLayout","SetPreview",false,true,true)
                ,new AuthInfo("FormLayout","CopyFromDesigner",false,true,true)
                ,new AuthInfo("FormLayout","AddEmptyWfTaskScenario",false,true,true)
                ,new AuthInfo("FormLayout","DeleteWfTaskScenario",false,true,true)

                ,new AuthInfo("FormLayout","ListTemplateDesign",false,true,true)

                ,new AuthInfo("Home","Index",false,true,true)
                ,new AuthInfo("Home","StartUp",false,true,false)
                ,new AuthInfo("Home","Exit",false,true,true)
                ,new AuthInfo("Home","NoPermission",false,true,true)

                ,new AuthInfo("ImportUser","Index",true,true,false)
                ,new AuthInfo("ImportUser","ImportUser",true,true,false)
                ,new AuthInfo("ImportUser","NextStep",true,true,false)
                ,new AuthInfo("ImportUser","PrevStep",true,true,false)

                ,new AuthInfo("ImportUser","GetESDeptTree",true,true,false)
                ,new AuthInfo("ImportUser","GetESUsers",true,true,false)
                ,new AuthInfo("ImportUser","Preparation",true,true,false)
                ,new AuthInfo("ImportUser","TestImport",true,true,false)

                ,new AuthInfo("Main","Index",true,true,false)
                ,new AuthInfo("Main","WxSetting",true,true,false)

                ,new AuthInfo("MbOpenInterface","SubmitWi",false,true,true)
                ,new AuthInfo("MbOpenInterface","PostSubmitWi",false,true,true)
                ,new AuthInfo("MbOpenInterface","AutoSubmit",false,true,true)
                ,new AuthInfo("MbOpenInterface","SendReminder",false,true,true)
                ,new AuthInfo("MbOpenInterface","ValidUrl",false,true,true)

                ,new AuthInfo("M","Index",false,true,true)
                ,new AuthInfo("M","Login",false,true,true)
                ,new AuthInfo("M","TestAction",false,true,true)
                ,new AuthInfo("M","LoginFromApp",false,true,true)
                ,new AuthInfo("M","Main",false,true,true)
                ,new AuthInfo("M","GetPageOfFormList",false,true,true)
                ,new AuthInfo("Form","FormList",false,true,true)
                ,new AuthInfo("Form","NewForm",false,true,true)
                ,new AuthInfo("M","WiProc",false,true,true)
                ,new AuthInfo("M","ShowForm",false,true,true)
                ,new AuthInfo("M","DoWi",false,true,true)
                ,new AuthInfo("M","ShowError",false,true,true)
                ,new AuthInfo("M","RemoveRow",false,true,true)
                ,new AuthInfo("M","TodoSummary",false,true,true)
                ,new AuthInfo("M","SaveCase",false,true,true)
                ,new AuthInfo("M","SaveTempWi",false,true,true)
                ,new AuthInfo("M","SaveForm",false,true,true)
                ,new AuthInfo("M","SetAppServer",false,true,true)
                ,new AuthInfo("M","GetUserList",false,true,true)

                ,new AuthInfo("Form","GetAllUsersInfo",false,true,true)
                ,new AuthInfo("Form","AcceptDetEntry",false,true,true)
                ,new AuthInfo("Form","AddEmptyRow",false,true,true)
                ,new AuthInfo("Form","FldChanged",false,true,true)
                ,new AuthInfo("Form","ExecRules",false,true,true)
                ,new AuthInfo("Form","CloseForm",false,true,true)
                ,new AuthInfo("Form","DeleteForm",false,true,true)
                ,new AuthInfo("Form","Undo",false,true,true)
                ,new AuthInfo("Form","GetList",false,true,true)
                ,new AuthInfo("Form","GetTree",false,true,true)
                ,new AuthInfo("Form","GetPositionInfo",false,true,true)
                ,new AuthInfo("M","ReLogin",false,true,true)
                ,new AuthInfo("Form","PopList",false,true,true)
                ,new AuthInfo("Form","GetDynamicStdName",false,true,true)
                ,new AuthInfo("Form","DownloadFromWxServer",false,true,true)
                ,new AuthInfo("Form","InterpretQRCode",false,true,true)

                ,new AuthInfo("M","DoWis",false,true,true)
                ,new AuthInfo("M","DealWis",false,true,true)
                ,new AuthInfo("M","Todolist",false,true,true)
                ,new AuthInfo("M","GetPageOfTodoList",false,true,true)
                ,new AuthInfo("M","DoingList",false,true,true)
                ,new AuthInfo("M","Checkin",false,true,true)
                ,new AuthInfo("M","UploadFile",false,true,true)
                ,new AuthInfo("M","BackWorkItem",false,true,true)
                ,new AuthInfo("M","FormatSize",false,true,true)

                ,new AuthInfo("Qry","Index",false,true,false)
                ,new AuthInfo("Qry","GetPageOfQry",false,true,false)
                ,new AuthInfo("Qry","ShowQry",false,true,false)

                ,new AuthInfo("WxLink","Index",false,true,false)
                ,new AuthInfo("WxLink","Todo",false,true,false)
                ,new AuthInfo("WxLink","Main",false,true,false)
                ,new AuthInfo("WxLink","DoWi",false,true,false)

                ,new AuthInfo("WxSetting","Index",true,true,false)
                ,new AuthInfo("WxSetting","AddApp",true,true,false)
                ,new AuthInfo("WxSetting","NextStep",true,true,false)
                ,new AuthInfo("WxSetting","PrevStep",true,true,false)
                ,new AuthInfo("WxSetting","Cancel",true,true,false)

                ,new AuthInfo("WxSetting","SetApp",true,true,false)
                ,new AuthInfo("WxSetting","DelApp",true,true,false)
                ,new AuthInfo("WxSetting","PreviewMenu",true,true,false)
                ,new AuthInfo("WxSetting","CreateMenu",true,true,false)
                ,new AuthInfo("WxSetting","Update",true,true,false)

                ,new AuthInfo("Preview","Preview",false,true,true)

            };
        }
    }
}
