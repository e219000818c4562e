/*
 * Reads and writes function items of menu ranges through ES_MbMenuRangeFuncItem. Init_ declares
 * the column layout that _GetBO and _SetBO map to and from MbMenuRangeFuncItem objects row by row.
 * GetAll and GetOne clear earlier filters, filter, load and map rows. Save opens a transaction and
 * routes by ExistsInDB to Add_, which first draws a new ItemId, or to Update_. Failures come back
 * as null or false, with the error kept on the repository.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ES
{
    public class MbMenuRangeFuncItemRepo : BOSet
    {
        #region 初始化
        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbMenuRangeFuncItem", "ES_v_MbMenuRangeFuncItem", "", "", "");
            // ItemId is the key column, tied to the SysIdMenuRangeGrpItemId sequence that Add_
            // also draws new ids from.
            MainTable.AddField("ItemId", ESDataTypes.ftDouble, "", "", 0, true, CESEnum_SysId.SysIdMenuRangeGrpItemId);
            MainTable.AddField("MRId", ESDataTypes.ftDouble);
            MainTable.AddField("RtId", ESDataTypes.ftString);
            MainTable.AddField("Name", ESDataTypes.ftString);
            MainTable.AddField("Act", ESDataTypes.ftDouble);
            MainTable.AddField("Link", ESDataTypes.ftString);
            MainTable.AddField("Style", ESDataTypes.ftString);
            MainTable.AddField("IconProp", ESDataTypes.ftString);
            MainTable.AddField("RangeTitle", ESDataTypes.ftString,"","",0,false,CESEnum_SysId.none,true);
            MainTable.AddField("OrdNum", ESDataTypes.ftDouble);
            MainTable.AddField("Icon", ESDataTypes.ftBlob, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, ".png");
        }
        public MbMenuRangeFuncItemRepo() : base()
        {
            // Init_ runs here, so the chained constructor below has the field layout in place
            // before Connect.
            Init_();
        }
        public MbMenuRangeFuncItemRepo(CESTypeConnState st) : this()
        {
            Connect(st);
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Maps row i of the loaded MainTable to a new object. ItemId_0 is set equal to ItemId and
        /// ExistsInDB to true, so a later Save of this object updates instead of inserting.
        /// </summary>
        private MbMenuRangeFuncItem _GetBO( int i = 0)
        {
            var func = new MbMenuRangeFuncItem();
            func.ItemId = MainTable.GetFldValue<int>("ItemId", i);
            func.ItemId_0 = func.ItemId;
            func.ExistsInDB = true;
            func.MRId = MainTable.GetFldValue<int>("MRId", i);
            func.RtId = MainTable.GetFldValue<string>("RtId", i);
            func.OrdNum = MainTable.GetFldValue<int>("OrdNum", i);
            func.Name = MainTable.GetFldValue<string>("Name", i);
            func.IconProp = MainTable.GetFldValue<string>("IconProp", i);
            // Icon is declared as a blob column, so it is read through GetFldSource and turned
            // into a string rather than through GetFldValue.
            func.Icon = MainTable.GetFldSource("Icon", i).ToString();
            func.Style = MainTable.GetFldValue<string>("Style", i);
            func.Act = MainTable.GetFldValue<int>("Act", i);
            func.Link= MainTable.GetFldValue<string>("Link", i);
            return func;
        }
        /// <summary>
        /// Writes the object into row index of MainTable. ItemId goes in together with ItemId_0 as
        /// its original key value, and Icon uses SetFldBlob to match its blob column.
        /// </summary>
        void _SetBO(MbMenuRangeFuncItem func, int index = 0)
        {
            MainTable.SetFldValue("ItemId", func.ItemId, func.ItemId_0, index);
            MainTable.SetFldValue("MRId", func.MRId, index);
            MainTable.SetFldValue("RtId", func.RtId, index);
            MainTable.SetFldValue("OrdNum", func.OrdNum, index);
            MainTable.SetFldValue("Name", func.Name, index);
            MainTable.SetFldValue("Act", func.Act, index);
            MainTable.SetFldValue("Link", func.Link, index);
            MainTable.SetFldValue("Style", func.Style, index);
            MainTable.SetFldBlob("Icon", func.Icon, index);
            MainTable.SetFldValue("IconProp", func.IconProp, index);
        }
        #endregion
        /// <summary>
        /// A mrId of 0 or below adds no filter, so items of every range are returned. The result is
        /// null when loading fails and an empty list when no rows match. OrderBy is stable: items
        /// A, B, C with OrdNum 2, 1, 2 come back as B, A, C.
        /// </summary>
        public List<MbMenuRangeFuncItem> GetAll(int mrId=0)
        {
            List<MbMenuRangeFuncItem> lst = new List<MbMenuRangeFuncItem>();
            // MainTable is reused across calls, so filters and values left by an earlier call are
            // cleared first.
            ClearValuesAndFilter();
            if (mrId > 0)
            {
                MainTable.SetFilter("MRId", mrId);
            }
            if (!MainTable.GetList())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                lst.Add(_GetBO(i));
            }
            return lst.OrderBy(o => o.OrdNum).ToList<MbMenuRangeFuncItem>();
        }
        /// <summary>
        /// Returns null with the error set when GetOne on the table fails; otherwise it maps row 0.
        /// </summary>
        public MbMenuRangeFuncItem GetOne(int itemId)
        {
            MbMenuRangeFuncItem x = new MbMenuRangeFuncItem();
            ClearValuesAndFilter();
            MainTable.SetFilter("ItemId", itemId);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            x = _GetBO(0);
            return x;
        }

        /// <summary>
        /// Inserts or updates inside one transaction. Add_ and Update_ report failure through
        /// ThrowError, and the catch turns any exception into false with its message stored.
        /// EndTrans in finally receives bTrans on every exit path.
        /// </summary>
        public bool Save(MbMenuRangeFuncItem func)
        {
            bool bTrans = false;

            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                if (!func.ExistsInDB)
                {
                    Add_(func);
                }
                else
                {
                    Update_(func);
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRangeFuncGrpRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        /// <summary>
        /// The new ItemId is drawn before _SetBO so the inserted row carries it. AfterSave_ then
        /// marks the object as stored, so saving it again goes to Update_.
        /// </summary>
        void Add_(MbMenuRangeFuncItem func)
        {
            func.ItemId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeGrpItemId, 1);

            _SetBO(func);
            if (!Add())
            {
                ThrowError(ErrInfo);
            }
            func.AfterSave_();
        }

        void Update_(MbMenuRangeFuncItem func)
        {
            _SetBO(func);
            if (!Update())
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Takes a range id, not an item id: the MRId filter selects every function item of that
        /// range. If either delete step returns false, the method returns before CommitTrans is
        /// reached.
        /// </summary>
        public bool Delete(int mRId)
        {
            bool bTrans = false;

            try
            {
                BeginTrans(ref bTrans);
                ClearValuesAndFilter();
                MainTable.SetFilter("MRId", mRId);
                if (!MainTable.Delete(true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                if (!Delete(true, true))
                {
                    return false;
                }
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in MbMenuRangeFuncGrpRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
    }
}
