/*
 * Defines the repository that loads and saves a menu range that carries a KPI link. Each record is
 * a base range row plus a one-to-one row in the ES_MbMenuRangeKPI sub table, and the two are
 * joined by the shared MRId. GetOne filters both tables by that id and maps the row into an
 * object. Save opens a transaction, then inserts or updates depending on ExistsInDB.
 */
using System;

    /// <summary>
    /// 仓储：菜单功能对象KPI
    /// </summary>
    public class MbMenuRangeKpiRepo : MbMenuRangeRepo
    {
        protected override void Init_()
        {
            // The base Init_ must run first so the main range table is set up before this sub
            // table is attached to it.
            base.Init_();
            this.AddSubTable("ES_MbMenuRangeKPI", "ES_MbMenuRangeKPI", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_MbMenuRangeKPI", "MRId", ESDataTypes.int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangeKPI", "KPId", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        }

        public MbMenuRangeKpiRepo() { Init_(); }

        public MbMenuRangeKpiRepo(CESTypeConnState st) : this()
        {
            this.Connect(st);
        }

        #region get & save

        /// <summary>
        /// The base object is passed by ref, so MRId and MenuId are copied back from range in case
        /// the base call replaced the instance.
        /// </summary>
        private MbMenuRangeKpi _GetBO(int i = 0)
        {
            MbMenuRangeKpi res = new MbMenuRangeKpi();
            MbMenuRange range = res;
            this._GetBO(ref range, i);
            BOTable table = SubTable("ES_MbMenuRangeKPI");
            // Setting this marks the object as loaded, so a later Save takes the update path
            // instead of inserting again.
            res.ExistsInDB = true;
            res.MRId = range.MRId;
            res.MenuId = range.MenuId;
            res.KPId = table.GetFldValue<int>("KPId", i);
            return res;
        }

        private void _SetBO(MbMenuRangeKpi x, string filePath = "", int index = 0)
        {
            // The base fields always go into row 0, while the KPI fields go into row index.
            MbMenuRange m = x;
            _SetBO(ref m, 0);
            BOTable table = SubTable("ES_MbMenuRangeKPI");
            table.SetFldValue("MRId", x.MRId, x.MRId_0, index);
            table.SetFldValue("KPId", x.KPId, index);
        }

        public MbMenuRangeKpi GetOne(int mRId)
        {
            // Filters left from an earlier call are cleared first; otherwise they would narrow
            // this lookup too.
            this.ClearValuesAndFilter();
            this.SubTable("ES_MbMenuRangeKPI").SetFilter("MRId", mRId);
            this.MainTable.SetFilter("MRId", mRId);
            // On a miss, the main table's error text is copied to this repository before null is
            // returned.
            if (!GetOne())
            {
                this.SetErr(MainTable.ErrInfo);
                return null;
            }
            return this._GetBO();
        }

        /// <summary>
        /// 保存菜单功能对象KPI
        /// </summary>
        /// <param name="menu"></param>
        /// <returns></returns>
        public bool Save(MbMenuRangeKpi menu)
        {
            bool OurTrans = false;
            try
            {
                ClearValuesAndFilter();
                // OurTrans becomes true only when this call opened the transaction, so a caller's
                // outer transaction is left for that caller to finish.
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
                // Add_ and Update_ report failure by throwing, and this handler turns that into
                // false plus an error message.
                this.SetErr("Error in MbMenuRangeKPIRepo.Save:" + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(OurTrans);
            }
        }

        /// <summary>
        /// 新增菜单功能对象KPI
        /// </summary>
        /// <param name="range">菜单功能对象KPI结构</param>
        private void Add_(MbMenuRangeKpi range)
        {
            // A new MRId is taken from the system id sequence before _SetBO runs, so the main row
            // and the sub row get the same key.
            range.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1);

            this._SetBO(range);
            if (!this.Add())
            {
                this.ThrowError(this.ErrInfo);
            }
            // AfterSave_ runs only after a successful insert; updates do not call it.
            range.AfterSave_();
        }

        /// <summary>
        /// 更新菜单功能对象KPI
        /// </summary>
        /// <param name="range">菜单功能对象KPI结构</param>
        private void Update_(MbMenuRangeKpi range)
        {
            this._SetBO(range);
            if (!this.Update())
            {
                this.ThrowError(this.ErrInfo);
            }
        }

        #endregion
    }
