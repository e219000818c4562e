/*
 * Maps rows of app settings, and of a user's completed work items, between the database and plain
 * objects. Each repository derives from BOSet and declares its table or view and its fields in
 * Init_. _GetBO copies row i of MainTable into an object, and for the app settings _SetBO copies
 * an object back into the fields. DingAppRepository adds filtered single-row lookups, list reads,
 * and a save and a delete that each run in a transaction, while DoneNumRepository and
 * DoneRepository read per-user lists. Donelist wraps a DoneRepository and can load its items in
 * its constructor.
 */
namespace VeltaTra
{
    
    
    /// <summary>
    /// One app configuration row. Id0 holds the key as loaded or assigned by the repository, and Id
    /// is the settable key. Existing treats any nonzero Id as a stored row, which is what makes
    /// Save2DB choose between insert and update.
    /// </summary>
    public class DingApp_
    {
        public bool Existing
        {
            get
            {
                return this.Id != 0;
            }
        }
        
        public int Id0
        {
            get
            {
                return this.m_iId0;
            }
        }
        
        public string Text
        {
            get
            {
                return this.m_sText;
            }
        }
        /// <summary>
        /// Key column; 0 marks an object that has not been inserted yet.
        /// </summary>
        public int Id { get; set; }
        public int AppId { get; set; }
        public string Db { get; set; }
        public string CorpId { get; set; }
        /// <summary>
        /// 钉钉应用号
        /// </summary>
        public long AgentId { get; set; }
        public string DingAppName { get; set; }
        public string Token { get; set; }
        public string EncodingAESKey { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// clientId, SuiteKey
        /// </summary>
        public string AppKey { get; set; }
        public int CustomMenu { get; set; }
        public string Url { get; set; }
        public bool ScanLogin { get; set; }
        private int m_iId0 = 0;
        private string m_sText = ""; //行对象序列化保存的内容
        /// <summary>
        /// Called by the repository after a load or an insert, so that Id0 matches the stored key.
        /// </summary>
        public void SetKeyValue(int id )
        {
            this.m_iId0 = id;
        }
        public void SetText(string s)
        {
            this.m_sText = s;
        }
    }
    
    /// <summary>
    /// Reads and writes ES_DingApp, registered with view name ES_v_DingApp. MainTable is working
    /// state shared across calls, so each lookup, save and delete first clears values and filters.
    /// </summary>
    public class DingAppRepository : BOSet
    {
        protected override void Init_()
        {
            this.MainTable.SetTableName("ES_DingApp", "ES_v_DingApp", "钉钉应用");
            // Id is the key field and is tied to CESEnum_SysId.SysIdDingApp. AgentId is declared
            // esDouble, so _GetBO casts it back to long.
            this.MainTable.AddField("Id", CLDBCommon.ESDataTypes.esInt, "", "编号", 0, true, CESEnum_SysId.SysIdDingApp);
            this.MainTable.AddField("AppId", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("Db", CLDBCommon.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            this.MainTable.AddField("CorpId", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("AgentId", CLDBCommon.ESDataTypes.esDouble, "", "钉钉中的应用号");
            this.MainTable.AddField("DingAppName", CLDBCommon.ESDataTypes.esString, "", "钉钉中的应用名称", 100);
            this.MainTable.AddField("Secret", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("AppKey", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("Token", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("EncodingAESKey", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("Url", CLDBCommon.ESDataTypes.esString, "", "", 100);
            this.MainTable.AddField("CustomMenu", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("ScanLogin", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddAk("AgentId");
            this.MainTable.AddAk("DingAppName");
        }
        
        public DingAppRepository() : 
                base()
        {
            // Fields are declared at construction, before any Connect, so every instance starts
            // with the same schema.
            this.Init_();
        }
        
        public DingAppRepository(CESTypeConnState st) : 
                this()
        {
            // Passes "ESSystem" to Connect, whereas the other repositories here pass only the
            // connection state.
            this.Connect(st, "ESSystem", "");
        }
        
        /// <summary>
        /// Runs the filter that is already set and maps only the first row. Returns null both when
        /// GetOne fails and when no row matches; the callers reset the error state with ClearErr
        /// beforehand.
        /// </summary>
        private DingApp_ _GetOneFilterExists()
        {
            DingApp_ o = null;
            if ((this.MainTable.GetOne() 
                        && (this.MainTable.RecordNum != 0)))
            {
                o = this._GetBO(0);
            }
            return o;
        }


        /// <summary>
        /// Each lookup first clears earlier errors, values and filters, so filters from previous
        /// calls on this shared instance do not combine with the new one.
        /// </summary>
        public DingApp_ GetOneByAppId(int appId)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            // Only the first row matching the AppId comes back. GetAll(int) returns every matching
            // row.
            this.MainTable.SetFilter("AppId", appId, "=", null, false);
            return this._GetOneFilterExists();
        }

        public DingApp_ GetOne(int id)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", id);
            return this._GetOneFilterExists();
        }
        
        /// <summary>
        /// Looks up by DingAppName, one of the two fields registered with AddAk.
        /// </summary>
        public DingApp_ GetOne(string name)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DingAppName", name);
            return this._GetOneFilterExists();
        }
        
        /// <summary>
        /// Writes the object inside one transaction: Id 0 inserts and any other Id updates.
        /// CommitTrans is reached only after a successful write, and EndTrans runs in finally on
        /// every path, including the early false return and exceptions. isNewTrans records what
        /// BeginTrans reported and is passed to CommitTrans and EndTrans.
        /// </summary>
        public bool Save2DB(DingApp_ dingApp)
        {
            bool r = false;
            bool isNewTrans = false;
            try
            {
                this.BeginTrans(ref isNewTrans);
                this.ClearValuesAndFilter();
                this._SetBO(dingApp);
                if ((dingApp.Existing == false))
                {
                    r = this.MainTable.Add2DB(-1, "", true);
                    if (r)
                    {
                        // The key produced by the insert is copied into both Id and Id0, so saving
                        // the same object again takes the update branch.
                        dingApp.Id = this.MainTable.GetFldValue<int>("Id");
                        dingApp.SetKeyValue(this.MainTable.GetFldValue<int>("Id"));
                    }
                }
                else
                {
                    r = this.MainTable.Update2DB(-1, "", "");
                    if (r)
                    {
                        // After an update, Text is refreshed from row 0 so it matches what was
                        // written.
                        dingApp.SetText(this.MainTable.ToString(0, "", ",", false));
                    }
                }
                if ((r == false))
                {
                    return false;
                }
                return this.CommitTrans(ref isNewTrans);
            }
            catch (System.Exception ex)
            {
                // Any exception becomes an error message prefixed with the method name and a false
                // result.
                this.SetErr("Error in DingAppRepository.Save2DB: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(isNewTrans);
            }
        }
        
        /// <summary>
        /// Deletes by Id with the same begin, commit and end pattern as Save2DB. Only Id is read
        /// from the object.
        /// </summary>
        public bool Delete(DingApp_ dingApp)
        {
            bool isNewTrans = false;
            try
            {
                this.BeginTrans(ref isNewTrans);
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("Id", dingApp.Id);
                // Resolves to the inherited Delete(bool, bool, bool) overload on the filtered
                // rows, not to this method.
                if ((this.Delete(true, true, true) == false))
                {
                    return false;
                }
                return this.CommitTrans(ref isNewTrans);
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in DingAppRepository.Delete: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(isNewTrans);
            }
        }
        
        /// <summary>
        /// Copies every property into the row fields. Id0 is passed along with Id, a null AppKey is
        /// stored as an empty string, and ScanLogin is stored as 1 or 0.
        /// </summary>
        private void _SetBO(DingApp_ dingApp)
        {
            this.MainTable.SetFldValue("Id", dingApp.Id, dingApp.Id0, 0);
            this.MainTable.SetFldValue("AppId", dingApp.AppId);
            this.MainTable.SetFldValue("Db", dingApp.Db);
            this.MainTable.SetFldValue("CorpId", dingApp.CorpId);
            // The long AgentId is written into the esDouble column declared in Init_.
            this.MainTable.SetFldValue("AgentId", dingApp.AgentId);
            this.MainTable.SetFldValue("DingAppName", dingApp.DingAppName);
            this.MainTable.SetFldValue("Token", dingApp.Token);
            this.MainTable.SetFldValue("EncodingAESKey", dingApp.EncodingAESKey);
            this.MainTable.SetFldValue("Secret", dingApp.Secret);
            this.MainTable.SetFldValue("AppKey", ((dingApp.AppKey != null) 
                            ? dingApp.AppKey : ""));
            this.MainTable.SetFldValue("CustomMenu", dingApp.CustomMenu);
            this.MainTable.SetFldValue("Url", dingApp.Url);
            this.MainTable.SetFldValue("ScanLogin", ((dingApp.ScanLogin ==true)
                            ? 1 : 0));
        }
        
        /// <summary>
        /// Builds an object from row i. Id is read into both the key and Id, and Text holds
        /// MainTable.ToString for that row.
        /// </summary>
        private DingApp_ _GetBO(int i = 0)
        {
            DingApp_ dingApp = new DingApp_();
            dingApp.SetKeyValue(this.MainTable.GetFldValue<int>("Id", i));
            dingApp.Id = this.MainTable.GetFldValue<int>("Id", i);
            dingApp.AppId = this.MainTable.GetFldValue<int>("AppId", i);
            dingApp.Db = this.MainTable.GetFldValue<string>("Db", i);
            dingApp.CorpId = this.MainTable.GetFldValue<string>("CorpId", i);
            dingApp.AgentId = ((long)(this.MainTable.GetFldValue<double>("AgentId", i)));
            dingApp.DingAppName = this.MainTable.GetFldValue<string>("DingAppName", i);
            dingApp.Token = this.MainTable.GetFldValue<string>("Token", i);
            dingApp.EncodingAESKey = this.MainTable.GetFldValue<string>("EncodingAESKey", i);
            dingApp.Secret = this.MainTable.GetFldValue<string>("Secret", i);
            dingApp.AppKey = this.MainTable.GetFldValue<string>("AppKey", i);
            dingApp.CustomMenu = this.MainTable.GetFldValue<int>("CustomMenu", i);
            dingApp.Url = this.MainTable.GetFldValue<string>("Url", i);
            // Only a stored 1 means true; 0 and any other number read as false.
            dingApp.ScanLogin = ((this.MainTable.GetFldValue<int>("ScanLogin", i) == 1) ? true : false);
            dingApp.SetText(this.MainTable.ToString(i, "", ",", false));
            return dingApp;
        }
        
        /// <summary>
        /// 假没没有错误，list可能为空数组，包含0个元素。
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<DingApp_> GetAll()
        {
            // Reads through the inherited GetList and maps each loaded row. No filter is set here,
            // and a false GetList result gives the same empty list as a read with no rows.
            System.Collections.Generic.List<DingApp_> a = new System.Collections.Generic.List<DingApp_>();
            if ((this.GetList(true, false, "", false, "", "", false, false) 
                        == true))
            {
                for (int i = 0; (i < this.MainTable.RecordNum); i = (i + 1))
                {
                    a.Add(this._GetBO(i));
                }
            }
            return a;
        }
        
        /// <summary>
        /// Returns every app with the given AppId. The list is empty when none match or when the
        /// read returns false.
        /// </summary>
        public System.Collections.Generic.List<DingApp_> GetAll(int appId)
        {
            System.Collections.Generic.List<DingApp_> a = new System.Collections.Generic.List<DingApp_>();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("AppId", appId, "=", null, false);
            if ((this.MainTable.GetList(false, "", "", false, 0, false) == true))
            {
                for (int i = 0; (i < this.MainTable.RecordNum); i = (i + 1))
                {
                    a.Add(this._GetBO(i));
                }
            }
            return a;
        }
        
        protected override void GetBO_()
        {
        }
        
        protected override void SetBO_()
        {
        }
    }
    
    /// <summary>
    /// One row of ES_v_MbDoneNum: ComBy, RtId and TaskId with their names, Num and IconProp, plus
    /// the row text. IconProp is a public field, not a property.
    /// </summary>
    public class DoneNum_
    {
        public int ComBy { get; set; }
        public string RtId { get; set; }
        public string RtName { get; set; }
        public int TaskId { get; set; }
        public string TaskName { get; set; }
        public int Num { get; set; }
        public string IconProp = "";
        private string m_sText = ""; //行对象序列化保存的内容
        public string Text
        {
            get
            {
                return this.m_sText;
            }
        }
        public void SetText(string s)
        {
            this.m_sText = s;
        }
    }
    
    public class DoneNumRepository : BOSet
    {
        protected override void Init_()
        {
            // The view's name is passed as the table name, with no separate view or alias.
            this.MainTable.SetTableName("ES_v_MbDoneNum", "", "");
            this.MainTable.AddField("ComBy", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("RtId", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("RtName", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("TaskId", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("TaskName", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("Num", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("IconProp", CLDBCommon.ESDataTypes.esString);
        }
        
        public DoneNumRepository() : 
                base()
        {
            this.Init_();
        }
        
        public DoneNumRepository(CESTypeConnState st) : 
                this()
        {
            this.Connect(st);
        }

        private DoneNum_ _GetBO(int i = 0)
        {
            // Each loaded row becomes one object, and Text keeps MainTable.ToString for row i.
            DoneNum_ o = new DoneNum_ {
                        ComBy = this.MainTable.GetFldValue<int>("ComBy", i),
                        RtId = this.MainTable.GetFldValue<string>("RtId", i),
                        RtName = this.MainTable.GetFldValue<string>("RtName", i),
                        TaskId = this.MainTable.GetFldValue<int>("TaskId", i),
                        TaskName = this.MainTable.GetFldValue<string>("TaskName", i),
                        Num = this.MainTable.GetFldValue<int>("Num", i)};
            o.SetText(this.MainTable.ToString(i, "", ",", false));
            o.IconProp = this.MainTable.GetFldValue<string>("IconProp", i);
            return o;
        }
        
        private void _SetBO(DoneNum_ x)
        {
            this.MainTable.SetFldValue("ComBy", x.ComBy);
            this.MainTable.SetFldValue("RtId", x.RtId);
            this.MainTable.SetFldValue("RtName", x.RtName);
            this.MainTable.SetFldValue("TaskId", x.TaskId);
            this.MainTable.SetFldValue("TaskName", x.TaskName);
            this.MainTable.SetFldValue("Num", x.Num);
            this.MainTable.SetFldValue("IconProp", x.IconProp);
        }
        
        /// <summary>
        /// Lists one user's rows, filtered on ComBy, ordered by LastComDate from newest first, with
        /// RtName deciding ties.
        /// </summary>
        public System.Collections.Generic.List<DoneNum_> GetAll(int userId)
        {
            System.Collections.Generic.List<DoneNum_> a = new System.Collections.Generic.List<DoneNum_>();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ComBy", userId);
            this.MainTable.GetList(false, "", "LastComDate desc,RtName", false, 0, false);
            for (int i = 0; (i < this.MainTable.RecordNum); i = (i + 1))
            {
                a.Add(this._GetBO(i));
            }
            return a;
        }
        
        protected override void GetBO_()
        {
        }
        
        protected override void SetBO_()
        {
        }
    }
    
    /// <summary>
    /// One completed work item as read from ES_v_Done. Undo, _del and CanWatchWfProc are turned
    /// into booleans by _GetBO.
    /// </summary>
    public class DoneItem
    {
        public string RcId { get; set; }
        public string WiId { get; set; }
        public string PiId { get; set; }
        public int TaskId { get; set; }
        public string WiDesc { get; set; }
        public string RtId { get; set; }
        public string RtName { get; set; }
        public string TaskName { get; set; }
        public int IsFirst { get; set; }
        public bool CanUndo { get; set; }
        public bool CanDel { get; set; }
        public bool CanWatchWfProc { get; set; }
    }


    public class DoneRepository : BOSet
    {
        protected override void Init_()
        {
            // Declares the view's columns. State1, ComDate, IfReadOnly and LstFiller are loaded
            // into MainTable but not copied into DoneItem, and ComDate still sets the order in
            // GetAll.
            this.MainTable.SetTableName("ES_v_Done", "", "");
            this.MainTable.AddField("RcId", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("WiId", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("PiId", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("TaskId", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("WiDesc", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("State1", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("ComDate", CLDBCommon.ESDataTypes.esDatetime);
            this.MainTable.AddField("ComBy", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("RtId", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("RtName", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("TaskName", CLDBCommon.ESDataTypes.esString);
            this.MainTable.AddField("IfReadOnly", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("IsFirst", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("LstFiller", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("Undo", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("_del", CLDBCommon.ESDataTypes.esInt);
            this.MainTable.AddField("CanWatchWfProc", CLDBCommon.ESDataTypes.esInt);
        }
        
        public DoneRepository() : 
                base()
        {
            this.Init_();
        }
        
        public DoneRepository(CESTypeConnState st) : 
                this()
        {
            this.Connect(st);
        }
        
        /// <summary>
        /// CanUndo, CanDel and CanWatchWfProc are true only when their int column holds 1.
        /// </summary>
        private DoneItem _GetBO(int i = 0)
        {
            return new DoneItem {
                        RcId = this.MainTable.GetFldValue<string>("RcId", i),
                        WiId = this.MainTable.GetFldValue<string>("WiId", i),
                        PiId = this.MainTable.GetFldValue<string>("PiId", i),
                        TaskId = this.MainTable.GetFldValue<int>("TaskId", i),
                        WiDesc = this.MainTable.GetFldValue<string>("WiDesc", i),
                        RtId = this.MainTable.GetFldValue<string>("RtId", i),
                        RtName = this.MainTable.GetFldValue<string>("RtName", i),
                        TaskName = this.MainTable.GetFldValue<string>("TaskName", i),
                        IsFirst = this.MainTable.GetFldValue<int>("IsFirst", i),
                        CanUndo = (this.MainTable.GetFldValue<int>("Undo", i) == 1),
                        CanDel = (this.MainTable.GetFldValue<int>("_del", i) == 1),
                        CanWatchWfProc = (this.MainTable.GetFldValue<int>("CanWatchWfProc", i) == 1)};
        }
        
        /// <summary>
        /// Returns null on failure, with MainTable's error copied onto this object, and a list that
        /// may be empty on success; Donelist relies on the null to detect failure. Rows are
        /// filtered on both TaskId and ComBy, newest ComDate first.
        /// </summary>
        public System.Collections.Generic.List<DoneItem> GetAll(int taskId, int userId)
        {
            this.ErrInfo.Reset();
            System.Collections.Generic.List<DoneItem> a = new System.Collections.Generic.List<DoneItem>();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskId", taskId);
            this.MainTable.SetFilter("ComBy", userId);
            if ((this.MainTable.GetList(false, "", "ComDate desc", false, 0, false) == false))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            a = new System.Collections.Generic.List<DoneItem>();
            for (int i = 0; (i < this.MainTable.RecordNum); i = (i + 1))
            {
                a.Add(this._GetBO(i));
            }
            return a;
        }
        
        protected override void GetBO_()
        {
        }
        
        protected override void SetBO_()
        {
        }
    }
    
    /// <summary>
    /// Holds the completed items for one task and one user. The one-argument constructor only
    /// connects and leaves Items empty; the three-argument constructor also loads the list.
    /// </summary>
    public class Donelist : ESBaseObj
    {
        private System.Collections.Generic.List<DoneItem> m_lItems = new System.Collections.Generic.List<DoneItem>();
        private DoneRepository m_oRepo = new DoneRepository();
        public override CLDBCommon.DBMSTypes DBMSType2 { get; set; }
        public string RtId { get; set; }
        public int TaskId { get; set; }
        public string Title { get; set; }
        public Donelist(CESTypeConnState st)
        {
            // Only the repository is connected. On failure this object's error info is filled from
            // the repository's.
            this.m_oRepo.Connect(st);
        }
        public Donelist(CESTypeConnState st, int taskId, int userId) : 
                this(st)
        {
            this.ErrInfo.Reset();
            System.Collections.Generic.List<DoneItem> o = this.m_oRepo.GetAll(taskId, userId);
            // On failure Items stays the empty list created at field initialization, so it never
            // becomes null.
            if ((o == null))
            {
                this.SetErr(this.m_oRepo.ErrInfo);
                return;
            }
            this.m_lItems = o;
        }
        public System.Collections.Generic.List<DoneItem> Items
        {
            get
            {
                return this.m_lItems;
            }
        }
    }
}
