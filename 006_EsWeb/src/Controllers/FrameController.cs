/*
 * Handles the designer and admin endpoints for subjects, which are stored as banner records in
 * cESBannerRepo, and for the web setting sections (login, home, layout, ads). The subject
 * endpoints list, read, save, reorder and delete subjects, and also manage their ACL, designer ACL
 * and dynamic options. Every action builds a repository, connects it to the session state st,
 * loads a record, changes it and saves it back, and repository failures go through EchoError. Web
 * settings are held as one JSON string on the home record. SaveWebSetting reads that string,
 * applies a delegate to it and writes it back, so each section is saved without touching the
 * others. The nested classes carry the request bodies.
 */
using VeltaTra;
using EsWeb.Models;
using EsWeb.Utility;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NPOI.HSSF.Util;
using NPOI.SS.Formula.Functions;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace EsWeb.Controllers
{
    [Auth("Admin,Designer")]
    public class FrameController : ModuleController
    {
        [Auth("AuthAdmin")]
        public ApiResult GetSubjects()
        {
            // Subject objects visible to this designer are fetched only to decide which banners
            // count as the user's own and how they are ordered.
            var objs = GetAllBOsForDesigner(-1, UserId, 0, new CESEnum_objType[] { CESEnum_objType.Subject });
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);
            var subs = subRepo.GetAll(2);
            // This is a left outer join: DefaultIfEmpty keeps every banner even when no designer
            // object has the same id, and b2 is then null. For example, banner 5 with no match
            // gets isMy false and ord 0, so it sorts ahead of matched banners. A built-in match
            // also gives isMy false. If an ObjId appears twice in objs, the banner appears twice.
            var res = subs.GroupJoin(objs, b => b.BannerId, t => t.ObjId, (b, bs) => new { b, bs })
                .SelectMany(a => a.bs.DefaultIfEmpty(), (a, b2) => new
                {
                    id = a.b.BannerId,
                    name = a.b.BannerName,
                    isMy = (b2 != null && !a.b.BuiltIn),
                    ord = (b2 == null ? 0 : a.b.OrdNo),
                    isDynamic = a.b.IsDynamic,
                });
            // OrderBy is a stable sort, so banners with equal ord keep the order that GetAll
            // returned.
            return Api(res.OrderBy(t => t.ord));
        }

        /// <summary>
        /// Turns an object into a leaf node. The Id is the plain ObjId string and the Type is the
        /// numeric enum value. Folder nodes built in GetSubject use Type "F" and a "C" prefix on
        /// their ids, so they never clash with leaf ids.
        /// </summary>
        protected Models.MenuItem MakeMenuItem(cBO item)
        {
            var n = new Models.MenuItem()
            {
                Name = item.Name,
                Id = item.ObjId.ToString(),
                Type = ((int)item.ObjType).ToString(),
                Data = item.RtId
            };
            return n;
        }

        [Auth("AuthAdmin")]
        public ApiResult GetSubject(int id)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);

            var it = subRepo.GetOne(id);
            if (it == null)
                EchoError(subRepo);
            // Full design data is allowed when id is 0, when the user is in the subject's
            // DesignAcl, or when the user is in the global DesignAllUserIds list.
            var flg = id == 0;
            if (it.BaseObj.DesignAcl.Exists((cBODesignAci t) => t.DesignerId == st.loginInfo.userId))
            {
                flg = true;
            }
            if (!flg)
            {
                var dgn = GetDgnGlobalSafe();
                // The list is comma separated with empty entries dropped. Ids are compared as
                // whole strings, so user 12 does not match an entry of 123.
                var dgnIds = dgn.DesignAllUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
                flg = dgnIds.Contains(this.UserId.ToString());
            }
            // An auth admin who lacks design rights gets only the name, built-in flag and ACL,
            // without the menu tree, item list or designers.
            if (!flg && st.loginInfo.isAuthAdmin)
            {
                var itAcls = it.BaseObj.Acl.Select(t => new
                {
                    id = t.Id,
                    authBy = t.AuthBy,
                    name = t.Name,
                    deptIds = t.DeptIds,
                    deptNames = t.DeptNames,
                    deptScope = t.DeptScope
                });
                return Api(new
                {
                    id = it.BannerId,
                    name = it.BannerName,
                    builtIn = it.BuiltIn,
                    authItems = itAcls
                });
            }
            // mItem is an unnamed root node; only its Children are returned, as menus.
            var mItem = new Models.MenuItem();
            cBOs objs = null;
            if (!it.BuiltIn)
            {
                objs = GetAllSubjectObj();
                var tmpClasses = GetTmpClasses();
                foreach (var tmpClass in tmpClasses)
                {
                    Models.MenuItem _parent = mItem;
                    // A class path is dotted, and each segment becomes a folder node with id
                    // "C"+segment, reused when it already exists. For example, path "1.4" yields
                    // C1 containing C4. The last node then gets the class name, the path and that
                    // class's objects.
                    var strs = tmpClass.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var key in strs)
                    {
                        var node = _parent.Children.Where((m) => m.Id == "C" + key).FirstOrDefault();
                        if (node == null)
                        {
                            node = new Models.MenuItem() { Id = "C" + key, Type = "F" };
                            // Finds the first child that is not a folder, so new folders go after
                            // existing folders but before leaves. For children [F, F, leaf], the
                            // index is 2.
                            int index = 0;
                            for (index = 0; index < _parent.Children.Count; index++)
                            {
                                if (_parent.Children[index].Type != "F")
                                    break;
                            }
                            _parent.Children.Insert(index, node);
                        }
                        _parent = node;
                    }
                    // Only the last node of the path is named here. An intermediate folder gets a
                    // name only if its own class also appears in tmpClasses.
                    _parent.Name = tmpClass.ClassName;
                    _parent.Data = tmpClass.Path;
                    foreach (var obj in objs)
                    {
                        if (obj.ClassId == tmpClass.ClassId)
                            _parent.Children.Add(MakeMenuItem(obj));
                    }
                }
                // Objects with ClassId 0 have no folder and are grouped instead: maps into
                // mapGroup, everything else into noneGroup.
                var noneGroup = new Models.MenuItem() { Type = "none", Id = "none" };
                var mapGroup = new Models.MenuItem() { Type = "map", Id = "map" };
                foreach (var obj in objs)
                {
                    if (obj.ClassId == 0)
                    {
                        if (obj.ObjType == CESEnum_objType.Map)
                            mapGroup.Children.Add(MakeMenuItem(obj));
                        else
                            noneGroup.Children.Add(MakeMenuItem(obj));
                    }
                }
                // Both groups are inserted at position 0, map first, so the final order is none,
                // then map, then the class folders.
                if (mapGroup.Children.Count > 0)
                    mItem.Children.Insert(0, mapGroup);
                if (noneGroup.Children.Count > 0)
                    mItem.Children.Insert(0, noneGroup);
            }//end not builtIn
            // Each designer is returned with Dgn true when the subject's DesignAcl holds an entry
            // for that designer id.
            var designers = _GetAllDesigners();
            // Each item's type is looked up in objs by ObjId.
            var items = it.Items.Select(t => new
            {
                id = t.ObjId,
                name = t.ObjName,
                type = objs.Find(m => m.ObjId == t.ObjId).ObjType,
                isStart = t.IsStart,
                filterFldId = t.FilterFldId,
                filterFldName = t.FilterFldName
            });
            // A stored logo is turned into a browser path with DynamicImgPath; SaveSubject
            // reverses this with DeDynamicImgPath.
            return Api(new
            {
                id = it.BannerId,
                name = it.BannerName,
                builtIn = it.BuiltIn,
                authItems = it.BaseObj.Acl.Select(t => new
                {
                    id = t.Id,
                    authBy = t.AuthBy,
                    name = t.Name,
                    deptIds = t.DeptIds,
                    deptNames = t.DeptNames,
                    deptScope = t.DeptScope
                }),
                designers = designers.Select(t => new DesignAuthParam()
                {
                    Id = t.Id,
                    Name = t.Name,
                    Dgn = it.BaseObj.DesignAcl.Where(m => m.DesignerId == t.Id).Count() > 0
                }),
                subs = items,
                menus = mItem.Children,
                showLeftTree = it.ShowLeftTree,
                autoExpand = it.AutoExpand,
                hideFolder = it.HideFolder,
                logo = string.IsNullOrEmpty(it.BaseObj.LogoPath) ? "" : Util.DynamicImgPath(it.BaseObj.LogoPath),
                isDynamic = it.IsDynamic,
                stdId = it.StdId,
                layout = it.Layout
            });
        }

        public ApiResult SortSubject(string ids)
        {

            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);
            // The ids string goes to SetOrder unchanged, so its format is whatever the repository
            // expects.
            if (!subRepo.SetOrder(ids))
                EchoError(subRepo);
            return Api();
        }

        [Auth("AuthAdmin")]
        public ApiResult SaveSubjectAuth(int id, string name, List<AuthItemParam> auths)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);
            var it = subRepo.GetOne(id);
            if (it == null)
                EchoError(subRepo);
            it.BannerName = name;
            UpdSubjectAuth(it, auths);
            if (!subRepo.Update(ref it))
                EchoError(subRepo);
            return Api();
        }



        /* 删除主题 */
        public ApiResult DeleteSubject(int id)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);

            //调用返问器接口删除主题
            if (!subRepo.Delete(id))
                EchoError(subRepo);

            return (Api());
        }

        private void UpdSubjectAuth(cESBanner it, List<AuthItemParam> auths)
        {
            // The ACL is cleared before the null check, so a null auths list removes every entry.
            it.BaseObj.Acl.Clear();
            if (auths == null)
                return;
            foreach (var authItem in auths)
            {
                var newAuth = new cBOAci();
                newAuth.AuthBy = authItem.AuthBy;
                // AuthBy 1 makes a user entry; any other value makes a role entry that carries
                // department limits.
                if (authItem.AuthBy == 1)
                {
                    newAuth.UserId = authItem.Id;
                    newAuth.UserName = authItem.Name;
                }
                else
                {
                    newAuth.RoleId = authItem.Id;
                    newAuth.RoleName = authItem.Name;
                    newAuth.DeptIds = authItem.DeptIds;
                    newAuth.DeptNames = authItem.DeptNames;
                    // DeptScope becomes 1 only when DeptIds is non-empty. The DeptScope sent by
                    // the client is not copied.
                    if (!string.IsNullOrEmpty(authItem.DeptIds))
                        newAuth.DeptScope = 1;
                }
                it.BaseObj.Acl.Add(newAuth);
            }
        }

        public ApiResult SaveSubject(int id, string name, List<AuthItemParam> auths, List<SubjectItemParam> items, List<DesignAuthParam> designers, bool showLeftTree, string logoPath, bool autoExpand = false, bool hideFolder = false)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);
            var it = id == 0 ? new cESBanner() : subRepo.GetOne(id);
            if (it == null)
                EchoError(subRepo);
            if (!it.BuiltIn)
            {
                it.BannerName = name;
                it.ShowLeftTree = showLeftTree;
                it.AutoExpand = autoExpand;
                it.HideFolder = hideFolder;
                // Items are replaced wholesale from the request. Only FilterFldId is copied, not
                // FilterFldName.
                it.Items.Clear();
                foreach (var a in items)
                {
                    it.Items.Add(new cESBannerItem()
                    {
                        ObjId = a.Id,
                        ObjName = a.Name,
                        IsStart = a.IsStart,
                        FilterFldId = a.FilterFldId
                    });
                }
                // The saving user is added with Dgn true when absent, so they keep design access.
                // If they are already listed with Dgn false, that value is kept.
                if (designers.Where(t => t.Id == UserId).Count() == 0)
                {
                    designers.Add(new DesignAuthParam() { Id = UserId, Dgn = true });
                }
                it.BaseObj.DesignAcl.Clear();
                foreach (var dgn in designers)
                {
                    it.BaseObj.DesignAcl.Add(new cBODesignAci()
                    {
                        DesignerId = dgn.Id,
                        DesignerName = dgn.Name,
                        Dgn = dgn.Dgn
                    });
                }
                it.BaseObj.LogoPath = string.IsNullOrEmpty(logoPath) ? "" : Util.DeDynamicImgPath(logoPath);
            }
            UpdSubjectAuth(it, auths);
            // A BannerId of 0 chooses Add over Update. Add takes the banner by ref, so the
            // repository can hand back the stored record.
            if (it.BannerId == 0)
            {
                if (!subRepo.Add(ref it))
                    EchoError(subRepo);
            }
            else
            {
                if (!subRepo.Update(ref it))
                    EchoError(subRepo);
            }
            return (Api());
        }

        public ApiResult GetFilterFlds(string id, bool isQry = false)
        {
            // Maps a field id to "table.field" for fields of base type SZD, MEMO or OPT.
            // Dictionary.Add throws if the same field id is added twice.
            Dictionary<int, string> goodFlds = new Dictionary<int, string>();
            // With isQry set, id must parse as an int query id. Fields of sub-tabs are also
            // labelled with the main dataset's DtName.
            if (isQry)
            {
                var qryRepo = new ESQryRepo();
                qryRepo.Connect(st);
                var qry = qryRepo.GetOne(int.Parse(id), true, 0, false);
                foreach (var f in qry.Flds)
                {
                    if (f.BaseType == CESEnum_BaseType.SZD || f.BaseType == CESEnum_BaseType.MEMO
                        || f.BaseType == CESEnum_BaseType.OPT)
                        goodFlds.Add(f.FldId, $"{qry.Ds.DtName}.{f.FldName}");
                }
                foreach (var t in qry.SubTabs)
                    foreach (var f in t.Flds)
                    {
                        if (f.BaseType == CESEnum_BaseType.SZD || f.BaseType == CESEnum_BaseType.MEMO
                            || f.BaseType == CESEnum_BaseType.OPT)
                            goodFlds.Add(f.FldId, $"{qry.Ds.DtName}.{f.FldName}");
                    }
            }
            else
            {
                var tRepo = new ESRtTableRepo();
                tRepo.Connect(st);
                CESType_FilterRtTable flt = new CESType_FilterRtTable();
                flt.RtId = id;
                foreach (var t in tRepo.GetAll(flt, true, false))
                {
                    foreach (var f in t.Fields)
                    {
                        // For a runtime table, virtual fields are skipped.
                        if (!f.IsVirtual)
                        {
                            if (f.BaseType == CESEnum_BaseType.SZD || f.BaseType == CESEnum_BaseType.MEMO
                                || f.BaseType == CESEnum_BaseType.OPT)
                                goodFlds.Add(f.Id, $"{t.Name}.{f.Name}");
                        }
                    }
                }
            }

            // data lists distinct table names, taken as the text before the first dot. For
            // example, "Orders.Status" gives "Orders".
            return (Api(new
            {
                flds = goodFlds.Select(t => new
                {
                    id = t.Key,
                    name = t.Value
                }),
                data = goodFlds.Values.Select(t => t.Substring(0, t.IndexOf("."))).Distinct()
            }));
        }

        public ApiResult GetDynamicSubject(int id)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);

            var it = subRepo.GetOne(id);
            if (it == null)
                EchoError(subRepo);
            // Unlike GetSubject, id 0 grants nothing here; only DesignAcl membership or the global
            // designer list does.
            var flg = false;
            if (it.BaseObj.DesignAcl.Exists((cBODesignAci t) => t.DesignerId == st.loginInfo.userId))
            {
                flg = true;
            }
            else
            {
                var dgn = GetDgnGlobalSafe();
                var dgnIds = dgn.DesignAllUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
                flg = dgnIds.Contains(this.UserId.ToString());
            }
            // Users without design access, and built-in subjects, get an empty result.
            if (!flg || it.BuiltIn)
            {
                return Api();
            }
            var objs = GetAllBOsForDesigner(-1, 0, 0, new CESEnum_objType[] { CESEnum_objType.Qry, CESEnum_objType.RewriteRt });
            // Items whose object is not among the Qry or RewriteRt objects are left out, so each
            // Find below always has a match.
            var itSubs = it.Items.Where(t => objs.ContainsId(t.ObjId)).Select(t => new
            {
                id = t.ObjId,
                name = t.ObjName,
                type = objs.Find(m => m.ObjId == t.ObjId).ObjType,
                rtId = objs.Find(m => m.ObjId == t.ObjId).RtId,
                filterFldId = t.FilterFldId,
                filterFldName = t.FilterFldName
            });
            var stdName = "";
            if (it.StdId != 0)
            {
                var stdRepo = new ESFillStdRepo();
                stdRepo.Connect(st);
                var stds = stdRepo.GetAll(new CESType_FilterDropdown() { Id = it.StdId.ToString() });
                // stdName is filled only when the id matches exactly one standard; otherwise it
                // stays "".
                if (stds.Count == 1)
                    stdName = stds.Item(0).Name;
            }
            return Api(new
            {
                id = it.BannerId,
                name = it.BannerName,
                subs = itSubs,
                isDynamic = it.IsDynamic,
                stdId = it.StdId,
                stdName = stdName,
                layout = it.Layout,
            });
        }

        public ApiResult SaveDynamicSubject(int id, bool isDynamic, int stdId, CESEnum_DynamicLayout layout, List<SubjectItemParam> items)
        {
            var subRepo = new cESBannerRepo();
            subRepo.Connect(st);

            var it = subRepo.GetOne(id);
            if (it == null)
                EchoError(subRepo);
            // Built-in subjects are returned unchanged.
            if (it.BuiltIn)
            {
                return Api();
            }
            it.IsDynamic = isDynamic;
            it.StdId = stdId;
            it.Layout = layout;
            // Only FilterFldId is updated, and only on existing items whose ObjId appears in the
            // request. Request entries that match no item are ignored.
            foreach (var obj in it.Items)
            {
                var o = items.Find(t => t.Id == obj.ObjId);
                if (o != null)
                {
                    obj.FilterFldId = o.FilterFldId;
                }
            }
            if (!subRepo.Update(ref it))
                EchoError(subRepo);
            return Api();
        }

        private WebSetting GetWebSetting()
        {
            var homeRepo = new ESHomeRepo();
            homeRepo.Connect(st);
            var esHome = homeRepo.GetOne(true);
            // An empty WebSetting string yields a default WebSetting.
            if (!string.IsNullOrEmpty(esHome.WebSetting))
                return JsonConvert.DeserializeObject<WebSetting>(esHome.WebSetting);
            return new WebSetting();
        }

        private ApiResult SaveWebSetting(Action<WebSetting> upd)
        {
            var homeRepo = new ESHomeRepo();
            homeRepo.Connect(st);
            var esHome = homeRepo.GetOne(true);
            // Read-modify-write: the delegate changes only its own section, and the other sections
            // are written back as they were read.
            WebSetting setting = string.IsNullOrEmpty(esHome.WebSetting)
                ? new WebSetting() : JsonConvert.DeserializeObject<WebSetting>(esHome.WebSetting);
            upd(setting);
            esHome.WebSetting = JsonConvert.SerializeObject(setting);
            if (!homeRepo.Save(esHome))
                EchoError(homeRepo);
            // The cache helper is called with its flag set after the save, so the cached home
            // record, which GetDashBoards reads, follows the new settings.
            Utility.CacheHelper.GetESHome(this.st, true);
            return Api();
        }

        public ApiResult GetLoginSetting()
        {
            var setting = this.GetWebSetting();
            return Api(new
            {
                loginSetting = setting.Login
            });
        }

        public ApiResult SaveLoginSetting(LoginSetting setting)
        {
            // The result of SaveWebSetting is discarded; errors surface through EchoError inside
            // it.
            this.SaveWebSetting(it => it.Login = setting);
            return Api();
        }

        [Auth("EveryOne")]
        public ApiResult GetDashBoards()
        {
            var esHome = Utility.CacheHelper.GetESHome(this.st);
            // When BI is off, an empty result is returned.
            if (!esHome.UseBI)
                return Api();
            // BIUrl holds a JSON array of objects with a BIUrl property, and only the first entry
            // is used. An empty array leaves url2 null, and the links then start with the path.
            var url = JsonConvert.DeserializeAnonymousType(esHome.BIUrl, new[] { new { BIUrl = "" } });
            var url2 = url.Select(t => t.BIUrl).FirstOrDefault();
            // Each board link carries the user's auth token as QZToken.
            var boards = BIHelper.GetDashBoardList(st).Select(t => new
            {
                id = t.Key,
                name = t.Value,
                url = $"{url2}/home/board?objId={t.Key}&QZToken={st.loginInfo.authToken}"
            }).ToList();
            // An extra entry with id 0 links to the embed view. Its name comes from resource
            // R80010, with the given text as fallback.
            boards.Add(new { id = 0, name = Util.GetString(mRm, "R80010", "全部"), url = $"{url2}/home/embed?QZToken={st.loginInfo.authToken}" });
            return Api(boards);
        }

        public ApiResult GetHome()
        {
            var setting = GetWebSetting();
            return Api(setting.Home);
        }

        public ApiResult SaveHome(HomeLayout layout)
        {
            return SaveWebSetting(w => w.Home = layout);
        }

        public ApiResult GetLayout()
        {
            var setting = GetWebSetting();
            return Api(setting.Layout);
        }

        private cESApplication GetAppInfo()
        {
            var appRepo = new ESApplicationRepo();
            appRepo.Connect(st);
            return appRepo.GetOne(st.loginInfo.appId);
        }

        public ApiResult SaveLayout(WebSettingLayout layout)
        {
            return SaveWebSetting(setting =>
            {
                setting.Layout.Title = layout.Title;
                // A null Icon clears the stored icon. An empty Icon, or one that is already a
                // data:image URI, leaves the stored icon unchanged.
                if (layout.Icon == null)
                    setting.Layout.Icon = "";
                else if (!string.IsNullOrEmpty(layout.Icon) && !layout.Icon.StartsWith("data:image"))
                {
                    //save overide file icon
                    var p = System.IO.Path.GetFullPath(Util.MapPath("~/" + layout.Icon));
                    // The root gets exactly one trailing separator, so a sibling folder such as
                    // app2 cannot pass a prefix check for app. A path that resolves outside the
                    // root stores "".
                    var root = System.IO.Path.GetFullPath(Util.MapPath("~/")).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                    setting.Layout.Icon = p.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? ToBase64(p) : "";
                }
                setting.Layout.Theme = layout.Theme;
                setting.Layout.MenuPosition = layout.MenuPosition;
                setting.Layout.Styles = layout.Styles;
                setting.Layout.TodoPosition = layout.TodoPosition;
                // The favicon file name uses the lowercased database name.
                var ico = Util.MapPath("~/chart/static/favicon_" + st.db.ToLower() + ".ico");
                // LastUpdTime is set before GetFavIco, which receives the whole Layout.
                setting.Layout.LastUpdTime = DateTime.Now;
                Util.GetFavIco(setting.Layout, ico);
            });
        }

        /// <summary>
        /// NonAction keeps this public method from being routed as an action.
        /// </summary>
        [NonAction]
        public string ToBase64(string path)
        {
            // A missing file gives "".
            if (!System.IO.File.Exists(path))
                return "";
            using (var fs = new FileStream(path, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                fs.Close();
                // The file extension becomes the MIME subtype; for example, logo.png gives
                // "data:image/png;base64,...".
                return $@"data:image/{System.IO.Path.GetExtension(path)
                    .TrimStart('.')};base64,{Convert.ToBase64String(bytes)}";
            }
        }

        public ApiResult GetAds()
        {
            var setting = GetWebSetting();
            var sysRepo = new ESSysSettingRepo();
            sysRepo.Connect(st);
            // Ads come from two places: editable ads from the web setting, and view ads from the
            // system setting.
            var sysSetting = sysRepo.GetOption(false);
            List<Ad> adsForView = null;
            // adsForView stays null when the system Ads string is empty; otherwise only ads with
            // View 1 are kept.
            if (!string.IsNullOrEmpty(sysSetting.Ads))
            {
                adsForView = JsonConvert.DeserializeObject<List<Ad>>(sysSetting.Ads);
                if (adsForView != null && adsForView.Count > 0)
                {
                    adsForView = adsForView.Where(t => t.View == 1).ToList();
                }
            }
            return Api(new { ads = setting.Ads, adsForView = adsForView });
        }

        public ApiResult SaveAds(List<Ad> ads)
        {
            this.SaveWebSetting(it => it.Ads = ads);
            return Api();
        }

        public class AuthItemParam
        {
            /// <summary>
            /// A value of 1 means Id and Name are a user; any other value means a role with
            /// optional departments.
            /// </summary>
            public int AuthBy { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public int DeptScope { get; set; }
            public string DeptIds { get; set; }
            public string DeptNames { get; set; }
        }

        public class SubjectItemParam
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Type { get; set; }
            public bool IsStart { get; set; }
            public int FilterFldId { get; set; }
        }

        /// <summary>
        /// Dgn is copied into DesignAcl by SaveSubject and computed per designer by GetSubject.
        /// </summary>
        public class DesignAuthParam
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public bool Dgn { get; set; }
            public bool Qry { get; set; }
            public bool Rewrite { get; set; }
            public bool Map { get; set; }
        }
    }
}
