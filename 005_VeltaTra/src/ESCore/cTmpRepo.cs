/*
 * Manages template records: setting lock, lock-delete and hide states on case rows, loading
 * templates, working out global access scope, saving access lists, check-in and check-out with
 * template file extraction, and deleting a template with its dependent records. To set a state,
 * the affected ES_RepCase rows are first reset to 0, a stored condition expression is turned into
 * SQL and run on the server, and some rows may then be marked for evaluation when next opened.
 * Writes that span several tables go through BeginTrans/CommitTrans/EndTrans, and helper
 * repositories join that transaction so they commit or fail together. Most methods clear the
 * shared table's values and filters before setting their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;

using ICSharpCode.SharpZipLib.Zip;
using System.IO;


using CLDBCommon;

    public partial class cTmpRepo : cBORepo
    {

        /// <summary>
        /// 锁定和隐藏 模板/记录集
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="spec">锁定和隐藏条件表达式，以及表修改删除后形成的可选表达式</param>
        /// <param name="timeRelated">是否与时间相关，如果是，则打开后需要清除一次缓冲</param>
        /// <param name="flag">0:锁定  1:锁定删除 2:隐藏</param>
        /// <param name="scenario">0 针对架构师配置的   1使用者自助锁定的</param>
        /// <exception cref="Exception"></exception>
        internal void SetLock_Rt(string rtId, string spec, bool timeRelated, int flag = 0, int scenario = 0, string rcId = "", string lstWiId = "") //保护模板，以便被 form 中引用！
        {
            //scenario == 6 or 7，只需设置 LockInServer ,既可锁又可开锁 ---------- 统计和查询长期不用应用，应尽量设为架构师锁定，而非使用者自助锁定

            string sColLock = "";
            // The flag picks the pair of columns that the rest of the method works on: a state
            // column and its matching server column. For example, flag 1 gives LockDeleteState and
            // LockDeleteInServer. A flag outside 0 to 2 leaves both names empty.
            string sColLockInServer = "";
            switch (flag)
            {
                case 0:
                    sColLock = "LockState";
                    sColLockInServer = "LockInServer";
                    break;
                case 1:
                    sColLock = "LockDeleteState";
                    sColLockInServer = "LockDeleteInServer";
                    break;
                case 2:
                    sColLock = "HidState";
                    sColLockInServer = "HidInServer";
                    break;
            }

            //清除锁定设置
            string sColName = "";
            // Reset step. It selects the template's ES_RepCase rows, narrows them according to the
            // scenario, sets the state and server columns to 0, and writes only the columns named
            // in sColName.
            BOTable oTable = SubTable("ES_RepCase");
            oTable.ClearValuesAndFilter();
            oTable.SetFilter("RtId", rtId);
            switch (scenario)
            {
                // Scenario 0 resets both columns. When locking, rows whose state is 2 are kept out
                // of the reset.
                case 0:
                    if (flag == 0)
                    {
                        oTable.SetFilter(sColLock, 2, "<>");  //若从管理器自助解锁，则不需加本约束，否则会被套件锁词覆盖！
                    }

                    sColName = String.Format("{0},{1}", sColLock, sColLockInServer);
                    break;
                // Scenario 5 narrows the reset to one case (RcId), or to the WiId value when
                // lstWiId is given. When locking, it only touches rows whose state is 1, and it
                // writes only the state column.
                case 5:
                    if (String.IsNullOrEmpty(lstWiId))
                    { oTable.SetFilter("RcId", rcId); }
                    else
                    { oTable.SetFilter("WiId", lstWiId); }

                    if (flag == 0)
                    {
                        oTable.SetFilter(sColLock, 1);  //若从管理器自助解锁，则锁定状态应该全为 1
                    }
                    sColName = sColLock;
                    break;
                // Scenarios 6 and 7 reset the state column only on rows whose server column holds
                // 2. Rows with other server values keep their state.
                case 6:
                case 7:
                    oTable.SetFilter(sColLockInServer, 2);//原来是等于1！ ,20220315改为2。原因： 情景6（能运行的）-2（只书面提示，不能运行的）; 情景7的值-3（能运行）-4（只书面提示，不能运行的）
                    sColName = sColLock; //20210115 改为这个->  只由 架构师直接锁死的可以由架构师直接释放（没有依赖参数）
                    break;
                // Scenario 8 narrows like scenario 5 and leaves out rows whose state is 3. It then
                // adds "4" as an extra value to the filter on the state column.
                case 8:
                    if (String.IsNullOrEmpty(lstWiId))
                    { oTable.SetFilter("RcId", rcId); }
                    else
                    { oTable.SetFilter("WiId", lstWiId); }

                    oTable.SetFilter(sColLock, 3, "<>");//原来是不等于2，现在应该是不等于3
                    oTable.AddValue2Filter(sColLock, "4");
                    sColName = sColLock;
                    break;
            }

            // Both columns get the value 0 here, but only the columns listed in sColName are
            // passed to the update. In scenarios 5 to 8 the server column is therefore staged and
            // not written at this point.
            oTable.SetFldValue(sColLock, 0, 0);
            oTable.SetFldValue(sColLockInServer, 0, 0);

            // Scenarios with no case above, such as 4, leave sColName empty, so no reset is
            // written for them.
            if (!String.IsNullOrEmpty(sColName))
            {
                if (!oTable.UpdateByFilter(sColName))
                {
                    throw new Exception(oTable.ErrInfo.ErrDescription);
                }
            }

            // With no expression, only the reset is applied. Returning here also skips the
            // time-related marking at the end of the method.
            if (String.IsNullOrEmpty(spec))
            {
                return;
            }


            /*

            //计算锁定状态  从 表达式 中查询
            * 假设 表达式 中默认需要有锁定模板的约束，如：
            * 
            select count(*) rcNum                    --拉取数不为 0 则被锁定
            from t_sysVar_Case
            where t_sysVar_Case.RtId=@RtId 
              and ( t_sysVar_Case.[TotalCellsNum]+0=0);
            *
            */

            cRuleAgent oRuleAgent = new cRuleAgent();
            string sql;


            //此时，直接将锁定条件发送服务器解析即可
            oRuleAgent.JoinTrans(m_oDba);

            // Each filter starts with "." because it replaces the text ".RcId=@rcId" in the
            // generated SQL, and whatever table qualifier comes before that text stays in place.
            // For example, the default case with rtId A'1 turns "x.RcId=@rcId" into
            // "x.RtId='A''1'".
            string sFilter = "";
            switch (scenario)
            {
                // Scenario 4 targets the template's rows whose state is still 0 and whose server
                // column is 1, which are the rows marked by the time-related step below.
                case 4:
                    sFilter += String.Format(".RtId='{0}' and t_sysVar_Case.{1}=0 and t_sysVar_Case.{2}=1", _SqlLiteral(rtId), sColLock, sColLockInServer);
                    break;
                // Scenario 5 targets one case or the WiId value, and skips rows whose state is
                // already 2 or 4.
                case 5:
                    if (String.IsNullOrEmpty(lstWiId))
                    { sFilter = String.Format(".RcId='{0}'", _SqlLiteral(rcId)); }
                    else
                    { sFilter = String.Format(".WiId='{0}'", _SqlLiteral(lstWiId)); }

                    //已经锁定过的模板系统不需重复解锁
                    sFilter += String.Format(" and t_sysVar_Case.{0}<>2 and t_sysVar_Case.{0}<>4", sColLock);
                    break;

                // Scenarios 6 and 7 target only the template's rows whose server column is 2.
                case 6:
                case 7:
                    sFilter = String.Format(".RtId='{0}' and t_sysVar_Case.{1}=2", _SqlLiteral(rtId), sColLockInServer);//2021, 在依赖时间的情况下，不依赖时间的（1）状况不应包含！
                    break;
                // Scenario 8 targets one case or the WiId value, and skips rows whose state is 3
                // or 4.
                case 8:
                    if (String.IsNullOrEmpty(lstWiId))
                    { sFilter = String.Format(".RcId='{0}'", _SqlLiteral(rcId)); }
                    else
                    { sFilter = String.Format(".WiId='{0}'", _SqlLiteral(lstWiId)); }
                    sFilter += String.Format(" and t_sysVar_Case.{0}<>3 and t_sysVar_Case.{0}<>4", sColLock);
                    break;
                // Scenario 0 and any other value not listed act on every case row of the template.
                default:
                    sFilter = String.Format(".RtId='{0}'", _SqlLiteral(rtId));
                    break;
            }

            // String.Replace is literal and case-sensitive. The scenario filter only takes effect
            // if the generated SQL contains ".RcId=@rcId" exactly as written.
            sql = oRuleAgent.getFinalSql_(spec, "");
            sql = sql.Replace(".RcId=@rcId", sFilter);

            cESParams esParams = new cESParams();
            // The parameter set is empty because every value has already been placed in the SQL
            // text through _SqlLiteral.
            m_oDba.ExecSql(ref sql, esParams, "", false, 1);


            //scenario == 6 or 7，其后的设置是用户自助锁（6）或解锁（7） -----

            if (scenario == 6)
            {
                // After the server SQL runs, scenario 6 writes the server column again using the
                // filter still held in oTable (RtId, and server column = 2), since nothing in
                // between clears it. The value written is 1 when timeRelated is set, and otherwise
                // the 0 staged during the reset.
                if (timeRelated)
                {
                    oTable.SetFldValue(sColLockInServer, 1, 0);  //保存到服务器，若依赖时间，则需要待下次被打开时，再实际计算锁定状态
                }

                if (!oTable.UpdateByFilter(sColLockInServer))
                {
                    throw new Exception(oTable.ErrInfo.ErrDescription);
                }
            }
            else if (scenario == 7)
            {
                // Scenario 7 follows the same steps as scenario 6: the same filter, and 1 or 0
                // depending on timeRelated.
                if (timeRelated)
                {
                    oTable.SetFldValue(sColLockInServer, 1, 0);  //保存到服务器，若依赖时间，则需要待下次被打开时，再实际计算锁定状态
                }

                if (!oTable.UpdateByFilter(sColLockInServer))
                {
                    throw new Exception(oTable.ErrInfo.ErrDescription);
                }
            }

            //设置为依赖时间的----20210113放在最后
            if (timeRelated && scenario != 4 && scenario != 6 && scenario != 7 && scenario != 8)
            {
                // This marking runs for scenario 0, scenario 5 and any other scenario except 4, 6,
                // 7 and 8, and only after the server SQL. Only rows whose state and server column
                // are both still 0 are re-selected, so rows that already have another value are
                // left alone. For example, scenario 0 with flag 2 sets HidInServer to 1 on the
                // template's rows where HidState and HidInServer are both 0.
                oTable.ClearValuesAndFilter();
                if (scenario == 5)
                {
                    if (String.IsNullOrEmpty(lstWiId))
                    { oTable.SetFilter("RcId", rcId); }
                    else
                    { oTable.SetFilter("WiId", lstWiId); }
                }
                else
                {  //6，7不需要该句
                    oTable.SetFilter("RtId", rtId);
                }

                oTable.SetFilter(sColLock, 0);    //对于已确定的状态，不依赖时间
                oTable.SetFilter(sColLockInServer, 0);    //对于已确定的状态，不依赖时间
                oTable.SetFldValue(sColLockInServer, 1, 0);  //保存到服务器，若依赖时间，则需要待下次被打开时，再实际计算锁定状态

                if (!oTable.UpdateByFilter(sColLockInServer))
                {
                    throw new Exception(oTable.ErrInfo.ErrDescription);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, and maps null to
        /// an empty string. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string _SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 被 LoadApp 等外部函数调用， 设置 元表说明书里 的锁定
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="flag">0-锁定 1-锁定删除 2-隐藏</param>
        internal void SetLock_Rt(string rtId, int flag = 0, int scenario = 0, string rcId = "", string lstWiId = "")
        {
            // Reads the stored expression and the date-dependence flag from the local ES_Tmp
            // record, then calls the full overload. With a flag outside 0 to 2, spec stays empty
            // and the method returns before any reset, as it also does when the template row is
            // missing or no expression is set.
            ClearValuesAndFilter();
            BOTable oTable = SubTable("ES_Tmp");
            // The record is read through the local connection identified by m_sLocalDbKey, not the
            // server connection.
            oTable.ConnectLocal(m_sLocalDbKey);
            oTable.SetFilter("RtId", rtId);

            bool timeRelated = false;
            string spec = "";

            if (flag == 0)
            {
                if (!oTable.GetOne("LockExpSpec,LockDependDate"))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + oTable.ErrDescription);
                }

                if (oTable.RecordNum == 0)
                {
                    return;
                }

                spec = oTable.GetFldText("LockExpSpec");
                // Any nonzero LockDependDate value counts as time related. The same rule applies
                // to the other two flags.
                timeRelated = oTable.GetFldValue<int>("LockDependDate") != 0;
            }
            else if (flag == 1)
            {
                if (!oTable.GetOne("LockDeleteExpSpec,LockDeleteDependDate"))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + oTable.ErrDescription);
                }

                if (oTable.RecordNum == 0)
                {
                    return;
                }

                spec = oTable.GetFldText("LockDeleteExpSpec");
                timeRelated = oTable.GetFldValue<int>("LockDeleteDependDate") != 0;
            }
            else if (flag == 2)
            {
                if (!oTable.GetOne("HidExpSpec,HidDependDate"))
                {
                    ThrowError("Error in cTmp.SetLock_Rt: " + oTable.ErrDescription);
                }

                if (oTable.RecordNum == 0)
                {
                    return;
                }

                spec = oTable.GetFldText("HidExpSpec");
                timeRelated = oTable.GetFldValue<int>("HidDependDate") != 0;
            }


            if (String.IsNullOrEmpty(spec))
            {
                return; //未设定锁定表达式的情况
            }

            SetLock_Rt(rtId, spec, timeRelated, flag, scenario, rcId, lstWiId);
        } // func SetLock_Rt

        #region Get

        public cTmp GetOneByName(string rtName, bool withSheetInfo = false, bool withWaterMark = false)
        {
            ClearValuesAndFilter();

            // Templates are found by object type and object name, so a caller holding only an id
            // goes through GetOne first to resolve the name.
            MainTable.SetFilter("ObjType", (int)CESEnum_objType.objRt);
            MainTable.SetFilter("ObjName", rtName);
            string sSubTables = "";
            // Without sheet info the sub-table list stays empty, and only the main record and the
            // default sub tables are read.
            if (withSheetInfo)
            {
                sSubTables = SubTablesToGet_() + ",ES_TmpSheet";
            }
            if (!GetOne(false, sSubTables))
            {
                return null;
            }

            // Callers get null both when the read fails and when no template has that name. The
            // repository's error state is the only way to tell the two apart.
            if (MainTable.RecordNum == 0)
            {
                return null;
            }

            //生成一个 cTmp 对象 ----
            cTmp x = _GetBO(0, true, withSheetInfo);

            //水印
            if (withWaterMark)
            {
                // The watermark is only touched when withWaterMark is true. A template whose use
                // type is none then ends up with ESWaterMarking set to null.
                var waterMarkUseType = x.Prop.WaterMarkingUseType;
                if (waterMarkUseType != CESEnum_WaterMarkingUseType.none)
                {
                    BOTable oSubTable = SubTable("ES_TmpWaterMarking");
                    oSubTable.ClearValuesAndFilter();
                    // The system watermark is stored under an empty RtId. Template-specific
                    // watermarks are keyed by the template id and restricted to the tmp use.
                    if (x.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.system)
                    {
                        oSubTable.SetFilter("RtId", "");
                    }
                    else
                    {
                        oSubTable.SetFilter("RtId", x.RtId);
                        oSubTable.SetFilter("UseFor", (int)CESEnum_WaterMarkUseFor.tmp);//统计表汇总使用水印只能用系统默认
                    }


                    // If the watermark read fails, null is returned even though the template
                    // itself loaded, and the sub table's error is copied into this repository.
                    if (!oSubTable.GetOne())
                    {
                        SetErr(oSubTable.ErrInfo);
                        return null;
                    }
                    _GetBO_WaterMarking(ref x.Prop.ESWaterMarking, 0);

                    // Only custom watermarks go through _ContentSpec2Desc with the template id.
                    // System watermarks are used exactly as they were read.
                    if (x.Prop.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                    {
                        _ContentSpec2Desc(x.RtId, ref x.Prop.ESWaterMarking);
                    }
                }
                else
                {
                    x.Prop.ESWaterMarking = null;
                }
            }

            return x;
        }

        public cTmp GetOne(string rtIdOrName, CESEnum_KeyName byWhat = CESEnum_KeyName.esById, bool withSheetInfo = false, bool withWaterMark = false)
        {
            ClearErr();
            ClearValuesAndFilter();

            var sRtName = rtIdOrName;
            // An id lookup costs one extra read of RtName before the name lookup. Any other byWhat
            // value treats the argument as the name itself.
            if (byWhat == CESEnum_KeyName.esById)
            {
                BOTable oTable = SubTable("ES_Tmp");
                oTable.SetFilter("RtId", rtIdOrName);
                if (!oTable.GetOne("RtName"))
                {
                    SetErr(oTable.ErrInfo);
                    return null;
                }
                sRtName = oTable.GetFldText("RtName");
            }

            return GetOneByName(sRtName, withSheetInfo, withWaterMark);
        }

        /// <summary>
        /// 只适合客户端使用（客户端本地的 DB 中获取不到其它 App 的数据）
        /// 获取单个模板，不含表格级以下的信息（应使用专门的 Repo 来操作那些x细节信息）
        /// 
        /// 本地调用模式下未使用连接池或者执行并发（现目前只保存了一个本地连接）---20200902
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="localDbKey"></param>
        /// <returns></returns>
        public cTmp GetOne_Local(string rtId, string localDbKey)
        {
            ClearValuesAndFilter();

            //取元表主记录 ----
            BOTable oTable = SubTable("ES_Tmp");
            // Both the record and its properties come from the client's local database through
            // localDbKey, not through the repository's own key.
            oTable.ConnectLocal(localDbKey);
            oTable.SetFilter("RtId", rtId);
            if (!oTable.GetOne())
            {
                ThrowError("Error in cTmp.GetOne_Local: " + oTable.ErrDescription);
            }

            // A failed read throws, while a missing template returns null.
            if (oTable.RecordNum == 0)
            {
                return null;
            }

            //生成一个 cTmp 对象 ----
            cTmp x = new cTmp();

            // RtId and RtId_0 both start as the requested id. RtId must be set before
            // GetProp_Local, which filters on x.RtId.
            x.ObjId = oTable.GetFldValue<int>("ObjId");
            x.RtId = rtId;
            x.RtId_0 = rtId;

            //解析 -----
            _GetBO_General(ref x);



            //取属性 ----
            GetProp_Local(localDbKey, ref x);


            return x;
        } // func GetOne_Local

        /// <summary>
        /// 被 GetOne_Local 调用
        /// </summary>
        /// <param name="localDbKey"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool GetProp_Local(string localDbKey, ref cTmp x)
        {
            //读取主表的记录----
            BOTable oTable = SubTable("ES_TmpProp");
            // This reads through the same local key that the caller used for the main record.
            oTable.ConnectLocal(localDbKey);
            oTable.SetFilter("RtId", x.RtId);

            if (!oTable.GetOne())
            {
                ThrowError("Error in cTmp.GetProp_Local: " + oTable.ErrDescription);
            }

            // A missing property row is reported through SetErr with false returned, whereas a
            // failed read throws. GetOne_Local does not check this return value, so it still
            // returns x in that case.
            if (oTable.RecordNum == 0)
            {
                SetErr(String.Format("The properties of template '{0}' does not exist.", x.RtId), CESEnum_ErrType.Customed, "");
                return false;
            }


            _GetBO_Prop(ref x);

            return true;
        }
        public void GetGlobalSafe(ref int iRootDeptId, ref bool bRoleScope)
        {
            IESRecordset rs = null;
            try
            {
                // The defaults mean no department root and no role scope. Every early return
                // before the role-scope assignment leaves both outputs at these defaults.
                iRootDeptId = -1;
                bRoleScope = false;

                //2023.12.11 改 - 由专门的授权设定来授权，20210413授权合并为一个菜单格式
                int iAssRWDeptSet = 0;
                int iAssRWRoleSet = 0;
                string sql = "";
                cESParams prms = new cESParams();

                ESUserRepo rpo_u = new ESUserRepo();
                rpo_u.Connect(st);
                ESUser ou = rpo_u.GetOne(m_oConnState.loginInfo.userId);

                // The current database name is saved before the rule repository connects to
                // ESSystem, and this repository reconnects to it afterwards. The later queries
                // through m_oDba therefore run against the original database.
                string oriCurDb = st.db;
                // Users with a positive LinkId take the access rule from the ESSystem rule
                // repository. Everyone else reads the first row of ES_GlobalSafe from the current
                // database.
                if (ou.LinkId > 0)
                {
                    ESGlobalSafeRepo rpo = new ESGlobalSafeRepo();
                    rpo.Connect(st, "ESSystem");
                    var aclRule = rpo.GetAclRule();
                    iAssRWDeptSet = (int)aclRule.RWDeptSet;
                    iAssRWRoleSet = (int)aclRule.RWRoleSet;
                    bool excludeAdmin = aclRule.ExcludeAdmin ? true : false;
                    Connect(st, oriCurDb);
                    if (excludeAdmin && m_oConnState.loginInfo.isAdmin)
                    {
                        return;
                    }
                }
                else
                {
                    sql = "select AssRWDeptSet,AssRWRoleSet,AssExcludeAdmin from ES_GlobalSafe";

                    rs = m_oDba.ExecQuery(sql, prms);

                    // With no ES_GlobalSafe row there is no rule, and the defaults are returned.
                    if (rs.eof)
                    {
                        return;
                    }
                    else
                    {
                        iAssRWDeptSet = rs.get_fieldsInt("AssRWDeptSet");
                        iAssRWRoleSet = rs.get_fieldsInt("AssRWRoleSet");
                        // A nonzero AssExcludeAdmin means administrators get no restriction, so
                        // they keep the defaults.
                        if (rs.get_fieldsInt("AssExcludeAdmin") != 0 && m_oConnState.loginInfo.isAdmin)
                        {
                            return;
                        }
                    }
                }

                // Role scope is set only when the role setting equals 1. Role scope is decided
                // before the department lookup, so it keeps its value even if that lookup returns
                // early.
                bRoleScope = iAssRWRoleSet == 1;


                // The department setting selects the root: 0 means none, 1 means the user's own
                // department, and 2 means the organisation that department belongs to. For
                // example, setting 2, with the user in department 15 and that department in
                // organisation 3, gives iRootDeptId 3.
                if (iAssRWDeptSet > 0)
                {
                    sql = "select deptId from ES_v_UserRole where userId=? and builtinId=8";

                    prms.Clear();
                    DBHelper.SetCol(ref prms, "userId", m_oConnState.loginInfo.userId, ESDataTypes.ESInteger);

                    rs = m_oDba.ExecQuery(sql, prms);

                    if (rs.eof)
                    {
                        return;
                    }

                    // Only the first returned row is used, so a user with several matching rows
                    // gets the department of whichever row comes first.
                    var iOriDeptId = rs.get_fieldsInt("deptId");

                    if (iAssRWDeptSet == 1)
                    {
                        iRootDeptId = iOriDeptId;
                    }
                    else if (iAssRWDeptSet == 2)
                    {
                        sql = "select orgId from ES_v_DeptOrg where deptId=?";

                        prms.Clear();
                        DBHelper.SetCol(ref prms, "deptId", iOriDeptId, ESDataTypes.ESInteger);

                        rs = m_oDba.ExecQuery(sql, prms);
                        if (rs.eof)
                        {
                            return;
                        }

                        iRootDeptId = rs.get_fieldsInt("orgId");
                    }
                }
            }
            catch (Exception e)
            {
                // The error is recorded and the exception is rethrown, so callers see both the
                // error state and the exception.
                SetErr("Error in cTmpRepo.GetGlobalSafe: " + e.Message, CESEnum_ErrType.Customed, "");
                throw;
            }
            finally
            {
                // Only the recordset currently held in rs is disposed here.
                rs?.Dispose();
            }
        }

        public bool GetAcl(ref cTmp x, string fromRtName)
        {

            // Loads the access list of the template named fromRtName into x, which may be a
            // different template. This is how one template's access list can be copied onto
            // another.
            ClearValuesAndFilter();

            MainTable.SetFilter("ObjType", (int)CESEnum_objType.objRt);
            MainTable.SetFilter("ObjName", fromRtName);

            if (!GetOne(true, "ES_Acl,ES_AclDept"))
            {
                return false;
            }

            // A missing source template counts as success and leaves x.Acl exactly as it was.
            if (MainTable.RecordNum == 0)
            {
                return true;
            }

            // The access list is cleared only once the source template is known to exist. It is
            // then refilled using the source's ObjId.
            int objId = MainTable.GetFldValue<int>("ObjId");

            //清空原值
            x.Acl.Clear();
            //读取子表 -------------------------------
            cBO o = x;
            _GetBO_Acl(ref o, objId);

            return true;
        }


        #endregion Get

        #region Set

        private void _GenerateCustomQryAuthSpec(ref cTmp x, ref Dictionary<int, ESType_RuleRelation> relas)
        {
            cBO o = x;
            // New auth ids are assigned before the loop because each entry's AuthId becomes its
            // dictionary key.
            _NewAuthId(ref o);

            string sExprGenered = "";

            string sExpr = "";

            ESType_RuleRelation rela = null;
            foreach (cBOAci oAci in x.Acl)
            {
                // Entries that are not read-by-data, or that have no expression, still get an
                // empty relation. This clears their data references when SetAcl writes them.
                if (oAci.AdvRead.ReadScope != CESEnum_TmpReadScope.byData || String.IsNullOrEmpty(oAci.AdvRead.ExpDesc))
                {
                    rela = new ESType_RuleRelation();
                    rela.RelaRtts = "";
                    rela.RelaRtfs = "";
                    rela.RelaDataTables = "";
                    rela.RelaDataFields = "";
                }
                else
                {
                    // The expression is copied into a local variable. Even if the helper rewrites
                    // it, oAci.AdvRead.ExpDesc keeps its original text, and only ExpSpec receives
                    // the generated SQL.
                    sExpr = oAci.AdvRead.ExpDesc;
                    rela = new ESType_RuleRelation();
                    sExprGenered = _GenerateCustomQryAuthSpec(x.RtId, ref sExpr, ref rela, "", "", oAci.AdvRead.ExpDts, oAci.AdvRead.ExpJoinCond);
                    oAci.AdvRead.ExpSpec = sExprGenered;
                }

                // Dictionary.Add throws on a repeated key, so relas must be empty on entry and
                // every AuthId must be unique.
                relas.Add(oAci.AuthId, rela);
            }
        }

        public bool SetAcl(ref cTmp x)
        {
            bool bTrans = false;
            try
            {
                //AdvRead 常规自定义内容描述转扩展后的内容描述
                Dictionary<int, ESType_RuleRelation> rlSprRelas = new Dictionary<int, ESType_RuleRelation>();
                ESType_RuleRelation rla = null;
                cBO o = x;
                // The specs are generated before the transaction starts. A generation error throws
                // into the catch block, which rolls back nothing because no transaction is open
                // yet, and then returns false.
                _GenerateCustomQryAuthSpec(ref x, ref rlSprRelas);

                BeginTrans(ref bTrans);

                // If UpdAcl fails, the method returns without committing. The finally block then
                // ends the still-open transaction.
                if (!UpdAcl(ref o))
                {
                    return false;
                }

                // Each auth id's table and field references are recorded as custom-query
                // references owned by this template, inside the same transaction as the access
                // list.
                foreach (int iAuthId in rlSprRelas.Keys)
                {
                    rla = rlSprRelas[iAuthId];
                    m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCustomQry, iAuthId.ToString(), rla.RelaRtts, rla.RelaRtfs, rla.RelaDataTables, rla.RelaDataFields, x.RtId);
                }


                return CommitTrans(ref bTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in cTmp.SetAcl: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref bTrans);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="expr">用于对表达式解析后，用于记录引用关系以及替换 表/字段名称 生成另外一条表达式</param>
        /// <param name="dts"></param>
        /// <param name="joinCond"></param>
        /// <param name="rela"></param>
        /// <param name="replaceDtName"></param>
        /// <param name="replaceFldNames"></param>
        /// <returns></returns>
        private string _GenerateCustomQryAuthSpec(string rtId, ref string expr, ref ESType_RuleRelation rela, string replaceDtName = "", string replaceFldNames = "", string dts = "", string joinCond = "")
        {
            cRuleSelectRcId o = new cRuleSelectRcId();
            o.RtId = rtId;
            o.FilterCond = expr;
            o.Dts = dts;
            o.JoinCond = joinCond;
            o.UseIsNull = true;
            // An empty SQL result means the rule could not be built, so its error is thrown to the
            // caller.
            string sql = o.GetSpec_(m_oConnState, replaceDtName, replaceFldNames, true);

            if (String.IsNullOrEmpty(sql))
            {
                ThrowError(o.ErrInfo);
            }

            // The expression is only rewritten when a table or field replacement was requested.
            // Otherwise the caller's text is left untouched.
            if (!String.IsNullOrEmpty(replaceDtName) || !String.IsNullOrEmpty(replaceFldNames))
            {
                expr = o.FilterCond;
            }

            // The relation passed in is replaced by the one the rule built, so the caller's
            // instance is dropped.
            rela = o.Rela;

            return sql;
        }

        public void GetDesigners(ref cTmp x, string rtName)
        {
            // Designer reading and writing both go through the base repository, using the template
            // as a cBO with object type objRt.
            cBO oO = x;
            GetDesigners_(ref oO, rtName, CESEnum_objType.objRt);
        }

        public bool SetDesigners(cTmp x)
        {
            cBO o = x;
            return base.SetDesigners(o);
        }

        public bool CheckIn(string rtId)
        {
            bool bTrans = false;
            try
            {
                // The record is keyed by RtId and its four checkout columns are cleared. The
                // current holder is not checked, so any caller can release a checkout.
                BOTable oTable = SubTable("ES_Tmp");
                oTable.ClearValues();
                oTable.SetFldValue("RtId", rtId, rtId);
                oTable.SetFldValue("IfCheckout", 0, 0);
                oTable.SetFldValue("CheckoutBy", 0, 0);
                oTable.SetFldValue("CheckoutByName", "", 0);
                oTable.SetFldValue("CheckoutBySesId", "", 0);

                BeginTrans(ref bTrans);

                if (!oTable.Update2DB(-1, "", "IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId"))
                {
                    SetErr(oTable.ErrInfo);
                    return false;
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                // Any exception is reported under error 52806, with the exception message
                // attached.
                SetErr(52806, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="fileName"></param>
        /// <param name="workDir"></param>
        /// <param name="fileFormat">.NET 2007 或之后版本 .xlsx; </param>
        /// <returns></returns>
        public bool CheckOut(string rtId, ref string rtName, bool getFile, string workDir, ref string fileName, ref int fileFormat)
        {
            bool bTrans = false;
            try
            {
                // The checkout state is read before anything else. If the template is missing,
                // error 52800 is thrown, and if it is already checked out, error 52813 is thrown
                // with the holder's name.
                BOTable oTable = SubTable("ES_Tmp");
                oTable.ClearValuesAndFilter();
                oTable.SetFilter("RtId", rtId);

                string sCols = "RtId,IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId,RtName,FileFormat";
                if (!oTable.GetOne(sCols))
                {
                    ThrowError(oTable.ErrInfo);
                }

                if (oTable.RecordNum == 0)
                {
                    ThrowError(52800);
                }

                // Any nonzero IfCheckout counts as checked out.
                int iIfCheckout = oTable.GetFldValue<int>("IfCheckout");
                if (iIfCheckout != 0)
                {
                    ThrowError(52813, oTable.GetFldText("CheckoutByName"));
                }

                // rtName and fileFormat are filled in before the file step, so a caller still
                // receives them if extraction fails afterwards.
                rtName = oTable.GetFldText("RtName");
                fileFormat = oTable.GetFldValue<int>("FileFormat"); //system.IO, 参考 http://msdn.microsoft.com/zh-cn/library/system.io.fileactivity.fileformat(v=office.12)

                // The file is extracted before the transaction. If extraction fails, the method
                // returns false and the template is not marked as checked out.
                if (getFile)
                {
                    if (!_GetTmpFile(rtId, ref fileName, workDir, _FileExt((CESEnum_fileFormat)fileFormat)))
                    {
                        return false;
                    }
                }


                // Marking the checkout and recording the recent-open entry share one transaction,
                // so either both are saved or neither is.
                BeginTrans(ref bTrans);

                oTable.SetFldValue("IfCheckout", 1, 0);
                oTable.SetFldValue("CheckoutBy", m_oConnState.loginInfo.userId, 0);
                oTable.SetFldValue("CheckoutByName", m_oConnState.loginInfo.userName, 0);
                oTable.SetFldValue("CheckoutBySesId", m_oConnState.loginInfo.sesId, 0);

                if (!oTable.Update2DB(-1, "", "IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId"))
                {
                    ThrowError(oTable.ErrInfo);
                }

                ESUserRepo rpoUser = new ESUserRepo();
                rpoUser.JoinTrans(this);
                if (!rpoUser.SaveURecent(m_oConnState.loginInfo.userId, Enum_URecType.eRecTmpOpen, rtId))
                {
                    ThrowError(rpoUser.ErrInfo);
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                // Any exception, including the 52800 and 52813 errors thrown above, is reported as
                // error 52814 with the original message.
                SetErr(52814, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Performs the same existence and checkout checks as CheckOut without writing anything.
        /// GetTmpFile therefore fails while anyone, including the caller, has the template checked
        /// out.
        /// </summary>
        private void _CheckoutStatus(string rtId, ref string rtName, ref CESEnum_fileFormat fileFormat)
        {
            BOTable oTable = SubTable("ES_Tmp");
            oTable.ClearValuesAndFilter();
            oTable.SetFilter("RtId", rtId);

            string sCols = "RtId,IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId,RtName,FileFormat";
            if (!oTable.GetOne(sCols))
            {
                ThrowError(oTable.ErrInfo);
            }

            if (oTable.RecordNum == 0)
            {
                ThrowError(52800);
            }

            int iIfCheckout = oTable.GetFldValue<int>("IfCheckout");
            if (iIfCheckout != 0)
            {
                ThrowError(52813, oTable.GetFldText("CheckoutByName"));
            }

            rtName = oTable.GetFldText("RtName");
            fileFormat = (CESEnum_fileFormat)oTable.GetFldValue<int>("FileFormat"); //system.IO, 参考 http://msdn.microsoft.com/zh-cn/library/system.io.fileactivity.fileformat(v=office.12)
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="fileName"></param>
        /// <param name="ext">如 .xlsx, .xls 等； 之后可能支持自动检测模式</param>
        /// <returns></returns>
        public bool GetTmpFile(string rtId, ref string fileName, ref string ext, CESEnum_fileFormat xlsDftFileFormat = CESEnum_fileFormat.xls, bool tmpChanged = true)
        {
            try
            {
                string sRtName = "";
                CESEnum_fileFormat fileFormat = CESEnum_fileFormat.xls;
                _CheckoutStatus(rtId, ref sRtName, ref fileFormat);

                // When the default format requested is xls, a template stored in any other format
                // is refused with error 52815 instead of being returned under the wrong extension.
                if (xlsDftFileFormat == CESEnum_fileFormat.xls && fileFormat != CESEnum_fileFormat.xls)
                {
                    SetErr(52815, sRtName);
                    return false;
                }

                // The extension is expected without a leading dot, because the path is built as
                // rtId + "." + ext.
                if (String.IsNullOrEmpty(ext))
                {
                    ext = _FileExt(fileFormat);
                }

                bool changed = tmpChanged;

                // This cached path matches the one _GetTmpFile builds when fileName is empty. For
                // example, T1 with ext xlsx becomes T1.xlsx in the work directory.
                string tmpFile = Pubfunc.FileSpec(DBHelper.GetKKWkDir(m_oConnState), rtId + "." + ext);
                if (!changed)
                {
                    changed = !File.Exists(tmpFile);
                }

                // When tmpChanged is false and the cached file exists, no database read takes
                // place. Otherwise the file is extracted again.
                if (changed)
                {
                    if (!_GetTmpFile(rtId, ref fileName, "", ext))
                    {
                        return false;
                    }
                }
                else
                {
                    fileName = tmpFile;
                }

                return true;
            }
            catch (ESCustomedException ec)
            {
                SetErr(ec);
                return false;
            }
            catch (Exception e)
            {
                SetErr("Error in cTmp.GetTmpFile: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }


        private bool _GetTmpFile(string rtId, ref string fileName, string workDir = "", string ext = "xls")
        {
            //被 CheckOut 及 GetTmpFile 内部调用 --------

            string sWorkDir = workDir;
            // Without a work directory, the user's work directory from DBHelper is used. It also
            // becomes the folder where the stored file is first written.
            if (String.IsNullOrEmpty(sWorkDir))
            {
                sWorkDir = DBHelper.GetKKWkDir(m_oConnState);
            }

            string sFileName = "";

            // An empty fileName gives rtId.ext inside the work directory. A non-empty fileName is
            // treated as a full path without an extension, and the work directory is then ignored
            // for the target.
            if (String.IsNullOrEmpty(fileName))
            {
                sFileName = Pubfunc.FileSpec(sWorkDir, rtId + "." + ext);
            }
            else
            {
                sFileName = fileName + "." + ext;
            }

            string sPurePath = "";
            Pubfunc.GetPureFileName(sFileName, ref sPurePath);
            // The target's folder is created first, so the move below cannot fail because the
            // folder is missing.
            if (!String.IsNullOrEmpty(sPurePath) && !Directory.Exists(sPurePath))
            {
                Directory.CreateDirectory(sPurePath);
            }

            BOTable oTable = SubTable("ES_TmpAdd");
            oTable.ClearValuesAndFilter();
            oTable.SetFilter("RtId", rtId);


            if (!Directory.Exists(sWorkDir))
            {
                Directory.CreateDirectory(sWorkDir);
            }
            // SourceFilePath tells the table where to place the TmpFile content it reads.
            // GetFldSource then returns that file's path.
            oTable.SourceFilePath = sWorkDir;

            if (!oTable.GetOne("TmpFile"))
            {
                ThrowError(oTable.ErrInfo);
            }

            // An empty path means the template has no stored file. That is reported as error 52805
            // and false is returned, not thrown.
            string sOriFileName = oTable.GetFldSource("TmpFile");
            if (String.IsNullOrEmpty(sOriFileName))
            {
                SetErr(52805, rtId);
                return false; //不知道格式类型
            }

            // Any existing file at the target is deleted first, because File.Move fails when the
            // destination already exists.
            if (sOriFileName != sFileName)
            {
                if (File.Exists(sFileName))
                {
                    File.Delete(sFileName);
                }

                File.Move(sOriFileName, sFileName);
            }

            fileName = sFileName;
            return true;
        }

        private string _FileExt(CESEnum_fileFormat fileFormat = CESEnum_fileFormat.xls)
        {
            string sExt = "xls";

            // Gives the extension without a dot. xls and every format not listed fall back to
            // "xls".
            switch (fileFormat)
            {
                case CESEnum_fileFormat.xlsx:
                    sExt = "xlsx";
                    break;
                case CESEnum_fileFormat.xlsm:
                    sExt = "xlsm";
                    break;
                case CESEnum_fileFormat.xlsb:
                    sExt = "xlsb";
                    break;
            }

            return sExt;
        }

        private bool _Delete(int objId, string rtId, string rtName, bool deleteInvalidRef = false)
        {
            bool bTrans = false;
            try
            {
                // All of the template's dependent records and its main record are deleted inside
                // one transaction. A failure at any step throws and nothing is committed.
                BeginTrans(ref bTrans);

                // Helper repositories join this transaction before their deletes, so they commit
                // or fail together with the template removal.
                cWorkflowRepo rpoWf = new cWorkflowRepo();
                rpoWf.JoinTrans(this);
                if (!rpoWf.Delete(rtId))
                {
                    ThrowError(rpoWf.ErrInfo);
                }

                //日历表达式 ----------
                cRuleBaseRepo rpoRuleBase = new cRuleBaseRepo();
                rpoRuleBase.JoinTrans(this);
                if (!rpoRuleBase.DeleteAllOnTmp_(rtId))
                {
                    ThrowError(rpoRuleBase.ErrInfo);
                }


                //锁定表达式
                m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockExp, rtId, "", "", "", "", "");
                //锁定删除表达式
                m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInLockDeleteExp, rtId, "", "", "", "", "");
                //隐藏表达式
                m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInHidExp, rtId, "", "", "", "", "");

                //自定义查询 -----
                m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInCustomQry, "", "", "", "", "", rtId);

                //ES_RtTable 数据表名称与关系
                ESRtTableRepo rpoRtTable = new ESRtTableRepo();
                rpoRtTable.JoinTrans(m_oDba);
                if (!rpoRtTable.DeleteAll_(rtId))
                {
                    ThrowError(rpoRtTable.ErrInfo);
                }

                //ES_DelTask 定时删除记录&拉取记录任务
                ESDelTaskRepo rpoDelTask = new ESDelTaskRepo();
                rpoDelTask.JoinTrans(this);
                if (!rpoDelTask.DeleteStep_(rtId))
                {
                    ThrowError(rpoDelTask.ErrInfo);
                }

                //ES_DelTask 数据再运算任务
                ESResaveTaskRepo rpoResaveTask = new ESResaveTaskRepo();
                rpoResaveTask.JoinTrans(this);
                if (!rpoResaveTask.DeleteStep_(rtId))
                {
                    ThrowError(rpoResaveTask.ErrInfo);
                }

                //ES_DelTask 模板数据初始化任务
                ESInitDataTaskRepo rpoInitDataTask = new ESInitDataTaskRepo();
                rpoInitDataTask.JoinTrans(this);
                if (!rpoInitDataTask.Delete( rtId))
                {
                    ThrowError(rpoInitDataTask.ErrInfo);
                }


                // Only the ObjId filter is set here, and the main delete runs after the dependent
                // rows are gone.
                ClearFilter();
                MainTable.SetFilter("ObjId", objId);
                if (!Delete(true, true, true))
                {
                    return false;
                }

                // Once the template's links are gone, field records whose LinkType is 1 or 3 and
                // that no longer appear in ES_RtfLink are reset to LinkType 0. MySql and Dameng
                // use now() instead of getdate().
                string sql = @"update ES_Rtfs set LinkType=0,UpdTime=getdate() where (LinkType=1 or LinkType=3) and RtfId not in (select RtfId from ES_RtfLink)";
                if (m_oConnState.dbmsType == DBMSTypes.MySql || m_oConnState.dbmsType == DBMSTypes.Dameng)
                {
                    sql = sql.Replace("getdate()", "now()");
                }
                m_oDba.ExecSql(ref sql);

                // The action is logged only after a successful commit.
                bool bRtn = CommitTrans(ref bTrans);

                if (bRtn)
                {
                    LogAction(ResourceExternal.LoadResString("R52816", "删除模板"),
                        ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R52843", "删除模板 @ - @"), rtName, ResourceExternal.LoadResString("R53161", "执行完毕")),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                }


                return bRtn;
            }
            catch (ESCustomedException ec)
            {
                // When deleteInvalidRef is set and the error message contains 24103, invalid
                // references are removed and the delete is run once more. The retry passes false,
                // so the delete is attempted at most twice.
                if (deleteInvalidRef && ec.Message.Contains("24103"))
                {
                    DBHelper.DeleteInvalidRef(st);
                    return _Delete(objId, rtId, rtName, false);
                }

                SetErr(ec);
                return false;
            }
            catch (Exception e)
            {
                SetErr("Error in cTmp.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        public bool Delete(string rtId)
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            MainTable.SetFilter("ObjType", (int)CESEnum_objType.objRt);

            // The filter needs both RtId and the objRt object type, so ids that belong to other
            // object types are not matched.
            if (!MainTable.GetOne("ObjId,ObjName"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // A template that does not exist counts as deleted, so the method returns true.
            if (MainTable.RecordNum == 0)
            {
                return true;
            }

            int iObjId = MainTable.GetFldValue<int>("ObjId");
            string sRtName = MainTable.GetFldValue<string>("ObjName");

            // The first attempt allows the single retry that removes invalid references.
            return _Delete(iObjId, rtId, sRtName, true);
        }


        #endregion Set

        public bool FromSXml(string s, string tmpFolder, ref cTmp x)
        {
            XmlDocument oDoc = new XmlDocument();
            // Malformed XML makes LoadXml throw an XmlException, which is not caught here.
            // Otherwise the root element and tmpFolder are passed on to FromXml.
            oDoc.LoadXml(s);

            return this.FromXml(oDoc.DocumentElement, tmpFolder, ref x);
        }
    }
