/*
 * Part of the module API: it exports and imports template packages on background threads, reports
 * their progress through the cache under file tokens, checks uploaded packages before import, and
 * returns the role, user, department, template, data-table and menu lists that design screens
 * need. Export and import start a worker thread, wait at most two seconds, and then return
 * whatever the cache holds for the token. The worker keeps writing log text, progress or an error
 * message under that same token. Several list methods turn dotted or comma-separated path strings
 * into `MenuItem` trees by walking each path and reusing children that already exist.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;


using EsWeb.Models;
using EsWeb.Utility;

using Microsoft.AspNetCore.Mvc;

namespace EsWeb.Controllers
{
    public partial class ModuleController : BaseApiController
    {

        /// <summary>
        /// Export runs on its own thread and writes every state change to the cache under the token
        /// `tk`. The request waits up to 2000 ms on `wait`, so a quick export returns its finished
        /// result directly. A slower one returns the progress or log saved so far.
        /// </summary>
        [ActionName("ExportTmpAsync")]
        public ApiResult ExportTmpAsync(string rtId, bool withData = false, List<string>? depends = null)
        {
            // Creates the token under which the worker's log, progress, result file or error
            // message is stored.
            string tk = Util.SaveFile(Cache);
            ManualResetEvent wait = new ManualResetEvent(false);
            Thread thread = new Thread(new ParameterizedThreadStart((o) =>
            {
                try
                {
                    ExportTmp Exp = new ExportTmp(st);
                    string log = "";
                    // The log grows over the whole export, and each line rewrites the full text so
                    // far under the token, with progress -1.
                    Exp.LogAction += (title, msg) =>
                    {
                        log += $"{title}:{msg}\n";
                        Util.SaveFile(Cache, null, "", "", tk, -1, log);
                    };
                    Exp.ProgressAction += (prog) =>
                    {
                        Util.SaveFile(Cache, null, "", "", tk, prog);
                    };
                    // The finished package is zipped in memory and saved with progress 100 under
                    // the export's name. This is the final state the token reaches on success.
                    MemoryStream ms = ExportUtil.Zip(Exp.Export(rtId, withData, depends));
                    Util.SaveFile(Cache, ms, Exp.Name, "application/x-zip-compressed", tk, 100);
                }
                catch (Exception ex)
                {
                    // Any failure is stored as the token's error message, so the caller sees it
                    // through the same `FileResult` lookup.
                    Util.SaveFile(Cache, null, "", "", tk, -1, "", ex.Message);
                }
                // Set after both the success path and the failure path, so the waiting request is
                // released as soon as the worker ends.
                wait.Set();
            }));
            thread.Start();
            wait.WaitOne(2000, false);
            var result = Api(Util.FileResult(Cache, tk));
            return result;
        }

        /// <summary>
        /// Builds the dependency tree of an object with a depth-first walk on an explicit stack.
        /// Each id is looked up first as a template, then as a word template, and, when it is
        /// numeric, as a dashboard. Dependencies come back as parallel comma-separated id and name
        /// lists. `cache` lets calls share nodes across calls, while `visitedIds` is local to one
        /// call.
        /// </summary>
        private MenuItem GetTmpDependRt(string rtId, Dictionary<string, MenuItem>? cache = null)
        {
            if (cache == null)
            {
                cache = new Dictionary<string, MenuItem>();
            }
            // A cached id returns its stored node at once, without querying anything again.
            if (cache.ContainsKey(rtId))
            {
                return cache[rtId];
            }
            MenuItem root = new MenuItem { Id = rtId };
            Stack<MenuItem> stack = new Stack<MenuItem>();
            List<string> visitedIds = new List<string>();
            stack.Push(root);
            // The root is marked visited so that a dependency cycle leading back to it adds no
            // child.
            visitedIds.Add(rtId);
            ESTmpWordRepo tmpWordRepo = new ESTmpWordRepo();
            tmpWordRepo.Connect(st);
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);
            while (stack.Count > 0)
            {
                string dependIds = "";
                string dependNames = "";
                MenuItem node = stack.Pop();
                cTmp tmp = tmpRepo.GetOne(node.Id, CESEnum_KeyName.objNo);
                if (tmp != null)
                {
                    node.Name = tmp.RtName;
                    // `GetDependTmps` fills `dependIds` and `dependNames` by reference. A false
                    // result is passed to `EchoError` and the walk goes on.
                    if (!tmpRepo.GetDependTmps(tmp, ref dependIds, ref dependNames))
                    {
                        EchoError(tmpRepo);
                    }
                }
                if (tmp == null)
                {
                    ESTmpWord tmpWord = tmpWordRepo.GetOne(node.Id, CESEnum_KeyName.objNo);
                    if (tmpWord != null)
                    {
                        node.Name = tmpWord.RtName;
                        if (!tmpWordRepo.GetDependTmps(tmpWord, ref dependIds, ref dependNames))
                        {
                            EchoError(tmpWordRepo);
                        }
                    }
                    // Only numeric ids can be dashboard object ids, because `int.Parse` needs
                    // them.
                    if (tmpWord == null && Util.IsNumeric(node.Id))
                    {
                        ESBIDashBoardRepo dashBoardRepo = new ESBIDashBoardRepo();
                        dashBoardRepo.Connect(st);
                        ESBIDashBoard dashBoard = dashBoardRepo.GetOne(int.Parse(node.Id));
                        if (dashBoard != null)
                        {
                            node.Name = dashBoard.Name;
                            // A dashboard contributes both the dashboards it depends on and the
                            // templates it uses, all appended to the same id and name strings.
                            if (!dashBoardRepo.GetDependDashBoard(dashBoard.ObjId, ref dependIds, ref dependNames))
                            {
                                EchoError(dashBoardRepo);
                            }
                            if (!dashBoardRepo.GetDependTmps(dashBoard, ref dependIds, ref dependNames))
                            {
                                EchoError(dashBoardRepo);
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(dependIds))
                {
                    // Ids and names are paired by index after splitting on commas.
                    string[] dependIdArr = dependIds.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] dependNameArr = dependNames.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < dependIdArr.Length; i++)
                    {
                        // Each id is added at most once per call. Example: A depends on "B,C" and
                        // B depends on "C". A gets children B and C, both marked visited. When B
                        // is popped later, C is skipped, so C appears only under A.
                        if (!visitedIds.Contains(dependIdArr[i]))
                        {
                            // A node already in the cache from an earlier call is attached as it
                            // stands and is not pushed, so its subtree is not walked again.
                            if (cache.ContainsKey(dependIdArr[i]))
                            {
                                node.Children.Add(cache[dependIdArr[i]]);
                            }
                            else
                            {
                                MenuItem menuItem = new MenuItem
                                {
                                    Id = dependIdArr[i],
                                    Name = dependNameArr[i]
                                };
                                cache.Add(dependIdArr[i], menuItem);
                                node.Children.Add(menuItem);
                                stack.Push(menuItem);
                            }
                            visitedIds.Add(dependIdArr[i]);
                        }
                    }
                }
            }
            return root;
        }

        /// <summary>
        /// Imports one or more uploaded packages. `tks` is a comma-separated list of cache tokens,
        /// one per uploaded file set, and the whole string is used as the progress token. `tmps`
        /// maps each package's `RtName` to the target name, and `depends` does the same for
        /// dependencies.
        /// </summary>
        [ActionName("ImportTmpAsync")]
        public ApiResult ImportTmpAsync(string tks, List<NameValueParam<string, string>> tmps, bool delQry = false, bool delTab = false, bool withData = false, List<NameValueParam<string, string>>? depends = null)
        {
            if (depends == null)
            {
                depends = new List<NameValueParam<string, string>>();
            }
            // Resets the progress entry for the combined token before the worker starts.
            Util.SaveFile(Cache, null, "", "", tks);
            string[] tkArr = tks.Split(',');
            string rtId = "";
            ManualResetEvent wait = new ManualResetEvent(false);
            Thread thread = new Thread(new ParameterizedThreadStart((o) =>
            {
                try
                {
                    ExportTmp Exp = new ExportTmp(st);
                    string log = "";
                    Exp.LogAction += (title, msg) =>
                    {
                        log += $"{title}:{msg}\n";
                        Util.SaveFile(Cache, null, "", "", tks, -1, log);
                    };
                    // Turning the export helper's error callback into an exception ends the import
                    // loop and lands in the catch, which stores the message.
                    Exp.ErrorAction += (error) =>
                    {
                        throw new Exception(error);
                    };
                    Exp.ProgressAction += (prog) =>
                    {
                        Util.SaveFile(Cache, null, "", "", tks, prog);
                    };
                    // `ToDictionary` throws on duplicate names. That exception is raised inside
                    // the try, so it is reported as an import error.
                    Dictionary<string, string> dep = depends.ToDictionary(it => it.Name, it => it.Value);
                    Dictionary<string, string> pars = tmps.ToDictionary(it => it.Name, it => it.Value);
                    // Splits progress into equal steps, one per dependency, one per package and
                    // one extra. Example: 2 dependencies and 3 packages give a step of 1/6.
                    Exp.rate = 1f / (dep.Count + tkArr.Length + 1);
                    Exp.prog = 0;
                    for (int i = 0; i < tkArr.Length; i++)
                    {
                        List<MultiFile> files = Cache.Get<List<MultiFile>>(tkArr[i]);
                        if (files.Count > 0)
                        {
                            IEnumerable<string> names = files.Select(it => it.Name);
                            string folder = names.FirstOrDefault();
                            // When every file name shares the same leading folder, that folder is
                            // removed. Example: "pkg/a.esx" and "pkg/data.bin" become "a.esx" and
                            // "data.bin". A first name that starts with "/" or contains no "/"
                            // leaves the names as they are.
                            if (folder.IndexOf("/") > 0)
                            {
                                folder = folder.Substring(0, folder.IndexOf("/") + 1);
                                if (names.Where(it => it.StartsWith(folder)).Count() == names.Count())
                                {
                                    foreach (var file in files)
                                    {
                                        file.Name = file.Name.Substring(folder.Length);
                                    }
                                }
                            }
                        }
                        Dictionary<string, MemoryStream> streams = files.ToDictionary(it => it.Name, it => new MemoryStream(it.Content));
                        // The package's `.esx` entry describes it, and its `RtName` selects the
                        // target name from `tmps`. A package name missing from `tmps` makes the
                        // dictionary lookup throw.
                        var info = ExportTmp.GetImport(files.Where(it => it.Name.EndsWith(".esx")).FirstOrDefault().Content);
                        rtId = Exp.Import(streams, pars[info.RtName], delTab, delQry, withData, dep);
                        // Clears cached data for the template just imported so later reads pick up
                        // the new definition.
                        CacheHelper.ClearTmpCache(rtId, st, Cache, 0, true);
                    }
                    // Only the id of the last imported package is stored with the final progress
                    // of 100.
                    Util.SaveFile(Cache, null, rtId, "", tks, 100);
                    // The event is set only on success. After a failure the request waits the full
                    // two seconds before reading the stored error.
                    wait.Set();
                }
                catch (Exception ex)
                {
                    Util.SaveFile(Cache, null, "", "", tks, -1, "", ex.Message);
                }
            }));
            thread.Start();
            wait.WaitOne(2000, false);
            var result = Api(Util.FileResult(Cache, tks));
            return result;
        }

        /// <summary>
        /// Reads the description from the `.esx` file of each uploaded token and tags it with that
        /// token. If any token has no `.esx` file, the method stops and returns `Msg = 1` instead
        /// of a partial list.
        /// </summary>
        public ApiResult GetImportInfo(string tks)
        {
            List<ImportInfo> infos = new List<ImportInfo>();
            string[] tkArr = tks.Split(',');
            for (int i = 0; i < tkArr.Length; i++)
            {
                var esxFile = Cache.Get<List<MultiFile>>(tkArr[i]).Where(t => t.Name.EndsWith(".esx")).FirstOrDefault();
                if (esxFile == null)
                {
                    return Api(new { Msg = 1 });
                }
                else
                {
                    var info = ExportTmp.GetImport(esxFile.Content);
                    info.FileId = tkArr[i];
                    infos.Add(info);

                }
            }
            return Api(new { Infos = infos });
        }

        /// <summary>
        /// Checks names before an import runs. It reads every package description, pairs each
        /// requested target name in `tmps` and `depends` with the type found under the same
        /// `RtName`, and lets `CheckUnique` report clashes. The result message and the conflicting
        /// names are returned together.
        /// </summary>
        public ApiResult PreImportTmp(string tks, List<NameValueParam<string, string>> tmps, List<NameValueParam<string, string>>? depends = null)
        {
            List<ImportInfo> infos = new List<ImportInfo>();
            List<ImportItemInfo> deps = new List<ImportItemInfo>();
            string[] tkArr = tks.Split(',');
            for (int i = 0; i < tkArr.Length; i++)
            {
                var esxFile = Cache.Get<List<MultiFile>>(tkArr[i]).Where(t => t.Name.EndsWith(".esx")).FirstOrDefault();
                if (esxFile == null)
                {
                    // A token without an `.esx` file ends the check with `Msg = 1`, the same code
                    // `GetImportInfo` uses.
                    return Api(new { Msg = 1 });
                }
                else
                {
                    var info = ExportTmp.GetImport(esxFile.Content);
                    infos.Add(info);
                    // Dependencies from all packages are pooled, so a dependency name is matched
                    // against every package's list.
                    deps.AddRange(info.Depends);
                }
            }
            var items = tmps.Select(t => new ImportItemInfo()
            {
                Type = infos.FirstOrDefault(it => it.RtName == t.Name).Type,
                RtName = t.Name,
                RtNo = t.Value
            }).ToList();
            if (depends == null)
            {
                depends = new List<NameValueParam<string, string>>();
            }
            // Dependency items take their type from the pooled dependency list, while main items
            // take it from the package descriptions.
            items.AddRange(depends.Select(t => new ImportItemInfo()
            {
                Type = deps.FirstOrDefault(it => it.RtName == t.Name).Type,
                RtName = t.Name,
                RtNo = t.Value
            }).ToList());
            ExportTmp Exp = new ExportTmp(st);
            List<string> names = new List<string>();
            var msg = Exp.CheckUnique(items, names);
            return Api(new { Msg = msg, Names = names });

        }

        [Auth("EveryOne")]
        public ApiResult GetRoles()
        {
            // Any signed-in user may read the role list, which is reduced to id and name pairs.
            ESRoleRepo roleRepo = new ESRoleRepo();
            roleRepo.Connect(st);
            ESRoles roles = roleRepo.GetList(false, "", false);
            if (roles == null)
            {
                EchoError(roleRepo);
            }
            var result = Api(roles.Select(t => new { Id = t.Id, Name = t.Name }));
            return result;

        }

        /// <summary>
        /// Builds a department tree from each department's dotted `Path`. A path segment becomes a
        /// node only if a department with that id is in the fetched list. Example: path "1.4.9"
        /// with only departments 1 and 9 fetched puts 9 directly under 1. A non-empty `db` switches
        /// the connection's database before connecting.
        /// </summary>
        private object GetDeptTree(string deptIds = "", string db = "")
        {
            ESDeptRepo deptRepo = new ESDeptRepo();
            CESTypeConnState connState = st;
            if (!string.IsNullOrEmpty(db))
            {
                connState.db = db;
            }
            deptRepo.Connect(connState);
            ESDepts depts = deptRepo.GetList(-1, deptIds);
            if (depts == null)
            {
                EchoError(deptRepo);
            }
            MenuItem root = new MenuItem();
            foreach (ESDept item in depts)
            {
                MenuItem current = root;
                string[] pathIds = item.Path.Split(new string[1] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in pathIds)
                {
                    if (depts.FirstOrDefault(o => o.Id.ToString() == key) != null)
                    {
                        // Siblings are matched by id, so departments sharing an ancestor reuse the
                        // same branch node.
                        MenuItem child = current.Children.Where(m => m.Id == key).FirstOrDefault();
                        if (child == null)
                        {
                            child = new MenuItem
                            {
                                Id = key
                            };
                            current.Children.Add(child);
                        }
                        current = child;
                    }
                }
                // The last matched node takes the department's own name and keeps its full path in
                // `Data`.
                current.Name = item.Name;
                current.Data = item.Path;
            }
            return root.Children;
        }

        [Auth("EveryOne")]
        public ApiResult GetUsers(string deptIds = "", int withRoleNames = 0, string db = "")
        {
            ESUserRepo userRepo = new ESUserRepo();
            CESTypeConnState connState = st;
            if (!string.IsNullOrEmpty(db))
            {
                connState.db = db;
            }
            userRepo.Connect(connState);
            // When no departments are requested and the user is not "sysAdmin", the list is
            // limited by the global department setting. A `dsId` of -1 means no limit, and any
            // other value becomes the single department id.
            if (deptIds == "" && st.loginInfo.userName != "sysAdmin")
            {
                int dsId = 0;
                bool writable = false;
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(connState);
                tmpRepo.GetGlobalSafe(ref dsId, ref writable);
                if (dsId == -1)
                {
                    deptIds = "";
                }
                else
                {
                    deptIds = dsId.ToString();
                }
            }
            CLDBCommon.IESRecordset rs = userRepo.GetUserLists(0, deptIds);
            if (rs == null)
            {
                EchoError(userRepo);
            }
            DataTable data = rs.ToDataTable();
            // The first three result columns are renamed in order to Name, Login and DeptName.
            // When fewer columns exist, only that many are mapped.
            var enumerator = new[] { "Name", "Login", "DeptName" }.GetEnumerator();
            var maps = from m in data.Columns.Cast<DataColumn>().Take(3)
                       select new
                       {
                           key = m.ColumnName,
                           value = (enumerator.MoveNext() ? enumerator.Current.ToString() : m.ColumnName)
                       };
            // With `withRoleNames` set to 1, column index 7 is added to the map as RoleNames.
            if (withRoleNames == 1)
            {
                var mapList = maps.ToList();
                mapList.Add(new
                {
                    key = data.Columns[7].ColumnName,
                    value = "RoleNames"
                });
                maps = mapList;
            }
            // The department tree uses the same `deptIds`, possibly narrowed above, and the same
            // database as the user query.
            return Api(new
            {
                Data = data,
                Maps = maps,
                Depts = GetDeptTree(deptIds, db)
            });
        }


        [Auth(Roles = "AuthAdmin,NfsAdmin,DeptNfsAdmin")]
        public ApiResult GetDepts(string deptIds = "")
        {
            // The tree is read from the controller's own connection, with no database override.
            return Api(new { Depts = GetDeptTree(deptIds) });
        }

        [Auth(Roles = "EveryOne")]
        public ApiResult GetTmps(bool withTmp = true, bool withQry = false, bool withWord = false, bool withoutWf = false, bool withDashBoard = false)
        {
            _ = st.loginInfo.isAuthAdmin;
            List<CESEnum_objType> objTypes = new List<CESEnum_objType>();
            // Each flag adds one object type to the list. Templates, queries, word reports and
            // dashboards map to `ot_AsTmp`, `ot_AsQuery`, `ot_Report` and `ot_Chart`.
            if (withTmp)
            {
                objTypes.Add(CESEnum_objType.ot_AsTmp);
            }

            if (withQry)
            {
                objTypes.Add(CESEnum_objType.ot_AsQuery);
            }

            if (withWord)
            {
                objTypes.Add(CESEnum_objType.ot_Report);
            }

            if (withDashBoard)
            {
                objTypes.Add(CESEnum_objType.ot_Chart);
            }

            // Only a plain template request with `withoutWf` set uses the list of templates
            // without a workflow. Every other combination goes through `GetBos`.
            if (withTmp && !withQry && !withWord && withoutWf)
            {
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(st);
                var rts = from t in tmpRepo.GetAll_WithoutWorkflow()
                         select new
                         {
                             Id = t.RtId,
                             Type = t.ObjType,
                             No = t.No,
                             Name = t.Name,
                             Class = t.ClassPath,
                             ClsId = t.ClassId,
                             objId = t.ObjId
                         };
                return Api(new
                {
                    Rts = rts,
                    Classes = MakeTmpClassesForTree(GetTmpClasses())
                });
            }

            return GetBos(objTypes.ToArray());
        }

        /// <summary>
        /// Lists designable objects of the given types together with the template class tree. The
        /// current user's id filters the list unless the user is an auth admin or is listed in
        /// `AclRule.DesignAllUserIds`. In both of those cases 0 is passed instead.
        /// </summary>
        public ApiResult GetBos(params CESEnum_objType[] types)
        {
            int designerId = st.loginInfo.userId;
            if (st.loginInfo.isAuthAdmin)
            {
                designerId = 0;
            }

            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                designerId = 0;
            }

            var rts = from t in GetAllBOsForDesigner(-1, designerId, 0, types)
                     select new
                     {
                         // Templates, word reports and queries are identified by `RtId`. Any other
                         // type, such as a dashboard, is identified by its numeric `ObjId` as a
                         // string.
                         Id = ((t.ObjType == CESEnum_objType.ot_AsTmp || t.ObjType == CESEnum_objType.ot_Report || t.ObjType == CESEnum_objType.ot_AsQuery) ? t.RtId : t.ObjId.ToString()),
                         Type = t.ObjType,
                         No = t.No,
                         Name = t.Name,
                         Class = t.ClassPath,
                         ClsId = t.ClassId,
                         objId = t.ObjId
                     };
            return Api(new
            {
                Rts = rts,
                Classes = MakeTmpClassesForTree(GetTmpClasses())
            });
        }

        /// <summary>
        /// True when any design ACL entry of the object names the current user as designer.
        /// </summary>
        protected bool HasDgnAuth(cBO obj)
        {
            if (obj.DesignAcl.Exists((cBODesignAci t) => t.DesignerId == UserId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the view-class tree from dotted paths. Unlike the department tree, every segment
        /// becomes a node, marked as folder type "F", and each class's name and full path go on its
        /// last node.
        /// </summary>
        private List<MenuItem> GetViewClass()
        {
            ESViewClassRepo viewClassRepo = new ESViewClassRepo();
            viewClassRepo.Connect(st);
            List<ESViewClassItem> viewClasses = viewClassRepo.GetAll();
            if (viewClasses == null)
            {
                EchoError(viewClassRepo);
            }
            MenuItem root = new MenuItem();
            foreach (ESViewClassItem item in viewClasses)
            {
                MenuItem current = root;
                string[] pathKeys = item.Path.Split(new string[1] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in pathKeys)
                {
                    MenuItem child = current.Children.Where((m) => m.Id == key).FirstOrDefault();
                    if (child == null)
                    {
                        child = new MenuItem
                        {
                            Id = key,
                            Type = "F"
                        };
                        current.Children.Add(child);
                    }
                    current = child;
                }
                current.Name = item.Name;
                current.Data = item.Path;
            }
            return root.Children;
        }

        /// <summary>
        /// Builds one menu tree under a single root. Items with `ObjType` 5 are skipped.
        /// Comma-separated `MenuPath` names become folder nodes matched by name. The root and each
        /// folder collect, in `Data`, the comma-separated ids of all items below them.
        /// </summary>
        private List<MenuItem> GetMenus(bool qry, bool rewrite, bool map)
        {
            // The designer id starts as the current user and becomes 0 for users in
            // `AclRule.DesignAllUserIds`.
            int designerId = UserId;
            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                designerId = 0;
            }

            cMenuRepo menuRepo = new cMenuRepo();
            menuRepo.Connect(st);
            List<CESType_ESMenuItem> menuItems = menuRepo.GetAllOfDesigner(designerId, qry, rewrite, map);
            if (menuItems == null)
            {
                EchoError(menuRepo);
            }
            MenuItem root = new MenuItem();
            foreach (CESType_ESMenuItem item in menuItems)
            {
                MenuItem current = root;
                if (item.ObjType == 5)
                {
                    continue;
                }

                // Example: item 7 with path "A,B" and item 8 with path "A" give root and A the
                // `Data` value "7,8", and B the value "7".
                root.Data = ((root.Data == null) ? item.Id : (root.Data.ToString() + "," + item.Id));
                string[] pathNames = item.MenuPath.Split(new string[1] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in pathNames)
                {
                    MenuItem child = current.Children.Where((m) => m.Name == key).FirstOrDefault();
                    if (child == null)
                    {
                        child = new MenuItem
                        {
                            Name = key,
                            Type = "F",
                            Id = ""
                        };
                        current.Children.Add(child);
                    }

                    child.Data = ((child.Data == null) ? item.Id : (child.Data.ToString() + "," + item.Id));
                    current = child;
                }
                // The item itself is a leaf whose `Data` holds only its own id.
                current.Children.Add(new MenuItem
                {
                    Name = item.Name,
                    Type = item.ItmType,
                    Id = item.Id,
                    Data = item.Id
                });
            }
            return new List<MenuItem> { root };
        }

        /// <summary>
        /// Returns the data tables for a designer together with the menu tree, the view-class tree
        /// and, when the web API is allowed, the web API class tree. The table list comes from the
        /// query list when `qry` is set, otherwise from the write list when `rewrite` is set,
        /// otherwise from the map list.
        /// </summary>
        public ApiResult GetDts(bool qry = true, bool rewrite = false, bool map = false)
        {
            int designerId = UserId;
            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                designerId = 0;
            }

            List<MenuItem> menus = GetMenus(qry, rewrite, map);
            List<MenuItem> viewClass = GetViewClass();
            List<MenuItem>? ApiClass = CanUseWebApi() ? _GetWebApiClass() : null;
            ESDBTableRepo dbTableRepo = new ESDBTableRepo();
            dbTableRepo.Connect(st);
            var data = from t in (qry ? dbTableRepo.GetAllForDesigner_Qry(designerId) : (rewrite ? dbTableRepo.GetAllForDesigner_Write(designerId) : dbTableRepo.GetAllForDesigner_Map(designerId))).Where(
                       (t) => t.Created || t.IsView)
                       select new
                       {
                           Id = t.Id,
                           Name = t.Name,
                           UsedByRtNames = t.MapByRtNames,
                           UsedByRtIds = t.MapByRtIds,
                           CanAdd = t.FdsName != "" && !t.IsView,
                           BuiltIn = t.BuiltIn,
                           isView = t.IsView,
                           viewClass = t.ViewClassPath,
                           IsWebApi = t.IsWebApi,
                           WebApiClass = t.WebApiClassPath
                       };
            return Api(new { Dts = data, Menu = menus, ViewClass = viewClass, ApiClass });
        }
    }
}
