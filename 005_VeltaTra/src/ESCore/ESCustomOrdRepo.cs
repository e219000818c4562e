/*
 * Keeps each user's custom order of RcId values within an RtId in table ES_CustomOrd, one row per
 * UserId, RtId and RcId with an integer Ord. UpdOrd moves the given RcIds to the top or the bottom
 * by deleting rows and inserting them again, and it gives larger Ord values to items placed nearer
 * the top. ResetOrd drops all rows for the user and RtId, and DeleteOrd drops only chosen ones.
 * Each public method runs in one transaction, takes the user from st.loginInfo, and turns any
 * ThrowError or exception into SetErr and a false result.
 */
using ESCore;
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Linq;

namespace ESCore
{
    /// <summary>
    /// 記錄rc在其所屬的rt排序為何。
    /// </summary>
    public class ESCustomOrdRepo : BOSet
    {
        /// <summary>
        /// Init_ runs here so that the field map exists before any method queries the table.
        /// </summary>
        public ESCustomOrdRepo()
        { 
            Init_();
        }

        #region implement of BOSet

        /// <summary>
        /// 初始化 BoRepo的各項屬性。
        /// </summary>
        protected override void Init_()
        {
            // 參數1  : 對應之 DBTable名。
            // 參數2  : 對應之 DBView名，無則null
            // 參數3  : Insert用的 stored procedure name
            // 參數4  : Update用的 stored procedure name
            // 參數5  : Delete用的 stored procedure name
            // 參數6  : Get用的 stored procedure name
            SetMainTable("ES_CustomOrd",
                         "","",
                         "",
                         "",
                         "");

            // 參數9  : 對應之 Bo屬性名
            // 參數10 : 欄位類型。
            // 參數11 : 顯示用之名稱，通常與TableName同名即可。
            // 參數12 : 保留欄，為了做特別轉換用。
            // 參數13 : 欄位長度，使用在字串。
            // 參數14 : 為否唯一值
            // 參數14 : 是否有系統自動接號。
            // 參數15 : 該欄位有一特殊功能，該功能是用在記錄卡重複排列時的調整。
            // 參數16 : 外部鍵，若無則""，若有多個，可用 ","來分隔。
            // 參數16 : 該真正在 DB上對應的欄位。 若是Bo上的value 與 Db上的value 要互換時使用。 
            this.AddFldInMain("UserId", ESDataTypes.esInt);
            this.AddFldInMain("RtId", ESDataTypes.esString, "", "", 20);
            this.AddFldInMain("RcId", ESDataTypes.esString, "", "", 20);
            this.AddFldInMain("Ord", ESDataTypes.esInt);
        }

        /// <summary>
        /// 不會用到。 實作.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        protected override void GetBO_()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 不會用到。 實作.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        protected override void SetBO_()
        {
            throw new NotSupportedException();
        }
        #endregion

        #region public method


        /// <summary>
        /// 修改排列順序。
        /// </summary>
        /// <param name="rcIds">所用到的 rc 的 ids</param>
        /// <param name="isTop">是否要放置最上層，不然就是最下層。</param>
        /// <returns></returns>
        public bool UpdOrd(string rtId, List<string> rcIds, bool isTop)
        {
            bool bExists = false;
            try
            {
                // BeginTrans comes before the first query, so reading the current Ord values and
                // rewriting them happen in one transaction.
                BeginTrans(ref bExists);
                ClearValuesAndFilter();
                var userId = st.loginInfo.userId;
                var updOrds = new Dictionary<string, int>();//字典：rcid + ord

                if (isTop)
                {
                    // Only the largest Ord for this user and RtId is read, because the moved items
                    // are numbered above it.
                    MainTable.SetFilter("UserId", userId);
                    MainTable.SetFilter("RtId", rtId);
                    if (! MainTable.GetOne("Max(Ord) as Ord"))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }

                    // Example: a largest Ord of 5 and rcIds [a,b,c] give start 8. The items then
                    // get a=8, b=7, c=6 and land above every other row, in list order.
                    var start = MainTable.GetFldValue<int>("Ord") + rcIds.Count;
                    //刪除存在的
                    foreach (var item in rcIds)
                    {
                        // The moved items' existing rows are deleted so they can be inserted again
                        // with new Ord values. Rows of other RcIds keep their Ord.
                        MainTable.SetFilter("RcId", item);
                        MainTable.Delete(true);
                    }
                    ClearValuesAndFilter();
                    //重新build字典值
                    foreach (var item in rcIds)
                    {
                        // A repeated RcId makes Dictionary.Add throw, which ends in the catch, so
                        // the method returns false.
                        updOrds.Add(item, start);
                        start--;
                    }
                }
                else
                {                    
                    MainTable.SetFilter("UserId", userId);
                    MainTable.SetFilter("RtId", rtId);
                    // The bottom branch loads every row of the user and RtId, because the whole
                    // order is renumbered and written back.
                    MainTable.GetList();
                    if (MainTable.RecordNum == 0)
                    {
                        // When no order is stored yet, rcIds are numbered from the count down to
                        // 1; for example, [a,b,c] gives a=3, b=2, c=1.
                        var start = rcIds.Count;
                        //重新build字典值
                        foreach (var item in rcIds)
                        {
                            updOrds.Add(item, start);
                            start--;
                        }
                    }
                    else
                    {
                        //先build現有的字典
                        var olds = new Dictionary<string, int>();
                        for (int i = 0; i < MainTable.RecordNum; i++)
                        {
                            olds.Add(MainTable.GetFldValue<string>("RcId", i),
                                      MainTable.GetFldValue<int>("Ord", i));
                        }

                        // If the counts match and every rcId is already stored, rcIds covers the
                        // whole stored set and is renumbered directly in the given order.
                        if (olds.Count == rcIds.Count && rcIds.Where(t => !olds.ContainsKey(t)).Count() == 0)
                        {//count跟rcid與原有的是一樣的；順序相反
                            var start = rcIds.Count;
                            //重新build字典值
                            foreach (var item in rcIds)
                            {
                                updOrds.Add(item, start);
                                start--;
                            }
                        }
                        else
                        {
                            var rcs = new List<string>();//需要存回DB的rcid
                            var rcOrds = new List<int>();//需要存回DB的ord(需要sort正序後存回ES_CustomOrd)

                            //1.將要最下方且另外需要加入的加入字典排序
                            var start = 0;
                            // New RcIds get temporary values -1, -2 and so on in list order, which
                            // sort below every stored Ord. The current value of each rcId is
                            // collected in rcOrds.
                            foreach (var rcId in rcIds)
                            {
                                if (!olds.ContainsKey(rcId))
                                {
                                    start--;
                                    olds.Add(rcId, start);
                                }
                                rcs.Add(rcId);
                                rcOrds.Add(olds[rcId]);//正序(-1,-2...)
                            }

                            //2.因為要更換其他順序，所以sort 方便取代暫存值
                            rcOrds.Sort();//正序，且更換其他成倒序
                            // The collected values, now in descending order, are handed back to
                            // rcIds in list order. The listed items therefore trade among the
                            // slots they already hold, while unlisted items keep theirs.
                            rcOrds.Reverse();
                            //因為可能真的需要換換ord值，所以改成存暫時值
                            for (int i = 0; i < rcs.Count; i++)
                            {
                                olds[rcs[i]] = rcOrds[i];
                            }

                            //最終完成的值為正序，但需要存取的時候需要倒序
                            //所以用order by重新排序(OrderByDescending)，存到updOrds
                            var len = olds.Count;
                            // All entries are renumbered from the count down to 1 by descending
                            // value. Example: with stored x=3, y=2, z=1 and rcIds [w,y], w gets
                            // -1, rcOrds [-1,2] becomes [2,-1], so w=2 and y=-1. The final order
                            // is then x=4, w=3, z=2, y=1.
                            foreach (var item in olds.Keys.OrderByDescending(t => olds[t]))
                            {
                                updOrds.Add(item, len);
                                len--;
                            }
                        }
                        // The UserId and RtId filters from GetList are still set, so this removes
                        // every stored row of the user and RtId before the full renumbered set is
                        // inserted.
                        MainTable.Delete(true);
                        ClearValuesAndFilter();
                    }
                }

                //新增
                MainTable.AddNewRecord(updOrds.Count);
                // The blank records added just above are filled by position i2 in the dictionary's
                // key order, and Add then inserts all of them.
                var i2 = 0;
                foreach (var item in updOrds.Keys)
                {
                    MainTable.SetFldValue("UserId", userId, i2);
                    MainTable.SetFldValue("RtId", rtId, i2);
                    MainTable.SetFldValue("RcId", item, i2);
                    MainTable.SetFldValue("Ord", updOrds[item], i2);
                    i2++;
                }

                if (!Add(true, "", true))
                {
                    ThrowError(ErrInfo);
                }

                return CommitTrans(ref bExists);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESCustomOrdRepo.UpdOrd:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }
        }


        /// <summary>
        /// 用來回復排序為原來之狀態 （更新時間，片名，列號訂定不算）
        /// </summary>
        /// <param name="rtId">片類型代碼</param>
        /// <returns></returns>
        public bool ResetOrd(String rtId)
        { 
            bool bExists = false;
            try
            {
                BeginTrans(ref bExists);
                ClearValuesAndFilter();
                var userId = st.loginInfo.userId;
                MainTable.SetFilter("UserId", userId);
                MainTable.SetFilter("RtId", rtId);

                // Every row of the current user and RtId is deleted, so no custom order remains
                // stored for that RtId.
                if (!MainTable.Delete(true))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                return CommitTrans(ref bExists);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESCustomOrdRepo.ResetOrd:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }
        }

        /// <summary>
        /// 刪除指定rt的指定rcid
        /// </summary>
        /// <param name="rtId">片類型代碼</param>
        /// <param name="rcIds">被排序的 rc 列表</param>
        /// <returns></returns>
        public bool DeleteOrd(String rtId, List<String> rcIds)
        {
            bool bExists = false;
            try
            {
                BeginTrans(ref bExists);
                ClearValuesAndFilter();
                var userId = st.loginInfo.userId;
                MainTable.SetFilter("UserId", userId);
                MainTable.SetFilter("RtId", rtId);

                // Each RcId is deleted separately under the same UserId and RtId filters. The
                // first failure jumps to the catch, so the commit is not reached.
                foreach (var item in rcIds)
                {
                    MainTable.SetFilter("RcId", item);
                    if (!MainTable.Delete(true))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }

                return CommitTrans(ref bExists);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESCustomOrdRepo.DeleteOrd:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }
        }

        #endregion
    }
}
