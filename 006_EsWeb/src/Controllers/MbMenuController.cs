//    后台移动菜单接口控制器

namespace EsWeb.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using EsWeb.Models;
    using EsWeb.Utility;
    using Microsoft.AspNetCore.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Every action follows one pattern: it creates its own repository, connects it to the shared
    /// st object, and passes that repository to EchoError when a call returns null or false. No
    /// state is kept on the controller between requests, and each action is declared for the Admin
    /// and Designer roles through MobileDgn.
    /// </summary>
    [MobileDgn(Roles = "Admin,Designer")]
    public class MbMenuController : iESWebBaseApiController
    {
        /// <summary>
        /// Loads every stored mobile menu and sends back a projection of it.
        /// </summary>
        public ApiResult GetMenus()
        {
            var rep = new MbMenuRepo();
            rep.Connect(st);
            var menus = rep.GetAll();
            if (menus == null)
            {
                this.EchoError(rep);
            }
            // Only the twelve listed properties reach the response, so other MbMenu data such as
            // UseAuth and Acl is never sent by this action.
            var result = menus.Select(o => new { o.Badge, o.BuiltIn, o.Icon, o.IdName, o.MenuId, o.MenuName, o.MenuType, o.OrdNum, o.ResId, o.Url, o.Valid, o.Visitor});
            return Api(result);
        }
        /// <summary>
        /// Reads a JSON list of menus from the form field menusStr and saves each one. For each
        /// posted entry, the stored menu with the same MenuId is updated if there is one; otherwise
        /// the posted object is saved as a new menu. Stored menus that are missing from the posted
        /// list are neither deleted nor renumbered.
        /// </summary>
        public ApiResult SaveAll()
        {
            var postList = ConvertHelper.ToJsonObj<List<MbMenu>>(Request["menusStr"]);
            var rep = new MbMenuRepo();
            rep.Connect(st);
            var menus = rep.GetAll();
            if (menus == null)
            {
                this.EchoError(rep);
            }
            // The loop index sets the display order, so the order of the posted list becomes the
            // order of the menus.
            for(var i = 0; i < postList.Count; i++)
            {
                // The lookup is a linear search over all stored menus for each posted entry.
                var menu = menus.FirstOrDefault(o => o.MenuId == postList[i].MenuId);
                // Only Icon, MenuName, ResId, MenuType, Url and Valid are copied, so BuiltIn,
                // Visitor and Badge keep their stored values; SaveMenu is the action that also
                // copies BuiltIn and Visitor.
                if (menu != null)
                {
                    menu.Icon = postList[i].Icon;
                    menu.MenuName = postList[i].MenuName;
                    menu.ResId = postList[i].ResId;
                    menu.MenuType = postList[i].MenuType;
                    menu.Url = postList[i].Url;
                    menu.Valid = postList[i].Valid;
                }
                else
                {
                    // This branch handles a MenuId of 0 or an id that is not stored; the posted
                    // object is saved exactly as it arrived.
                    menu = postList[i];
                }
                // OrdNum starts at 1, so the third posted menu gets OrdNum 3 whatever value it was
                // posted with.
                menu.OrdNum = i + 1;
                // Saves run one at a time inside the loop, so menus earlier in the list have
                // already been passed to Save when a later one fails.
                if (!rep.Save(menu))
                {
                    this.EchoError(rep);
                }
            }
            return this.Api();
        }
        /// <summary>
        /// A menuId that GetOne does not find is not treated as an error: the action still returns
        /// an empty success result.
        /// </summary>
        public ApiResult DelMenu(int menuId)
        {
            var rep = new MbMenuRepo();
            rep.Connect(st);
            var menu = rep.GetOne(menuId);
            if (menu != null)
            {
                if (!rep.Delete(menu))
                {
                    this.EchoError(rep);
                }
            }
            return this.Api();
        }

        /// <summary>
        /// Saves one menu posted as JSON in the form field menuStr. A MenuId above 0 updates the
        /// stored row, copying eight fields and leaving OrdNum and Badge untouched. A MenuId of 0
        /// or below saves the posted object as a new menu.
        /// </summary>
        public ApiResult SaveMenu()
        {
            var postData = ConvertHelper.ToJsonObj<MbMenu>(Request["menuStr"]);
            var rep = new MbMenuRepo();
            rep.Connect(st);
            MbMenu menu = postData;
            // The update branch works on the stored copy, so fields that are not copied below keep
            // their stored values.
            if (postData.MenuId > 0)
            {
                menu = rep.GetOne(postData.MenuId);
                if (menu == null)
                {
                    this.EchoError(rep);
                }
                menu.Icon = postData.Icon;
                menu.BuiltIn = postData.BuiltIn;
                menu.MenuName = postData.MenuName;
                menu.ResId = postData.ResId;
                menu.MenuType = postData.MenuType;
                menu.Url = postData.Url;
                menu.Valid = postData.Valid;
                menu.Visitor = postData.Visitor;
            }
            // Both branches end here: menu is the stored row with updated fields or the posted
            // object unchanged.
            if(!rep.Save(menu))
            {
                this.EchoError(rep);
            }
            return this.Api();
        }
        /// <summary>
        /// Returns the access list of one menu. Unlike the other lookups, GetOne is called with a
        /// second argument of true here, and the Acl list of the result is read afterwards.
        /// </summary>
        public ApiResult GetMenuAcl(int menuId)
        {
            var rep = new MbMenuRepo();
            rep.Connect(st);
            var menu = rep.GetOne(menuId, true);
            if (menu == null)
            {
                this.EchoError(rep);
            }
            // Each ACL entry is flattened into one shape. When AuthBy is 0, Id and Name come from
            // the role fields; for any other value they come from the user fields. For example, an
            // entry with AuthBy 1, UserId 7 and UserName "li" is sent as Id 7 and Name "li".
            return this.Api(new
            { 
                MenuId = menuId,
                UseAuth = menu.UseAuth,
                Auths = menu.Acl.Select(aci => 
                                         new { 
                                             AuthBy = aci.AuthBy,
                                             Id = aci.AuthBy == 0 ? aci.RoleId : aci.UserId,
                                             Name = aci.AuthBy == 0 ? aci.RoleName : aci.UserName,
                                             DeptScope = aci.DeptScope,
                                             DeptIds = aci.DeptIds,
                                             DeptNames = aci.DeptNames,
                                             AuthId = aci.AuthId  
                                         })
           });
        }
        /// <summary>
        /// Replaces the whole access list of a menu: the stored Acl is cleared and then rebuilt
        /// from auths. A null auths leaves the list empty, so posting no entries removes all access
        /// rules while UseAuth is still set from useAuth. The result is written through UpdateAcl
        /// rather than Save.
        /// </summary>
        public ApiResult SaveMenuAcl(int menuId, bool useAuth, List<AuthModel> auths)
        {
            var rep = new MbMenuRepo();
            rep.Connect(st);
            var menu = rep.GetOne(menuId);
            if (menu == null)
            {
                this.EchoError(rep);
            }
            menu.UseAuth = useAuth;
            // The clearing happens before the null check, so the old entries never survive a call.
            menu.Acl.Clear();
            if(auths != null)
            {
                foreach(var auth in auths)
                {
                    // The braces that follow form an ordinary statement block, not an object
                    // initializer; the fields are assigned one by one on the new object, and
                    // AuthId is left unset.
                    var aci = new cBOAci();
                    {
                        aci.AuthBy = auth.AuthBy;
                        // AuthBy 0 fills the role fields and AuthBy 1 fills the user fields; the
                        // unused side gets 0 and an empty name. Any other AuthBy value leaves both
                        // ids at 0 and both names empty.
                        aci.RoleId = auth.AuthBy == 0 ? auth.Id : 0;
                        aci.RoleName = auth.AuthBy == 0 ? auth.Name : "";
                        aci.UserId = auth.AuthBy == 1 ? auth.Id : 0;
                        aci.UserName = auth.AuthBy == 1 ? auth.Name : "";
                        // DeptScope is derived rather than posted: it is 1 when DeptIds holds any
                        // text and 0 when DeptIds is null or empty.
                        aci.DeptScope = string.IsNullOrEmpty(auth.DeptIds) ? 0 : 1;
                        aci.DeptIds = auth.DeptIds;
                    };
                    menu.Acl.Add(aci);
                }
            }
            if(!rep.UpdateAcl(menu))
            {
                this.EchoError(rep);
            }
            return this.Api();
        }
        /// <summary>
        /// The whole reset is delegated to MbMenuRepo.ResetMenu; the controller only reports
        /// whether it failed.
        /// </summary>
        public ApiResult ResetMenu()
        {
            var rep = new MbMenuRepo();
            rep.Connect(this.st);
            if (!rep.ResetMenu())
            {
                this.EchoError(rep);
            }
            return this.Api();
        }
        [Visitor]
        public ApiResult GetMenuRanges()
        {
            var menuId = ConvertHelper.ToInt32(Request["menuId"]);
            // When dgn is 1, every function item is returned without the rights filter below; any
            // other value, including a missing field converted to 0, applies the filter to
            // logged-in users.
            var dgn = ConvertHelper.ToInt32(Request["dgn"]);
            var menuRep = new MbMenuRepo();
            menuRep.Connect(st);
            var menu = menuRep.GetOne(menuId);
            if (menu == null)
            {
                this.EchoError(menuRep);
            }
            
            var rep = new MbMenuRangeRepo();
            rep.Connect(st);
            var rgs = rep.GetAll(menuId);
            // The result starts with menuId and name; blks, and max holding the same menuId, are
            // mixed in at the return.
            var result = Util.Mixin(new object(), new { menuId = menuId, name = menu.MenuName });
            var picRep = new MbMenuRangePicRepo();
            picRep.Connect(st);
            var fncRep = new MbMenuRangeFuncItemRepo();
            fncRep.Connect(st);
            var kpiRep = new MbMenuRangeKpiRepo();
            kpiRep.Connect(st);
            var listRep = new MbMenuRangeListRepo();
            listRep.Connect(st);
            var blks = new List<object>();
            // menuList and scps act as caches across loop iterations. menuList is loaded on first
            // need by a Function or List range and then reused. scps is loaded up front, and only
            // when at least one Function range exists.
            cMenus menuList = null;
            List<TmpWriteReadAcl> scps = null;
            if (rgs.Exists(t => t.RangeType == MbRangeType.Function))
            {
                var tmpRep = new cTmpRepo();
                tmpRep.Connect(this.st);
                scps = tmpRep.GetAllCanWriteOrRead(this.UserId);
            }
            foreach (var rg in rgs)
            {
                switch (rg.RangeType)
                {
                    // A Pic range sends its whole stored entity as prop, with BgImage turned into
                    // a relative path when it is not blank.
                    case MbRangeType.Pic:
                        var pic = picRep.GetOne(rg.MRId);
                        if(!string.IsNullOrWhiteSpace(pic.BgImage))
                        {
                            pic.BgImage = Util.MakeRelative(pic.BgImage);
                        }
                        blks.Add(new PostMbMenuRangeMode { id = pic.MRId.ToString(), typ = "txt", name = pic.Title, prop = pic });
                        break;
                    // A Function range becomes a "grp" block. Its stored Prop string is parsed
                    // back into JSON (null when empty), and each function item becomes a SubItem
                    // in sub, in the order returned by GetAll.
                    case MbRangeType.Function:
                        var fncs = fncRep.GetAll(rg.MRId);
                        var grp = new PostMbMenuRangeMode
                        {
                            id = rg.MRId.ToString(),
                            typ = "grp",
                            name = rg.Title,
                            prop = string.IsNullOrEmpty(rg.Prop) ? null : JsonConvert.DeserializeObject(rg.Prop),
                            sub = new List<object>()
                        };
                        if (fncs.Count > 0)
                        {
                            foreach(var fnc in fncs)
                            {
                                
                                // An item's IconProp JSON wins over its Icon file path. When
                                // IconProp is present, its icon and iconProp are used. Otherwise
                                // the stored Icon path is turned into a URL by ServerFilePathToUrl
                                // and iconProp is null.
                                var iconProp = string.IsNullOrWhiteSpace(fnc.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(fnc.IconProp);
                                // An RtId with no dot is sent as qryId with an empty rtId, and one
                                // with a dot as rtId with an empty qryId. For example, "q1" gives
                                // qryId "q1", while "a.b" gives rtId "a.b"; id always carries the
                                // raw RtId.
                                var isFunc = fnc.RtId.IndexOf(".") == -1;
                                var sub = new SubItem
                                {
                                    act = fnc.Act,
                                    name = fnc.Name,
                                    n = 0,
                                    rtId = isFunc ? "" : fnc.RtId,
                                    qryId = isFunc ? fnc.RtId : "",
                                    id = fnc.RtId,
                                    icon = iconProp == null ? ServerFilePathToUrl(fnc.Icon) : iconProp.icon,
                                    iconProp = iconProp == null ? null : iconProp.iconProp,
                                    style = fnc.Style,
                                    link = fnc.Link
                                };
                                // Filtering of items: in design mode (dgn 1) or for callers who
                                // are not logged in, every item is kept. Items with an empty id
                                // are also always kept. All other items are kept only when the
                                // user's menu list has an entry with the same Id and ObjType 1 or
                                // 2.
                                if (dgn == 1 || !this.IsLogin)
                                {
                                    grp.sub.Add(sub);
                                }
                                else if (string.IsNullOrEmpty(sub.id))
                                {
                                    grp.sub.Add(sub);
                                }
                                else
                                {
                                    // The user's menu list is fetched at most once per request and
                                    // shared with the List case below.
                                    if (menuList == null)
                                    {
                                        var srep = new cMenuRepo();
                                        srep.Connect(st);
                                        menuList = srep.GetAll(UserId);
                                        if (srep.ErrNumber != 0)
                                        {
                                            this.EchoError(srep);
                                        }
                                    }
                                    if (menuList.FirstOrDefault(t => t.Id == fnc.RtId && (t.ObjType == 1 || t.ObjType == 2)) != null)
                                    {
                                        // When the user's matching entry in scps has C equal to 0,
                                        // the item's act is overridden to 2; otherwise act keeps
                                        // its stored value.
                                        if (scps != null)
                                        {
                                            var scp = scps.FirstOrDefault(o => o.RtId == fnc.RtId);
                                            if(scp != null && scp.C == 0)
                                            {
                                                sub.act = 2;
                                            }
                                        }
                                        grp.sub.Add(sub);
                                    }
                                }
                            }
                        }
                        blks.Add(grp);
                        break;
                    // A Kpi range reads its range row to get KPId, then loads that KPI definition.
                    // Both KPId and linkId are set to the definition's KPId, and icon falls back
                    // to an empty string when the definition has no IconProp.
                    case MbRangeType.Kpi:
                        var rangeKpi = kpiRep.GetOne(rg.MRId);
                        var kpiDefRep = new MbKpiRepository(st);
                        var kpiDef = kpiDefRep.GetOne(rangeKpi.KPId);
                        var kpiIconProp = string.IsNullOrWhiteSpace(kpiDef.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(kpiDef.IconProp);
                        blks.Add(new PostMbMenuRangeMode
                        {
                            id = rangeKpi.MRId.ToString(),
                            typ = "kpi",
                            prop = new {
                                chartType = kpiDef.ChartType,
                                icon = kpiIconProp == null ? "" : kpiIconProp.icon,
                                iconProp = kpiIconProp == null ? null : kpiIconProp.iconProp,
                                KPId = kpiDef.KPId,
                                linkId = kpiDef.KPId,
                                name = kpiDef.Title,
                                rtId = kpiDef.RtId,
                                rtName = kpiDef.RtName
                            }
                        });
                        break;
                    case MbRangeType.Todo:
                        if(IsLogin)
                        {
                         var todoList = new ESTodoNums(st);
                            todoList.GetAll(st.loginInfo.userId);
                        var todoGrp = new PostMbMenuRangeMode
                        {
                            id = rg.MRId.ToString(),
                            typ = "todo",
                            name = rg.Title,
                            sub = new List<object>()
                        };
                        foreach(var todo in todoList.Values.Where(x => x.TaskId != 0))
                        {
                            var todoIconProp = string.IsNullOrWhiteSpace(todo.IconProp) ? null : ConvertHelper.ToJsonObj<IconProp>(todo.IconProp);
                            todoGrp.sub.Add(new
                            {
                                name = todo.RtName,
                                rtId = todo.RtId,
                                id = todo.RtId,
                                icon = todoIconProp == null ? "" : todoIconProp.icon,
                                iconProp = todoIconProp == null ? null : todoIconProp.iconProp,
                                url = "",
                                n = todo.Num,
                                taskId = todo.TaskId,
                                taskName = todo.TaskName
                            });
                        }
                        blks.Add(todoGrp);
                        }
                        break;
                    // A Recent block is emitted only for logged-in callers and carries just its id
                    // and title, with an empty sub list and a null prop.
                    case MbRangeType.Recent:
                        if(IsLogin)
                        {
                        var todoGrp = new PostMbMenuRangeMode
                        {
                            id = rg.MRId.ToString(),
                            typ = "recent",
                            name = rg.Title,
                            sub = new List<object>(),
                            prop = null
                        };
                        blks.Add(todoGrp);
                        }
                        break;
                    // A List block is emitted when the caller is logged in, or when VisitorAuth
                    // accepts the range's LinkId. Logged-in callers also need a menu entry for
                    // that LinkId with ObjType 1 or 2.
                    case MbRangeType.List:
                        var link = listRep.GetOne(rg.MRId);
                        if(IsLogin || VisitorAuth(link.LinkId, false))
                        {
                            if(IsLogin)
                            {
                                if (menuList == null)
                                {
                                    var srep = new cMenuRepo();
                                    srep.Connect(st);
                                    menuList = srep.GetAll(UserId);
                                    if (srep.ErrNumber != 0)
                                    {
                                        this.EchoError(srep);
                                    }
                                }
                                if (menuList.FirstOrDefault(t => t.Id == link.LinkId && (t.ObjType == 1 || t.ObjType == 2)) == null)
                                {
                                    // This break leaves the switch, not the foreach, so the range
                                    // is skipped and the loop continues with the next one.
                                    break;
                                }
                            }
                            blks.Add(new PostMbMenuRangeMode
                            {
                                id = rg.MRId.ToString(),
                                typ = "list",
                                name = rg.Title,
                                sub = new List<object>(),
                                prop = new
                                {
                                    icon = "",
                                    showType = link.ShowType,
                                    maxN = link.RecNum,
                                    linkName = link.LinkName,
                                    linkId = link.LinkId,
                                    funcId = link.FuncId
                                }
                            });
                        }
                        break;
                    // For a PicList range, BgImage holds the path of the zip archive written by
                    // the "pics" case of SaveMenuRange. Each file entry is extracted into the
                    // archive's directory on every call. BgImage is then replaced by the relative
                    // paths of the extracted files joined with '|', the same shape that
                    // SaveMenuRange reads back.
                    case MbRangeType.PicList:
                        var pics = picRep.GetOne(rg.MRId);
                        if(!string.IsNullOrWhiteSpace(pics.BgImage))
                        {
                            var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(new System.IO.FileStream(pics.BgImage, System.IO.FileMode.Open));
                            var filenames = new List<string>();
                            foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zf in zip)
                            {
                                if (zf.IsFile)
                                {
                                    // Path.GetFileName drops any folders stored inside the
                                    // archive, so all entries land flat beside the zip file.
                                    var path = Path.GetDirectoryName(pics.BgImage) + System.IO.Path.DirectorySeparatorChar;
                                    var file = path + Path.GetFileName(zf.Name);
                                    using (var fs = new FileStream(file, FileMode.OpenOrCreate))
                                    {
                                        // Each entry is copied in 10 KB chunks until Read returns
                                        // 0.
                                        var bytes = new byte[10240];
                                        var iStream = zip.GetInputStream(zf);
                                        int readCount;
                                        while ((readCount = iStream.Read(bytes, 0, bytes.Length)) > 0)
                                        {
                                            fs.Write(bytes, 0, readCount);
                                        }
                                        iStream.Close();
                                        fs.Close();
                                        filenames.Add(Util.MakeRelative(file));
                                    }
                                }
                            }
                            zip.Close();
                            // With entries a.png and b.png, BgImage becomes the two relative paths
                            // joined as "…a.png|…b.png".
                            pics.BgImage = String.Join("|", filenames);
                        }
                        blks.Add(new PostMbMenuRangeMode { id = pics.MRId.ToString(), typ = "pics", name = pics.Title, prop = pics });
                        break;
                }
            }
            return this.Api(Util.Mixin(result, new { blks = blks, max = menuId }));
        }
        /// <summary>
        /// Saves a full posted layout for a menu and returns it rebuilt by GetMenuRanges.
        /// ResetOrdNum runs for the menu before any block is saved, and Clear runs after all of
        /// them. Each block receives its position as OrdNum, starting at 1. An id above 0 updates
        /// that stored row; 0 or a non-numeric id creates a new one.
        /// </summary>
        public ApiResult SaveMenuRange()
        {
            var menuId = ConvertHelper.ToInt32(Request["menuId"]);
            // The blocks arrive as JSON in the blks form field, using the same block shape that
            // GetMenuRanges returns.
            var blks = ConvertHelper.ToJsonObj<List<PostMbMenuRangeMode>>(Request["blks"]);
            var fRep = new MbFuncInfoRepository();
            fRep.Connect(st);
            var rep = new MbMenuRangeRepo();
            rep.Connect(this.st);
            rep.ResetOrdNum(menuId);
            var ordNum = 1;
            foreach(var blk in blks)
            {
                var prop = (JContainer)blk.prop;
                var id = ConvertHelper.ToInt32(blk.id);
                var typ = blk.typ;
                // An unknown typ saves nothing but still uses up a number: blocks "txt", "x" and
                // "kpi" get OrdNum 1 and 3.
                switch (typ)
                {
                    // A "txt" block is stored as a Pic range. An update copies only the six
                    // display fields from the posted prop; a new block saves the posted prop
                    // object as it is.
                    case "txt":
                        var txtRep = new MbMenuRangePicRepo();
                        txtRep.Connect(st);
                        var itxt = ConvertHelper.ToJsonObj<MbMenuRangePic>(blk.prop.ToString());
                        var txt = new MbMenuRangePic();
                        txt.MRId = id;
                        if (txt.MRId > 0)
                        {
                            txt = txtRep.GetOne(txt.MRId);
                            txt.BgColor = itxt.BgColor;
                            txt.BgImage = itxt.BgImage;
                            txt.FontColor = itxt.FontColor;
                            txt.Height = itxt.Height;
                            txt.SubTitle = itxt.SubTitle;
                            txt.Title = itxt.Title;
                        }
                        else
                        {
                            txt = itxt;
                        }
                        txt.RangeType = MbRangeType.Pic;
                        txt.MenuId = menuId;
                        txt.OrdNum = ordNum;
                        txtRep.Save(txt);
                        break;
                    // A "grp" block saves the range row, then deletes every function item under
                    // its MRId and inserts the posted items again, so the posted order becomes the
                    // item order.
                    case "grp":
                        var fncRep = new MbMenuRangeFuncItemRepo();
                        fncRep.Connect(this.st);
                        var fnc = new MbMenuRange();
                        fnc.MRId = id;
                        if(fnc.MRId > 0)
                        {
                            fnc = rep.GetOne(fnc.MRId);
                        }
                        fnc.Title = blk.name;
                        fnc.OrdNum = ordNum;
                        fnc.MenuId = menuId;
                        fnc.RangeType = MbRangeType.Function;
                        // Prop stores coln, icoPos and showTitle as a JSON string, which
                        // GetMenuRanges parses back into the block's prop.
                        fnc.Prop = JsonConvert.SerializeObject(new { coln = blk.coln, icoPos = blk.icoPos, showTitle = blk.showTitle });
                        rep.Save(fnc);
                        // The delete and the item inserts use fnc.MRId after Save, so for a new
                        // group they rely on the id left on fnc by Save.
                        fncRep.Delete(fnc.MRId);
                        var fncOrdNum = 1;
                        foreach(var item in blk.sub)
                        {
                            var fItem = ConvertHelper.ToJsonObj<PostMbMenuRangeFunc>(item.ToString());
                            var rangeFuncItem = new MbMenuRangeFuncItem();
                            rangeFuncItem.OrdNum = fncOrdNum;
                            rangeFuncItem.RtId = fItem.rtId;
                            rangeFuncItem.MRId = fnc.MRId;
                            rangeFuncItem.Name = fItem.name;
                            rangeFuncItem.RtId = fItem.rtId;
                            rangeFuncItem.Style = fItem.style;
                            rangeFuncItem.Act = fItem.act;
                            rangeFuncItem.Link = fItem.link;
                            // An icon containing "chart/" is treated as a file icon. The part from
                            // the last "chart/" onward is mapped under Redirect_Host into a server
                            // path kept in Icon, and IconProp is cleared; for example,
                            // "/h/chart/a.png" becomes MapPath(Redirect_Host + "chart/a.png"). Any
                            // other icon is kept as IconProp JSON with an empty Icon, which is the
                            // pair that GetMenuRanges reads back.
                            if (!string.IsNullOrEmpty(fItem.icon) && fItem.icon.Contains("chart/"))
                            {
                                fItem.iconUrl = fItem.icon;
                            }
                            if (!string.IsNullOrEmpty(fItem.iconUrl) && fItem.iconUrl.Contains("chart/"))
                            {
                                rangeFuncItem.Icon = fItem.iconUrl.Substring(fItem.iconUrl.LastIndexOf("chart/"));
                                rangeFuncItem.Icon = (Util.MapPath(Redirect_Host + rangeFuncItem.Icon));
                                rangeFuncItem.IconProp = "";
                            }
                            else
                            {
                                rangeFuncItem.Icon = "";
                                rangeFuncItem.IconProp = JsonConvert.SerializeObject(new { icon = fItem.icon, iconProp = fItem.iconProp});
                            }
                            fncRep.Save(rangeFuncItem);
                            fncOrdNum++;
                        }
                        break;
                    case "todo":
                        var tdp = new MbMenuRange();
                        tdp.MRId = id;
                        if(tdp.MRId > 0)
                        {
                            tdp = rep.GetOne(tdp.MRId);
                        }
                        tdp.Title = blk.name;
                        tdp.OrdNum = ordNum;
                        tdp.MenuId = menuId;
                        tdp.RangeType = MbRangeType.Todo;
                        rep.Save(tdp);
                        break;
                    // A "kpi" block takes the KPI id from the id field of its prop, and KPId is
                    // overwritten on updates too.
                    case "kpi":
                        var kpiRep = new MbMenuRangeKpiRepo();
                        kpiRep.Connect(st);
                        var ikpi = ConvertHelper.ToJsonObj<PostMbMenuRangeKpi>(blk.prop.ToString());
                        var kpi = new MbMenuRangeKpi();
                        kpi.MRId = id;
                        if (kpi.MRId > 0)
                        {
                            kpi = kpiRep.GetOne(kpi.MRId);
                        }
                        kpi.KPId = ConvertHelper.ToInt32(ikpi.id);
                        kpi.RangeType = MbRangeType.Kpi;
                        kpi.MenuId = menuId;
                        kpi.OrdNum = ordNum;
                        kpiRep.Save(kpi);
                        break;
                    case "recent":
                        var recentRange = new MbMenuRange();
                        recentRange.MRId = id;
                        if (recentRange.MRId > 0)
                        {
                            recentRange = rep.GetOne(recentRange.MRId);
                        }
                        recentRange.Title = blk.name;
                        recentRange.RangeType = MbRangeType.Recent;
                        recentRange.MenuId = menuId;
                        recentRange.OrdNum = ordNum;
                        rep.Save(recentRange);
                        break;
                    // A "list" block may arrive without prop, in which case an empty
                    // PostMbMenuRangeList is used. A blank objId leaves FuncId at the value of a
                    // new MbFuncInfo; otherwise FuncId comes from GetFuncInfoByLinkId. LinkId and
                    // ShowType are not written here.
                    case "list":
                        var listRep = new MbMenuRangeListRepo();
                        listRep.Connect(st);
                        var flist = new PostMbMenuRangeList();
                        if (blk.prop != null)
                        {
                            flist = ConvertHelper.ToJsonObj<PostMbMenuRangeList>(blk.prop.ToString());
                        }
                        var rangeList = new MbMenuRangeList();
                        rangeList.MRId = id;
                        if (rangeList.MRId > 0)
                        {
                            rangeList = listRep.GetOne(rangeList.MRId);
                        }
                        var funcInfo = string.IsNullOrWhiteSpace(flist.objId) ? new MbFuncInfo() : fRep.GetFuncInfoByLinkId(flist.objId);
                        rangeList.FuncId = funcInfo.FuncId;
                        rangeList.Title = blk.name;
                        rangeList.RangeType = MbRangeType.List;
                        rangeList.MenuId = menuId;
                        rangeList.OrdNum = ordNum;
                        rangeList.RecNum = flist.maxN;
                        listRep.Save(rangeList);
                        break;
                    // For a "pics" block, BgImage arrives as relative image paths joined with '|'.
                    // Each path is mapped under Redirect_Host and added to a new zip only if it
                    // lies under that root and the file exists. Files are stored uncompressed
                    // under their file name alone, and BgImage is then replaced by the relative
                    // path of the zip. A blank BgImage skips the archive.
                    case "pics":
                        var picRep = new MbMenuRangePicRepo();
                        picRep.Connect(st);
                        var ipic = ConvertHelper.ToJsonObj<MbMenuRangePic>(blk.prop.ToString());
                        if(!string.IsNullOrEmpty(ipic.BgImage))
                        {
                            var zipNameFmt = "t{0}.zip";
                            // The archive name comes from the current tick count, so a Ticks value
                            // of 123 gives t123.zip in the user's work directory.
                            var zipfile = string.Format(zipNameFmt, DateTime.Now.Ticks);
                            var zipPath = st.loginInfo.workDir + Path.DirectorySeparatorChar + zipfile;
                            var zip = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(zipPath);
                            zip.BeginUpdate();
                            // Empty parts are dropped, so "a.png||b.png" yields two files.
                            var ipicArr = ipic.BgImage.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            for(var i = 0; i < ipicArr.Length; i++)
                            {
                                var picFile = ipicArr[i];
                                var picPath = Util.MapPath(Redirect_Host + picFile);
                                if(IsUnderMappedRoot(picPath) && System.IO.File.Exists(picPath))
                                {
                                    zip.Add(new EsWeb.Utility.MSDataSource(new System.IO.FileStream(picPath, System.IO.FileMode.Open)), Path.GetFileName(picFile), ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored);
                                }
                            }
                            zip.CommitUpdate();
                            zip.Close();
                            ipic.BgImage = Util.MakeRelative(zipPath);
                        }
                        var pic = new MbMenuRangePic();
                        pic.MRId = id;
                        // An update copies only BgColor, BgImage, Height and Autoplay; other
                        // stored fields such as Title stay as they were.
                        if (pic.MRId > 0)
                        {
                            pic = picRep.GetOne(pic.MRId);
                            pic.BgColor = ipic.BgColor;
                            pic.BgImage = ipic.BgImage;
                            pic.Height = ipic.Height;
                            pic.Autoplay = ipic.Autoplay;
                        }
                        else
                        {
                            pic = ipic;
                        }
                        pic.RangeType = MbRangeType.PicList;
                        pic.MenuId = menuId;
                        pic.OrdNum = ordNum;
                        picRep.Save(pic);
                        break;
                }
                // ordNum advances once per posted block, whatever its typ.
                ordNum++;
            }
            rep.Clear(menuId);
            // GetMenuRanges reads menuId and dgn again from this same request, so the response
            // reflects the layout just saved.
            return this.GetMenuRanges();
        }
        public ApiResult SaveMenuRangeFuncGrp()
        {
            return this.Api();
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath before comparing. The root gets a trailing
        /// separator, so a root "C:\web" matches "C:\web\a.png" but not "C:\web2\a.png". The
        /// comparison ignores case.
        /// </summary>
        private bool IsUnderMappedRoot(string path)
        {
            var root = Path.GetFullPath(Util.MapPath(Redirect_Host));
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files whose names IsForbiddonUploadFile rejects get a 403 result. Other files are saved
        /// in the user's work directory with a random 10-character code after the base name. The
        /// response returns the original name, the content type and the relative saved path.
        /// </summary>
        public ApiResult Upload(IFormFile file)
        {
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
                return this.Api(-1, "forbidden 403", null, 403);
            }
            else
            {
                var fileName = System.IO.Path.GetFileName(file.FileName);
                // The extension is taken from the last dot: "photo.png" gives ".png", so with code
                // K the file is saved as "photoK.png". A name with no dot gets an empty extension
                // and is saved as "readmeK".
                var extName = fileName.LastIndexOf('.') < 0 ? "" : fileName.Substring(fileName.LastIndexOf('.'));
                var path = st.loginInfo.workDir + Path.DirectorySeparatorChar + (extName.Length == 0 ? fileName + RandomHelper.RandCode(10) : fileName.Replace(extName, RandomHelper.RandCode(10))) + extName;
                file.SaveAs(path);
                return this.Api(new { fileName = file.FileName, contentType = file.ContentType, filePath = Util.MakeRelative(path) });
            }
        }
    }
}
