/*
 * Stores document records for a document-management system and moves their physical files. Rows
 * live in ES_DMDOC, which is read through the view ES_v_DMDOC, with subtables for history
 * (ES_DMDOC_HISTORY), links and dependencies (ES_DMDOC_LINK) and form links (ES_DMDOC_RC); file
 * bytes go through an NFS wrapper under repository-relative paths. Write methods open a
 * transaction, change the rows and commit, and only afterwards delete superseded files and write
 * operation logs, so neither of those is undone by a rollback. Read methods build filtered SQL,
 * map rows with Rs2List and can merge in the current user's local-copy info. Connect or JoinTrans
 * must run first, because the helpers take their connection state from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ESNfsWrapper;
using CLDBCommon;

namespace DataModel
{
    /// <summary>
    /// Keeps three helpers: a local-copy store, the user's column sort settings and the NFS file
    /// channel. Every public method clears the error state, reports failure by returning false or
    /// null, and leaves the reason in the error info.
    /// </summary>
    public class ESDmDocRepo : ESDmBaseRepo
    {
        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="st"></param>
        public void Connect(CESTypeConnState st)
        {
            // The base connection runs first so that st exists; the sub-repository, the local
            // store and the NFS wrapper are then connected from it.
            base.Connect(st);

            //子表连接
            m_oESDmColSettingRepo.Connect(st);

            //养成在仓库连接后自动初始化本地文件数据的习惯
            m_oESDmDocLocal.Connect2Local();

            //子类需操作服务器端
            m_oNfsWrapper.Connect(st);
        }

        /// <summary>
        /// 添加到事务
        /// </summary>
        /// <param name="x"></param>
        internal void JoinTrans(BaseDBOperator x)
        {
            // After joining the caller's transaction, the helpers are reconnected with base.st, so
            // their database work runs on the joined connection state rather than on an earlier
            // one.
            base.JoinTrans(x);

            //子表再次连接（事务只能传主对象）
            m_oESDmColSettingRepo.Connect(base.st);

            //养成在仓库连接后自动初始化本地文件数据的习惯
            m_oESDmDocLocal.Connect2Local();

            //子类需操作服务器端
            m_oNfsWrapper.Connect(base.st);
        }

        /// <summary>
        /// Per-user record of where each document was downloaded, with its CRC and checkout code.
        /// DownLoad, UpdateDmDoc and CanCheckIn write or read it.
        /// </summary>
        private ESDmDocLocal m_oESDmDocLocal = new ESDmDocLocal();
        /// <summary>
        /// Source of the user's column sort settings, which GetOrderBy turns into the default ORDER
        /// BY.
        /// </summary>
        private ESDmColSettingRepo m_oESDmColSettingRepo = new ESDmColSettingRepo();
        /// <summary>
        /// Carries every file upload, download, copy and delete, addressed by repository id plus a
        /// relative path.
        /// </summary>
        private NfsWrapper m_oNfsWrapper = new NfsWrapper();

        /// <summary>
        /// The table layout is defined here, but Connect must still be called before any database
        /// or file method is used.
        /// </summary>
        public ESDmDocRepo()
        {
            Init_();
        }

        /// <summary>
        /// Defines the layout first, because Connect relies on the table definitions already being
        /// in place.
        /// </summary>
        public ESDmDocRepo(CESTypeConnState st)
        {
            Init_();

            Connect(st);
        }

        /// <summary>
        /// 表结构定义
        /// </summary>
        protected override void Init_()
        {
            //主表
            SetMainTable("ES_DMDOC", "ES_v_DMDOC");

            // DOC_ID is the only column flagged true in this argument position, making it the key
            // for filtered updates and deletes on the main table.
            AddFldInMain("DOC_ID", ESDataTypes.ES_LONG, "", "", 0, true);
            AddFldInMain("REVISION", ESDataTypes.ES_LONG, "", "", 0,false);
            AddFldInMain("REPOSITORY_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("FOLDER_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("DOC_NAME", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInMain("FILENAME_USER", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInMain("PHYURL", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInMain("VERSION", ESDataTypes.ES_STRING, "", "", 20, false);
            AddFldInMain("CAXDOCTYPE", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("OPERATOR_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("OPERATOR_NAME", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInMain("OPERATE_TIME", ESDataTypes.ES_DATETIME, "", "", 0, false);
            AddFldInMain("SIZE_G", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("SIZE_M", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("SIZE_B", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("CRC", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInMain("STATE", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("EXT", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInMain("CHECKOUT_BY_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("CHECKOUT_BY_NAME", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInMain("CHECKOUT_TIME", ESDataTypes.ES_DATETIME, "", "", 0, false);
            AddFldInMain("CREATOR_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInMain("CREATOR_NAME", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInMain("CREATE_TIME", ESDataTypes.ES_DATETIME, "", "", 0, false);
            AddFldInMain("CHECKOUT_COMPUTER_NAME", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInMain("CHECKOUT_COMPUTER_IP", ESDataTypes.ES_STRING, "", "", 1000, false);
            AddFldInMain("CHECKOUT_KK", ESDataTypes.ES_STRING, "", "", 50, false);
            // PATH_ID through PORT are declared with the extra trailing arguments. _GetBO and
            // Rs2List read them, but _SetBO never writes them, so they behave as read-only view
            // columns.
            AddFldInMain("PATH_ID", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("PATH_NAME", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("FOLDER_NAME", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("REPOSITORY_NAME", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("FILE_ID", ESDataTypes.ES_LONG, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("REPOSITORY_PHYPATH", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("SERVER", ESDataTypes.ES_STRING, "", "", 0, false, default(CESEnum_SysId), true);
            AddFldInMain("PORT", ESDataTypes.ES_LONG, "", "", 0, false, default(CESEnum_SysId), true);
            // PHYURL and the FOLDER_ID plus FILENAME_USER pair are registered as alternate keys.
            // CheckFileUserNameIsUnique checks the same folder and file-name pair before a write.
            MainTable.AddAk("PHYURL");
            MainTable.AddAk("FOLDER_ID,FILENAME_USER");

            //历史版本子表
            AddSubTable("ES_DMDOC_HISTORY");
            // FILE_ID is the history row key and gets a fresh system id for each row in
            // _SetBO_His. The DOC_ID,REVISION alternate key allows only one history row per
            // revision.
            AddFldInSub("ES_DMDOC_HISTORY", "FILE_ID", ESDataTypes.ES_LONG, "", "", 0, true);
            AddFldInSub("ES_DMDOC_HISTORY", "DOC_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "REVISION", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "REPOSITORY_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "FOLDER_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "DOC_NAME", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInSub("ES_DMDOC_HISTORY", "FILENAME_USER", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInSub("ES_DMDOC_HISTORY", "PHYURL", ESDataTypes.ES_STRING, "", "", 500, false);
            AddFldInSub("ES_DMDOC_HISTORY", "VERSION", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInSub("ES_DMDOC_HISTORY", "CAXDOCTYPE", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "COMMITBY_ID", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "COMMITBY_NAME", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInSub("ES_DMDOC_HISTORY", "COMMIT_TIME", ESDataTypes.ES_DATETIME, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "SIZE_G", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "SIZE_M", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "SIZE_B", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "CRC", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInSub("ES_DMDOC_HISTORY", "PATH_NAME", ESDataTypes.ES_STRING, "", "", 1000, false);
            AddFldInSub("ES_DMDOC_HISTORY", "REPOSITORY_NAME", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInSub("ES_DMDOC_HISTORY", "REPOSITORY_PHYPATH", ESDataTypes.ES_STRING, "", "", 256, false);
            AddFldInSub("ES_DMDOC_HISTORY", "SERVER", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInSub("ES_DMDOC_HISTORY", "PORT", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_HISTORY", "WinUser", ESDataTypes.ES_STRING, "", "", 50, false);
            AddFldInSub("ES_DMDOC_HISTORY", "WinUserPwd", ESDataTypes.ES_STRING, "", "", 50, false);
            AddAk("ES_DMDOC_HISTORY", "DOC_ID,REVISION");

            //文档关联
            AddSubTable("ES_DMDOC_LINK");
            // Both ends of a link form the key. DEPENDON distinguishes the two uses: 1 is a
            // dependency and 0 a plain link, as the GetAll filters show.
            AddFldInSub("ES_DMDOC_LINK", "DOC_ID", ESDataTypes.ES_LONG, "", "", 0, true);
            AddFldInSub("ES_DMDOC_LINK", "LINKTO_DOC_ID", ESDataTypes.ES_LONG, "", "", 0, true);
            AddFldInSub("ES_DMDOC_LINK", "DEPENDON", ESDataTypes.ES_LONG, "", "", 0, false);

            //表单关联
            AddSubTable("ES_DMDOC_RC");
            // Links a form record (RC_ID) to a document. REVISION is 0 unless SaveCaxFormLink ties
            // the link to a specific revision.
            AddFldInSub("ES_DMDOC_RC", "RC_ID", ESDataTypes.ES_STRING, "", "", 20, true);
            AddFldInSub("ES_DMDOC_RC", "DOC_ID", ESDataTypes.ES_LONG, "", "", 0, true);
            AddFldInSub("ES_DMDOC_RC", "CAXFORM", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_RC", "REVISION", ESDataTypes.ES_LONG, "", "", 0, false);
            AddFldInSub("ES_DMDOC_RC", "RT_ID", ESDataTypes.ES_STRING, "", "", 20, false);
        }

        /// <summary>
        /// Left empty: this repository maps rows with its own _GetBO and _SetBO helpers, which take
        /// explicit row indexes.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Copies the stored columns of x into main-table row index. DOC_ID receives both the
        /// current id and DocId_0, the id the object was loaded with, and the SIZE_B column takes
        /// SizeKB.
        /// </summary>
        private void _SetBO(ESDmDoc x, int index = 0)
        {
            MainTable.SetFldValue("DOC_ID", x.DocId, x.DocId_0, index);
            MainTable.SetFldValue("REVISION", x.Revision, index);
            MainTable.SetFldValue("REPOSITORY_ID", x.RepositoryId, index);
            MainTable.SetFldValue("FOLDER_ID", x.FolderId, index);
            MainTable.SetFldValue("DOC_NAME", x.DocName, index);
            MainTable.SetFldValue("FILENAME_USER", x.FilenameUser, index);
            MainTable.SetFldValue("PHYURL", x.RelativePhyPath, index);
            MainTable.SetFldValue("VERSION", x.Version, index);
            MainTable.SetFldValue("CAXDOCTYPE", x.CaxDocType, index);
            MainTable.SetFldValue("OPERATOR_ID", x.OperatorId, index);
            MainTable.SetFldValue("OPERATOR_NAME", x.OperatorName, index);
            MainTable.SetFldValue("OPERATE_TIME", x.OperateTime, index);
            MainTable.SetFldValue("SIZE_G", x.SizeG, index);
            MainTable.SetFldValue("SIZE_M", x.SizeM, index);
            MainTable.SetFldValue("SIZE_B", x.SizeKB, index);
            MainTable.SetFldValue("CRC", x.CRC, index);
            MainTable.SetFldValue("STATE", x.State, index);
            MainTable.SetFldValue("EXT", x.Ext, index);
            MainTable.SetFldValue("CHECKOUT_BY_ID", x.CheckoutById, index);
            MainTable.SetFldValue("CHECKOUT_BY_NAME", x.CheckoutByName, index);
            MainTable.SetFldValue("CHECKOUT_TIME", x.CheckoutTime, index);
            MainTable.SetFldValue("CREATOR_ID", x.CreatorId, index);
            MainTable.SetFldValue("CREATOR_NAME", x.CreatorName, index);
            MainTable.SetFldValue("CREATE_TIME", x.CreateTime, index);
            MainTable.SetFldValue("CHECKOUT_COMPUTER_NAME", x.CheckOutComputerName, index);
            MainTable.SetFldValue("CHECKOUT_COMPUTER_IP", x.CheckOutComputerIp, index);
            MainTable.SetFldValue("CHECKOUT_KK", x.CheckOut_kk, index);
        }

        /// <summary>
        /// Builds one history row from the document's current state. PHYURL is historyPath, not the
        /// live RelativePhyPath, and the committer and commit time come from the login and the
        /// current time, not from x.
        /// </summary>
        private void _SetBO_His(ESDmDoc x, string historyPath, int index = 0)
        {
            BOTable curTable = SubTable("ES_DMDOC_HISTORY");
            // Each call consumes a new id from the ES_SYSID_TRUNCXYBH sequence, even if the row is
            // never saved.
            curTable.SetFldValue("FILE_ID", DBHelper.GetSysId(dba, CESEnum_SysId.ES_SYSID_TRUNCXYBH, 1), index);
            curTable.SetFldValue("DOC_ID", x.DocId, index);
            curTable.SetFldValue("REVISION", x.Revision, index);
            curTable.SetFldValue("REPOSITORY_ID", x.RepositoryId, index);
            curTable.SetFldValue("FOLDER_ID", x.FolderId, index);
            curTable.SetFldValue("DOC_NAME", x.DocName, index);
            curTable.SetFldValue("FILENAME_USER", x.FilenameUser, index);
            curTable.SetFldValue("PHYURL", historyPath, index);
            curTable.SetFldValue("VERSION", x.Version, index);
            curTable.SetFldValue("CAXDOCTYPE", x.CaxDocType, index);
            curTable.SetFldValue("COMMITBY_ID", Convert.ToInt32(st.loginInfo.userId), index);
            curTable.SetFldValue("COMMITBY_NAME", st.loginInfo.userName, index);
            curTable.SetFldValueCurrentTime("COMMIT_TIME", index);
            curTable.SetFldValue("SIZE_G", x.SizeG, index);
            curTable.SetFldValue("SIZE_M", x.SizeM, index);
            curTable.SetFldValue("SIZE_B", x.SizeKB, index);
            curTable.SetFldValue("CRC", x.CRC, index);
            curTable.SetFldValue("PATH_NAME", x.PathName, index);
            curTable.SetFldValue("REPOSITORY_NAME", x.RepositoryName, index);
            curTable.SetFldValue("REPOSITORY_PHYPATH", x.RepositoryPhypath, index);
            curTable.SetFldValue("SERVER", x.Server, index);
            curTable.SetFldValue("PORT", x.Port, index);
        }

        /// <summary>
        /// Fills one ES_DMDOC_LINK row at index. Callers fill indexes 0..n-1 and then save all of
        /// them with a single Add2DB.
        /// </summary>
        private void _SetBO_Link(int docId, int linkToDocId, int dependon, int index = 0)
        {
            BOTable curTable = SubTable("ES_DMDOC_LINK");
            curTable.SetFldValue("DOC_ID", docId, index);
            curTable.SetFldValue("LINKTO_DOC_ID", linkToDocId, index);
            curTable.SetFldValue("DEPENDON", dependon, index);
        }

        /// <summary>
        /// Marks the object as already stored and copies DocId into DocId_0, so a later _SetBO
        /// passes the loaded id as the original key.
        /// </summary>
        private ESDmDoc _GetBO(int index = 0)
        {
            ESDmDoc x = new ESDmDoc();
            x.ExistsInDB = true;
            x.DocId = MainTable.GetFldValue<int>("DOC_ID", index);
            x.DocId_0 = x.DocId;
            x.Revision = MainTable.GetFldValue<int>("REVISION", index);
            x.RepositoryId = MainTable.GetFldValue<int>("REPOSITORY_ID", index);
            x.FolderId = MainTable.GetFldValue<int>("FOLDER_ID", index);
            x.DocName = MainTable.GetFldValue<string>("DOC_NAME", index);
            x.FilenameUser = MainTable.GetFldValue<string>("FILENAME_USER", index);
            x.RelativePhyPath = MainTable.GetFldValue<string>("PHYURL", index);
            x.Version = MainTable.GetFldValue<string>("VERSION", index);
            x.CaxDocType = MainTable.GetFldValue<int>("CAXDOCTYPE", index);
            x.OperatorId = MainTable.GetFldValue<int>("OPERATOR_ID", index);
            x.OperatorName = MainTable.GetFldValue<string>("OPERATOR_NAME", index);
            x.OperateTime = MainTable.GetFldValue<DateTime>("OPERATE_TIME", index);
            x.SizeG = MainTable.GetFldValue<int>("SIZE_G", index);
            x.SizeM = MainTable.GetFldValue<int>("SIZE_M", index);
            x.SizeKB = MainTable.GetFldValue<int>("SIZE_B", index);
            x.CRC = MainTable.GetFldValue<string>("CRC", index);
            x.State = MainTable.GetFldValue<int>("STATE", index);
            x.Ext = MainTable.GetFldValue<string>("EXT", index);
            x.CheckoutById = MainTable.GetFldValue<int>("CHECKOUT_BY_ID", index);
            x.CheckoutByName = MainTable.GetFldValue<string>("CHECKOUT_BY_NAME", index);
            x.CheckoutTime = MainTable.GetFldValue<DateTime>("CHECKOUT_TIME", index);
            x.CreatorId = MainTable.GetFldValue<int>("CREATOR_ID", index);
            x.CreatorName = MainTable.GetFldValue<string>("CREATOR_NAME", index);
            x.CreateTime = MainTable.GetFldValue<DateTime>("CREATE_TIME", index);
            x.PathId = MainTable.GetFldValue<string>("PATH_ID", index);
            x.PathName = MainTable.GetFldValue<string>("PATH_NAME", index);
            x.FolderName = MainTable.GetFldValue<string>("FOLDER_NAME", index);
            x.RepositoryName = MainTable.GetFldValue<string>("REPOSITORY_NAME", index);
            x.FileId = MainTable.GetFldValue<int>("FILE_ID", index);
            x.CheckOutComputerName = MainTable.GetFldValue<string>("CHECKOUT_COMPUTER_NAME", index);
            x.CheckOutComputerIp = MainTable.GetFldValue<string>("CHECKOUT_COMPUTER_IP", index);
            x.CheckOut_kk = MainTable.GetFldValue<string>("CHECKOUT_KK", index);
            x.Server = MainTable.GetFldValue<string>("SERVER", index);
            x.Port = MainTable.GetFldValue<int>("PORT", index);
            x.RepositoryPhypath = MainTable.GetFldValue<string>("REPOSITORY_PHYPATH", index);
            return x;
        }

        /// <summary>
        /// 增加文档
        /// </summary>
        public bool Add(ESDmDoc x, string localPath, bool keepCheckedOut = false, string checkOutPath = "",
            string dependOnDocs = "", string rcId = "", string rtId = "", CesEnum_DocMatch docMatch = CesEnum_DocMatch.DocMatch_RcId)
        {
            // Order of work: assign the id and revision, upload the file, insert the row, save the
            // form link and dependencies, commit; logging and the optional checkout happen outside
            // the transaction.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                // A caller-assigned DocId is kept. Only 0 draws a new id from the
                // ES_SYSID_DMDOCXYBH sequence.
                if (x.DocId == 0)
                {
                    x.DocId = DBHelper.GetSysId(dba, CESEnum_SysId.ES_SYSID_DMDOCXYBH, 1);
                }
                // A new document always starts at revision 1, and Version is the revision as text,
                // "1".
                x.Revision = 1;
                x.CreatorId = st.loginInfo.userId;
                x.CreatorName = st.loginInfo.userName;
                x.CreateTime = System.DateTime.Now;
                x.OperatorId = st.loginInfo.userId;
                x.OperatorName = st.loginInfo.userName;
                x.OperateTime = System.DateTime.Now;
                x.Version = x.Revision.ToString();
                // The upload runs before the insert because it fills RelativePhyPath and the size
                // fields that _SetBO then writes.
                if (!UploadFile(ref x, localPath, x.Revision))
                {
                    return false;
                }

                _SetBO(x);
                if (!MainTable.Add2DB(-1, "", true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                // The form link is written only when rcId is non-empty; for a new document it
                // carries revision 1 if docMatch asks for revision matching.
                if (!string.IsNullOrEmpty(rcId) && !SaveCaxFormLink(rcId, rtId, docMatch, x.DocId, x.Revision))
                {
                    return false;
                }

                // A non-empty dependOnDocs replaces x.DependOnDocs. An empty one keeps whatever
                // list the caller already put on x.
                if (!string.IsNullOrEmpty(dependOnDocs))
                {
                    x.DependOnDocs = dependOnDocs;
                }
                // Each listed id becomes a DEPENDON=1 row from this document to that id, so a
                // later CheckOut of this document also downloads those documents.
                if (!SaveDependonDocs(x.DocId, x.DependOnDocs))
                {
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                //每次调用都新建事务，不能加入事务（这样会因为外层变成长事务）
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1020", "上传文档"), "", x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_UPLOAD,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1021", ""), x.DocName, x.FilenameUser, x.PathName),
                    x.RepositoryId, x.PathId, "", x.Revision);

                // The checkout runs after the commit. Its boolean result is not checked, so Add
                // returns true whatever CheckOut returns.
                if (keepCheckedOut)
                {
                    CheckOut(x, checkOutPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                // Runs on every exit path, early returns included, with the flag BeginTrans and
                // CommitTrans or RollbackTrans left behind.
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 检出文档
        /// </summary>
        public bool CheckOut(ESDmDoc x, string localFolder)
        {
            // Has no transaction of its own. SetState commits the state change, so a later failure
            // while downloading dependencies leaves the document checked out.
            try
            {
                ClearErr();

                // Default mode: refuses a document whose in-memory State is already checkout,
                // whoever holds it.
                if (!CanCheckOutOrCancel(x))
                {
                    return false;
                }

                //使用时间生成的KK码，精确到毫秒数,只本机有效，本机上各用户也可能重复
                DateTime curTime = System.DateTime.Now;
                // The code is the long date text followed by the millisecond count, so at .037
                // seconds it is the date text plus "37". It is stored on the server and locally,
                // and CheckIn compares the two.
                x.CheckOut_kk = curTime.ToLongDateString() + curTime.Millisecond.ToString();
                x.CheckOutComputerName = st.clientInfo.computerName;
                x.CheckOutComputerIp = st.clientInfo.ip;

                // needCheckReadOnly is false, so the file the user is about to edit is never made
                // read-only here.
                if (!DownLoad(x, localFolder, false))
                {
                    return false;
                }

                // Because SetState saves every stored column through _SetBO, the checkout code,
                // computer name and IP set just above are written in the same update.
                if (!SetState(x, CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT))
                {
                    return false;
                }

                //记录生成文档操作日志           
                x.CheckoutById = st.loginInfo.userId;
                // Mirrors what SetState already set on x; only CheckoutTime gets a slightly later
                // Now.
                x.CheckoutByName = st.loginInfo.userName;
                x.CheckoutTime = System.DateTime.Now;
                x.State = (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT;

                //记录文档检出的操作日志
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1024", "检出文档"), "", x.DocId,
                        CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_CHECKOUT,
                        ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1025", ""), x.DocName, x.FilenameUser, x.Version, x.PathName),
                        x.RepositoryId, x.PathId, "", x.Revision);

                //下载被依赖文档
                ESDmDocs dependDocs = GetAllBeDepended(x.DocId);

                // A null result means the lookup failed and has already recorded its error. An
                // empty collection just skips the loop.
                if (dependDocs == null)
                {
                    return false;
                }

                // Dependencies are downloaded with the read-only check on, so each becomes
                // read-only unless the current user is its checkout holder and the repository
                // setting asks for it.
                foreach (ESDmDoc dependDoc in dependDocs)
                {
                    if (!DownLoad(dependDoc, localFolder, true))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the new state in its own transaction. The filter STATE &lt;&gt; target means the
        /// update matches no row when the stored state already equals the requested one.
        /// </summary>
        private bool SetState(ESDmDoc x, CESENUM_DMDOC_STATE state)
        {
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                x.State = (int)state;

                // Entering checkout stamps the current user and time. Any other state wipes every
                // checkout field, the checkout code and computer info included.
                if (state == CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT)
                {
                    x.CheckoutById = Convert.ToInt32(st.loginInfo.userId);
                    x.CheckoutByName = st.loginInfo.userName;
                    x.CheckoutTime = System.DateTime.Now;
                }
                else
                {
                    x.CheckoutById = 0;
                    x.CheckoutByName = "";
                    x.CheckoutTime = System.DateTime.MinValue;
                    x.CheckOut_kk = "";
                    x.CheckOutComputerName = "";
                    x.CheckOutComputerIp = "";
                }
                // _SetBO writes all stored columns from x, so any other unsaved edits on x are
                // persisted by this state change as well.
                _SetBO(x);
                MainTable.SetFilter("DOC_ID", x.DocId);
                MainTable.SetFilter("STATE", (int)state, "<>");
                if (!MainTable.UpdateByFilter())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 签入文档
        /// keepCheckedOut:是否保持检出状态
        /// desc:签入说明信息
        /// </summary>
        public bool CheckIn(ESDmDoc x, string localPath, bool keepCheckedOut, string desc = "", string rcId = "", string rtId = "", CesEnum_DocMatch docMatch = CesEnum_DocMatch.DocMatch_RcId)
        {
            // Order: validate, save history, upload as the next revision, update the row, link the
            // form, commit, then delete the old trunk file and log.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                // Check-in mode needs three things: the document is checked out, it is held by the
                // current user, and CheckOut_kk equals LocalCheckOut_kk. The local value must
                // already be loaded, for example by CanCheckIn or GetOne with local info.
                if (!CanCheckOutOrCancel(x, false, true))
                {
                    return false;
                }

                //新增文档历史版本记录
                if (!AddHistory(x))
                {
                    return false;
                }

                // Captured before UploadFile overwrites RelativePhyPath, so the superseded file
                // can be deleted after the commit.
                string oldPhyPath = x.RelativePhyPath;//原相对路径
                string newRelativePhyPath = "";//新相对路径
                // Only the directory of localPath is used. The file name is rebuilt from
                // FilenameUser by RealFileName, and the result is also stored back as
                // FilenameUser.
                string shortPath = Path.GetDirectoryName(localPath);//C://***
                string realFilePathName = Pubfunc.RealFileName(x.CaxDocType, shortPath, x.FilenameUser);
                string fullPathName = Path.Combine(shortPath, realFilePathName);
                x.FilenameUser = realFilePathName;

                // Revision + 1 is passed so the new trunk path carries the revision number that
                // UpdateDmDoc is about to assign.
                if (!UploadFile(ref x, fullPathName, x.Revision + 1))
                {
                    return false;
                }
                newRelativePhyPath = x.RelativePhyPath;

                // A released file is made read-only locally. A file kept checked out stays
                // writable.
                if (!keepCheckedOut)
                {
                    SetFileReadOnly(fullPathName);
                }

                // UpdateDmDoc increments Revision, and with keepCheckedOut true it also refreshes
                // the local-copy record for the new revision.
                if (!UpdateDmDoc(x, newRelativePhyPath, keepCheckedOut))
                {
                    return false;
                }

                // Runs after UpdateDmDoc, so a revision-matched form link records the new
                // revision.
                if (!string.IsNullOrEmpty(rcId) && !SaveCaxFormLink(rcId, rtId, docMatch, x.DocId, x.Revision))
                {
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                // Changes only the caller's object. The row itself was already cleared by
                // UpdateDmDoc when keepCheckedOut is false.
                if (!keepCheckedOut)
                {
                    x.CheckoutById = 0;
                    x.CheckoutByName = "";
                    x.CheckoutTime = System.DateTime.Now;
                    x.State = (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_NORMAL;
                }

                //从仓库文件夹中删除 
                DeleteFile(x.RepositoryId, oldPhyPath);

                //存储文档历史日志（不要紧，不加入事务）
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1026", "签入文档"), desc, x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_CHECKIN,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1027", ""), x.DocName, x.FilenameUser, x.Version, x.PathName),
                    x.RepositoryId, x.PathId, "", x.Revision);

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 下载文档
        /// </summary>
        public bool DownLoad(ESDmDoc x, string localFolder, bool needCheckReadOnly = true, bool saveAs = false)
        {
            try
            {
                // Builds the local target, downloads, applies read-only rules, then records the
                // local copy; LocalPath is set before the download is attempted.
                ClearErr();

                //按仓库的设定，下载时创建按路径子目录
                //子级目录层次创建：下载到的本地路径地址使用指定的文件夹，后面使用 PathName 来表示
                string localPath2Save = localFolder;
                // With saveAs false the repository folder path PathName is joined under
                // localFolder, for example C:\work plus A\B giving a C:\work\A\B folder. Save-as
                // writes straight into localFolder.
                if (!saveAs)
                {
                    localPath2Save = NfsEX.PathCombine(localPath2Save, x.PathName);
                }

                //FileName: C://***//31. Gear bending .prt.110
                //SrcUserFileName : 31. Gear bending .prt，逻辑文件名称
                //SrcUserFileName:  31. Gear bending .prt.2，可能存在对文件变化也要求自动增加版本号
                string realReSrvFileName = Pubfunc.RealFileName(x.CaxDocType, localPath2Save, x.FilenameUser);
                //本地磁盘文件物理路径，逻辑文件名，版本号生成之后的文件名
                x.LocalPath = localPath2Save + Path.DirectorySeparatorChar + realReSrvFileName;

                //物理文件实际下载
                if (!DownloadFile(x, localPath2Save, realReSrvFileName))
                {
                    // LocalPath already points at the intended file even when the download fails.
                    return false;
                }

                //于多用户情况下依旧不应该设置为只读的文件
                //      2）文档的检出人前面已经做出过调整为了准确，使用文档的检出人ID=当前的用户ID
                //      3）继续检查仓库是否需要自动设置为只读
                if (needCheckReadOnly && x.CheckoutById != st.loginInfo.userId )
                {
                    // 获取当前仓库详情 
                    ESDmRepository oESDmRepository = new ESDmRepository(st);
                    // The read-only decision needs the repository's SetFileReadonly flag, so the
                    // repository is looked up for every download by someone other than the
                    // checkout holder.
                    ESDm olobjTemp = oESDmRepository.GetOne(x.RepositoryId);
                    // If the repository cannot be read, the file is still made read-only before
                    // the method fails with the repository's error.
                    if(olobjTemp == null)
                    {
                        //把文件设置为只读 (使用系统属性设置)
                        SetFileReadOnly(x.LocalPath);

                        SetErr(oESDmRepository.ErrInfo);
                        return false;
                    }
                    else
                    {
                        // Only repositories with SetFileReadonly enabled protect downloaded files.
                        // Otherwise the copy stays writable.
                        if (olobjTemp.SetFileReadonly)
                        {
                            //把文件设置为只读 (使用系统属性设置)
                            SetFileReadOnly(x.LocalPath);
                        }
                    }
                }


                //记录本地信息
                if (!m_oESDmDocLocal.Add(x.DocId, x.Revision, m_oConnState.loginInfo.userId, x.LocalPath, x.CRC, x.CheckOut_kk))
                {
                    // The local record links doc id, revision, user, path, CRC and checkout code.
                    // CanCheckIn and GetDocLocalInfo read it back later.
                    SetErr(m_oESDmDocLocal.ErrInfo);
                    return false;
                }
                // LocalCRC is taken from the server CRC, so the fresh copy counts as unchanged
                // against the stored one.
                x.LocalCRC = x.CRC;
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// Best-effort: a missing file is skipped, and any exception while setting the attribute is
        /// swallowed.
        /// </summary>
        private void SetFileReadOnly(string fileFullPath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fileFullPath);
                if (fileInfo.Exists)
                {
                    fileInfo.IsReadOnly = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Downloads by repository id and the stored relative path, then logs the file as
        /// PathName\FilenameUser,Version, for example A\B\gear.prt,3.
        /// </summary>
        private bool DownloadFile(ESDmDoc x, string localFolder, string localFileName)
        {
            //NFS 下载文件
            bool bOK = m_oNfsWrapper.DownFile(x.RepositoryId, localFolder, localFileName, x.RelativePhyPath);
            if (!bOK)
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }

            //日志记录：下载到客户端本地的文件及版本号
            SaveDownloadLog(x.PathName + "\\" + x.FilenameUser + "," + x.Version);

            return true;
        }

        /// <summary>
        /// 下载文档
        /// </summary>
        public bool DownloadFile(int docId,int revision, string localFolder, ref string fileName)
        {
            try
            {
                ClearErr();

                cESParams parasLown = new cESParams();
                parasLown.SetInt(0, "DOC_ID", docId);
                parasLown.SetInt(1, "REVISION", revision);

                //先获取文件服务器ID及文件路径，以通过文件服务器下载
                IESRecordset rsLowner = m_oDba.SelectTable("ES_V_DMDOC_ALL",
                    "SERVER,PORT,WinUser,WinUserPWd,REPOSITORY_PHYPATH,FILENAME_USER,PHYURL,PATH_NAME", parasLown);
                using (rsLowner)
                {
                    // No row for the doc id and revision gives a warning-level error, not an
                    // exception.
                    if (rsLowner.eof)
                    {
                        //没有找到文档DOC_ID = *** 的信息
                        SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1007", ""), docId.ToString()), CESEnum_ErrType.ES_RS_WARNING);
                        return false;
                    }

                    //根据文档所属仓库连接不同的NFS下载文件
                    string curServer = rsLowner.get_fieldsText("SERVER");
                    int curPort = rsLowner.get_fieldsInt("PORT");
                    string curFileNameUser = rsLowner.get_fieldsText("FILENAME_USER");
                    // fileName is set from the row before the download, so the caller receives it
                    // even if the download then fails.
                    fileName = curFileNameUser;
                    string curWinUser = rsLowner.get_fieldsText("WinUser");
                    string curWinPwd = rsLowner.get_fieldsText("WinUserPWd");
                    // The remote path is the repository root followed directly by PHYURL. For
                    // example, a root plus \trunk\<year>\<MM>\<DD>\1\15_2_a.prt names revision 2
                    // of document 15.
                    string curReposPhypath = rsLowner.get_fieldsText("REPOSITORY_PHYPATH") + rsLowner.get_fieldsText("PHYURL");
                    string pathName = rsLowner.get_fieldsText("PATH_NAME");
                    

                    //以管理员账号下载
                    bool bRet = m_oNfsWrapper.DownFile(curServer, curPort, curWinUser, curWinPwd, curReposPhypath,
                        localFolder, curFileNameUser);

                    // The log line uses the revision number passed in, not the VERSION text, after
                    // the PATH_NAME\file part.
                    if (!bRet)
                    {
                        SetErr(m_oNfsWrapper.ErrInfo);
                        return false;
                    }

                    //下载文档记录日志
                    SaveDownloadLog(pathName + "\\" + curFileNameUser + "," + revision.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);

                return false;
            }
        }

        /// <summary>
        /// 保存下载日志记录
        /// </summary>
        /// <param name="fileSpec">文件规格（文档.txt,1.5）</param>
        private void SaveDownloadLog(string fileSpec)
        {
            //文档下载
            string logType = ResourceExternal.LoadResString("R1068", "下载文档");
            //下载文档 
            string logDesc = logType + " " + fileSpec;
            // A new log repository is created and connected for each entry. Its Add result is not
            // checked, so logging never fails the download.
            ESLogRepo oESLogRepo = new ESLogRepo();
            oESLogRepo.Connect(st);
            oESLogRepo.Add(new ESLogItem(logType, logDesc, CESEnum_AppNo.ESENUM_APPNO_CORE,
                CESEnum_LogType.ESENUM_LOGTYPE_DOWNLOAD));
        }

        //保存文档的依赖关系【要求值都是有效的DocId】
        private bool SaveDependonDocs(int docId, string dependOnDocs)
        {
            // An empty list succeeds immediately without touching the link table.
            if (string.IsNullOrEmpty(dependOnDocs))
            {
                return true;
            }

            // The ids are parsed with int.Parse, so an empty item such as one left by a trailing
            // comma, or a non-number, throws; the exception reaches the caller's catch and
            // rollback.
            string[] ids = dependOnDocs.Split(',');
            BOTable curTable = SubTable("ES_DMDOC_LINK");
            for (int i = 0; i < ids.Length; i++)
            {
                curTable.SetFldValue("DOC_ID", docId, i);
                curTable.SetFldValue("LINKTO_DOC_ID", int.Parse(ids[i]), i);
                curTable.SetFldValue("DEPENDON", 1, i);
            }

            //自管理事务
            if (!curTable.Add2DB())
            {
                SetErr(curTable.ErrInfo);
                return false;
            }

            return true;
        }

        private bool SaveCaxFormLink(string rcId, string rtId, CesEnum_DocMatch docMatch, int docId, int revision)
        {
            // Uses its own flag with BeginTrans, CommitTrans and EndTrans, even when Add or
            // CheckIn call it inside their open transaction.
            bool bTemp = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref bTemp);

                BOTable curTable = SubTable("ES_DMDOC_RC");

                //记录生成文档与表单的关系（删除多余的记录）
                if (docMatch == CesEnum_DocMatch.DocMatch_RcId)
                {
                    curTable.ClearValuesAndFilter();
                    curTable.SetFilter("CAXFORM", 1);
                    curTable.SetFilter("DOC_ID", docId);
                    curTable.SetFilter("RT_ID", rtId);
                    if (!curTable.Delete())
                    {
                        SetErr(curTable.ErrInfo);
                        return false;
                    }
                }

                curTable.ClearValuesAndFilter();

                curTable.SetFldValue("RC_ID", rcId, 0);
                curTable.SetFldValue("DOC_ID", docId, 0);
                curTable.SetFldValue("CAXFORM", 1, 0);
                curTable.SetFldValue("RT_ID", rtId, 0);
                // With DocMatch_RcIdRev the link records the document's current revision as
                // passed in. Otherwise REVISION is 0, meaning the link is not tied to
                // a revision.
                int newrevision = 0;
                // The revision-matched mode deletes nothing beforehand, so every saved revision
                // keeps its own link row.
                if (docMatch == CesEnum_DocMatch.DocMatch_RcIdRev)
                {
                    newrevision = revision;
                }

                curTable.SetFldValue("REVISION", newrevision, 0);
                if (!curTable.Add2DB(-1, "", false))
                {
                    SetErr(curTable.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref bTemp))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref bTemp);
                return false;
            }
            finally
            {
                EndTrans(bTemp);
            }
        }

        /// <summary>
        /// The target path is computed and stored in x before the upload, so RelativePhyPath is
        /// already changed if the upload fails. Sizes are measured from the local file only after a
        /// successful upload.
        /// </summary>
        private bool UploadFile(ref ESDmDoc x, string localPath, int revision)
        {
            //生成文档的物理相对路径（不变部分）
            if (!MakeRelativeUrl(x.DocId, revision, x.FilenameUser, x.CaxDocType, out x.RelativePhyPath))
            {
                return false;
            }
            //通过NFS（支持SMB） 发送文件
            if (!m_oNfsWrapper.UploadFile(x.RepositoryId, localPath, x.RelativePhyPath))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }
            //获取文件大小
            long space = 0, spaceMB = 0, spaceKB = 0;
            // GetFileSpace fills three size figures from the local file, and they are narrowed to
            // int for the SIZE_G, SIZE_M and SIZE_B columns.
            Pubfunc.GetFileSpace(localPath, ref space, ref spaceMB, ref spaceKB);

            x.SizeG = (int)space;
            x.SizeM = (int)spaceMB;
            x.SizeKB = (int)spaceKB;

            return true;
        }

        /// <summary>
        /// 获得文档
        /// </summary>
        public ESDmDoc GetOne(int docId,bool getDocLocalInfo=false)
        {
            // Looks up a single row by DOC_ID. A missing row gives a warning error and null, as
            // does a table error.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                MainTable.SetFilter("DOC_ID", docId);
                if (!MainTable.GetOne())
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                if (MainTable.RecordNum == 0)
                {
                    SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1007", ""), docId.ToString()), CESEnum_ErrType.ES_RS_WARNING);
                    return null;
                }
                ESDmDoc x = _GetBO(0);
                if (getDocLocalInfo)
                {
                    // Fills LocalPath, LocalCRC, LocalCheckOut_kk and LocalRevision for the
                    // current user, which CheckIn's copy check relies on.
                    if (!m_oESDmDocLocal.GetDocLocalInfo(x.DocId, x.Revision, st.loginInfo.userId, ref x.LocalPath, ref x.LocalCRC, ref x.LocalCheckOut_kk, ref x.LocalRevision))
                    {
                        SetErr(m_oESDmDocLocal.ErrInfo);
                        return null;
                    }
                }
                return x;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 依据文档ID获得递归被依赖的全部文档
        /// </summary>
        /// <param name="docId">文档ID</param>
        /// <returns></returns>
        public ESDmDocs GetAllBeDependedAll(int docId,bool getDocLocalInfo=false)
        {
            // Unlike GetAllBeDepended, this follows dependencies recursively through the
            // ES_p_GetDocDependOn procedure and then loads the documents it found.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                ESDmDocs odmDocs = new ESDmDocs();

                //获取被递归依赖的文档
                string queryStr = string.Format("ES_p_GetDocDependOn {0}", docId.ToString());
                // The call syntax differs by engine: MariaDB needs brackets around the argument,
                // Oracle uses the ODBC {call ...} escape, and PostgreSQL and openGauss use call. Any other
                // engine, MSSQL included, keeps the bare form. The first if is separate from the
                // chain that follows, which only adjusts Oracle and PostgreSQL.
                if (dba.DBMSType == DBMSTypes.ES_DB_MARIADB)
                {
                    queryStr = string.Format("ES_p_GetDocDependOn ({0})", docId.ToString());
                }
                if (dba.DBMSType == DBMSTypes.ES_DB_ORACLE)
                {
                    queryStr = string.Format("{{call ES_p_GetDocDependOn ({0})}}", docId.ToString());
                }
                else if (dba.DBMSType == DBMSTypes.ES_DB_POSTGRESQL || dba.DBMSType == DBMSTypes.OpenGauss)
                {
                    queryStr = string.Format("call ES_p_GetDocDependOn ({0})", docId.ToString());
                }
                IESRecordset rs_getBeDependentDocs = dba.ExecQuery(queryStr);
                string docIds = "";
                using (rs_getBeDependentDocs)
                {
                    while (!rs_getBeDependentDocs.eof)
                    {
                        // Column 1 of each procedure row is the dependent document id. The ids are
                        // collected into a comma-separated list for the IN_DOCS filter, for
                        // example "7,9".
                        Pubfunc.f_appItemToList(rs_getBeDependentDocs.get_fieldsInt(1).ToString(), ref docIds, ",");
                        rs_getBeDependentDocs.MoveNext();
                    }
                }
                // No dependencies gives an empty collection, not null, so callers can tell that
                // case apart from a failure.
                if (docIds == "") 
                {
                    return odmDocs;
                }
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_DOCS, docIds, getDocLocalInfo);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 依据文档ID获得被依赖的文档（无级联逻辑）
        /// </summary>
        /// <param name="docId">文档ID</param>
        /// <returns></returns>
        public ESDmDocs GetAllBeDepended(int docId,bool getDocLocalInfo=false,string pathId="")
        {
            // One level only: returns the LINKTO documents of DEPENDON=1 rows whose DOC_ID is
            // docId. CheckOut downloads exactly these alongside the document.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_BE_DEPEND_ON, docId, getDocLocalInfo,pathId);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 依据表单ID获得与之关联的文档
        /// </summary>
        /// <param name="rcId">表单ID</param>
        /// <returns></returns>
        public ESDmDocs GetAllLinkToRc(string rcId,bool getDocLocalInfo=false,string pathId="")
        {
            // Documents with at least one ES_DMDOC_RC row for this form id, whatever their CAXFORM
            // or REVISION values.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_HAS_RELA, rcId,getDocLocalInfo,pathId);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 依据文档获得其所有的关联文档（无级联逻辑）
        /// </summary>
        /// <param name="docId"></param>
        /// <returns></returns>
        public ESDmDocs GetAllBeLinked(int docId, bool getDocLocalInfo = false,string pathId="")
        {
            // Plain links (DEPENDON 0) in either direction count, so a document linked to or from
            // docId is returned.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_HAS_LINK, docId, getDocLocalInfo, pathId);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 获得一个目录下全部文档，包括下级目录的文档
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public ESDmDocs GetAllInFolderIncludeSubDir(int folderId, bool getDocLocalInfo = false)
        {
            // Passes folderId as the PATH_ID fragment. For folder 12 the non-MSSQL pattern is
            // '%.12.%', which matches documents in any folder whose path contains that id.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_CHILD_FOLDER, folderId, getDocLocalInfo);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 获得文档目录下的文档列表
        /// </summary>
        /// <param name="folderId">文档目录</param>
        /// <param name="userId">用户ID（用于文档目录权限过滤）</param>
        /// <param name="dataFilter">过滤条件（含运行用户的文档权限过滤）</param>
        /// <param name="rowCount">返回行数</param>
        /// <param name="pageSize">每页大小</param>
        /// <param name="pageIndex">页号</param>
        /// <param name="orderBy">排序条件</param>
        /// <param name="sortMode">是否排序</param>
        /// <param name="getDocLocalInfo">是否需要本地客户端信息</param>
        /// <param name="includeSubDir">是否递归子目录</param>
        /// <param name="keyword">搜索关键字</param>
        /// <param name="useOnlineDm">是否使用在线文件</param>
        /// <returns></returns>
        public ESDmDocs GetAllInFolderIncludeSubDir(int folderId, int userId, string dataFilter, ref int rowCount,
            int pageSize = 0, int pageIndex = 1, string orderBy = "", int sortMode = 0, bool getDocLocalInfo = true,
            bool includeSubDir = true, string keyword = "", bool useOnlineDm = false)
        {
            //临时目录表
            string tempFolderTable = "";
            // The temp table name is kept outside the try so it stays visible for the whole query.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                cESParams curParams = new cESParams();

                //获得下属目录的目录ID集合（自带点号： .aaa.bbb.ccc.ddd.）
                if (includeSubDir)
                {
                    //独立数据库中的临时表，依赖数据库类别来创建临时表开销小些
                    if (dba.DBMSType != DBMSTypes.ES_DB_MSSQL)
                    {
                        //先删除临时表
                        //临时表名称取6位随机数（如果被占用被创建的表会抛异常）
                        tempFolderTable = "##DmFolder" + Pubfunc.RandomNumber(6);
                        // Non-MSSQL engines get "##DmFolder" plus six random digits. Oracle,
                        // PostgreSQL and openGauss need the name in double quotes for the #
                        // characters to be legal.
                        if (dba.DBMSType == DBMSTypes.ES_DB_ORACLE || dba.DBMSType == DBMSTypes.ES_DB_POSTGRESQL || dba.DBMSType == DBMSTypes.OpenGauss)
                        {
                            tempFolderTable = "\"" + tempFolderTable + "\"";
                        }
                        string sql = string.Format("drop table if exists {0}", tempFolderTable);
                        m_oDba.ExecSql(ref sql);
                        //然后创建临时表               
                        string folderIdFldName = "FOLDER_ID";
                        // "on commit preserve rows" keeps the inserted folder ids after a commit
                        // in the same session, so the later page query still sees them.
                        sql = string.Format("create temporary table {0} ({1} int) on commit preserve rows",
                            tempFolderTable, folderIdFldName);
                        m_oDba.ExecSql(ref sql);
                    }
                    else
                    {
                        // MSSQL uses the fixed session-scoped name #DmFolder, dropped first
                        // through a tempdb lookup if a previous call in this session left it
                        // behind.
                        tempFolderTable = "#DmFolder";
                        //先删除临时表
                        string sql = string.Format("if exists (select * from  tempdb.dbo.sysobjects where id = object_id(N'tempdb..{0}') and type='U') begin drop table {0} end",tempFolderTable);
                        m_oDba.ExecSql(ref sql);
                        //然后创建临时表               
                        string folderIdFldName = "FOLDER_ID";
                        sql = string.Format("create table {0} ({1} int)",
                            tempFolderTable, folderIdFldName);
                        m_oDba.ExecSql(ref sql);
                    }

                    //创建在SQL命令中使用的动态临时表
                    curParams.SetInt(0, "USER_ID", userId);

                    //使用递归取得目录的所有子目录ID信息
                    //1.当前目录的路径取出
                    string pathId = "";
                    // MSSQL stores PATH_ID as hierarchyid, so it is converted to text with
                    // ToString(). An unknown folder leaves pathId empty.
                    IESRecordset idRs = m_oDba.ExecQuery("select " + 
                        (base.st.dbmsType == DBMSTypes.ES_DB_MSSQL ? "PATH_ID.ToString() as PATH_ID" : "PATH_ID") +
                        " from ES_DMFOLDER where FOLDER_ID = " + folderId.ToString());
                    using (idRs)
                    {
                        if (!idRs.eof)
                        {
                            pathId = (string)idRs.get_fieldsText(0);
                        }
                    }

                    //在线文件的权限
                    string onlineFilter = useOnlineDm ? "c.OnlineR > 0" : "1=2";

                    //2.在路径上使用 IsDescendantOf 或者 like 语句查询所有下级
                    string folderTreeSQL = "";
                    // Only folders the user can read are kept, or folders with online read rights
                    // when useOnlineDm is set; "1=2" disables that alternative. MSSQL tests
                    // descent with IsDescendantOf, and other engines use a prefix LIKE, so
                    // ".3.12." matches ".3.12.40.".
                    if (base.st.dbmsType == DBMSTypes.ES_DB_MSSQL)
                    {
                        folderTreeSQL = string.Format("insert into {0} select c.FOLDER_ID as C from ES_V_DMFOLDER_WITHAUTH c where c.PATH_ID.IsDescendantOf(hierarchyid::Parse('{1}')) = 1 and c.USER_ID = ? and (c.R > 0 or {2}) order by c.FOLDER_ID",
                            tempFolderTable, pathId, onlineFilter);
                    }
                    else
                    {
                        folderTreeSQL = string.Format("insert into {0} select c.FOLDER_ID as C from ES_V_DMFOLDER_WITHAUTH c where c.PATH_ID like '{1}%' and c.USER_ID = ? and (c.R > 0 or {2}) order by c.FOLDER_ID",
                            tempFolderTable, pathId, onlineFilter);
                    }                    
                    // USER_ID is bound only for the insert and then cleared, because the join
                    // query that follows has no placeholder of its own.
                    m_oDba.ExecSql(ref folderTreeSQL, curParams);
                    curParams.Clear();

                    //查询命令中关联查询
                    dataFilter = string.Format("select a.* from ES_V_DMDOC a,{0} c where a.FOLDER_ID = c.FOLDER_ID ", tempFolderTable);
                }
                else
                {
                    // Without subfolders the document view is joined directly to the folder
                    // permissions for this one folder, with USER_ID as parameter 0.
                    dataFilter = "select a.* from ES_V_DMDOC a, ES_V_DMFOLDER_WITHAUTH b where a.FOLDER_ID = b.FOLDER_ID and a.FOLDER_ID = "
                        + folderId.ToString() + " and b.USER_ID = ? and (b.R > 0 or " + (useOnlineDm ? "b.OnlineR > 0" : "1=2") + ") ";
                    curParams.SetInt(0, "USER_ID", userId);
                }

                //搜索关键字
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is bound as given to both name columns, with no % added, so the
                    // caller supplies any wildcards. The escape character is a single quote.
                    dataFilter += " and (a.DOC_NAME like ? ESCAPE '''' or a.FILENAME_USER like ? ESCAPE '''' )";
                    // Parameters are appended at curParams.count, so their positions follow
                    // USER_ID when it was bound and start at 0 when it was cleared.
                    curParams.SetText(curParams.count, "DOC_NAME", keyword, false, false, "=");
                    curParams.SetText(curParams.count, "FILENAME_USER", keyword, false, false, "=");
                }

                //获得当前的排序
                string sortStr;
                if (!string.IsNullOrEmpty(orderBy))
                {
                    // Only bare column names may be concatenated into ORDER BY. Anything else
                    // throws, is caught below, and the method returns null.
                    if (!IsColumnList(orderBy))
                    {
                        throw new ArgumentException(orderBy, nameof(orderBy));
                    }
                    // sortMode 1 sorts ascending and any other value descending, so "DOC_NAME"
                    // with sortMode 0 gives "DOC_NAME Desc".
                    sortStr = sortMode == 1 ? orderBy + " Asc" : orderBy + " Desc";
                }
                else
                {
                    // Without an explicit order, the user's saved column sort settings apply. They
                    // may be empty, in which case no ORDER BY is added.
                    sortStr = GetOrderBy();
                }
                //加入排序字段
                if (!string.IsNullOrEmpty(sortStr))
                {
                    dataFilter = dataFilter + " order by " + sortStr;
                }
                
                //执行实际的取记录集
                IESRecordset rs = SqlHelper.getPageData(dba, dataFilter, pageSize, pageIndex, ref rowCount, base.st.dbMajorVersion,
                    arrW:curParams);
                ESDmDocs odmDocs;
                using (rs)
                {
                    odmDocs = Rs2List(rs);
                }

                //获得本地副本信息
                if (getDocLocalInfo && !GetDocLocalInfo(odmDocs))
                {
                    // A failure to read local info discards the page and returns null, with the
                    // local store's error recorded.
                    return null;
                }

                return odmDocs;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }
                
        public ESDmDocs FindAll(DmFindCond findCond, ref int rowCount, int pageSize = 0, int pageIndex = 1,
            string orderBy = "", int sortMode = 0, bool getDocLocalInfo = true)
        {
            // Placeholders must be bound in the same order as they appear in the final SQL.
            // typePos counts them, starting with USER_ID inside the permission subquery.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                cESParams curParams = new cESParams();

                string strSql;
                string sql_where = "";
                string strPath1;
                string typeStr = "";

                // Restricts results to folders in the document's own repository that the user has
                // read rights on.
                string sql_p = "a.FOLDER_ID in (select b.FOLDER_ID from ES_V_DMFOLDER_WITHAUTH b where b.User_Id = ? and b.REPOSITORY_ID = a.REPOSITORY_ID and b.R > 0)";
                int typePos = 0;
                curParams.SetInt(typePos, "USER_ID", findCond.UserId);
                // A repository id of 0 becomes "REPOSITORY_ID > 0", so a repository parameter is
                // always bound and every later placeholder index stays the same.
                if (findCond.DMId != 0)
                {
                    ++typePos;
                    sql_where = sql_where + " and REPOSITORY_ID = ?";
                    curParams.SetInt(typePos, "REPOSITORY_ID", findCond.DMId);
                }
                else
                {
                    ++typePos;
                    sql_where = sql_where + " and REPOSITORY_ID > ?";
                    curParams.SetInt(typePos, "REPOSITORY_ID", 0);
                }

                if (!string.IsNullOrEmpty(findCond.Folder))
                {
                    sql_where = sql_where + " and PATH_NAME like ? ESCAPE '''' ";
                    strPath1 = findCond.Folder;
                    // A term is wrapped in % unless either end already has one: "gear" becomes
                    // "%gear%", while "gear%" stays a prefix search.
                    if (!strPath1.StartsWith("%") && !strPath1.EndsWith("%"))
                    {
                        strPath1 = "%" + strPath1 + "%";
                    }

                    ++typePos;
                    curParams.SetText(typePos, "PATH_NAME", strPath1);
                }

                if (!string.IsNullOrEmpty(findCond.DocName))
                {
                    sql_where = sql_where + " and DOC_NAME like ? ESCAPE '''' ";
                    strPath1 = findCond.DocName;
                    if (!strPath1.StartsWith("%") && !strPath1.EndsWith("%"))
                    {
                        strPath1 = "%" + strPath1 + "%";
                    }

                    ++typePos;
                    curParams.SetText(typePos, "DOC_NAME", strPath1);
                }

                if (!string.IsNullOrEmpty(findCond.FileName))
                {
                    sql_where = sql_where + " and FILENAME_USER like ? ESCAPE '''' ";
                    strPath1 = findCond.FileName;
                    if (!strPath1.StartsWith("%") && !strPath1.EndsWith("%"))
                    {
                        strPath1 = "%" + strPath1 + "%";
                    }

                    ++typePos;
                    curParams.SetText(typePos, "FILENAME_USER", strPath1);
                }

                if (!string.IsNullOrEmpty(findCond.CheckInName))
                {
                    sql_where = sql_where + " and OPERATOR_NAME like ? ESCAPE '''' ";
                    strPath1 = findCond.CheckInName;
                    if (!strPath1.StartsWith("%") && !strPath1.EndsWith("%"))
                    {
                        strPath1 = "%" + strPath1 + "%";
                    }

                    ++typePos;
                    curParams.SetText(typePos, "OPERATOR_NAME", strPath1);
                }

                // A date range applies only when the bounds differ. Equal bounds, including two
                // default values, mean no time filter.
                if (findCond.BeginTime != findCond.EndTime)
                {
                    sql_where = sql_where + " and OPERATE_TIME between ? and ?";
                    ++typePos;
                    curParams.SetDate(typePos, "OPERATE_TIME", findCond.BeginTime);
                    ++typePos;
                    curParams.SetDate(typePos, "OPERATE_TIME1", findCond.EndTime);
                }

                if (!string.IsNullOrEmpty(findCond.CheckInMes))
                {
                    // This condition goes into typeStr, which is appended last, so its parameter
                    // must also be bound last. It searches the log descriptions of entries whose
                    // OBJECT_ID is the document.
                    typeStr = typeStr + " and exists(select 1 from ES_V_DMLOG where OBJECT_TYPE = 3 and LOG_DESC like  ? ESCAPE '''' and OBJECT_ID = DOC_ID)";
                    strPath1 = findCond.CheckInMes;
                    if (!strPath1.StartsWith("%") && !strPath1.EndsWith("%"))
                    {
                        strPath1 = "%" + strPath1 + "%";
                    }

                    ++typePos;
                    curParams.SetText(typePos, "OP_SPEC", strPath1);
                }

                // Every sql_where item starts with " and ", so it can follow the permission clause
                // directly.
                strSql = "select a.* from ES_V_DMDOC a where " + sql_p + sql_where + typeStr;

                //获得当前的排序
                string sortStr;
                if (!string.IsNullOrEmpty(orderBy))
                {
                    if (!IsColumnList(orderBy))
                    {
                        throw new ArgumentException(orderBy, nameof(orderBy));
                    }
                    sortStr = sortMode == 1 ? orderBy + " Asc" : orderBy + " Desc";
                }
                else
                {
                    sortStr = GetOrderBy();
                }
                //加入排序字段
                if (!string.IsNullOrEmpty(sortStr))
                {
                    strSql = strSql + " order by " + sortStr;
                } 
                
                IESRecordset oRs = SqlHelper.getPageData(dba, strSql, pageSize, pageIndex, ref rowCount,
                    base.st.dbMajorVersion,arrW:curParams);
                ESDmDocs odmFolders;
                using (oRs)
                {
                    odmFolders = Rs2List(oRs);
                }
                if (getDocLocalInfo && !GetDocLocalInfo(odmFolders))
                {
                    return null;
                }

                return odmFolders;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 排序字段须为（逗号分隔的）列名
        /// </summary>
        private static bool IsColumnList(string columns)
        {
            // Each comma-separated part is trimmed and must contain only letters, digits, '_' or
            // '.'. "a.DOC_NAME, REVISION" passes; "DOC_NAME desc" fails because of the inner
            // space, so direction must come from sortMode.
            foreach (string part in columns.Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Missing values default to 0 or "". Unlike _GetBO it leaves ExistsInDB and DocId_0 unset.
        /// Each document is keyed by its DocId text in the result.
        /// </summary>
        private ESDmDocs Rs2List(IESRecordset oRs)
        {
            ESDmDocs docs = new ESDmDocs();
            while (!oRs.eof)
            {
                ESDmDoc x = new ESDmDoc();
                x.DocId = oRs.get_fieldsInt("DOC_ID", 0);
                x.Revision = oRs.get_fieldsInt("REVISION",  0);
                x.RepositoryId = oRs.get_fieldsInt("REPOSITORY_ID",  0);
                x.FolderId = oRs.get_fieldsInt("FOLDER_ID", 0);
                x.DocName = oRs.get_fieldsText("DOC_NAME", "");
                x.FilenameUser = oRs.get_fieldsText("FILENAME_USER", "");
                x.RelativePhyPath = oRs.get_fieldsText("PHYURL", "");
                x.Version = oRs.get_fieldsText("VERSION", "");
                x.CaxDocType = oRs.get_fieldsInt("CAXDOCTYPE", 0);
                x.OperatorId = oRs.get_fieldsInt("OPERATOR_ID", 0);
                x.OperatorName = oRs.get_fieldsText("OPERATOR_NAME", "");
                x.OperateTime = oRs.get_fieldsDate("OPERATE_TIME");
                x.SizeG = oRs.get_fieldsInt("SIZE_G", 0);
                x.SizeM = oRs.get_fieldsInt("SIZE_M", 0);
                x.SizeKB = oRs.get_fieldsInt("SIZE_B", 0);
                x.CRC = oRs.get_fieldsText("CRC", "");
                x.State = oRs.get_fieldsInt("STATE", 0);
                x.Ext = oRs.get_fieldsText("EXT", "");
                x.CheckoutById = oRs.get_fieldsInt("CHECKOUT_BY_ID", 0);
                x.CheckoutByName = oRs.get_fieldsText("CHECKOUT_BY_NAME", "");
                x.CheckoutTime = oRs.get_fieldsDate("CHECKOUT_TIME");
                x.CreatorId = oRs.get_fieldsInt("CREATOR_ID", 0);
                x.CreatorName = oRs.get_fieldsText("CREATOR_NAME", "");
                x.CreateTime = oRs.get_fieldsDate("CREATE_TIME");
                x.PathId = oRs.get_fieldsText("PATH_ID",  "");
                x.PathName = oRs.get_fieldsText("PATH_NAME",  "");
                x.FolderName = oRs.get_fieldsText("FOLDER_NAME",  "");
                x.RepositoryName = oRs.get_fieldsText("REPOSITORY_NAME", "");
                x.FileId = oRs.get_fieldsInt("FILE_ID", 0);
                x.CheckOutComputerName = oRs.get_fieldsText("CHECKOUT_COMPUTER_NAME", "");
                x.CheckOutComputerIp = oRs.get_fieldsText("CHECKOUT_COMPUTER_IP", "");
                x.CheckOut_kk = oRs.get_fieldsText("CHECKOUT_KK", "");
                x.Server = oRs.get_fieldsText("SERVER", "");
                x.Port = oRs.get_fieldsInt("PORT", 0);
                x.RepositoryPhypath = oRs.get_fieldsText("REPOSITORY_PHYPATH", "");

                docs.Add(x.DocId.ToString(), x, x.DocId);

                oRs.MoveNext();
            }
            return docs;
        }

        /// <summary>
        /// 通过文档依赖表获取相应文档的所有关联文档集合
        /// </summary>
        public ESDmDocs GetAllDepend(int docId,bool getDocLocalInfo=false,string pathId="")
        {
            // The reverse of GetAllBeDepended: returns documents whose DEPENDON=1 link points at
            // docId, meaning documents that depend on it.
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_DEPEND_ON_OTHER, docId,getDocLocalInfo,pathId);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// Each filter type sets the WHERE fragment and its parameters. Numeric filters parse v
        /// with int.Parse, so a non-numeric value throws and the method returns null.
        /// </summary>
        internal ESDmDocs GetAll(CESENUM_DMDOCS_FILTER filterType,
            Object v,
            bool getDocLocalInfo = false,string pathId="")
        {
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                cESParams pars = new cESParams();
                string dataFilter = "";
                switch (filterType)
                {
                    // The repository and folder filters leave dataFilter empty and only bind a
                    // parameter, so they go through SelectTable, which takes that parameter as its
                    // condition.
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_DM:
                        pars.SetInt(0, "REPOSITORY_ID", v == null ? 0 : int.Parse(v.ToString()));
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_FOLDER:
                        pars.SetInt(0, "FOLDER_ID", v == null ? 0 : int.Parse(v.ToString()));
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_CHILD_FOLDER:
                        if (dba.DBMSType == DBMSTypes.ES_DB_MSSQL)
                        {
                            // MSSQL paths use '/' as separator and the other engines use '.'. The
                            // fragment is wrapped in separators so that folder 12 does not also
                            // match 112.
                            dataFilter = "PATH_ID like '%/'+?+'/%'";
                        }
                        else if (dba.DBMSType == DBMSTypes.ES_DB_ORACLE)
                        {
                            dataFilter = "PATH_ID like fCONCAT('%.',?,'.%')";
                        }
                        else
                        {
                            dataFilter = "PATH_ID like CONCAT('%.',?,'.%')";
                        }
                        pars.SetText(0, "PATH_ID", v == null ? "" : v.ToString());//绝对路径
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_HAS_RELA:
                        //先建立文档与表单的关联关系
                        dataFilter = " exists (select * from ES_DMDOC_RC b "
                            + " where RC_ID=? and b.DOC_ID=a.DOC_ID)";
                        pars.SetText(0, "RC_ID", v == null ? "" : v.ToString());
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_DOCS:
                        if (dba.DBMSType == DBMSTypes.ES_DB_MSSQL)
                        {
                            // The id list is wrapped in commas and tested for ",<DOC_ID>,". "7,9"
                            // becomes ",7,9,", which contains ",9," but not ",19,". A list with
                            // spaces, such as "7, 9", would not match 9.
                            dataFilter = " ','+?+',' like '%,'+cast(DOC_ID as nvarchar(20))+',%'";//库内 ID
                        }
                        else if (dba.DBMSType == DBMSTypes.ES_DB_ORACLE)
                        {
                            dataFilter = " fCONCAT(',',?,',') like fCONCAT('%,',cast(DOC_ID as nvarchar(20)),',%')";//库内 ID
                        }
                        else
                        {
                            dataFilter = " CONCAT(',',?,',') like CONCAT('%,',cast(DOC_ID as nvarchar(20)),',%')";//库内 ID    
                        }
                        pars.SetText(0, "DOC_ID", v == null ? "" : v.ToString());//库内 ID
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_HAS_LINK:
                        // The same id is bound twice, to catch DEPENDON 0 links in either
                        // direction.
                        dataFilter = " exists (select * from ES_DMDOC_LINK b "
                            + " where ((DOC_ID=? and b.LINKTO_DOC_ID=a.DOC_ID) or (LINKTO_DOC_ID=? and b.DOC_ID=a.DOC_ID)) "
                            + " and 0 = DEPENDON)";
                        pars.SetInt(0, "DOC_ID", v == null ? 0 : int.Parse(v.ToString()));
                        pars.SetInt(1, "LINKTO_DOC_ID", v == null ? 0 : int.Parse(v.ToString()));
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_BE_DEPEND_ON:
                        dataFilter = " exists (select * from ES_DMDOC_LINK b "
                            + " where DOC_ID=? and b.LINKTO_DOC_ID=a.DOC_ID and 1 = DEPENDON )";
                        pars.SetInt(0, "DOC_ID", v == null ? 0 : int.Parse(v.ToString()));
                        break;
                    case CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_DEPEND_ON_OTHER:
                        dataFilter = " exists (select * from ES_DMDOC_LINK b "
                            + " where LINKTO_DOC_ID=? and b.DOC_ID=a.DOC_ID and 1 = DEPENDON)";
                        pars.SetInt(0, "DOC_ID", v == null ? 0 : int.Parse(v.ToString()));
                        break;
                    default:
                        break;
                }

                // pathId narrows any filter to a folder subtree: PATH_ID_Hi with IsDescendantOf on
                // MSSQL, a prefix LIKE elsewhere. The condition is joined with " and ", and its
                // parameter follows the filter's own.
                if (!string.IsNullOrEmpty(pathId))
                {
                    if (dba.DBMSType == DBMSTypes.ES_DB_MSSQL)
                    {
                        Pubfunc.f_appItemToList(" PATH_ID_Hi.IsDescendantOf(hierarchyid::Parse(?)) = 1", ref dataFilter, " and ");
                        pars.SetText(pars.count, "PATH_ID1", pathId, false, false, "=");
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(" PATH_ID like ? ", ref dataFilter, " and ");
                        pars.SetText(pars.count, "PATH_ID1", pathId + "%", false, false, "=");
                    }
                }

                // Falls back to PATH_NAME,FILENAME_USER when the user has no saved sort columns,
                // so results are always ordered.
                string orderStr = GetOrderBy();
                if (string.IsNullOrEmpty(orderStr))
                {
                    orderStr = "PATH_NAME,FILENAME_USER";
                }

                IESRecordset oRs;
                if (string.IsNullOrEmpty(dataFilter))
                {
                    oRs = m_oDba.SelectTable("ES_V_DMDOC", "*", pars, orderStr);
                }
                else
                {
                    string queryStr = "select * from ES_V_DMDOC a where " + dataFilter;
                    if (!string.IsNullOrEmpty(orderStr))
                    {
                        queryStr = queryStr + " order by " + orderStr;
                    }                    
                    oRs = m_oDba.ExecQuery(queryStr, pars);
                }

                ESDmDocs odmFolders;
                using (oRs)
                {
                    odmFolders = Rs2List(oRs);
                }
                if (getDocLocalInfo && !GetDocLocalInfo(odmFolders))
                {
                    return null;
                }
                return odmFolders;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 查询文档与相应的目录列表
        /// </summary>
        /// <param name="relaType">关联类型</param>
        /// <param name="id">关联ID  docid/rcid</param>
        /// <returns></returns>
        public ESDmFolders GetRelaDocFolders(string relaType,string id)
        {
            // "rc" looks up documents linked to a form. Any other value treats id as a document
            // id, parsed with int.Parse, and matches links of both DEPENDON kinds in either
            // direction.
            try
            {
                ClearErr();
                ESDmFolders folders = new ESDmFolders();
                cESParams pars = new cESParams();
                string queryStr = "select distinct FOLDER_ID,FOLDER_NAME,REPOSITORY_ID,REPOSITORY_NAME,PATH_ID,PATH_NAME from ES_V_DMDOC a where ";
                if (relaType == "rc")
                {
                    queryStr += " exists (select * from ES_DMDOC_RC b ";
                    queryStr += " where RC_ID=? and b.DOC_ID=a.DOC_ID)";
                    pars.SetText(0, "RC_ID", id, false, false, "=");
                }
                else
                {
                    queryStr += " exists (select * from ES_DMDOC_LINK b ";
                    queryStr += " where (DOC_ID=? and b.LINKTO_DOC_ID=a.DOC_ID) or (LINKTO_DOC_ID=? and b.DOC_ID=a.DOC_ID))";
                    pars.SetInt(0, "DOC_ID", int.Parse(id), false, "=");
                    pars.SetInt(1, "LINKTO_DOC_ID", int.Parse(id), false, "=");
                }
                queryStr += " order by PATH_NAME";
                IESRecordset oRs = m_oDba.ExecQuery(queryStr, pars);
                using (oRs)
                {
                    while (!oRs.eof)
                    {
                        ESDmFolder folder = new ESDmFolder();
                        folder.FolderId = oRs.get_fieldsInt("FOLDER_ID", 0);
                        folder.FolderName = oRs.get_fieldsText("FOLDER_NAME", "");
                        folder.RepositoryId = oRs.get_fieldsInt("REPOSITORY_ID", 0);
                        folder.RepositoryName = oRs.get_fieldsText("REPOSITORY_NAME", "");
                        folder.PathId = oRs.get_fieldsText("PATH_ID", "");
                        folder.PathName = oRs.get_fieldsText("PATH_NAME", "");
                        // DISTINCT keeps one row per folder and path combination; each folder is
                        // keyed by its FolderId text.
                        folders.Add(folder.FolderId.ToString(), folder, folder.FolderId);
                        oRs.MoveNext();
                    }
                }
                return folders;
            }
            catch(Exception ex)
            {
                SetErr(ex);
                return null;
            }

        }

        /// <summary>
        /// 通过基线ID获得所有的文档信息
        /// </summary>
        public ESDmDocs GetAll(int baseLineId)
        {
            // The join on both DOC_ID and REVISION pins each document to the exact revision the
            // baseline recorded. No local info is loaded.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                cESParams pars = new cESParams();
                pars.SetInt(0, "BASELINE_ID", baseLineId);

                string queryStr = "select a.* from ES_V_DMDOC_ALL a,ES_DMBASELINE_DOCS b";
                queryStr += " where b.BASELINE_ID = ?";
                queryStr += " and a.DOC_ID = b.DOC_ID";
                queryStr += " and a.REVISION = b.REVISION";

                IESRecordset oRs = m_oDba.ExecQuery(queryStr, pars);
                ESDmDocs odmDocs;
                using (oRs)
                {
                    odmDocs = Rs2List(oRs);
                }
                return odmDocs;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 获得指定文档ID列表中的所有文档信息
        /// </summary>
        public ESDmDocs GetDocsByIds(string ids)
        {
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                // ids is a comma-separated list without spaces, matched as in the IN_DOCS filter.
                return GetAll(CESENUM_DMDOCS_FILTER.ESENUM_DMDOCS_FILTER_IN_DOCS, ids);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 读取文档依赖关系
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="docName"></param>
        /// <param name="dependTree">返回的依赖树</param>
        /// <param name="dependDBStr">数据库里的依赖关系</param>
        /// <returns></returns>
        public bool ReadDependStru(int docId, string docName, ref DTreeNode dependTree, ref string dependDBStr)
        {
            // The procedure returns rows of (parent id, child id, child name). The dictionary
            // keeps one node per id, so a document several others depend on becomes a single
            // shared node under each parent.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                dependDBStr = "";
                if (dependTree == null)
                {
                    dependTree = new DTreeNode();
                }
                // The root is registered first, so rows whose parent is docId attach directly to
                // the caller's tree.
                dependTree.id = docId;
                dependTree.name = docName;

                Dictionary<int, DTreeNode> dic = new Dictionary<int, DTreeNode>();
                dic.Add(dependTree.id, dependTree);

                //获取被递归依赖的文档
                string queryStr = string.Format("ES_p_GetDocDependOn {0}", docId.ToString());
                if (dba.DBMSType == DBMSTypes.ES_DB_MARIADB)
                {
                    queryStr = string.Format("ES_p_GetDocDependOn ({0})", docId.ToString());
                }
                if (dba.DBMSType == DBMSTypes.ES_DB_ORACLE)
                {
                    queryStr = string.Format("{{call ES_p_GetDocDependOn ({0})}}", docId.ToString());
                }
                else if (dba.DBMSType == DBMSTypes.ES_DB_POSTGRESQL || dba.DBMSType == DBMSTypes.OpenGauss)
                {
                    queryStr = string.Format("call ES_p_GetDocDependOn ({0})", docId.ToString());
                }
                IESRecordset rs_getBeDependentDocs = dba.ExecQuery(queryStr);
                using (rs_getBeDependentDocs)
                {
                    while (!rs_getBeDependentDocs.eof)
                    {
                        int id1 = rs_getBeDependentDocs.get_fieldsInt(0);
                        int id2 = rs_getBeDependentDocs.get_fieldsInt(1);
                        string name2 = rs_getBeDependentDocs.get_fieldsText(2);
                        DTreeNode tn1;
                        if (!dic.ContainsKey(id1))
                        {
                            tn1 = new DTreeNode();
                            tn1.id = id1;
                            dic.Add(id1, tn1);
                        }
                        else
                        {
                            tn1 = dic[id1];
                        }

                        // A node first created as a parent has no name until it appears as a
                        // child; its name is filled in then.
                        if (dic.ContainsKey(id2))
                        {
                            dic[id2].name = name2;//DOC_NAME
                            tn1.Children.Add(dic[id2]);
                        }
                        else
                        {
                            DTreeNode tn2 = new DTreeNode();
                            tn2.id = id2;
                            tn2.name = name2;
                            tn1.Children.Add(tn2);
                            dic.Add(id2, tn2);
                        }

                        //供服务器端能方便的识别
                        dependDBStr = dependDBStr + rs_getBeDependentDocs.get_fieldsInt(0).ToString() + ","
                            + rs_getBeDependentDocs.get_fieldsInt(1).ToString() + ",";
                        // dependDBStr collects flat parent,child pairs. Rows (5,7) and (7,9) give
                        // "5,7,7,9," before the trailing comma is removed, which is the format
                        // UpdateDepend reads.
                        rs_getBeDependentDocs.MoveNext();
                    }

                    if (!string.IsNullOrEmpty(dependDBStr))
                    {
                        dependDBStr = dependDBStr.Substring(0, dependDBStr.Length - 1);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// 变更依赖关系
        /// </summary>
        /// <param name="sdependStr">原来的依赖关系，D,L</param>
        /// <param name="tdependStr">变更的依赖关系，DL</param>
        /// <returns></returns>
        public bool UpdateDepend(string sdependStr,string tdependStr)
        {
            // Both strings are flat parent,child pairs as ReadDependStru produces them. Old pairs
            // are deleted and new pairs inserted in one transaction; an odd item count runs past
            // the array, throws and rolls back.
            bool bTemp = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref bTemp);

                BOTable curTable = SubTable("ES_DMDOC_LINK");

                if (!string.IsNullOrEmpty(sdependStr))
                {
                    string[] ids = sdependStr.Split(',');

                    for (int i = 0; i < ids.Length; i += 2)
                    {
                        curTable.ClearValuesAndFilter();
                        curTable.SetFilter("DOC_ID", int.Parse(ids[i]));
                        curTable.SetFilter("LINKTO_DOC_ID", int.Parse(ids[i + 1]));
                        // Only dependency rows are removed. A plain link between the same two
                        // documents survives.
                        curTable.SetFilter("DEPENDON", 1);//依赖
                        if (!curTable.Delete())
                        {
                            SetErr(curTable.ErrInfo);
                            return false;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(tdependStr))
                {
                    string[] ids = tdependStr.Split(',');

                    for (int i = 0; i < ids.Length; i += 2)
                    {
                        curTable.ClearValuesAndFilter();

                        curTable.SetFldValue("DOC_ID", int.Parse(ids[i]), 0);
                        curTable.SetFldValue("LINKTO_DOC_ID", int.Parse(ids[i + 1]), 0);
                        curTable.SetFldValue("DEPENDON", 1, 0);//依赖

                        // Each pair is inserted on its own at row 0 after the values are cleared,
                        // unlike the batch Add2DB in AddDependDoc.
                        if (!curTable.Add2DB(-1, "", false))
                        {
                            SetErr(curTable.ErrInfo);
                            return false;
                        }
                    }
                }

                if (!CommitTrans(ref bTemp))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref bTemp);
                return false;
            }
            finally
            {
                EndTrans(bTemp);
            }
        }

        /// <summary>
        /// 检测文档登录名称唯一性
        /// </summary>
        public bool CheckFileUserNameIsUnique(ref ESDmDoc x,string fileUserName,bool forAddDependDoc=false)
        {
            // Returns true when no other document in the same folder has this file name. The
            // document's own row is excluded when it has a DocId.
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                //相同目录下的相同的逻辑名称
                MainTable.SetFilter("FILENAME_USER", fileUserName, "=");
                MainTable.SetFilter("FOLDER_ID", x.FolderId, "=");
                if (x.DocId != 0)
                {
                    MainTable.SetFilter("DOC_ID", x.DocId, "<>");
                }
                if (!MainTable.GetOne())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                if (MainTable.RecordNum == 0)//没找到
                {
                    return true;
                }

                // In dependency mode a clash is not an error: x adopts the existing document's id
                // and ExistsInDB, and false tells the caller to reuse it.
                if (forAddDependDoc)
                {
                    x.DocId = MainTable.GetFldValue<int>("DOC_ID", 0);
                    x.ExistsInDB = x.DocId ==0? false:true;
                    return false;
                }

                SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1008", "文档登录名称不可重复: @"), fileUserName), CESEnum_ErrType.ES_RS_WARNING);
                return false;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// 文档重命名
        /// </summary>
        public bool Rename(ESDmDoc x, string newDocName, string newFileName)
        {
            // url holds the copied file's path. The finally block deletes it unless the commit
            // succeeded, so a failed rename leaves no orphan copy.
            bool needRollBak = false;
            string url = "";//复制后的相对路径
            bool needDelMsg = true;//失败时需要删除复制出的文件
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                if (string.IsNullOrEmpty(newDocName))
                {
                    SetErr(ResourceExternal.LoadResString("R1015", "请指定文档名称!"), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
                if (string.IsNullOrEmpty(newFileName))
                {
                    SetErr(ResourceExternal.LoadResString("R1016", "请指定文件名称!"), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
                // Refuses only when both names are unchanged. Changing either one is enough to
                // proceed.
                if (newDocName == x.DocName && newFileName == x.FilenameUser)
                {
                    SetErr(ResourceExternal.LoadResString("R1017", "文档名称和文件名称都没有被修改!"), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }

                // Any checkout blocks a rename, and the generic error is replaced by a
                // rename-specific warning that names the holder.
                if (!CanCheckOutOrCancel(x))
                {
                    SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1018", "文档已被 @ 检出，不能改名!"), x.CheckoutByName), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }

                //新增文档历史版本记录
                if (!AddHistory(x))
                {
                    return false;
                }

                //复制文档
                string srcPhyPath = x.RelativePhyPath;//原相对路径
                string srcName = x.DocName;//原名称
                string srcFileName = x.FilenameUser;//原文件名称
                // Only a file-name change copies the file under the next revision's path. A
                // document-name change alone leaves url empty, and the old path is kept.
                if (newFileName != x.FilenameUser)
                {
                    if (!CopyFile(x, newFileName, srcPhyPath, out url))
                    {
                        return false;
                    }
                }

                //更新文档【该相对路径信息已经变更】
                if (!UpdateDmDoc(x, url, true, newDocName, newFileName))
                {
                    return false;
                }
                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                // From here on the copy belongs to the committed row, so the finally block must
                // not delete it.
                needDelMsg = false;

                //删除原文件（如果名称变化了才有必要）
                if (newFileName != srcFileName)
                {
                    DeleteFile(x.RepositoryId, srcPhyPath);//不会抛异常
                }

                //生成日志记录
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1022", "文档改名"), "", x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_RENAME,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1023", ""), srcName, srcFileName, newDocName, newFileName, x.Version, x.PathName),x.RepositoryId, x.PathId, "",
                    x.Revision);

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
                // Runs only when the rename failed after the copy was made.
                if (needDelMsg && !string.IsNullOrEmpty(url))
                {
                    DeleteFile(x.RepositoryId, url);
                }
            }
        }

        /// <summary>
        /// 变更文档的数据类型
        /// </summary>
        public bool ChgType(ESDmDoc x, CESEnum_CaxDocType caxDocType)
        {
            // Changing the type also produces a new revision through UpdateDmDoc; the file itself
            // is neither copied nor re-uploaded.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                if (!CanCheckOutOrCancel(x))
                {
                    SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1072", "文档已被 @ 检出，不能改变数据类型!"), x.CheckoutByName), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }

                x.CaxDocType = (int)caxDocType;
                if (!UpdateDmDoc(x))
                {
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }
                   
                //生成日志记录
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1073", "变更文档的数据类型"), "", x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_RENAME,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1074", ""), x.DocName, x.FilenameUser, caxDocType.ToString(), x.Version, x.PathName), x.RepositoryId, x.PathId, "",
                    x.Revision);

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="repositoryId"></param>
        /// <param name="relativePhyPath"></param>
        /// <returns></returns>
        internal bool DeleteFile(int repositoryId, string relativePhyPath)
        {
            // Failure is recorded in the error info but not thrown. The callers that clean up
            // after a commit ignore the result.
            bool bOK = m_oNfsWrapper.DeleteFile(repositoryId, relativePhyPath);
            if (!bOK)
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新文档
        /// keepCheckedOut:是否保持检出状态
        /// </summary>
        private bool UpdateDmDoc(ESDmDoc x, string newRelativePhyPath = "", bool keepCheckedOut = true, string newDocName = "", string newFileName = "")
        {
            // Every update stamps the current user and time and increments the revision, so
            // revision 3 becomes 4 with Version "4".
            x.OperatorId = Convert.ToInt32(st.loginInfo.userId);
            x.OperatorName = st.loginInfo.userName;
            x.OperateTime = System.DateTime.Now;
            x.Revision = x.Revision + 1;
            x.Version = x.Revision.ToString();
            // An empty path keeps the current RelativePhyPath, as for a rename that does not
            // change the file name.
            if (!string.IsNullOrEmpty(newRelativePhyPath))
            {
                x.RelativePhyPath = newRelativePhyPath;
            }
            if (!keepCheckedOut)
            {
                x.CheckoutById = 0;
                x.CheckoutByName = "";
                x.CheckoutTime = System.DateTime.MinValue;
                x.State = (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_NORMAL;
                x.CheckOut_kk = "";
                x.CheckOutComputerName = "";
                x.CheckOutComputerIp = "";
            }
            if (!string.IsNullOrEmpty(newDocName))
            {
                x.DocName = newDocName;
            }
            if (!string.IsNullOrEmpty(newFileName))
            {
                x.FilenameUser = newFileName;
            }
            // Assumes the values and filter were cleared by the caller at the start of the
            // transaction. Otherwise earlier filters would narrow this update.
            _SetBO(x);

            MainTable.SetFilter("DOC_ID", x.DocId);
            if (!MainTable.UpdateByFilter())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (keepCheckedOut)
            {
                // The local record is written under the new revision, so the user's copy stays
                // matched to the row after check-in or rename.
                if (!m_oESDmDocLocal.Add(x.DocId, x.Revision, st.loginInfo.userId, x.LocalPath, x.CRC, x.CheckOut_kk))
                {
                    SetErr(m_oESDmDocLocal.ErrInfo);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 新增文档历史版本记录
        /// </summary>
        internal bool AddHistory(ESDmDoc x)
        {
            // Repository settings decide whether history is pruned and whether the current
            // revision is worth keeping. Revisions that a baseline references are never removed
            // here.
            string history = null;
            ESDmRepository odmRepository = new ESDmRepository();
            odmRepository.Connect(st);
            ESDm olobjTemp = odmRepository.GetOne(x.RepositoryId);
            if (olobjTemp == null)
            {
                SetErr(odmRepository.ErrInfo);
                return false;
            }

            if (olobjTemp.HistoryPart != 0)
            {
                // Keeps HistoryRecords - 1 prunable entries so that adding one restores the limit:
                // with 5, four stay and the new one makes five. With 0, -1 is passed, and every
                // entry not in a baseline is removed.
                ClearInvalidDmHistory(x.RepositoryId, x.DocId, olobjTemp.HistoryRecords - 1);
                string queryStr;
                // With a limit of 0, the current revision gets a history entry only if a baseline
                // references it; otherwise the method returns true without copying.
                if (olobjTemp.HistoryRecords == 0)
                {
                    queryStr = "select 1 from ES_DMBASELINE_DOCS where DOC_ID=? and REVISION=?";
                    cESParams pars = new cESParams();
                    pars.SetInt(0, "DOC_ID", x.DocId, false, "=");
                    pars.SetInt(1, "REVISION", x.Revision, false, "=");
                    IESRecordset rs = base.dba.ExecQuery(queryStr, pars);
                    using (rs)
                    {
                        if (rs.eof)//不在基线中，属于无用历史记录，不用存储了
                        {
                            return true;
                        }
                    }
                }
            }
            history = "";
            // A failed copy stops the method unless ErrNumber is -1; in that case the history row
            // is still written.
            if (!CopyToHistory(x, out history) && ErrNumber != -1)
            {
                return false;
            }
            if (!AddDmDocHistory(x, history))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 仓库文档历史版本
        /// </summary>
        public bool AddDmDocHistory(ESDmDoc x, string historyPath, int index = 0)
        {
            // Fills history row index and saves it. history may be empty if the copy failed in the
            // tolerated case.
            _SetBO_His(x, historyPath, index);
            BOTable curTable = SubTable("ES_DMDOC_HISTORY");
            if (!curTable.Add2DB())
            {
                SetErr(curTable.ErrInfo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 复制
        /// </summary>
        private bool CopyFile(ESDmDoc x, string newFileName, string oldRelativePhyPath, out string relativePhyPath)
        {
            //生成文档的物理相对路径
            if (!MakeRelativeUrl(x.DocId, x.Revision + 1, newFileName, x.CaxDocType, out relativePhyPath))
            {
                return false;
            }
            //复制到至
            if (!m_oNfsWrapper.CopyFileTo(x.RepositoryId, oldRelativePhyPath, relativePhyPath))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 复制到历史路径
        /// </summary>
        private bool CopyToHistory(ESDmDoc x, out string historyPath)
        {
            //生成文档的物理相对路径
            if (!MakeRelativeUrl(x.DocId, x.Revision, x.FilenameUser, x.CaxDocType, out historyPath, true))
            {
                return false;
            }

            //复制到历史
            if (!m_oNfsWrapper.CopyFileTo(x.RepositoryId, x.RelativePhyPath, historyPath))
            {
                SetErr(m_oNfsWrapper.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 生成相对路径
        /// </summary>
        private bool MakeRelativeUrl(int docId, int revision, string fileName, int caxDocType, out string path, bool isHistory = false)
        {
            // The date comes from DBHelper.GetSysDate on the database connection, not only from
            // the local clock, so paths follow that date.
            System.DateTime now = System.DateTime.Now;
            System.DateTime date = System.DateTime.Now;
            DBHelper.GetSysDate(dba, ref date, ref now);

            if (isHistory)
            {
                path = "\\history\\";
            }
            else
            {
                path = "\\trunk\\";
            }
            // For doc 15, revision 2 and file a.prt, this gives
            // \trunk\<year>\<MM>\<DD>\1\15_2_a.prt, with month and day padded to two digits.
            path += date.Year.ToString() + "\\" + date.Month.ToString("00") + "\\" + date.Day.ToString("00") + "\\1\\" + MakeFileName(docId, revision, fileName, caxDocType);

            return true;
        }

        private string MakeFileName(int docId, int revision, string fileName, int caxDocType)
        {
            // For UG parts the name passes through ProFileNameNoVer first. Every other type keeps
            // the file name unchanged.
            return docId.ToString() + "_" + revision.ToString() + "_"
                + (caxDocType == (int)CESEnum_CaxDocType.CT_UG_PART ? Pubfunc.ProFileNameNoVer(fileName) : fileName); //UG零件去掉版本后缀
        }

        /// <summary>
        /// 清除无效的历史文件
        /// </summary>
        private void ClearInvalidDmHistory(int repositoryId, int docId, int historyRecords)
        {
            // Lists the document's history entries that no baseline references, newest revision
            // first. It skips the first historyRecords rows and deletes each remaining row and its
            // file, so with 7 rows and 4 to keep the three oldest go.
            cESParams pars = new cESParams();
            pars.SetInt(0, "DOC_ID", docId, false, "=");

            string sql = "SELECT";
            sql += " FILE_ID,DOC_ID,REVISION,PHYURL";
            sql += " FROM ES_DMDOC_HISTORY";
            sql += " WHERE DOC_ID=? AND NOT EXISTS (SELECT 1 FROM ";
            sql += " ES_DMBASELINE_DOCS WHERE DOC_ID=ES_DMDOC_HISTORY.DOC_ID";
            sql += " AND REVISION=ES_DMDOC_HISTORY.REVISION) ORDER BY REVISION DESC";

            IESRecordset rs = dba.ExecQuery(sql, pars);
            using (rs)
            {
                if (rs.rowCount > historyRecords)
                {
                    int count = historyRecords;
                    while (count > 0)
                    {
                        count--;
                        rs.MoveNext();
                    }
                    int fileId = 0;
                    string phyUrl = "";
                    while (!rs.eof)
                    {
                        fileId = rs.get_fieldsInt("FILE_ID");
                        phyUrl = rs.get_fieldsText("PHYURL");
                        sql = "DELETE FROM ES_DMDOC_HISTORY WHERE FILE_ID=?";
                        pars = new cESParams();
                        pars.SetInt(0, "FILE_ID", fileId, false, "=");
                        // The delete and the file removal run without checking their results, so a
                        // failed delete does not stop pruning.
                        dba.ExecSql(ref sql, pars);

                        m_oNfsWrapper.DeleteFile(repositoryId, phyUrl);
                        rs.MoveNext();
                    }
                }
            }
        }

        /// <summary>
        /// 取消检出
        /// </summary>
        public bool CancelCheckOut(ESDmDoc x)
        {
            // Only requires the document to be checked out. SetState then clears every checkout
            // field in the row.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();

                BeginTrans(ref needRollBak);
                if (!CanCheckOutOrCancel(x, true))
                {
                    return false;
                }
                if (!SetState(x, CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_NORMAL))
                {
                    return false;
                }

                //把文件设置为只读 (使用系统属性设置)
                SetFileReadOnly(x.LocalPath);

                x.CheckoutById = 0;
                x.CheckoutByName = "";
                x.CheckoutTime = System.DateTime.Now;
                x.State = (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_NORMAL;
                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                //生成日志记录
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1028", "撤消检出文档"), "", x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_CANCEL_CHECKOUT,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1029", ""), x.DocName, x.FilenameUser, x.Version, x.PathName), x.RepositoryId, x.PathId, "",
                    x.Revision);

                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        private bool CanCheckOutOrCancel(ESDmDoc x, bool cancelCheckOut = false, bool isCheckIn = false, string errMsg = "")
        {
            // Three modes: cancel needs checkout state; check-in also needs the current user as
            // holder and a matching copy code; the default needs the document not checked out. A
            // non-empty errMsg replaces each default message.
            if (cancelCheckOut)
            {
                if (x.State != (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT)
                {
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1009", "文档 @ 未被检出!"), x.DocName);
                    }
                    SetErr(errMsg, CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
            }
            else if (isCheckIn)
            {
                if (x.State != (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT)
                {
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1010", "文档 \"@\" 未被检出，不能签入!"), x.DocName);
                    }
                    SetErr(errMsg, CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
                if (x.CheckoutById != st.loginInfo.userId)
                {
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1011", "文档已被 @ 检出，不能签入!"), x.CheckoutByName);
                    }
                    SetErr(errMsg, CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
                // Two checkouts of the same document in different folders or machines get
                // different codes, so only the copy that made the current checkout can be checked
                // in.
                if (x.CheckOut_kk != x.LocalCheckOut_kk)
                {
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1065", "文档 @ 被另一副本检出!"), x.DocName);
                    }
                    SetErr(errMsg, CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
            }
            else
            {
                if (x.State == (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT)
                {
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1012", "文档已被 @ 检出!"), x.CheckoutByName);
                    }
                    SetErr(errMsg, CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks state and holder, then loads the local record into x. That load supplies
        /// LocalCheckOut_kk for CheckIn, and a missing LocalPath means this client has no checkout
        /// copy.
        /// </summary>
        public bool CanCheckIn(ESDmDoc x)
        {
            ClearErr();
            if (x.State != (int)CESENUM_DMDOC_STATE.ESENUM_DMDOC_STATE_CHECKOUT)
            {
                SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1010", "文档 \"@\" 未被检出，不能签入!"), x.DocName), CESEnum_ErrType.ES_RS_WARNING);
                return false;
            }
            if (x.CheckoutById != m_oConnState.loginInfo.userId)
            {
                SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1011", "文档已被 @ 检出，不能签入!"), x.CheckoutByName), CESEnum_ErrType.ES_RS_WARNING);
                return false;
            }
            if (!m_oESDmDocLocal.GetDocLocalInfo(x.DocId, x.Revision, st.loginInfo.userId, ref x.LocalPath, ref x.LocalCRC, ref x.LocalCheckOut_kk, ref x.LocalRevision))
            {
                SetErr(m_oESDmDocLocal.ErrInfo);
                return false;
            }
            if (string.IsNullOrEmpty(x.LocalPath))
            {
                SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1013", "文档 \"@\" 的客户端检出信息丢失!"), x.DocName), CESEnum_ErrType.ES_RS_WARNING);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads each document's local record for the current user and stops at the first failure,
        /// leaving earlier documents filled.
        /// </summary>
        private bool GetDocLocalInfo(ESDmDocs list)
        {
            try
            {
                ClearErr();
                if (list.Count == 0)
                {
                    return true;
                }
                ESDmDoc x;
                for (int i = 0; i < list.Count; i++)
                {
                    x = list[i];
                    if (!m_oESDmDocLocal.GetDocLocalInfo(x.DocId, x.Revision, st.loginInfo.userId, ref x.LocalPath, ref x.LocalCRC, ref x.LocalCheckOut_kk, ref x.LocalRevision))
                    {
                        SetErr(m_oESDmDocLocal.ErrInfo);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        private string GetOrderBy()
        {
            string orderBy = "";
            // Sorting 1 becomes asc and 2 becomes desc; other values are skipped. Settings
            // DOC_NAME=1 and REVISION=2 give "DOC_NAME asc ,REVISION desc ".
            ESDmColSettings colSettings = m_oESDmColSettingRepo.GetAll(st.loginInfo.userId);
            foreach (ESDmColSetting x in colSettings)
            {
                if (x.Sorting == 1)
                {
                    Pubfunc.f_appItemToList(x.ColKey + " asc ", ref orderBy, ",");
                }
                else if (x.Sorting == 2)
                {
                    Pubfunc.f_appItemToList(x.ColKey + " desc ", ref orderBy, ",");
                }
            }
            return orderBy;
        }

        #region 在线文件及文件夹改变保存名称相关
        /// <summary>
        /// 拖动改变文件夹
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public bool ChangeFolder(int docId, int folderId)
        {
            // Updates only FOLDER_ID. The physical file and its path do not change, since paths
            // are built from id, revision and date, not from folders.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                MainTable.SetFilter("DOC_ID", docId);
                MainTable.SetFldValue("FOLDER_ID", folderId, 0);
                if (!MainTable.UpdateByFilter("FOLDER_ID"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                // Reloaded after the commit so the log can use the new folder name from the view.
                ESDmDoc odmDoc = GetOne(docId);
                //生成日志记录
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1064", ""), "", odmDoc.DocId,
                CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_MOVE,
                ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R0", "转移文档 @ 到目录 @"), odmDoc.DocName, odmDoc.FolderName),odmDoc.RepositoryId, odmDoc.PathId,"", odmDoc.Revision);
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }
        #endregion

        /// <summary>
        /// 删除文档
        /// </summary>
        public bool Delete(ESDmDoc x)
        {
            // The current revision is copied to history and recorded before the main row is
            // deleted. The trunk file is removed only after the commit and the log.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);
                if (!CanCheckOutOrCancel(x))
                {
                    SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1019", "文档已被 @ 检出，不能删除!"), x.CheckoutByName), CESEnum_ErrType.ES_RS_WARNING);
                    return false;
                }

                //复制历史 //添加历史记录【当前要删除的文档应该是最新的】
                string history = "";
                // The same tolerance as in AddHistory: with ErrNumber -1 a failed copy still
                // proceeds to the history row.
                if (!CopyToHistory(x, out history) && ErrNumber != -1)
                {
                    return false;
                }
                if (!AddDmDocHistory(x, history))
                {
                    return false;
                }

                //删除文档
                if (!DeleteDmDoc(x.DocId))
                {
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }

                //生成日志记录
                DmLogHelper.SaveNewLog(st, ResourceExternal.LoadResString("R1030", "删除文档"), "", x.DocId,
                    CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_OBJTYPE_DOC, CESENUM_DMLOG_OPTYPE.ESENUM_DMLOG_OPTYPE_DELETE,
                    ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R1031", "删除文档 @ ( @ ), 版本号:  @ , 路径:  @"), x.DocName, x.FilenameUser, x.Version, x.PathName),
                    x.RepositoryId, x.PathId, "",
                    x.Revision);

                //删除文档
                DeleteFile(x.RepositoryId, x.RelativePhyPath);
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// Deletes by DOC_ID alone; the link and form rows are not touched here.
        /// </summary>
        private bool DeleteDmDoc(int docId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DOC_ID", docId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return true;
        }

        ///<summary>
        ///获得本地文档的信息
        /// </summary>
        public bool GetInfoLocal(string filePath, out int docId)
        {
            // Finds the document id recorded for a local file path. docId stays 0 if the store
            // finds none.
            docId = 0;
            if (!m_oESDmDocLocal.GetFileDocId(filePath, ref docId))
            {
                SetErr(m_oESDmDocLocal.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 添加依赖关系文档
        /// </summary>
        /// <returns></returns>
        public bool AddDependDoc(ESDmDoc x,string dependOnDocs)
        {
            // An explicit list replaces x.DependOnDocs, and an empty result returns true without
            // opening a transaction.
            if (!string.IsNullOrEmpty(dependOnDocs))
            {
                x.DependOnDocs = dependOnDocs;
            }
            if (string.IsNullOrEmpty(x.DependOnDocs))
            {
                return true;
            }

            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                string[] ids = x.DependOnDocs.Split(',');
                
                for (int i = 0; i < ids.Length; i++)
                {
                    // Rows are filled at indexes 0..n-1 and saved together. An item that is not a
                    // number throws, which rolls the batch back.
                    _SetBO_Link(x.DocId,int.Parse(ids[i]),1,i);
                }
                BOTable curTable = SubTable("ES_DMDOC_LINK");
                if (!curTable.Add2DB())
                {
                    SetErr(curTable.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 对于批量导入的零件和工程图文档，建立相应的关联关系
        /// </summary>
        /// <returns></returns>
        public bool AddLinkBetweenPrtAndDrw(Dictionary<string,int> filsSldPrt,Dictionary<string,int> filsSldDrw)
        {
            // Pairs each part with the drawing of the same name. The text after the last dot is
            // replaced by ".SLDDRW", so C:\x\gear.SLDPRT looks up C:\x\gear.SLDDRW. A key with no
            // dot throws.
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                List<int> ids = new List<int>();
                List<int> idsLinkTo = new List<int>();

                int idIn,idLinkTo;
                string pathName,pathName1;
                System.Collections.IDictionaryEnumerator itraSldPrt = filsSldPrt.GetEnumerator();
                while (itraSldPrt.MoveNext())
                {
                    pathName = itraSldPrt.Key.ToString();
                    idIn = int.Parse(itraSldPrt.Value.ToString());
                    pathName1 = pathName.Substring(0, pathName.LastIndexOf("."))+".SLDDRW";
                    if (filsSldDrw.TryGetValue(pathName1, out idLinkTo))
                    {
                        // Each pair gets DEPENDON=1 rows in both directions, so checking out
                        // either one downloads the other.
                        ids.Add(idIn);
                        idsLinkTo.Add(idLinkTo);
                        ids.Add(idLinkTo);
                        idsLinkTo.Add(idIn);
                    }
                }

                if (ids.Count == 0)
                {
                    return true;
                }

                for (int i = 0; i < ids.Count; i++)
                {
                    _SetBO_Link(ids[i], idsLinkTo[i], 1, i);
                }
                BOTable curTable = SubTable("ES_DMDOC_LINK");
                if (!curTable.Add2DB())
                {
                    SetErr(curTable.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }

        /// <summary>
        /// 文件名与文档名不一致，通过添加关联关系实现
        /// </summary>
        public bool AddLinkWithPrtFile(ESDmDoc x)
        {
            bool needRollBak = false;
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                BeginTrans(ref needRollBak);

                // Replace is case-sensitive, so only an upper-case ".SLDDRW" name maps to its
                // ".SLDPRT" part in the same folder.
                string prtFileName = x.FilenameUser.Replace(".SLDDRW", ".SLDPRT");
                cESParams pars = new cESParams();
                pars.SetInt(0, "FOLDER_ID", x.FolderId, false, "=");
                pars.SetText(1, "FILENAME_USER",prtFileName, false, false, "=");
                IESRecordset rs = m_oDba.SelectTable("ES_DMDOC", "DOC_ID", pars);
                using (rs)
                {
                    if (rs.eof)
                    {
                        // No matching part counts as success and adds no link.
                        return true;
                    }
                    int prtId = rs.get_fieldsInt(0);
                    // The part depends on the drawing (DOC_ID part, LINKTO drawing), so checking
                    // out the part also downloads this drawing.
                    _SetBO_Link(prtId, x.DocId, 1, 0);
                }
                BOTable curTable = SubTable("ES_DMDOC_LINK");
                if (!curTable.Add2DB())
                {
                    SetErr(curTable.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref needRollBak))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                RollbackTrans(ref needRollBak);
                return false;
            }
            finally
            {
                EndTrans(needRollBak);
            }
        }
    }
}
