/*
 * Loads and saves menu ranges that show a record list, using MbMenuRangeList to carry the list
 * settings on top of the base range fields. The repository joins each base range row to a
 * one-to-one row in a sub table registered from ES_v_MbMenuRangeList, matched by MRId. GetOne
 * reads FuncId, RecNum, LinkId, ShowType and LinkName back from that row. Only MRId, FuncId and
 * RecNum are written back; the link and display fields are read but never saved. Save uses the
 * same pattern as the other range repositories: clear filters, open a transaction, insert or
 * update based on ExistsInDB, and commit.
 */
using System;

    /// <summary>
    /// 菜单功能对象记录列表
    /// </summary>
    public class MbMenuRangeList : MbMenuRange
    {
        /// <summary>
        /// 报表功能定义
        /// </summary>
        public int FuncId { get; set; }

        /// <summary>
        /// 显示记录数
        /// </summary>
        public int RecNum { get; set; }

        /// <summary>
        /// 链接菜单
        /// </summary>
        public string LinkId { get; set; }

        /// <summary>
        /// 显示方式
        /// </summary>
        public int ShowType { get; set; }

        /// <summary>
        /// 链接菜单
        /// </summary>
        public string LinkName { get; set; }
    }

    /// <summary>
    /// 仓储：菜单功能对象记录列表
    /// </summary>
    public class MbMenuRangeListRepo : MbMenuRangeRepo
    {
        /// <summary>
        /// The base Init_ sets up the main range table first, so the list sub table can then be
        /// attached to it.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();
            // The table is registered as one-to-one with add/update save behaviour, so each range
            // has at most one list row.
            this.AddSubTable("ES_MbMenuRangeList", "ES_v_MbMenuRangeList", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_MbMenuRangeList", "MRId", ESDataTypes.int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "FuncId", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "RecNum", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "Title", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "LinkId", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "ShowType", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeList", "LinkName", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
        }

        public MbMenuRangeListRepo() { Init_(); }

        public MbMenuRangeListRepo(CESTypeConnState st) : this()
        {
            this.Connect(st);
        }

        #region get & save

        /// <summary>
        /// Only MRId is copied back from the base object after the ref call; the other base fields
        /// are read through range.
        /// </summary>
        private MbMenuRangeList _GetBO(int i = 0)
        {
            MbMenuRangeList res = new MbMenuRangeList();
            MbMenuRange range = res;
            this._GetBO(ref range, i);
            BOTable table = SubTable("ES_MbMenuRangeList");
            // ExistsInDB is set so that saving this object later takes the update path.
            res.ExistsInDB = true;
            res.MRId = range.MRId;
            res.FuncId = table.GetFldValue<int>("FuncId", i);
            res.RecNum = table.GetFldValue<int>("RecNum", i);
            res.LinkId = table.GetFldValue<string>("LinkId", i);
            res.ShowType = table.GetFldValue<int>("ShowType", i);
            res.LinkName = table.GetFldValue<string>("LinkName", i);
            return res;
        }

        /// <summary>
        /// The filePath parameter is accepted but not read, and the base fields always go into row
        /// 0.
        /// </summary>
        private void _SetBO(MbMenuRangeList x, string filePath = "", int index = 0)
        {
            MbMenuRange m = x;
            _SetBO(ref m, 0);
            BOTable table = SubTable("ES_MbMenuRangeList");
            // Only these three sub-table fields are written; Title, LinkId, ShowType and LinkName
            // are not written here, so a save leaves them as they are in the table.
            table.SetFldValue("MRId", x.MRId, x.MRId_0, index);
            table.SetFldValue("FuncId", x.FuncId, index);
            table.SetFldValue("RecNum", x.RecNum, index);
        }

        public MbMenuRangeList GetOne(int mRId)
        {
            this.ClearValuesAndFilter();
            // Both tables are filtered by the same MRId so the fetched base row and sub row belong
            // together.
            this.SubTable("ES_MbMenuRangeList").SetFilter("MRId", mRId);
            this.MainTable.SetFilter("MRId", mRId);
            // Unlike the KPI repository, a miss returns null without copying the table error onto
            // this repository.
            if (!GetOne())
            {
                return null;
            }
            return this._GetBO();
        }

        /// <summary>
        /// 保存菜单功能对象记录列表
        /// </summary>
        /// <param name="menu"></param>
        /// <returns></returns>
        public bool Save(MbMenuRangeList menu)
        {
            bool OurTrans = false;
            try
            {
                ClearValuesAndFilter();
                // BeginTrans sets OurTrans only when it opens a new transaction, and EndTrans in
                // the finally block uses that flag.
                this.BeginTrans(ref OurTrans);

                if (menu.ExistsInDB == false)
                {
                    Add_(menu);
                }
                else
                {
                    Update_(menu);
                }
                return this.CommitTrans(ref OurTrans);
            }
            catch (Exception ex)
            {
                // Add_ and Update_ throw on failure, so every error ends here as false, with the
                // message prefixed by the method name.
                this.SetErr("Error in MbMenuRangeListRepo.Save:" + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(OurTrans);
            }
        }

        /// <summary>
        /// 新增菜单功能对象记录列表
        /// </summary>
        /// <param name="range">菜单功能对象记录列表结构</param>
        private void Add_(MbMenuRangeList range)
        {
            // The new id is allocated before _SetBO so the same MRId goes into both the main and
            // sub rows.
            range.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1);

            this._SetBO(range);
            if (!this.Add())
            {
                this.ThrowError(this.ErrInfo);
            }
            // AfterSave_ is called only on insert, after Add succeeds.
            range.AfterSave_();
        }

        /// <summary>
        /// 更新菜单功能对象记录列表
        /// </summary>
        /// <param name="range">菜单功能对象记录列表结构</param>
        private void Update_(MbMenuRangeList range)
        {
            this._SetBO(range);
            // Update relies on the MRId that is already on the object; no new id is allocated.
            if (!this.Update())
            {
                this.ThrowError(this.ErrInfo);
            }
        }
        #endregion
    }
