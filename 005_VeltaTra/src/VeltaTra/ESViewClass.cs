/*
 * Manages a tree of view classes stored in ES_ViewClass. Each row holds a ClassId, a parent
 * SuperId, a comma-joined FullName and an order number. Every write goes through _SetBO, which
 * writes only row 0. Each add, update or reorder then calls the ES_p_AdjustViewClassPath procedure
 * inside the same transaction. Items keep shadow copies of their key fields (the _0 members),
 * passed alongside the current values when saving and refreshed by AfterSave_ only after a commit
 * succeeds. Import builds missing ancestors one level at a time from a comma-separated path and
 * returns the deepest class id.
 */
using System;
using System.IO;
using CLDBCommon;
using ESBasic;

namespace VeltaTra
{
    public class ESViewClassItem
    {
        public int Id
        {
            get; set;
        }
        /// <summary>
        /// Holds the Id as last loaded or saved; _SetBO passes it next to Id when writing ClassId.
        /// </summary>
        internal int Id_0;

        public int SuperId = 0;
        internal int SuperId_0;

        public string Name = "";
        internal string Name_0 = "";

        public int OrdNum = 0;
        public string FullName = "";
        public string SuperFullName = "";
        public string Path = "";

        /// <summary>
        /// Called only after a successful commit, so the shadow values always match what is in the
        /// database.
        /// </summary>
        internal void AfterSave_()
        {
            Id_0 = Id;
            Name_0 = Name;
            SuperId_0 = SuperId;
        }
    }

    public class ESViewClass : BOList<ESViewClassItem>
    {
        public void Add(ESViewClassItem item)
        {
            // Keys each item as "K" plus its id; for example, id 12 is stored under "K12".
            this.Add("K" + item.Id.ToString(), item);
        }
    }

    public class ESViewClassRepo : BOSet
    {
        public ESViewClassRepo()
        {
            Init_();
        }

        protected override void Init_()
        {
            // Registers the columns that _GetBO and _SetBO read and write by name, including
            // SuperFullName and Level, which _SetBO never writes.
            SetMainTable("ES_ViewClass", "ES_v_ViewClass", "", "", "", "");

            AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("ClassName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("SuperId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", 59604, false, true, "", false, false, false);
            AddFldInMain("FullName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("OrdNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Path", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            AddFldInMain("SuperFullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Level", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);

            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // Declares SuperId plus ClassName as an alternate key, which CheckUnique tests. Two
            // sibling classes therefore cannot share a name, while the same name under different
            // parents is allowed.
            this.MainTable.AddAk("SuperId,ClassName", 59616);

            // Links ES_ViewTable rows to a class through ClassId, with Enum_DelAction.setdefault
            // given as the delete action.
            AddSubTable("ES_ViewTable", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_ViewTable", "ClassId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false,false);
            AddFk("ES_ViewTable", "ClassId", "ClassId",Enum_DelAction.setdefault, Enum_DelAction.none);
        }

        protected override void GetBO_()
        {
        }

        private ESViewClassItem _GetBO(int index = 0)
        {
            ESViewClassItem item = new ESViewClassItem();
            item.Id= this.MainTable.GetFldValue<int>("ClassId",index);
            // Seeding the shadow fields from the loaded values makes an unchanged item pass the
            // same current and previous values when it is saved.
            item.Id_0 = item.Id;
            item.SuperId= this.MainTable.GetFldValue<int>("SuperId",index);
            item.SuperId_0 = item.SuperId;

            item.Name = this.MainTable.GetFldValue<string>("ClassName", index);
            item.Name_0 = item.Name;
            item.FullName = this.MainTable.GetFldValue<string>("FullName", index);            
            item.OrdNum = this.MainTable.GetFldValue<int>("OrdNum", index);
            item.Path = this.MainTable.GetFldValue<string>("Path", index);
            item.SuperFullName = this.MainTable.GetFldValue<string>("SuperFullName", index);
            
            return item;
        }

        protected override void SetBO_()
        {
        }

        private void _SetBO(ESViewClassItem x)
        {
            int index = 0;

            // ClassId, SuperId and ClassName are written with both the current and the shadow
            // value, because they form the key and the alternate key. The other fields take only
            // the new value.
            this.MainTable.SetFldValue("ClassId", x.Id, x.Id_0, index, null, Enum_FldValueState.normal, true, false);
            this.MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index, null, Enum_FldValueState.normal, true, false);
            this.MainTable.SetFldValue("ClassName", x.Name, x.Name_0, index, null, Enum_FldValueState.normal, true, false);            

            this.MainTable.SetFldValue("FullName", x.FullName, index, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("OrdNum", x.OrdNum, index, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Path", x.Path, index, false, null, Enum_FldValueState.normal, true, false, true);           
        }

        public bool AddItem(ref ESViewClassItem x)
        {
            // A zero Id means the item is new; a fresh id is drawn from the system id source
            // before the transaction starts.
            if (x.Id == 0)
            {
                x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdViewClass, 1);
            }

            this.ClearValuesAndFilter();
            _SetBO(x);

            bool startTrans = false;
            try
            {                
                BeginTrans(ref startTrans);

                // Returning false here still runs the finally block, so EndTrans closes the
                // transaction that was opened.
                if (!this.Add(false, "", true)) return false;
                // Runs inside the same transaction as the insert, so the path procedure sees the
                // new row before the commit.
                AdjustPath(x.Id);
                
                bool b = CommitTrans(ref startTrans);
                if (b)
                {
                    x.AfterSave_();
                }

                return b;
            }
            catch (Exception ex)
            {
                SetErr(59614, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }

        private void AdjustPath(int id = 0)
        {
            // The procedure receives the class id and "," as its separator, the same character
            // Import uses to join FullName. The SQL text is chosen by DBMS: exec with bare
            // parameters by default, exec with parentheses for PostgreSQL, and call for OpenGauss.
            string sql = "exec ES_p_AdjustViewClassPath ?,?";
            if (this.m_oDba.DBMSType == DBMSTypes.PostgreSQL)
            {
                sql = "exec ES_p_AdjustViewClassPath (?,?)";
            }
            else if (this.m_oDba.DBMSType == DBMSTypes.OpenGauss)
            {
                sql = "call ES_p_AdjustViewClassPath (?,?)";
            }
            cESParams parms = new cESParams();            
            DBHelper.SetCol(ref parms, "id", id, ESDataTypes.Int);
            DBHelper.SetCol(ref parms, "splitChar", ",", ESDataTypes.String);

            this.m_oDba.ExecSql(ref sql, parms);
        }

        public bool Update(ref ESViewClassItem x)
        {
            ClearValuesAndFilter();
            _SetBO(x);
            bool startTrans = false;
            try
            {
                BeginTrans(ref startTrans);

                // The empty field list is passed here, unlike ESTokenRepo.Save, which names the
                // fields it updates.
                if (!Update(false, "", false, "")) return false;                
               
                AdjustPath(x.Id);

                bool b = CommitTrans(ref startTrans);
                if (b)
                {
                    x.AfterSave_();
                }

                return b;
            }
            catch (Exception ex)
            {
                SetErr(59602, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }            
        }

        public bool DeleteItem(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", id);
            // Runs without a transaction opened in this class and reports only success or failure
            // of the base Delete.
            if (!Delete(true,true, true)) return false;            
            return true;
        }

        public ESViewClassItem GetOne(int id)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", id);

            // Two failure cases are kept apart: a query failure copies the table's error, while a
            // missing row sets error 59606; both return null.
            if (!this.MainTable.GetOne("", false))
            {
                SetErr(this.MainTable.ErrInfo);
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                SetErr(59606);
                return null;
            }

            return _GetBO(0);            
        }

        public ESViewClass GetAll()
        {
            try
            {
                ClearValuesAndFilter();
                // Rows are sorted by level and then OrdNum, with brackets added to suit the DBMS.
                // Items therefore reach the list grouped by level and ordered within each level.
                if (!this.MainTable.GetList(false, "", SqlHelper.AddSquareBrackets("level,OrdNum", ',', this.DBMSType2),false))
                {
                    SetErr(this.MainTable.ErrInfo);
                    return null;
                }
                ESViewClass info = new ESViewClass();
                ESViewClassItem item = null;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    item = _GetBO(i);
                    info.Add(item);
                }

                return info;
            }
            catch (Exception ex)
            {
                SetErr(59605, ex.Message);
                return null;
            }
        }

        public bool UpdateSubOrder(int id, string subIds)
        {            
            bool startTrans = false;
            try
            {                
                ClearValuesAndFilter();

                // subIds is a comma list of child ids in their new order; each position becomes
                // OrdNum = index + 1. For example, "7,3,9" gives 7→1, 3→2 and 9→3. A non-numeric
                // entry makes int.Parse throw, and the catch rolls back.
                string[] pars = subIds.Split(',');
                int classId = 0;
                for (int i = 0; i < pars.Length; i++)
                {
                    classId = int.Parse(pars[i]);
                    // Each child is staged in its own table row i, so every listed id is written
                    // in one Update2DB call restricted to ClassId and OrdNum.
                    MainTable.SetFldValue("ClassId", classId, classId, i);
                    MainTable.SetFldValue("OrdNum", i + 1, i, false, null, Enum_FldValueState.normal, true, false, true);
                }
                
                // The transaction starts only after all rows are staged, so a parse failure
                // happens before any database work.
                BeginTrans(ref startTrans);
                if (!MainTable.Update2DB(-1, "ClassId", "OrdNum"))
                {
                    SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                // Adjusts paths starting from the parent id, not from each child.
                AdjustPath(id);

                return CommitTrans(ref startTrans);                
            }
            catch (Exception ex)
            {
                SetErr("Error in ESViewClass.UpdateSubOrder: " + ex.Message, CESEnum_ErrType.Customed, "");
                RollbackTrans(ref startTrans);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }
        
        public bool CheckUnique(int superId, string className)
        {
            // Only SuperId and Name are filled in, which is enough to test the SuperId,ClassName
            // alternate key on row 0.
            ESViewClassItem it = new ESViewClassItem();
            it.SuperId = superId;
            it.Name = className;

            ClearValuesAndFilter();
            _SetBO(it);
            bool b = this.MainTable.CheckUnique(0, false);
            if (!b)
            {
                SetErr(this.MainTable.ErrInfo);
            }
            return b;
        }

        internal int Import(string classFullName)
        {
            // An empty path returns 0, which is also the result when adding any level fails.
            if (string.IsNullOrEmpty(classFullName)) return 0;

            string[] pars = classFullName.Split(',');

            ESViewClassItem temp = new ESViewClassItem();
            // A blank parent has Id 0, so the first name is looked up and created with SuperId 0.
            ESViewClassItem parent = new ESViewClassItem();
            for (int i = 0; i < pars.Length; i++)
            {
                temp = new ESViewClassItem();
                temp.Name = pars[i];
                temp.SuperId = parent.Id;
                // For "A,B,C", A is found or added under 0 with FullName "A". Then B is handled
                // under A's id with FullName "A,B", and so on. The method returns C's id.
                temp = GetOne(temp.Name, temp.SuperId);
                if (temp != null)
                {
                    parent = temp;
                }
                else
                {
                    temp = new ESViewClassItem();
                    temp.Name = pars[i];
                    temp.SuperId = parent.Id;
                    // When the parent came from the database, its stored FullName is extended;
                    // when the parent is the blank root, the name alone is used.
                    if (!string.IsNullOrEmpty(parent.FullName))
                    {
                        temp.FullName = parent.FullName + "," + temp.Name;
                    }
                    else
                    {
                        temp.FullName = temp.Name;
                    }
                    if (!AddItem(ref temp)) return 0;
                    parent = temp;
                }
            }

            return temp.Id;            
        }

        private ESViewClassItem GetOne(string className, int superId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassName", className);
            MainTable.SetFilter("SuperId", superId);
            // The GetOne result is not checked; only an empty result (RecordNum 0) leads to null.
            MainTable.GetOne("",false);
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            return _GetBO();
        }
    }
}
