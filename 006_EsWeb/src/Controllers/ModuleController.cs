/*
 * Template designer API for template classes (folders), template lists, template properties,
 * permissions, designers, table definitions and preview images. Each action opens its own
 * repository object, connects it with the shared session `st`, and hands any repository failure to
 * `EchoError`. Class records carry dotted `Path` strings, and these are folded into nested
 * `MenuItem` trees; `GetAll` also hangs templates from `GetAllObjs` under their class node.
 * `GetTmp` picks one of three response shapes from the caller's designer and admin rights. Preview
 * images are cached as PNG files under `~/Images/Rt` and generated on first request.
 */
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Fleck;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace EsWeb.Controllers
{
    /// <summary>
    /// 并发控制测试
    /// </summary>
    [Auth(Roles = "Admin,Designer")]
    public partial class ModuleController : BaseApiController
    {
        private const string cstInValidChar = "%^&*()+\\=-:'<>?;[]{}/.,\"";

        #region 物理表
        /// <summary>
        /// Loads every query definition through a fresh query repository on the session connection;
        /// `_FillQryId2RtId` uses it to map query objects to their query ids.
        /// </summary>
        private cESQrys GetAllQrys()
        {
            ESQryRepo qryRepo = new ESQryRepo();
            cESQrys uOrqs;

            qryRepo.Connect(st);
            uOrqs = qryRepo.GetAll(false);

            return uOrqs;
        }
        /// <summary>
        /// Sets `RtId` on each query-type object to the matching query's `Id`. The full query list
        /// is loaded lazily, only when the first query object is met, so lists without queries cost
        /// no extra round trip; objects with no matching `ObjId` keep their existing `RtId`.
        /// </summary>
        private void _FillQryId2RtId(cBOs bos)
        {
            cESQrys uOrqs = null;
            foreach (cBO item in bos)
            {
                if (item.ObjType == CESEnum_objType.otQry)
                {
                    if (uOrqs == null)
                        uOrqs = GetAllQrys();
                    if (uOrqs != null)
                    {
                        // Linear search of the query list for each query object, so the cost grows
                        // with objects times queries.
                        cESQry? oQry = uOrqs.Where(it => it.ObjId == item.ObjId).FirstOrDefault();
                        if (oQry != null)
                            item.RtId = oQry.Id.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Fetches the designer-visible business objects for the given operation type, user and
        /// class, then maps query objects to their runtime ids.
        /// </summary>
        protected cBOs GetAllBOsForDesigner(int opType, int userId, int classId, params CESEnum_objType[] objType)
        {
            string objTypeStr;
            // The repository filter takes object types as a comma-separated string of the enum's
            // integer values, so each type is cast to int before joining.
            objTypeStr = string.Join(",", objType.Select(t => ((int)t).ToString()));
            cBORepo base_BOSet = new cBORepo();
            CESType_FilterObj oFilterObj = new CESType_FilterObj
            {
                OpType = opType,
                ObjTypes = objTypeStr,
                UserId = userId,
                rtClassId = classId
            };
            base_BOSet.Connect(st);
            cBOs bos = base_BOSet.GetAllForDesigner(oFilterObj);
            if (bos == null)
                EchoError(base_BOSet);
            // Must run after the fetch, because the query-to-runtime id mapping is filled in place
            // on the returned objects.
            _FillQryId2RtId(bos);
            return bos;
        }
        /// <summary>
        /// Whether an operation may go on: where the template safety setting that needPwd picks asks for
        /// the delete password, pwd must match it (ESTmpSafe.ChkDelPwd).
        /// </summary>
        protected bool CheckOpPwd(string pwd, Func<ESTmpSafe, bool> needPwd)
        {
            var repo = new ESTmpSafeRepo();
            repo.Connect(st);
            ESTmpSafe safe = repo.GetOne();
            if (safe == null)
            {
                EchoError(repo);
            }
            // Short-circuit order: the password is compared only when `needPwd` says the safety
            // setting asks for it, so callers with no password requirement may pass any `pwd`.
            return !needPwd(safe) || safe.ChkDelPwd(pwd);
        }

        /// <summary>The design rights of the database (the session's ACL rule).</summary>
        protected CESType_AclRule GetDgnGlobalSafe()
        {
            return AclRule;
        }

        /// <summary>Every object this user may put into a subject (menu), of any kind.</summary>
        protected cBOs GetAllSubjectObj()
        {
            return GetAllBOsForDesigner(-1, UserId, 0);
        }

        /// <summary>
        /// Loads all template classes; failure is detected through the repository's `ErrNumber`
        /// rather than a null result.
        /// </summary>
        protected ESTmpClasss GetTmpClasses()
        {
            ESTmpClassRepo tmpClassRepo = new ESTmpClassRepo();
            ESTmpClasss uTmpClasss;

            tmpClassRepo.Connect(st);
            uTmpClasss = tmpClassRepo.GetAll();
            if (tmpClassRepo.ErrNumber != 0)
                EchoError(tmpClassRepo);

            return uTmpClasss;
        }

        /// <summary>
        /// Builds a folder tree from dotted class paths for pickers. Each path step becomes a node
        /// whose `Id` is the raw step text, so path "1.4" yields node "1" with child "4". The node
        /// at the end of a path gets the class name and full path, while intermediate nodes get a
        /// name only when their own class record is processed. Only the top-level children are
        /// returned, without the empty root.
        /// </summary>
        protected object MakeTmpClassesForTree(IEnumerable<ESTmpClass> classs)
        {
            MenuItem tree = new MenuItem();
            foreach (ESTmpClass item in classs)
            {
                MenuItem root = tree;
                // Empty segments are dropped, so a leading, trailing or doubled dot does not
                // create a blank node.
                string[] path = item.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string step in path)
                {
                    // Reuses an existing child with the same step id, so classes sharing a prefix
                    // share their ancestor nodes.
                    MenuItem? node = root.Children.Where(m => m.Id == step).FirstOrDefault();
                    if (node == null)
                    {
                        node = new MenuItem
                        {
                            Id = step,
                            Type = "F"
                        };
                        root.Children.Add(node);
                    }
                    root = node;
                }
                root.Name = item.ClassName;
                root.Data = item.Path;
            }
            return tree.Children;

        }
        #endregion

        /// <summary>
        /// 获取所有模板分类和模板
        /// </summary>
        /// <returns></returns>
        [Auth("AuthAdmin")]
        public ApiResult GetAll()
        {
            // Builds the same class tree as `MakeTmpClassesForTree`, but folder ids carry an "F-"
            // prefix to keep them apart from template ids, and templates are attached to their
            // class nodes.
            ESTmpClasss uTmpClasss = GetTmpClasses();
            List<MenuItem> menus = GetAllObjs();
            MenuItem tree = new MenuItem();
            foreach (ESTmpClass item in uTmpClasss)
            {
                MenuItem root = tree;
                string[] path = item.Path.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string step in path)
                {
                    MenuItem? node = root.Children.Where(m => m.Id == "F-" + step).FirstOrDefault();
                    if (node == null)
                    {
                        int index;
                        node = new MenuItem
                        {
                            Id = "F-" + step,
                            Type = "F"
                        };
                        // Finds the first non-folder child so the new folder is inserted before
                        // any templates already under this node. This keeps folders listed ahead
                        // of templates whatever order classes arrive in.
                        for (index = 0; index < root.Children.Count; index++)
                        {
                            if (root.Children[index].Type != "F")
                                break;
                        }
                        root.Children.Insert(index, node);
                    }
                    root = node;
                }
                root.Name = item.ClassName;
                root.Data = item.Path;
                
                // Templates are attached to the node whose class id they carry; a template whose
                // `ClassId` matches no class and is not 0 does not appear in the tree.
                foreach (MenuItem oItem in menus) {
                    if (oItem.ClassId == item.ClassId)
                        root.Children.Add(oItem);
                }
            }
            // Templates with `ClassId` 0 go into a synthetic "none" folder, which is put first in
            // the tree and only when it has at least one entry.
            MenuItem noClass = new MenuItem
            {
                Id = "none",
                Type = "F"
            };
            foreach (MenuItem oItem in menus) {
                if (oItem.ClassId==0)
                    noClass.Children.Add(oItem);
            }
            if (noClass.Children.Count>0)
                tree.Children.Insert(0,noClass);
            return Api(tree.Children);
        }

        /// <summary>
        /// 获取所有模板
        /// </summary>
        /// <returns></returns>
        [Auth("AuthAdmin")]
        public ApiResult GetObjs()
        {
            // Returns the template list together with the user's recently used templates and
            // property info for the listed templates only.
            List<MenuItem> objList = GetAllObjs();
            cESM oCESM = new cESM();
            oCESM.Connect(st);
            // The recent list is stored as a comma-separated string; empty entries are removed, so
            // an empty string yields an empty list.
            List<String> recent = oCESM.GetURecent(st.loginInfo.userId, Enum_URecType.urTemplate).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);
            var prop = tmpRepo.GetPropInfo();

            // Property entries whose key does not match the `RtId` of a listed template are
            // filtered out before the dictionary is built.
            return Api(new
            {
                objList,
                recent,
                prop = prop.Where(t => objList.Exists(it => it.RtId == t.Key)).ToDictionary(it => it.Key, it => it.Value)
            });
        }

        /// <summary>
        /// 修改分类
        /// </summary>
        /// <param name="aId"></param>
        /// <param name="bId"></param>
        /// <param name="type"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public ApiResult UpdateClass(int aId, int bId, string type,string[] sort)
        {
            // Handles a drag of class `aId` relative to class `bId`: "inner" makes `bId` the new
            // parent, "after" or "before" makes `aId` a sibling of `bId`. Any other `type` leaves
            // the parent unchanged, but the item is still saved.
            ESTmpClassRepo tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            ESTmpClass item = tmpClassRepo.GetOne(aId);
            ESTmpClass targetItem = tmpClassRepo.GetOne(bId);
            if (type == "inner") {
                item.SuperId = targetItem.ClassId;
            } else if (type == "after" || type == "before") {
                item.SuperId = targetItem.SuperId;
            }                
            if (!tmpClassRepo.UpdateItem(ref item))            
                EchoError(tmpClassRepo);

            // Reordering runs only when `sort` holds more than one id; the ids are joined with
            // commas and applied as the child order under the item's (possibly new) parent.
            if (sort.Length > 1 && !tmpClassRepo.UpdateSubOrder(item.SuperId, string.Join(",", sort)))
                EchoError(tmpClassRepo);
            
            return Api();
        }

        /// <summary>
        /// 保存分类
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parent"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public ApiResult SaveClass(string name,int parent, int id = 0)
        {
            // Creates a class when `id` is 0, otherwise loads and updates the existing one. Name
            // and parent are set before the uniqueness check, so the check sees the new values.
            // The response is `GetClass` for the saved id, giving the client the refreshed tree in
            // the same call.
            ESTmpClassRepo tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            ESTmpClass item = new ESTmpClass();
            if (id != 0) // update
                item = tmpClassRepo.GetOne(id);
            if (tmpClassRepo.ErrNumber != 0)
                EchoError(tmpClassRepo);
            item.ClassName = name;
            item.SuperId = parent;
            if (!tmpClassRepo.CheckUnique(item))
                EchoError(tmpClassRepo);
            // After `AddItem`, `item` is passed by ref, and `GetClass` below reads `item.ClassId`,
            // so the new class id is expected to come back through that ref.
            if (id == 0){
                if (!tmpClassRepo.AddItem(ref item))
                    EchoError(tmpClassRepo);
            } else if(!tmpClassRepo.UpdateItem(ref item))
                EchoError(tmpClassRepo);

            return GetClass(item.ClassId);
        }

        /// <summary>
        /// 模板分类
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ApiResult GetClass(int id = 0)
        {
            // Returns the full class tree plus name, id and parent of class `id`.
            ESTmpClasss uTmpClasss = GetTmpClasses();

            var tree = MakeTmpClassesForTree(uTmpClasss);

            // When `id` is 0 or not found, a blank record is used; it has the same property names
            // and types as the projection, so both sides share one anonymous type and `??`
            // compiles.
            var cls = uTmpClasss.Where(m => m.ClassId == id).Select(m => new { name = m.ClassName, id = m.ClassId, superId = m.SuperId }).FirstOrDefault() ?? new { name = "", id = 0, superId = 0 };

            // `Util.Mixin` merges the class fields and the `tree` property into one response
            // object.
            return Api(Util.Mixin(cls, new { tree }));

        }
        /// <summary>
        /// 删除模板分类
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ApiResult DeleteClass(int id)
        {
            // Deletes the class with the given id.
            ESTmpClassRepo tmpClassRepo = new ESTmpClassRepo();
            tmpClassRepo.Connect(st);
            if (!tmpClassRepo.DeleteItem(id))
                EchoError(tmpClassRepo);

            return Api();
        }

        /// <summary>
        /// 获取模板
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        [Auth("AuthAdmin")]
        public ApiResult GetTmp(string rtId)
        {
            // Template design is gated by the connection's feature level; below 7 the call returns
            // code -1 with a localized message and reads nothing.
            if (thisConn.feature < 7)
                return Api(-1, Util.GetString(mRm, "R84311", "套餐 7 及以上才可以使用设计模板功能。"));

            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);
            cTmp? oTmp = tmpRepo.GetOne(rtId);
            if (oTmp == null)
                EchoError(tmpRepo);

            bool isDesigner = false;
            // A user counts as designer when listed in the template's own design ACL, or when
            // their id appears in the global comma-separated `DesignAllUserIds` list.
            if (oTmp.DesignAcl.Exists(t => t.DesignerId == st.loginInfo.userId))
                isDesigner = true;
            if (!isDesigner)
                isDesigner = GetDgnGlobalSafe().DesignAllUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(UserId.ToString());

            // 不是自己的模板，没有设计权限，又是管理员
            if (!isDesigner && st.loginInfo.isAuthAdmin)
                return Api(new { oTmp.RtName, oTmp.ObjId, Auth = MakeTmpAuth(oTmp)});

            // 自己的模板
            if (isDesigner)
                return Api(new { oTmp.RtName, oTmp.ObjId, Prop = MakeTmpProp(oTmp), Auth = MakeTmpAuth(oTmp), Designer = MakeTmpDesigner(oTmp) });

            //不是自己的模板，且没有设计权限，又不是管理员
            return Api(new { oTmp.RtName});
        }
        /// <summary>
        /// Flattens the template and its `Prop` settings into the shape the property page edits,
        /// then mixes in the class tree, watermark and installed font families.
        /// </summary>
        private object MakeTmpProp(cTmp oTmp)
        {
            // `SaveOption` packs several save flags into one code: `CloseAfterSave` wins with 1;
            // otherwise `PromptNext` gives 2 when silent and 3 when not; with neither flag it is
            // 4. `MergeLink` and `usePicObj` are sent negated from the stored flags.
            var retData = new
            {
                oTmp.RtName,
                oTmp.RtId,
                oTmp.RtNo,
                oTmp.ClassId,
                oTmp.QryOnly,
                PopWinOnSave = oTmp.Prop.PopWinOnSave,
                NoPromptAfterSave = oTmp.Prop.NoPromptAfterSave,
                SaveOption = oTmp.Prop.CloseAfterSave ? 1 : (oTmp.Prop.PromptNext ? (oTmp.Prop.PromptNextSilent ? 2 : 3) : 4),
                TimingSave = oTmp.Prop.TimingSave,
                TimingSaveInterval = oTmp.Prop.TimingSaveInterval,
                TimingSaveIntervalUnit = oTmp.Prop.TimingSaveIntervalUnit,
                PromptPrint = oTmp.Prop.PromptPrint,
                NoSaveNoPrint = oTmp.Prop.NoSaveNoPrint,
                PrintTimes = oTmp.Prop.PrintTimes,
                OnlyExportAsFormat = oTmp.Prop.ExportFileType,
                InheritNFS = oTmp.Prop.InheritNFS,
                SaveFileInNFS = oTmp.Prop.SaveFileInNFS,
                WebFillable = oTmp.Prop.WebFillable,
                CanDownload = oTmp.Prop.CanDownload,
                Enabled = oTmp.MbEnable,
                AllowSysCol = oTmp.Prop.AllowSysCol,
                MergeLink = !oTmp.Prop.MergeLink,
                RuleCycle = oTmp.Prop.RuleCycle,
                LogoPath = Util.DynamicImgPath(oTmp.LogoPath),
                ForbiddenCopyNew = oTmp.Prop.ForbiddenCopyNew,
                ForbiddenSearch = oTmp.Prop.ForbiddenSearch,
                FileType = oTmp.FileFormat,
                feature = thisConn.feature,
                tmpImg = _GetTmpImage(oTmp.RtId, oTmp.Version),
                Version = oTmp.Version,
                waterMarkingUseType = oTmp.Prop.WaterMarkingUseType,
                protectOnExport = oTmp.Prop.ProtectOnExport,
                protectOnExportChg = oTmp.Prop.ProtectOnExportChg,
                autoSaveFillRtfIds = oTmp.Prop.AutoSaveFillRtfIds,
                exportSysCol = oTmp.Prop.ExportSysCol,
                enableShareDoc = oTmp.Prop.EnableShareDoc,
                lockSyncData = oTmp.Prop.LockSyncData,
                relDocSelfDel = oTmp.Prop.RelDocSelfDel,
                relDocAdminDel = oTmp.Prop.RelDocAdminDel,
                showRelDocMark = oTmp.Prop.ShowRelDocMark,
                usePicObj = !oTmp.Prop.UsePicObj,
                noSaveNoExport = oTmp.Prop.NoSaveNoExport,
                webFormCenter = oTmp.Prop.WebFormCenter,
                customOrd = oTmp.Prop.CustomOrd
            };

            // The watermark is sent only when the template has one; otherwise the field stays
            // null.
            PostWaterMark? waterMarking = null;
            if (oTmp.Prop.ESWaterMarking != null)
                waterMarking = new PostWaterMark()
                {
                    Type = oTmp.Prop.ESWaterMarking.WaterMarking.Type,
                    Word = Desc2Spec_(0, oTmp.RtId, oTmp.Prop.ESWaterMarking.WaterMarking.Word),
                    WordDesc = oTmp.Prop.ESWaterMarking.WaterMarking.WordDesc,
                    FontName = oTmp.Prop.ESWaterMarking.WaterMarking.FontName,
                    FontSize = oTmp.Prop.ESWaterMarking.WaterMarking.FontSize,
                    FontColor = "#" + System.Convert.ToString(oTmp.Prop.ESWaterMarking.WaterMarking.FontColor.ToArgb(), 16).PadLeft(8, '0').Substring(2, 6),
                    Angle = oTmp.Prop.ESWaterMarking.WaterMarking.Angle,
                    Image = PrintHelper.ImageToBase64(oTmp.Prop.ESWaterMarking.WaterMarking.Image),
                    Opacity = oTmp.Prop.ESWaterMarking.WaterMarking.Opacity,
                    Width = oTmp.Prop.ESWaterMarking.WaterMarking.Width,
                    Height = oTmp.Prop.ESWaterMarking.WaterMarking.Height,
                    Position = oTmp.Prop.ESWaterMarking.WaterMarking.Position,
                    ImgWidth = oTmp.Prop.ESWaterMarking.WaterMarking.ImgWidth,
                    ImgHeight = oTmp.Prop.ESWaterMarking.WaterMarking.ImgHeight
                };

            // Lists the font families installed on the server so the watermark font can be chosen
            // from them.
            var fontCol = new System.Drawing.Text.InstalledFontCollection();
            var x = new { classList = MakeTmpClassesForTree(GetTmpClasses()), waterMarking = waterMarking, fontCols = fontCol.Families };

            return Util.Mixin(retData, x);
        }

        /// <summary>
        /// Projects each ACL entry of the template into the permissions grid row.
        /// </summary>
        private object MakeTmpAuth(cTmp oTmp)
        {
            // Role entries show the role name; user entries show the user name, with a localized
            // "disabled" suffix in parentheses when the account is disabled.
            return oTmp.Acl.Select(aci => new
            {
                aci.AuthBy,
                AuthName = aci.AuthBy == (int)AclDefinition.AclBase.ByRole ? aci.RoleName : (aci.AccState == CESEnum_UserState.usDisable ? aci.UserName + "(" + Util.GetString(mRm, "84597", "停用") + ")" : aci.UserName),
                outDeptScope = aci.DeptScope,
                outDeptIds = aci.DeptIds,
                outDeptNames = aci.DeptNames,
                aci.C,
                aci.U,
                aci.D,
                aci.R,
                aci.Prt,
                aci.CanLock,
                aci.CanUnlock,
                aci.SaveLocal,
                aci.Export,
                aci.ExportList,
                aci.InitData,
                aci.DeleteDetails,
                aci.InitPic,
                aci.CanWatchWfProc,
                aci.RelaDoc,
                readScope = aci.AdvRead.ReadScope,
                partInProc = aci.AdvRead.PartInProc,
                fillBySub = aci.AdvRead.FillBySub,
                fillBySuper = aci.AdvRead.FillBySuper,
                fillFlds = aci.AdvUpd.FillFlds,
                hiddenFlds = aci.AdvUpd.HiddenFlds,
                aci.AuthId,
                objId = aci.AuthBy == (int)AclDefinition.AclBase.ByRole ? aci.RoleId : aci.UserId,
                selfUpd = aci.AdvUpd.SelfUpd,
                byFlds = aci.AdvRead.ByFlds,
                expDesc = aci.AdvRead.ExpDesc,
                expDts = aci.AdvRead.ExpDts,
                expJoinCond = LinkCondParam.FromXml(aci.AdvRead.ExpJoinCond),
                aci.BatchUpd,
                AccState = (int)aci.AccState
            });
        }

        /// <summary>
        /// Merges the template's current designers with every known designer. Existing ACL entries
        /// are marked `ReadOnly` when their designer is no longer among all designers; designers
        /// not yet in the ACL are appended with default rights and left editable.
        /// </summary>
        private object MakeTmpDesigner(cTmp oTmp)
        {

            var allDesigners = _GetAllDesigners();
            var arr1 = oTmp.DesignAcl.Select(t => new DgnAuthParam
            {
                DesignerName = t.DesignerName,
                Dgn = t.Dgn,
                Qry = t.Qry,
                Rewrite = t.Rewrite,
                Map = t.Map,
                DesignerId = t.DesignerId,
                ReadOnly = allDesigners.Where(o => o.Id == t.DesignerId).FirstOrDefault() == null
            });
            // `arr1` is a deferred query, so it is re-enumerated for each designer checked here.
            var arr2 = allDesigners.Where(t => arr1.Where(m => m.DesignerId == t.Id).Count() == 0).Select(t=>new DgnAuthParam { DesignerName = t.Name, DesignerId = t.Id, ReadOnly = false });
            if (arr2.Count()>0)
                return arr1.Union(arr2);
            return arr1;
        }
        /// <summary>
        /// 模板属性
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public ApiResult GetTmpProp(string rtId)
        {
            // Returns only the property block for a template, without the permission and designer
            // data that `GetTmp` adds.
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(st);
            cTmp? oTmp = tmpRepo.GetOne(rtId);
            if (oTmp == null)
                EchoError(tmpRepo);

            return Api(MakeTmpProp(oTmp));

        }

        /// <summary>
        /// 获取物理图参数
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="createdOnly"></param>
        /// <param name="excludeHidden"></param>
        /// <param name="useForFilter"></param>
        /// <returns></returns>
        [Auth("EveryOne")]
        public ApiResult GetTmpTblDef(string rtId,bool createdOnly=false,bool excludeHidden=false,bool useForFilter=false)
        {
            // Returns the template's table definitions with fields, under the generic keys arg1 to
            // arg5 the client expects.
            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
            rtTableRepo.Connect(st);
            CESType_FilterRtTable oFilterRtTable = new CESType_FilterRtTable()
            {
                RtId = rtId,
                CreatedOnly = createdOnly,
                ExcludeHidden = excludeHidden
            };

            var x = rtTableRepo.GetAll(oFilterRtTable, true, false, false,false).Select(t => new
            {
                arg1 = t.Name,
                arg2 = t.Id,
                arg3 = (int)t.Style,
                arg4 = t.Alias,
                arg5 = t.Fields.Where(f => !useForFilter || f.IsFindFld && !f.Hidden).Select(f => new { arg1 = f.Id, arg2 = string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, arg3 = f.BaseType, arg4 = f.IsVirtual })
            });
            return Api(x);
        }

        /// <summary>
        /// Checks that a resolved file path lies inside the template image folder. `GetFullPath`
        /// collapses ".." segments, so an `rtId` such as "../x" resolves outside and fails. The
        /// trailing separator keeps a sibling folder like "Rt2" from passing the prefix test, and
        /// the comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool _IsInTmpImageFolder(string storefile)
        {
            string baseDir = Path.GetFullPath(Util.MapPath("~/Images/Rt")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(storefile).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the relative path of the cached preview for this template version, or an empty
        /// string when the path falls outside the image folder or no file exists yet. It never
        /// generates an image.
        /// </summary>
        private string _GetTmpImage(string rtId, int ver)
        {
            // File names combine template id and version, so a new version gets a new file instead
            // of reusing a stale preview.
            string retPath = "Images/Rt/" + rtId + "_" + ver.ToString() + ".png";
            string storefile = Util.MapPath("~/" + retPath);
            if (!_IsInTmpImageFolder(storefile))
                return "";
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(storefile)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(storefile));

            if (System.IO.File.Exists(storefile))
                return retPath;
            return "";
        }
        /// <summary>
        /// 模板示意图
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        public ApiResult GetTmpImage(string rtId, int ver)
        {
            // Like `_GetTmpImage`, but renders and caches the preview from the template's sheet
            // when the file is missing, so later calls return the cached file.
            string retPath = "Images/Rt/" + rtId + "_" + ver.ToString() + ".png";
            string storefile = Util.MapPath("~/" + retPath);
            if (!_IsInTmpImageFolder(storefile))
                return Api(new { path = "" });
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(storefile)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(storefile));

            if (System.IO.File.Exists(storefile))
                return Api(new { path = retPath });

            try
            {
                WebBookRepo oWebBook = new WebBookRepo(st);
                var oImg = oWebBook.GetSheetImage(rtId, -1);
                if (oImg != null)
                {
                    oImg.Save(storefile);
                    oImg.Dispose();
                }
                else
                    throw new Exception();
            }
            catch(Exception err)
            {
                // Matches the exact message text for a missing system font; in that case a shared
                // "empty.png" is returned if it exists, and nothing is written for this template.
                if (err.Message == "Cannot found font installed on the system.")
                {
                    retPath = "Images/Rt/empty.png";
                    storefile = Util.MapPath("~/" + retPath);
                    if (System.IO.File.Exists(storefile))
                        return Api(new { path = retPath });
                }
                // Any other failure, or a missing "empty.png", writes a plain 140×90 white
                // placeholder at the template's own path. That file is then served as the cached
                // preview for this version.
                var oBitmap = new System.Drawing.Bitmap(140, 90);
                var gr = System.Drawing.Graphics.FromImage(oBitmap);
                gr.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.White), new System.Drawing.Rectangle(0, 0, 140, 90));
                gr.Flush();
                gr.Dispose();
                oBitmap.Save(storefile);
                oBitmap.Dispose();
            }
            return Api(new { path = retPath });
        }
    }
}
