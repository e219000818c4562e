/*
 * Shares one database transaction across this repository and its child repositories, and attaches
 * a local SQLite handle. The two-argument JoinTrans does this setup. It enlists the work item and
 * case repositories in this object's transaction, keeps the local database, and connects the three
 * app repositories to the ESSystem database.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

    /*************************************************/
    public partial class cProcInstRepo : BOSet1
    {

        private ESStdAutoIdRepo m_oIdRepo;

        private cWorkItemRepo m_oWiRepo = new cWorkItemRepo();

        private cRepCaseRepo m_oRcRepo = new cRepCaseRepo();
        private Dictionary<string, ESRtTables> m_hRtts = new Dictionary<string, ESRtTables>();

        private ESStdAutoIds m_oAutoIds = new ESStdAutoIds();

        private WxAppRepository m_oWxAppRepo = new WxAppRepository();

        private DingAppRepository m_oDDAppRepo = new DingAppRepository();

        private FsAppRepository m_oFsAppRepo = new FsAppRepository();

        private cCommitInfo m_oCommitInfo = new cCommitInfo();

        private Dictionary<int, bool> m_oWxDDApp = new Dictionary<int, bool>();

        public cProcInstRepo()
        {
            Init_();
        }

        private ESCasePic m_oESPic;

        private LocalDB m_oSqliteDB;
        public void JoinTrans(BaseDBOperator x, LocalDB sqliteDB)
        {
            base.JoinTrans(x);
            // The child repositories join through this object after base.JoinTrans(x), so they
            // share the transaction it just joined.
            m_oWiRepo.JoinTrans(this);
            m_oRcRepo.JoinTrans(this);
            m_oSqliteDB = sqliteDB;            
            CESTypeConnState state = st;
            // Sets the connection state to the ESSystem database before the app repositories
            // connect with it.
            state.db = "ESSystem";

            m_oWxAppRepo.Connect(state, "", "");
            m_oDDAppRepo.Connect(state, "", "");
            m_oFsAppRepo.Connect(state, "", "");
        }
        public new void JoinTrans(BaseDBOperator x)
        {
            // Hides the base overload with new, so calls made through this type must supply the
            // local database. Calls made through a BOSet1 reference still reach the base method.
            throw new Exception("please call JoinTrans(BaseDBOperator x, LocalDB sqliteDB)");
        }

        internal List<cWorkItem> _TmpJointTask = new List<cWorkItem>();
    };

    /*************************************************/
