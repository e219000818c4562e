/*
 * Extends the cESM database operator with case synchronization, Word import and export,
 * notification queuing, auto-number setup and conversion of picture fields to links. Many paths
 * stage rows in a local store (m_oSqliteDB, reached through m_oDba2Local) under a random key kk,
 * then move them into the case tables through the shared case-save routines. Writes that must land
 * together run inside BeginTrans/CommitTrans, with RollbackTrans on failure and EndTrans in
 * finally. Private and void members report failure by throwing through ThrowError. Most public
 * bool members catch instead, record the error with SetErr and return false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using CLDBCommon;
using DorveLor;
using System.Transactions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using NPOI.Util;
using NPOI.HSSF.Util;
using System.Net.NetworkInformation;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using NPOI.OpenXml4Net.OPC;
using System.Net.Http;
using System.Web;

    public partial class cESM : BaseDBOperator
    {
        public bool UseNewVersionOfSaveForm(string rtId, int wftId, ref string errMsg)
        {
            errMsg = "";
            IESRecordset rs = null;

            try
            {
                return true;
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
            finally
            {
                rs?.Dispose();
            }
        }

        public void RefreshTmp(string rtId, bool checkVersion = false)
        {
            //临时表更新
            refreshTmpTable(rtId,checkVersion);

            // After the temporary tables are refreshed, every table of the template in the local
            // store is read back and its local app table is created. A null list means the read
            // failed, so the repository's error is thrown before the loop can reach it.
            ESRtTableRepo rtTableRepo = new ESRtTableRepo();
            var rtTs = rtTableRepo.GetAll_Local(rtId, m_oDba2Local, CESEnum_TabStyle.unknown, false, false, false);
            if (rtTs == null)
            {
                ThrowError(rtTableRepo.ErrInfo);
            }
            foreach (var item in rtTs)
            {
                rtTableRepo.CreateLocalAppTable_(item, m_oDba2Local);
            }
        }

        /// <summary>
        /// Builds one export queue entry per target server and writes them in a single add. On a
        /// master database there is one entry per sub-server, each with that sub-server's id. On a
        /// branch there is a single entry with SubServerId 0. For example, a master with three
        /// sub-servers queues three entries, unless direction checks skip some of them.
        /// </summary>
        private void InsertSyncQueue(CESEnum_SyncQueueOp op, string db, string rtId, string rcId = "", 
            string wiId = "", string backData = "", string nextWfts = "", bool undoNext = false, int wftId = 0,
            string kk = "")
        {
            // Returns without queuing when the accessor needs no sync or queuing is switched off
            // for this instance.
            if (!DBHelper.CheckNeedSync(dba)) { return; }
            if (!NeedInsertSyncQueue) { return; }

            //读取同步配置
            var st = m_hSyncSetting.Item(db);
            if (st == null)
            {
                st = m_oSyncSettingRepo.GetOne(db);
                if (m_oSyncSettingRepo.ErrNumber != 0)
                {
                    ThrowError(m_oSyncSettingRepo.ErrInfo);
                }
                if (st == null) { return; }

                m_hSyncSetting.Add(db, st, st.SyncId);
            }
            if (!st.UseSync) { return; }
            // A master with no sub-servers has nowhere to send the entry.
            if (st.SyncRole == CESEnum_SyncRole.Master && st.SubServers.Count == 0) { return; }

            ESSyncQueues qs = new ESSyncQueues();
            ESSyncQueue q;
            string fldExps;
            int outSubServerId;

            int updNum = 0;
            IESRecordset rs = null;

            // The rule agent connects with this.st, the connection state field. The local st in
            // this method is the sync setting, which hides the field.
            cRuleAgent agent = new cRuleAgent();
            agent.Connect(this.st, "", m_sLocalDbKey);
            int cnt = 1;
            if (st.SyncRole == CESEnum_SyncRole.Master)
            {
                cnt = st.SubServers.Count;
            }
            //1个主库，1个分支库，都可以
            //多个分支库也可以，都在一次insert语句中
            for (int i = 0; i < cnt; i++)
            {
                if (st.SyncRole == CESEnum_SyncRole.Master)
                {
                    outSubServerId = st.SubServers.Item(i).SubServerId;
                }
                else
                {
                    outSubServerId = 0;
                }
                //检验 基于异地库同步字段定义，当前同步是否单向（正向、反响、双向）
                fldExps = "";
                // CheckDirection returns false when this server must not send for the template and
                // sub-server. It can also return field expressions that filter which cases
                // qualify.
                if (!st.CheckDirection(rtId, outSubServerId, ref fldExps))
                {
                    //不用走正向同步
                    continue;
                }

                // When expressions are returned, they are evaluated against this case in edit mode
                // under key kk. The entry is queued only when the first column of the first row is
                // a positive number. No rows or a value of zero or less skips this target.
                if (!string.IsNullOrEmpty(fldExps))
                {
                    agent.InitForApp(rtId, (int)CESEnum_FormOp.esOpEdit, rcId, kk);
                    rs = agent.ApplySimple(fldExps, ref updNum);
                    if (rs == null)
                    {
                        ThrowError(agent.ErrInfo);
                        return;
                    }

                    if ((rs.eof) || rs.get_fieldsInt(0) <= 0) { continue; }
                }

                // With no template id, the id is taken from the case record. Since rtId is
                // reassigned, the lookup runs at most once across the loop.
                if (string.IsNullOrEmpty(rtId))
                {
                    //必须有模板ID
                    cRepCaseRepo repo = new cRepCaseRepo();
                    repo.Connect(this.st, "", "");
                    var rc = repo.GetOne(rcId);
                    if (rc == null)
                    {
                        ThrowError(repo.ErrInfo);
                    }
                    rtId = rc.RtId;
                }

                q = new ESSyncQueue();
                q.SubServerId = outSubServerId;
                q.Type = CESEnum_SyncQueueType.WaitExport;
                q.Op = op;
                q.DB = db;
                q.RtId = rtId;
                q.RcId = rcId;
                q.WiId = wiId;
                q.WftId = wftId;
                q.BackData = backData;
                q.NextWfts = nextWfts;
                q.UndoNext = undoNext;
                // The value of CreateBySubServerNo depends on whether this save comes from an
                // imported sync queue. An imported queue reuses the originating branch number held
                // on the instance. Otherwise the current setting's own sub-server number is used.
                if (SyncQueueImport)
                {
                    //如果是导入主库或分支库模版进行环节流转，此处要指定“导入主库或分支库同步配置”的分支机构编号
                    q.CreateBySubServerNo = CreateBySubServerNo;
                }
                else
                {
                    //如果模版有定义“双向或反向”同步，则在导入分支库模版受理后流转时，需要指定当前分支库的编号，导入主库的同步队列中才有唯一对应记录生成
                    q.CreateBySubServerNo = st.SubServerNo;
                }
                qs.Add(q);
            }

            //一次update提交
            if (qs.Count > 0)
            {
                m_oQueueRepo.Add(qs);
            }
        }

        /// <summary>
        /// Saves a case from queued data. It refreshes the template's temporary tables, loads the
        /// template and case rows into the local store under a fresh key, then runs the regular
        /// CaseSave with the queued work-item details. All five ref outputs of CaseSave share one
        /// discarded string. A false return throws the recorded error.
        /// </summary>
        public void SaveQueueData(string rtId, string rcId, string wiId, bool isNewCase,
                                  string backData, string nextWfts, int wftId, string wftName)
        {
            string kk = Pubfunc.GetRndName();

            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_oConnState);
            tmpRepo.RefreshTmp_(m_oSqliteDB, rtId);

            //读取模板和案卷数据到本地表格中
            QueueData2Local(kk, rtId, rcId, wiId, wftId);

            string outStr = "";
            if (!CaseSave(kk, rtId, rcId, ref outStr, ref outStr, ref outStr, ref outStr, ref outStr, isNewCase,
                wiId, wftId, wftName, false, 1, nextWfts))
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Stages one case in the local store for saving. Form properties are set up in edit mode
        /// first. Then local tables are created and the case rows, pictures and links are copied in
        /// under kk. Finally the local transaction is committed so CaseSave can read them.
        /// </summary>
        private void QueueData2Local(string kk, string rtId, string rcId, string wiId, int wftId)
        {
            caseFillProp(rtId, (int)CESEnum_FormOp.esOpEdit, wftId);

            m_oSqliteDB.CreateLocalTable_();

            _readData2local_rc(kk, rtId, rcId, wiId);

            //读出附件相关数据到cache表
            m_oESPic.Db2Local_(CESEnum_PicOrLink.ePic, kk, rcId, "", "");
            m_oESPic.Db2Local_(CESEnum_PicOrLink.eLink, kk, rcId, "", "");

            //把本地表格中的数据都同步到本地库中
            if (!m_oDba2Local.CommitTrans())
            {
                ThrowError(m_oDba2Local.errDescription);
            }
        }

        /// <summary>
        /// Returns the FW system code and URL from the setting cached in m_oFWSetting, loading it
        /// once from the system settings. When no setting exists or anything throws, the refs are
        /// left as passed. Callers pass empty strings and treat empty as "not configured".
        /// </summary>
        private void GetFWInfo(ref string FWSyscode, ref string FWUrl)
        {
            try
            {
                if (m_oFWSetting == null)
                {
                    ESSysSettingRepo repo = new ESSysSettingRepo();
                    repo.Connect(st);

                    m_oFWSetting = repo.GetFW();
                    if(m_oFWSetting == null) { return; }
                }

                FWSyscode = m_oFWSetting.FWSyscode;
                FWUrl = m_oFWSetting.FWUrl;
            }
            catch { }
        }

        private void NotifyFW(string wiIds, string delWiIds)
        {
            if (string.IsNullOrEmpty(wiIds) && string.IsNullOrEmpty(delWiIds)) { return; }

            string fwSyscode = "";
            string fwUrl = "";
            GetFWInfo(ref fwSyscode, ref fwUrl);
            // Without both an FW code and URL, nothing is recorded or sent.
            if (string.IsNullOrEmpty(fwSyscode) || string.IsNullOrEmpty(fwUrl)) { return; }

            string todoWis = ""; string doneWis = "";
            string esql = "select wi.wiId,wi.State"
                        + " from ES_WorkItem wi"
                        + " where wi.wiId in ({0})";
            cESParams dbParams = new cESParams();
            string inCond = "";
            string[] ids = wiIds.Split(',');
            // One "?" placeholder and one parameter are added per id, at indices 0 to n-1, so the
            // IN list stays parameterized. For three ids the query ends with "in (?,?,?)".
            for (int i = 0; i < ids.Length; i++)
            {
                Pubfunc.f_appItemToList("?", ref inCond, ",", true);
                dbParams.SetText(i, "wiId", ids[i]);
            }
            esql = string.Format(esql, inCond);
            IESRecordset rs = dba.ExecQuery(esql, dbParams);
            while (!rs.eof)
            {
                if (rs.get_fieldsInt("State") == 2)
                {
                    Pubfunc.f_appItemToList(rs.get_fieldsText("wiId"), ref doneWis);
                }
                else if (rs.get_fieldsInt("State") == 0 || rs.get_fieldsInt("State") == 1)
                {
                    Pubfunc.f_appItemToList(rs.get_fieldsText("wiId"), ref todoWis);
                }
                rs.MoveNext();
            }

            FW fw = new FW();
            fw.DB = st.db;
            fw.TodoWis = todoWis;
            fw.DoneWis = doneWis;
            fw.DeleteWis = delWiIds;
            fw.SendState = CESEnum_FWSendState.Wait;

            // Add takes the record by ref so the stored NotifyId is available afterwards. That id
            // is the body of the message that tells the notify service to pick up the record.
            if (!m_oFWRepo.Add(ref fw))
            {
                ThrowError(m_oFWRepo.ErrInfo);
            }

            cMsgInfoNew msgNew = new cMsgInfoNew();
            msgNew.MsgInfo.ESop = CESEnum_IMesop.esopFw;
            msgNew.MsgInfo.Body = fw.NotifyId.ToString();
            cIMA.SendMsgNotify(st, msgNew);
        }

        private void NotifyFW(string todoWis, string doneWis, string delWis)
        {
            if (string.IsNullOrEmpty(todoWis) && string.IsNullOrEmpty(doneWis) && string.IsNullOrEmpty(delWis)) { return; }

            string fwSyscode = "";
            string fwUrl = "";
            GetFWInfo(ref fwSyscode, ref fwUrl);
            if (string.IsNullOrEmpty(fwSyscode) || string.IsNullOrEmpty(fwUrl)) { return; }

            FW fw = new FW();
            fw.DB = st.db;
            fw.TodoWis = todoWis;
            fw.DoneWis = doneWis;
            fw.DeleteWis = delWis;
            fw.SendState = CESEnum_FWSendState.Wait;

            if (!m_oFWRepo.Add(ref fw))
            {
                ThrowError(m_oFWRepo.ErrInfo);
            }

            cMsgInfoNew msgNew = new cMsgInfoNew();
            msgNew.MsgInfo.ESop = CESEnum_IMesop.esopFw;
            msgNew.MsgInfo.Body = fw.NotifyId.ToString();
            cIMA.SendMsgNotify(st, msgNew);
        }

        /// <summary>
        /// Sends the pending FW notifications through the repository. It returns its result and
        /// copies its error into this instance on failure.
        /// </summary>
        public bool SendFWNotify()
        {
            ClearErr();
            bool f = m_oFWRepo.Notify();
            if (!f)
            {
                SetErr(m_oFWRepo.ErrInfo);
            }
            return f;
        }

        //暂时不考虑权限
        public void SaveWordTmpData(string rtId, DataSet ds)
        {
            bool trans = false;
            string tmpPath = "";
            try
            {
                //临时上传一批数据，只上传到当前app及BaseData
                CESType_FilterRtTable rep = new CESType_FilterRtTable();
                rep.CreatedOnly = true;
                rep.RtId = rtId;
                ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                rtTableRepo.Connect(st);
                var tabs = rtTableRepo.GetAll(rep, true, false, false, false);
                if (tabs == null)
                {
                    throw new Exception(rtTableRepo.ErrDescription);
                }
                // A template with no created tables imports nothing. It returns before its
                // transaction begins, so the transaction of a caller on the same session (a case's
                // save running a new-Word rule) is not ended with it.
                if (tabs.Count == 0)
                {
                     return;
                }
                BeginTrans(ref trans);
                string kk = Pubfunc.GetRndName();
                // A new case id is drawn before _SaveRc, which creates the case record and may
                // update rcId through its ref.
                string rcId = DBHelper.GetSysId_s(st, CESEnum_SysId.SysIdRcId);

                //1、prepare data-临时表建表，及同步
                //本地临时表
                ESTmpWordRepo repo = new ESTmpWordRepo();
                repo.Connect(st);
                repo.RefreshTmp_(m_oSqliteDB, rtId);

                //案卷表
                _SaveRc(rtId, ref rcId, ref m_oOpUser, "", true);

                //表格数据
                ESRtTables originalTabs = m_oTabs;
                m_oTabs = tabs;
                //新导入数据，图片上传到附件表，以减少存储量，同时优化列表显示速度
                bool pic2FileSvr = false;
                bool link2FileSvr = false;
                bool picChanged = false;
                _PrepareForSavePic(ref pic2FileSvr, ref link2FileSvr, ref picChanged, true);
                m_oTabs = originalTabs;

                //2、save data
                int rn;
                WordData wd;
                System.Data.DataTable dt;
                BOTable outBo = null;
                object val;
                ESRtField fldDef;
                string newPicName;

                // All picture rows for the import go into the local case_pic table through this
                // single object, which is cleared before each row.
                BOTable picBoTarget = m_oSqliteDB.GetTableDef_("case_pic", true);
                picBoTarget.Connect(m_oDba2Local);

                foreach (var rtt in tabs)
                {
                    // DataTables are looked up by the name "T" + table id + "|" + numeric style.
                    // For example, table 12 with style value 1 is read from "T12|1", the same key
                    // shape CreateWordByRc_MakeData produces.
                    dt = ds.Tables["T" + rtt.Id + "|" + (int)rtt.Style];
                    if (dt != null)
                    {
                        rn = 0;
                        outBo = rtt.LocalTableDef_();
                        outBo.Connect(m_oDba2Local);

                        foreach (System.Data.DataRow row in dt.Rows)
                        {
                            // rn is the zero-based row slot in the staging object. The stored row
                            // number is rn + 1, so the first DataTable row is saved as row 1.
                            outBo.SetFldValue("kk", kk, rn);
                            outBo.SetFldValue(ESConstDef.FLD_RN, rn + 1, rn);

                            #region 表格赋值
                            foreach (System.Data.DataColumn col in dt.Columns)
                            {
                                // Every DataTable column must match a field of the table by name,
                                // since fldDef.Id is used below without a null check.
                                fldDef = rtt.Fields.Item(col.ColumnName);

                                //字段值
                                if (row[col.ColumnName] is WordData)
                                {
                                    //只接收导出编辑器提供的WordData格式的值，此时WordData为自定义对象
                                    wd = (WordData)row[col.ColumnName];
                                }
                                else
                                {
                                    //只接收String，通常所有外部开发字段传入的都是String
                                    wd = new WordData();
                                    wd.Val = row[col.ColumnName];
                                    wd.BaseType = CESEnum_BaseType.esBaseTypeString;
                                }
                                val = wd.Val;
                                // A null value is stored as an empty string.
                                if(val == null) { val = ""; }

                                //导出编辑器把待上传的附件数据放入到了WordData中
                                if (wd.BaseType == CESEnum_BaseType.esBaseTypePic && val.ToString() != "")
                                {
                                    newPicName = Pubfunc.RandomNo();

                                    picBoTarget.ClearValuesAndFilter();
                                    picBoTarget.SetFldValue("kk", kk, 0);
                                    picBoTarget.SetFldValue("no", "", 0);
                                    picBoTarget.SetFldValue("state", 0, 0);
                                    picBoTarget.SetFldValue("name", val + newPicName, 0);
                                    picBoTarget.SetFldValue("type", Pubfunc.GetFileExtend(val.ToString()), 0);
                                    picBoTarget.SetFldValue("path", val, 0);
                                    picBoTarget.SetFldValue("rtfId", fldDef.Id, 0);
                                    picBoTarget.SetFldValue("sh", 0, 0);
                                    picBoTarget.SetFldValue("r", 0, 0);
                                    picBoTarget.SetFldValue("c", 0, 0);
                                    if (!picBoTarget.Add2DB())
                                    {
                                        ThrowError(picBoTarget.ErrInfo);
                                    }
                                    val = val + newPicName;
                                }

                                outBo.SetFldValue(ESConstDef.FLD_F + fldDef.Id, val, rn);
                            }
                            rn++;
                            #endregion
                        }

                        // All rows of a table are written to the local store in one add after the
                        // row loop.
                        if (!outBo.Add2DB())
                        {
                            ThrowError(rtt.ErrInfo);
                        }
                    }
                    else if (rtt.Style == CESEnum_TabStyle.simple)
                    {
                        //单表，如果为空，也要上传一条空记录
                        outBo = rtt.LocalTableDef_();
                        outBo.Connect(m_oDba2Local);

                        outBo.SetFldValue("kk", kk, 0);
                        outBo.SetFldValue(ESConstDef.FLD_RN, 1, 0);

                        //只保存kk,rn字段
                        if (!outBo.Add2DB(-1, "kk,rn"))
                        {
                            ThrowError(rtt.ErrInfo);
                        }
                    }
                }

                //3、save case_pic
                Dictionary<string, string> map = new Dictionary<string, string>();
                if (pic2FileSvr)
                {
                    //暂时按保存到案卷记录的方式处理文件相关
                    m_oESPic.SaveIntoDB_(CESEnum_PicOrLink.ePic, kk, rtId, rcId, "*",
                                     tabs, ref map, true, false, true);
                }

                //4、案卷记录处理
                foreach (var rtt in tabs)
                {
                    if (rtt.Created)
                    {
                        _SaveTable(rtt, kk, rcId, true, "", false, "", map);
                    }
                }

                //完成临时数据导入
                if (!CommitTrans(ref trans))
                {
                    throw new Exception(ErrInfo.ErrDescription);
                }
            }
            catch(Exception e)
            {
                RollbackTrans(ref trans);
                throw e;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tmpPath) && Directory.Exists(tmpPath))
                {
                    Directory.Delete(tmpPath, true);
                }

                EndTrans(trans);
            }
        }

        /// <summary>
        /// Writes one Word or PDF file per case id in the comma-separated rcIds list into savePath.
        /// Empty rcIds, or a template without created tables, returns true without writing
        /// anything. Any failure is recorded and returns false, and files already written for
        /// earlier ids remain.
        /// </summary>
        public bool CreateWordByRc(ESTmpWord tmpWord, string rcIds, string savePath)
        {
            ClearErr();

            try
            {
                if (string.IsNullOrEmpty(rcIds)) { return true; }

                //1、准备数据
                //1.1、datatable list
                //先刷新本地临时表
                ESTmpWordRepo repo = new ESTmpWordRepo();
                repo.Connect(st);
                repo.RefreshTmp_(m_oSqliteDB, tmpWord.RtId);

                //查询关联的表格数据，并为后续转换成datatable做准备
                CESType_FilterRtTable rep = new CESType_FilterRtTable();
                rep.CreatedOnly = true;
                rep.RtId = tmpWord.RtId;
                ESRtTableRepo rtTableRepo = new ESRtTableRepo();
                rtTableRepo.Connect(st);
                var tabs = rtTableRepo.GetAll(rep, true, false, false, false);
                if (tabs == null)
                {
                    SetErr(rtTableRepo.ErrInfo);
                    return false;
                }
                if (tabs.Count == 0)
                {
                    return true;
                }

                //刷新临时表
                m_oSqliteDB.CreateLocalTable_();
                // This local accessor hides the class field and collects one recordset per table
                // from GetRtData for the current case.
                IDBAccessor dba = new IDBAccessor();

                //1.2、create datatables
                //为转换成每个datatable所需要的数据，准备的中间数据结构对象
                Dictionary<string, Dictionary<string, object>> data;
                int rn;
                // PdfOnly forces the "pdf" extension. Otherwise the template's own file extension
                // is used.
                string ext = tmpWord.ExportFileType == CESEnum_ExportFileType.PdfOnly ? "pdf" : tmpWord.FileExt();
                string newFileName = "";
                foreach (var rcId in rcIds.Split(','))
                {
                    if (!rtTableRepo.GetRtData(ref dba, tmpWord.RtId, tabs, false, rcId))
                    {
                        SetErr(rtTableRepo.ErrInfo);
                        return false;
                    }
                    data = CreateWordByRc_MakeData(rcId, tabs, dba);
                    //文件名的生成
                    newFileName = tmpWord.MakeFileName(CESEnum_TmpWordNamingRule.reCreate, data, rcId, tabs) +  "." + ext;

                    //2、调用填充接口
                    rn = XmlWord.FillDataToWord(tmpWord, data, Pubfunc.FileSpec(savePath, newFileName), st);
                    // The fill routine returns a negative code on failure. Codes -1 and -2 are
                    // raised as exceptions with localized messages, and the catch block records
                    // them.
                    if (rn < 0)
                    {
                        if (rn == -1)
                        {
                            //xml2word-1
                            throw new Exception(ResourceExternal.Name(53146));
                        }
                        else if (rn == -2)
                        {
                            //xml2word-2
                            throw new Exception(ResourceExternal.Name(53147));
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        /// <summary>
        /// Turns the recordsets in dba into the structure the Word filler reads. The outer key is
        /// "T" + table id + "|" + numeric style. The inner key is a field name, and each value is
        /// an ArrayList of WordData with one entry per row of the case. A table with three rows for
        /// the case yields three-item lists.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> CreateWordByRc_MakeData(string rcId, ESRtTables rtts, IDBAccessor dba)
        {
            //1、prepare data
            Dictionary<string, Dictionary<string, object>> data = new Dictionary<string, Dictionary<string, object>>();
            Dictionary<string, object> rt;
            string tabId = "";
            ArrayList als;
            WordData w = null;
            ESRtField f = null;
            IESRecordset rs;
            int pos = 0;
            //批量处理一个模板内的图片
            Dictionary<string, string> pic2link;
            foreach (var item in rtts)
            {
                rt = new Dictionary<string, object>();

                // Recordsets are taken by position, so their order must match the order of rtts
                // that GetRtData used when filling dba.
                rs = dba.get_rsListItem(pos);
                // GetWordPic builds a map from each stored picture value to the value placed in
                // the document, computed once per table.
                pic2link = GetWordPic(rs, rtts, "", false, false, item.Name);
                while (!rs.eof)
                {
                    // Rows that belong to other cases are skipped by comparing the case-id system
                    // column with rcId.
                    if (rs.get_fieldsText(ESConstDef.ExcelServerRcId) != rcId)
                    {
                        rs.MoveNext(); continue;
                    }
                    for (int i = 0; i < rs.fieldCount - 1; i++)
                    {
                        //字段
                        if (!rs.get_fieldName(i).ToLower().StartsWith(ESConstDef.ExcelServer.ToLower()))
                        {
                            w = new WordData();
                            f = item.Fields.Item(rs.get_fieldName(i));
                            if (f == null) { continue; }

                            if (rt.ContainsKey(f.Name))
                            {
                                als = (ArrayList)rt[f.Name];
                            }
                            else
                            {
                                als = new ArrayList();
                            }

                            w.BaseType = f.BaseType;
                            w.TimeFmt = f.TimeFmt;
                            w.DataFormat = f.DataFormat;

                            // Picture values present in pic2link are replaced by the mapped value.
                            // Others keep their stored text. Non-picture fields keep the raw field
                            // value.
                            if (w.BaseType == CESEnum_BaseType.esBaseTypePic)
                            {
                                if (pic2link.ContainsKey(rs.get_fieldsText(i)))
                                {
                                    w.Val = pic2link[rs.get_fieldsText(i)];
                                }
                                else
                                {
                                    w.Val = rs.get_fieldsText(i);
                                }
                            }
                            else
                            {
                                w.Val = rs.get_fields(i);
                            }
                            als.Add(w);

                            if (rt.ContainsKey(f.Name))
                            {
                                rt[f.Name] = als;
                            }
                            else
                            {
                                rt.Add(f.Name, als);
                            }
                        }   
                    }
                    rs.MoveNext();
                }
                
                // Tables that produced no fields for this case are left out of the result.
                if (rt.Count > 0)
                {
                    tabId = "T" + item.Id + "|" + (int)item.Style;
                    data.Add(tabId, rt);
                }
                pos++;
            }
            // The recordsets are cleared so the same accessor can be filled for the next case id.
            dba.ClearRsList();

            return data;
        }

        /// <summary>
        /// 新案件申报 通知 
        /// </summary>
        /// <param name="afPlan"></param>
        public bool NewCaseNotify(ESAFPlan afPlan)
        {
            try
            {
                ClearErr();
                //邮件
                CESTypeConnState st = m_oConnState;
                st.db = "ESSystem";
                ESMailQ mailQ = new ESMailQ();
                mailQ.Connect(st);
                IDBAccessor dba = mailQ.dba;

                // The SMS and IM queues join the mail queue's transaction, so no entry is saved
                // unless the final CommitTrans runs.
                RenteRelQ sq = new RenteRelQ();
                sq.JoinTrans(dba);

                ESImQ imQ = new ESImQ();
                imQ.JoinTrans(dba);

                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(m_oConnState);
                cTmp rt = tmpRepo.GetOne(afPlan.RtIds, CESEnum_KeyName.esById);
                if(rt== null)
                {
                    SetErr(tmpRepo.ErrInfo);
                    return false;
                }

                string email,mp;
                int userId;
                string userName;

                //控制通知服务，设置
                DateTime time = DateTime.Now;
                string imHtml = ResourceExternal.ErrMsg(ResourceExternal.LoadResString(53166, "请及时填报 @ 模板。"),
                    new string[1] { rt.RtName });
                string mailTitle = ResourceExternal.LoadResString(53167, "填报提醒");
                string mailHtml = imHtml;
                string smText = imHtml;

                // Parameter 0 is the template id. The user ids fill parameters 1 to n, one "?"
                // each, so two ids give "in (?,?)".
                cESParams dbParams = new cESParams();
                string esql = "select a.userId,a.userName,a.MobilePhone,a.Email,a.UserLogin,o.NoticeByMail,o.NoticeBySm,o.NoticeByIm";
                esql+= " from ES_User a, ES_UserOption o, ES_v_TmpAclUser b";
                // Only users with the template access flag c = 1 who are also listed in
                // afPlan.UserIds are returned.
                esql += " where b.RtId = ? and b.c = 1 and a.userId=o.userId and a.userId = b.userId and a.userId in ({0})";

                dbParams.SetText(0, "RtId", afPlan.RtIds);
                string inCond = "";
                string[] userIds = afPlan.UserIds.Split(',');
                for (int i = 0; i < userIds.Length; i++)
                {
                    Pubfunc.f_appItemToList("?", ref inCond, ",", true);
                    dbParams.SetText(i + 1, "userId", userIds[i]);
                }
                esql = string.Format(esql, inCond);
                var rs = m_oDba.ExecQuery(esql, dbParams);
                while (!rs.eof)
                {
                    mp = rs.get_fieldsText("MobilePhone");
                    email = rs.get_fieldsText("Email");
                    userId = rs.get_fieldsInt("UserId");
                    userName = rs.get_fieldsText("UserName");
                    int np = rs.get_fieldsInt("NoticeByMail");
                    int ns = rs.get_fieldsInt("NoticeBySm");
                    int ni = rs.get_fieldsInt("NoticeByIm");
                    // Mail needs the mail option set and a non-empty address. SMS likewise needs a
                    // phone number. IM needs only the option.
                    if (np == (int)CESEnum_NocitePref.ESOptYes && email != "")
                    {
                        CESType_mail m = new CESType_mail();
                        m.AppId = m_oConnState.loginInfo.appId;
                        m.Body = imHtml;
                        m.EmType = CESEnum_mailType.emWi;
                        m.MailTo = email;
                        m.Subject = mailTitle;
                        m.State = CESEnum_mailState.mailWait;
                        m.CreTime = time;
                        mailQ.Push(m,dba);
                    }

                    if (ns == (int)CESEnum_NocitePref.ESOptYes && mp != "")
                    {
                        CESType_SmSend m = new CESType_SmSend();
                        m.AppId = m_oConnState.loginInfo.appId;
                        m.MobilePhone = mp;
                        m.UserId = userId;
                        m.SmText = smText;
                        m.SmType = CESEnum_SmType.smWi;
                        m.State = CESEnum_SmState.smwait;
                        m.RelaId = afPlan.Id.ToString();
                        m.Pri = (int)CESEnum_SmPri.smWi;
                        m.UserName = userName;
                        m.CreTime = time;

                        sq.Push(m);
                    }

                    if (ni == (int)CESEnum_NocitePref.ESOptYes)
                    {
                        CESType_Im m = new CESType_Im();
                        m.AppId = m_oConnState.loginInfo.appId;
                        m.ImBody = imHtml;
                        m.TaskId = afPlan.Id;
                        m.UserId = userId;
                        m.UserName = userName;
                        m.UserLogin = rs.get_fieldsText("UserLogin");
                        m.CreTime = time;
                        m.SendTime = time;
                        //用户受理
                        m.SourceType = CESEnum_ImQSourceType.caseFill;
                        m.SourceId = afPlan.RtIds;
                        m.Target = CESEnum_ImQTarget.client;
                        m.FromDisp = "system";

                        imQ.Push(m);
                    }
                    rs.MoveNext();
                }
                dba.CommitTrans();

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
            }

            return false;
        }

        /// <summary>
        /// Sets each auto-number standard used by the template's fields so that it continues above
        /// numbers already stored in those fields. It returns true when no field uses an
        /// auto-number, and returns false with the error on any repository failure.
        /// </summary>
        public bool InitMaxAutoId(string rtId)
        {
            try
            {
                ClearErr();

                ESRtTableRepo tabRep = new ESRtTableRepo();
                tabRep.Connect(st);
                var rts = tabRep.GetAll(rtId, true, true);
                if(rts == null)
                {
                    SetErr(tabRep.ErrInfo);
                    return false;
                }

                //1、获取当前项目模板关联自动编号列表（去重）
                string stdIds = "";
                ESRtFields fields = new ESRtFields();
                foreach (var rt in rts)
                {
                    foreach (ESRtField f in rt.Fields)
                    {
                        if(f.StdType == CESEnum_StdType.stdAutoId)
                        {
                            Pubfunc.f_appItemToList(f.StdId.ToString(), ref stdIds);
                            // Auto-number fields are collected by field id so that each field is
                            // processed once in the next step.
                            fields.Add(f.Id.ToString(), f, f.Id);
                        }
                    }
                }
                if(string.IsNullOrEmpty(stdIds)) { return true; }

                //2、循环每一个模板字段，根据编号取出模板字段当前最大号，并设置自动编号中
                ESStdAutoIdRepo repo = new ESStdAutoIdRepo();
                repo.Connect(st);
                var stds = repo.GetAll(stdIds, true);
                if(stds == null)
                {
                    SetErr(repo.ErrInfo);
                    return false;
                }

                ESStdAutoId std;
                foreach (ESRtField f in fields)
                {
                    std = stds.ItemById(f.StdId);
                    //最大号需求前置，是为了应对，初始化前已有数据，导致新生成数据编号冲突
                    if (!repo.GetMaxNumFromFldValue(ref std, f.Id, f.StdId))
                    {
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                    if (!repo.InitMax(ref std))
                    {
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                SetErr(e);
            }
            return false;
        }

        /// <summary>
        /// Copies the local store to a file of the given name under the application's base
        /// directory.
        /// </summary>
        private void debug_dumpsqlite(string fileName)
        {
            m_oSqliteDB.CopyDBToFile(AppDomain.CurrentDomain.BaseDirectory + fileName);
        }

        /// <summary>
        /// Reads startup values from the first field of table t1 in two local stores named s + "_a"
        /// and s + "_b". The first value splits on a backslash into the feature number, the out
        /// value c and the token. The second splits on "//" into the feature name and registration
        /// state. A failed integer parse leaves 0.
        /// </summary>
        public void GetInitInfo(ref CESTypeConnState conn, string s, out string c)
        {
            string appName = s + "_a";
            using (IESRecordset dataSetApp = (new cDBAccessorCreator()).CreateAccessor_Local(appName).SelectTable("t1", "*", null))
            {
                string[] dataValues = dataSetApp.get_fieldsText(0).Split(new string[] { "\\" }, StringSplitOptions.None);
                int.TryParse(dataValues[0], out conn.loginInfo.feature);
                c = dataValues[1];
                conn.token = dataValues[2];
            }

            appName = s + "_b";
            using (var dataSet = (new cDBAccessorCreator()).CreateAccessor_Local(appName).SelectTable("t1", "*", null))
            {                
                var dataValues = dataSet.get_fieldsText(0).Split(new string[] { "//" }, StringSplitOptions.None);
                conn.loginInfo.featureName = dataValues[1];
                int.TryParse(dataValues[2], out conn.loginInfo.RegState);
            }
        }

        /// <summary>
        /// Reads SpireKey from ES_SysInfo in the ESSystem database and binds it to the Spire Word
        /// and PDF helper. With no row or an empty key, nothing is bound. Every exception is
        /// swallowed, so a failure leaves the helper unbound without reporting an error.
        /// </summary>
        public void BindSpireKey()
        {
            try
            {
                //授权，Spire加密针对Word和PDF
                BOTable bo = new BOTable();
                bo.Connect(st, "ESSystem");

                bo.SetTableName("ES_SysInfo");
                bo.AddField("SpireKey", ESDataTypes.esString);
                if (!bo.GetOne("", false))
                {
                    ThrowError(bo.ErrInfo);
                }
                if (bo.RecordNum == 0)
                {
                    return;
                }
                string key = bo.GetFldText("SpireKey", 0);
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                SpireHelper.SpireHelper.BindSpireKey(key);
            }
            catch { }
        }

        #region Pic Field convert

        /// <summary>
        /// Reports whether any row of the table's main, "_wi" or "_bak" form still holds a picture
        /// value in the field. The extra tables are checked only if they exist, and the search
        /// stops at the first one that has data.
        /// </summary>
        public bool HasPicData(ESRtTable rtt, string fld)
        {
            var hasWi = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_wi");
            var hasBak = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_bak");

            var hasCase = HasPicData(rtt, fld, "");
            if (!hasCase && hasWi) { hasCase = HasPicData(rtt, fld, "_wi"); }
            if (!hasCase && hasBak) { hasCase = HasPicData(rtt, fld, "_bak"); }
            return hasCase;
        }

        #region 转图片字段
        /// <summary>
        /// A picture value is one that starts with "P" among rows of this template. Fetching a
        /// single row is enough to answer yes or no.
        /// </summary>
        private bool HasPicData(ESRtTable rtt, string fld, string tail)
        {
            var bo = rtt.AppTableDef_(m_oDba.DBMSType, tail);
            bo.JoinTrans(this);

            bo.SetFilter(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), rtt.RtId, "=");

            bo.SetFilter(fld, "P%", "like");

            bo.GetList(false, "", "", false, 1);

            return bo.RecordNum > 0;
        }
        /// <summary>
        /// Converts picture values in the field to links across the main, "_wi" and "_bak" tables
        /// in that order. It stops at the first table that fails. One map is shared by all passes,
        /// so each distinct old value is converted only once.
        /// </summary>
        public bool ChangePic2Link(ESRtTable rtt, string fld, Action<int> callback = null)
        {
            var hasWi = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_wi");
            var hasBak = DBHelper.CheckTableExists(m_oDba, rtt.Name + "_bak");

            // Maps one table's percentage into an overall range. The main table takes 0 to 50 when
            // "_wi" exists, or 0 to 90 when only "_bak" exists. "_wi" takes 50 to 90, or 50 to 100
            // without "_bak", and "_bak" takes 90 to 100. For example, v = 50 on "_wi" with "_bak"
            // present gives 50 * 40 / 100 + 50 = 70.
            Func<int, string, int> progress = (int v, string tail) =>
            {
                int beginVal = 0;
                int totalVal = 100;
                if (tail == "") { totalVal = 100 - (hasWi ? 50 : (hasBak ? 10 : 0)); }
                if (tail == "_wi") { beginVal = 50; totalVal = hasBak ? 40 : 50; }
                if (tail == "_bak") { beginVal = 90; totalVal = 10; }
                return (v * totalVal / 100) + beginVal;
            };
            Dictionary<string, string> map = new Dictionary<string, string>();               
            var b = ChangePic2Link(rtt, fld, callback, "", map, progress);
            if(b && hasWi) { b = ChangePic2Link(rtt, fld, callback, "_wi", map, progress); }
            if(b && hasBak) { b = ChangePic2Link(rtt, fld, callback, "_bak", map, progress); }
            return b;
        }
        private bool ChangePic2Link(ESRtTable rtt, string fld, Action<int> callback, string tail, Dictionary<string, string> map, Func<int, string, int> progress)
        {
            var bo = rtt.AppTableDef_(m_oDba.DBMSType, tail);
            bo.JoinTrans(this);

            bo.SetFilter(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), rtt.RtId, "=");
            bo.SetFilter(fld, "P%", "like");

            int recordCount = 0;
            int pageSize = 0;
            int pageCount = 0;
            // The first page query is used only to get recordCount, the total number of matching
            // rows used for the progress percentage.
            bo.GetRsOnePage(1, ref pageSize, ref pageCount, ref recordCount, fld);
            
            string selFlds = SqlHelper.SysFldName(CESEnum_SysFld.sysRtId)
                            + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysRcId)
                            + "," + fld;
            // Rows are processed in batches of up to 100 with the same picture filter. The loop
            // moves forward only because converted values no longer match "P%", so the next fetch
            // returns the rows that are still unconverted.
            bo.GetList(false, selFlds, "", false, 100);
            int totalRecNum = 0;
            while (bo.RecordNum > 0)
            {
                totalRecNum = totalRecNum + bo.RecordNum;
                bool trans = false;
                try
                {
                    // Each batch runs in its own transaction. A failure records the error and
                    // returns false, and batches committed before it remain converted.
                    BeginTrans(ref trans);

                    string val = "";
                    for (int i = 0; i < bo.RecordNum; i++)
                    {
                        string oldVal = bo.GetFldText(fld, i);
                        if (map.ContainsKey(oldVal))
                        {
                            val = map[oldVal];
                        }
                        else
                        {
                            val = m_oESPic.ChangePic2Link(oldVal);
                            map.Add(oldVal, val);
                        }

                        bo.SetFldValue(fld, val, i);
                    }

                    // Only the field column is written back. The template id and case id columns
                    // from selFlds identify the rows being updated.
                    if (!bo.Update2DB(-1, selFlds, fld))
                    {
                        ThrowError(bo.ErrInfo);
                    }

                    if (!CommitTrans(ref trans))
                    {
                        throw new Exception(ErrInfo.ErrDescription);
                    }

                    bo.GetList(false, selFlds, "", false, 100);
                }
                catch (Exception e)
                {
                    SetErr("Error in cESM.ChangePic2Link: " + e.Message, CESEnum_ErrType.Customed);
                    return false;
                }
                finally
                {
                    EndTrans(trans);
                }

                // For example, with 250 matching rows, the first batch reports 100 * 100 / 250 =
                // 40 percent of this table, before progress maps it into the overall range.
                if (callback != null)
                    callback(progress(totalRecNum * 100 / recordCount, tail));
            }

            return true;
        }
        #endregion
        #endregion
    }
