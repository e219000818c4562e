/*
 * Serves the web client's main screens: it resolves a home object or a BI link, builds the
 * navigation menu tree, and returns paged rows for templates, their detail tables, grouping trees
 * and queries. Each action creates its own repository objects, connects them to the shared state
 * st, calls them, and passes any failure to EchoError when ErrNumber is non-zero or a result is
 * null. The menu is built in two passes over one flat item list. The first pass creates folders
 * from comma-separated menu paths, and the second hangs leaves under those folders, so the second
 * pass depends on the first. Data actions first gather metadata such as tables, permissions and
 * template properties, then fetch a recordset, turn it into a DataTable and merge everything with
 * Util.Mixin into one result.
 */
using EsWeb.Utility;
using ESBasic;
using ESCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Data;
using EsWeb.Models;


namespace EsWeb.Controllers
{
    [Auth]
    public partial class FormController : BaseApiController
    {
        //首页，正在流转的单子
        public ApiResult GetObj(int id, int bId)
        {
            // Looks up object id among the objects returned for the EsAfterQuery operation with
            // object types 1, 2 and 6. If banner bId is the built-in BI banner, it returns a BI
            // URL instead.
            cBORepo mgr = new cBORepo() ;
            mgr.Connect(st);
            bool isBI = false;
            // Banner 4 skips the banner lookup. Any other bId is loaded so that a built-in banner
            // named "BI" can end the request early.
            if ( bId != 4 )
            {
                cESBannerRepo banMgr = new cESBannerRepo();
                banMgr.Connect(st);
                var ban = banMgr.GetOne(bId);
                if ( ban.BuiltIn && ban.BannerName == "BI" )
                {
                    isBI = true;
                    // The login's auth token is added as the QZToken query parameter so the BI
                    // page gets the session; the result carries isBI = true and the joined url.
                    string token = "?QZToken=" + st.loginInfo.authToken;
                    var home = CacheHelper.GetESHome(st);
                    var url = home.GetBIUrl(st.server);

                    return Api(new { isBI, url = url + token }) ;
                }
            }
            // UserId is sent as 0 in the filter object, and the list is then narrowed in memory by
            // ObjId.
            var ls = mgr.GetAll(new CESType_FilterObj
                {UserId = 0, OpType = (int) ESEnum_opType.EsAfterQuery, ObjTypes = "1,2,6"});
            var obj = ls.Find(t => t.ObjId == id);
            if (obj != null)
            {
                int rtId = 0;
                // For a query object, the returned rtId is the Id of the query found by object id
                // in ESQryRepo. For every other type it stays 0.
                if (obj.ObjType == CESEnum_objType.Query)
                {
                    ESQryRepo qmgr = new ESQryRepo();
                    qmgr.Connect(st);
                    var qry =qmgr.GetOneByObjId( id ,false);
                    if ( qry == null )
                    {
                        EchoError(qmgr);
                    }
                    rtId = qry.Id ;
                }

                return Api(new {obj.RtId, obj.ObjType, obj.Name, rtId });
            }
            // When no object has ObjId equal to id, an empty result is returned.
            return Api();
        }

        //01
        //主页和auth页面都有这个菜单
        public ApiResult GetTempMenus(int sId = 0)
        {
            // menu is a synthetic root. Only its Children are returned as the tree, never the node
            // itself.
            var menu = new MenuItem();
            cMenuRepo mgr = new cMenuRepo();
            mgr.Connect(st);
            // ls is the flat list of menu items. Outer links found below are appended to it so
            // they go through the same two folder passes as other items.
            var ls = mgr.GetAll(UserId, thisConn.replacerId, false, sId);
            if (mgr.ErrNumber != 0)
            {
                EchoError(mgr);
            }
            cTmpRepo tmpMgr = new cTmpRepo();
            tmpMgr.Connect(st);
            // fillables maps a template id to whether it is web-fillable. The second pass uses it
            // to strip "C" from the type of templates that are not.
            var fillables = tmpMgr.GetWebFillable();

            //217
            ESDataFilters filterMgr = GetUserFilter();
            // Only DataType_FilterObj filters go into the top-level "filter" folder. Task filters
            // are attached later under their own template or query item.
            var filters = filterMgr.FindAll(t => t.DataType == (int)CESType_DataFilter.DataType_FilterObj);
            if ( filters.Count > 0 )
            {
                MenuItem filterMenu = new MenuItem { Name = "", Type = "F" ,Id = "filter"};
                foreach ( var filter in filters )
                {
                    // A filter whose TvType is TV_FilterObj_Query gets type "filter-qry", and any
                    // other gets "filter". Its data id is the filter's RtId and its menu Id is its
                    // DfId.
                    filterMenu.Children.Add(new MenuItem {Name = filter.FilterName, Type = filter.TvType == (int) CESType_DataFilter.TV_FilterObj_Query ? "filter-qry":"filter", Data = new { id = filter.RtId } ,Id = filter.DfId.ToString()});
                }
                menu.Children.Add(filterMenu);
            }
            var home = CacheHelper.GetESHome(st,true);
            var useBi = home.UseBI;
            // biUrl is a format string whose {0} becomes each BI item's id in the second pass. It
            // is empty when BI is off, and BI items are skipped in that case.
            var biUrl = useBi ? (home.GetBIUrl(st.server) + "/home/board?objId={0}&QZToken=" + st.loginInfo.authToken) : "";
            string logoPath = home.UiOption.DirLogoPath;
            if ( !string.IsNullOrEmpty(logoPath) )
            {
                // The folder icon uses the logo path after it is made relative.
                logoPath = Util.MakeRelative(logoPath);
            }

            //15.07，该用户可以访问的外链
            if ( !st.loginInfo.workAsAgent ) //代理模式下，不能显示这个
            {
                // All outer links are loaded, and each shown link is then filtered by its ACL
                // against the user's roles and department.
                ESOuterLinkRepo link = new ESOuterLinkRepo();
                link.Connect(st);
                var links = link.GetAll();
                if ( link.ErrNumber != 0 )
                {
                    EchoError(link);
                }
                if ( links.Count > 0 )
                {
                    ESUserRoleRepo ur = new ESUserRoleRepo();
                    ur.Connect(st);
                    var roles = ur.GetList(thisConn.m_stateForBradeTix.loginInfo.userId, true, false);
                    if ( ur.ErrNumber != 0 )
                    {
                        EchoError(ur);
                    }
                    // roleStr is a comma-bounded list: roles 3 and 7 give ",3,7,". Searching for
                    // ",3," then matches whole ids only and never a part of 13 or 31.
                    string roleStr = "";
                    foreach ( var role in roles )
                    {
                        roleStr += roleStr == "" ? ("," + role.RoleId + ",") : role.RoleId + ",";
                    }
                    foreach ( var lk in links )
                    {
                        if ( lk.IfShow )
                        {
                            bool bel = false;

                            // A link is visible when any one of its ACL entries grants access. The
                            // first matching entry sets bel and stops the loop.
                            foreach ( var one in lk.Acl )
                            {
                                // A user with no roles can only match a Normal entry. If the entry
                                // has no DeptIds, the link is open to everyone; otherwise the user
                                // must be among the users of the listed departments, which are
                                // loaded to check this.
                                if ( roles.Count() == 0 && one.RoleId == (int) CESEnum_AclRoleId.Normal )
                                {
                                    if ( string.IsNullOrEmpty(one.DeptIds) )
                                    {
                                        bel = true;
                                        break;
                                    }
                                    else
                                    {
                                        ESUserRepo umgr = new ESUserRepo();
                                        umgr.Connect(st);
                                        var belUsers = umgr.GetList("" , 0 , -1, one.DeptIds );
                                        if ( belUsers.ContainsId(thisConn.m_stateForBradeTix.loginInfo.userId) )
                                        {
                                            bel = true;
                                            break;
                                        }
                                    }
                                }

                                bool bl = false;
                                // For a user with roles, bl is true when the entry has an empty
                                // department list or lists the first role's UserDeptId. Wrapping
                                // both sides in commas makes "2,5" match department 5 but not 25.
                                if (          roles.Count > 0 
                                               &&
                                        (    
                                            one.DeptIds != ""
                                                ? ("," + one.DeptIds + ",").Contains("," + roles[0].UserDeptId + ","):true
                                         )
                                    )
                                {
                                    bl = true;
                                }
                                // Access is granted when the department check passed and the
                                // entry's RoleId is either one of the user's roles or the Normal
                                // role.
                                if ( ((roleStr.Contains("," + one.RoleId + ",") ) && bl  )|| ( one.RoleId == (int) CESEnum_AclRoleId.Normal && bl) )
                                {
                                    bel = true;
                                    break;
                                }
                            }
                            if ( bel )
                            {
                                string url = lk.Url.Trim();
                                if ( !url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://") )
                                {
                                    url = "http://" + url;
                                }
                                // GetParas turns the link's parameter setting into a query-string
                                // suffix, possibly filling in the login name.
                                string paras = GetParas( url, lk.Paras,st.loginInfo.userLogin);
                                //14.04  markdown的    类型是Outlink 菜单类型是OutLinkInFrame

                                var itm = new CESType_ESMenuItem ()
                                {
                                    Name = lk.Name,
                                    ItmType = lk.IfOpen?"OutLink":"OutLinkInFrame",
                                    Id = "outLink" + lk.Id,
                                    Menu = lk.ClassName,
                                    MenuPath = lk.ClassFullName,
                                    ObjType = (int) CESEnum_objType.OuterLink,
                                    Path = url + paras,
                                };
                                // Links that open outside get type OutLink, and the others get
                                // OutLinkInFrame. ClassFullName becomes the MenuPath, so the
                                // folder passes below place the link like any other item.
                                ls.Add( itm);
                            }
                            
                        }
                        
                    }
                }
            }


            // First pass: creates one folder for each segment of every item's comma-separated
            // MenuPath, so "A,B" gives folder A holding folder B. Maps, BI items when BI is off,
            // and items with no path create no folders.
            foreach (var itm in ls)
            {
                var m = menu;
                if (itm.ObjType == (int) CESEnum_objType.Map)
                {
                    continue;
                }
                if (!useBi && itm.ObjType == (int)CESEnum_objType.EsBI)
                {
                    continue;
                }

                //14.03 
                if (string.IsNullOrEmpty(itm.MenuPath))
                {
                    continue;
                }
                var paths = itm.MenuPath.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries);
                foreach (string path in paths)
                {
                    // Folders are matched by Name among the current node's children, so items with
                    // a common path prefix share folders.
                    var child = m.Children.Where(t => t.Name == path).FirstOrDefault();
                    if (child == null)
                    {
                        child = new MenuItem
                        {
                            Name = path,
                            Type = "F",
                            Id = "",
                            Icon = logoPath,
                            InsIdx = 0,
                        };
                        m.Children.Add(child);

                    }
                    m = child;
                }
            }

            // startItm ends up as the last item in ls that is marked IsStart.
            CESType_ESMenuItem startItm = null;
            //顶级菜单，系统用来存放不在菜单中的资源
            var root = new MenuItem { Id = ".", Name = "", Icon = logoPath };

            MenuItem mapTree = new MenuItem {Id = "map", Name = ""};
            // Second pass: attaches each item as a leaf under the folder its MenuPath leads to.
            foreach (var itm in ls)
            {
                if (itm.IsStart)
                {
                    startItm = itm;
                }
                var m = menu;

                // Map items go into the separate mapTree and never into the main menu.
                if (itm.ObjType == (int) CESEnum_objType.Map)
                {
                    mapTree.Children.Add(new MenuItem
                    {
                        Id = itm.Id,
                        Name = itm.Name,
                        Type = "M",
                    }); 
                    continue;
                }
                if (!useBi && itm.ObjType == (int)CESEnum_objType.EsBI)
                {
                    continue;
                }
                //14.03
                if (string.IsNullOrEmpty(itm.MenuPath))
                {
                    itm.MenuPath = "";
                    m = root;
                }
                var paths = itm.MenuPath.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string path in paths)
                {
                    var child = m.Children.Where(t => t.Name == path).FirstOrDefault();
                    if (child == null)
                    {
                        // Each path segment should already exist from the first pass. If one is
                        // missing, the whole request returns -1 with an error message.
                        return Api(-1, "menu path not found");
                    }

                    m = child;
                }
                string icon ="";
                if ( !string.IsNullOrEmpty(itm.IconPath) )
                {
                    icon = itm.IconPath ;
                    // Turns a local icon path into a URL. Everything before the separator-bounded
                    // chart folder is replaced by the host URL, and backslashes become slashes, so
                    // a file under a chart folder maps to host/chart/... .
                    string _str = icon.Substring(0,icon.IndexOf(Path.DirectorySeparatorChar  + "chart" + Path.DirectorySeparatorChar));
                    icon = icon.Replace(_str, GetHostUrl().TrimEnd('/')).Replace("\\", "/");
                }

                // BI items get type "BI" and a url filled in from biUrl, while other items keep
                // their ItmType.
                var itm2 = new MenuItem
                {
                    Name = itm.Name,
                    Type = itm.ObjType == (int) CESEnum_objType.EsBI ? "BI" : itm.ItmType,
                    Data = itm.ObjType == (int) CESEnum_objType.EsBI? new {url = string.Format(biUrl,itm.Id)}:null,
                    Id = itm.Id,
                    Icon = icon,


                };
                // A template that fillables lists as not web-fillable loses every "C" in its type.
                if (itm.ObjType == (int) CESEnum_objType.ETemplate && fillables.ContainsKey(itm2.Id) && !fillables[itm2.Id])
                {
                    itm2.Type = itm2.Type.Replace("C", "");
                }
                // With TmpFirst, items are inserted at the folder's InsIdx, which is then
                // advanced. Items keep their own order but land before the subfolders made in the
                // first pass, whose InsIdx starts at 0. Without TmpFirst they are appended after
                // those subfolders.
                if ( home.TmpFirst )
                {
                    m.Children.Insert( m.InsIdx , itm2);
                    m.InsIdx++;
                }
                else
                {
                    m.Children.Add(itm2);
                }
                if (itm.ObjType == (int) CESEnum_objType.ETemplate || itm.ObjType == (int) CESEnum_objType.Query)
                {
                    // Task filters whose RtId equals the item's id become the item's children.
                    // Under a "V" item their type is "filter-qry", and otherwise it is "filter".
                    var myfilters = filterMgr.FindAll(t => t.RtId == itm.Id && t.DataType == (int)CESType_DataFilter.DataType_TaskFilter);
                    foreach ( var filter in myfilters )
                    {
                        itm2.Children.Add(new MenuItem { Name = filter.FilterName, Data = new { id = filter.RtId }, Type = ("filter" + (itm2.Type == "V" ? "-qry" : "")), Id = filter.DfId.ToString() });
                    }
                }
                // BI items have their Data replaced with a url built from a fresh home lookup and
                // the /Home/Board path, which overrides the biUrl value set above.
                if ( itm.ObjType == (int)CESEnum_objType.EsBI )
                {
                    itm2.Type = "BI";
                    itm2.Id = itm.Id;
                    itm2.Data = new {url = CacheHelper.GetESHome(st).GetBIUrl(st.server) + "/Home/Board?QZToken=" + st.loginInfo.authToken + "&objId=" + itm.Id } ;
                }
                // Outer links carry their full URL, parameters included, in Data.
                if (itm.ObjType == (int)CESEnum_objType.OuterLink)
                {
                    itm2.Type = itm.ItmType;
                    itm2.Id = itm.Id;
                    itm2.Data = new { url =( itm.Path )};
                }

            }
            if (root.Children.Count > 0)
            {
                menu.Children.Insert(0,root);
            }


            //待办的情况
            int todoCount = 0;
            if (thisConn.m_oUserOption.ShowDoneWi != CESEnum_ShowDoneWi.None || thisConn.m_oUserOption.ShowTodo || thisConn.m_oUserOption.ShowDoing)
            {
                var item = new MenuItem { Id = "todo", Name = "" };
                menu.Children.Insert(0, item);
                var todo = mgr.GetWiTree(UserId, CESEnum_wiState.Todo, st.loginInfo.agentId, 0, "", "", sId);
                if (mgr.ErrNumber != 0)
                {
                    EchoError(mgr);
                }
                foreach (var t in todo)
                {
                    todoCount += Int32.Parse(t.MenuPath) - t.ReadCount;
                }
            }

            bool isFirstTree = true;
            bool autoExpand = false;
            bool hideFolder = false;
            // For sId above 0, the banner's settings decide the left tree, auto-expand and folder
            // hiding. Otherwise the defaults are true, false and false.
            if (sId > 0)
            {
                cESBannerRepo bMgr = new cESBannerRepo();
                bMgr.Connect(st);
                var banner = bMgr.GetOne(sId);
                isFirstTree = banner.ShowLeftTree;
                autoExpand = banner.AutoExpand;
                hideFolder = banner.HideFolder;
            }


            return Api(new { tree = menu.Children, startNode = startItm, mapTree = mapTree.Children, isFirstTree, autoExpand, hideFolder, todoCount });
        }


        /// <summary>
        /// Builds the query-string suffix for a link. An empty setting or "|1" gives "". When the
        /// part after the first '|' is "1", "|1" becomes "=" plus the login name, so "user|1" gives
        /// "user=" followed by the login. The result gets "?" in front when sPath has no '?', and
        /// "&amp;" when sPath has a '?' but does not end with it. It gets nothing in front when
        /// sPath ends with '?'.
        /// </summary>
        private static string GetParas( string sPath, string sPara,string loginName)
        {
            if ( sPara == "" || sPara == "|1")
            {
                return "";
            }

            if (sPara.Split('|')[1]  == "1")
            {
                sPara = sPara.Replace("|1", ("=" + loginName));
            }

            if ( sPath.Contains("?"))
            {
                if ( ! sPath.EndsWith("?") )
                {
                    sPara = "&" + sPara;
                }
            }
            else
            {
                sPara = "?" + sPara;
            }
            return sPara ;
        }

        //02
        //取最近使用和新建（两行数据，用“|”分隔）
        public ApiResult GetRecentNewCase()
        {
            // RecentUseNum from the user's options limits how many recent entries the repository
            // returns.
            int num = thisConn.m_oUserOption.RecentUseNum;
            ESUserRepo mgr = new ESUserRepo();
            mgr.Connect(st);
            var strs = mgr.GetRecentNewCase(UserId, num, true);
            if (mgr.ErrNumber != 0)
            {
                EchoError(mgr);
            }
            List<object> items = new List<object>();
            if (string.IsNullOrEmpty(strs))
            {
                return Api(items);
            }
            // Only the part before the first '|', the recently used template ids, is read and
            // split on commas. The part after '|' is not used here.
            string[] rtIds = strs.Substring(0, strs.IndexOf("|")).ToArray(",");
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(st);
            // All templates are fetched in one call with the ids joined again, then looked up one
            // by one so the output keeps the recent order.
            var tmps = repo.GetAll("", 0, string.Join(",", rtIds));

            for (int i = 0; i < rtIds.Length; i++)
            {
                var tmp = tmps.Item(rtIds[i]);
                string logoPath = tmp.LogoPath;
                if ( !string.IsNullOrEmpty(logoPath) )
                {
                    // Same rewrite as for menu icons: the prefix before the chart folder becomes
                    // the host URL and backslashes become slashes.
                    string str1 = logoPath.Substring(0 , logoPath.IndexOf(Path.DirectorySeparatorChar  + "chart" + Path.DirectorySeparatorChar));
                    logoPath = logoPath.Replace( str1, GetHostUrl().TrimEnd('/')).Replace("\\", "/");
                }
                items.Add(new { id = rtIds[i], name = tmp.RtName, icon = logoPath });
            }
            return Api(items);
        }

        //03

        private bool HasWf(string rtId)
        {
            // Tells whether template rtId has a workflow; GetData uses it for the wf metadata
            // flag.
            cWorkflowRepo wf = new cWorkflowRepo();
            wf.Connect(st);
            return wf.HasWorkflow(rtId);
        }

        /// <summary>
        /// Checks permission acl on template rtId for the logged-in user through cESM on the web
        /// local database key. An error goes to EchoError before b is returned.
        /// </summary>
        private bool HasAuth(string rtId, Enum_TmpAcl acl)
        {
            cESM m = new cESM();
            m.Connect(st, "", st.webLocalDBKey);
            bool b = m.GetTmpAcl_withUser(rtId, st.loginInfo.userId, acl );
            if (m.ErrNumber != 0)
            {
                EchoError(m);
            }
            return b; 
        }

        //main_body获取数据
        public ApiResult GetData(string rtId, bool isWord = false, int tabId = 0, int page = 1, int size = 0, string sort = "", int order = 0,string grp = "",string filter = "" , string kw ="",string likeFlds = "", string globalFilter = "")
        {
            // Word templates and normal templates load their tables from different sources.
            // tabs[0] serves as the main table throughout.
            var tabs = isWord ? GetWordTmpTables(rtId) : GetTmpTables(rtId);
            // display holds the Dispaly permission and later gates webFillable.
            bool display = HasAuth(rtId, Enum_TmpAcl.Dispaly);

            bool thumbInGrid = false;
            bool mouseEnterShowPic = false;
            bool showRelMark = false;
            bool isCustomOrd = false;

            // meta starts empty and grows through Util.Mixin. With no tables it holds only the
            // template-level properties.
            object meta = new { };
            if (tabs.Count > 0)
            {
                bool hasLsGrp = false;
                bool hasUserGrp = false;
                bool hasPic = false;
                string picFldName = "";
                // Of the flags filled here, only hasLsGrp and hasUserGrp are read, to set
                // grouping.
                tabs.HasSpecialFld(ref hasLsGrp,ref hasUserGrp,ref hasPic, ref picFldName, ref hasPic, ref picFldName, ref hasPic);


                meta = Util.Mixin(meta, new
                {
                    hasGrouping = tabs[0].HasGrp,
                    subtabs = tabs.Select(t => new { id = t.Id, name = string.IsNullOrEmpty(t.Alias) ? t.Name : t.Alias, lblColor = DataFmtParam.ToRgbString(t.LabelColor.ToString()) }),
                    grouping = hasLsGrp || hasUserGrp,
                    statisticPos = (int)tabs[0].StatisticPos,
                    statisticType = (int)tabs[0].StatisticType
                });
                

            }

            if (isWord)
            {
                var tmp = GetWordTmp(rtId);

                meta = Util.Mixin(meta, new
                {
                    isMyDesign = tmp.DesignAcl.Exists(a=>a.DesignerId == UserId),
                    tmpName = tmp.Name,
                    customSubTmp = tmp.CustomSubTmp
                });
            }
            else
            {
                // For normal templates, the local template record, then its properties, then its
                // designers are loaded, and Prop is read as cTmpProp.
                cTmpRepo tmpMgr = new cTmpRepo();
                tmpMgr.Connect(st);
                var tmp = tmpMgr.GetOne_Local(rtId , thisConn.localDBKey);
                if (tmpMgr.ErrNumber != 0)
                {
                    EchoError(tmpMgr);
                }
                //为toolBarect, 遍历toolBar
                if (!tmpMgr.GetProp_Local(thisConn.localDBKey, ref tmp))
                {
                    EchoError(tmpMgr);
                }
                tmpMgr.GetDesigners(ref tmp, tmp.RtName);
                thumbInGrid = (tmp.Prop as cTmpProp).ThumbShowInGrid;
                mouseEnterShowPic = (tmp.Prop as cTmpProp).MouseEnterShowPic;
                showRelMark = ((cTmpProp)tmp.Prop).ShowRelDocMark;
                // Custom ordering applies only when the template enables it and the main table has
                // Grid style.
                isCustomOrd = (tmp.Prop as cTmpProp).CustomOrd && tabs[0].Style == CESEnum_TabStyle.Grid;
                meta = Util.Mixin(meta, new
                {
                    isMyDesign = tmp.DesignAcl.Exists(a => a.DesignerId == UserId),
                    tmpName = tmp.Name,
                    print = tabs.bPrint,
                    export = tabs.bExport,
                    import = tabs.bExportList,
                    load = tabs.bInitData,
                    protectOnExport = (tmp.Prop as cTmpProp).ProtectOnExport ,
                    protectOnExportChg =(tmp.Prop as cTmpProp).ProtectOnExportChg,
                    exportFileType = (tmp.Prop as cTmpProp).ExportFileType,
                    webFillable = (tmp.Prop as cTmpProp).WebFillable && display,
                    forbiddenCopyNew = (tmp.Prop as cTmpProp).ForbiddenCopyNew,
                    forbiddenSearch = (tmp.Prop as cTmpProp).ForbiddenSearch,
                    wf = HasWf(rtId),
                    exportSysCol = (tmp.Prop as cTmpProp).ExportSysCol,
                    thumbInGrid,
                    mouseEnterShowPic,batchUpd = tabs.bBatchUpd,
                    showRelMark,isCustomOrd
                });
            }

            // Without tables, or without HasAuthOper on a normal template, only the metadata is
            // returned and no rows are fetched.
            bool auth = HasAuth(rtId, Enum_TmpAcl.HasAuthOper);
            if (tabs.Count == 0 || (!auth && !isWord))
            {
                return Api(meta);
            }
            int totalPage = 0;

            if ( !string.IsNullOrEmpty(filter))
            {
                // The client filter goes through GetFilter. Global filter conditions for the main
                // table's RtName are then appended, and Word templates ignore globalFilter.
                filter = GetFilter(filter);
            }
            if ( !string.IsNullOrEmpty(globalFilter) && !isWord )
            {

                var ls = GetGlobalFilter(tabs[0].RtName , globalFilter);
                filter = tabs.AppendFilterConds(filter, ls);
            }

            string message = "";
            cGetData mgr = new cGetData();
            mgr.Connect(st);

            // showField comes from the user's "report" options and passes rtId only when the
            // tables allow system columns.
            string showField = Util.GetShowField(thisConn.m_oUserOption, "report", tabs.AllowSysCol ? rtId : ""); //报告里可以显示保密期限	

            // A cross table shown as totals is fetched unpaged (size 0) and unsorted. Its row
            // count afterwards is reported as totalPage.
            bool isCross = tabs[0].Style ==CESEnum_TabStyle.Cross && tabs[0].ShowType == CESEnum_CrossTabShowType.Total;
            if (isCross)
            {
                size = 0;
            }
            var recordset = mgr.GetData(rtId, tabs, tabs[0].Name, ref totalPage, ref message,
                thisConn.m_oUserOption, size, page, st.loginInfo.userId, grp.ToGroupFilter(), filter, showField,kw.ToKeywordFilter(), isCross ? "" : sort, (CESEnum_OrdType)(isCross ? 0 : order), likeFlds ,"" ,null, st.loginInfo.isProcessAdmin ,true ,showRelMark,isCustomOrd);
            if (recordset == null)
            {
                EchoError(mgr);
            }
            DataTable dt = null;
            if (isCross)
            {
                dt = recordset.ToDataTable_Cross(tabs[0]).AppendFmt(tabs[0],st);
                totalPage = dt.Rows.Count;
            }
            else
            {
                dt = recordset.ToDataTable().AppendLinks(st, tabs[0], thumbInGrid, mouseEnterShowPic);
            }
            // The recordset is disposed once it has been turned into a DataTable.
            recordset?.Dispose();


            // The page envelope, the metadata and the isCross flag are merged into one result
            // object.
            return Api(Util.Mixin(dt.MakeDataPage(page, size, totalPage, message),
                 meta,
                new
                {
                    isCross
                }
                 ));
        }

        //详情
        public ApiResult GetDetail(string rtId , string rcId , string wiId, bool isWord = false, int tabId = 0, int page = 1, int size = 0, string sort = "", int order = 0 , string kw = "" , bool getPicThumb = false , bool getPicOri = false )
        {
            // Detail rows are limited to record rcId and work item wiId.
            var tabs = isWord? GetWordTmpTables(rtId) : GetTmpTables(rtId);
            int totalPage = 0;
            string message ="";
            cGetData mgr = new cGetData();
            mgr.Connect(st);

            // A non-zero tabId picks the sub-table with that Id; 0 uses the main table tabs[0].
            if (tabId != 0 )
            {
                var t = tabs.FirstOrDefault(m=>m.Id == tabId);
                bool isCross = t.Style == CESEnum_TabStyle.Cross && t.ShowType == CESEnum_CrossTabShowType.Total;
                if (isCross)
                {
                    size = 0;
                }
                var recordset = mgr.GetData(t, ref totalPage, ref message, rcId, wiId, size, page, isCross? "" : sort, (CESEnum_OrdType)(isCross ? 0 : order) , "", kw.ToKeywordFilter(), "" , tabs, thisConn.m_oUserOption , st.loginInfo.userId);
                DataTable dt = null;
                if ( isCross)
                {
                    dt = recordset.ToDataTable_Cross(t).AppendFmt(t,st);
                    totalPage = dt.Rows.Count;
                }
                else
                {
                    // getPicThumb and getPicOri take the AppendLinks places that GetData fills
                    // with the thumbnail and mouse-enter picture flags.
                    dt = recordset.ToDataTable().AppendLinks(st, t, getPicThumb, getPicOri);
                }
                recordset?.Dispose();
                return Api(Util.Mixin(dt.MakeDataPage(page, size, totalPage, message),
                new
                {
                    isCross, statisticPos = (int)t.StatisticPos, statisticType = (int)t.StatisticType
                }
                ));
            }
            else
            {
               // The main table is fetched with no user options, user id 0 and default link
               // options, and is never treated as a cross table.
               var dt =  mgr.GetData(tabs[0], ref totalPage, ref message, rcId, wiId, size, page, sort, (CESEnum_OrdType)order , "", kw.ToKeywordFilter(), "", tabs, null, 0).ToDataTable().AppendLinks(st, tabs[0]);
                return Api(dt.MakeDataPage(page, size, totalPage, message));
            }           
        }

        //64 介质树（改为取回全部数据，客户端生成树）
        public object GetGrp(string rtId, bool isWord = false)
        {
            // Loads the template's tables from the local database and narrows them to the user's
            // bench permissions. It then returns all grouping rows for the client to build into a
            // tree.
            ESRtTableRepo t = new ESRtTableRepo();
            t.Connect( st , "" , Util.localDbKey(st));
            var tabs = t.GetAll_Local(rtId, DBHelper.CreateDba2Local(Util.localDbKey(st)));

            if (tabs.Count == 0)
            {
                return Api();
            }
            cESM mgr = new cESM();
            mgr.Connect(st, "", st.webLocalDBKey);
            var acl = new cUserTmpAcl();
            // GetBenchTmpTable_auth updates tabs and acl by reference.
            if (!mgr.GetBenchTmpTable_auth(ref tabs, ref acl, rtId, UserId, thisConn.m_oUserOption, 0))
            {
                EchoError(mgr);
            }
            cGetData getMgr = new cGetData();
            getMgr.Connect(st);
            // Word templates pass -1 instead of 0 to GetGrpTree. Only the tabs[0].GrpFieldIds
            // columns are kept.
            var dt = getMgr.GetGrpTree(tabs[0], UserId, isWord ? -1 : 0, 0, "", tabs).ToDataTable(null, tabs[0].GrpFieldIds);
            if (getMgr.ErrNumber != 0)
            {
                EchoError(getMgr);
            }
            return Api(dt.MakeTree());
        }
        //查询的特殊，没有自己的模板，只能在这里选择

        //QryGrp
        //查询的钻取树
        public ApiResult QryGrp(int id)
        {
            ESQryRepo mgr = new ESQryRepo();
            mgr.Connect(st);
            // The query is loaded for the current user.
            var qry = mgr.GetOne(id, true, userId: this.UserId);
            int recordCount = 0;
            string message = "";
            // The loop below walks the columns from last to first so that RemoveAt does not shift
            // the columns still to be visited.
            var dt = mgr.GetData(qry, ref recordCount, ref message, 0, 0, "", "", true).ToDataTable(null, "");
            //把Fxx变成FxxG
            for ( int i = dt.Columns.Count -1 ; i >= 0  ; i -- )
            {
                // A column matches a field by Alias, or by FldName when Alias is empty, ignoring
                // case. Unmatched or non-grouping columns are dropped, and grouping ones are
                // renamed to F plus FldId, so field id 12 becomes F12.
                var fld = qry.Flds.Find(t => string.Equals(!string.IsNullOrEmpty(t.Alias) ? t.Alias : t.FldName, dt.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase));
                if (fld == null || !fld.IsGrp )
                {
                    dt.Columns.RemoveAt(i);
                }
                else
                {
                    dt.Columns[i].ColumnName = "F" + fld.FldId  ;
                }
            }

            return Api(dt.MakeTree());
        }

        //分析表格
        public ApiResult QryData(int id, int page = 1, int size = 0, string sort = "", int order = 0, string grp = "", string filter = "", string kw = "", string likeFlds = "", string globalFilter = "")
        {
            ESQryRepo mgr = new ESQryRepo();
            mgr.Connect(st);
            // The query is loaded for the current user, and a null result goes to EchoError.
            var qry = mgr.GetOne(id, true, userId: UserId );
            if (qry == null)
            {
                EchoError(mgr);
            }

            // global is true when any field of the query or of any sub-table has type WebUrl or
            // File.
            bool isglobal = qry.Flds.Exists(fld => fld.BaseType == CESEnum_BaseType.WebUrl ||
                                                   fld.BaseType == CESEnum_BaseType.File);
            if (qry.SubTabs.Exists(t=>t.Flds.Exists(fld => fld.BaseType == CESEnum_BaseType.WebUrl ||
                                                   fld.BaseType == CESEnum_BaseType.File) ))
            {
                isglobal = true;
            }

            var meta = new { hasGrouping = qry.HasGrp ,print = qry.bPrint, export = qry.bExport, global = isglobal  ,isMyDesign = qry.DesignAcl.Exists(a=>a.DesignerId == UserId),
                tmpName = qry.Name,
                maintab = new { id = qry.Ds.DtId, name = string.IsNullOrEmpty(qry.Ds.Alias) ? qry.Ds.DtName : qry.Ds.Alias },
                subtabs = qry.SubTabs.Select(t => new { id = t.DtId,name = string.IsNullOrEmpty(t.Alias)? t.DtName :t.Alias ,lblColor = DataFmtParam.ToRgbString(t.LabelColor.ToString()) })} ;
            if (!string.IsNullOrEmpty(filter))
            {
                filter = GetFilter(filter);
            }
            if (!string.IsNullOrEmpty(globalFilter))
            {

                var ls = GetGlobalFilter(qry.Name, globalFilter);
                // The global filter is matched by the query's Name and appended to any client
                // filter.
                filter = qry.AppendFilterConds(filter, ls);
            }

            int totalPage = 0;
            string message = "";
            DataTable dt = new DataTable() ;
            // A ShowByFilter query returns no rows until a group, filter or keyword is given. dt
            // then stays an empty DataTable with totalPage 0.
            if ( !qry.ShowByFilter || ! string.IsNullOrEmpty(grp) || ! string.IsNullOrEmpty(filter) || ! string.IsNullOrEmpty(kw)) 
            {
                 dt = mgr.GetData(qry, ref totalPage, ref message, size, page, filter, grp.ToGroupFilter(), false, sort, (CESEnum_OrdType)order, kw.ToKeywordFilter() , 0, 0, likeFlds).ToDataTable().AppendLinks(st, qry.Flds);
            }

            if (mgr.ErrNumber != 0)
            {
                EchoError(mgr);
            }
            
            // The page envelope and the query metadata are merged into one result.
            return Api(Util.Mixin(dt.MakeDataPage(page, size, totalPage, message), meta));
        }


    }

}
