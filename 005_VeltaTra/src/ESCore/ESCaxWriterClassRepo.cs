/*
 * Persists CAx writer classes. Init_ maps class properties onto table ES_CaxWriterClass and view
 * ES_v_CaxWriterClass, and _GetBO and _SetBO move one record between MainTable and an
 * ESCaxWriterClass; the public methods build on these two helpers. Every public method first
 * clears MainTable values and filters, because the same MainTable is reused across calls. Save,
 * Delete and UpdateSubOrder work inside a transaction, and Save and UpdateSubOrder call a stored
 * procedure that rebuilds class paths before the commit. Failures are reported through SetErr
 * together with a null or false result, rather than by letting exceptions escape.
 */
using ESCore;
using System;
using CLDBCommon;


namespace ESCore
{
    /// <summary>
    /// cBORepo_ESClass = Repository for ESClass
    /// </summary>
    public class ESCaxWriterClassRepo : BOSet, IcBOClassRepo, IErrInfo
    {
        /// <summary>
        /// The field map must exist before any query or write, so the constructor builds it once
        /// through Init_.
        /// </summary>
        public ESCaxWriterClassRepo()
        {
            Init_();
        }



        /// <summary>
        ///  初始化 BoRepo的各項屬性。
        /// </summary>
        protected override void Init_()
        {
            // 參數1  : 對應之 DBTable名。
            // 參數2  : 對應之 DBView名，無則null
            // 參數3  : Insert用的 stored procedure name
            // 參數4  : Update用的 stored procedure name
            // 參數5  : Delete用的 stored procedure name
            // 參數6  : Get用的 stored procedure name
            SetMainTable("ES_CaxWriterClass",
                          "ES_v_CaxWriterClass", "", "", "", "");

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
            AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);            
            // ClassFullName is written by _SetBO but is not read back by _GetBO.
            AddFldInMain("ClassName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ClassFullName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // SuperId holds another row's ClassId, which forms the class tree. A SuperId of 0 is
            // treated as a root by ESCaxWriterClass.SuperFullName.
            AddFldInMain("SuperId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId");
            AddFldInMain("OrdNum", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Path", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ClassType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            // SuperFullName and Level are declared with an extra true flag, unlike the editable
            // fields. _SetBO never writes them, and in this repository Level is used only as the
            // first sort key in GetAll.
            AddFldInMain("SuperFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Level", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
           
            //// 增加 alternatekey Function
            //// 參數1  : Unique 函數之 calluation
            //// 參數2  : 函數所使用到之 欄位。 // 參數3  : 0 case sesitive ; 1 不分大小寫
            this.MainTable.AddAk("SuperId,ClassName", 0);

            // 增加 子BO及相關 SQL之函式。
            // 參數1  : 子BO之TableName
            // 參數2  : (1對N時才有用)   : 列表欄位。
            // 參數3  : (1對N時才有用)   : 列表欄位之VIEW。
            // 參數4  : (1對N時才有用)   : 搜尋之欄位
            // 參數5  : (1對N時), 若不修改時是否自動無視。
            // 參數6  : 何時可由 Ui自動存到DB。   類型為   Enum_SaveAction
            // 參數7  : 1對1（共masterKey） or 1對多 （不共 MasterKey） 
            // 參數8  : 共同欄位之 FldName ( 共MasterKey 時用 ) 
            // 參數9  : 由誰子母誰
            this.AddSubTable("ES_CAXWriter",
                            "",
                            "",
                            "",
                            false,
                            Enum_SaveAction.none,
                            Enum_RelaType.One2Many, "",
                            "");

            // 增加相關 BoItem之Column , Table 內之 Column一定要重複增加。 
            // 參數1  : 子BO 之 TableName
            // 參數2  : 對應之 BoItem 之屬性名
            // 參數3  : 欄位類型。
            // 參數4  : 顯示用之名稱，通常與TableName同名即可。
            // 參數5  : 保留欄，為了做特別轉換用。
            // 參數6  : 欄位長度，使用在字串。
            // 參數7  : 為否唯一值
            // 參數8  : 是否有系統自動接號。
            // 參數9  : 該欄位有一特殊功能，該功能是用在記錄卡重複排列時的調整。
            // 參數12 : 該真正在 DB上對應的欄位。 若是Bo上的value 與 Db上的value 要互換時使用。 
            this.AddFldInSub("ES_CAXWriter", "ClassId", ESDataTypes.esInt);
           

            // 增加 外部鍵
            // 參數1  : 做為外部鍵的 table名
            // 參數2  : 做為外部鍵的 欄位名
            // 參數3  : 被相依於的 Table名
            // 參數4  : 被相依於的 Key欄位名
            // 參數5  : 該Repo的 刪除時的作用
            // 參數6  : 被相依的Repo的刪除時的作用
            this.AddFk("ES_CAXWriter", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
        }

        /// <summary>
        /// 無作用。
        /// </summary>
        protected override void GetBO_()
        {
            // Records are moved through the typed _GetBO and _SetBO helpers below, so this
            // override is left unusable.
            throw new NotSupportedException();
        }

        /// <summary>
        /// 無作用。
        /// </summary>
        protected override void SetBO_()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// 由DB之 class 資料取得之BO。
        /// </summary>
        /// <param name="index"></param>
        private ESCaxWriterClass _GetBO(Int32 index = 0)
        {
            // ExistsInDB marks the object as loaded from the database.
            ESCaxWriterClass x = new ESCaxWriterClass()
            {
                ExistsInDB = true,
                ClassId = this.MainTable.GetFldValue<int>("ClassId", index),
            };

            // ClassId_0 keeps the id as it was loaded. _SetBO and UpdateSubOrder pass it to
            // SetFldValue alongside the current ClassId.
            x.ClassId_0 = x.ClassId;

            x.ClassName = this.MainTable.GetFldValue<string>("ClassName", index);
            x.SuperId = this.MainTable.GetFldValue<int>("SuperId", index);
            // The value passes through the property setter, so the getter later adds the writer
            // label in front of it.
            x.SuperFullName = this.MainTable.GetFldValue<string>("SuperFullName", index);
            x.OrdNum = this.MainTable.GetFldValue<int>("OrdNum", index);
            x.Path = this.MainTable.GetFldValue<string>("Path", index);

            // ClassType is stored as an integer and cast back to the enum. An integer that matches
            // no enum member still casts without error.
            x.ClassType = (ESClassType)this.MainTable.GetFldValue<Int32>("ClassType", index);

            return x;
        }


        /// <summary>
        /// 用來設定DB上之某一特定record內之值，主要是設定MainTable上之一個 record。
        /// </summary>
        /// <param name="x"></param>
        /// <param name="index"></param>
        private void _SetBO(ESCaxWriterClass x, Int32 index = 0)
        {
            // Only ClassId is written with both its current and its original value; the other
            // fields get only their current value.
            this.MainTable.SetFldValue("ClassId", x.ClassId, x.ClassId_0, index);
            this.MainTable.SetFldValue("ClassName", x.ClassName, index);
            this.MainTable.SetFldValue("ClassFullName", x.ClassFullName, index);
            this.MainTable.SetFldValue("SuperId", x.SuperId, index);
            this.MainTable.SetFldValue("OrdNum", x.OrdNum, index);
            this.MainTable.SetFldValue("Path", x.Path, index);
            // The enum is cast to Int32 to match the esInt column declared in Init_.
            this.MainTable.SetFldValue("ClassType", (Int32)x.ClassType, index);
        }


        /// <summary>
        /// 用來取得某一用戶傳入之類別下所有之 同類別之子類別。
        /// </summary>
        /// <param name="classType">子類別也是此類別</param>
        /// <returns></returns>
        public cBOClasss GetAll(ESClassType classType)
        {
            try {
                // Resetting first keeps filters left by an earlier call on the shared MainTable
                // from narrowing this query.
                ClearValuesAndFilter();
                this.MainTable.SetFilter("ClassType", (Int32)classType, "=");
                // Rows are sorted by level and then OrdNum. AddSquareBrackets quotes both names
                // for the current DBMS type, so the result comes back level by level, each level
                // in stored order.
                if (!this.MainTable.GetList(false, "", SqlHelper.AddSquareBrackets("level,OrdNum", ',', this.DBMSType2)))
                {
                    SetErr(MainTable.ErrInfo);
                    // A failed query returns null and copies the table's error. A query with no
                    // matches returns an empty collection instead.
                    return null;
                }
                cBOClasss members = new cBOClasss();
                cBOClass member;
                // Each row is converted by its index through _GetBO, so the collection keeps the
                // SQL order.
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    member = _GetBO(i);                 
                    members.Add(member);
                }
                return members;
            }
            catch(Exception e) {
                // Exceptions become a Customed error prefixed with the method name, so callers
                // only have to check for null.
                SetErr("ESCaxWriterClassRepo.GetAll: " + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 取得單一 class
        /// </summary>
        /// <param name="classId"></param>
        /// <returns></returns>
        public cBOClass GetOne(Int32 classId)
        {
            ClearValuesAndFilter();    
            
            this.MainTable.SetFilter("ClassId", classId);            
            if (!this.MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            // GetOne returns null both when the read fails and when no row has classId. Only the
            // read failure sets an error, and that is how a caller tells the two apart.
            if (this.MainTable.RecordNum == 0)
                return null;

            // No index is passed, so the first row is read.
            return this._GetBO();
        }


        /// <summary>
        /// 用來傳入DB update某一BO型態之內容。 
        /// 請注意，此作業，會transaction來處理， 所以 xml檔中要設定為Named.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Save(cBOClass x)
        {
            this.ClearValuesAndFilter();

            bool bExists = false;
            try
            {
                // BeginTrans fills bExists. CommitTrans and the EndTrans in finally receive the
                // same flag, so the transaction is ended on every exit, including the early
                // returns.
                this.BeginTrans(ref bExists);

                if (x.IsNew())
                {                    
                    // A new class takes its id from the system id counter before _SetBO runs, so
                    // the inserted row and the later AdjustPath call both use that id.
                    x.ClassId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdCaxWriterClassId,1);
                }

                // If x is not an ESCaxWriterClass, oBO is null and _SetBO throws. The catch below
                // then makes Save return false.
                ESCaxWriterClass oBO = (x as ESCaxWriterClass);
                _SetBO(oBO);
                if (oBO.IsNew())
                {
                    if (!this.Add(true, "", true))
                    {
                        SetErr(ErrInfo);
                        return false;
                    }
                }
                else
                {
                    if (!this.Update(true))
                    {
                        SetErr(ErrInfo);
                        return false;
                    }
                }                

                // Paths are rebuilt after the row is written and inside the same transaction. The
                // stored procedure therefore sees the new SuperId and OrdNum, and its changes are
                // committed together with the save.
                this.AdjustPath(x.ClassId, x.ClassType);

                bool bReturn = this.CommitTrans(ref bExists);
                // AfterSave_ is called only when the commit succeeds.
                if (bReturn)
                    x.AfterSave_();
                return bReturn;
            }
            catch (Exception e)
            {
                SetErr("ESCaxWriterClassRepo.Save:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }
        }

        /// <summary>
        /// 重建路徑。
        /// </summary>
        /// <param name="id"></param>
        private void AdjustPath(Int32 id, ESClassType classType)
        {
            // The call syntax differs by DBMS. The default is plain exec with bare placeholders,
            // Oracle uses exec with parentheses, and PostgreSQL uses call with parentheses.
            string sql = "exec ES_p_AdjustCaxWriterClassPath ?,?,? ";
            if (this.m_oDba.DBMSType == DBMSTypes.Oracle)
                sql = "exec ES_p_AdjustCaxWriterClassPath (?,?,?) ";
            else if (this.m_oDba.DBMSType == DBMSTypes.Postgre)
                sql = "call ES_p_AdjustCaxWriterClassPath (?,?,?) ";
            cESParams oParams = new cESParams();
            // Parameters are added in placeholder order: id, the separator "," and the class type.
            // The separator is the same comma that SuperFullName puts between names.
            DBHelper.SetCol(ref oParams, "id", id, ESDataTypes.esInt);
            DBHelper.SetCol(ref oParams, "splitChar", ",", ESDataTypes.esString);
            DBHelper.SetCol(ref oParams, "classType", (Int32)classType, ESDataTypes.esInt);
            this.m_oDba.ExecSql(ref sql, oParams);
        }

        /// <summary>
        /// 用來刪除某一個 BO。
        /// </summary>
        /// <param name="classId"></param>
        /// <returns></returns>
        public bool Delete(Int32 classId)
        {

            ClearValuesAndFilter();
            
            #region 取得類別名稱
            this.MainTable.SetFilter("ClassId", classId);
            // Only ClassName is read here, because it is needed for the error and log messages
            // later.
            if (!this.MainTable.GetOne("ClassName"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // A class that does not exist counts as already deleted, so the method returns true
            // without setting an error.
            if (this.MainTable.RecordNum == 0)
                return true;

            string className = this.MainTable.GetFldText("ClassName");
            #endregion

            #region 檢察是否有子類別

            // Clearing again drops the ClassId filter before the search by SuperId.
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("SuperId", classId);
            if (!this.MainTable.GetList(false, "", ""))
            {

                SetErr(1405, className);
                return false;
            }

            #region 有子類別則不可刪除
            // Any direct child blocks the delete, so a subtree has to be removed from the leaves
            // upward.
            if (this.MainTable.RecordNum > 0)
            {
                SetErr(1403);
                return false;
            }
            #endregion

            #endregion

            Boolean bExists = false;
            try
            {
                // The checks above ran outside the transaction. Because the last query left a
                // SuperId filter, the values are cleared and the ClassId filter is set again.
                ClearValuesAndFilter();

                this.BeginTrans(ref bExists);

                #region Delete ESClass
                this.MainTable.SetFilter("ClassId", classId);
                // A failed delete returns false here without calling SetErr.
                if (!this.Delete(true, true, true))
                {
                    return false;
                }
                #endregion

                Boolean bReturn = this.CommitTrans(ref bExists);
                if (bReturn)
                {
                    // The log entry is written only after a successful commit, using message 1411
                    // filled with the class name read earlier.
                    LogAction(1411, GetErrMsg(1411, className), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                }
                return bReturn;
            }
            catch (Exception e)
            {
                SetErr("ESCaxWriterClassRepo.Delete:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }
        }


        /// <summary>
        /// 用來更新某class下所有直屬子類別的順序。
        /// </summary>
        /// <param name="superId">某class id</param>
        /// <param name="lst">其下所有類別</param>
        /// <returns></returns>
        public bool UpdateSubOrder(Int32 superId, cBOClasss lst)
        {
            ClearValuesAndFilter();

            bool bExists = false;
            try
            {
                this.BeginTrans(ref bExists);

                // Row i of MainTable receives item i of lst. ClassId is set with its original
                // value, as in _SetBO, and only OrdNum carries the new order.
                for (int i = 0; i < lst.Count; i++)
                {
                    this.MainTable.SetFldValue("ClassId", lst[i].ClassId, lst[i].ClassId_0, i);
                    this.MainTable.SetFldValue("OrdNum", lst[i].OrdNum, i);
                }
                // A single Update2DB call sends every staged row and names ClassId and OrdNum. Its
                // outcome is checked through ErrNumber rather than through a return value.
                this.MainTable.Update2DB(-1, "ClassId", "OrdNum");

                if (this.MainTable.ErrNumber != 0)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                // Only the first item's ClassType is passed for the path rebuild under superId.
                this.AdjustPath(superId, lst[0].ClassType);

                return this.CommitTrans(ref bExists);
            }
            catch (Exception e)
            {
                SetErr("ESCaxWriterClassRepo:UpdateSubOrder:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bExists);
            }


        }
    }
}
