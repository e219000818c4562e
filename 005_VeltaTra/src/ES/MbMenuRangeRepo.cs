/*
 * Reads and writes menu ranges in ES_MbMenuRange and removes ranges a menu no longer uses. _GetBO
 * and _SetBO map between MainTable rows and MbMenuRange objects. GetAll, GetOne, Save and Delete
 * follow the same filter, load, map and transaction pattern, with Add_ drawing a new MRId from
 * SysIdMenuRangeId. ResetOrdNum and Clear work on a whole menu through direct SQL. ResetOrdNum
 * sets the OrdNum of every range to 0, and Clear deletes the ranges still at 0 together with their
 * rows in ES_MbMenuRangeKPI, ES_MbMenuRangeList, ES_MbMenuRangePic and ES_MbMenuRangeFuncItem.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ES
{
    public class MbMenuRangeRepo : BOSet
    {
        #region 初始化
        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbMenuRange", "", "", "");
            // MRId is the key column, tied to the SysIdMenuRangeId sequence that Add_ draws from.
            MainTable.AddField("MRId", ESDataTypes.ftDouble, "", "", 0, true, CESEnum_SysId.SysIdMenuRangeId);
            MainTable.AddField("MenuId", ESDataTypes.ftDouble);
            MainTable.AddField("RangeType", ESDataTypes.ftDouble);
            MainTable.AddField("OrdNum", ESDataTypes.ftDouble);
            MainTable.AddField("Title", ESDataTypes.ftString);
            MainTable.AddField("Prop", ESDataTypes.ftString);
        }
        public MbMenuRangeRepo() : base()
        {
            Init_();
        }
        public MbMenuRangeRepo(CESTypeConnState st) : this()
        {
            Connect(st);
        }
        #endregion

        /// <summary>
        /// Fills the object passed by reference from row i and returns that same object. The
        /// variable can hold a subclass instance such as MbMenuRangeKpi, and this fills its shared
        /// fields. ExistsInDB and MRId_0 are set so a later Save updates.
        /// </summary>
        protected MbMenuRange _GetBO(ref MbMenuRange x, int i = 0)
        {
            x.MRId = MainTable.GetFldValue<int>("MRId", i);
            x.MRId_0 = x.MRId;
            x.ExistsInDB = true;
            x.MenuId = MainTable.GetFldValue<int>("MenuId", i);
            // Any stored integer is cast, including values with no named MbRangeType member,
            // because C# does not check enum casts.
            x.RangeType = (MbRangeType)MainTable.GetFldValue<int>("RangeType", i);
            x.OrdNum = MainTable.GetFldValue<int>("OrdNum", i);
            x.Title = MainTable.GetFldValue<string>("Title", i);
            x.Prop = MainTable.GetFldValue<string>("Prop", i);
            return x;
        }
        /// <summary>
        /// MRId is written with MRId_0 as its original value, and RangeType as the integer form
        /// that _GetBO reads back.
        /// </summary>
        protected void _SetBO(ref MbMenuRange x, int index = 0)
        {
            MainTable.SetFldValue("MRId", x.MRId, x.MRId_0, index);
            MainTable.SetFldValue("MenuId", x.MenuId, index);
            MainTable.SetFldValue("RangeType", (int)x.RangeType, index);
            MainTable.SetFldValue("OrdNum", x.OrdNum, index);
            MainTable.SetFldValue("Title", x.Title, index);
            MainTable.SetFldValue("Prop", x.Prop, index);
        }


        //获取当前所有区域,按OrdNum从小到大，结果已按OrdNum排序，
        public virtual List<MbMenuRange> GetAll(int menuId=0)
        {
            List<MbMenuRange> list = new List<MbMenuRange>();
            ClearValuesAndFilter();
            if (menuId > 0)
            {
                MainTable.SetFilter("MenuId", menuId);
            }
            if (!MainTable.GetList())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                var x = new MbMenuRange();
                list.Add(_GetBO(ref x, i));
            }
            return list.OrderBy(o => o.OrdNum).ToList<MbMenuRange>();
        }
        /// <summary>
        /// Returns null with the error set when MainTable.GetOne fails for mRId.
        /// </summary>
        public MbMenuRange GetOne(int mRId)
        {
            MbMenuRange x = new MbMenuRange();
            ClearValuesAndFilter();
            MainTable.SetFilter("MRId", mRId);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            x = _GetBO(ref x, 0);
            return x;
        }

        /// <summary>
        /// ExistsInDB picks Add_ or Update_ inside one transaction. Thrown errors become false with
        /// the message stored, and EndTrans runs in finally on every exit.
        /// </summary>
        public bool Save(MbMenuRange menu)
        {
            bool bTrans = false;

            try
            {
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
                SetErr("Error in MbMenuPageRangeRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// The new MRId is drawn before _SetBO so it is part of the inserted row. AfterSave_ then
        /// syncs MRId_0 and ExistsInDB.
        /// </summary>
        void Add_(MbMenuRange r)
        {
            r.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1);

            _SetBO(ref r);
            if (!Add())
            {
                ThrowError(ErrInfo);
            }
            r.AfterSave_();
        }

        void Update_(MbMenuRange r)
        {
            _SetBO(ref r);
            if (!Update())
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Deletes by x.MRId alone; no other field of x is used.
        /// </summary>
        public bool Delete(MbMenuRange x)
        {
            bool bTrans = false;

            try
            {
                BeginTrans(ref bTrans);
                ClearValuesAndFilter();
                MainTable.SetFilter("MRId", x.MRId);
                if (!MainTable.Delete(true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuPageRangeRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Sets OrdNum to 0 for all ranges of menuId, which is the marker Clear deletes on.
        /// Example: ranges A, B and C are reset to 0, then A and C are saved with OrdNum 1 and 2.
        /// Clear then deletes only B and its child rows.
        /// </summary>
        public bool ResetOrdNum(int menuId)
        {
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                cESParams p = new cESParams();
                // Index 0 binds menuId to the single ? placeholder in the statement.
                p.SetInt(0,"MenuId", menuId);
                String sSql = "update ES_MbMenuRange set OrdNum=0 where MenuId=?";
                m_oDba.ExecSql(ref sSql,p);
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Deletes, in one transaction, every range of menuId whose OrdNum is 0, along with the
        /// rows that reference those ranges by MRId.
        /// </summary>
        public bool Clear(int menuId)
        {
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                cESParams p = new cESParams();
                p.SetInt(0, "MenuId", menuId);
                // Child tables are cleared first because each subquery looks up its MRIds in
                // ES_MbMenuRange. If the ranges were deleted first, those child rows would be left
                // behind.
                String sSql = "delete from ES_MbMenuRangeKPI where MRId in (Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
                m_oDba.ExecSql(ref sSql, p);
                // The same parameter set is reused because each statement has exactly one ? for
                // MenuId.
                sSql = "delete from ES_MbMenuRangeList where MRId in (Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
                m_oDba.ExecSql(ref sSql, p);
                sSql = "delete from ES_MbMenuRangePic where MRId in (Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
                m_oDba.ExecSql(ref sSql, p);
                sSql = "delete from ES_MbMenuRangeFuncItem where MRId in (Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
                m_oDba.ExecSql(ref sSql, p);
                // The ranges themselves are deleted last, once nothing else selects their MRIds.
                sSql = "delete from ES_MbMenuRange where MenuId=? and OrdNum=0";
                m_oDba.ExecSql(ref sSql, p);
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
    }
}
