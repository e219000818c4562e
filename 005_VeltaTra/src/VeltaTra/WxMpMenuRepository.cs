/*
 * Maps rows of the ES_WxMenu table to WxMpMenu objects and back, using the MainTable field layout
 * that Init_ registers when the repository is constructed. Each public operation first clears
 * earlier values and filters and sets one equality filter. It then calls a base query, delete, add
 * or update. _GetBO copies a result row into a new object, and _SetBO copies an object into row 0.
 * Delete and Save wrap their writes in BeginTrans, CommitTrans and a finally EndTrans that share
 * one flag, and they report exceptions through SetErr instead of throwing.
 */
using System;

using System.Collections.Generic;

namespace VeltaTra
{
    /// <summary>
    /// 长表-
    /// </summary>
    public class WxMpMenu
    {
        /// <summary>
        /// Save treats zero as a menu that is new and not yet stored.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// key_bak_id
        /// </summary>
        internal int Id_0 { get; set; }
        /// <summary>
        /// 微信公众号编号 
        /// </summary>
        public int WxMpId { get; set; }
        /// <summary>
        /// 菜单名称 
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// 父菜单编号 
        /// </summary>
        public int SuperId { get; set; }
        /// <summary>
        /// 菜单类型 
        /// </summary>
        public CESEnum_MpMenuType MenuType { get; set; }
        /// <summary>
        /// 链接对象ID 
        /// </summary>
        public int LinkObjId { get; set; }
        /// <summary>
        /// 链接对象名称 
        /// </summary>
        public String LinkObjName { get; set; }
        /// <summary>
        /// 草单链接地址 
        /// </summary>
        public String LinkUrl { get; set; }
        /// <summary>
        /// 排序 
        /// </summary>
        public int OrderNo { get; set; }
        /// <summary>
        /// 菜单级别 
        /// </summary>
        public int Level { get; set; }
    }
    /// <summary>
    /// 仓库-WxMpMenu
    /// </summary>
    public class WxMpMenuRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// 不带参数的初始化方法。
        /// </summary>
        public WxMpMenuRepository()
        {
            // Registers the table and its fields first, so both constructors have the layout in
            // place before Connect or any query uses MainTable.
            Init_();
        }

        /// <summary>
        /// 连接的初始化方法。
        /// </summary>
        /// <param name="st">连接对象</param>
        public WxMpMenuRepository(CESTypeConnState st)
            : this()
        {
            // Runs after the parameterless constructor through this(), so the field layout already
            // exists when the connection is set.
            Connect(st);
        }


        /// <summary>
        /// Hides the base Connect with a one-argument form that passes empty strings for the two
        /// extra arguments, where WxMpRepository passes "ESSystem".
        /// </summary>
        public new void Connect(CESTypeConnState st)
        {
            base.Connect(st, "", "");
        }

        /// <summary>
        /// 实始化。
        /// </summary>
        protected override void Init_()
        {
            // The column names registered here must match the names that _GetBO, _SetBO and the
            // filters use. UpdTime is registered, but no WxMpMenu property maps it, and neither
            // _GetBO nor _SetBO touches it.
            MainTable.SetTableName("ES_WxMenu", "", "", "", "");
            MainTable.AddField("Id", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, true, CESEnum_SysId.SysIdWxMenu, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("WxMpId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("Name", CLDBCommon.ESDataTypes.dtString, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("SuperId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            // MenuType is stored as a number. _GetBO casts it to CESEnum_MpMenuType and _SetBO
            // casts it back to int.
            MainTable.AddField("MenuType", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("LinkObjId", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("LinkObjName", CLDBCommon.ESDataTypes.dtString, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("LinkUrl", CLDBCommon.ESDataTypes.dtString, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("OrderNo", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("Level", CLDBCommon.ESDataTypes.dtBigint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// Builds one entity from result row i, where i must be below MainTable.RecordNum. GetOne
        /// uses row 0 and GetAll walks every row.
        /// </summary>
        private WxMpMenu _GetBO(int i = 0)
        {
            WxMpMenu x = new WxMpMenu() 
            {
                Id = MainTable.GetFldValue<int>("Id", i),
                WxMpId = MainTable.GetFldValue<int>("WxMpId", i),
                Name = MainTable.GetFldValue<String>("Name", i),
                SuperId = MainTable.GetFldValue<int>("SuperId", i),
                MenuType = (CESEnum_MpMenuType)MainTable.GetFldValue<int>("MenuType", i),
                LinkObjId = MainTable.GetFldValue<int>("LinkObjId", i),
                LinkObjName = MainTable.GetFldValue<String>("LinkObjName", i),
                LinkUrl = MainTable.GetFldValue<String>("LinkUrl", i),
                OrderNo = MainTable.GetFldValue<int>("OrderNo", i),
                Level = MainTable.GetFldValue<int>("Level", i),
            };
            // Records the loaded key so that a later Save can hand _SetBO both the current Id and
            // the loaded Id.
            x.Id_0 = x.Id;

            return x;
        }

        /// <summary>
        /// Writes every mapped property of x into row i. Save always uses row 0.
        /// </summary>
        private void _SetBO(WxMpMenu x, int i = 0)
        {
            // Unlike the other fields, the key gets two values, x.Id and x.Id_0. For an object
            // built by _GetBO with Id 7, both are 7 unless the caller changed Id.
            MainTable.SetFldValue("Id", x.Id, x.Id_0, i);
            MainTable.SetFldValue("WxMpId", x.WxMpId, i);
            MainTable.SetFldValue("Name", x.Name, i);
            MainTable.SetFldValue("SuperId", x.SuperId, i);
            MainTable.SetFldValue("MenuType", (int)x.MenuType, i);
            MainTable.SetFldValue("LinkObjId", x.LinkObjId, i);
            MainTable.SetFldValue("LinkObjName", x.LinkObjName, i);
            MainTable.SetFldValue("LinkUrl", x.LinkUrl, i);
            MainTable.SetFldValue("OrderNo", x.OrderNo, i);
            MainTable.SetFldValue("Level", x.Level, i);
        }

        #endregion 私有方法

        #region 公开方法

        /// <summary>
        /// 得到
        /// </summary>
        /// <returns></returns>
        public List<WxMpMenu> GetAll(int mpId)
        {
            // An empty list comes back both when no menu matches and when GetList fails, so the
            // two cases look the same to the caller.
            List<WxMpMenu> st = new List<WxMpMenu>();
            ClearValuesAndFilter();
            // Only menus whose WxMpId equals mpId are loaded.
            MainTable.SetFilter("WxMpId", mpId, "=");
            // GetList(true) is the base method. Its results land in MainTable and are read row by
            // row below.
            if (!GetList(true))
                return st;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                st.Add(_GetBO(i));
            }
            return st;
        }
        
        /// <summary>
        /// 得到单个对象实体
        /// </summary>
        /// <param name="Id">Id</param>
        /// <returns></returns>
        public WxMpMenu GetOne(int id)
        {
            // 过滤器
            ClearValuesAndFilter();
            // Returns null when the parameterless base GetOne reports false. Otherwise row 0 is
            // mapped.
            MainTable.SetFilter("Id", id, "=");

            // 进行查询
            if (!GetOne())
                return null;
            return _GetBO(0);
        }        

        /// <summary>
        /// 删除记录对象实体
        /// </summary>
        /// <param name="Id">Id</param>
        public bool Delete(int id)
        {
            // Shared by reference with BeginTrans and CommitTrans, and read by EndTrans in the
            // finally block. That block runs on every exit path, including early false returns and
            // exceptions.
            bool valOut=false;
            try
            {
                BeginTrans(ref valOut);

                // 过滤器
                ClearValuesAndFilter();
                // Delete(true) below is the base overload that takes a bool, not a recursive call
                // to this method.
                MainTable.SetFilter("Id", id, "=");
                // 删除本身
                if (!Delete(true))
                    return false;
                // 过滤器
                ClearValuesAndFilter();
                // The second pass deletes rows whose SuperId equals id, which are the direct
                // children. For id 5 it matches rows with SuperId 5, but not rows whose parent is
                // one of those children. Both deletes sit inside one transaction scope.
                MainTable.SetFilter("SuperId", id, "=");
                // 删除自身的子
                if (!Delete(true))
                    return false;

                // The commit result becomes the method's result. A false from either delete
                // returns before CommitTrans runs.
                return CommitTrans(ref valOut);

            }
            catch (Exception ex) {
                // Exceptions become an error entry holding the message plus a false return, so
                // callers never see the exception itself.
                SetErr("Error in WxMpMenuRepository.Delete: " + ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(valOut);                
            }
        }       

        /// <summary>
        /// 保存记录对象实体
        /// </summary>
        /// <param name="t">实体对象</param>
        public bool Save(WxMpMenu x)
        {
            // Row 0 is filled from x before BeginTrans is called, and the Add or Update below
            // follows with those values already in place.
            ClearValuesAndFilter();
            _SetBO(x, 0);
            bool valOut=false;
            try
            {
                BeginTrans(ref valOut);

                // An Id of 0 selects insert. Any other value selects update.
                if (x.Id == 0)
                {
                    if (!Add(true))
                        return false;
                    // After a successful Add, the key is read back from row 0 into x.Id, so a new
                    // menu passed in with Id 0 comes back holding its stored key. Id_0 is not
                    // changed.
                    x.Id = MainTable.GetFldValue<int>("Id",0);
                }
                else
                {
                    if (!Update(true))
                        return false;
                }
                // Uses the same commit-and-finally pattern as Delete, with a false from Add or
                // Update skipping the commit.
                return CommitTrans(ref valOut);                

            }
            catch (Exception ex) {
                SetErr("Error in WxMpMenuRepository.Save: " + ex.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(valOut);                
            }
        }

        #endregion

        /// <summary>
        /// Empty overrides of the base hooks. This repository maps objects through _GetBO and
        /// _SetBO instead.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
