/*
 * Repositories built on BOSet for outer links and their role-based access lists. ESOuterLinkRepo
 * maps rows of ES_OuterLink to ESOuterLink objects, and ESOuterLinkAclRepo maps rows of
 * ES_OuterLinkAcl to CESType_OuterLinkAci entries. Each write to a link opens a transaction and
 * writes the main row. It then creates an ACL repo that reuses the same connection and joins that
 * transaction, so the link row and its ACL rows commit together. Reads filter the main table and
 * fetch each link's ACL through a separate ACL repo connected by state. Exceptions are caught,
 * recorded with SetErr and surfaced as null or false.
 */
using CLDBCommon;
using System;

namespace ESCore
{
     public  class ESOuterLinkRepo:BOSet
    {
        /// <summary>
        /// Runs Init_ at construction so the field layout is registered before Connect or any
        /// query.
        /// </summary>
        public ESOuterLinkRepo()
        {
            this.Init_();
        }
        public void Connect(CESTypeConnState st, String otherDB = "", String localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
        }
        /// <summary>
        /// The first eleven fields share one display-name entry. LinkId is the only one given the
        /// sixth argument true, and _SetBO writes it with an original value. ClassName, FullName
        /// and Path are registered with the final flag set; _GetBO reads them but _SetBO never
        /// writes them.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_OuterLink", "ES_v_OuterLink");
            this.AddFldInMain("LinkId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInMain("ClassId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("LinkName", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInMain("LinkDesc", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            this.AddFldInMain("Url", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            this.AddFldInMain("CreUId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("creUName", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInMain("CreTime", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("IfShow", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("IfOpen", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("Paras", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            this.AddFldInMain("ClassName", ESDataTypes.eVarchar, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("FullName", ESDataTypes.eVarchar, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("Path", ESDataTypes.eVarchar, "", "", 0, false, CESEnum_SysId.none, true);
            // Registers LinkName through AddAk; GetOne(string) also looks links up by this field.
            MainTable.AddAk("LinkName", 0);
        }
        protected override void GetBO_()
        {
        }
        protected override void SetBO_()
        {
        }
        /// <summary>
        /// Builds an ESOuterLink from row index of the loaded main table. The int flags IfShow and
        /// IfOpen become bools through != 0, and Id_0 keeps the loaded id, which _SetBO passes as
        /// the original LinkId.
        /// </summary>
        private ESOuterLink _GetBO(int index = 0)
        {
            ESOuterLink x = new ESOuterLink();
            x.Id = MainTable.GetFldValue<int>("LinkId", index);
            x.ExistsInDB = true;
            x.Id_0 = x.Id;
            x.Name = MainTable.GetFldValue<string>("LinkName", index);
            x.Desc= MainTable.GetFldValue<string>("LinkDesc", index);
            x.Url= MainTable.GetFldValue<string>("Url", index);
            x.IfShow = MainTable.GetFldValue<int>("IfShow", index)!=0;
            x.IfOpen = MainTable.GetFldValue<int>("IfOpen", index)!=0;
            x.Paras = MainTable.GetFldValue<string>("Paras", index);
            x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            x.ClassName = MainTable.GetFldValue<string>("ClassName", index);
            x.ClassFullName = MainTable.GetFldValue<string>("FullName", index);
            x.Path = MainTable.GetFldValue<string>("Path", index);
            x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = MainTable.GetFldValue<string>("creUName", index);
            x.CreTime= MainTable.GetFldValue<DateTime>("CreTime", index);
            // Costs one extra ACL query per row. If that query fails, GetAcl records the error on
            // this repo and Acl becomes null.
            x.Acl=this.GetAcl(x.Id);
            return x;

        }
        /// <summary>
        /// Copies an object into row index, storing IfShow and IfOpen as 1 or 0.
        /// </summary>
        private void _SetBO(ESOuterLink x, Int32 index = 0)
        {
            MainTable.SetFldValue("LinkId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("LinkName", x.Name, index);
            MainTable.SetFldValue("LinkDesc", x.Desc, index);
            MainTable.SetFldValue("Url", x.Url, index);
            MainTable.SetFldValue("IfShow", x.IfShow?1:0, index);
            MainTable.SetFldValue("IfOpen", x.IfOpen ? 1 : 0, index);
            MainTable.SetFldValue("Paras", x.Paras, index);
            MainTable.SetFldValue("ClassId", x.ClassId, index);
            MainTable.SetFldValue("CreUId", x.CreUid, index);
            MainTable.SetFldValue("creUName", x.CreUName, index);
            // A CreTime left at DateTime.MinValue counts as unset, so a link built without a time
            // is stored with the current time through SetFldValueCurrentTime.
            if(x.CreTime== System.DateTime.MinValue)
                MainTable.SetFldValueCurrentTime("CreTime", index);
            else
                MainTable.SetFldValue("CreTime", x.CreTime, index);
        }
        /// <summary>
        /// Loads every link with filters and values cleared. bTran is set by BeginTrans and handed
        /// to EndTrans in finally, so the transaction is ended on every exit path. Returns null on
        /// a failed GetList or an exception; an empty table gives an empty collection.
        /// </summary>
        public ESOuterLinks GetAll()
        {
            Boolean bTran = false;
            try
            {
                this.ClearFilter();
                this.ClearValues();
                BeginTrans(ref bTran);
                if (GetList(true) == false)
                {
                    return null;
                }

                ESOuterLinks xs = new ESOuterLinks();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    xs.Add(_GetBO(i));
                }
                return xs;
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
        /// <summary>
        /// On a false read, ThrowError is called with ErrInfo, and the catch records any exception
        /// and returns null. Row 0 is mapped, since the key filter selects one link.
        /// </summary>
        public ESOuterLink GetOne(int linkId)
        {
            try
            {
                this.ClearFilter();
                this.ClearValues();
                this.MainTable.SetFilter("LinkId", linkId, "=");
                if (GetOne(false, "", "", true) == false)
                {
                    ThrowError(ErrInfo);
                }
                return _GetBO();
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }
        /// <summary>
        /// Same lookup, keyed on LinkName. Neither GetOne overload opens a transaction.
        /// </summary>
        public ESOuterLink GetOne(string linkName)
        {
            try
            {
                this.ClearFilter();
                this.ClearValues();
                this.MainTable.SetFilter("LinkName", linkName, "=");
                if (GetOne(false, "", "", true) == false)
                {
                    ThrowError(ErrInfo);
                }
                return _GetBO();
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }
        /// <summary>
        /// Order matters. The new id comes from DBHelper.GetSysId inside the transaction and is
        /// written into the object before the main row is added. Every ACL entry is then stamped
        /// with that id before the ACL repo saves, and the commit happens only if both writes
        /// succeed.
        /// </summary>
        public Boolean Add(ESOuterLink outerlink)
        {
            Boolean bTran = false;
            try
            {
                this.ClearValues();
                this.ClearFilter();
                BeginTrans(ref bTran);

                // Overwrites any id already on outerlink, so the caller's object carries the
                // generated id afterwards.
                outerlink.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdLinkId);
                 _SetBO(outerlink);
                if (Add(true) == false)
                {
                    ThrowError(ErrInfo);
                }

                ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
                // Sharing m_oDba and joining this transaction makes the ACL save roll back or
                // commit together with the main row.
                repo.Connect(this.m_oDba);
                repo.JoinTrans(this);
                

                // ESOuterLinkAclRepo.Save deletes rows by the first entry's LinkId, so every entry
                // must carry the new id before saving.
                for (int i = 0; i < outerlink.Acl.Count; i++)
                {
                    outerlink.Acl[i].LinkId = outerlink.Id;
                }
                if (repo.Save((outerlink.Acl)) == false)
                {
                    ThrowError(repo.ErrInfo);
                }

                return CommitTrans(ref bTran);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
        /// <summary>
        /// Unlike Add, Update does not restamp the ACL entries, so each entry must already hold
        /// this link's id for Save to replace the right rows.
        /// </summary>
        public Boolean Update(ESOuterLink outerlink)
        {
            Boolean bTran = false;
            try
            {
                this.ClearFilter();
                this.ClearValues();
                this.BeginTrans(ref bTran);
                _SetBO(outerlink);
                if (Update(true) == false)
                {
                    ThrowError(ErrInfo);
                }
                ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
                repo.Connect(this.m_oDba);
                repo.JoinTrans(this);
               
                // An empty ACL list makes Save return true without deleting anything, so an update
                // with no entries keeps the link's existing ACL rows.
                if (repo.Save((outerlink.Acl)) == false)
                {
                    ThrowError(repo.ErrInfo);
                }
                return CommitTrans(ref bTran);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
        /// <summary>
        /// Removes the main row by LinkId and then every ACL row of that link in one transaction. A
        /// failure in either step reaches the catch and returns false.
        /// </summary>
        public Boolean Delete(Int32 id)
        {
            Boolean bTran = false;
            try
            {
                this.ClearValues();
                this.ClearFilter();
                this.BeginTrans(ref bTran);
                this.MainTable.SetFilter("LinkId", id);
                if (MainTable.Delete(true) == false)
                {
                    ThrowError(this.MainTable.ErrInfo);
                }
                ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
                repo.Connect(this.m_oDba);
                repo.JoinTrans(this);
                
                if (repo.Delete(id) == false)
                {
                    ThrowError(repo.ErrInfo);
                }
                return CommitTrans(ref bTran);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
        /// <summary>
        /// Saves through its own connection built from this.st, outside any transaction this repo
        /// holds. A failure copies the ACL repo's ErrInfo onto this repo.
        /// </summary>
        public Boolean SetAcl(ESOuterLinkAcl acl)
        {
            ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
            repo.Connect(this.st);
            if (repo.Save(acl) == false)
            {
                this.SetErr(repo.ErrInfo);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns what the ACL repo's GetAll returns for the link id, or null with the error
        /// recorded here if an exception escapes.
        /// </summary>
        public ESOuterLinkAcl GetAcl(Int32 id)
        {
           
            try
            {
                ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
                repo.Connect(this.st);
                return repo.GetAll(id);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }
    }

    /// <summary>
    /// One access entry that pairs a link with a role and adds a department scope. LinkId_0 and
    /// RoleId_0 keep the values as loaded, and _SetBO passes them as the original key values.
    /// </summary>
    public class CESType_OuterLinkAci : BOItem
    {
        public Int32 LinkId { get; set; }

        internal Int32 LinkId_0 { get; set; }

        public Int32 RoleId { get; set; }

        internal Int32 RoleId_0 { get; set; }

        public String RoleName { get; set; }

        /// <summary>
        /// True when the stored DeptScope is 0; _SetBO writes false back as 1.
        /// </summary>
        public bool AllDept { get; set; }

        public String DeptIds { get; set; }
        /// <summary>
        /// Filled only while reading, from the names of the departments in DeptIds; it is never
        /// written back.
        /// </summary>
        public String DeptNames { get; set; }

        internal override void AfterSave_()
        {

        }
    }
    public class ESOuterLinkAcl : BOList<CESType_OuterLinkAci>
    {
        public ESOuterLinkAcl()
        {

        }
    }
    public class ESOuterLinkAclRepo : BOSet
    {
        public ESOuterLinkAclRepo()
        {
            this.Init_();
        }
        public void Connect(CESTypeConnState st, String otherDB = "", String localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
        }
        protected override void Init_()
        {
            // LinkId and RoleId both take the sixth argument true, and _SetBO writes both with
            // original values. RoleName carries the final flag and is only read.
            this.SetMainTable("ES_OuterLinkAcl", "ES_v_OuterLinkAcl");
            this.AddFldInMain("LinkId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInMain("RoleId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInMain("DeptScope", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("DeptIds", ESDataTypes.eVarchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);

            this.AddFldInMain("RoleName", ESDataTypes.eVarchar, "", "", 0, false, CESEnum_SysId.none, true);
        }
        protected override void GetBO_()
        {
        }
        /// <summary>
        /// DeptScope 0 means AllDept. When DeptIds is non-empty, a new ESDeptRepo is connected for
        /// this entry, and each department name it returns is appended to DeptNames through
        /// Pubfunc.f_appItemToList with a comma separator, in the order GetList returns them.
        /// </summary>
        private CESType_OuterLinkAci _GetBO(Int32 index)
        {
            CESType_OuterLinkAci x = new CESType_OuterLinkAci();
            x.ExistsInDB = true;
            x.LinkId = MainTable.GetFldValue<Int32>("LinkId", index);
            x.LinkId_0 = x.LinkId;
            x.RoleId = MainTable.GetFldValue<Int32>("RoleId", index);
            x.RoleId_0 = x.RoleId;
            x.RoleName = MainTable.GetFldValue<string>("RoleName", index);
            x.DeptIds= MainTable.GetFldValue<string>("DeptIds", index);
            x.AllDept= MainTable.GetFldValue<Int32>("DeptScope", index)==0;
            if(!string.IsNullOrEmpty(x.DeptIds))
            {
                ESDeptRepo deptRepo=new ESDeptRepo();
                deptRepo.Connect(st);
                var depts = deptRepo.GetList(x.DeptIds);
                string dsnames = "";
                foreach(var dept in depts)
                {
                    Pubfunc.f_appItemToList(dept.Name, ref dsnames, ",", false);
                }
                x.DeptNames = dsnames;
            }
            return x;
        }
        protected override void SetBO_()
        {
        }
        /// <summary>
        /// Writes one entry into row index, turning AllDept into DeptScope 0 or 1.
        /// </summary>
        private void _SetBO(CESType_OuterLinkAci aci, Int32 index)
        {
            MainTable.SetFldValue("LinkId", aci.LinkId, aci.LinkId_0, index);
            MainTable.SetFldValue("RoleId", aci.RoleId, aci.RoleId_0, index);
            MainTable.SetFldValue("DeptScope", aci.AllDept?0:1, index);
            MainTable.SetFldValue("DeptIds", aci.DeptIds, index);

        }
        /// <summary>
        /// Replaces the whole ACL of one link. Inside a transaction, it deletes every row whose
        /// LinkId matches the first entry, then writes all entries as rows 0 to n-1 and adds them
        /// in a single Add. An empty list returns true before anything is touched.
        /// </summary>
        public Boolean Save(ESOuterLinkAcl acl)
        {
            Boolean bTran = false;
            try
            {
                if (acl.Count == 0)
                {
                    return true;
                }
                this.ClearValues();
                this.ClearFilter();
                this.BeginTrans(ref bTran);
                this.MainTable.SetFilter("LinkId", acl[0].LinkId);
                if (this.MainTable.Delete(true) == false)
                {
                    ThrowError(this.MainTable.ErrInfo);
                }

                this.ClearFilter();
                this.ClearValues();

                for (int i = 0; i < acl.Count; i++)
                {
                    _SetBO(acl[i], i);
                }
                // A failed Add returns false at once; finally still calls EndTrans with bTran.
                if (Add(true) == false)
                {
                    return false;
                }
                return CommitTrans(ref bTran);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
        /// <summary>
        /// Loads every ACL row for a link id; a link with no rows gives an empty list, and an error
        /// gives null with SetErr on this repo.
        /// </summary>
        public ESOuterLinkAcl GetAll(Int32 id)
        {
            try
            {
                this.ClearFilter();
                this.ClearValues();
                this.MainTable.SetFilter("LinkId", id);
                if (this.MainTable.GetList(false) == false)
                {
                    ThrowError(this.MainTable.ErrInfo);
                }
                ESOuterLinkAcl list = new ESOuterLinkAcl();
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    list.Add(this._GetBO(i));
                }
                return list;
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }
        /// <summary>
        /// Deletes every ACL row for the link through its own BeginTrans and EndTrans pair, which
        /// also runs when this repo has joined ESOuterLinkRepo's transaction through JoinTrans.
        /// </summary>
        public Boolean Delete(Int32 linkId)
        {
            Boolean bTran = false;
            try
            {
                this.ClearFilter();
                this.ClearValues();
                this.BeginTrans(ref bTran);
                this.MainTable.SetFilter("LinkId", linkId);
                if (this.MainTable.Delete(true) == false)
                {
                    ThrowError(this.MainTable.ErrInfo);
                }
                return CommitTrans(ref bTran);
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(bTran);
            }
        }
    }

}
