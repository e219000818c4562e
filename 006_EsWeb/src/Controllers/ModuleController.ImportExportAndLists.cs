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

        [ActionName("ExportTmpAsync")]
        public ApiResult ExportTmpAsync(string rtId, bool withData = false, List<string>? depends = null)
        {
            string tk = Util.SaveFile(Cache);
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
                        Util.SaveFile(Cache, null, "", "", tk, -1, log);
                    };
                    Exp.ProgressAction += (prog) =>
                    {
                        Util.SaveFile(Cache, null, "", "", tk, prog);
                    };
                    MemoryStream ms = ExportUtil.Zip(Exp.Export(rtId, withData, depends));
                    Util.SaveFile(Cache, ms, Exp.Name, "application/x-zip-compressed", tk, 100);
                }
                catch (Exception ex)
                {
                    Util.SaveFile(Cache, null, "", "", tk, -1, "", ex.Message);
                }
                wait.Set();
            }));
            thread.Start();
            wait.WaitOne(2000, false);
            var result = Api(Util.FileResult(Cache, tk));
            return result;
        }

        private MenuItem GetTmpDependRt(string rtId, Dictionary<string, MenuItem>? cache = null)
        {
            if (cache == null)
            {
                cache = new Dictionary<string, MenuItem>();
            }
            if (cache.ContainsKey(rtId))
            {
                return cache[rtId];
            }
            MenuItem r = new MenuItem { Id = rtId };
            Stack<MenuItem> stack = new Stack<MenuItem>();
            List<string> list = new List<string>();
            stack.Push(r);
            list.Add(rtId);
            ESTmpWordRepo ESTmpWordRepo = new ESTmpWordRepo();
            ESTmpWordRepo.Connect(st);
            cTmpRepo cTmpRepo = new cTmpRepo();
            cTmpRepo.Connect(st);
            while (stack.Count > 0)
            {
                string o = "";
                string o2 = "";
                MenuItem n = stack.Pop();
                cTmp one = cTmpRepo.GetOne(n.Id, CESEnum_KeyName.objNo);
                if (one != null)
                {
                    n.Name = one.RtName;
                    if (!cTmpRepo.GetDependTmps(one, ref o, ref o2))
                    {
                        EchoError(cTmpRepo);
                    }
                }
                if (one == null)
                {
                    ESTmpWord one2 = ESTmpWordRepo.GetOne(n.Id, CESEnum_KeyName.objNo);
                    if (one2 != null)
                    {
                        n.Name = one2.RtName;
                        if (!ESTmpWordRepo.GetDependTmps(one2, ref o, ref o2))
                        {
                            EchoError(ESTmpWordRepo);
                        }
                    }
                    if (one2 == null && Util.IsNumeric(n.Id))
                    {
                        ESBIDashBoardRepo ESBIDashBoardRepo = new ESBIDashBoardRepo();
                        ESBIDashBoardRepo.Connect(st);
                        ESBIDashBoard one3 = ESBIDashBoardRepo.GetOne(int.Parse(n.Id));
                        if (one3 != null)
                        {
                            n.Name = one3.Name;
                            if (!ESBIDashBoardRepo.GetDependDashBoard(one3.ObjId, ref o, ref o2))
                            {
                                EchoError(ESBIDashBoardRepo);
                            }
                            if (!ESBIDashBoardRepo.GetDependTmps(one3, ref o, ref o2))
                            {
                                EchoError(ESBIDashBoardRepo);
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(o))
                {
                    string[] array = o.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] array2 = o2.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < array.Length; i++)
                    {
                        if (!list.Contains(array[i]))
                        {
                            if (cache.ContainsKey(array[i]))
                            {
                                n.Children.Add(cache[array[i]]);
                            }
                            else
                            {
                                MenuItem menuItem = new MenuItem
                                {
                                    Id = array[i],
                                    Name = array2[i]
                                };
                                cache.Add(array[i], menuItem);
                                n.Children.Add(menuItem);
                                stack.Push(menuItem);
                            }
                            list.Add(array[i]);
                        }
                    }
                }
            }
            return r;
        }

        [ActionName("ImportTmpAsync")]
        public ApiResult ImportTmpAsync(string tks, List<NameValueParam<string, string>> tmps, bool delQry = false, bool delTab = false, bool withData = false, List<NameValueParam<string, string>>? depends = null)
        {
            if (depends == null)
            {
                depends = new List<NameValueParam<string, string>>();
            }
            Util.SaveFile(Cache, null, "", "", tks);
            string[] arr = tks.Split(',');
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
                    Exp.ErrorAction += (error) =>
                    {
                        throw new Exception(error);
                    };
                    Exp.ProgressAction += (prog) =>
                    {
                        Util.SaveFile(Cache, null, "", "", tks, prog);
                    };
                    Dictionary<string, string> dep = depends.ToDictionary(it => it.Name, it => it.Value);
                    Dictionary<string, string> pars = tmps.ToDictionary(it => it.Name, it => it.Value);
                    Exp.rate = 1f / (dep.Count + arr.Length + 1);
                    Exp.prog = 0;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        List<MultiFile> files = Cache.Get<List<MultiFile>>(arr[i]);
                        if (files.Count > 0)
                        {
                            IEnumerable<string> names = files.Select(it => it.Name);
                            string folder = names.FirstOrDefault();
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
                        Dictionary<string, MemoryStream> ms = files.ToDictionary(it => it.Name, it => new MemoryStream(it.Content));
                        var info = ExportTmp.GetImport(files.Where(it => it.Name.EndsWith(".esx")).FirstOrDefault().Content);
                        rtId = Exp.Import(ms, pars[info.RtName], delTab, delQry, withData, dep);
                        CacheHelper.ClearTmpCache(rtId, st, Cache, 0, true);
                    }
                    Util.SaveFile(Cache, null, rtId, "", tks, 100);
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

        public ApiResult GetImportInfo(string tks)
        {
            List<ImportInfo> infos = new List<ImportInfo>();
            string[] arr = tks.Split(',');
            for (int i = 0; i < arr.Length; i++)
            {
                var f = Cache.Get<List<MultiFile>>(arr[i]).Where(t => t.Name.EndsWith(".esx")).FirstOrDefault();
                if (f == null)
                {
                    return Api(new { Msg = 1 });
                }
                else
                {
                    var info = ExportTmp.GetImport(f.Content);
                    info.FileId = arr[i];
                    infos.Add(info);

                }
            }
            return Api(new { Infos = infos });
        }

        public ApiResult PreImportTmp(string tks, List<NameValueParam<string, string>> tmps, List<NameValueParam<string, string>>? depends = null)
        {
            List<ImportInfo> infos = new List<ImportInfo>();
            List<ImportItemInfo> deps = new List<ImportItemInfo>();
            string[] arr = tks.Split(',');
            for (int i = 0; i < arr.Length; i++)
            {
                var f = Cache.Get<List<MultiFile>>(arr[i]).Where(t => t.Name.EndsWith(".esx")).FirstOrDefault();
                if (f == null)
                {
                    return Api(new { Msg = 1 });
                }
                else
                {
                    var info = ExportTmp.GetImport(f.Content);
                    infos.Add(info);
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
            ESRoleRepo eSRoleRepo = new ESRoleRepo();
            eSRoleRepo.Connect(st);
            ESRoles list = eSRoleRepo.GetList(false, "", false);
            if (list == null)
            {
                EchoError(eSRoleRepo);
            }
            var result = Api(list.Select(t => new { Id = t.Id, Name = t.Name }));
            return result;

        }

        private object GetDeptTree(string deptIds = "", string db = "")
        {
            ESDeptRepo eSDeptRepo = new ESDeptRepo();
            CESTypeConnState connState = st;
            if (!string.IsNullOrEmpty(db))
            {
                connState.db = db;
            }
            eSDeptRepo.Connect(connState);
            ESDepts list = eSDeptRepo.GetList(-1, deptIds);
            if (list == null)
            {
                EchoError(eSDeptRepo);
            }
            MenuItem menuItem = new MenuItem();
            foreach (ESDept item in list)
            {
                MenuItem menuItem2 = menuItem;
                string[] array = item.Path.Split(new string[1] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in array)
                {
                    if (list.FirstOrDefault(o => o.Id.ToString() == key) != null)
                    {
                        MenuItem menuItem3 = menuItem2.Children.Where(m => m.Id == key).FirstOrDefault();
                        if (menuItem3 == null)
                        {
                            menuItem3 = new MenuItem
                            {
                                Id = key
                            };
                            menuItem2.Children.Add(menuItem3);
                        }
                        menuItem2 = menuItem3;
                    }
                }
                menuItem2.Name = item.Name;
                menuItem2.Data = item.Path;
            }
            return menuItem.Children;
        }

        [Auth("EveryOne")]
        public ApiResult GetUsers(string deptIds = "", int withRoleNames = 0, string db = "")
        {
            ESUserRepo eSUserRepo = new ESUserRepo();
            CESTypeConnState connState = st;
            if (!string.IsNullOrEmpty(db))
            {
                connState.db = db;
            }
            eSUserRepo.Connect(connState);
            if (deptIds == "" && st.loginInfo.userName != "sysAdmin")
            {
                int dsId = 0;
                bool writable = false;
                cTmpRepo ctr = new cTmpRepo();
                ctr.Connect(connState);
                ctr.GetGlobalSafe(ref dsId, ref writable);
                if (dsId == -1)
                {
                    deptIds = "";
                }
                else
                {
                    deptIds = dsId.ToString();
                }
            }
            CLDBCommon.IESRecordset rs = eSUserRepo.GetUserLists(0, deptIds);
            if (rs == null)
            {
                EchoError(eSUserRepo);
            }
            DataTable data = rs.ToDataTable();
            var enumerator = new[] { "Name", "Login", "DeptName" }.GetEnumerator();
            var maps = from m in data.Columns.Cast<DataColumn>().Take(3)
                       select new
                       {
                           key = m.ColumnName,
                           value = (enumerator.MoveNext() ? enumerator.Current.ToString() : m.ColumnName)
                       };
            if (withRoleNames == 1)
            {
                var list2 = maps.ToList();
                list2.Add(new
                {
                    key = data.Columns[7].ColumnName,
                    value = "RoleNames"
                });
                maps = list2;
            }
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
            return Api(new { Depts = GetDeptTree(deptIds) });
        }

        [Auth(Roles = "EveryOne")]
        public ApiResult GetTmps(bool withTmp = true, bool withQry = false, bool withWord = false, bool withoutWf = false, bool withDashBoard = false)
        {
            _ = st.loginInfo.isAuthAdmin;
            List<CESEnum_objType> list = new List<CESEnum_objType>();
            if (withTmp)
            {
                list.Add(CESEnum_objType.ot_AsTmp);
            }

            if (withQry)
            {
                list.Add(CESEnum_objType.ot_AsQuery);
            }

            if (withWord)
            {
                list.Add(CESEnum_objType.ot_Report);
            }

            if (withDashBoard)
            {
                list.Add(CESEnum_objType.ot_Chart);
            }

            if (withTmp && !withQry && !withWord && withoutWf)
            {
                cTmpRepo cTmpRepo = new cTmpRepo();
                cTmpRepo.Connect(st);
                var xx = from t in cTmpRepo.GetAll_WithoutWorkflow()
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
                    Rts = xx,
                    Classes = MakeTmpClassesForTree(GetTmpClasses())
                });
            }

            return GetBos(list.ToArray());
        }

        public ApiResult GetBos(params CESEnum_objType[] types)
        {
            int num = st.loginInfo.userId;
            if (st.loginInfo.isAuthAdmin)
            {
                num = 0;
            }

            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                num = 0;
            }

            var xx = from t in GetAllBOsForDesigner(-1, num, 0, types)
                     select new
                     {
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
                Rts = xx,
                Classes = MakeTmpClassesForTree(GetTmpClasses())
            });
        }

        protected bool HasDgnAuth(cBO obj)
        {
            if (obj.DesignAcl.Exists((cBODesignAci t) => t.DesignerId == UserId))
            {
                return true;
            }

            return false;
        }

        private List<MenuItem> GetViewClass()
        {
            ESViewClassRepo eSViewClassRepo = new ESViewClassRepo();
            eSViewClassRepo.Connect(st);
            List<ESViewClassItem> list = eSViewClassRepo.GetAll();
            if (list == null)
            {
                EchoError(eSViewClassRepo);
            }
            MenuItem menuItem = new MenuItem();
            foreach (ESViewClassItem item in list)
            {
                MenuItem menuItem2 = menuItem;
                string[] array = item.Path.Split(new string[1] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in array)
                {
                    MenuItem menuItem3 = menuItem2.Children.Where((m) => m.Id == key).FirstOrDefault();
                    if (menuItem3 == null)
                    {
                        menuItem3 = new MenuItem
                        {
                            Id = key,
                            Type = "F"
                        };
                        menuItem2.Children.Add(menuItem3);
                    }
                    menuItem2 = menuItem3;
                }
                menuItem2.Name = item.Name;
                menuItem2.Data = item.Path;
            }
            return menuItem.Children;
        }

        private List<MenuItem> GetMenus(bool qry, bool rewrite, bool map)
        {
            int num = UserId;
            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                num = 0;
            }

            cMenuRepo cMenuRepo = new cMenuRepo();
            cMenuRepo.Connect(st);
            List<CESType_ESMenuItem> list = cMenuRepo.GetAllOfDesigner(num, qry, rewrite, map);
            if (list == null)
            {
                EchoError(cMenuRepo);
            }
            MenuItem menuItem = new MenuItem();
            foreach (CESType_ESMenuItem item in list)
            {
                MenuItem menuItem2 = menuItem;
                if (item.ObjType == 5)
                {
                    continue;
                }

                menuItem.Data = ((menuItem.Data == null) ? item.Id : (menuItem.Data.ToString() + "," + item.Id));
                string[] array = item.MenuPath.Split(new string[1] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in array)
                {
                    MenuItem menuItem3 = menuItem2.Children.Where((m) => m.Name == key).FirstOrDefault();
                    if (menuItem3 == null)
                    {
                        menuItem3 = new MenuItem
                        {
                            Name = key,
                            Type = "F",
                            Id = ""
                        };
                        menuItem2.Children.Add(menuItem3);
                    }

                    menuItem3.Data = ((menuItem3.Data == null) ? item.Id : (menuItem3.Data.ToString() + "," + item.Id));
                    menuItem2 = menuItem3;
                }
                menuItem2.Children.Add(new MenuItem
                {
                    Name = item.Name,
                    Type = item.ItmType,
                    Id = item.Id,
                    Data = item.Id
                });
            }
            return new List<MenuItem> { menuItem };
        }

        public ApiResult GetDts(bool qry = true, bool rewrite = false, bool map = false)
        {
            int num = UserId;
            if (Pubfunc.f_itemExists(st.loginInfo.userId.ToString(), AclRule.DesignAllUserIds))
            {
                num = 0;
            }

            List<MenuItem> menus = GetMenus(qry, rewrite, map);
            List<MenuItem> viewClass = GetViewClass();
            List<MenuItem>? ApiClass = CanUseWebApi() ? _GetWebApiClass() : null;
            ESDBTableRepo eSDBTableRepo = new ESDBTableRepo();
            eSDBTableRepo.Connect(st);
            var data = from t in (qry ? eSDBTableRepo.GetAllForDesigner_Qry(num) : (rewrite ? eSDBTableRepo.GetAllForDesigner_Write(num) : eSDBTableRepo.GetAllForDesigner_Map(num))).Where(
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
