/*
 * Manages BI dashboards together with the records tied to them. Creating a board allocates its id,
 * registers a business object and grants the creator an ACL entry. Deleting a board removes its
 * components, business object and ACL entries before the board row. CheckReadRight decides
 * visibility from admin status, ACL entries and department overlap, and both tree builders call it
 * for each board while emitting JSON node lists of classes, boards and optionally components.
 * Every data call targets the database named by ES_ApplicationBLL.GetDBName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiviBex.Model;
using MiviBex.DAL;
using MiviBex.Common;

namespace MiviBex.BLL
{
    public class ES_BIDashBoardBLL
    {
        /// <summary>
        /// The board id comes from the BIDashBoard sequence, and the business object is written
        /// before the board row, so ObjId, ObjNo and BoOrdNum share that id. The creator's ACL
        /// grant happens only when the insert reports at least one row and the built-in role lookup
        /// finds a role; otherwise the board has no ACL entry. Returns the insert's row count.
        /// </summary>
        public static int Add(ES_BIDashBoardModel model)
        {
            int sysId = ES_SysIdDAL.GetSysId(CESEnum_SysId.BIDashBoard, 1, ES_ApplicationBLL.GetDBName());
            ES_BoBLL.Add(new ES_BOModel
            {
                ObjId = sysId,
                ObjNo = "Board" + sysId,
                ObjType = 8,
                ClassId = model.ClassId,
                OpType = 1,
                ObjName = model.BoardName,
                QryOnly = 0,
                CreUId = model.CreateUserId,
                CreUName = model.CreateUser,
                UpdUId = model.CreateUserId,
                UpdUName = model.CreateUser,
                BoOrdNum = sysId
            });       
            // Null name, share URL and creator become empty strings. CreateTime is always
            // overwritten with the server clock and ThemeId reset to 1, whatever the caller set.
            model.ObjId = sysId;
            model.BoardName = model.BoardName??string.Empty;
            model.SharePublishUrl = model.SharePublishUrl??string.Empty;
            model.CreateUser = model.CreateUser ?? string.Empty;
            model.CreateTime = DateTime.Now;
            model.ThemeId = 1;
            int row=ES_BIDashBoardDAL.Add(model, ES_ApplicationBLL.GetDBName());
            if (row>0)
            {
                ES_RoleModel role = ES_RoleBLL.Get(new ES_RoleModel
                {
                    BuiltInId = 13,
                    BuiltIn = 1
                });
                if (role != null)
                {
                    // This is a user-level entry (AuthBy 1) for the creator with every right flag
                    // set, and it is exactly what CheckReadRight matches on AuthBy and UserId.
                    ES_AclBLL.Add(new ES_AclModel {
                        ObjId = sysId,
                        AuthBy = 1,
                        UserId = model.CreateUserId,
                        RoleId = role.RoleId,
                        DeptIds = "",
                        R = 1,
                        Export = 1,
                        C = 1,
                        U = 1,
                        D = 1,
                        FillFlds= "",
                        HiddenFlds = "",
                        ByFlds = "",
                        ExpDesc = "",
                        ExpSpec = ""
                    });
                }
                
            }
            return row;
        }

        /// <summary>
        /// The business object is rewritten only when its ClassId or name differs from the board's.
        /// The board row is updated even when no business object exists for ObjId.
        /// </summary>
        public static int Update(ES_BIDashBoardModel model)
        {
            ES_BOModel bo = ES_BoBLL.Get(new ES_BOModel { ObjId = model.ObjId });
            if (bo != null)
            {
                if (bo.ClassId != model.ClassId || bo.ObjName != model.BoardName)
                {
                    bo.ClassId = model.ClassId;
                    bo.UpdTime = DateTime.Now;
                    bo.ObjName = model.BoardName;
                    ES_BoBLL.Update(bo);
                }
            }            
            return ES_BIDashBoardDAL.Update(model,ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Each component is deleted by its CId, then the business object, then the object's ACL
        /// entries, and last the board row, whose delete count is returned.
        /// </summary>
        public static int Delete(int objId)
        {
            ES_BIComponentModel compm = new ES_BIComponentModel();
            compm.ObjId = objId;
            List<ES_BIComponentModel> clist = ES_BIComponentBLL.GetList(compm,false);
            foreach (ES_BIComponentModel m in clist)
            {
                ES_BIComponentBLL.Delete(m.CId);
            }
            ES_BoBLL.Delete(objId);
            ES_AclBLL.DeleteByObjId(objId);
            return ES_BIDashBoardDAL.Delete(objId,ES_ApplicationBLL.GetDBName());
        }

        public static ES_BIDashBoardModel Get(ES_BIDashBoardModel model)
        {
            // With neither a positive ObjId nor a non-blank share URL there is no key, so null is
            // returned without querying.
            if (model.ObjId < 1 && string.IsNullOrWhiteSpace(model.SharePublishUrl))
                return null;
            string fromDBName = ES_ApplicationBLL.GetDBName();
            var board = ES_BIDashBoardDAL.Get(model, fromDBName);
            if (board != null)
            {
                // Attaches the board's template class. A board with ClassId 0 still triggers this
                // lookup.
                board.TmpClass = ES_TmpClassBLL.Get(new ES_TmpClassModel { ClassId = board.ClassId });
            }

            return board;
        }

        public static List<ES_BIDashBoardModel> GetList(ES_BIDashBoardModel model)
        {
            return ES_BIDashBoardDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Returns true whenever the DAL returns any record; what counts as a match is decided
        /// there.
        /// </summary>
        public static bool BoardNameIsExist(ES_BIDashBoardModel model)
        {
            return ES_BIDashBoardDAL.BoardNameIsExist(model, ES_ApplicationBLL.GetDBName()) != null;
        }

        /// <summary>
        /// Access is granted in this order: an admin or a user-level entry (AuthBy 1) for this
        /// user; any entry with RoleId 1; otherwise a role-level entry (AuthBy 0) for one of the
        /// user's roles whose department check passes. The ACL list is queried on every call.
        /// </summary>
        public static bool CheckReadRight(ES_SesLogModel user,int objId,BOList<ESUserRole> roles)
        {
            List<ES_AclModel> list = ES_AclBLL.GetList(new ES_AclModel { ObjId = objId }, false);
            if (ES_DtDesignAclBLL.IsAdmin(user) || list.FirstOrDefault(o => o.AuthBy == 1 && o.UserId == user.UserId) != null)
            {
                return true;
            }
            if (list.FirstOrDefault(o => o.RoleId == 1) != null)
            {
                return true;
            }

            foreach (ESUserRole role in roles)
            {
                ES_AclModel acl = list.FirstOrDefault(o => o.AuthBy == 0 && o.RoleId == role.RoleId);
                if (acl != null)
                {
                    // A DeptScope of 0 on either the entry or the role grants access outright.
                    // Otherwise the comma-separated department ids must share a value: entry "3,5"
                    // and role "5,7" share 5 and pass, while "3" and "7" fail.
                    if (acl.DeptScope == 0 || role.DeptScope == 0 ||
                        acl.DeptIds.ToInt32Array(',').Intersect(role.DeptIds.ToInt32Array(',')).Count() > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The list holds class folders first, then boards under their class, then boards with
        /// ClassId 0 at the root, each board optionally followed by its components. With user null,
        /// only the class folders are returned, with no permission check. A board whose ClassId
        /// matches none of the listed classes appears nowhere.
        /// </summary>
        public static string GetZNode(ES_SesLogModel user=null,bool bindComponent=false,int curObjId=0,bool onlinePublish = true,bool onlyCreate=false, bool onlyStatus = true, bool onlyClassContainBoard = false)
        {
            List<ES_TmpClassModel> clist = ES_TmpClassBLL.GetList(null);
            List<ES_BIDashBoardModel> list = ES_BIDashBoardBLL.GetList(null);

            string paths = "";
            // This concatenates the Path of each classified board's class. Below, a class is kept
            // only if "." + ClassId + "." occurs in that text, so a path containing ".4." keeps
            // class 4.
            if (onlyClassContainBoard)
            {
                foreach (ES_BIDashBoardModel o in list.Where(o => o.ClassId!= 0))
                {
                    if (clist.Exists(t => t.ClassId == o.ClassId))
                    {
                        paths += clist.Find(o1 => o1.ClassId == o.ClassId).Path;
                    }
                }
            }
            var classZNodeList = clist.Where(c => !onlyClassContainBoard || paths.IndexOf("."+c.ClassId.ToString()+".") > -1).Select(
             c => new
             {
                 id = c.ClassId,
                 pId = c.SuperId,
                 name = c.ClassName,
                 chkDisabled = false,
                 __isparent = false,
                 icon = "../Styles/Images/ztree/diy/folder.png",
                 boId = 0,
                 cId = 0,
                 tip= c.ClassName,
                 btype = 0
             });
            if (user == null)
                return classZNodeList.ToJson();
            if (onlinePublish)
            {
                list = list.Where(o => o.OnlinePublish).ToList();
            }

            var znodes = classZNodeList.ToList();
            // Board and component ids continue from the highest class id so they never clash with
            // class ids. For example, with class ids up to 5, the first board gets 6 and its two
            // components get 7 and 8.
            int sequence = znodes.Count > 0 ? znodes.Max(o => o.id) : 0;

            // Roles are fetched once for every CheckReadRight call. Components are loaded only
            // when bindComponent is set.
            BOList<ESUserRole> roles = ES_UserBLL.GetUserById(user.UserId).Roles;
            var clist1 = bindComponent?ES_BIComponentBLL.GetList(null, false):null;
            foreach (var c in classZNodeList)
            {
                // When onlyStatus is set, only boards with Status set are kept. When bindComponent
                // is set, the board whose ObjId equals curObjId is dropped. When onlyCreate is
                // set, only the caller's own boards are kept. Every board must also pass
                // CheckReadRight.
                foreach (ES_BIDashBoardModel o in list.Where(o=>(!onlyStatus || o.Status) && o.ClassId==c.id && 
                (!bindComponent || o.ObjId!=curObjId) &&
                (!onlyCreate || o.CreateUserId==user.UserId) && CheckReadRight(user,o.ObjId,roles)))
                 {
                    int id = ++sequence;
                    znodes.Add(new { id = id, pId = c.id, name = o.BoardName, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/8.png", boId = o.ObjId, cId = 0,tip=o.BoardName, btype=0 });
                    if (clist1 != null && clist1.Count > 0)
                    {
                        foreach (var dr in clist1.Where(o1=>o1.ObjId==o.ObjId))
                        {
                            sequence++;
                            // Each component node hangs under its board node through pId = id and
                            // carries its own CId and Type.
                            znodes.Add(new { id = sequence, pId = id, name = dr.Title, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/component.png", boId = o.ObjId, cId =dr.CId, tip=dr.Title, btype=dr.Type });
                        }
                    }
                 }
            }
            foreach (ES_BIDashBoardModel o in list.Where(o => (!onlyStatus || o.Status) && o.ClassId == 0 &&
               (!bindComponent || o.ObjId != curObjId)
               && (!onlyCreate || o.CreateUserId == user.UserId) && CheckReadRight(user, o.ObjId, roles)))
            {
                int id = ++sequence;
                znodes.Add(new { id = id, pId = 0, name = o.BoardName, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/8.png", boId = o.ObjId, cId = 0, tip=o.BoardName, btype=0 });
                if (clist1 != null && clist1.Count > 0)
                {
                    foreach (var dr in clist1.Where(o1 => o1.ObjId == o.ObjId))
                    {
                        sequence++;
                        znodes.Add(new { id = sequence, pId =id, name = dr.Title, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/component.png", boId = o.ObjId, cId = dr.CId, tip = dr.Title,btype=dr.Type });
                    }
                }
            }        

            return ConvertHelper.ToJson(znodes);
        }

        /// <summary>
        /// This home-tree variant always requires Status and has no onlyCreate filter. A class
        /// appears only if it holds a visible board or is an ancestor of such a class; user null
        /// still returns every class folder.
        /// </summary>
        public static string GetHomeZNode(ES_SesLogModel user = null, bool bindComponent = false, int curObjId = 0, bool onlinePublish = true)
        {
            List<ES_TmpClassModel> clist = ES_TmpClassBLL.GetList(null);      
            var classZNodeList = clist.Select(
             c => new
             {
                 id = c.ClassId,
                 pId = c.SuperId,
                 name = c.ClassName,
                 chkDisabled = false,
                 __isparent = false,
                 icon = "../Styles/Images/ztree/diy/folder.png",
                 boId = 0,
                 cId = 0,
                 tip = c.ClassName,
                 btype=0
             });
            if (user == null)
                return classZNodeList.ToJson();
            List<ES_BIDashBoardModel> list = ES_BIDashBoardBLL.GetList(null);
            if (onlinePublish)
            {
                list = list.Where(o => o.OnlinePublish).ToList();
            }

            var znodes = classZNodeList.ToList();
            int sequence = znodes.Count > 0 ? znodes.Max(o => o.id) : 0;
            // The class nodes served only to compute the starting id. Clearing them lets the loop
            // below add back just the classes that lead to a visible board.
            znodes.Clear();
            BOList<ESUserRole> roles = ES_UserBLL.GetUserById(user.UserId).Roles;
            var clist1 = bindComponent ? ES_BIComponentBLL.GetList(null, false) : null;
            foreach (var c in classZNodeList)
            {
                foreach (ES_BIDashBoardModel o in list.Where(o => o.ClassId == c.id && o.Status &&
                (!bindComponent || o.ObjId != curObjId) && CheckReadRight(user, o.ObjId, roles)))
                {
                    int id = ++sequence;
                    znodes.Add(new { id = id, pId = c.id, name = o.BoardName, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/8.png", boId = o.ObjId, cId = 0, tip=o.BoardName, btype=0 });
                    // A class node is added only once, after its first visible board. Board ids
                    // start above every class id, so this check never matches a board node.
                    if (znodes.FirstOrDefault(so => so.id == c.id) == null)
                    {
                        znodes.Add(c);
                    }

                    // This walks SuperId upward through the class list, adding absent ancestors,
                    // and stops at pId 0 or at an unknown parent. For example, a board in class 7,
                    // with SuperId 3 whose own SuperId is 0, adds the board, class 7 and class 3.
                    int pId = c.pId;
                    while (pId > 0)
                    {
                        var pnode = classZNodeList.FirstOrDefault(o => o.id == pId);
                        pId = pnode != null ? pnode.pId : 0;
                        if (pnode !=null && znodes.FirstOrDefault(o => o.id == pnode.id) == null)
                        {
                            znodes.Add(pnode);
                        }
                        if (pId == 0)
                            break;
                    }
                    if (clist1 != null && clist1.Count > 0)
                    {
                        foreach (var dr in clist1.Where(o1 => o1.ObjId == o.ObjId))
                        {
                            sequence++;
                            znodes.Add(new { id = sequence, pId = id, name = dr.Title, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/component.png", boId = o.ObjId, cId = dr.CId, tip = dr.Title, btype=dr.Type });
                        }
                    }
                }
            }
            // Unclassified boards go to the root with the same checks and add no class nodes.
            foreach (ES_BIDashBoardModel o in list.Where(o => o.ClassId == 0 && o.Status &&
               (!bindComponent || o.ObjId != curObjId) && CheckReadRight(user, o.ObjId, roles)))
            {
                int id = ++sequence;
                znodes.Add(new { id = id, pId = 0, name = o.BoardName, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/8.png", boId = o.ObjId, cId = 0, tip=o.BoardName, btype=0 });
                if (clist1 != null && clist1.Count > 0)
                {
                    foreach (var dr in clist1.Where(o1 => o1.ObjId == o.ObjId))
                    {
                        sequence++;
                        znodes.Add(new { id = sequence, pId = id, name = dr.Title, chkDisabled = false, __isparent = false, icon = "../Styles/Images/ztree/diy/component.png", boId = o.ObjId, cId = dr.CId, tip = dr.Title, btype=dr.Type });
                    }
                }
            }

            return ConvertHelper.ToJson(znodes);
        }

        /// <summary>
        /// Delegates wholly to the DAL on the current database.
        /// </summary>
        public static int FixInvalidClassId()
        {
            return ES_BIDashBoardDAL.FixInvalidClassId(ES_ApplicationBLL.GetDBName());
        }

    }
}
