/*
 * Maps one business object (a main table, named sub-tables and the foreign-key links between them)
 * onto database reads and writes as a single unit. Derived classes describe the structure through
 * the protected builders: they name the main table, add sub-tables and fields, and register
 * relations in an ordered list plus a per-sub-table lookup. The Connect and JoinTrans overloads
 * bind every table and the ES_Log table to this object's accessor, so each statement shares one
 * connection and transaction. Reads load the main table first and then the chosen sub-tables,
 * batching the sub-table queries when the database allows it. Add, Update and Delete cascade over
 * the sub-tables inside an optional transaction, using join conditions found by walking each
 * relation's father chain up to the main table. LogAction writes one audit row per call.
 */
using System;
using System.Collections.Generic;
using ESBasic;
using CLDBServer;
using CLDBCommon;
using System.Runtime.InteropServices;
using ESBasic.CheckTool;
using ESBasic.Helpers;

namespace CLDB_20
{
    /// <summary>
    /// 一组业务对象(一个主表对象和多个子表对象，以及表之间的关系)
    /// 这些业务对象以ID为机制相关联
    /// </summary>
    public abstract class BOSet:BaseDBOperator
    {
        /// <summary>
        /// Base error number for this class. _RestrictDelete reports cstErrStart, and
        /// UpdateSubTable reports cstErrStart+1; these match the restrict_delete and
        /// pk_in_maintable_must_set values of ErrCode.
        /// </summary>
        private const int cstErrStart=10120;
        /// <summary>
        /// 字段列表的分隔符
        /// </summary>
        private const char cstSplitChar=',';
        /// <summary>
        /// Created eagerly, so SetMainTable only has to name it, and the connect methods can always
        /// bind it.
        /// </summary>
        private BOTable m_oMainTable=new BOTable();
        /// <summary>
        /// Keys compare case-insensitively, so "Order" and "order" name the same sub-table.
        /// AddSubTable fills this together with m_hSubTableProp, and ClearSubTables empties both.
        /// </summary>
        internal Dictionary<string,BOTable> m_hSubTables=new Dictionary<string,BOTable>(StringComparer.OrdinalIgnoreCase);//子表，key为表名
        /// <summary>
        /// Holds one entry per key of m_hSubTables. Add, Update and UpdateSubTable index it
        /// directly, so a sub-table without properties would throw KeyNotFoundException there.
        /// </summary>
        protected Dictionary<string,_TableProp> m_hSubTableProp=new Dictionary<string,_TableProp>(StringComparer.OrdinalIgnoreCase);//key为表名
        /// <summary>
        /// Order matters. A relation that names a father sub-table is inserted just before that
        /// father's relation, so Delete handles grandchild rows before the rows they join through.
        /// Register a father's relation before the relations of its children: if the father has no
        /// entry yet, the child relation never enters this list.
        /// </summary>
        private List<_Rela> m_lRelations=new List<_Rela>(); //按顺序排放
        /// <summary>
        /// Comma-list links from AddActualFk. They are kept apart from m_lRelations, so they take
        /// no part in joins or reads and are acted on only by Delete through _DelActualRela.
        /// </summary>
        private List<_Rela> m_lActualRelations=new List<_Rela>();
        /// <summary>
        /// Holds the first relation registered for each sub-table name. Later relations for the
        /// same sub-table still go into m_lRelations but are not reachable from here.
        /// </summary>
        private Dictionary<string,_Rela> m_hFk=new Dictionary<string,_Rela>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Audit table whose field layout _InitLog sets up and whose single record LogAction fills.
        /// </summary>
        private BOTable m_oLogTable=new BOTable();

        protected abstract void Init_();
        protected abstract void GetBO_();
        protected abstract void SetBO_();

        #region Properties
        /// <summary>
        /// 主表业务对象
        /// </summary>
        public BOTable MainTable
        {
            get{return this.m_oMainTable;}
        }

        /// <summary>
        /// 检查是否定义了表:
        /// 若没定义则抛出ESProgException
        /// </summary>
        /// <param name="tableName">表名</param>
        private void _CheckTableDefined(string tableName)
        {
            // The lookup is case-insensitive because of the dictionary's comparer.
            if (!this.m_hSubTables.ContainsKey(tableName))
            {
                throw new ESProgException(string.Format("Table '{0}' not defined",tableName));
            }
        }

        /// <summary>
        /// 获取子表业务对象。 若不存在，则抛出ESProgException
        /// </summary>
        /// <param name="tableName">子表的表名</param>
        /// <returns>子表业务对象</returns>
        public BOTable SubTable(string tableName)
        {
            BOTable bot;
            // Throws instead of returning null, so the private helpers that may meet a table
            // outside the set check m_hSubTables.ContainsKey first.
            if(!this.m_hSubTables.TryGetValue(tableName,out bot))
            {
                throw new ESProgException(string.Format("Table '{0}' not defined",tableName));
            }

            return bot;
        
        }
        #endregion
    
        /// <summary>
        /// Returns the main table's primary-key field names first, then every Pks entry of
        /// m_lRelations not already listed, joined with ','. Example: pk "id" and relations with
        /// Pks ["id"] and ["code","id"] give "id,code". List.Contains compares case-sensitively.
        /// </summary>
        protected string BasicFldsOfMain()
        {
            List<string> ls=new List<string>();
            foreach (BOFld f in this.MainTable.Flds.Values)
            {
                if (f.IsPk) ls.Add(f.FldName);
            }
            foreach (_Rela r in this.m_lRelations)
            {
                for (int i = 0; i < r.Pks.Count; i++)
                {
                    if(!ls.Contains(r.Pks[i])) ls.Add(r.Pks[i]);
                }

            }
            return string.Join(",",ls.ToArray());
        }

        #region 日志
        /// <summary>
        /// 初始化Log表
        /// </summary>
        internal void _InitLog(string db="")
        {
            // An empty db leaves the database part of the table name empty. Any other value places
            // ES_Log in that database.
            if(db=="") this.m_oLogTable.SetTableName("ES_Log","","","","");
            else  this.m_oLogTable.SetTableName("ES_Log","","","",db);


            // LogId is the only key field and is tagged with the SysIdLogId kind. LogAction fills
            // it with a value from DBHelper.GetSysId_s before the insert.
            this.m_oLogTable.AddField("LogId",ESDataTypes.ftString,"","",0,true,CESEnum_SysId.SysIdLogId);
            this.m_oLogTable.AddField("LogType",ESDataTypes.ftInt32);
            this.m_oLogTable.AddField("OpTime",ESDataTypes.ftDateTime);
            this.m_oLogTable.AddField("SesId",ESDataTypes.ftString);
            this.m_oLogTable.AddField("UserId",ESDataTypes.ftInt32);
            this.m_oLogTable.AddField("UserLogin",ESDataTypes.ftString,"","",50);
            this.m_oLogTable.AddField("UserName",ESDataTypes.ftString,"","",300);
            this.m_oLogTable.AddField("Computer",ESDataTypes.ftString,"","",50);
            this.m_oLogTable.AddField("Ip",ESDataTypes.ftString,"","",2000);
            this.m_oLogTable.AddField("FuncName",ESDataTypes.ftString,"","",50);
            this.m_oLogTable.AddField("OpDesc",ESDataTypes.ftString,"","",500);
            this.m_oLogTable.AddField("RtId",ESDataTypes.ftString);
            this.m_oLogTable.AddField("RcId",ESDataTypes.ftString);
            this.m_oLogTable.AddField("WiId",ESDataTypes.ftString);
            this.m_oLogTable.AddField("AppNo",ESDataTypes.ftInt32);
            this.m_oLogTable.AddField("AgentId",ESDataTypes.ftInt32);
            this.m_oLogTable.AddField("AgentLogin",ESDataTypes.ftString,"","",50);
            this.m_oLogTable.AddField("AgentName",ESDataTypes.ftString,"","",300);
            this.m_oLogTable.AddField("SqlStmt",ESDataTypes.ftDBMemText);
            this.m_oLogTable.AddField("LoginType",ESDataTypes.ftInt32);
            
            
            // Binding here makes the audit insert run on this object's accessor, and so inside any
            // transaction this object holds.
            this.m_oLogTable.JoinTrans(this);

        }
        #endregion

        #region 连接
        /// <summary>
        /// The base call opens the connection before the tables are rebound, because each table
        /// joins through this object and needs the accessor to exist first.
        /// </summary>
        public void Connect(CESTypeConnState st,string otherDB="",string localDbKey="")
        {
            base.Connect(st,otherDB,localDbKey,"");
            this._ConnectTablesToDba();
        }

        /// <summary>
        /// Takes an accessor that is already open and skips the base Connect, so DBMSType2 is
        /// copied from that accessor here.
        /// </summary>
        public void Connect(IDBAccessor dba)
        {
            this.m_oDba=dba;
            this._ConnectTablesToDba();
            this.DBMSType2=this.m_oDba.DBMSType;
        }

        /// <summary>
        /// Opens a local connection through the base class, then binds the tables to it.
        /// </summary>
        public void ConnectLocal(string key="",string fileName="")
        {
            base.ConnectLocal(key,fileName);
            this._ConnectTablesToDba();
        }

        /// <summary>
        /// Shares an existing accessor's transaction, then rebinds the tables so their statements
        /// run inside it.
        /// </summary>
        public void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            this._ConnectTablesToDba();
        }

        /// <summary>
        /// Shares the connection and transaction of another operator, then rebinds the tables.
        /// </summary>
        public void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            this._ConnectTablesToDba();
        }

        /// <summary>
        /// 让主表、子表和日志表使用本对象的连接
        /// </summary>
        protected void _ConnectTablesToDba()
        {
            // Binds only the tables defined at this moment. A sub-table added by AddSubTable after
            // a connect call stays unbound until the next connect or JoinTrans.
            this.m_oMainTable.JoinTrans(this);
            foreach(BOTable bot in this.m_hSubTables.Values)
            {
                bot.JoinTrans(this);
            }
            // Rebuilds the log table's layout on every call and always in the default database,
            // then rebinds it.
            this._InitLog("");
        }
        #endregion
        
        #region 构建BOSet
        /// <summary>
        ///  设置主表
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="viewName">视图名</param>
        /// <param name="tableNameDisp">表的显示名</param>
        /// <param name="tableAlias">表的别名，主要用来支持自关联视图</param>
        protected void SetMainTable(string tableName,string viewName="",string tableNameDisp="",string tableAlias="",string dftOrderFlds="",string db="")
        {
            // Only names the main table. Its fields come from AddFldInMain, and its links to the
            // sub-tables come from AddFk.
            this.m_oMainTable.SetTableName(tableName,viewName,tableNameDisp,tableAlias,db);
            this.m_oMainTable.DftOrderFlds=dftOrderFlds;
        }

        /// <summary>
        /// 添加一个从表
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="viewName">视图名</param>
        /// <param name="tableNameDisp">表的显示名</param>
        /// <param name="tableAlias">表的别名，主要用来支持自关联视图,用处比较有限</param>
        /// <param name="getIt">缺省是否获取</param>
        /// <param name="saveAction">缺省保存行为</param>
        /// <param name="relaType">与前一个表的关系</param>
        protected void AddSubTable(string tableName,string viewName="",string tableNameDisp="",string tableAlias="",bool getIt=false,Enum_SaveAction saveAction=Enum_SaveAction.none,Enum_RelaType relaType=Enum_RelaType.One2Many,string db="",string dftOrderFlds="")
        {
            // A second call with a name already present is ignored, so the first definition and
            // its properties stay in force.
            if(!this.m_hSubTables.ContainsKey(tableName))
            {
                BOTable bot=new BOTable();
                bot.SetTableName(tableName,viewName,tableNameDisp,tableAlias,db);
                this.m_hSubTables.Add(tableName,bot);

                // GetIt puts the table in the default read list (SubTablesToGet_). SaveAction
                // decides whether Add and Update touch it, and RelaType decides how UpdateSubTable
                // writes it.
                this.m_hSubTableProp.Add(tableName,new _TableProp(){GetIt=getIt,SaveAction=saveAction,RelaType=relaType,DftOrderFlds=dftOrderFlds});
            }

        }
        /// <summary>
        /// 往主表添加一个字段
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="fldNameDisp">字段显示名，用于在界面上显示</param>
        /// <param name="fldAlias">在查询时，有时要求返回的字段名与原始的字段名不一致</param>
        /// <param name="strLen">字段长度，仅用于字符串类型</param>
        /// <param name="isPk">是否主键</param>
        /// <param name="sysIdName">唯一uuid标识</param>
        /// <param name="isReadonly">是否readonly不能修改</param>
        /// <param name="fldExpr">计算字段的定义</param>
        /// <param name="selfFk">自关联的外键字段</param>
        /// <param name="selfPrompt">缺省为0，指出允许节点上挂几条；小于0的为不限制条数</param>
        /// <param name="isAbstractFld">是否是概要字段，对于blob，可以获取所有数据，还是只获取概要数据</param>
        /// <param name="blobIsFile">blob字段是否作为文件上传保存到文件系统，该设置只对SaveBntAction.add 和saveBntAction.update有效</param>
        /// <param name="dftBlobFileName">缺省的新文件名。若为空，则表示'LogId'+'_'+fldName</param>
        protected void AddFldInMain(string fldName,ESDataTypes dataType=ESDataTypes.ftString,string fldNameDisp="",string fldAlias="",int strLen=0,
            bool isPk=false,CESEnum_SysId sysIdName=CESEnum_SysId.none,bool isReadonly=false,
            string fldExpr="",string selfFk="",int selfPrompt=0,bool isAbstractFld=false,bool blobIsFile=true,string dftBlobFileName="",bool noRead=false,bool isIdentity=false,bool isHierarchyid=false)
        {
            // Forwards the named options to BOTable.AddField. The trailing positional arguments
            // are fixed here, so callers cannot change them from this method.
            m_oMainTable.AddField(fldName,dataType,fldNameDisp,fldAlias,strLen,isPk,sysIdName,isReadonly,fldExpr,selfFk,selfPrompt,isAbstractFld,blobIsFile,dftBlobFileName,0,"","",noRead, isIdentity,true,true,"",false,false,isHierarchyid);
        }
        /// <summary>
        /// 往子表添加一个字段
        /// </summary>
        /// <param name="tableName">子表的表名</param>
        /// <param name="fldName">字段名</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="fldNameDisp">字段显示名，用于在界面上显示</param>
        /// <param name="fldAlias">在查询时，有时要求返回的字段名与原始的字段名不一致</param>
        /// <param name="strLen">字段长度，仅用于字符串类型</param>
        /// <param name="isPk">是否主键</param>
        /// <param name="sysIdName">唯一uuid标识</param>
        /// <param name="isReadonly">是否readonly不能修改</param>
        /// <param name="fldExpr">计算字段的定义</param>
        /// <param name="blobIsFile">blob字段是否作为文件上传保存到文件系统，该设置只对SaveBntAction.add 和saveBntAction.update有效</param>
        /// <param name="dftBlobFileName">缺省的新文件名。若为空，则表示'LogId'+'_'+fldName</param>
        protected void AddFldInSub(string tableName,string fldName,ESDataTypes dataType=ESDataTypes.ftString,string fldNameDisp="",
            string fldAlias="",int strLen=0,
            bool isPk=false,CESEnum_SysId sysIdName=CESEnum_SysId.none,bool isReadonly=false,
            string fldExpr="",bool blobIsFile=true,string dftBlobFileName="",bool isAbstractFld=false,bool noRead=false,bool isIdentity=false,bool isHierarchyid=false)
        {
            // The sub-table must already be added through AddSubTable. Otherwise the dictionary
            // indexer throws KeyNotFoundException.
            this.m_hSubTables[tableName].AddField(fldName,dataType,fldNameDisp,fldAlias,strLen,isPk,sysIdName,isReadonly,fldExpr,"",0,isAbstractFld,blobIsFile,dftBlobFileName,0,"","",noRead,isIdentity,true,true,"",false,false,isHierarchyid);
        }
        /// <summary>
        /// 添加主表与子表的外键关联关系
        /// </summary>
        /// <param name="subTable">子表名</param>
        /// <param name="pks">被关联的字段，以','分隔</param>
        /// <param name="fks">子表中的关联字段，以','分隔</param>
        protected void AddFk(string subTable, string pks, string fks, Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {
            // An empty father name links the sub-table directly to the main table. pks and fks are
            // parallel comma lists that must have the same length.
            this._AddFk("", subTable, pks, fks, delAction, updAction); 
        }

        /// <summary>
        /// 添加父表与子表的外键关联关系
        /// </summary>
        /// <param name="fatherTable">父表名</param>
        /// <param name="subTable">子表名</param>
        /// <param name="pks">被关联的字段，以','分隔</param>
        /// <param name="fks">子表中的关联字段，以','分隔</param>
        protected void AddFk(string fatherTable, string subTable, string pks, string fks, Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {
            // Links a sub-table to another sub-table. The father's own relation must already be
            // registered, or this relation is left out of m_lRelations.
            this._AddFk(fatherTable, subTable, pks, fks, delAction, updAction);
        }

        /// <summary>
        /// 添加外键关联关系
        /// </summary>
        /// <param name="subTable">子表名</param>
        /// <param name="pairs">[pk1, fk1, pk2, fk2...]</param>
        protected void AddFk_nouse(string subTable, params string[] pairs)
        {
            // pairs alternate pk and fk names. An odd count makes the last pairs[i+1] read past
            // the array and throw IndexOutOfRangeException. Unlike the comma-list overloads, this
            // form keeps the names' case as given.
            this._AddFk(subTable, Enum_DelAction.cascade, Enum_DelAction.none, pairs); 
        }
        /// <summary>
        /// Same as above, but with an explicit delete action and no update action.
        /// </summary>
        protected void AddFk_nouse(string subTable, Enum_DelAction delAction, params string[] pairs)
        {
            this._AddFk(subTable, delAction, Enum_DelAction.none, pairs); 
        }
        /// <summary>
        /// Same as above, with both the delete action and the update action given.
        /// </summary>
        protected void AddFk_nouse(string subTable, Enum_DelAction delAction,Enum_DelAction updAction, params string[] pairs)
        {
            this._AddFk(subTable, delAction, updAction, pairs);
        }

        /// <summary>
        /// Restrict relations block Delete while linked sub rows exist. A non-zero RestrictErrCode
        /// makes _RestrictDelete report that code with the collected row descriptions instead of
        /// the generic cstErrStart message.
        /// </summary>
        protected void AddRestrictFk_nouse(string subTable, int restrictDesc, params string[] pairs)
        {
            _Rela rela = this._AddFk(subTable, Enum_DelAction.restrict, Enum_DelAction.none, pairs);
            rela.RestrictErrCode = restrictDesc; 
            
        }

        /// <summary>
        /// Comma-list version of the restrict link; it sets the same custom error code.
        /// </summary>
        protected void AddRestrictFk(string subTable, int restrictDesc, string pks, string fks)
        {
            _Rela rela = this._AddFk("", subTable, pks, fks, Enum_DelAction.restrict, Enum_DelAction.none);
            rela.RestrictErrCode = restrictDesc; 
        }

        /// <summary>
        /// Pairs form with no father, so the relation is tied to the main table.
        /// </summary>
        private _Rela _AddFk(string subTable, Enum_DelAction delAction, Enum_DelAction updAction, params string[] pairs)
        {
            return this._AddFk(subTable, "", delAction, updAction, pairs);
        }
        /// <summary>
        /// Builds a relation from alternating pk/fk names and places it in m_lRelations (at the
        /// end, or just before the father's relation) and, if this is the sub-table's first
        /// relation, in m_hFk.
        /// </summary>
        private _Rela _AddFk(string subTable, string fatherTable, Enum_DelAction delAction, Enum_DelAction updAction, params string[] pairs)
        {
            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = delAction;
            rela.UpdAction = updAction;
            rela.FatherTableName = fatherTable;
            // Copies the database of a defined sub-table. For a table outside the set Db stays
            // null, so TableSpec yields the bare name.
            if(this.m_hSubTables.ContainsKey(subTable)) rela.Db = this.m_hSubTables[subTable].Db;
            for(int i=0;i<pairs.Length;i+=2)
            {
                rela.Pks.Add(pairs[i]);
                rela.Fks.Add(pairs[i+1]);
            }
            if (string.IsNullOrEmpty(fatherTable))
            {
                this.m_lRelations.Add(rela);
            }
            else
            {
                // Inserting at the father's index makes the child's relation come first when
                // Delete walks the list.
                for (int i = 0; i < this.m_lRelations.Count; ++i)
                {
                    if(this.m_lRelations[i].SubTableName == fatherTable)
                    {
                        this.m_lRelations.Insert(i, rela);
                        break;
                    }
                }
            }
            
            // Only the first relation per sub-table is kept for join-chain lookups.
            if(!this.m_hFk.ContainsKey(subTable))
            {
                this.m_hFk.Add(subTable,rela);
            }

            return rela;
        }

        /// <summary>
        /// Comma-list form. Names are lowercased before splitting. Example: pks "OrderId,Line" and
        /// fks "OID,LN" give Pks [orderid, line] and Fks [oid, ln], matched by position in
        /// _RelaSpec.
        /// </summary>
        private _Rela _AddFk(string fatherTable, string subTable, string pks, string fks, Enum_DelAction delAction = Enum_DelAction.cascade, Enum_DelAction updAction = Enum_DelAction.none)
        {
            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = delAction;
            rela.UpdAction = updAction;
            rela.FatherTableName = fatherTable;
            if (this.m_hSubTables.ContainsKey(subTable)) rela.Db = this.m_hSubTables[subTable].Db;
            // Lowercasing keeps these names consistent with SetMainFldValue, which compares pk
            // names in lowercase.
            string[] pkArray = pks.ToLower().Split(',');
            string[] fkArray = fks.ToLower().Split(',');

            rela.Pks.AddRange(pkArray);
            rela.Fks.AddRange(fkArray);

            if (!m_lRelations.Contains(rela))
            {
                if (string.IsNullOrEmpty(fatherTable))
                {
                    this.m_lRelations.Add(rela);
                }
                else
                {
                    // Same father-first placement as the pairs form.
                    for (int i = 0; i < m_lRelations.Count; ++i )
                    {
                        if(m_lRelations[i].SubTableName == fatherTable)
                        {
                            this.m_lRelations.Insert(i, rela);
                            break;
                        }
                    }
                }
            }

            // The first relation registered for a sub-table stays the one used for join chains.
            if (!m_hFk.ContainsKey(subTable))
            {
                this.m_hFk.Add(subTable, rela);
            }

            return rela;
        }
        /// <summary>
        /// 添加外键关联关系
        /// </summary>
        /// <param name="subTable">子表名</param>
        /// <param name="pairs">[pk1, fk1, pk2, fk2...], pk1可以是被关联表的主键或者unique键，fk1是待关联的字段</param>
        protected void AddFk_nouse(string fatherTable, string subTable, Enum_DelAction delAction, params string[] pairs)
        {
            this._AddFk(subTable, fatherTable, delAction, Enum_DelAction.none, pairs);
        }

        protected void AddFk_nouse(string fatherTable, string subTable, Enum_DelAction delAction, Enum_DelAction updAction, params string[] pairs)
        {
            this._AddFk(subTable, fatherTable, delAction, updAction, pairs);
        }

        /// <summary>
        /// 添加实际外链关系：删除主表记录时，清除子表字段内以','分隔的列表中对应的值
        /// </summary>
        /// <param name="subTable"></param>
        /// <param name="pkFld"></param>
        /// <param name="fkFld"></param>
        protected void AddActualFk(string subTable, string pkFld, string fkFld)
        {
            // The sub field holds a comma-separated list of main keys rather than a single key.
            // Only single-field links are acted on, and only when main rows are deleted. Db stays
            // null, so the bare sub-table name is used.
            _Rela rela = new _Rela();
            rela.SubTableName = subTable;
            rela.DelAction = Enum_DelAction.cascade;
            rela.UpdAction = Enum_DelAction.cascade;
            rela.Pks.Add(pkFld.ToLower());
            rela.Fks.Add(fkFld.ToLower());
            this.m_lActualRelations.Add(rela);
            
        }

        /// <summary>
        /// An empty tableName targets the main table. A name that is not a defined sub-table is
        /// silently ignored.
        /// </summary>
        protected void AddAk(string tableName, string akFlds)
        {
            BOTable oT = null;
            if(string.IsNullOrEmpty(tableName)) oT = this.MainTable;
            else if (!m_hSubTables.ContainsKey(tableName))  return;
            
            else oT = this.SubTable(tableName);
            oT.AddAk(akFlds, 0);
        }

        /// <summary>
        /// Joins the names of sub-tables whose GetIt flag is set. Example: A (GetIt), B (not set)
        /// and C (GetIt) give "A,C"; none give "".
        /// </summary>
        protected string SubTablesToGet_()
        {
            string stR="";
            foreach(string tName in this.m_hSubTableProp.Keys)
            {
                if(this.m_hSubTableProp[tName].GetIt)
                {
                    if(stR!="") stR+=",";
                    stR+=tName;
                }
            }
            return stR;
        }
        /// <summary>
        /// Turns the numeric function id into its resource text through GetErrMsg with no
        /// parameters, then logs under that text.
        /// </summary>
        protected bool LogAction(int funcName,string opDesc="",CESEnum_AppNo appNo=CESEnum_AppNo.ExcelClient,CESEnum_LogType logType=CESEnum_LogType.UserOperation,string rtId="",string rcId="",string wiId="",bool commit=false,string appDb="")
        {
            string fnStr=this.GetErrMsg(funcName,new string[0]);
            return this.LogAction(fnStr,opDesc,appNo,logType,rtId,rcId,wiId,commit,appDb);
        }
        /// <summary>
        /// Writes one ES_Log row describing the current login and client, and returns false with
        /// the error set on any failure. With commit the insert is committed on its own; otherwise
        /// it rides on whatever transaction is already open.
        /// </summary>
        protected bool LogAction(string funcName,string opDesc="",CESEnum_AppNo appNo=CESEnum_AppNo.ExcelClient,CESEnum_LogType logType=CESEnum_LogType.UserOperation,string rtId="",string rcId="",string wiId="",bool commit=false,string appDb="")
        {
            int pIndex=0;
            // Clears earlier values so a previous call's row never leaks into this insert; every
            // value goes to record index 0.
            this.m_oLogTable.ClearValues();
            bool beginTrans=false;
            try
            {
                // A null opDesc throws here; the catch below turns that into a false result.
                if(opDesc.Length>2000) opDesc=opDesc.Substring(0,2000);
                // BeginTrans sets beginTrans through ref, and the finally block passes that flag
                // to EndTrans on every exit path.
                if(commit)  this.BeginTrans(ref beginTrans);
                string stId="";
                // When an application database is named while connected to ESSystem, the log id is
                // drawn from a separate accessor whose connection state has db set to appDb. The
                // row itself is still inserted through m_oLogTable's binding.
                if(appDb!="" && this.m_oDba.db=="ESSystem")
                {
                    CESTypeConnState connState =st;
                    connState.db=appDb;
                    IDBAccessor logDba=DBHelper.CreateDba(connState,"");
                    stId=DBHelper.GetSysId_s(logDba,CESEnum_SysId.SysIdLogId,1);
                }
                else
                {
                    stId=DBHelper.GetSysId_s(this.m_oDba,CESEnum_SysId.SysIdLogId,1);
                    
                }
                this.m_oLogTable.SetFldValue("LogId",stId,pIndex);
                this.m_oLogTable.SetFldValue("SesId",this.m_oConnState.loginInfo.sesId,pIndex);
                this.m_oLogTable.SetFldValue("UserId",this.m_oConnState.loginInfo.userId,pIndex);
                this.m_oLogTable.SetFldValue("UserLogin",this.m_oConnState.loginInfo.userLogin,pIndex);
                this.m_oLogTable.SetFldValue("UserName",this.m_oConnState.loginInfo.userName,pIndex);
                this.m_oLogTable.SetFldValue("Computer",this.m_oConnState.clientInfo.computerName,pIndex);
                this.m_oLogTable.SetFldValue("Ip",this.m_oConnState.clientInfo.ip,pIndex);
                this.m_oLogTable.SetFldValue("AgentId",this.m_oConnState.loginInfo.agentId,pIndex);
                this.m_oLogTable.SetFldValue("AgentLogin",this.m_oConnState.loginInfo.agentLogin,pIndex);
                this.m_oLogTable.SetFldValue("AgentName",this.m_oConnState.loginInfo.agentName,pIndex);
                this.m_oLogTable.SetFldValue("AppNo",this.m_oConnState.loginInfo.appNo,pIndex);
                this.m_oLogTable.SetFldValue("LoginType",this.m_oConnState.loginInfo.loginType,pIndex);
                // Stored as plain text holding the database's system-time function, so the
                // timestamp comes from the database server rather than the client.
                this.m_oLogTable.SetFldValue("OpTime",dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime),pIndex,false,null,Enum_FldValueState.plainText);
                this.m_oLogTable.SetFldValue("LogType",logType,pIndex);
                this.m_oLogTable.SetFldValue("FuncName",funcName,pIndex);
                // An empty description falls back to the function name, so OpDesc is filled
                // whenever funcName is.
                this.m_oLogTable.SetFldValue("OpDesc",opDesc==""?funcName:opDesc,pIndex);
                this.m_oLogTable.SetFldValue("RtId",rtId,pIndex);
                this.m_oLogTable.SetFldValue("RcId",rcId,pIndex);
                this.m_oLogTable.SetFldValue("WiId",wiId,pIndex);

                // The false third argument sits where Add passes checkUnique, so no uniqueness
                // check is made on the log insert.
                if(!this.m_oLogTable.Add2DB(-1,"",false))
                {
                    this.SetErr(this.m_oLogTable.ErrInfo);
                    return false;
                }

                // The commit result becomes the return value. Without commit, success means only
                // that the insert ran.
                if(commit)  
                    return this.CommitTrans(ref beginTrans);
                return true;
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                this.EndTrans(beginTrans);
            }
        }
        #endregion

        #region Resource
        /// <summary>
        /// Casts the enum to its integer resource id.
        /// </summary>
        protected string GetDisplayName(Enum_DispName resourceId)
        {
            return GetDisplayName((int)resourceId);
        }
        protected string GetDisplayName(int resourceId)
        {
            // Id 0 means no display name. A failing lookup is swallowed and also yields "".
            if(resourceId==0) return "";
            string stR="";
            try
            {
                stR=ResourceExternal.ErrMsg(resourceId);
            }
            catch
            {
                stR="";
            }
            return stR;
        }
        protected string GetErrMsg2(int errcode,params string[] paras)
        {
            // No catch here, unlike GetDisplayName, so lookup errors propagate to the caller.
            return ResourceExternal.ErrMsg2(errcode,paras);
        }
        #endregion

        #region 操作值和条件的接口
        protected void ClearValues()
        {
            // Clears the main table and then every defined sub-table; filters are left as they
            // were.
            this.m_oMainTable.ClearValues();
            foreach(BOTable bot in this.m_hSubTables.Values)
            {
                bot.ClearValues();
            }
        }
        protected void ClearFilter()
        {
            // Clears filters on all tables and keeps their values.
            this.m_oMainTable.ClearFilter();
            foreach(BOTable bot in this.m_hSubTables.Values)
            {
                bot.ClearFilter();
            }

        }

        public void ClearValuesAndFilter()
        {
            // Clears values and filters together on the main table and on every sub-table.
            this.m_oMainTable.ClearValuesAndFilter();
            foreach(KeyValuePair<string,BOTable> o in this.m_hSubTables)
            {
                o.Value.ClearValuesAndFilter();
            }
        }

        /// <summary>
        /// 获取主表的一个字段的值
        /// </summary>
        /// <param name="fldName">字段名</param>
        protected object GetMainFldValue<T>( string fldName)
        {
            return this.m_oMainTable.GetFldValue<T>(fldName);
        }
        /// <summary>
        /// 设置主表的一个字段
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <param name="v"></param>
        protected void SetMainFldValue( string fldName, object v)
        {
            // Besides setting the main field, copies the value into the fk field of every loaded
            // sub record whose relation names this field as a pk; the name match ignores case.
            // Example: relation Pks [orderid] Fks [oid], three sub records,
            // SetMainFldValue("OrderId", 5) sets oid to 5 on records 0 to 2. Records added after
            // this call are not updated.
            this.m_oMainTable.SetFldValue(fldName,v);

            BOTable subT;
            foreach( _Rela rela in this.m_lRelations)
            {
                if(!this.m_hSubTables.ContainsKey(rela.SubTableName)) continue;//比如鉴权表对象的子表中不包含权限表，权限表是多态关联
                for(int i=0;i<rela.Pks.Count;i++)
                {
                    if(rela.Pks[i].ToLower()==fldName.ToLower())
                    {
                        subT=this.m_hSubTables[rela.SubTableName];
                        for(int j=0;j<subT.RecordNum;j++)
                        {
                            subT.SetFldValue(rela.Fks[i],v,j);
                        }
                    
                    }
                }
            }
        }
        /// <summary>
        /// 设置子表的一个字段
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <param name="v"></param>
        /// <param name="index">记录有个索引，从0开始,缺省为0</param>
        protected void SetSubFldValue(string tname,string fldName, object v, int index=0)
        {
            // Throws KeyNotFoundException for an undefined sub-table. index selects which loaded
            // record receives the value.
            this.m_hSubTables[tname].SetFldValue(fldName,v,index);
        }
        #endregion

        #region 获取

        /// <summary>
        /// Loads the first matching main record and then its sub-tables, returning false with the
        /// error set on failure. Values are cleared first. simpleMain reads only the main key
        /// fields, and a main result with no rows returns true with empty sub-tables.
        /// </summary>
        protected bool GetOne(bool simpleMain=false,string subTableNames="",string mainFlds="",bool filterInMainOnly=true,bool onlyGetMainTable=false)//即不获取子表
        {
            this.ClearValues();
            IESRecordset rs=null;
            try
            {
                bool ok=false;
                // With no names given and onlyGetMainTable false, the GetIt sub-tables are read.
                // Names passed explicitly are still read even when onlyGetMainTable is true.
                if(!onlyGetMainTable && subTableNames=="")
                {
                    subTableNames=this.SubTablesToGet_();
                }
                ok=this._GetMainTable(true,filterInMainOnly,simpleMain,false,"",mainFlds);
                if(!ok) return false;

                if(this.m_oMainTable.RecordNum==0) return true;

                if(string.IsNullOrEmpty(subTableNames)) return true;
                string[] tbNameAry=subTableNames.Split(cstSplitChar);
                // Two or more sub-tables are queued as one query batch except on Oracle. The i-th
                // result set then belongs to the i-th name in tbNameAry, which the reading loop
                // below relies on.
                bool isMuti=tbNameAry.Length>1 && this.m_oDba.DBMSType!= DBMSTypes.orcl;
                if(isMuti) this.m_oDba.BeginQueryBatch();
                // A filtered main table makes sub-tables load through the filter join, otherwise
                // through the keys; both paths end in _GetSubTable.
                bool hasFilter=this.MainTable.HasFilter_();
                foreach(string tName in tbNameAry)
                {
                    if(hasFilter)
                        ok=this.GetSubTableByFilter(tName,false);
                    else
                        ok=this.GetSubTableByPk(tName);
                    
                    if(!ok) return false;
                }
                
                if(isMuti)
                {
                    // A batch failure is raised as ESDBException and caught below, so the caller
                    // sees false with the accessor's error description.
                    if(!this.m_oDba.ExecQueryBatch()) throw new ESDBException(m_oDba.errDescription);
                    if(this.m_oDba.rsListLengh>0)
                    {
                        BOTable winbot;
                        for(int i=0;i<this.m_oDba.rsListLengh;i++)
                        {
                            rs=this.m_oDba.get_rsListItem(i);
                            winbot=this.SubTable(tbNameAry[i]);
                            // Each queued result set is loaded into its sub-table without
                            // appending, so the sub-table holds only this read's rows.
                            ok=winbot.GetListFromRs(rs,false,0,false);
                            if(!ok) 
                            {
                                this.SetErr(winbot.ErrInfo);
                                return false;
                            }
                        }

                        // Releases the batch's result list once every sub-table has been loaded.
                        this.m_oDba.ClearRsList();
                    }
                }

                return true;
                
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                rs?.Dispose();
            }
        }

        /// <summary>
        /// Fills the main table. With filterInMainOnly it delegates to BOTable.GetOne or GetList.
        /// Otherwise it builds one query joining every sub-table that has a filter, so main rows
        /// are narrowed by sub-table conditions too.
        /// </summary>
        internal bool _GetMainTable(bool getFirstRec=false,bool filterInMainOnly=true,bool getPkOnly=false,bool append=false,string orderBy="",string getFlds="",bool hasDistinct=false)
        {
            string stFlds=getFlds;
            if(getFlds=="")
            {
                // getPkOnly narrows the read to the key fields only when no explicit field list is
                // given.
                if(getPkOnly) stFlds=this.m_oMainTable.PkFlds;
            }
            bool bok=true;
            if(filterInMainOnly)
            {
                if(getFirstRec) bok= this.m_oMainTable.GetOne(stFlds);
                else bok=this.m_oMainTable.GetList(false,stFlds,orderBy,append);

                if(!bok) this.SetErr(this.m_oMainTable.ErrInfo);
                return bok;
            }

            IESRecordset rs = null;
            try
            {

                cESParams paras=new cESParams();
                string where="";
                string fromPart=_FromPart(this.m_oMainTable,true);
                bool fromMulti=false;
                
                // Recomputes fromPart, where and the parameters from all filters, replacing the
                // values initialised just above.
                this._GetMainPrepare(ref fromPart,ref where,ref paras,ref fromMulti);

                if(fromMulti)
                {
                    // Once the query joins several tables, field names are qualified with the view
                    // name to keep them unambiguous.
                    stFlds=this.MainTable.FldNames(EnumFldPrefix.viewName,false,false,false,false,stFlds,false,false,false,true);//唯一名
                    if(!string.IsNullOrEmpty(orderBy))
                    {
                        // Prefixes each order field with the view name. Example: view V and
                        // orderBy "a,b" give "V.a,V.b".
                        orderBy = this.MainTable.ViewName+"."+orderBy.Replace(",",","+this.MainTable.ViewName+".");
                    }
                }
                else
                {
                    if(string.IsNullOrEmpty(stFlds)) stFlds="*";
                }

                string stSql=SqlHelper.MakeSql(stFlds,fromPart,where,orderBy,false,hasDistinct);
                rs=this.m_oDba.ExecQuery(stSql,paras);
                // Inside a query batch the recordset is not read here; the caller collects it
                // after ExecQueryBatch.
                if(!this.m_oDba.inQryBatch)
                {
                    bok=this.m_oMainTable.GetListFromRs(rs,append,getFirstRec?1:0);
                    if(!bok) this.SetErr(this.MainTable.ErrInfo);
                    rs.Close();
                }
                return bok;
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                rs?.Dispose();
            }
        }

        /// <summary>
        /// Builds the filter query for the main table. Every sub-table with its own filter adds its
        /// condition with "and", its table chain to the FROM list, and its join conditions back to
        /// the main table, and fromMultiTable is set. All parameters collect in arrW. Example: main
        /// filter on V.a and sub S filter on S.b give where "V.a=… and S.b=… and V.id=S.mid" and
        /// from "V,S".
        /// </summary>
        private void _GetMainPrepare(ref string fromPart,ref string where,ref cESParams arrW,ref bool fromMultiTable)
        {
            arrW =new cESParams();
            where="";
            fromPart= _FromPart(this.m_oMainTable,true);
            fromMultiTable=false;
            where=this.m_oMainTable.GetWherePartByFilter(ref arrW,EnumFldPrefix.viewName);
            string cond="";
            foreach(BOTable bot in m_hSubTables.Values)
            {
                cond=bot.GetWherePartByFilter(ref arrW,EnumFldPrefix.viewName);
                if(cond !="")
                {
                    if(where=="") where=cond;
                    else where+=" and "+cond;

                    Pubfunc.f_mergeSet(this._FromPartOfMainAndSub(bot,true,true),ref fromPart,',');
                    fromMultiTable=true;
                    where =this._sqlWherePkEqFk(bot.TableName,where,true);
                }
            }
        }

        /// <summary>
        /// Same filter logic as _GetMainTable, but it hands back the open recordset instead of
        /// loading the main table, so the caller must dispose it. It returns null with the error
        /// set on failure.
        /// </summary>
        protected IESRecordset GetMainRs(bool filterInMainOnly=true,bool getPkOnly=false,string orderBy="",string getFlds="",bool getFirstRec=false,bool asAlias=true,bool distinct=false)
        {
            IESRecordset rs=null;
            string stFlds=getFlds;
            if(getFlds=="")
            {
                if(getPkOnly) stFlds=this.m_oMainTable.PkFlds;
            }
            if(filterInMainOnly)
            {
                // With filterInMainOnly the recordset comes straight from the main table.
                rs=this.MainTable.GetRs(distinct,stFlds,orderBy,getFirstRec?1:0,asAlias);
                if(rs==null) this.SetErr(this.m_oMainTable.ErrInfo);
                return rs;
            }

            try
            {

                cESParams winArrW=new cESParams();
                string winW="";
                string fromPart= this._FromPart(this.m_oMainTable,true);
                bool fromMulti=false;
                winW=this.m_oMainTable.GetWherePartByFilter(ref winArrW,EnumFldPrefix.viewName);
                string cond="";
                foreach(BOTable bot in m_hSubTables.Values)
                {
                    cond=bot.GetWherePartByFilter(ref winArrW,EnumFldPrefix.viewName);
                    if(cond !="")
                    {
                        if(winW=="") winW=cond;
                        else winW=winW+" and "+cond;

                        Pubfunc.f_mergeSet(this._FromPartOfMainAndSub(bot,true,true),ref fromPart,',');
                        fromMulti=true;
                        winW =this._sqlWherePkEqFk(bot.TableName,winW,true);
                    }
                }
                if(fromMulti)
                {
                    // With several tables joined, requested fields are qualified (and aliased when
                    // asAlias is set), and order fields are qualified the same way.
                    stFlds=this.MainTable.FldNames(EnumFldPrefix.viewName, asAlias, false, false, false, stFlds, true);
                    if(!string.IsNullOrEmpty(orderBy)) orderBy = this.MainTable.FldNames(
                            EnumFldPrefix.viewName, false, false, false, false, orderBy, false, false, false);
                }
                else
                {
                    // With only the main table and no field list, every column is selected with
                    // "*".
                    if(string.IsNullOrEmpty(stFlds)) 
                    {
                        stFlds="*";
                    }
                    else
                    {
                        stFlds=this.MainTable.FldNames(EnumFldPrefix.viewName, asAlias, false, false, false, stFlds, true);
                    }
                }

                // The DBMS type is passed so the first-record limit can be written in that
                // database's dialect.
                string winStSql=SqlHelper.MakeSql(stFlds,fromPart,winW,orderBy,false,distinct,getFirstRec?1:0,0,this.m_oDba.DBMSType);
                rs=this.m_oDba.ExecQuery(winStSql,winArrW);
                return rs;
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return null;
            }
        }

        /// <summary>
        /// Loads all matching main records, optionally appending to those already loaded, then
        /// loads the sub-tables. The flow matches GetOne but adds ordering, distinct options and
        /// append. selectMainOnly skips the sub-tables, and explicit subTableNames override the
        /// GetIt list.
        /// </summary>
        protected bool GetList(bool filterInMainOnly=true,bool append=false,string orderBy="",bool selectMainOnly=false,string mainFlds="",string subTableNames="",bool hasDistinct=false,bool subHasDistinct=false)
        {
            IESRecordset rs=null;
            try
            {
                bool ok=false;
                string stSubTables="";
                if(!selectMainOnly)
                {
                    if(!string.IsNullOrEmpty(subTableNames)) stSubTables=subTableNames;
                    else stSubTables=this.SubTablesToGet_();
                }

                // The main read carries the distinct option; subHasDistinct applies to the
                // sub-table reads only.
                ok=this._GetMainTable(false,filterInMainOnly,false,append,orderBy,mainFlds,hasDistinct);
                if(!ok) 
                {
                    return false;   
                }
                if(this.MainTable.RecordNum==0) 
                {
                    return true;
                }
                if(string.IsNullOrEmpty(stSubTables))
                {
                    return true;
                }
                
                string[] tbNameAry=stSubTables.Split(cstSplitChar);
                bool isMuti=tbNameAry.Length>1 && this.m_oDba.DBMSType!= DBMSTypes.orcl;
                if(isMuti) this.m_oDba.BeginQueryBatch();
                bool hasFilter=this.MainTable.HasFilter_();
                
                for(int i=0;i<tbNameAry.Length;i++)
                {
                    if(hasFilter)
                        ok=this.GetSubTableByFilter(tbNameAry[i],append,subHasDistinct);
                    else
                        ok=this.GetSubTableByPk(tbNameAry[i],-1,append,subHasDistinct);
                    
                    if(!ok) 
                    {
                        return false;
                    }
                }
                
                if(isMuti)
                {
                    if(!this.m_oDba.ExecQueryBatch()) throw new ESDBException(m_oDba.errDescription);
                    if(this.m_oDba.rsListLengh>0)
                    {
                        BOTable winbot;
                        for(int i=0;i<this.m_oDba.rsListLengh;i++)
                        {
                            rs=this.m_oDba.get_rsListItem(i);
                            winbot=this.SubTable(tbNameAry[i]);
                            ok=winbot.GetListFromRs(rs,append,0,false);
                            if(!ok) 
                            {
                                this.SetErr(winbot.ErrInfo);
                                return false;
                            }

                        }

                        this.m_oDba.ClearRsList();
                    }
                }

                // ok holds the last sub-table result here, so true is returned only after every
                // sub-table loaded.
                return ok;
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                rs?.Dispose();
            }
        }

        /// <summary>
        /// Returns the comma-separated indexes of loaded sub records whose fk text equals the
        /// chosen main record's pk text, using the sub-table's first relation in m_hFk. Example:
        /// main pk 7 and sub fk values [7, 3, 7] give "0,2". An empty main table, an index past the
        /// end or no relation give "".
        /// </summary>
        protected string LocateInSubTable(string subTableName,int indexInMain=0)
        {
            if(this.MainTable.RecordNum==0) return "";
            if(indexInMain>this.MainTable.RecordNum-1) return "";
            if(!this.m_hFk.ContainsKey(subTableName)) return "";

            bool isEqual=true;
            string stR="";
            BOTable subT=this.SubTable(subTableName);
            _Rela rela=this.m_hFk[subTableName];
            for(int i=0;i<subT.RecordNum;i++) //符合的索引以','分隔
            {
                isEqual=true;
                for(int j=0;j<rela.Pks.Count;j++)
                {
                    if( this.MainTable.GetFldText(rela.Pks[j],indexInMain)
                        != subT.GetFldText(rela.Fks[j],i))
                    {
                        isEqual=false;
                        break;
                    }

                }
                if(isEqual)
                {
                    if(stR!="") stR+=",";
                    stR+=i;
                }

            }

            return stR;
        }
        #endregion

        #region 删除

        /// <summary>
        /// Runs one count(*) per restrict relation, using parameters built from the loaded main
        /// records, and stops at the first relation with linked rows. It then sets error
        /// cstErrStart with that table's display name (or raw name) and returns true.
        /// </summary>
        private bool _RestrictDelete()
        {
            IESRecordset rs=null;
            try
            {
                bool has=false;
                string tName="";
            
                cESParams wherePara=new cESParams();
                foreach(_Rela rela in m_lRelations)
                {
                    if(rela.DelAction != Enum_DelAction.restrict) continue;

                    wherePara.Clear();
                    wherePara=this._GetWhereParamsOfSubTable(rela);
                    rs=this.m_oDba.SelectTable(rela.SubTableName,"count(*)",wherePara,"",rela.Db);
                    if(rs.get_fieldsInt(0)>0)
                    {
                        has=true;
                        tName=rela.SubTableName;
                        if(this.m_hSubTables.ContainsKey(rela.SubTableName)) 
                            tName=this.m_hSubTables[rela.SubTableName].TableNameDisp;
                        break;
                    }
                   
                    
                }

                if(has)
                {
                    this.SetErr(cstErrStart,CESEnum_ErrType.UserError,tName);
                }

                return has;
            }
            finally
            {
                rs?.Dispose();
            }
            
        }
        /// <summary>
        /// Runs the restrict check against the main table's current filter, appending a description
        /// of each blocking sub row to restrictDesc, separated by splitChar. Only the first
        /// blocking relation is examined.
        /// </summary>
        protected string RestrictDeleteKeys(ref string restrictDesc,string descFlds="",string splitChar=",")
        {
            cESParams para=new cESParams();
            string where=this.MainTable.GetWherePartByFilter(ref para,EnumFldPrefix.tableName);
            string restrictKeys="";
            bool hasRestrict=_RestrictDelete(where,para,ref restrictKeys,ref restrictDesc,descFlds,splitChar);
            return restrictKeys;
        }

        /// <summary>
        /// Convenience form used by Delete, with the main table's field names as descFlds and ','
        /// as the separator.
        /// </summary>
        private bool _RestrictDelete(string whereMain,cESParams wherePara)
        {
            //外围函数包装了原函数，提供其他的原函数参数，原函数均返回是否有受限删除子表的内容
            string restrictKeys="";
            string restrictDesc="";
            bool hasRestrict=_RestrictDelete(whereMain,wherePara,ref restrictKeys,ref restrictDesc,this.MainTable.FldNames(EnumFldPrefix.none,false,false,false,false,"",false,true),",");
            return hasRestrict;
        }

        /// <summary>
        /// Builds a FROM list holding the main table, the relation's sub-table and every father
        /// sub-table up the chain, so joins through intermediate tables resolve. A table outside
        /// the set is named by its database-qualified spec with an alias when the relation carries
        /// a database. Example: grandchild G under S under main M gives "M,G,S".
        /// </summary>
        private string _FromPartOfMainAndSub(_Rela rela,bool fromView=true)
        {
            string stR = this.m_oMainTable._FromPart(fromView,true);
            string subT = "";
            _Rela winRela=rela;
            bool hasFather=true;
            BOTable subBot=null;
            string stItem = "";
            while(hasFather)
            {
                if(this.m_hSubTables.ContainsKey(winRela.SubTableName))
                {
                    subBot=this.SubTable(winRela.SubTableName);
                    stItem=subBot._FromPart(fromView,true);
                }
                else
                {
                    stItem = string.IsNullOrEmpty(rela.Db) ? winRela.SubTableName : winRela.TableSpec(this.st.dbmsType)+" as "+winRela.SubTableName;
                }
                Pubfunc.f_appItemToList(stItem,ref stR,",",false);
                 
                subT=winRela.FatherTableName;
                // The walk ends when a relation has no father or the father has no relation of its
                // own.
                if(!string.IsNullOrEmpty(subT)) hasFather=this._GetFkOfSubTable(subT,ref winRela);
                else hasFather=false;
            }
            
            return stR;
        }

        /// <summary>
        /// An undefined name yields an empty string instead of throwing.
        /// </summary>
        private string _FromPartOfMainAndSub(string subtableName,bool fromView=false,bool withAs=true)
        {
            if(!this.m_hSubTables.ContainsKey(subtableName)) return "";
            BOTable bot=this.SubTable(subtableName);
            return _FromPartOfMainAndSub(bot,fromView,withAs);
        }
        

        /// <summary>
        /// Same chain walk as the relation form, but it starts from a sub-table object and climbs
        /// only through fathers that are defined sub-tables; the main table is already in the list.
        /// </summary>
        private string _FromPartOfMainAndSub(BOTable t,bool fromView=false,bool withAs=true)
        {
            string stR = this.m_oMainTable._FromPart(fromView,withAs);
            _Rela rela=null;
            BOTable winbot=t;
            string loop="";
            bool hasFather=false;
            while(winbot!=null)
            {
                Pubfunc.f_appItemToList(winbot._FromPart(fromView,withAs),ref stR,",",false);
                 
                hasFather=this._GetFkOfSubTable(winbot.TableName,ref rela);
                winbot=null;
                if(hasFather)//有主表或父表
                {
                     // An empty father means the relation points at the main table, so the loop
                     // ends there.
                     loop=rela.FatherTableName;
                    if(!string.IsNullOrEmpty(loop))
                        if(this.m_hSubTables.ContainsKey(loop)) 
                                winbot=this.SubTable(loop);
                }

            }
            
            return stR;
        }
        private string _FromPart(BOTable t,bool fromView=false,bool withAs=true)
        {
            return t._FromPart(fromView,withAs);
        }
        
        /// <summary>
        /// For each restrict relation, selects description columns of linked sub rows joined back
        /// to the main rows matched by whereMain. On the first relation with rows it appends each
        /// row's summary to restrictDesc, sets the error and returns true. Relations after that one
        /// are not examined.
        /// </summary>
        private bool _RestrictDelete(string whereMain,cESParams wherePara,ref string restrictKeys,ref string restrictDesc,string descFlds="",string splitChar=",")
        {
            IESRecordset rs=null;
            try
            {
                string stSql="";
                string where="",tName="";
                bool has=false;
                string stItem="",stKeys="",descField="",descV="";
                BOTable subT=null;
                string[] splitAry=null;
                int aSIndex=0;
                foreach(_Rela rela in m_lRelations)
                {
                    if(rela.DelAction != Enum_DelAction.restrict) continue;

                    if(this.m_hSubTables.ContainsKey(rela.SubTableName))
                    {
                        subT=this.SubTable(rela.SubTableName);
                        // Prefers the sub-table's description fields, then falls back to its wider
                        // field list when that is empty.
                        descField=subT.FldNames(EnumFldPrefix.tableName,false,false,true,false,"",true,true);//subDesc
                        if(string.IsNullOrEmpty(descField)) descField=subT.FldNames(EnumFldPrefix.tableName,false,false,true,false,"",true,false,false);
                    }
                    else
                    {
                        // A sub-table outside the set has no field definitions, so its fk columns,
                        // qualified and aliased, serve as the description.
                        descField="";
                        for(int i=0;i<rela.Fks.Count;i++)
                        {
                            if(descField!="") descField+=",";
                            descField+=rela.SubTableName+"."+rela.Fks[i]+" as "+rela.Fks[i];
                        }
                    }

                    // Derives the output column names for RecAbstract by dropping the part up to "
                    // as ". Example: "T.a as a,T.b" gives keys "a,T.b".
                    splitAry=descField.Split(cstSplitChar);
                    stKeys="";
                    for(int i=0;i<splitAry.Length;i++)
                    {
                        aSIndex=splitAry[i].IndexOf(" as ");
                        Pubfunc.f_appItemToList(aSIndex>=0? splitAry[i].Substring(aSIndex+4):splitAry[i],ref stKeys,",",false);
                    }

                    where =whereMain;
                    // Appends the join conditions of this relation and of its father chain, so the
                    // select only sees sub rows tied to the matched main rows.
                    this._sqlWherePkEqFK(rela,ref where);
                    stSql="select "+descField+" from "+this._FromPartOfMainAndSub(rela,false);
                    if(where !="") stSql+=" where "+where;
                    rs=this.m_oDba.ExecQuery(stSql,wherePara);
                    if(rs.rowCount>0)
                    {
                        has=true;
                        tName=rela.SubTableName;
                        if(this.m_hSubTables.ContainsKey(rela.SubTableName)) 
                            tName=this.m_hSubTables[rela.SubTableName].TableNameDisp;
                        
                        while(rs.eof==false)
                        {
                            if(restrictDesc!="") restrictDesc+=splitChar;
                            descV=DBHelper.RecAbstract(rs,stKeys,this.m_oDba.DBMSType,false,",");//RecAbstract不能少，否则会返给客户端无法显示的数据
                            stItem=descV;
                            restrictDesc+=stItem;
                            rs.MoveNext();
                        }

                        // Without a custom code the generic message names the table. A custom code
                        // receives every collected description instead.
                        if(rela.RestrictErrCode==0)
                            this.SetErr(cstErrStart,CESEnum_ErrType.UserError,tName);//删除前请先删除数据库中与其关联的子表记录【{0}】
                        else
                            this.SetErr(rela.RestrictErrCode,CESEnum_ErrType.Customed,restrictDesc);

                        break;
                    }
                   
                    
                }
                
                return has;
            }
            finally
            {
                rs?.Dispose();
            }
            
        }

        /// <summary>
        /// 删除主表记录，并按关联关系处理子表
        /// </summary>
        /// <param name="byFilter">按过滤条件删除，否则按主键删除</param>
        /// <param name="commit">是否在本方法内提交事务</param>
        /// <param name="checkRestrict">是否检查受限删除的子表记录</param>
        /// <returns></returns>
        protected bool Delete(bool byFilter=false,bool commit=true,bool checkRestrict=true)
        {
            bool beginTrans=false;
            try
            {
                cESParams mainWherePara=new cESParams();
                string where="";
                if(byFilter)
                {
                    where=this.m_oMainTable.GetWherePartByFilter(ref mainWherePara,EnumFldPrefix.tableName);
                    // With no filter the condition matches no row, so a filter-less delete removes
                    // nothing.
                    if(string.IsNullOrEmpty(where))
                    {
                        where="1=2";//may be used 1=1, that will be dangerous.
                    }
                    // The comma-list cleanup needs the key values of the rows about to go, so
                    // those keys are loaded into the main table first.
                    if(this.m_lActualRelations.Count>0)
                    {
                        this.m_oMainTable.GetList(false, this.m_oMainTable.PkFlds);
                    }
                }
                else
                {
                    where=this.m_oMainTable.GetWherePartByPk(ref mainWherePara,EnumFldPrefix.tableName,false,-1,false,false);
                }
                
                string stSql=where;
                string whereComplete="";

                // The restrict check runs before the transaction opens, so a blocked delete
                // changes nothing.
                if(checkRestrict)
                {
                    if(this._RestrictDelete(where,mainWherePara))
                        return false;
                }

                string stSubTable="";
                string stItem="";
                string stFrom="";
                BOTable winT=null;
                string t="";
                if(commit) this.BeginTrans(ref beginTrans);
                BOTable subT=null;
                foreach(_Rela rela in this.m_lRelations)
                {
                    // Relations with no action are skipped. Restrict relations fall through the
                    // switch unchanged because the check above already passed.
                    if(rela.DelAction== Enum_DelAction.none) continue;
                  
                    stSubTable =rela.SubTableName;
                    stSql=where;
                    this._sqlWherePkEqFK(rela,ref stSql);
                    stFrom=this._FromPartOfMainAndSub(rela,false);
           
                    switch (rela.DelAction )
                    {
                        case Enum_DelAction.cascade:
                            // SQL Server form: "delete S from M,S where …", deleting only the
                            // target table's rows from the join.
                            whereComplete= "delete "+stSubTable+" from "+stFrom;
                            if( stSql!="" ) whereComplete+= " where "+stSql;
                            DBHelper.InsertData2_d_(m_oDba,this.st,rela.Db,stSubTable,stFrom,stSql,mainWherePara);
                            // Other databases use an EXISTS subquery with the target removed from
                            // the inner FROM. Example: stFrom "M,S" and target S give "delete from
                            // S where exists (select * from M where M.id=S.mid and …)".
                            if(m_oDba.DBMSType!=DBMSTypes.mssql)
                            {
                                if(this.m_hSubTables.ContainsKey(rela.SubTableName))
                                {
                                    winT=this.SubTable(rela.SubTableName);
                                    t=winT._FromPart();
                                }
                                else
                                {
                                    t =string.IsNullOrEmpty(rela.Db) ? rela.SubTableName : rela.TableSpec(this.st.dbmsType)+" as "+rela.SubTableName;
                                }
                                Pubfunc.f_removeItemFromList(t,ref stFrom,",");
                                whereComplete=string.Format("delete from {0} where exists (select * from {1} where {2})",
                                    t,stFrom,stSql!=""?stSql:"1=1");
                            }

                            this.m_oDba.ExecSql(ref whereComplete,mainWherePara);
                            break;
                        case Enum_DelAction.setnull:
                        case Enum_DelAction.setdefault:
                            // On DB2 the target table is removed from the FROM list before the
                            // update is built.
                            if(this.m_oDba.DBMSType==DBMSTypes.ibmdb2)
                            {
                                Pubfunc.f_removeItemFromList( SqlHelper.AddSquareBrackets(stSubTable,m_oDba.DBMSType),ref stFrom,",");
                            }
                            // setdefault reads each fk's default from the sub-table's field
                            // definitions, so the sub-table must be defined in the set, or
                            // SubTable throws.
                            subT=rela.DelAction==Enum_DelAction.setdefault?this.SubTable(stSubTable):null;
                            whereComplete="update "+stSubTable+ " set ";
                            for(int i=0;i<rela.Fks.Count;i++)
                            {
                                // setnull writes the null literal. setdefault writes the field's
                                // default value, converted with ToString into the statement text.
                                stItem=rela.DelAction==Enum_DelAction.setnull?"null":subT.Flds[rela.Fks[i]].DftValue(true).ToString();
                                if(i>0) whereComplete+=",";
                                whereComplete+=rela.Fks[i]+"="+stItem;
                            }
                            whereComplete+=" from "+ stFrom;
                            
                            whereComplete+=" where "+stSql;
                            this.m_oDba.ExecSql(ref whereComplete,mainWherePara);

                            // After the fk update, the update-time refresh runs on the same rows
                            // through the same join and parameters.
                            DBHelper.RefreshUpdTime(m_oDba,stSubTable,stFrom,stSql,mainWherePara);
                            break;
                        default:
                            break;
                    }
                }

                if(this.m_lActualRelations.Count>0)//需要特殊处理的关联关系，不是1:1，也不是1:N
                {
                    foreach(_Rela rela in this.m_lActualRelations)
                    {
                        // Clears the deleted keys out of the comma-list fields of each linked
                        // table.
                        this._DelActualRela(rela);
                    }

                }

                bool isOk=true;
                // The main rows go last, after every dependent row has been handled in the same
                // transaction.
                isOk=this.m_oMainTable.Delete(byFilter);
                if(!isOk)
                {
                    m_err=this.m_oMainTable.ErrInfo;
                    return false;
                }

                if(commit)  isOk=this.CommitTrans(ref beginTrans);
                return isOk;
            }
            finally
            {
                this.EndTrans(beginTrans);
            }
        }
        
        /// <summary>
        /// Handles one comma-list link for each loaded main record. A relation with more than one
        /// key field is skipped. Empty key text is skipped, and single quotes are doubled because
        /// the key is written into the statement text.
        /// </summary>
        private void _DelActualRela(_Rela rela)
        {
            if(rela.Pks.Count>1) return;
            cESParams paras=new cESParams();
            BOFld fld=this.MainTable.Flds[rela.Pks[0]];
            string fkFld=rela.Fks[0];
            string pkv="";//获取pkFld的值
            string stSql="";
            string fkv="";
            string tSpec="";
            string stWhere="";
            for(int i=0;i<this.MainTable.RecordNum;i++)
            {
                pkv=fld.Value(i,false).ToString();
                if(pkv=="") continue;
                pkv=pkv.Replace("'","''");

                // First step: a field whose whole content equals the key is emptied.
                stSql=string.Format("update {0} set {1}='' where {2}='{3}'",rela.TableSpec(this.st.dbmsType),fkFld,fkFld,pkv);
                m_oDba.ExecSql(ref stSql,paras);

                DBHelper.RefreshUpdTime(m_oDba,rela.TableSpec(this.st.dbmsType),"",string.Format("{0}='{1}'",fkFld,pkv),paras);

                if(m_oDba.DBMSType==DBMSTypes.mssql)
                {
                    // Second step: the key is cut out of longer lists by wrapping the field in
                    // commas, replacing ",key," with ",", and dropping the outer commas with
                    // substring. Example: "3,7,9" with key 7 becomes ",3,7,9,", then ",3,9,", then
                    // "3,9". The <> condition leaves fields already emptied by the first step
                    // alone.
                    fkv=string.Format("replace(','+{0}+',', ',{1},',',')", fkFld,pkv);
                    stSql=string.Format("update {0} set {1}=substring({2},2,len({3})-2) where ','+{4}+',' like '%,{5},%' and {6}<>'{7}'"
                    ,rela.TableSpec(this.st.dbmsType),fkFld,fkv,fkv,fkFld,pkv,fkFld,pkv);
                }
                else if(m_oDba.DBMSType==DBMSTypes.mysql)
                {
                    fkv=string.Format("replace(','||{0}||',', ',{1},',',')", fkFld,pkv);
                    stSql=string.Format("update {0} set {1}=substring({2},2,len({3})-2) where ','||{4}||',' like '%,{5},%' and {6}<>'{7}'"
                        ,rela.TableSpec(this.st.dbmsType),fkFld,fkv,fkv,fkFld,pkv,fkFld,pkv);
                }
                else if(m_oDba.DBMSType==DBMSTypes.ibmdb2||m_oDba.DBMSType==DBMSTypes.orcl)
                {
                    fkv=string.Format("replace(','||{0}||',', ',{1},',',')", fkFld,pkv);
                    stSql=string.Format("update {0} set {1}=substring({2},2,length({3})-2) where ','||{4}||',' like '%,{5},%' and {6}<>'{7}'"
                        ,rela.TableSpec(this.st.dbmsType),fkFld,fkv,fkv,fkFld,pkv,fkFld,pkv);
                }
                else
                {
                    // Databases other than SQL Server, MySQL, DB2 and Oracle raise an exception
                    // here.
                    throw new Exception("_DelActualRela Not Supported");
                }
                m_oDba.ExecSql(ref stSql,paras);

                if(m_oDba.DBMSType==DBMSTypes.mssql)
                    stWhere=string.Format("','+{0}+',' like '%,{1},%' and {2}<>'{3}'",fkFld,pkv,fkFld,pkv);
                else if(m_oDba.DBMSType!=DBMSTypes.mssql)
                    stWhere=string.Format("','||{0}||',' like '%,{1},%' and {2}<>'{3}'",fkFld,pkv,fkFld,pkv);
                else
                    throw new Exception("_DelActualRela Not Supported");
                
                DBHelper.RefreshUpdTime(m_oDba,rela.TableSpec(this.st.dbmsType),"",stWhere,paras);
            }
        }
        #endregion

        #region 添加

        /// <summary>
        /// Inserts the main record and then each sub-table whose SaveAction is add or add_upd or
        /// whose name appears in subtables. The first failed insert stops the loop and returns
        /// false, with the error copied from that table.
        /// </summary>
        protected bool Add(bool commit=true,string subtables="",bool checkUnique=true)
        {
            bool beginTrans=false;
            try
            {
                if(commit) this.BeginTrans(ref beginTrans);

                bool bok= this.m_oMainTable.Add2DB(-1,"",checkUnique);
                if(!bok)
                {
                    this.m_err=this.m_oMainTable.ErrInfo;
                    return false;
                }
                this.SetBOTable(this.m_oMainTable);

                List<string> ls=new List<string>();
                // Names in subtables are matched by List.Contains, so their case must match the
                // defined table names exactly.
                if(subtables!="")  ls=new List<string>(subtables.Split(BOSet.cstSplitChar));
                foreach(BOTable bot in this.m_hSubTables.Values)
                {
                    //没有设计add或add_upd保存行为且未指定的子表，忽略
                    if(
                        this.m_hSubTableProp[bot.TableName].SaveAction!=Enum_SaveAction.add
                        && this.m_hSubTableProp[bot.TableName].SaveAction!=Enum_SaveAction.add_upd 
                        && !ls.Contains(bot.TableName))
                    {
                        continue;
                    }

                    bok=bot.Add2DB(-1,"",checkUnique);
                    if(!bok) 
                    {
                        m_err=bot.ErrInfo;
                        break;
                    }

                    this.SetBOTable(bot);
                }

                if(!bok) return false;

                if(commit) bok=this.CommitTrans(ref beginTrans);

                // The saved marks are set only after success, or after the inserts when the caller
                // owns the transaction.
                if(bok) this._MarkSaved();
                return bok;
            }
            finally
            {
                this.EndTrans(beginTrans);
            }
        }
        #endregion
        #region 更新

        /// <summary>
        /// 更新 会将子表删除重建
        /// </summary>
        /// <param name="commit"></param>
        /// <param name="subtables"></param>
        /// <param name="ignoreDftAction">是否忽略子表的缺省保存行为，为true时只更新subtables中指定的子表</param>
        /// <param name="mainTabFlds">主表要更新的字段</param>
        /// <returns></returns>
        protected bool Update(bool commit=true,string subtables="",bool ignoreDftAction=false,string mainTabFlds="")
        {
            bool beginTrans=false;
            try
            {
                if(commit) this.BeginTrans(ref beginTrans);
                bool bok=true;
                foreach(_Rela rela in this.m_lRelations)
                {
                    // Runs before the main update, while the main fields still keep the old key
                    // values needed to find the linked rows.
                    _UpdRela(rela);
                }

                cESParams paras=new cESParams();
                string where=this.m_oMainTable.GetWherePartByPk(ref paras,EnumFldPrefix.tableName,false,-1,false,true);

                List<string> ls=new List<string>();
                if(subtables!="") ls=new List<string>(subtables.Split(BOSet.cstSplitChar));

                foreach(BOTable bot in this.m_hSubTables.Values)
                {
                    if(ignoreDftAction)
                    {
                        if(!ls.Contains(bot.TableName)) continue;
                    }
                    else
                    {
                        //子表没有设计update或add_upd保存行为且未指定，则忽略对子表的update操作

                        if(
                            this.m_hSubTableProp[bot.TableName].SaveAction!=Enum_SaveAction.update  
                            && this.m_hSubTableProp[bot.TableName].SaveAction!=Enum_SaveAction.add_upd
                            && !ls.Contains(bot.TableName))
                        {
                            continue;
                        }
                    }
                    
                   
                    // commit is false because the surrounding transaction is owned by this method
                    // or by its caller.
                    bok=this.UpdateSubTable(bot.TableName,false, "", null,"", bot.Db);
                    if(!bok) return false;
                    this.SetBOTable(bot);

                }
                // The main record is written after its sub-tables.
                bok=this.m_oMainTable.Update2DB(-1,"",mainTabFlds);
                if(!bok)
                {
                    m_err=this.m_oMainTable.ErrInfo;
                    return false;
                }
                this.SetBOTable(this.m_oMainTable);

                if(commit) bok=this.CommitTrans(ref beginTrans);
                if(bok) this._MarkSaved();
                return bok;
            }
            finally
            {
                this.EndTrans(beginTrans);
            }

        }
        
        /// <summary>
        /// Builds column parameters for a restrict count from the loaded main records. The inner
        /// loop only overwrites mainPk and sonFk, so the last Pks/Fks pair is the one used, and
        /// each main record adds one value for that fk. With no main records the set stays empty.
        /// </summary>
        private cESParams _GetWhereParamsOfSubTable(_Rela rela,bool useOld=false)
        {
            cESParams subWC=new cESParams();
            string mainPk="",sonFk="";
            object v=null;
            BOFld mainPFld=new BOFld();
            for(int i=0;i<this.MainTable.RecordNum;i++)
            {
                for(int j=0;j<rela.Pks.Count;j++)
                {
                    mainPk=rela.Pks[j];
                    sonFk=rela.Fks[j];
                }
                mainPFld=this.MainTable.Flds[mainPk];

                v=mainPFld.Value(i,useOld);
                DBHelper.SetColObject(ref subWC,sonFk,v,mainPFld.DataType,v==null);
            }
            return subWC;
        }

        /// <summary>
        /// Looks in m_hFk first and then in the relation list, returning null when the sub-table
        /// has no relation.
        /// </summary>
        private cESParams _GetWhereParamsOfSubTable(string subTableName,bool useOld=false)
        {
            cESParams stR=new cESParams();
            _Rela rela=null;
            if(this.m_hFk.ContainsKey(subTableName)) rela=this.m_hFk[subTableName];
            else
            {
                foreach(_Rela r in this.m_lRelations)
                {
                    if(r.SubTableName==subTableName)
                    {
                        rela=r;
                        break;
                    }
                }
            }
            
            if(rela==null) return null;
            return this._GetWhereParamsOfSubTable(rela,useOld);
        }

        /// <summary>
        /// 根据DelAction，对子表进行对应处理
        /// </summary>
        /// <param name="rela"></param>
        private void _DelRela(_Rela rela)
        {
            if(rela.DelAction==Enum_DelAction.none || rela.DelAction==Enum_DelAction.restrict) return;
            cESParams subWC=new cESParams();
            cESParams subWC_old=new cESParams();
            object v=null;
            object vOld=null;
            BOFld mainPFld=new BOFld();
            bool isSetNull=rela.DelAction==Enum_DelAction.setnull;
            for(int i=0;i<this.MainTable.RecordNum;i++)
            {
                subWC.Clear();
                subWC_old.Clear();
                for(int j=0;j<rela.Pks.Count;j++)
                {
                    mainPFld=this.MainTable.Flds[rela.Pks[j]];
                    v=mainPFld.Value(i,true);
                    vOld=mainPFld.Value(i,false);
                    DBHelper.SetColObject(ref subWC_old,rela.Fks[j],v,mainPFld.DataType);
                    if(isSetNull)
                    {
                        DBHelper.SetCol(ref subWC,rela.Fks[j],"",mainPFld.DataType,true);
                    }
                    else
                    {
                        DBHelper.SetColObject(ref subWC,rela.Fks[j],vOld,mainPFld.DataType);
                    }
                }
                if(isSetNull)
                    m_oDba.UpdateTable(rela.SubTableName,subWC,subWC_old);
                else
                    m_oDba.DeleteTable(rela.SubTableName,subWC_old);
            }
        }

        /// <summary>
        /// Keeps rows of tables outside the set in step with main key changes; defined sub-tables
        /// are skipped because UpdateSubTable rewrites them. Rows whose fk equals Value(i, true)
        /// get the current key, the main field's default (setdefault) or null (setnull). Example:
        /// key changed from 5 to 8 under cascade sets fk 5 to 8.
        /// </summary>
        private void _UpdRela(_Rela rela)
        {
            if(this.m_hSubTables.ContainsKey(rela.SubTableName)) return;
            if(rela.UpdAction==Enum_DelAction.none || rela.UpdAction==Enum_DelAction.restrict) return;
            cESParams subWC=new cESParams();
            cESParams subWC_old=new cESParams();
            object v=null;
            object vOld=null;
            BOFld mainPFld=new BOFld();
            bool isSetNull=rela.UpdAction==Enum_DelAction.setnull;
            for(int i=0;i<this.MainTable.RecordNum;i++)
            {
                subWC.Clear();
                subWC_old.Clear();
                for(int j=0;j<rela.Pks.Count;j++)
                {
                    mainPFld=this.MainTable.Flds[rela.Pks[j]];
                    v=mainPFld.Value(i,true);
                    vOld=mainPFld.Value(i,false);

                    if(rela.UpdAction==Enum_DelAction.setdefault)
                        vOld=mainPFld.DftValue(false);

                    DBHelper.SetColObject(ref subWC_old,rela.Fks[j],v,mainPFld.DataType);
                    if(isSetNull)
                    {
                        DBHelper.SetCol(ref subWC,rela.Fks[j],"",mainPFld.DataType,true);
                    }
                    else
                    {
                        DBHelper.SetColObject(ref subWC,rela.Fks[j],vOld,mainPFld.DataType);
                    }
                }
                
                m_oDba.UpdateTable(rela.SubTableName,subWC,subWC_old);
            }
        }
        
    
        /// <summary>
        /// One2One sub-tables are updated in place. One2Many sub-tables have every row linked to
        /// the main rows deleted, and the loaded records are inserted again. Other relation types
        /// write nothing but still reach SetBOTable and the commit.
        /// </summary>
        protected bool UpdateSubTable(string tname,bool commit=true,string whereMain="",cESParams whereParam=null,string flds="",string db="")
        {//whereMain：where part with tableName.fldName
            bool beginTrans=false;
            string stSql="";
            try
            {
                bool bok=true;
                BOTable winbot=m_hSubTables[tname]; 
                if(commit) this.BeginTrans(ref beginTrans);
                switch(m_hSubTableProp[tname].RelaType)
                {
                    case Enum_RelaType.One2One:
                        bok=winbot.Update2DB(-1,"",flds);
                        if(!bok)
                        {
                            m_err=winbot.ErrInfo;
                            return false;
                        }
                        break;
                    case Enum_RelaType.One2Many:
                        // A One2Many rewrite needs main records, since the linked rows are found
                        // through the main keys.
                        if(this.m_oMainTable.RecordNum==0)
                        {
                            this.SetErr(cstErrStart+1,CESEnum_ErrType.ProgramErr);//=>更新子表前，主表必须已有记录
                            return false;
                        }
                        cESParams winWH=whereParam;
                        string winW=whereMain;
                        // With no whereMain the main key clause and its parameters are built here;
                        // a caller passing whereMain must also pass matching whereParam.
                        if(whereMain=="")
                        {
                            winWH=new cESParams();
                            winW=this.m_oMainTable.GetWherePartByPk(ref winWH,EnumFldPrefix.tableName,false,-1,false,true);
                        }

                        string stWhere="",sql="";
                        stWhere=this._sqlWherePkEqFk(tname,winW);
                        string stFrom=this._FromPartOfMainAndSub(winbot,false,true);
                        // SQL Server deletes through the join. Other databases are rewritten below
                        // into an EXISTS form.
                        stSql="delete "+tname+ " from "+stFrom;
                        DBHelper.InsertData2_d_(m_oDba,this.st,db,tname,stFrom,stWhere,winWH);
                        if(stWhere!="") stSql+=" where "+stWhere;
                        if(m_oDba.DBMSType!=DBMSTypes.mssql)
                        {
                            sql=winbot._FromPart();
                            Pubfunc.f_removeItemFromList(sql,ref stFrom,",");//不把表本身带上去，则会得到没用的笛卡尔积
                            stSql=string.Format("delete from {0} where exists (select * from {1} where {2})",
                                sql,stFrom,stWhere!=""?stWhere:"1=1");
                        }

                        this.m_oDba.ExecSql(ref stSql,winWH);

                        // Reinserts every loaded sub record, so rows removed in memory stay
                        // deleted in the database.
                        bok=winbot.Add2DB(-1,flds);
                        if(!bok)
                        {
                            m_err=winbot.ErrInfo;
                            return false;
                        }
                        break;
                }

                this.SetBOTable(winbot);
                if(commit) bok=this.CommitTrans(ref beginTrans);
                return bok;
                
            }
            finally
           {
                this.EndTrans(beginTrans);
            }
            
        }
        #endregion

        #region 获取场子表的数据
        /// <summary>
        /// Reads a sub-table for the loaded main rows, passing mainRecIndex and byPk on to
        /// _GetSubTable.
        /// </summary>
        protected bool GetSubTableByPk(string tname,int mainRecIndex=0,bool append=false,bool hasDistinct=false)
        {
             return _GetSubTable(tname,true,mainRecIndex,append,hasDistinct);
        }
        /// <summary>
        /// Reads a sub-table through the main table's filter conditions.
        /// </summary>
        protected bool GetSubTableByFilter(string tname,bool append=false,bool hasDistinct=false)
        {
            return this._GetSubTable(tname,false,0,append,hasDistinct);
        }

        /// <summary>
        /// Removes all sub-table definitions and their properties. Relations registered with AddFk
        /// stay in place.
        /// </summary>
        protected void ClearSubTables()
        {
            this.m_hSubTables.Clear();
            this.m_hSubTableProp.Clear();
        }

        /// <summary>
        /// 根据主表的过滤条件，获取指定的子表
        /// </summary>
        private bool _GetSubTable(string tname,bool byPk,int mainRecIndex=0,bool append=false,bool hasDistinct=false)
        {
            IESRecordset rs=null;
            try
            {
                BOTable subT=this.m_hSubTables[tname]; 
            
                cESParams winWC=new cESParams();
                string winW="";
                string where=""; 
                bool fromM=false;
                this._GetMainPrepare(ref where,ref winW,ref winWC,ref fromM);
                winW =this._sqlWherePkEqFk(tname,winW,true);//获取子表数据时增加子表与主表的过滤条件
                
                string stFlds=subT.FldNames(EnumFldPrefix.viewName,false,false,false,false,"",false,false,false);

                string fromPart= this._FromPartOfMainAndSub(subT,true,true);
                // Merges the main filter's FROM tables with the sub-table's chain so every
                // condition's table is present.
                Pubfunc.f_mergeSet(where,ref fromPart,',');
                string stDft="";
                if(m_hSubTableProp.ContainsKey(tname))
                {
                    if(!string.IsNullOrEmpty(m_hSubTableProp[tname].DftOrderFlds))
                    {
                        // Default order fields come from AddSubTable and are qualified with the
                        // view name.
                        stDft=subT.FldNames(EnumFldPrefix.viewName,false,false,false,false,m_hSubTableProp[tname].DftOrderFlds,false,false,false,false);
                    }
                }
                string stSql=SqlHelper.MakeSql(stFlds,fromPart,winW,stDft,false,hasDistinct);
               
                rs=this.m_oDba.ExecQuery(stSql,winWC);
                
                if(!this.m_oDba.inQryBatch)
                {
                    if(!subT.GetListFromRs(rs,append))
                    {
                        this.SetErr(subT.ErrInfo);
                        return false;
                    }

                    rs.Close();
                }
                
               return true;
            }
            catch(Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                rs?.Dispose();
            }
            
        }

        /// <summary>
        /// Marks record 0 of the main table and every record of each sub-table as saved.
        /// </summary>
        private void _MarkSaved()
        {
            this.m_oMainTable._MarkSaved(0);
            foreach(BOTable bot in this.m_hSubTables.Values)
            {
                for(int i=0;i<bot.RecordNum;i++)
                {
                    bot._MarkSaved(i);
                }
            }
        }


        #endregion
        /// <summary>
        /// Maps the view flag to the prefix used when naming tables in the join conditions.
        /// </summary>
        private string _sqlWherePkEqFk(string subTableName,string whereMain="",bool fromView=false)
        {
            return this._sqlWherePkEqFk(subTableName,fromView?EnumFldPrefix.viewName:EnumFldPrefix.tableName,whereMain);
        }
        private void _sqlWherePkEqFK(_Rela rela, ref string where,bool fromView=false)
        {
            this._sqlWherePkEqFK(rela,ref where,fromView?EnumFldPrefix.viewName:EnumFldPrefix.tableName);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="subTableName"></param>
        /// <param name="prefix"></param>
        /// <param name="whereMain"></param>
        /// <param name="notExtend">notExtend：是否继续往上取father </param>
        /// <returns></returns>
        protected string _sqlWherePkEqFk(string subTableName,EnumFldPrefix prefix,string whereMain="",bool notExtend=false)
        {
            //获得主表和当前子表的外键关系后，继续往上获得father subtable和当前子表的外键关系。。逐层上去便得到了主表和当前子表的连接链
            string stR=whereMain;
            _Rela relaT=null;
            bool hasFather=false;
            string loop=subTableName;
            while(!string.IsNullOrEmpty(loop) && loop!=this.m_oMainTable.TableName)
            {
                hasFather=this._GetFkOfSubTable(loop,ref relaT);
                if(!hasFather)
                {
                    break;
                }
                Pubfunc.f_appItemToList(this._RelaSpec(relaT,prefix),ref stR," and ",false);
                if(notExtend)
                {
                    break;
                }
                loop=relaT.FatherTableName;
            }
            return stR;
        }
        /// <summary>
        /// Same climb as above but starting from a given relation, appending into the caller's
        /// where text.
        /// </summary>
        private void _sqlWherePkEqFK(_Rela rela, ref string where,EnumFldPrefix prefix,bool notExtend=false)
        {
            _Rela winRela=rela;
            bool hasFather=true;
            string loop="";
            while(hasFather)
            {
                Pubfunc.f_appItemToList(this._RelaSpec(winRela,prefix),ref where," and ",false);
                loop=winRela.FatherTableName;
                if(notExtend)
                {
                    return;
                }
                if(!string.IsNullOrEmpty(loop)) 
                hasFather=this._GetFkOfSubTable(loop,ref winRela);
                else hasFather=false;
            }
        }
    
        /// <summary>
        /// Prefers m_hFk, then scans the relation list. When nothing is found, rela is left
        /// unchanged and false is returned.
        /// </summary>
        private bool _GetFkOfSubTable(string subTableName,ref _Rela rela)
        {//返回是否有父表
            bool hasFather=false;
            if(this.m_hFk.ContainsKey(subTableName))
            {
                rela=this.m_hFk[subTableName];
                hasFather=true;
            }
            else
            {
                foreach(_Rela r in this.m_lRelations)
                {
                    if(r.SubTableName==subTableName)
                    {
                        rela=r;
                        hasFather=true;
                        break;
                    }
                }
            }
            return hasFather;

        }

        /// <summary>
        /// An empty name or the main table's name resolves to the main table. A name not in the set
        /// is returned as given.
        /// </summary>
        private string _GetTableName(string tname,bool viewName=false)
        {
            string stR="";
            if(string.IsNullOrEmpty(tname) || tname ==this.m_oMainTable.TableName)
            {
                stR=viewName? this.m_oMainTable.ViewName :this.m_oMainTable.TableName;
            }
            else
            {
                stR=tname;
                if(this.m_hSubTables.ContainsKey(tname))
                {
                    BOTable bot=this.SubTable(tname);
                    stR= viewName? bot.ViewName:bot.TableName;
                }
            }
            return stR;
        }
        
        private string _RelaSpec(_Rela rela,bool fromView)
        {
            return _RelaSpec(rela,fromView?EnumFldPrefix.viewName:EnumFldPrefix.tableName);
        }
        /// <summary>
        /// An empty FatherTableName resolves to the main table. Example: Pks [id, ver] and Fks
        /// [oid, over] between M and S give "M.id=S.oid and M.ver=S.over".
        /// </summary>
        private string _RelaSpec(_Rela rela,EnumFldPrefix tablePrefix=EnumFldPrefix.tableName)
        {
            string masterTabName="";
            string slaveTabName="";
            masterTabName =this._GetTableName(rela.FatherTableName,tablePrefix);
            slaveTabName=this._GetTableName(rela.SubTableName,tablePrefix);

            string stSql="";
            for(int i=0;i<rela.Pks.Count;i++)
            {
                if(stSql !="")  stSql+=" and "; 
                stSql=stSql+masterTabName+"."+rela.Pks[i]+"="+slaveTabName+"."+rela.Fks[i];
            }
            return stSql;
        }

        /// <summary>
        /// A prefix other than the three handled here, or a table outside the set, leaves the name
        /// as passed.
        /// </summary>
        private string _GetTableName(string tname,EnumFldPrefix prefix=EnumFldPrefix.tableName)
        {
            string stR=tname;
            BOTable bot=null;
            if(string.IsNullOrEmpty(tname) || tname ==this.m_oMainTable.TableName)
            {
                bot=this.m_oMainTable;
            }
            else
            {
                if(this.m_hSubTables.ContainsKey(tname))
                {
                    bot=this.SubTable(tname);
                }
            }
            if(bot==null) return stR;
            switch(prefix)
            {
                case EnumFldPrefix.tableName:
                     stR=bot.TableName;
                    break;
                case EnumFldPrefix.viewName:
                    stR=bot.ViewName;
                    break;
                case EnumFldPrefix.tableAlias:
                    stR=bot.TableAlias;
                    break;
            }
            
            return stR;
        }

        #region 附属类型
        /// <summary>
        /// Used both for delete actions and for update actions (UpdAction), which _UpdRela
        /// interprets.
        /// </summary>
        protected enum Enum_DelAction
        {
            none,
            cascade,
            restrict,
            setnull,
            setdefault
        }

        /// <summary>
        /// add is used by Add only, update by Update only, and add_upd by both.
        /// </summary>
        protected enum Enum_SaveAction
        {
            none,
            add,
            update,
            add_upd
        }
        /// <summary>
        /// Decides how UpdateSubTable writes a sub-table: One2One updates rows in place, One2Many
        /// deletes and reinserts them.
        /// </summary>
        protected enum Enum_RelaType
        {
            None,
            One2One,
            One2Many
        }

        protected enum Enum_GetBy
        {
            byPk,
            byFilter
        }
        protected class _TableProp
        {
            public bool GetIt=false;
            public bool SaveIt=false;
            public Enum_RelaType RelaType=Enum_RelaType.None;
            public Enum_SaveAction SaveAction=Enum_SaveAction.none;
            public string DftOrderFlds="";
            public string AttchJoin="";
            /// <summary>
            /// The constructor sets RelaType to One2Many, overriding the None initialiser;
            /// AddSubTable sets it again from its argument.
            /// </summary>
            public _TableProp()
            {
                this.GetIt=false;
                this.SaveIt=false;
                this.RelaType=Enum_RelaType.One2Many;
            }
        }

        private class _Rela
        {
            /// <summary>
            /// A null Db gives the bare sub-table name. Otherwise the name is qualified with the
            /// database, using the separator the DBMS needs.
            /// </summary>
            public string TableSpec(DBMSTypes dbms) 
            {
                return Db == null ? SubTableName : Db + SqlHelper.DBNameSepTName(dbms) + SubTableName;
            }

            public string SubTableName="";
            /// <summary>
            /// New relations default to cascade for both actions; the AddFk helpers overwrite these
            /// values.
            /// </summary>
            public Enum_DelAction DelAction = Enum_DelAction.cascade;
            public Enum_DelAction UpdAction = Enum_DelAction.cascade;
            public List<string> Pks=new List<string>();
            public List<string> Fks = new List<string>();
            public string Db = null; // 所在数据库
            public int RestrictErrCode = 0; // 不为0时，受限删除时使用此错误码
            public string FatherTableName = ""; // 父表名
           
        }
        /// <summary>
        /// The values match cstErrStart and cstErrStart+1 used above.
        /// </summary>
        private enum ErrCode : int 
        { 
            restrict_delete = 10120, // 受限删除，需要先删除子表记录
            pk_in_maintable_must_set = 10121,  // 更新子表前，主表必须已有记录
            undefined = 10122
        }
        #endregion
    }
}
