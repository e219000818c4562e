/*
 * Reads and writes menus as a row in MainTable plus a row in the ES_MbMenu sub table, related by
 * ObjId and MenuId. _GetBO0 and _SetBO0 from the base repository handle the shared object fields
 * and pass the access-control flags through, while _GetBO and _SetBO handle the ES_MbMenu columns.
 * Save stamps ObjType before routing to Add_ or Update_ inside a transaction. Delete, ResetMenu
 * and UpdateAcl each run their own transaction, and ResetMenu also resets order and validity of
 * the menus that remain.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ES
{
    public class MbMenuRepo : cBORepo
    {
        protected override void Init_()
        {
            base.Init_();
            // ES_MbMenu is registered as a sub table with the add_upd save action, and each field
            // below is added to it rather than to MainTable.
            AddSubTable("ES_MbMenu", "", "", "", true, BOSet.Enum_SaveAction.add_upd);
            AddFldInSub("ES_MbMenu", "MenuId", ESDataTypes.ftDouble, "", "", 0, true, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "MenuName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "Icon", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "Valid", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "OrdNum", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "BuiltIn", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "MenuType", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "Url", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "ResId", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "UseAuth", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_MbMenu", "Visitor", ESDataTypes.ftDouble, "", "", 0, false, CESEnum_SysId.none);
            // Relates ES_MbMenu.MenuId to ObjId of the main table with the cascade delete action.
            // Delete relies on this pairing by filtering ObjId with x.MenuId.
            AddFk("ES_MbMenu", "ObjId", "MenuId", Enum_DelAction.cascade);
        }

        public MbMenuRepo() : base()
        {
            Init_();
        }
        public MbMenuRepo(CESTypeConnState st) : this()
        {
            Connect(st);
        }

        #region 私有方法
        /// <summary>
        /// The new MbMenu is passed as its cBO base to _GetBO0, which fills the shared fields from
        /// row i using the given flags. The menu columns are then read from the same row index of
        /// ES_MbMenu.
        /// </summary>
        MbMenu _GetBO(int i = 0, bool withAcl = false, bool withDesignAcl=false)
        {
            var x = new MbMenu();
            cBO oBase = x;
            _GetBO0(ref oBase, i, withAcl, withDesignAcl);
            var tbl = SubTable("ES_MbMenu");

            x.MenuId = tbl.GetFldValue<int>("MenuId", i);
            x.MenuId_0 = x.MenuId;
            x.ExistsInDB = true;
            x.MenuName = tbl.GetFldValue<string>("MenuName", i);
            x.Icon = tbl.GetFldValue<string>("Icon", i);
            // Valid, UseAuth and Visitor are numeric columns where only 1 maps to true, so 0, 2 or
            // any other value reads as false.
            x.Valid = tbl.GetFldValue<int>("Valid", i) == 1 ? true : false;
            x.OrdNum = tbl.GetFldValue<int>("OrdNum", i);
            x.BuiltIn = tbl.GetFldValue<int>("BuiltIn", i);
            x.MenuType = (MbMenuType)tbl.GetFldValue<int>("MenuType", i);
            x.Url = tbl.GetFldValue<string>("Url", i);
            x.ResId = tbl.GetFldValue<int>("ResId", i);
            x.UseAuth = tbl.GetFldValue<int>("UseAuth", i) == 1 ? true : false;
            x.Visitor = tbl.GetFldValue<int>("Visitor", i) == 1 ? true : false;
            return x;
        }
        /// <summary>
        /// Base fields go through _SetBO0 first. Valid and Visitor are written back as 1 or 0, the
        /// values _GetBO turns into booleans.
        /// </summary>
        void _SetBO(MbMenu x, int index = 0, bool withAcl = false, bool withDesignAcl = false)
        {
            cBO oBase = x;
            _SetBO0(ref oBase, withAcl, withDesignAcl);
            var tbl = SubTable("ES_MbMenu");
            tbl.SetFldValue("MenuId", x.MenuId, x.MenuId_0, index);
            tbl.SetFldValue("MenuName", x.MenuName, index);
            tbl.SetFldValue("Icon", x.Icon, index);
            tbl.SetFldValue("Valid", x.Valid? 1:0, index);
            tbl.SetFldValue("OrdNum", x.OrdNum, index);
            tbl.SetFldValue("BuiltIn", x.BuiltIn, index);
            tbl.SetFldValue("MenuType", (int)x.MenuType, index);
            tbl.SetFldValue("Url", x.Url, index);
            tbl.SetFldValue("ResId", x.ResId, index);
            tbl.SetFldValue("UseAuth", x.UseAuth, index);
            tbl.SetFldValue("Visitor", x.Visitor ? 1 : 0, index);
        }
        #endregion

        /// <summary>
        /// Loads the rows whose ObjType is 9, joining only ES_MbMenu, and sorts them by OrdNum.
        /// Null means GetList failed.
        /// </summary>
        public List<MbMenu> GetAll()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", 9);

            if (!GetList(true, false, "", false, "", "ES_MbMenu", false))
                return null;
            List<MbMenu> lst = new List<MbMenu>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                lst.Add(_GetBO(i));
            }
            return lst.OrderBy(o => o.OrdNum).ToList<MbMenu>();
        }
        /// <summary>
        /// Both tables are filtered: MenuId on ES_MbMenu and the menu object type on MainTable.
        /// With withAcl, ES_Acl and ES_AclDept are loaded as well and withAcl is passed to _GetBO.
        /// withDesignAcl stays false here.
        /// </summary>
        public MbMenu GetOne(int menuId, bool withAcl = false)
        {
            MbMenu x = new MbMenu();
            ClearValuesAndFilter();
            SubTable("ES_MbMenu").SetFilter("MenuId", menuId);
            MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);
            string sTbls = withAcl ? "ES_Acl,ES_AclDept,ES_MbMenu" : "ES_MbMenu";
            if (!GetOne(false, sTbls, "", false))
                return null;
            return _GetBO(0, withAcl);
        }
        public bool Save(MbMenu menu)
        {
            bool bTrans = false;

            try
            {
                // Set before the transaction, so both insert and update write the menu object type
                // whatever the caller left in ObjType.
                menu.ObjType = CESEnum_objType.objMbMenu;
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                if (!menu.ExistsInDB)
                {
                    Add_(menu);
                }
                else
                {
                    Update_(menu);
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// Writes the menu with the MenuId already on the object, then calls AfterSave_. A failed
        /// Add goes through ThrowError into the catch in Save.
        /// </summary>
        void Add_(MbMenu menu)
        {
            _SetBO(menu);
            if (!Add())
            {
                ThrowError(ErrInfo);
            }
            menu.AfterSave_();
        }

        void Update_(MbMenu menu)
        {
            _SetBO(menu);
            if (!Update(true, "ES_MbMenu", true))
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Selects the main row where ObjId equals x.MenuId and the type is the menu object type.
        /// Nothing is committed if Delete(true, true) returns false.
        /// </summary>
        public bool Delete(MbMenu x)
        {
            bool bTrans = false;

            try
            {
                BeginTrans(ref bTrans);
                ClearValuesAndFilter();
                MainTable.SetFilter("ObjId", x.MenuId);
                MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);
                if (!Delete(true, true))
                {
                    return false;
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// Removes menus that are not built in, then resets order and validity of the rest, all in
        /// one transaction.
        /// </summary>
        public bool ResetMenu()
        {
            ClearErr();

            bool bTrans = false;

            try
            {
                BeginTrans(ref bTrans);
                ClearValuesAndFilter();
                MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);
                // BuiltIn 0 on the sub table limits the load to menus that are not built in.
                SubTable("ES_MbMenu").SetFilter("BuiltIn", 0);
                GetList(false, false, "", false, "");
                if (!Delete(false, false))
                {
                    return false;
                }

                // This statement has no WHERE clause, so every ES_MbMenu row left after the
                // delete, built-in ones included, gets OrdNum 0 and Valid 1.
                String sSql = "update ES_MbMenu set OrdNum=0, Valid=1";
                m_oDba.ExecSql(ref sSql);

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRepo.ResetMenu: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// Writes only the UseAuth column of the menu's ES_MbMenu row, then the access-control data
        /// through UpdAcl on the cBO view. Both steps share one transaction, so a failure in either
        /// returns false before CommitTrans.
        /// </summary>
        public bool UpdateAcl(MbMenu x)
        {
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                cBO bo = x;
                var t = SubTable("ES_MbMenu");
                t.SetFldValue("UseAuth",x.UseAuth);
                t.SetFilter("MenuId", x.MenuId);
                if (!t.Update2DB(-1, "MenuId", "UseAuth"))
                {
                    SetErr(t.ErrInfo);
                    return false;
                }

                if (!UpdAcl(ref bo))
                    return false;
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRepo.UpdateAcl: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
    }
}
