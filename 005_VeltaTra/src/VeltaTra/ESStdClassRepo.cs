/*
 * Stores and reads a tree of standard classes in ES_StdClass, where each row points to its parent
 * through SuperId and belongs to one StdType. Init_ declares the main table, its fields, a unique
 * key over parent, name and type, and the ES_FillStd link. _GetBO and _SetBO copy values between
 * table rows and ESStdClassItem objects. Save sends new items to AddItem and stored ones to
 * Update. Each of those writes, like UpdateSubOrder, runs in one transaction with the
 * ES_p_AdjustStdClassPath call and a log entry. MainTable's values and filters are shared by every
 * method, so each query or write begins by clearing them.
 */
using System;
using System.Data.Common;
using CLDBCommon;
using Newtonsoft.Json.Linq;
namespace VeltaTra
{
/// <summary>
/// Built on BOSet: MainTable, the subtable and the foreign key are declared in Init_, and the
/// transaction helpers BeginTrans, CommitTrans, EndTrans and RollbackTrans are inherited.
/// </summary>
public class ESStdClassRepo:BOSet
    {
        protected override void Init_()
        {
            SetMainTable("ES_StdClass", "ES_v_StdClass");
            // ClassId is the primary key; its values are not generated by the table but taken from
            // the system id sequence in AddItem.
            AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: true, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            // SuperId refers back to ClassId of the same table, which makes the rows a tree; a
            // root class has SuperId 0, as Import shows when it starts from a blank parent item.
            AddFldInMain("SuperId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "ClassId", selfPrompt: 59604, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("ClassName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("FullName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("OrdNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("OrdPath", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("Path", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("StdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            // SuperFullName and Level are read-only and have no mapping in _GetBO or _SetBO; Level
            // is still the first sort key in both GetAll overloads.
            AddFldInMain("SuperFullName", ESDataTypes.String, "", "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: true, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("Level", ESDataTypes.Int, "", "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: true, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", selfFk: "", selfPrompt: 0, isAbstractFld: false, blobIsFile: true, dftBlobFileName: "", false, false, false);
            // Alternate key: within one parent and one StdType a ClassName may appear only once;
            // CheckUnique tests against it by passing the same 0.
            MainTable.AddAk("SuperId,ClassName,StdType", 0);

            AddSubTable("ES_FillStd", "");
            AddFldInSub("ES_FillStd", "ClassId", ESDataTypes.Int, "", "", 0, isPk: false, sysIdName: CESEnum_SysId.none, isReadonly: false, fldExpr: "", isAbstractFld: false, dftBlobFileName: "", blobIsFile: true, noRead: false, isIdentity: false);
            // Ties ES_FillStd.ClassId to this table's ClassId, with delete action setdefault for
            // the referencing rows.
            AddFk("ES_FillStd", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
        }

        protected override void GetBO_()
        {
        }

        /// <summary>
        /// Builds an item from the given row of MainTable. Id_0, SuperId_0 and Name_0 receive the
        /// same loaded values as Id, SuperId and Name, so _SetBO can later pass both the edited and
        /// the loaded value for these three key fields.
        /// </summary>
        private ESStdClassItem _GetBO(int index = 0)
        {
            ESStdClassItem x = new ESStdClassItem()
            {
                Id = MainTable.GetFldValue<int>("ClassId", index),
                Id_0 = MainTable.GetFldValue<int>("ClassId", index),
                SuperId = MainTable.GetFldValue<int>("SuperId", index),
                SuperId_0 = MainTable.GetFldValue<int>("SuperId", index),
                Name = MainTable.GetFldValue<string>("ClassName", index),
                Name_0 = MainTable.GetFldValue<string>("ClassName", index),
                FullName = MainTable.GetFldValue<string>("FullName", index),
                OrdNum = MainTable.GetFldValue<int>("OrdNum", index),
                Path = MainTable.GetFldValue<string>("Path", index),
                StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", index),
            };
            return x;
        }

        protected override void SetBO_()
        {
        }
        /// <summary>
        /// Always writes row 0, so it fills a single-row main table; callers run
        /// ClearValuesAndFilter first so values left from an earlier query do not mix in.
        /// </summary>
        private void _SetBO(ESStdClassItem x)
        {
            int index = 0;
            MainTable.SetFldValue("ClassId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index);
            MainTable.SetFldValue("ClassName", x.Name, x.Name_0, index);
            // FullName, OrdNum, Path and StdType are written without a prior value; only the
            // primary and alternate key fields carry one.
            MainTable.SetFldValue("FullName", x.FullName, index);
            MainTable.SetFldValue("OrdNum", x.OrdNum, index);
            MainTable.SetFldValue("Path", x.Path, index);
            MainTable.SetFldValue("StdType", (int)x.StdType, index);
        }

        public ESStdClassRepo()
        {
            // Init_ must run before any other member, since every method works through MainTable
            // and its declared fields.
            Init_();
        }

        /// <summary>
        /// 保存库标准类
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Save(ref ESStdClassItem x)
        {
            bool ret = false;
            // An Id of 0 marks an item never stored; AddItem assigns a new id to x, so a later
            // Save of the same item takes the update branch.
            if (x.Id == 0)
            {
                ret = AddItem(ref x);
            }
            else
            {
                ret = Update(ref x);
            }
            return ret;
        }
        /// <summary>
        /// 添加一条数据
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private bool AddItem(ref ESStdClassItem x)
        {
            // One id is reserved from the SysIdStdClass sequence before the transaction opens and
            // written into x, so _SetBO stores it as ClassId.
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdClass, 1);

            ClearValuesAndFilter();
            _SetBO(x);
            bool startTrans = false;
            try
            {
                // startTrans is set here and handed to CommitTrans and to EndTrans in finally,
                // which runs on every exit, including the early false return and exceptions.
                BeginTrans(ref startTrans);
                if (!Add())
                {
                    return false;
                }
                // Runs after the insert inside the same transaction, so the path recalculation is
                // committed or discarded together with the new row.
                AdjustPath(x.Id, x.StdType);
                // The log text is the message for code 59608 followed by the class name.
                LogAction(59608, GetErrMsg(59608) + x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);
                bool ret = CommitTrans(ref startTrans);
                if (ret)
                {
                    // AfterSave_ runs only after a successful commit.
                    x.AfterSave_();
                }
                return ret;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the stored procedure or the log write, ends as
                // error 59601 and a false result.
                SetErr(59601, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Calls ES_p_AdjustStdClassPath with the class id, a comma separator and the StdType. Only
        /// the call syntax varies by DBMS: exec with parentheses for Oracle, call for MySQL, and
        /// bare exec with three placeholders for any other type.
        /// </summary>
        private void AdjustPath(int id = 0, CESEnum_StdType stdType = CESEnum_StdType.unknown)
        {
            string sql = "exec ES_p_AdjustStdClassPath ?,?,?";
            if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.Oracle)
            {
                sql = "exec ES_p_AdjustStdClassPath (?,?,?)";
            }
            else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.MYSQL)
            {
                sql = "call ES_p_AdjustStdClassPath (?,?,?)";
            }
            cESParams pars = new cESParams();
            DBHelper.SetCol(ref pars, "id", id, ESDataTypes.Int);
            // The comma matches the separator Import uses when it joins names into FullName.
            DBHelper.SetCol(ref pars, "splitChar", ",", ESDataTypes.String);
            DBHelper.SetCol(ref pars, "StdType", (int)stdType, ESDataTypes.Int);
            // Opens no transaction of its own; every caller invokes it inside the transaction it
            // already began.
            m_oDba.ExecSql(ref sql, pars);
        }
        /// <summary>
        /// 更新库标准类
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private bool Update(ref ESStdClassItem x)
        {
            ClearValuesAndFilter();
            _SetBO(x);
            bool startTrans = false;
            try
            {
                BeginTrans(ref startTrans);
                // This is the inherited BOSet Update overload, not the private method above; the
                // argument list tells them apart.
                if (!Update(false, "", false, ""))
                {
                    return false;
                }
                // Recalculated on every update inside the same transaction, since the changed
                // row's SuperId or OrdNum can affect path data.
                AdjustPath(x.Id, x.StdType);
                LogAction(59609, GetErrMsg(59609) + x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);
                bool ret = CommitTrans(ref startTrans);
                if (ret)
                {
                    x.AfterSave_();
                }
                return ret;
            }
            catch (Exception ex)
            {
                // Update failures are reported as 59602, while AddItem uses 59601.
                SetErr(59602, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Filters on ClassId and returns the inherited Delete's result; any error text is left as
        /// Delete set it.
        /// </summary>
        public bool DeleteItem(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", id, "=");
            if (!Delete(true))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 获取所有库标准类
        /// </summary>
        /// <param name="stdType"></param>
        /// <returns></returns>
        public ESStdClass GetAll(CESEnum_StdType stdType = CESEnum_StdType.unknown)
        {
            try
            {
                ClearValuesAndFilter();
                // unknown means no StdType filter, so classes of every type are returned.
                if (stdType != CESEnum_StdType.unknown)
                {
                    MainTable.SetFilter("StdType", (int)stdType, "=");
                }
                // Sorts by level and then OrdNum, so all rows of one level come before the next
                // level and siblings keep their stored order; AddSquareBrackets wraps each
                // comma-separated column name as the DBMS type requires.
                if (!MainTable.GetList(false, "", SqlHelper.AddSquareBrackets("level,OrdNum", ',',DBMSType2), false, 0, false))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                ESStdClass oClasses = new ESStdClass();
                ESStdClassItem x = null;
                // Each row becomes one item in query order; with no matching rows an empty
                // collection is returned, so null means only a query error or an exception.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    oClasses.Add(x);
                }
                return oClasses;
            }
            catch (Exception ex)
            {
                // Error 59605 is shared with the string overload below.
                SetErr(59605, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// 按多个库类型获取库标准类
        /// </summary>
        /// <param name="stdTypes">逗号分隔的库类型</param>
        /// <returns></returns>
        public ESStdClass GetAll(string stdTypes = "")
        {
            try
            {
                ClearValuesAndFilter();
                if (!string.IsNullOrEmpty(stdTypes))
                {
                    string[] arr = stdTypes.Split(',');
                    // A list such as "1,3" becomes StdType in (1,3): the first value creates the
                    // in filter and each later one is added to it. An entry that is not an
                    // integer, such as the empty one in "1,", makes int.Parse throw, ending in the
                    // catch with 59605 and null.
                    MainTable.SetFilter("StdType", int.Parse(arr[0]), "in");
                    for (int i = 1; i < arr.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdType", int.Parse(arr[i]));
                    }
                }
                if (!MainTable.GetList(false, "", SqlHelper.AddSquareBrackets("level,OrdNum", ',',DBMSType2), false, 0, false))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                ESStdClass oClasses = new ESStdClass();
                ESStdClassItem x = null;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    x = _GetBO(i);
                    oClasses.Add(x);
                }
                return oClasses;
            }
            catch (Exception ex)
            {
                SetErr(59605, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取一个库标准类
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ESStdClassItem GetOne(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", id, "=");
            // A failed query and a missing row are kept apart: the first reports the table's error
            // text, the second error 59606; both return null.
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                SetErr(59606);
                return null;
            }
            // No index is passed, so row 0 is mapped.
            return _GetBO();
        }      
        /// <summary>
        /// 设置子类顺序
        /// </summary>
        /// <param name="id">父类</param>
        /// <param name="subIds">子类id字串</param>
        /// <param name="stdType">库类型</param>
        /// <returns></returns>
        public bool UpdateSubOrder(int id,string subIds,int stdType)
        {
            bool startTrans = false;
            try
            {
                ClearValuesAndFilter();
                // subIds lists the children in their new order; the position in the list becomes
                // OrdNum, starting at 1.
                string[] arr = subIds.Split(',');

                int subId = 0;
                // For "7,4,9": row 0 gets ClassId 7 and OrdNum 1, row 1 ClassId 4 and OrdNum 2,
                // row 2 ClassId 9 and OrdNum 3; each ClassId is set with itself as the prior
                // value.
                for (int i = 0; i < arr.Length; i++)
                {
                    subId = int.Parse(arr[i]);
                    MainTable.SetFldValue("ClassId", subId, subId, i);
                    MainTable.SetFldValue("OrdNum", i + 1,  i);
                }
                // The rows are staged before the transaction begins, so a non-numeric id throws
                // while startTrans is still false.
                BeginTrans(ref startTrans);
                // Writes all staged rows in one call, naming ClassId and OrdNum.
                if (!MainTable.Update2DB(-1, "ClassId","OrdNum"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // Paths are recomputed from the parent id passed in, since the order of the
                // children under it has changed.
                AdjustPath(id, (CESEnum_StdType)stdType);
                // Logs code 59612, with subIds passed into the message text.
                LogAction(59612, GetErrMsg(59612, subIds), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false);
                return CommitTrans(ref startTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESStdClass.UpdateSubOrder: " + ex.Message, CESEnum_ErrType.Customed);
                // Unlike AddItem and Update, this catch rolls back explicitly before EndTrans runs
                // in finally.
                RollbackTrans(ref startTrans);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }
        /// <summary>
        /// 检查同目录中有无相同类库名称
        /// </summary>
        /// <param name="superId"></param>
        /// <param name="stdType"></param>
        /// <param name="className"></param>
        /// <returns></returns>
        public bool CheckUnique(int superId,int stdType,string className)
        {
            // A throwaway item carries only the three alternate-key fields, with Id 0, and _SetBO
            // writes it to row 0 so the table can test that key; on false the table's error text
            // is copied.
            ESStdClassItem x = new ESStdClassItem();
            x.SuperId = superId;
            x.StdType = (CESEnum_StdType)stdType;
            x.Name =className;
            ClearValuesAndFilter();
            _SetBO(x);
            bool ret = MainTable.CheckUnique(0);
            if (!ret)
            {
                SetErr(MainTable.ErrInfo);
            }
            return ret;
        }
        /// <summary>
        /// 从外部导入库类型
        /// </summary>
        /// <param name="classFullName">类多层名称</param>
        /// <param name="stdType">库类型</param>
        /// <returns>库类型id</returns>
        internal int Import(string classFullName ,CESEnum_StdType stdType)
        {
            // Empty input imports nothing and returns 0.
            if (string.IsNullOrEmpty(classFullName))
            {
                return 0;
            }
            // Example "Pipe,Steel": Pipe is looked up under parent 0, then Steel under Pipe's id.
            // Each level that is found is reused, each missing one is created, and the id of the
            // last level is returned.
            string[] arr = classFullName.Split(',');
            ESStdClassItem s = new ESStdClassItem();
            // super starts as a blank item with Id 0 and an empty FullName, so the first level is
            // looked up and created at the root.
            ESStdClassItem super = new ESStdClassItem();
            for (int i = 0; i < arr.Length; i++)
            {
                s = new ESStdClassItem();
                s.Name = arr[i];
                s.SuperId = super.Id;
                s.StdType = stdType;
                // s is replaced by the lookup result, which is null when no class with this name,
                // parent and type exists.
                s= GetOne(s.Name, s.SuperId, s.StdType);
                if (s != null)
                {
                    super = s;
                    continue;
                }
                s = new ESStdClassItem();
                s.Name = arr[i];
                s.SuperId = super.Id;
                s.StdType = stdType;
                // FullName is the parent's FullName plus this name, joined by a comma; at the root
                // it is just the name, e.g. Pipe, then Pipe,Steel.
                if (!string.IsNullOrEmpty(super.FullName))
                {
                    s.FullName = super.FullName + "," + s.Name;
                }
                else
                {
                    s.FullName = s.Name;
                }
                // If AddItem fails, the import stops and returns 0, so an id reserved for a row
                // that was never stored does not become the parent of the next level.
                if (!AddItem(ref s))
                {
                    return 0;
                }
                super = s;
            }
            return s.Id;
        }
        /// <summary>
        /// 获取一个库类型
        /// </summary>
        /// <param name="className"></param>
        /// <param name="superId"></param>
        /// <param name="stdType"></param>
        /// <returns></returns>
        private ESStdClassItem GetOne(string className, int superId, CESEnum_StdType stdType)
        {
            // Finds a class by name, parent and StdType, the alternate key, so at most one row is
            // expected. RecordNum alone decides the outcome, returning null when no row came back.
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassName", className, "=");
            MainTable.SetFilter("SuperId", superId, "=");
            MainTable.SetFilter("StdType", stdType, "=");
            MainTable.GetOne();
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            return _GetBO(0);
        }
    }
}
