/*
 * Builds a business object from one main BOTable and any number of named sub tables linked by
 * foreign-key relations, and turns those definitions into SQL that loads, adds, updates and
 * deletes the whole set. A derived class first declares the main table, sub tables, fields and
 * relations, then connects; connecting joins each table already defined, plus an ES_Log table, to
 * this object's accessor and transaction. Reads run the main query first and then one query per
 * requested sub table, batched when several are requested. Writes save the main and sub tables in
 * a fixed order, inside a transaction the call may open itself. The relation list and its father
 * links decide every join chain, pk=fk clause, cascade, restrict check and key propagation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using ESFrame = Aldetra.EasyShare.PublicFunctions;
namespace ESCore.DB
{
    public abstract partial class BOSet : BaseDBOperator
    {
        /// <summary>
        /// Sub table definitions keyed by table name, compared without regard to case. Every key
        /// has a matching entry in m_hSubTableProp, since AddSubTable adds both and ClearSubTables
        /// clears both. Tables join the transaction only through _ConnectTablesToDba, so entries
        /// added after connecting are not joined until the next connect call.
        /// </summary>
        internal Dictionary<string, BOTable> m_hSubTables = new Dictionary<string, BOTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per sub table settings under the same key as m_hSubTables. GetIt selects the table for
        /// default loading, SaveAction decides whether Add and Update write it, RelaType decides
        /// how UpdateSubTable writes it, and DftOrderFlds orders its query.
        /// </summary>
        protected Dictionary<string, _TableProp> m_hSubTableProp = new Dictionary<string, _TableProp>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The single main table. Its current row values and its filter supply the key values and
        /// where clauses from which every sub table query and write is built.
        /// </summary>
        private BOTable m_oMainTable = new BOTable();
        /// <summary>
        /// Foreign-key relations in processing order. A relation with no father table is appended.
        /// A relation with a father is inserted before the relation whose sub table is that father,
        /// so Delete, which walks this list in order, removes grandchild rows while the child rows
        /// it joins through still exist.
        /// </summary>
        private List<_Rela> m_lRelations = new List<_Rela>();
        /// <summary>
        /// 实际表是逻辑表的外建关系
        /// </summary>
        private List<_Rela> m_lActualRelations = new List<_Rela>();

        /// <summary>
        /// 是已经定义的表之间的外建关系
        /// </summary>
        private Dictionary<string, _Rela> m_hFk = new Dictionary<string, _Rela>(StringComparer.OrdinalIgnoreCase);

        //此表按WiId[并发运作项目id,用于跨程序间提交交互数据，类似一个超时队列]字段查询。
        private BOTable m_oLogTable = new BOTable();
        /// <summary>
        /// First number of this class's error codes. ErrCode.restrict_delete is 10120 and
        /// pk_in_maintable_must_set is 10121, the value UpdateSubTable reports as cstErrStart + 1.
        /// </summary>
        private const int cstErrStart = 10120;
        /// <summary>
        /// Separator for pk and fk name lists, for the sub table name lists of GetList, and for the
        /// from-part lists merged with Pubfunc.f_mergeSet.
        /// </summary>
        private const char cstSplitChar = ',';

        /// <summary>
        /// Error codes raised by this class, numbered upward from cstErrStart.
        /// </summary>
        private enum ErrCode
        {
            /// <summary>
            /// Reported by the restrict checks when a relation marked restrict still has matching
            /// sub rows and carries no custom RestrictErrCode. The message argument is the sub
            /// table's display name or, for a physical table, its raw name.
            /// </summary>
            restrict_delete = cstErrStart,
            /// <summary>
            /// 主表的主键必须设置，例如写语句Where Employee.a集=1，先设置Employee.ClearFilter(),Employee.sqlWhereAdd('a集',1)
            /// </summary>
            pk_in_maintable_must_set,
            undefined
        }
        /// <summary>
        /// Save behaviour of a sub table. Add writes tables whose action is add or add_upd, and
        /// Update writes tables whose action is update or add_upd. With none, a table is written
        /// only when its name is listed in the call's subtables argument.
        /// </summary>
        protected enum Enum_SaveAction {
            none,
            /// <summary>
            /// 有数据添加，无数据不添加
            /// </summary>
            add,
            /// <summary>
            /// 按Pk设置更新，例如设置为当前Sql的条件，没有设置则按当前数据集中指针指向的记录进行更新。
            /// </summary>
            update,
            /// <summary>
            /// 集Item众表有数据时先按当前数据集记录删除，再添加当前数据集的记录到数据库
            /// </summary>
            add_upd,
            /// <summary>
            /// Each alias has the value of the member it names, so Add2DB_Replace and add_upd, for
            /// example, compare equal and cannot be told apart at run time.
            /// </summary>
            Add2DB_Replace = add_upd, SaveExistsOnly = add, NoAction = none, SA_BSINGLE = none
        }
        /// <summary>
        /// 从表和父表之间的关系类型
        /// </summary>
        protected enum Enum_RelaType
        {
            /// <summary>
            /// None matches neither case of UpdateSubTable's switch, so such a table is not written
            /// there, although SetBOTable still runs for it.
            /// </summary>
            None,           
            /// <summary>
            /// One2One sub tables are updated in place through Update2DB.
            /// </summary>
            One2One,
            /// <summary>
            /// One2Many sub tables are rewritten by UpdateSubTable: the stored child rows of the
            /// main key are deleted and all in-memory rows are inserted again.
            /// </summary>
            One2Many,
            OneToMany_Comp = One2Many, BOS_1MANY = One2Many, Aggregate = One2Many, EnumRela_Other = None
        }

        /// <summary>
        /// Action taken on sub rows when main rows are deleted (DelAction) or their keys change
        /// (UpdAction). Delete skips none, runs cascade as a delete, and runs setnull and
        /// setdefault as an update of the fk columns. Restrict relations are checked before
        /// anything is removed and then pass through Delete's switch without a statement.
        /// </summary>
        protected enum Enum_DelAction
        {
            none,
            cascade,
            restrict,
            setnull,
            setdefault,
            Cascade = cascade, NoCheck = none, DA_Refused = restrict, DA_None = none
        }
        protected enum Enum_GetBy{
            byPk,
            byFilter
        }

        /// <summary>
        /// One foreign-key relation. An empty FatherTableName means the main table is the father.
        /// Pks are column names in the father and Fks the matching columns in SubTableName, paired
        /// by index, so both lists must have the same length.
        /// </summary>
        private class _Rela
        {
            /// <summary>
            /// Database of the sub table, copied when the relation is created and only if the sub
            /// table was already added. A relation declared before its sub table keeps null here.
            /// </summary>
            public string Db;
            /// <summary>
            /// Zero makes the restrict check report ErrCode.restrict_delete with the table's
            /// display name. Any other value is reported as a custom error carrying the
            /// descriptions of the blocking rows.
            /// </summary>
            public int RestrictErrCode;
            /// <summary>
            /// Returns the sub table name, prefixed with Db and the DBMS-specific separator from
            /// SqlHelper.DBNameSepTName when Db is not null. Delete and _DelActualRela use it to
            /// address physical tables.
            /// </summary>
            public string TableSpec(DBMSTypes dbms)
            {
                if (Db != null)
                {
                    return Db + SqlHelper.DBNameSepTName(dbms) + SubTableName;
                }
                return SubTableName;
            }
            public string SubTableName = "";
            /// <summary>
            /// Defaults to cascade, but every method shown that creates a relation sets both
            /// actions explicitly.
            /// </summary>
            public Enum_DelAction DelAction = Enum_DelAction.cascade;
            public Enum_DelAction UpdAction = Enum_DelAction.cascade;
            public List<string> Pks = new List<string>();
            public List<string> Fks = new List<string>();
            public string FatherTableName = "";
        }

        /// <summary>
        /// 子类实现，主要是添加表、视图、外键等得信息
        /// </summary>
        protected virtual void Init_() { }
        /// <summary>
        /// 子类实现，主要获得对象信息。如有
        /// </summary>
        protected virtual void GetBO_() { }
        /// <summary>
        /// 子类实现
        /// </summary>
        protected virtual void SetBO_() { }

      

        /// <summary>
        /// Exposes the main table so callers can set its filters and values before GetOne, GetList,
        /// Add, Update or Delete.
        /// </summary>
        public BOTable MainTable
        {
            get
            {
                return m_oMainTable;
            }
        }

        /// <summary>
        /// Throws ESProgException naming the table when tableName is not a defined sub table. The
        /// lookup ignores case, like m_hSubTables.
        /// </summary>
        private void _CheckTableDefined(string tableName)
        {
            if (!m_hSubTables.ContainsKey(tableName))
            {
                throw new ESProgException(string.Format("Table '{0}' not defined", tableName));
            }
        }
        /// <summary>
        /// Looks up a defined sub table, ignoring case. It throws ESProgException instead of
        /// returning null, so code that may meet undefined names checks m_hSubTables first.
        /// </summary>
        public BOTable SubTable(string tableName)
        {
            BOTable t;
            if (!m_hSubTables.TryGetValue(tableName,out t))
            {
                throw new ESProgException(string.Format("Table '{0}' not defined", tableName));
            }
            return t;
        }

        /// <summary>
        /// Load and save settings of one sub table, stored in m_hSubTableProp.
        /// </summary>
        protected class _TableProp
        {
            public bool GetIt;
            public bool SaveIt;
            public Enum_RelaType RelaType;
            public Enum_SaveAction SaveAction;
            public string DftOrderFlds = "";//主表/从表查询的缺省排序,form impList必须指定排序，因调入行号。
            public string AttchJoin = "";
            /// <summary>
            /// GetIt and SaveIt start false, RelaType starts as One2Many, and SaveAction keeps the
            /// enum default none. AddSubTable overwrites all of these except SaveIt through its
            /// initializer.
            /// </summary>
            public _TableProp()
            {
                this.GetIt = false;
                this.SaveIt = false;
                this.RelaType = Enum_RelaType.One2Many;
            }
        }

        /// <summary>
        /// 主表查询出来的所有主键子段，separate by comma
        /// 子表调用的时候如果组织filter，需要包括这些字段
        /// </summary>
        /// <returns></returns>
        protected string BasicFldsOfMain()
        {
            // Collects the main table's key field names, then adds each Pks name from m_lRelations
            // that is not already listed, and joins the result with commas. The duplicate check is
            // case-sensitive. Example: main key id and relations with Pks [id] and [id, ver] give
            // "id,ver".
            List<string> lRt = new List<string>();

            foreach (BOFld fld in MainTable.Flds.Values)
            {
                if (fld.IsPk == true)
                {
                    lRt.Add(fld.FldName);
                }
            }
            foreach (var item in m_lRelations)
            {
                for (int i = 0; i < item.Pks.Count; i++)
                {
                    if (!lRt.Contains(item.Pks[i]))
                    {
                        lRt.Add(item.Pks[i]);
                    }
                }
            }
            return string.Join(",", lRt.ToArray());
        }
        /// <summary>
        /// Defines the ES_Log layout, in the default database when db is empty or in the named
        /// database otherwise. It then joins the log table to this object's transaction, so
        /// LogAction's insert shares the set's connection. LogId is filled from the SysIdLogId
        /// system id. The method runs on every connect through _ConnectTablesToDba.
        /// </summary>
        internal void _InitLog(string db = "")
        {
            if (db == "")
            {
                m_oLogTable.SetTableName("ES_Log", "", "", "", "");
            }
            else
            {
                m_oLogTable.SetTableName("ES_Log", "", "", "", db);
            }
            m_oLogTable.AddField("LogId", ESDataTypes.ESString, "", "", 0, true, CESEnum_SysId.SysIdLogId);
            m_oLogTable.AddField("LogType", ESDataTypes.ESInteger, "");
            m_oLogTable.AddField("OpTime", ESDataTypes.ESDateTime, "");
            m_oLogTable.AddField("SesId", ESDataTypes.ESString, "");
            m_oLogTable.AddField("UserId", ESDataTypes.ESInteger, "");
            m_oLogTable.AddField("UserLogin", ESDataTypes.ESString, "", "", 50);
            m_oLogTable.AddField("UserName", ESDataTypes.ESString, "", "", 300);
            m_oLogTable.AddField("Computer", ESDataTypes.ESString, "", "", 50);
            m_oLogTable.AddField("Ip", ESDataTypes.ESString, "", "", 2000);
            m_oLogTable.AddField("FuncName", ESDataTypes.ESString, "", "", 50);
            m_oLogTable.AddField("OpDesc", ESDataTypes.ESString, "", "", 500);//操作详细信息
            m_oLogTable.AddField("RtId", ESDataTypes.ESString, "", "", 0);
            m_oLogTable.AddField("RcId", ESDataTypes.ESString, "", "", 0);
            m_oLogTable.AddField("WiId", ESDataTypes.ESString, "", "", 0);
            m_oLogTable.AddField("AppNo", ESDataTypes.ESInteger, "");
            m_oLogTable.AddField("AgentId", ESDataTypes.ESInteger, "");
            m_oLogTable.AddField("AgentLogin", ESDataTypes.ESString, "", "", 50);
            m_oLogTable.AddField("AgentName", ESDataTypes.ESString, "", "", 300);
            m_oLogTable.AddField("SqlStmt", ESDataTypes.ESMemo, "");
            m_oLogTable.AddField("LoginType", ESDataTypes.ESInteger, "");

            
            
            
            //加入事务对象            
            m_oLogTable.JoinTrans(this);

        }
        /// <summary>
        /// Connects through the base class, then joins all defined tables and the log table. Tables
        /// must therefore be defined, typically in Init_, before this is called.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey,"");
            _ConnectTablesToDba();
        }
        /// <summary>
        /// Uses an existing accessor instead of opening a connection. It joins the tables to it,
        /// then copies the accessor's DBMS type into DBMSType2.
        /// </summary>
        public void Connect(IDBAccessor dba)
        {
            m_oDba = dba;            
            _ConnectTablesToDba();
            DBMSType2 = m_oDba.DBMSType;
        }
        /// <summary>
        /// Opens a local connection through the base class, then joins the tables as Connect does.
        /// </summary>
        public void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            _ConnectTablesToDba();
        }
        /// <summary>
        /// Shares another accessor's transaction and rebinds every defined table to it.
        /// </summary>
        public void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            _ConnectTablesToDba();
        }
        /// <summary>
        /// Shares another operator's transaction and rebinds every defined table to it.
        /// </summary>
        public void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            _ConnectTablesToDba();
        }
        /// <summary>
        /// Joins the main table and each sub table defined at this moment to this object's
        /// accessor, then redefines the log table. Sub tables added later are not joined by this
        /// call.
        /// </summary>
        protected void _ConnectTablesToDba()
        {
            m_oMainTable.JoinTrans(this);
            foreach (BOTable t in m_hSubTables.Values)
            {
                t.JoinTrans(this);
            }
            _InitLog("");
        }
        /// <summary>
        /// Sets the main table's physical name, view name, display name, alias and database, plus
        /// the default ordering used by its own queries.
        /// </summary>
        protected void SetMainTable(string tableName, string viewName = "", string tableNameDisp = "", string tableAlias = "", string dftOrderFlds = "", string db = "")
        {
            m_oMainTable.SetTableName(tableName, viewName, tableNameDisp, tableAlias, db);
            m_oMainTable.DftOrderFlds = dftOrderFlds;
        }
        /// <summary>
        /// 添加子表
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="getIt"></param>
        protected void AddSubTable(string tableName, string viewName = "",string tableNameDisp = "", string tableAlias = "", bool getIt = false,
            Enum_SaveAction saveAction = Enum_SaveAction.none, Enum_RelaType relaType = Enum_RelaType.One2Many, string db = "", string dftOrderFlds = "")
        {
            // A name already defined, in any case, is ignored, so the first definition and its
            // properties stay. Nothing is joined to the transaction here.
            if (!m_hSubTables.ContainsKey(tableName))
            {
                BOTable t = new BOTable();
                t.SetTableName(tableName, viewName, tableNameDisp, tableAlias, db);

                m_hSubTables.Add(tableName, t);                              
                m_hSubTableProp.Add(tableName, new _TableProp() { GetIt = getIt, SaveAction = saveAction, RelaType = relaType,DftOrderFlds = dftOrderFlds });
            }
        }
        /// <summary>
        /// Forwards to BOTable.AddField with dec 0, no inner type or collation, dftWhenNull true
        /// and noDftOfDatetime true. A strLen of 0 or more is the length or precision, and -1 means
        /// max.
        /// </summary>
        protected void AddFldInMain(string fldName, ESDataTypes dataType = ESDataTypes.ESString, string fldNameDisp = "", 
            string fldAlias = "", int strLen = 0/*大于等于0精度，-1表示max*/, bool isPk = false, CESEnum_SysId sysIdName = CESEnum_SysId.none, bool isReadonly = false, string fldExpr = "",
            string selfFk = "", int selfPrompt = 0,bool isAbstractFld = false,
            bool blobIsFile = true, string dftBlobFileName = "", bool noRead = false, bool isIdentity = false, bool isHierarchyid=false)
        {
            m_oMainTable.AddField(fldName, dataType, fldNameDisp, fldAlias, strLen, isPk, sysIdName, isReadonly, fldExpr, selfFk, selfPrompt,isAbstractFld, 
                blobIsFile, dftBlobFileName, dec: 0, innerType: "", collate: "", noRead: noRead, isIdentity: isIdentity, dftWhenNull: true, noDftOfDatetime: true,isHierarchyid:isHierarchyid);
        }

        /// <summary>
        /// Same as AddFldInMain for a sub table, but with no self-fk or prompt. The table must
        /// already be added, because the dictionary indexer throws KeyNotFoundException for an
        /// unknown name.
        /// </summary>
        protected void AddFldInSub(string tableName, string fldName, ESDataTypes dataType = ESDataTypes.ESString, string fldNameDisp = "",
            string fldAlias = "", int strLen = 0, bool isPk = false, CESEnum_SysId sysIdName = CESEnum_SysId.none, bool isReadonly = false, string fldExpr = "",
            bool blobIsFile = true, string dftBlobFileName = "", bool isAbstractFld = false, bool noRead = false, bool isIdentity = false, bool isHierarchyid=false)
        {
            m_hSubTables[tableName].AddField(fldName, dataType, fldNameDisp, fldAlias, strLen, isPk, sysIdName, isReadonly, fldExpr, "", 0,isAbstractFld,
                blobIsFile, dftBlobFileName, dec: 0, innerType: "", collate: "", noRead: noRead, isIdentity: isIdentity, dftWhenNull: true, noDftOfDatetime: true,isHierarchyid:isHierarchyid);
        }
        /// <summary>
        /// 外建的主表和子表可以作为Sql的主表和子表， 外建的主表和子表的主键可以作为Sql语句的约束，而不必再添加一对多的关系restrict_FK
        /// </summary>
        /// <param name="subTable"></param>
        /// <param name="delAction"></param>
        /// <param name="updAction"></param>
        protected void AddFk(string subTable, string pks, string fks,
            Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {
            // Declares a relation from the main table to subTable. pks and fks are comma-separated
            // column lists paired by position.
            _AddFk("",subTable, pks, fks, delAction, updAction);
        }
        /// <summary>
        /// 指定父子表
        /// </summary>
        /// <param name="fatherTable"></param>
        /// <param name="subTable"></param>
        /// <param name="pks"></param>
        /// <param name="fks"></param>
        /// <param name="delAction"></param>
        /// <param name="updAction"></param>
        ///【SubTable不能指定父表。修改add/set 的保存顺序】
        protected void AddFk(string fatherTable, string subTable, string pks, string fks,
            Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {
            // Declares a relation whose father is the sub table fatherTable. The father's own
            // relation should be declared first so this one can be placed before it.
            _AddFk(fatherTable, subTable, pks, fks, delAction, updAction);
        }
        /// <summary>
        /// Pair-list form: pairs alternates father key and sub fk names, for example
        /// ("id","orderid","ver","orderver"). An odd count makes the builder read past the end of
        /// the array and throw IndexOutOfRangeException.
        /// </summary>
        protected void AddFk_nouse(string subTable, params string[] pairs)
        {
            _AddFk( subTable, Enum_DelAction.cascade, Enum_DelAction.none, pairs);
        }
        protected void AddFk_nouse(string subTable, Enum_DelAction delAction, params string[] pairs)
        {
            _AddFk(subTable, delAction, Enum_DelAction.none, pairs);
        }
        protected void AddFk_nouse(string subTable, Enum_DelAction delAction, Enum_DelAction updAction,params string[] pairs)
        {
            _AddFk(subTable, delAction, updAction, pairs);
        }
        /// <summary>
        /// Restrict relation from the main table in pair-list form. restrictDesc becomes its custom
        /// error code.
        /// </summary>
        protected void AddRestrictFk_nouse(string subTable, int restrictDesc, params string[] pairs)
        {
            var x = _AddFk(subTable, Enum_DelAction.restrict, Enum_DelAction.none, pairs);
            x.RestrictErrCode = restrictDesc;
        }
        /// <summary>
        /// Restrict relation from the main table given as comma lists. restrictDesc becomes
        /// RestrictErrCode, so a nonzero value replaces the generic restrict_delete message.
        /// </summary>
        protected void AddRestrictFk(string subTable, int restrictDesc, string pks, string fks)
        {
            var x = _AddFk("",subTable, pks, fks, Enum_DelAction.restrict);
            x.RestrictErrCode = restrictDesc;
        }
        /// <summary>
        /// Pair-list relation with the main table as father.
        /// </summary>
        private _Rela _AddFk(string subTable, Enum_DelAction delAction, Enum_DelAction updAction,params string[] pairs)
        {
            return _AddFk( subTable, "", delAction, updAction, pairs);
        }
        /// <summary>
        /// Builds a relation from pairs without lowercasing the names. With a father table, the
        /// relation is inserted just before the relation whose sub table is that father. When no
        /// such relation exists yet, this relation goes only into m_hFk and not into m_lRelations,
        /// so the father's relation must be declared first.
        /// </summary>
        private _Rela _AddFk(string subTable,string fatherTable, Enum_DelAction delAction, Enum_DelAction updAction, params string[] pairs)
        {

            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = delAction;
            rela.UpdAction = updAction;
            rela.FatherTableName = fatherTable;
            if (m_hSubTables.ContainsKey(subTable))
            {
                rela.Db = m_hSubTables[subTable].Db;
            }

            for (int i = 0; i < pairs.Length; i += 2)
            {
                rela.Pks.Add(pairs[i]);
                rela.Fks.Add(pairs[i + 1]);
            }
            if (string.IsNullOrEmpty(fatherTable))
            {
                m_lRelations.Add(rela);
            }
            else//指定父表时，排在父子关系之前
            {
                for (int i = 0; i < m_lRelations.Count; i++)
                {
                    if (m_lRelations[i].SubTableName == fatherTable)
                    {
                        m_lRelations.Insert(i, rela);
                        break;
                    }
                }
            }

            // m_hFk keeps the first relation declared for each sub table. Later relations for the
            // same sub table can be reached only through m_lRelations.
            if (!m_hFk.ContainsKey(subTable))
            {
                m_hFk.Add(subTable, rela);
            }
            return rela;
        }

        /// <summary>
        /// Comma-list form: names are lowercased and split on commas without trimming. "Id,Ver" and
        /// "OrderId,OrderVer" give Pks [id, ver] and Fks [orderid, orderver], while "id, ver" would
        /// keep a leading space in the second name.
        /// </summary>
        private _Rela _AddFk(string fatherTable,string subTable, string pks, string fks,
           Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {

            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = delAction;
            rela.UpdAction = updAction;
            rela.FatherTableName = fatherTable;
            if (m_hSubTables.ContainsKey(subTable))
            {
                rela.Db = m_hSubTables[subTable].Db;
            }
        
            string[] a = pks.ToLower().Split(cstSplitChar);
            string[] b = fks.ToLower().Split(cstSplitChar);
            rela.Pks.AddRange(a);
            rela.Fks.AddRange(b);
            
            if (!m_lRelations.Contains(rela))
            {//虽然Fk定义了只能一次，但设计时产生了多个错误，例如父子表相反了，但内存中并不清楚，致使被多次调用，注意加此行防止重复
                if (string.IsNullOrEmpty(fatherTable))
                {
                    m_lRelations.Add(rela);
                }
                else
                {
                    // Placed before the father's relation. If the father has no relation yet, the
                    // check below appends this relation at the end instead.
                    for (int i = 0; i < m_lRelations.Count; i++)
                    {
                        if (m_lRelations[i].SubTableName == fatherTable)
                        {
                            m_lRelations.Insert(i, rela);
                            break;
                        }
                    }
                    if (!m_lRelations.Contains(rela))
                    {
                        m_lRelations.Add(rela);
                    }
                }
            }
            if (!m_hFk.ContainsKey(subTable))
            {
                m_hFk.Add(subTable, rela);
            }
            return rela;
        }
        protected void AddFk_nouse(string fatherTable, string subTable, Enum_DelAction delAction,params string[] pairs)
        {
            _AddFk(subTable,fatherTable,delAction, Enum_DelAction.none,pairs);
        }
        /// <summary>
        /// 指定父子表，parent/child ralationship
        /// </summary>
        /// <param name="fatherTable"></param>
        /// <param name="subTable"></param>
        /// <param name="delAction"></param>
        /// <param name="updAction"></param>
        /// <param name="pairs"></param>
        protected void AddFk_nouse(string fatherTable, string subTable, Enum_DelAction delAction, Enum_DelAction updAction, params string[] pairs)
        {
            _AddFk(subTable,fatherTable, delAction, updAction, pairs);
        }
        /// <summary>
        /// 专门添加实际表的关系，此关系在删除时用到方便查找
        /// </summary>
        /// <param name="subTable"></param>
        /// <param name="pkFld"></param>
        /// <param name="fkFld"></param>
        protected void AddActualFk(string subTable, string pkFld, string fkFld)
        {
            // Records a relation to a physical table that only Delete uses. It goes into
            // m_lActualRelations, not m_lRelations or m_hFk, so it never enters joins or where
            // chains. _DelActualRela treats fkFld as a comma-separated list of main key values and
            // removes each deleted key from it.
            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = Enum_DelAction.cascade;
            rela.UpdAction = Enum_DelAction.cascade;
            rela.Pks.Add(pkFld.ToLower());
            rela.Fks.Add(fkFld.ToLower());

            m_lActualRelations.Add(rela);
        }
        protected void AddAk(string tableName, string akFlds)
        {
            // An empty tableName means the main table. An unknown sub table name is ignored
            // without error.
            BOTable t = null;
            if (string.IsNullOrEmpty(tableName))
            {
                t = MainTable;
            }
            else if (!m_hSubTables.ContainsKey(tableName))
            {
                return;
            }
            else
            {
                t = SubTable(tableName);
            }
            t.AddAk(akFlds);
        }
        protected string SubTablesToGet_()
        {
            // Joins with commas the names of sub tables whose GetIt is set, in dictionary
            // enumeration order. An empty result makes GetOne and GetList load the main table
            // only.
            string s = "";
            foreach (string tname in m_hSubTableProp.Keys)
            {
                if (m_hSubTableProp[tname].GetIt)
                {
                    if (s != "")
                    {
                        s += ",";
                    }
                    s += tname;
                }
            }
            return s;
        }
        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="funcName">errid或者函数名，用于记录：例如SaveWithCommit/Exec</param>
        /// <param name="opDesc"></param>
        /// <param name="appNo"></param>
        /// <param name="logType"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="wiId"></param>
        /// <param name="commit"></param>
        /// <returns></returns>
        protected bool LogAction(int funcName, string opDesc = "", CESEnum_AppNo appNo = CESEnum_AppNo.ExcelClient, CESEnum_LogType logType = CESEnum_LogType.UserOperation, string rtId = "",
          string rcId = "", string wiId = "", bool commit = false, string appDb = "")
        {
            // Resolves the numeric code to its message text with GetErrMsg, then logs that text as
            // the function name.
            string errDesc = GetErrMsg(funcName);
            return LogAction(errDesc, opDesc, appNo, logType, rtId, rcId, wiId, commit,appDb);
        }
        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="funcName"></param>
        /// <param name="opDesc"></param>
        /// <param name="appNo"></param>
        /// <param name="logType"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="wiId"></param>
        /// <param name="commit"></param>
        /// <returns></returns>
        protected bool LogAction(string funcName, string opDesc = "", CESEnum_AppNo appNo = CESEnum_AppNo.ExcelClient, CESEnum_LogType logType = CESEnum_LogType.UserOperation, string rtId = "",
            string rcId = "", string wiId = "",bool commit = false, string appDb = "")
        {
            // The log table holds a single row and i is its index. ClearValues empties the
            // previous entry first, so it is not inserted a second time.
            int i = 0;
            m_oLogTable.ClearValues();
            bool bSelfTrans = false;
            try
            {
                // An OpDesc longer than 2000 characters is cut to its first 2000 before it is
                // stored.
                if (opDesc.Length > 2000)
                {
                    opDesc = opDesc.Substring(0, 2000);
                }
                // With commit set, BeginTrans records in bSelfTrans whether this call opened the
                // transaction, and the finally block passes that flag back to base.EndTrans.
                if (commit)
                {
                    BeginTrans(ref bSelfTrans);
                }
                string strLogId = "";
                if (appDb != "" && m_oDba.db == "ESSystem")//主要用于License.LogAction,切换到操作的数据库获得stmgr的sysid,因为stmgr在column时才赋值
                {
                    // The log id is drawn through a separate accessor, created from the connection
                    // state with its db set to appDb, so the id comes from that application
                    // database rather than the one connected.
                    CESTypeConnState tmp = this.st;
                    tmp.db = appDb;
                    strLogId = DBHelper.GetSysId_s(DBHelper.CreateDba(tmp, ""), CESEnum_SysId.SysIdLogId, 1);
                }
                else
                {
                    strLogId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLogId, 1);
                }
                m_oLogTable.SetFldValue("LogId", strLogId, i);
                m_oLogTable.SetFldValue("SesId", m_oConnState.loginInfo.sesId, i);
                m_oLogTable.SetFldValue("UserId", m_oConnState.loginInfo.userId, i);
                m_oLogTable.SetFldValue("UserLogin", m_oConnState.loginInfo.userLogin, i);
                m_oLogTable.SetFldValue("UserName", m_oConnState.loginInfo.userName, i);
                m_oLogTable.SetFldValue("Computer", m_oConnState.clientInfo.computerName, i);
                m_oLogTable.SetFldValue("Ip", m_oConnState.clientInfo.ip, i);
                m_oLogTable.SetFldValue("AgentId", m_oConnState.loginInfo.agentId, i);
                m_oLogTable.SetFldValue("AgentLogin", m_oConnState.loginInfo.agentLogin, i);
                m_oLogTable.SetFldValue("AgentName", m_oConnState.loginInfo.agentName, i);
                m_oLogTable.SetFldValue("AppNo", m_oConnState.loginInfo.appNo, i);
                m_oLogTable.SetFldValue("LoginType", m_oConnState.loginInfo.loginType, i);
                // OpTime is stored as plainText holding the DBMS's own current date-time function
                // text from dbFuncSpec, not a value taken on the client.
                m_oLogTable.SetFldValue("OpTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), i,false,null,Enum_FldValueState.plainText);
                m_oLogTable.SetFldValue("LogType", logType, i);
                m_oLogTable.SetFldValue("FuncName", funcName, i);
                // An empty description falls back to the function name.
                m_oLogTable.SetFldValue("OpDesc", (opDesc == "") ? funcName : opDesc, i);
                m_oLogTable.SetFldValue("RtId", rtId, i);
                m_oLogTable.SetFldValue("RcId", rcId, i);
                m_oLogTable.SetFldValue("WiId", wiId, i);
                // All rows (-1) are inserted without a uniqueness check. On failure the log
                // table's error is copied to this object.
                if (!m_oLogTable.Add2DB(-1, "", false))
                {
                    SetErr(m_oLogTable.ErrInfo);
                    return false;
                }
                // Without commit, the row stays in the caller's pending transaction and true is
                // returned at once.
                if (commit)
                {
                    return CommitTrans(ref bSelfTrans);
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception becomes this object's error and a false result. The finally block
                // still ends a transaction this call opened.
                SetErr(e);
                return false;
            }
            finally
            {
                base.EndTrans(bSelfTrans);
            }
        }
        protected string GetDisplayName(Enum_DispName resourceId)
        {
            // The enum form forwards its numeric value.
            return GetDisplayName((int)resourceId);
        }
        //2.5版本使用，不兼容。
        protected string GetDisplayName(int resourceId)
        {
            // Zero means no resource and gives an empty string. A lookup that throws also yields
            // an empty string, so callers cannot tell a failed lookup from an empty text.
            if (resourceId == 0)
            {
                return "";
            }
            string strRt = "";
            try
            {
                strRt = ResourceExternal.ErrMsg(resourceId);
            }
            catch
            {
                strRt = "";
            }
            return strRt;
        }
        protected string GetErrMsg2(int errcode, params string[] paras)
        {
            // Passes the code and its parameters to ResourceExternal.ErrMsg2 for the formatted
            // message.
            return ResourceExternal.ErrMsg2(errcode, paras);
        }
      
        protected void ClearValues()
        {
            // Empties the row data of the main table and of each defined sub table. ClearFilter
            // and ClearValuesAndFilter below do the same for filters, and for both together.
            m_oMainTable.ClearValues();
            foreach (BOTable t in m_hSubTables.Values)
            {
                t.ClearValues();
            }
        }
        protected void ClearFilter()
        {
            m_oMainTable.ClearFilter();
            foreach (BOTable t in m_hSubTables.Values)
            {
                t.ClearFilter();
            }
        }
        public void ClearValuesAndFilter()
        {
            m_oMainTable.ClearValuesAndFilter();
            foreach (var tuple in m_hSubTables)
            {
                tuple.Value.ClearValuesAndFilter();
            }          
        }
        /// <summary>
        /// 主表字段
        /// </summary>
        /// <param name="fldName"></param>
        /// <returns></returns>
        protected T GetMainFldValue<T>(string fldName)
        {
            // Reads row 0 of the main table, the row GetOne loads.
            return m_oMainTable.GetFldValue<T>(fldName, 0, false);
        }
        /// <summary>
        /// 赋值主表时会自动赋值子表，子表赋值请用SetSubFldValue
        /// </summary>
        /// <param name="fldName"></param>
        /// <param name="v"></param>
        protected void SetMainFldValue(string fldName, object v)
        {
            // Sets row 0 of the main table, then pushes the same value into the fk column of every
            // existing row of each defined sub table whose relation lists this field in Pks,
            // compared without case. Example: with Pks [id], Fks [orderid] and three sub rows,
            // SetMainFldValue("Id", 5) sets orderid to 5 in rows 0 to 2. Rows added afterwards are
            // not touched.
            m_oMainTable.SetFldValue(fldName, v, 0);           
            //设置子表中的该字段的值            
            foreach (_Rela rela in m_lRelations)
            {
                // Relations to physical tables that are not defined sub tables are skipped,
                // because there are no in-memory rows to fill.
                if (m_hSubTables.ContainsKey(rela.SubTableName))
                {
                    for (int i = 0; i < rela.Pks.Count; i++)
                    {//如果是外键字段
                        if (rela.Pks[i].ToLower() == fldName.ToLower())
                        {
                            BOTable t = m_hSubTables[rela.SubTableName];
                            for (int j = 0; j < t.RecordNum; j++)
                            {
                                t.SetFldValue(rela.Fks[i], v, j);
                            }
                        }
                    }
                }
            }
        }        
        protected void SetSubFldValue(string tname, string fldName, object v, int index = 0)
        {
            // Writes one row of a defined sub table. An unknown name throws KeyNotFoundException
            // from the indexer, and no key propagation takes place.
            this.m_hSubTables[tname].SetFldValue(fldName, v, index);            
        }
       /// <summary>
       /// filterInMainOnly=true，加载From主表的所有子表数据；否则filterInMainOnly=false时，从主表/sub表查询出数据集，再查询子表数据集
       /// </summary>
        protected bool GetOne(bool simpleMain = false, string subTableNames = "", string mainFlds = "", bool filterInMainOnly = true, bool onlyGetMainTable = false)
        {
            //hSubTables中包括几个子表，就执行几次条件。当前子表的记录集中的数据是符合条件的数据
            ClearValues();
            
            // Loads the first main record and then its sub tables. All values were cleared just
            // before, so a failed or empty read leaves nothing from the previous load. simpleMain
            // reads only key fields unless mainFlds names fields, and filterInMainOnly false lets
            // sub table filters narrow the main query through joins.
            IESRecordset rs = null;
            try
            {                
                bool bOk = false;                                
                // onlyGetMainTable only stops the default GetIt list from being used. Names passed
                // in subTableNames are still loaded.
                if (!onlyGetMainTable)
                {
                    if (subTableNames == "")
                        subTableNames = SubTablesToGet_();
                }
                
                // getFirstRec is true here, so only one main row is read.
                bOk = _GetMainTable(true, filterInMainOnly, simpleMain, false, "", mainFlds);
                if (!bOk)
                {
                    return false;
                }
                // No matching main record counts as success, with every sub table left empty.
                if (m_oMainTable.RecordNum == 0)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(subTableNames))
                {
                    return true;
                }
                string[] tables = subTableNames.Split(',');

                // Several sub tables are queued into one batch unless the accessor is OleDb. A
                // single table is queried directly.
                bool hasBatchQry = ((tables.Length > 1) && (m_oDba.DBMSType != DBMSTypes.OleDb));
                if (hasBatchQry)
                {
                    m_oDba.BeginQueryBatch();
                }

                // With a main filter, each sub table query repeats the filter and its joins.
                // Without one, sub rows are selected by the keys of main row 0.
                bool bFilterExists = this.MainTable.HasFilter_();
                foreach (string tableName in tables)
                {
                    if (bFilterExists)
                    {
                        bOk = GetSubTableByFilter(tableName);
                    }
                    else
                    {
                        bOk = GetSubTableByPk(tableName, 0);
                    }
                    if (!bOk)
                    {
                        return false;
                    }
                }
                // Batch results come back in queue order. _GetSubTable queues exactly one query
                // per table and does not read it while inQryBatch is set, so result i belongs to
                // tables[i].
                if (hasBatchQry)
                {
                    if (!m_oDba.ExecQueryBatch())
                    {
                        // A failed batch throws here, and the catch below turns that into SetErr
                        // and a false result.
                        throw new ESDBException(m_oDba.errDescription);
                    }
                    if (m_oDba.rsListLengh > 0)
                    {
                        BOTable subTable;
                        for (int i = 0; i < m_oDba.rsListLengh; i++)
                        {
                            rs = m_oDba.get_rsListItem(i);
                            subTable = SubTable(tables[i]);
                            if (!subTable.GetListFromRs(rs))
                            {
                                SetErr(subTable.ErrInfo);
                                return false;
                            }
                        }
                        
                        m_oDba.ClearRsList();
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }                                
            }

        }
        /// <summary>
        /// 主要是按SQL条件查出主表
        /// </summary>
        /// <param name="getFirstRec"></param>
        /// <param name="filterInMainOnly"></param>
        /// <param name="getPkOnly"></param>
        /// <param name="append"></param>
        /// <param name="orderBy"></param>
        /// <param name="getFlds"></param>
        /// <param name="hasDistinct"></param>
        /// <returns></returns>
        internal bool _GetMainTable(bool getFirstRec = false, bool filterInMainOnly = true, bool getPkOnly = false, bool append = false, string orderBy = "", string getFlds = "", bool hasDistinct = false)
        {
            // An explicit getFlds wins. Otherwise getPkOnly limits the select list to the main key
            // fields, and an empty list means all fields.
            string s = getFlds;
            if (getFlds == "")
            {
                if (getPkOnly)
                {
                    s = m_oMainTable.PkFlds;
                }

            }
            bool bOk = true;
            // Main-only mode leaves the query to BOTable: GetOne for the first record, or GetList
            // with orderBy and append. Sub table filters play no part in this mode.
            if (filterInMainOnly)
            {
                if (getFirstRec)
                {
                    bOk = m_oMainTable.GetOne(s);
                }
                else
                {
                    bOk = m_oMainTable.GetList(false, s, orderBy, append);
                }
                if (!bOk)
                {
                    SetErr(m_oMainTable.ErrInfo);
                }
                return bOk;
            }
            IESRecordset rs = null;
            try
            {
                cESParams arrW = new cESParams();
                string w = "";
                // Joined mode: _GetMainPrepare rebuilds the from part, the where clause and the
                // parameters from the main filter and from each filtered sub table.
                string tmpFrom = _FromPart(this.m_oMainTable, true);
                bool dummy = false;
                _GetMainPrepare(ref tmpFrom, ref w, ref arrW, ref dummy);

                // When sub tables were joined, field and order names are prefixed with the main
                // view name so columns shared with joined tables are not ambiguous. For example,
                // orderBy "a,b" with view V becomes "V.a,V.b".
                if (dummy)
                {
                    s = MainTable.FldNames(EnumFldPrefix.viewName, false, false, false, false, s, false, false, false, true);
                    if (!string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = MainTable.ViewName + "." + orderBy.Replace(",", "," + MainTable.ViewName + ".");
                    }
                }
                else if (string.IsNullOrEmpty(s))
                {
                    // A single-table query with no field list selects every column.
                    s = "*";
                }
                string strSql = SqlHelper.MakeSql(s, tmpFrom, w, orderBy, false, hasDistinct);
                rs = m_oDba.ExecQuery(strSql, arrW);
                // Inside a query batch the statement is only queued. The caller reads the results
                // after ExecQueryBatch, so rs is not read here.
                if (!m_oDba.inQryBatch)
                {
                    // Passes 1 when only the first record is wanted and 0 otherwise.
                    bOk = m_oMainTable.GetListFromRs(rs, append, getFirstRec ? 1 : 0);

                    if (!bOk)
                    {
                        SetErr(MainTable.ErrInfo);
                    }
                }
                return bOk;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }
            }           
        }
        /// <summary>
        /// 组织主表查询的from子句和where子句
        /// </summary>
        /// <param name="fromPart"></param>
        /// <param name="where"></param>
        /// <param name="arrW"></param>
        /// <param name="fromMultiTable"></param>
        private void _GetMainPrepare(ref string fromPart, ref string where, ref cESParams arrW, ref bool fromMultiTable)
        {           
            
            // All four outputs are reset, so any values passed in are discarded.
            arrW = new cESParams();
            where = "";
            fromPart = _FromPart(this.m_oMainTable, true);
            fromMultiTable = false;
            #region 主表查询语句
            //主表查询：where子句组织
            where = this.m_oMainTable.GetWherePartByFilter(ref arrW, EnumFldPrefix.viewName);

            #endregion

            #region 子表的影响：
            //依次合并子表的查询语句--如果存在多表关联，则使用多表关联查找，这样可以使用数据库Table的视图字段，例如枚举的名称                            
            string tmpWhere = "";
            // Each sub table with a filter adds its condition with and, adds its join chain back
            // to the main table to the from part, and appends the pk=fk chain. Example: main
            // filter V.state=@p and sub filter S.qty>@q on a relation id=orderid give V.state=@p
            // and S.qty>@q and V.id=S.orderid.
            foreach (BOTable tsub in m_hSubTables.Values)
            {
                tmpWhere = tsub.GetWherePartByFilter(ref arrW, EnumFldPrefix.viewName);
                if (tmpWhere != "")
                {
                    if (where == "")
                    {
                        where = tmpWhere;
                    }
                    else
                    {
                        where = where + " and " + tmpWhere;
                    }
                    Pubfunc.f_mergeSet(_FromPartOfMainAndSub(tsub, true), ref fromPart, cstSplitChar);
                    // fromMultiTable tells callers that the select list must be qualified by view
                    // name.
                    fromMultiTable = true;
                    where = _sqlWherePkEqFk(tsub.TableName, where, true);
                }

            } 
            #endregion            
        }
       /// <summary>
       /// 【filterInMainOnly=true时, orderBy/getFlds条目需用括号括起来，符合以‘(’开头判断】
       /// </summary>
       /// <param name="filterInMainOnly"></param>
       /// <param name="getPkOnly"></param>
       /// <param name="orderBy"></param>
       /// <param name="getFlds"></param>
       /// <param name="getFirstRec"></param>
       /// <param name="asAlias"></param>
       /// <param name="distinct"></param>
       /// <returns></returns>
        protected IESRecordset GetMainRs(bool filterInMainOnly = true, bool getPkOnly = false, string orderBy = "", string getFlds = "", bool getFirstRec = false, bool asAlias = true, bool distinct = false)
        {
            // Returns an open recordset that the caller must close and dispose. null means
            // failure, with the error set.
            string s = getFlds;
            if (getFlds == "")
            {
                if (getPkOnly)
                {
                    s = m_oMainTable.PkFlds;
                }
            }
            if (filterInMainOnly)
            {
                // Main-only mode delegates to BOTable.GetRs with the distinct flag, field list,
                // order, row limit and alias choice.
                IESRecordset rs = MainTable.GetRs(distinct, s, orderBy, getFirstRec ? 1 : 0, asAlias);
                if (rs == null)
                {
                    SetErr(m_oMainTable.ErrInfo);
                }                
                return rs;
            }
            else
            {
                try
                {
                    cESParams arrW = new cESParams();
                    string w = "";
                    string tmpFrom = _FromPart(this.m_oMainTable, true);
                    
                    bool fromMultiTable = false;
                    //主表查询：where子句组织                    
                    w = this.m_oMainTable.GetWherePartByFilter(ref arrW, EnumFldPrefix.viewName);


                    //依次合并子表的查询语句--如果存在多表关联，则使用多表关联查找，这样可以使用数据库Table的视图字段，例如枚举的名称                            
                    string tmpWhere = "";
                    // Builds the same where clause and joins as _GetMainPrepare: each filtered sub
                    // table adds its condition, its join chain and its pk=fk chain.
                    foreach (BOTable tsub in m_hSubTables.Values)
                    {
                        tmpWhere = tsub.GetWherePartByFilter(ref arrW, EnumFldPrefix.viewName);
                        if (tmpWhere != "")
                        {
                            if (w == "")
                            {
                                w = tmpWhere;
                            }
                            else
                            {
                                w = w + " and " + tmpWhere;
                            }
                            Pubfunc.f_mergeSet(_FromPartOfMainAndSub(tsub, true), ref tmpFrom, cstSplitChar);
                            fromMultiTable = true;
                            w = _sqlWherePkEqFk(tsub.TableName, w, true);
                        }
                    }

                    // Joined queries qualify fields and orderBy with the main view name, adding
                    // aliases when asAlias is set. A single-table query with named fields is
                    // qualified as well, and one with no fields uses *.
                    if (fromMultiTable)
                    {
                        s = MainTable.FldNames(EnumFldPrefix.viewName, asAlias, false, false, false, s, true);
                        if (!string.IsNullOrEmpty(orderBy))
                        {
                            orderBy = MainTable.FldNames(EnumFldPrefix.viewName, false, false, false, false, orderBy);
                        }
                    }
                    else if (string.IsNullOrEmpty(s))
                    {
                        s = "*";
                    }
                    else
                    {
                        s = MainTable.FldNames(EnumFldPrefix.viewName, asAlias, false, false, false, s, true);
                    }
                    // getFirstRec becomes a row limit of 1, passed to MakeSql together with the
                    // DBMS type.
                    string strSql = SqlHelper.MakeSql(s, tmpFrom, w, orderBy, false, distinct, getFirstRec ? 1 : 0, 0, m_oDba.DBMSType);
                    return m_oDba.ExecQuery(strSql, arrW);
                }
                catch (Exception e)
                {
                    // Exceptions are stored as the error and reported as a null recordset.
                    SetErr(e);
                    return null;
                }
            }             
        }
       /// <summary>
       /// 
       /// </summary>
       /// <param name="filterInMainOnly">主表和从表分别查，根据主表查出的主键再查找从表中符合主键的记录，缺省行为</param>
       /// <param name="append"></param>
       /// <param name="orderBy"></param>
       /// <param name="selectMainOnly"></param>
       /// <param name="mainFlds"></param>
       /// <returns></returns>
        protected bool GetList(bool filterInMainOnly = true, bool append = false, string orderBy = "", bool selectMainOnly = false, string mainFlds = "",string subTableNames = "", bool hasDistinct = false, bool subHasDistinct = false)
        {
            
            // Loads all main records matching the filter and then the chosen sub tables. Unlike
            // GetOne, nothing is cleared first, and append adds rows to what the tables already
            // hold. selectMainOnly skips sub tables entirely, and explicit subTableNames replace
            // the GetIt list.
            IESRecordset rs = null;
            try
            {                
                bool bOk = false;
                string tmpSubtableNames = "";
                if (!selectMainOnly)
                {
                    if (!string.IsNullOrEmpty(subTableNames))
                    {
                        tmpSubtableNames = subTableNames;
                    }
                    else
                    {
                        tmpSubtableNames = SubTablesToGet_();
                    }
                }
                // hasDistinct applies to the main query, and subHasDistinct to each sub table
                // query.
                bOk = _GetMainTable(false, filterInMainOnly, false, append, orderBy, mainFlds, hasDistinct);
                if (!bOk)
                {
                    return false;
                }
                if (MainTable.RecordNum == 0)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(tmpSubtableNames))
                {
                    return true;
                }
                string[] tables = tmpSubtableNames.Split(cstSplitChar);
                bool hasBatchQry = ((tables.Length > 1) && (m_oDba.DBMSType != DBMSTypes.OleDb));
                if (hasBatchQry)
                {
                    m_oDba.BeginQueryBatch();
                }

                // mainRecIndex -1 makes _GetSubTable leave out the per-record key clause, so the
                // children of every matched main row load in one query per table.
                bool bFilterExists = MainTable.HasFilter_();
                for (int i=0;i<tables.Length;i++)
                {                    
                    if (bFilterExists)
                    {
                        bOk = GetSubTableByFilter(tables[i], append, subHasDistinct);
                    }
                    else
                    {
                        bOk = GetSubTableByPk(tables[i], -1, append, subHasDistinct);
                    }
                    if (!bOk)
                    {
                        return false;
                    }
                }
                if (hasBatchQry)
                {
                    // As in GetOne, a failed batch is reported as an error.
                    if (!m_oDba.ExecQueryBatch())
                    {
                        throw new ESDBException(m_oDba.errDescription);
                    }
                    if (m_oDba.rsListLengh > 0)
                    {
                        BOTable subTable;
                        for (int i = 0; i < m_oDba.rsListLengh; i++)
                        {
                            rs = m_oDba.get_rsListItem(i);
                            subTable = SubTable(tables[i]);
                            if (!subTable.GetListFromRs(rs, append))
                            {
                                SetErr(subTable.ErrInfo);
                                return false;
                            }
                        }
                        m_oDba.ClearRsList();
                    }
                }
                return bOk;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }
            }
        }
        protected string LocateInSubTable(string subTableName, int indexInMain = 0)
        {
            // Returns the comma-separated indexes of loaded sub rows whose fk text matches the key
            // text of main row indexInMain. Example: main row 0 with id 7 and sub rows with
            // orderid 7, 8 and 7 give "0,2". An empty main table, an index past its end, or a sub
            // table with no relation gives an empty string.
            if (MainTable.RecordNum == 0)
            {
                return "";
            }
            if (indexInMain > MainTable.RecordNum - 1)
            {
                return "";
            }
           
            if (!m_hFk.ContainsKey(subTableName))
            {
                return "";
            }
            bool bOk = true;
            string s = "";
            BOTable t = SubTable(subTableName);
            // Uses the first relation recorded for the sub table in m_hFk.
            _Rela rela = m_hFk[subTableName];
            for (int i = 0; i < t.RecordNum; i++)
            {
                bOk = true;
                for (int j = 0; j < rela.Pks.Count; j++)
                {
                    if (MainTable.GetFldText(rela.Pks[j], indexInMain) != t.GetFldText(rela.Fks[j], i))
                    {
                        bOk = false;
                        break;
                    }
                }
                if (bOk)
                {
                    if (s != "")
                    {
                        s += ",";
                    }
                    s += i.ToString();
                }
            }
            return s;
        }
        private bool _RestrictDelete()
        {
            //表中的数据，参照表中有数据时，出错
            IESRecordset rs = null;
            // For each restrict relation in order, counts the sub rows whose fk matches the main
            // rows' key values and stops at the first relation with any. The error names the
            // defined sub table's display name, or else the raw table name. Returns true when
            // deletion must be refused.
            try
            {
                bool bErr = false;
                string tDesc = "";
                cESParams arrW = new cESParams();
                foreach (_Rela rela in this.m_lRelations)
                {
                    if (rela.DelAction == Enum_DelAction.restrict)
                    {
                        arrW.Clear();
                        // The parameters come from the main table's current values for this
                        // relation.
                        arrW = _GetWhereParamsOfSubTable(rela);
                        rs = m_oDba.SelectTable(rela.SubTableName, "count(*)", arrW, "",rela.Db);
                        if (rs.get_fieldsInt(0) > 0)
                        {
                            bErr = true;
                            tDesc = rela.SubTableName;
                            if (!this.m_hSubTables.ContainsKey(rela.SubTableName))
                            {
                                break;
                            }
                            tDesc = m_hSubTables[rela.SubTableName].TableNameDisp;
                            break;
                        }
                    }
                }
                if (bErr)
                {
                    SetErr((int)ErrCode.restrict_delete, CESEnum_ErrType.UserError, tDesc);
                }
                return bErr;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose ();
                }
            }
            
        }
        /// <summary>
        /// 返回参照的主键值
        /// </summary>
        /// <param name="descFlds"></param>
        /// <param name="splitChar"></param>
        /// <returns></returns>
        protected string RestrictDeleteKeys(ref string restrictDesc, string descFlds = "", string splitChar = ",")
        {
            // Builds the main filter with table-name prefixes and runs the restrict check.
            // Descriptions of the blocking sub rows are appended to restrictDesc.
            cESParams arrW = new cESParams();
            string whereMain = this.MainTable.GetWherePartByFilter(ref arrW, EnumFldPrefix.tableName);
            string restrictKeys = "";
            _RestrictDelete(whereMain, arrW, ref restrictKeys, ref restrictDesc, descFlds, splitChar);
            return restrictKeys;
        }
        private bool _RestrictDelete(string whereMain, cESParams wherePara)
        {
            string restrictDesc = "";
            string restrictKeys = "";
            // Uses the main table's field list and a comma separator. Callers need only the true
            // or false result and the error it sets.
            return _RestrictDelete(whereMain,wherePara,ref restrictKeys,ref restrictDesc, this.MainTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, true), ",");
        }
        /// <summary>
        /// 按合法子表生成合法的from子句
        /// </summary>
        /// <param name="rela"></param>
        /// <returns></returns>
        private string _FromPartOfMainAndSub(_Rela rela,bool fromView = true)
        {
            // Builds a from list that starts with the main table, then adds the relation's sub
            // table, then each father table up the chain found through _GetFkOfSubTable, until a
            // relation has no father. With relations Main→A and A→B, starting at B gives Main, B,
            // A. The father chain must end at the main table, because a cycle would never stop.
            string tmpFromPart = "";
            string tmpResult = this.m_oMainTable._FromPart(fromView);
            _Rela tmpRelaR = rela;
            bool bContinue = true;
            string tmpTable = "";
            while (bContinue)
            {
                if (m_hSubTables.ContainsKey(tmpRelaR.SubTableName))
                {//子表
                    tmpFromPart = m_hSubTables[tmpRelaR.SubTableName]._FromPart(fromView);
                }
                else
                {//实际表
                    // A name that is not a defined sub table is a physical table: its bare name,
                    // or its database-qualified name with an alias when rela.Db is set.
                    tmpFromPart = string.IsNullOrEmpty(rela.Db)?tmpRelaR.SubTableName:(tmpRelaR.TableSpec(st.dbmsType) + " as " +tmpRelaR.SubTableName);
                }
                ESFrame.Pubfunc.f_appItemToList(tmpFromPart, ref tmpResult, ",", false);
                tmpTable = tmpRelaR.FatherTableName;
                if (!string.IsNullOrEmpty(tmpTable))
                {
                    bContinue = _GetFkOfSubTable(tmpTable, ref tmpRelaR);
                }
                else
                {
                    bContinue = false;
                }
            }
            return tmpResult;

        }
        
        private string _FromPartOfMainAndSub(string subtableName, bool fromView = false,bool withAs = true)
        {
            // An unknown sub table name gives an empty from part.
            if (!m_hSubTables.ContainsKey(subtableName))
            {
                return "";
            }
            BOTable tab = SubTable(subtableName);
            return _FromPartOfMainAndSub(tab, fromView,withAs);
        }
        /// <summary>
        /// Puts the main from part first, then t, then each father that is itself a defined sub
        /// table. The walk stops at a relation whose father is the main table or a physical table,
        /// or where no relation is found.
        /// </summary>
        private string _FromPartOfMainAndSub(BOTable t, bool fromView = false, bool withAs = true)
        {
            //是主表
            string result = this.m_oMainTable._FromPart(fromView, withAs);
            _Rela rela = null;
            //先查子表的表名，表加别名
            BOTable tab = t;
            string ftable = "";
            while (tab!=null)
            {
                Pubfunc.f_appItemToList(tab._FromPart(fromView, withAs), ref result);
                bool b = (_GetFkOfSubTable(tab.TableName, ref rela));//父子表关系在此处存储，m_lRelations不方便查找father
                tab = null;
                if (b)
                {
                    ftable = rela.FatherTableName;
                    if (!string.IsNullOrEmpty(ftable) && m_hSubTables.ContainsKey(ftable))
                    {
                        tab = SubTable(ftable);
                    }
                }
            }
            return result;
        }
       /// <summary>
       /// 表名的名称除了包含FatherTable，还包括别名，最终形式“表名 1as1,表名2as2”形式
       /// </summary>
       /// <param name="t"></param>
       /// <param name="fromView"></param>
       /// <param name="withAs"></param>
       /// <returns></returns>
        private string _FromPart(BOTable t, bool fromView = false, bool withAs = true)
        {
            //是主表
            return t._FromPart(fromView, withAs);
        }
        
        /// <summary>
        /// whereMain包括了全部主表的查询字段
        /// </summary>
        /// <param name="whereMain"></param>
        /// <returns></returns>
        private bool _RestrictDelete(string whereMain,cESParams wherePara,ref string restrictKeys,ref string restrictDesc,string descFlds = "",string splitChar = ",")
        {
            //更新sql中的where语句再执行
            IESRecordset rs = null;
            // Queries each restrict relation in list order, using the main where plus the pk=fk
            // chain, and stops at the first relation that returns rows. Each blocking row is
            // summarized by DBHelper.RecAbstract and appended to restrictDesc, separated by
            // splitChar, after any text the caller passed in. Returns true when deletion must be
            // refused.
            try
            {               
                string tmpSql = "";
                string tmpWhere = "";
                bool bAnyErr = false;
                string tmpFailDesc="";                               
                string recDescFlds = "";
                string tmpFlds = "";
                string tmpRecDesc = "";
                BOTable sub = null;
                string[] fldArr = null;
                int pos = 0;
                foreach (_Rela rela in this.m_lRelations)
                {
                    if (rela.DelAction == Enum_DelAction.restrict)
                    {
                        // For a defined sub table, the select list is its key-related fields with
                        // table-name prefixes, with a wider list used when none of those fields is
                        // visible.
                        if (m_hSubTables.ContainsKey (rela.SubTableName))
                        {
                            sub = SubTable(rela.SubTableName);
                            tmpFlds = sub.FldNames(EnumFldPrefix.tableName, false, false, true,false,"",true,true);
                            if(string.IsNullOrEmpty(tmpFlds))//如果主键字段都是设计界面中不可见，仍然查询出来。
                            {
                                 tmpFlds = sub.FldNames(EnumFldPrefix.tableName, false, false, true, false, "", true);
                            }
                        }
                        // The description columns are the select items, with any "x as alias"
                        // reduced to the alias. For example, "T.code as code" yields code.
                        fldArr = tmpFlds.Split(cstSplitChar);
                        recDescFlds = "";
                        for (int i = 0; i < fldArr.Length; i++)
                        {
                            pos = fldArr[i].IndexOf(" as ");
                            if (pos >= 0)
                            {//字段列表有别名不处理，只处理字段名
                                Pubfunc.f_appItemToList(fldArr[i].Substring (pos+4), ref recDescFlds);
                            }
                            else
                            {
                                Pubfunc.f_appItemToList(fldArr[i], ref recDescFlds);
                            }
                        }
                        tmpWhere = whereMain;
                        // whereMain is copied before the chain is appended, so each relation
                        // starts from the main condition alone.
                        this._sqlWherePkEqFK(rela, ref tmpWhere);                        
                        tmpSql = "select " + tmpFlds + " from " + this._FromPartOfMainAndSub(rela, false);
                        if (tmpWhere != "")
                        {
                            tmpSql = string.Format("{0} where {1}",tmpSql,tmpWhere);
                        }
                        rs = m_oDba.ExecQuery(tmpSql, wherePara);
                        if (rs.rowCount > 0)
                        {
                            bAnyErr = true;
                            tmpFailDesc = rela.SubTableName;
                            if (this.m_hSubTables.ContainsKey(rela.SubTableName))
                            {
                                tmpFailDesc = m_hSubTables[rela.SubTableName].TableNameDisp;
                            }
                            while (!rs.eof)
                            {
                                if (restrictDesc != "")
                                {
                                    restrictDesc = restrictDesc + splitChar;
                                }
                                tmpRecDesc = DBHelper.RecAbstract(rs, recDescFlds, m_oDba.DBMSType, false, ",");
                                restrictDesc = restrictDesc + tmpRecDesc;
                                rs.MoveNext();
                            }
                            if (rela.RestrictErrCode == 0)
                            {
                                SetErr((int)ErrCode.restrict_delete, CESEnum_ErrType.UserError, tmpFailDesc);
                            }
                            else
                            {
                                SetErr(rela.RestrictErrCode, CESEnum_ErrType.Customed, restrictDesc);
                            }
                            break;
                        }
                    }
                }
                return bAnyErr;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }                
            }
        }
        
        protected bool Delete(bool byFilter = false, bool commit = true, bool checkRestrict = true)
        {
            //按过滤或按指针定位的记录删除            
            bool bSelfTrans = false;
            // Deletes main records and their dependents in one transaction. The restrict check
            // runs first, then each relation in m_lRelations order, then the physical-table
            // relations, and the main table last, so earlier statements can still join to the main
            // rows they depend on. byFilter uses the main filter; otherwise the keys of the
            // current main record or records are used.
            try
            {
                cESParams arrW = new cESParams();
                string whereMain = "";
                if (byFilter)
                {
                    whereMain = this.m_oMainTable.GetWherePartByFilter(ref arrW, EnumFldPrefix.tableName);
                    if (string.IsNullOrEmpty(whereMain))
                    {
                        whereMain = "1=2";//加此防止全删
                    }
                    // Physical-table cleanup reads main key values from memory, so when such
                    // relations exist the matching main rows are loaded first with their key
                    // fields only.
                    if (m_lActualRelations.Count > 0)
                    {
                       this.m_oMainTable.GetList(false,m_oMainTable.PkFlds);//删除时，应该按过滤能取出数据，但过滤只能取一次，函数中取两次，此行是填充所有数据，而不是过滤                        
                    }
                }
                else
                {
                    whereMain = this.m_oMainTable.GetWherePartByPk(ref arrW, EnumFldPrefix.tableName);
                }

                string whereSub = whereMain;                

                string sqlDelete = "";
                string fkVal = "";
                string fromPart = "";
                string deleteTable = "";
                // The restrict check runs before the transaction is opened. A refusal returns
                // false with the error already set and nothing deleted.
                if (checkRestrict && _RestrictDelete(whereMain,arrW))
                {
                    return false;
                }
                if (commit)
                {
                    BeginTrans(ref bSelfTrans);
                }
                BOTable t = null;
                    
                foreach (var rela in this.m_lRelations)
                {
                    if (rela.DelAction == Enum_DelAction.none)
                    {
                        continue;
                    }
                    // Each relation gets its own where clause, the main condition plus the pk=fk
                    // chain from this sub table up to the main table, and a from part covering the
                    // same chain.
                    deleteTable = rela.SubTableName;                    
                    whereSub = whereMain;
                    this._sqlWherePkEqFK(rela, ref whereSub);
                    fromPart = _FromPartOfMainAndSub(rela, false);
                    switch (rela.DelAction)
                    {
                        case Enum_DelAction.cascade:
                            // This multi-table delete text is kept only for Access; for every
                            // other DBMS it is replaced below.
                            sqlDelete = "delete " + deleteTable + " from " + fromPart ;
                            if (whereSub != "")
                            {
                                sqlDelete = sqlDelete + " where " + whereSub;
                            }
                            
                            // DBHelper.InsertData2_d_ receives the same target, from part, where
                            // and parameters before any row is removed.
                            DBHelper.InsertData2_d_(this.m_oDba, this.st, rela.Db, deleteTable, fromPart, whereSub, arrW);
                            // Other DBMSs get a correlated form: the target leaves the from list
                            // and becomes the outer table. With from Main,A,B and target B this
                            // gives delete from B where exists (select * from Main,A where ...).
                            // An empty where becomes 1=1.
                            if (m_oDba.DBMSType != DBMSTypes.Access)
                            {
                                string tableWithAlias;                                
                                if (m_hSubTables.ContainsKey(rela.SubTableName))
                                {
                                    tableWithAlias = SubTable(rela.SubTableName)._FromPart(false);
                                }
                                else//是实际表
                                {                                    
                                    tableWithAlias = string.IsNullOrEmpty(rela.Db)?rela.SubTableName:(rela.TableSpec(st.dbmsType) + " as " + rela.SubTableName);
                                    
                                }
                                Pubfunc.f_removeItemFromList(tableWithAlias, ref fromPart);
                                sqlDelete = string.Format("delete from {0} where exists (select * from {1} where {2})", tableWithAlias, fromPart,whereSub!=""?whereSub:"1=1");
                            }
                            m_oDba.ExecSql(ref sqlDelete, arrW);
                            break;
                        // setnull writes null into each fk column, and setdefault writes that
                        // column's quoted default. The target must be a defined sub table, because
                        // SubTable throws otherwise.
                        case Enum_DelAction.setnull:
                        case Enum_DelAction.setdefault:
                            // For SqlServer2005 (and openGauss), the target is removed from
                            // fromPart before the "update T set ... from ..." statement is built.
                            if (m_oDba.DBMSType == DBMSTypes.SqlServer2005)
                            {
                                Pubfunc.f_removeItemFromList(SqlHelper.AddSquareBrackets(deleteTable, m_oDba.DBMSType), ref fromPart);
                            }
                            else if (m_oDba.DBMSType == DBMSTypes.esDsOpenGauss)
                            {
                                Pubfunc.f_removeItemFromList(SubTable(deleteTable)._FromPart(false), ref fromPart);
                            }
                            t = SubTable(deleteTable);
                            sqlDelete = "update " + deleteTable + " set ";
                            for (int i = 0; i < rela.Fks.Count; i++)
                            {
                                fkVal = rela.DelAction == Enum_DelAction.setnull ? "null" : ("'" + t.Flds[rela.Fks[i]].DftValue(true).ToString() + "'");
                                
                                if (i > 0)
                                {
                                    sqlDelete += ",";
                                }
                                sqlDelete = sqlDelete + rela.Fks[i] + "=" + fkVal;
                            }
                            // The update always carries a where clause: the main condition plus
                            // the chain.
                            sqlDelete = sqlDelete + " from " + fromPart;                            
                            sqlDelete = sqlDelete + " where " + whereSub;
                            m_oDba.ExecSql(ref sqlDelete, arrW);
                            // RefreshUpdTime is then called with the same table, from part and
                            // where.
                            DBHelper.RefreshUpdTime(m_oDba, deleteTable, fromPart, whereSub, arrW);
                            break;
                        // Restrict relations, and any other action, produce no statement here.
                        default:
                            continue;
                    }
                    
                }
                // Physical-table relations are cleaned after the logical ones, still before the
                // main rows are deleted.
                if (m_lActualRelations.Count > 0)
                {
                    foreach (_Rela rela in this.m_lActualRelations)
                    {
                        _DelActualRela(rela);
                    }
                }
                
                bool bOk = true;

                // The main table is deleted last, by filter or by key, matching the where clause
                // used above.
                bOk = m_oMainTable.Delete(byFilter);
                if (!bOk)
                {
                    m_err = this.m_oMainTable.ErrInfo ;
                    return false;
                }
                if (commit)
                {
                    bOk = CommitTrans(ref bSelfTrans);
                }
                return bOk;
            }
            finally
            {
                // Ends the transaction this call opened, also on an early return or an exception.
                // Without commit, the caller's transaction is left for the caller to finish.
                EndTrans(bSelfTrans);
            }
            
        }
        private void _DelActualRela(_Rela rela)
        {
            // Removes each deleted main key from a comma-separated list column in a physical
            // table. Only single-column keys are handled.
            if (rela.Pks.Count > 1)
            {
                return;//实体表对应逻辑表的只支持string键
            }
            cESParams arrW = new cESParams();
            BOFld oFld = MainTable.Flds[rela.Pks[0]];
            string actualFld = rela.Fks[0];
            string delVal = "";
            string tmpSql = "";
            string tmpFunc = "";
            string whereCond = "";
            // Runs once per loaded main row; rows whose key is empty are skipped.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                delVal = oFld.Value(i).ToString();
                if (delVal == "")
                {
                    continue;
                }
                // Single quotes are doubled, because the key is written into the SQL text as a
                // literal.
                delVal = delVal.Replace("'", "''");

                // First, every value not already ending in a comma gets one appended, using + for
                // the SqlServer types and || for the others.
                tmpSql = string.Format("update {0} set {1}={1}{2} ',' where {1} not like '%,'", rela.TableSpec(m_oDba.DBMSType), actualFld,
                    m_oDba.DBMSType == DBMSTypes.SqlServer2005 || m_oDba.DBMSType == DBMSTypes.SqlServer2000 ? "+" : "||");
                m_oDba.ExecSql(ref tmpSql, arrW);
                
                // Next the value is wrapped in commas, ,key, is replaced by a single comma, and
                // the outer characters are trimmed. Example, deleting 7 from 3,7,9: the first step
                // gives 3,7,9, and wrapping gives ,3,7,9,, and the replace gives ,3,9,, and
                // dropping the first and last characters leaves 3,9, as the stored value.
                if (m_oDba.DBMSType == DBMSTypes.SqlServer2005 || m_oDba.DBMSType == DBMSTypes.SqlServer2000)
                {
                    tmpFunc = string.Format("replace(','+{0}+',', ',{1},',',')", actualFld, delVal);
                    tmpSql = string.Format("update {0} set {1}=substring({2},2,len({3})-2) where ','+{4}+',' like '%,{5},%'",
                         rela.TableSpec(m_oDba.DBMSType), actualFld, tmpFunc, tmpFunc, actualFld, delVal);

                }
                else if (m_oDba.DBMSType == DBMSTypes.Oracle || m_oDba.DBMSType == DBMSTypes.OleDb || m_oDba.DBMSType == DBMSTypes.OpenGauss || m_oDba.DBMSType == DBMSTypes.Pgsql)
                {
                    // Oracle, OleDb, openGauss and PostgreSQL use the same wrapping and trimming, written with || and
                    // substr/length.
                    tmpFunc = string.Format("replace(','||{0}||',', ',{1},',',')", actualFld, delVal);
                    tmpSql = string.Format("update {0} set {1}=substr({2},2,length({3})-2) where ','||{4}||',' like '%,{5},%'",
                       rela.TableSpec(m_oDba.DBMSType), actualFld, tmpFunc, tmpFunc, actualFld, delVal);
                }
                else if (m_oDba.DBMSType == DBMSTypes.Sqlite)                
                {
                    // Sqlite uses the same || concatenation and substr/length trimming.
                    tmpFunc = string.Format("replace(','||{0}||',', ',{1},',',')", actualFld, delVal);
                    tmpSql = string.Format("update {0} set {1}=substr({2},2,length({3})-2) where ','||{4}||',' like '%,{5},%'",
                       rela.TableSpec(m_oDba.DBMSType), actualFld, tmpFunc, tmpFunc, actualFld, delVal);
                }
                else
                {
                    // Any DBMS other than SqlServer2000/2005, Oracle, OleDb, Sqlite, openGauss or PostgreSQL throws.
                    // Because this runs inside Delete's transaction, the whole delete fails.
                    throw new ESProgException ("_DelActualRela Not Supported");
                }
                m_oDba.ExecSql(ref tmpSql, arrW);

                // A condition in the same ,key, form is passed to RefreshUpdTime for the physical
                // table.
                if (m_oDba.DBMSType == DBMSTypes.SqlServer2005 || m_oDba.DBMSType == DBMSTypes.SqlServer2000)
                {
                    whereCond = string.Format("','+{0}+',' like '%,{1},%'", actualFld, delVal);
                }
                else if (m_oDba.DBMSType == DBMSTypes.Oracle || m_oDba.DBMSType == DBMSTypes.OleDb||m_oDba.DBMSType == DBMSTypes.Sqlite || m_oDba.DBMSType == DBMSTypes.OpenGauss || m_oDba.DBMSType == DBMSTypes.Pgsql)
                {
                    whereCond = string.Format("','||{0}||',' like '%,{1},%'", actualFld, delVal);                    
                }
                else
                {
                    throw new ESProgException("_DelActualRela Not Supported");
                }
                DBHelper.RefreshUpdTime(m_oDba, rela.TableSpec(m_oDba.DBMSType), "", whereCond, arrW);
            }
            
        }
        /// <summary>
        /// Inserts the main rows first, then each sub table whose SaveAction is add or add_upd or
        /// whose name is listed in subtables, comma-separated and matched with case, each with all
        /// of its rows. The first failing sub table stops the loop, and the call returns false
        /// without committing. Rows are marked saved only when everything succeeded.
        /// </summary>
        protected bool Add(bool commit=true, string subtables = "", bool checkUnique = true)
        {
            bool bSelfTrans = false;
            try
            {
                if (commit)
                {
                    BeginTrans(ref bSelfTrans);
                }

                bool bOk = false;

                bOk = m_oMainTable.Add2DB(-1,"", checkUnique);
                if (!bOk)
                {
                    m_err = this.m_oMainTable.ErrInfo;
                    return false;
                }
                // SetBOTable runs after each table is written.
                SetBOTable(m_oMainTable);


                //保存子表
                List<string> arrs = new List<string>();
                if (!(string.IsNullOrEmpty(subtables)))
                {
                    arrs = subtables.Split(',').ToList();

                }
                foreach (BOTable t in m_hSubTables.Values)  
                {//每个子表只有一条数据（一对一）或多条记录（一对多）
                    if (m_hSubTableProp[t.TableName].SaveAction == Enum_SaveAction.add || m_hSubTableProp[t.TableName].SaveAction == Enum_SaveAction.add_upd||arrs.Contains(t.TableName))
                    {
                        bOk = t.Add2DB(-1,"", checkUnique);
                        if (!bOk)
                        {
                            m_err = t.ErrInfo;
                            break;
                        }
                        SetBOTable(t);
                    }
                }
                if (!bOk)
                {//如果子表保存出错，则不再保存主表数据
                    return false;
                }
                if (commit)
                {
                    bOk = CommitTrans(ref bSelfTrans);
                }

                // _MarkSaved also runs when commit is false, since the rows were written into the
                // caller's transaction.
                if (bOk)
                {
                    _MarkSaved();
                }
                return bOk;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }
        
        /// <summary>
        /// Writes the loaded state back in this order: key changes to physical tables through
        /// _UpdRela, then the selected sub tables, then the main row. ignoreDftAction limits the
        /// sub tables to those named in subtables; otherwise tables with update or add_upd are
        /// written along with the named ones. mainTabFlds restricts the main update to the fields
        /// it names.
        /// </summary>
        protected bool Update(bool commit = true, string subtables = "", bool ignoreDftAction = false, string mainTabFlds = "")
        {
            bool bSelfTrans = false;
            try
            {
                if (commit)
                {
                    BeginTrans(ref bSelfTrans);
                }
                bool bOk = true;                

                cESParams arrW;
                // Relations to defined sub tables are skipped inside _UpdRela, because those
                // tables are written by UpdateSubTable.
                foreach (_Rela rela in m_lRelations)
                {
                    _UpdRela(rela);
                }

                arrW = new cESParams();
                this.m_oMainTable.GetWherePartByPk(ref arrW, EnumFldPrefix.tableName, false, -1, false, true);
                
                List<string> aArrs = new List<string>();
                if (subtables != "")
                {
                    aArrs = subtables.Split(',').ToList();
                }
                foreach (BOTable sub in m_hSubTables.Values)  
                {
                    if (ignoreDftAction)
                    {
                        if (!aArrs.Contains(sub.TableName))
                            continue;
                    }
                    else if (m_hSubTableProp[sub.TableName].SaveAction != Enum_SaveAction.update && m_hSubTableProp[sub.TableName].SaveAction != Enum_SaveAction.add_upd && !aArrs.Contains(sub.TableName))
                    {
                        continue;
                    }
                    // The sub table is updated from memory before the main row, while the main
                    // table's old key values are still valid for the sub table's where clause.
                    bOk = UpdateSubTable(sub.TableName, false, "", null, "", sub.Db);
                    if (!bOk)
                    {
                        return false;
                    }
                    SetBOTable(sub);
                }
                bOk = m_oMainTable.Update2DB(-1, "", mainTabFlds);
                if (!bOk)
                {
                    m_err = this.m_oMainTable.ErrInfo;
                    return false;
                }
                SetBOTable(m_oMainTable);

                if (commit)
                {
                    bOk = CommitTrans(ref bSelfTrans);
                }

                if (bOk)
                {
                    _MarkSaved();
                }
                return bOk;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }
        private cESParams _GetWhereParamsOfSubTable(_Rela rela, bool useOld = false)
        {
            // Builds parameters named after the relation's fk column, set from the main rows'
            // values of the matching key field. useOld selects the value as it was before changes,
            // and a null value is flagged as null.
            cESParams ps = new cESParams();
            string mainKey = "";
            string subKey = "";
            object val = null;
            BOFld oFldOfMain = new BOFld();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                //多个主表记录只能针对一个子表，写入SQL语句的Where语句
                for (int j = 0; j < rela.Pks.Count; j++)
                {
                    mainKey = rela.Pks[j];
                    subKey = rela.Fks[j];
                }
                oFldOfMain = MainTable.Flds[mainKey];
                val = oFldOfMain.Value(i, useOld);
                DBHelper.SetColObject(ref ps, subKey, val, oFldOfMain.DataType, (val == null ? true : false));
            }
            return ps;
        }
        private cESParams _GetWhereParamsOfSubTable(string subTableName, bool useOld = false)
        {
            // Finds the relation for a sub table in m_hFk, or else in m_lRelations, and returns
            // null when the table has none.
            cESParams ps = new cESParams();
            _Rela ret = null;
            if (m_hFk.ContainsKey(subTableName))
            {
                ret = m_hFk[subTableName];
            }
            else
            {
                foreach (_Rela r in m_lRelations)
                {
                    if (r.SubTableName == subTableName)
                    {
                        ret = r;
                        break;
                    }
                }
            }
            if (ret == null)
            {
                return null;
            }
            return _GetWhereParamsOfSubTable(ret, useOld);
        }
        private void _DelRela(_Rela rela)
        {
            // Only cascade, setnull and setdefault act. For each main row, the where clause
            // matches the fk columns to the old key values; setnull updates those fks to null, and
            // the other two actions delete the matching rows by their old keys.
            if (rela.DelAction == Enum_DelAction.none || rela.DelAction == Enum_DelAction.restrict)
            {
                return;
            }
            cESParams ps = new cESParams();
            cESParams psWhere = new cESParams();
            object valSet = null;
            object valWhere = null;
            BOFld oFldOfMain = new BOFld();
            bool bSetNull = rela.DelAction == Enum_DelAction.setnull;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ps.Clear();
                psWhere.Clear();
                //多个主表记录只能针对一个子表，写入SQL语句的Where语句
                for (int j = 0; j < rela.Pks.Count; j++)
                {
                    oFldOfMain = MainTable.Flds[rela.Pks[j]];
                    valWhere = oFldOfMain.Value(i, true);
                    valSet = oFldOfMain.Value(i, false);

                    DBHelper.SetColObject(ref psWhere, rela.Fks[j], valWhere, oFldOfMain.DataType, false);
                    if (bSetNull)
                    {
                        DBHelper.SetCol(ref ps, rela.Fks[j], "", oFldOfMain.DataType, true);
                    }
                    else
                    {
                        DBHelper.SetColObject(ref ps, rela.Fks[j], valSet, oFldOfMain.DataType);
                    }
                }
                if (bSetNull)
                {
                    this.m_oDba.UpdateTable(rela.SubTableName, ps, psWhere, "","",1);
                }
                else
                {
                    this.m_oDba.DeleteTable(rela.SubTableName, psWhere, "","",1);
                }
            }
        }
        private void _UpdRela(_Rela rela)
        {
            if (m_hSubTables.ContainsKey(rela.SubTableName))
            {//子表更新需要在子表中执行，如果只在主表更新，会造成并发操作时，主表FK不对应
                return;
            }
            // none and restrict leave the physical table unchanged.
            if (rela.UpdAction == Enum_DelAction.none || rela.UpdAction == Enum_DelAction.restrict)
            {
                return;
            }
            cESParams ps = new cESParams();
            cESParams psWhere = new cESParams();
            object valSet = null;
            object valWhere = null;
            BOFld oFldOfMain = new BOFld();
            bool bSetNull = rela.UpdAction == Enum_DelAction.setnull;
            // For each main row, fk columns equal to the old key are set to the new key, to the
            // key field's default under setdefault, or to null under setnull. Example: an id
            // changed from 5 to 6 under cascade turns rows with orderid 5 into orderid 6.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ps.Clear();
                psWhere.Clear();
                //多个主表记录只能针对一个子表，写入SQL语句的Where语句
                for (int j = 0; j < rela.Pks.Count; j++)
                {
                    oFldOfMain = MainTable.Flds[rela.Pks[j]];
                    valWhere = oFldOfMain.Value(i, true);
                    valSet = oFldOfMain.Value(i, false);
                    if (rela.UpdAction == Enum_DelAction.setdefault)
                    {
                        valSet = oFldOfMain.DftValue(false);
                    }
                    DBHelper.SetColObject(ref psWhere, rela.Fks[j], valWhere, oFldOfMain.DataType, false);
                    if (bSetNull)
                    {
                        DBHelper.SetCol(ref ps, rela.Fks[j], "", oFldOfMain.DataType, true);
                    }
                    else
                    {
                        DBHelper.SetColObject(ref ps, rela.Fks[j], valSet, oFldOfMain.DataType);
                    }
                }

                this.m_oDba.UpdateTable (rela.SubTableName, ps, psWhere, "", "", 1);
            }
        }
        
        /// <summary>
        /// 将当前子表的“没有保存状态”的数据更新到子表中
        /// </summary>
        /// <param name="tname"></param>
        /// <returns></returns>
        protected bool UpdateSubTable(string tname, bool commit = true,string whereMain="", cESParams whereParam = null,string flds = "", string db="")
        {
            // Writes one defined sub table from memory. One2One updates its rows in place.
            // One2Many deletes every stored child of the main key and inserts all loaded rows
            // again, so rows removed in memory also disappear from the database. whereMain and
            // whereParam, when given, replace the main key condition. An unknown name throws
            // KeyNotFoundException.
            bool bSelfTrans = false;
            string strSql = "";
            try
            {
                bool bOk = true;
                                
                BOTable sub = m_hSubTables[tname];//插入sub                
                if (commit)
                {
                    BeginTrans(ref bSelfTrans);
                }                                       
                switch (m_hSubTableProp[tname].RelaType)
                {
                    case Enum_RelaType.One2One:                        
                        bOk = sub.Update2DB(-1,"",flds);
                        if (!bOk)
                        {
                            m_err = sub.ErrInfo;
                            return false;
                        }
                        break;
                    case Enum_RelaType.One2Many:
                        // One2Many needs main rows to take the key from; without them the error
                        // pk_in_maintable_must_set is set.
                        if (m_oMainTable.RecordNum == 0)
                        {
                            SetErr(cstErrStart + 1, CESEnum_ErrType.ProgramErr);
                            return false;
                        }
                                                
                        cESParams arrW;
                        string where;
                        if (whereMain != "")
                        {
                            arrW = whereParam;
                            where = whereMain;
                        }
                        else
                        {
                            arrW = new cESParams();
                            where = this.m_oMainTable.GetWherePartByPk(ref arrW, EnumFldPrefix.tableName, false, -1, false, true);
                        }
                        string fk = "";
                        // The fk chain is appended to the main condition with table-name prefixes,
                        // unlike the view-name prefixes used by reads.
                        fk = this._sqlWherePkEqFk(tname, where);

                        // The from part joins the sub table to the main table through any father
                        // sub tables.
                        string orgFromPart = _FromPartOfMainAndSub(sub);
                        strSql = "delete " + tname + " from " + orgFromPart;
                        DBHelper.InsertData2_d_(this.m_oDba, this.st, db, tname, orgFromPart, fk, arrW);
                        if (fk != "")
                        {//一级：没有Fk时，删除表中的全部数据
                            strSql = strSql + " where " + fk;
                        }
                        // As in Delete, non-Access DBMSs use delete from T where exists (...) with
                        // the target removed from the inner from list.
                        if (m_oDba.DBMSType != DBMSTypes.Access)
                        {
                            string tableWithAlias = sub._FromPart(false);
                            Pubfunc.f_removeItemFromList(tableWithAlias, ref orgFromPart);
                            if(fk == "")
                            {
                                fk = "1=1";
                            }
                            strSql = string.Format("delete from {0} where exists (select * from {1} where {2})", tableWithAlias, orgFromPart, fk);
                        }
                        m_oDba.ExecSql(ref strSql, arrW);

                        // Reinserts all in-memory rows, passing flds through to Add2DB.
                        bOk = sub.Add2DB(-1, flds);
                        if (!bOk)
                        {
                            m_err = sub.ErrInfo;
                            return false;
                        }
                        break;
                }
                SetBOTable(sub);

                if (commit)
                {
                    bOk = CommitTrans(ref bSelfTrans);
                }
                return bOk;
            }
            finally
            {
                EndTrans(bSelfTrans);
            }
        }
        /// <summary>
        /// By key: with mainRecIndex 0, the children of main row 0; with -1, the children of all
        /// rows matched by the main filter.
        /// </summary>
        protected bool GetSubTableByPk(string tname, int mainRecIndex = 0, bool append = false, bool hasDistinct = false)
        {
            return _GetSubTable(tname, true, mainRecIndex, append, hasDistinct);
        }
        /// <summary>
        /// By filter: the children of every main row matched by the main and sub table filters.
        /// </summary>
        protected bool GetSubTableByFilter(string tname, bool append = false, bool hasDistinct = false)
        {
            return _GetSubTable(tname, false,0, append, hasDistinct);
        }
        protected void ClearSubTables()
        {
            // Removes the sub table definitions and their properties but keeps the relations. SQL
            // built afterwards treats those names as physical tables, and any call that reaches
            // them through SubTable throws.
            m_hSubTables.Clear();
            m_hSubTableProp.Clear();
        }
       /// <summary>
       /// 
       /// </summary>
       /// <param name="tname"></param>
       /// <param name="byPk"></param>
       /// <param name="mainRecIndex"></param>
       /// <param name="append"></param>
       /// <param name="hasDistinct"></param>
       /// <returns></returns>
        private bool _GetSubTable(string tname, bool byPk, int mainRecIndex = 0, bool append = false, bool hasDistinct = false)
        {
            IESRecordset rs = null;
            try
            {
                string whereSub = "";
                // An unknown table name throws KeyNotFoundException, which the catch below reports
                // as the error.
                BOTable sub = m_hSubTables[tname];                
                
                cESParams arrW = new cESParams();
                string w = "";
                string tmpFrom = "";
                bool dummy = false;
                // The sub table query reuses the main table's filter and its joins to any filtered
                // sub tables. By key, for one main record (mainRecIndex), it also matches that
                // record's keys. It then adds the key/foreign-key chain for this table, so that only
                // children of matching main rows are returned.
                _GetMainPrepare(ref tmpFrom, ref w, ref arrW, ref dummy);
                // -1 means all main rows, so no per-record key clause is added.
                if (byPk && mainRecIndex != -1)
                {
                    Pubfunc.f_appItemToList(m_oMainTable.GetWherePartByPk(ref arrW, EnumFldPrefix.viewName, false, mainRecIndex), ref w, " and ");
                }

                whereSub = this._sqlWherePkEqFk(tname, w, true);
                // Only the sub table's own fields are selected, qualified by view name, even
                // though the query joins the main table.
                string slistFldsPF = sub.FldNames(EnumFldPrefix.viewName, false);

                string tmpFromPart = _FromPartOfMainAndSub(sub, true);
                // The sub table's join chain and the filter joins are merged into one from list.
                Pubfunc.f_mergeSet(tmpFrom, ref tmpFromPart, cstSplitChar);
                string dftOrderFlds = "";
                // The default ordering comes from DftOrderFlds, translated into qualified field
                // names.
                if (m_hSubTableProp.ContainsKey(tname) && !string.IsNullOrEmpty(m_hSubTableProp[tname].DftOrderFlds))
                {
                    dftOrderFlds = sub.FldNames (EnumFldPrefix.viewName,false,false,false,false,m_hSubTableProp[tname].DftOrderFlds);
                }
                string strSql = SqlHelper.MakeSql(slistFldsPF, tmpFromPart, whereSub, dftOrderFlds, false, hasDistinct);
                rs = m_oDba.ExecQuery(strSql, arrW);
                // In a batch the result is read later by GetOne or GetList.
                if (!m_oDba.inQryBatch)
                {
                    if (!sub.GetListFromRs(rs, append))
                    {
                        SetErr(sub.ErrInfo);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }                
            }
        }
        private void _MarkSaved()
        {
            // Marks the main table saved, then every row of every sub table one by one.
            m_oMainTable._MarkSaved();
            foreach (BOTable t in m_hSubTables.Values)
            {
                for (int i = 0; i < t.RecordNum; i++)
                {
                    t._MarkSaved(i);
                }
            }
        }
        private string _sqlWherePkEqFk(string subTableName, string whereMain = "", bool fromView = false)
        {
            // fromView chooses between view-name and table-name prefixes.
            return _sqlWherePkEqFk(subTableName, fromView ? EnumFldPrefix.viewName : EnumFldPrefix.tableName, whereMain);
        }
        private void _sqlWherePkEqFK(_Rela rela, ref string where, bool fromView = false)
        {
            _sqlWherePkEqFK(rela, ref where, fromView ? EnumFldPrefix.viewName : EnumFldPrefix.tableName);
        }
        /// <summary>
        /// 处理一级，再处理二级；设置父子关系：认为第一个关系主表和子表的关系
        /// whereMain表示主表的查询语句
        /// Fk：成功时返回Fk的字符串
        /// 返回供两种用途使用：1.返回包括了主表和从表一级的查询语句；2.数据的约束关系用于判断数据是否可删除; 
        /// 
        /// 提取子表Fk的字符串，包括id1=id11,id2=id22，prefix用于控制条目表名是否使用视图别名
        /// </summary>
        /// <param name="subTableName"></param>
        /// <param name="prefix"></param>
        /// <param name="whereMain"></param>
        /// <param name="notExtend"></param>
        /// <returns></returns>
        protected string _sqlWherePkEqFk(string subTableName, EnumFldPrefix prefix,string whereMain = "",bool notExtend = false)
        {
            // Walks from the sub table up through its fathers, appending father.pk=sub.fk for each
            // relation with and, until the main table is reached or no relation is found.
            // notExtend stops after the first level. Example: with Main→A on id=mid and A→B on
            // aid=bid, starting at B appends A.aid=B.bid, then Main.id=A.mid, then stops because
            // A's father name is empty.
            string result = whereMain;

            _Rela rela = null;
            string tableName = subTableName;
            while (!string.IsNullOrEmpty(tableName) && tableName != m_oMainTable.TableName)
            {
                if (!_GetFkOfSubTable(tableName,ref rela))
                {
                    break;
                }
                ESFrame.Pubfunc.f_appItemToList(_RelaSpec(rela,prefix), ref result," and ");
                if (notExtend)//只处理一级
                {
                    break;
                }
                tableName = rela.FatherTableName;
            }            
            return result;
        }
        /// <summary>
        /// The same walk, started from a given relation object. The first relation is always
        /// appended, even when notExtend is set.
        /// </summary>
        private void _sqlWherePkEqFK(_Rela rela, ref string where, EnumFldPrefix prefix, bool notExtend = false)
        {
            _Rela tmpRelaR = rela;
            bool bContinue = true;                            
            string tmpTable = "";
            while (bContinue)
            {                
                ESFrame.Pubfunc.f_appItemToList(_RelaSpec(tmpRelaR, prefix), ref where, " and ");
                tmpTable = tmpRelaR.FatherTableName;                
                if(notExtend)
                {
                    break;
                }
                if (!string.IsNullOrEmpty(tmpTable))
                {
                    bContinue = _GetFkOfSubTable(tmpTable, ref tmpRelaR);
                }
                else
                {
                    bContinue = false;
                }
            }
            
        }
        /// <summary>
        /// Prefers m_hFk, then the first list entry whose SubTableName equals the name exactly,
        /// with case. rela is left untouched when nothing is found.
        /// </summary>
        private bool _GetFkOfSubTable(string subTableName, ref _Rela rela)
        {
            bool bRt = false;
            if (m_hFk.ContainsKey(subTableName))
            {
                rela = m_hFk[subTableName];
                bRt = true;
            }
            else
            {
                foreach (_Rela r in this.m_lRelations)
                {
                    if (r.SubTableName == subTableName)
                    {
                        rela = r;
                        bRt = true;
                        break;
                    }
                }
            }
            return bRt;
        }
        /// <summary>
        /// 获得表的真正名称，如果是主表则返回主表的真正名称
        /// </summary>
        /// <param name="tname"></param>
        /// <returns></returns>
        private string _GetTableName(string tname, bool viewName = false)
        {
            // An empty name or the main table's name gives the main table or view name, and a
            // defined sub table gives its table or view name. Any other name is returned
            // unchanged.
            string tmpTableName = "";
            if (string.IsNullOrEmpty(tname) || tname == m_oMainTable.TableName)
            {
                tmpTableName = viewName?m_oMainTable.ViewName:m_oMainTable.TableName;
            }
            else
            {
                tmpTableName = tname;
                if (m_hSubTables.ContainsKey(tname))
                {
                    BOTable sub = SubTable(tname);
                    tmpTableName = viewName?sub.ViewName:sub.TableName;
                }
            }
            return tmpTableName;
        }
        private string _RelaSpec(_Rela rela,bool fromView)
        {
            return _RelaSpec(rela, fromView ? EnumFldPrefix.viewName : EnumFldPrefix.tableName);
        }
        private string _RelaSpec(_Rela rela,EnumFldPrefix tablePrefix = EnumFldPrefix.tableName)
        {
            string fatherTableName = "";
            string subTableName = "";
            // An empty father resolves to the main table. The result joins father.pk=sub.fk pairs
            // with and; for example, Pks [id, ver] and Fks [oid, over] give M.id=S.oid and
            // M.ver=S.over.
            fatherTableName = _GetTableName(rela.FatherTableName, tablePrefix);
            subTableName = _GetTableName(rela.SubTableName, tablePrefix);

            string tmpSpec = "";
            for (int i = 0; i < rela.Pks.Count; i++)
            {
                if (tmpSpec != "")
                {
                    tmpSpec += " and ";
                }
                tmpSpec = tmpSpec + fatherTableName + "." + rela.Pks[i] + "=" + subTableName + "." + rela.Fks[i];
            }
            return tmpSpec;
        }
        private string _GetTableName(string tname, EnumFldPrefix prefix = EnumFldPrefix.tableName)
        {
            // Resolves the main table (an empty name or its own name) or a defined sub table to
            // its table name, view name or alias, according to prefix. Undefined names, and prefix
            // values other than those three, return the name passed in.
            string tmpTableName = tname;
            BOTable tab = null;
            if (string.IsNullOrEmpty(tname) || tname == m_oMainTable.TableName)
            {
                tab = m_oMainTable;
            }
            else if (m_hSubTables.ContainsKey(tname))
            {
                tab = SubTable(tname);
            }
            if (tab == null)
            {
                return tmpTableName;
            }

            switch (prefix)
            {
                case EnumFldPrefix.tableName:
                    tmpTableName = tab.TableName;
                    break;
                case EnumFldPrefix.viewName:
                    tmpTableName = tab.ViewName;
                    break;
                case EnumFldPrefix.tableAlias:
                    tmpTableName = tab.TableAlias;
                    break;
            }
            return tmpTableName;
        }
    }
}
