/*
 * Part of cESM, a database operator, plus map, node and line item classes. NotifyTaskExecErr reads
 * an XML reminder setting and queues IM, mail and SMS notices for a failed task, all inside one
 * transaction committed at the end. RepCaseData2local and GetAiFillFlds both work against the
 * local store behind m_oDba2Local. GetAiFillFlds relies on caseFillProp filling the shared
 * m_oFillProp first. ResaveSpec reloads every specification group and saves it again, one
 * transaction per group, in a fixed order. The map classes copy their key values into the *_0
 * fields once a save finishes.
 */
using System;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Data;
using CLDBCommon;
using Newtonsoft.Json;

public partial class cESM: BaseDBOperator
{
	private CESType_Operator m_oOpUser = new CESType_Operator();
	private Dictionary<int, CESType_Operator> m_hUsers = new Dictionary<int, CESType_Operator>();
	private ESUsers m_oUsers = new ESUsers();

	/// <summary>
	/// Holds field-permission strings for one template; caseFillProp fills it, and GetAiFillFlds
	/// then reads fldsHasAuth, which is either "*" or a comma-separated list of field ids.
	/// </summary>
	private class CESType_FillProp
	{
		public int tId = 0;
		public string rtId = "";
		public string fldsHasAuth = "";
		public string fldsHasAutoIdBefsave = "";
		public string IndexSpec = "";
		public string fldIdsHasAutoIdBeforeSave = "";
		public string fldsHasBarcodeBefSave = "";
		public string fldsBase64 = "";
	}
	/// <summary>
	/// Shared by every call on this instance, so each use must refill it through caseFillProp
	/// before reading it.
	/// </summary>
	private CESType_FillProp m_oFillProp = new CESType_FillProp();

	private LocalDB m_oSqliteDB = new LocalDB();
	/// <summary>
	/// Never throws: the empty catch swallows any failure, so a broken setting, a missing user or a
	/// queue error only means no notice goes out. Recipients are user ids, and the same list
	/// receives every enabled channel.
	/// </summary>
	public void NotifyTaskExecErr(int taskId, CESEnum_AutoTaskType taskType, string db, int creatorId, string msg)
	{
		try
		{
			//通知：取通知的人、并发送提醒
			ESSysSettingRepo oSetting = new ESSysSettingRepo();
			oSetting.Connect(m_oConnState, "", "");
			cESSysSetting objSetting = oSetting.GetOne();
			// An empty TaskErrRemind means no reminders are configured, so the method returns
			// before opening any other repository.
			if (string.IsNullOrEmpty(objSetting.TaskErrRemind))
				return;
			XmlDocument docSet = new XmlDocument();
			docSet.LoadXml(objSetting.TaskErrRemind);
			// The item is matched by the enum's numeric value, e.g. a task type of 3 selects
			// item[@taskType='3']; a type with no item sends nothing.
			XmlNode typeSet = ((XmlElement)docSet.SelectSingleNode("taskTypes")).SelectSingleNode(string.Format("item[@taskType='{0}']", (int)taskType));
			if (typeSet == null)
				return;
			// Each channel or recipient flag is on only when its attribute reads 1.
			bool bRemindNews = (Pubfunc.getNodeAttr(typeSet, "news", 0) == 1);
			bool bRemindMail = (Pubfunc.getNodeAttr(typeSet, "email", 0) == 1);
			bool bRemindSms = (Pubfunc.getNodeAttr(typeSet, "sms", 0) == 1);

			bool bSendToAdmin = (Pubfunc.getNodeAttr(typeSet, "sendToAdmin", 0) == 1);
			bool bSendToCreator = (Pubfunc.getNodeAttr(typeSet, "sendToCreator", 0) == 1);
			bool bSendToOtherAdmin = (Pubfunc.getNodeAttr(typeSet, "sendToOtherAdmin", 0) == 1);

			// Something is sent only if at least one channel and at least one recipient group are
			// enabled.
			if ((!bRemindNews && !bRemindMail && !bRemindSms) || (!bSendToAdmin && !bSendToCreator && !bSendToOtherAdmin))
				return;
			CESTypeConnState oCs = m_oConnState;
			ESUserRepo oUserRepo = new ESUserRepo();
			ESUsers oUsers = null;
			ESApplicationRepo oAppRepo = new ESApplicationRepo();
			oAppRepo.Connect(m_oConnState, "", "");
			cESApplication objApp = null;
			//如果未给 db 或为系统库 ESSystem、那么按管理员日志的方式来进行。
			if (string.IsNullOrEmpty(db) || db == "ESSystem")
			{
				cESApplications objApps = oAppRepo.GetList("");
				if (objApps == null)
					return;
				if (objApps.Count == 0)
					return;
				objApp = objApps.Item(0); //取第一个集合
				oCs.db = objApp.Db;
				oUserRepo.Connect(oCs, "", "");
				ESUser objAdmin = oUserRepo.GetOne(1);
				oUsers = new ESUsers(); //只向admin通知
				oUsers.Add(objAdmin);
			}
			else
			{ //根据 类别、选出通知的人进行 信息发送提醒
				oCs.db = db;
				oUserRepo.Connect(oCs, "", "");
				// Ids are appended in order: admin 1, then the creator, then every member of
				// Administrators.
				string sUserIds = "";
				if (bSendToAdmin)
					Pubfunc.f_appItemToList("1", ref sUserIds);
				if (bSendToCreator)
				{ //放在后面
					// A creator id of 0 falls back to user 1.
					if (creatorId == 0)
						creatorId = 1;
					Pubfunc.f_appItemToList(creatorId.ToString(), ref sUserIds);
				}
				if (bSendToOtherAdmin)
				{
					oUsers = oUserRepo.GetList("Administrators", 0, -1);
					foreach (ESUser user in oUsers)
					{
						Pubfunc.f_appItemToList(user.Id.ToString(), ref sUserIds);
					}
				}
				// This can still be empty when only sendToOtherAdmin is set and the Administrators
				// group has no users.
				if (string.IsNullOrEmpty(sUserIds))
					return;
				// The application gives the AppId stamped on every queued message; if db has no
				// application, nothing is sent.
				objApp = oAppRepo.GetOne(db);
				if (objApp == null)
					return;
				oUsers = oUserRepo.GetList("", 0, -1, "", false, sUserIds);
				if (oUsers == null || oUsers.Count == 0)
					return;
			}
			foreach (ESUser user in oUsers)
			{
				// A message is queued only when the system setting enables the channel and this
				// task type asks for it; the non-short-circuit & gives the same result as && on
				// these bools.
				if (objSetting.UseIm & bRemindNews)
				{
					ESImQ oS1 = new ESImQ();
					// Joining this operator's transaction keeps the push pending until the commit
					// at the end of the method.
					oS1.JoinTrans(this);
					CESType_Im sm = new CESType_Im();
					sm.AppId = objApp.AppId;
					sm.ImBody = msg;
					sm.TaskId = taskId;
					sm.UserId = user.Id;
					sm.UserName = user.Name;
					sm.UserLogin = user.Login;
					sm.CreTime = DateTime.Now;
					sm.SendTime = DateTime.Now;
					sm.SourceType = CESEnum_ImQSourceType.taskExecErr;
					sm.Target = CESEnum_ImQTarget.client;
					sm.FromDisp = "system";
					oS1.Push(sm, true);
				}
				if (objSetting.UseSmtp & bRemindMail)
				{
					// Users with an empty address, or one that fails IsMail, get no mail.
					if (!string.IsNullOrEmpty(user.Email) && Pubfunc.IsMail(user.Email))
					{
						ESMailQ oM2 = new ESMailQ();
						oM2.JoinTrans(this);
						CESType_mail m = new CESType_mail();
						m.AppId = objApp.AppId;
						m.Body = msg;
						m.EmType = CESEnum_mailType.emQryRmd;
						m.MailTo = user.Email;
						m.Subject = ResourceExternal.LoadResString("53173", "定时任务失败提醒");
						m.State = CESEnum_mailState.mailWait;
						m.CreTime = DateTime.Now;
						oM2.Push(m, m_oDba);
					}
				}
				if (objSetting.UseSms & bRemindSms)
				{
					if (!string.IsNullOrEmpty(user.MobilePhone))
					{
						RenteRelQ oS3 = new RenteRelQ();
						oS3.JoinTrans(this);
						CESType_SmSend s = new CESType_SmSend();
						s.AppId = objApp.AppId;
						s.MobilePhone = user.MobilePhone;
						s.UserId = user.Id;
						// SMS text is cut to 500 characters, e.g. a 620-character message keeps
						// its first 500.
						s.SmText = msg.Length > 500 ? msg.Substring(0, 500) : msg;
						s.SmType = CESEnum_SmType.smQryRmd;
						s.State = CESEnum_SmState.smwait;
						s.RelaId = "";
						s.Pri = 1;
						s.UserName = user.Name;
						s.CreTime = DateTime.Now;
						oS3.Push(s);
					}
				}
			}
			// One commit covers the pushes for every user; an exception before this point skips
			// the commit and is swallowed.
			m_oDba.CommitTrans();
		}
		catch { }
	}
	/// <summary>
	/// Copies case rcId into the local store under a new random key, returned through kk. When
	/// rttId &gt; 0, only row rn of that table is kept, e.g. rttId 5 and rn 2 deletes that table's
	/// rows under kk whose rn is not 2. Any delete or commit failure goes to ThrowError.
	/// </summary>
	public void RepCaseData2local(string rtId, string rcId, ref string kk, int rttId = 0, int rn = 0, string wiId = "")
	{
		ESRtTables tabs = _Case_GetTabs_(rtId);
		kk = Pubfunc.GetRndName();
		RefreshTmp(rtId, true);
		// kk must be generated before this read, because the local rows are tagged with it and
		// later filtered by it.
		_readData2local_rc(kk, rtId, rcId, wiId);
		if(rttId>0)
        {
			BOTable tab = tabs.ItemById(rttId).LocalTableDef_();
			tab.JoinTrans(m_oDba2Local);
			tab.SetFilter("kk", kk);
			tab.SetFilter("rn", rn,"<>");
			if(!tab.Delete())
            {
				ThrowError(tab.ErrInfo);
            }
        }
		if (!m_oDba2Local.CommitTrans())
		{
			ThrowError(m_oDba2Local.errDescription);
		}
    }
	/// <summary>
	/// Returns ids, as strings, of the fields user userId may fill: the authorized fields minus
	/// locked fields and auto-id and system-variable fields.
	/// </summary>
	public List<string> GetAiFillFlds(string rtId, int userId)
	{
		bool bOldTmp =false;
		// Loads the template definition into the local database so that GetAll_Local can read its
		// tables.
		m_oSqliteDB.TmpDef2Local_(rtId, ref bOldTmp);
		ESRtTableRepo tRepo = new ESRtTableRepo();
		ESRtTables tabs = tRepo.GetAll_Local(rtId, m_oDba2Local);
		if (tabs == null)
		{
			ThrowError(tRepo.ErrInfo);
		}
		// Stays 0 when the template has no workflow; otherwise it is the start step's TId, which
		// scopes the permissions caseFillProp computes.
		int wId = 0;
		cWorkflowRepo oWftRepo = new cWorkflowRepo();
		oWftRepo.Connect(m_oDba2Local);
		if (oWftRepo.HasWorkflow(rtId))
		{
			wId = oWftRepo.GetStartWft(rtId).TId;
		}
		caseFillProp(rtId, userId, wId, false);
		// Locked fields come back as a comma list derived from the authorized list.
		string sLocked = case_getFldsLocked(rtId, m_oFillProp.fldsHasAuth);
		List<string> l = new List<string>();
		if (!string.IsNullOrEmpty(sLocked))
			l.AddRange(sLocked.Split(','));
		foreach(ESRtTable tab in tabs)
		{
			foreach(ESRtField f in tab.Fields)
            {
				// Auto-id and system-variable fields are excluded because their values are
				// produced by the system.
				if (f.StdType == CESEnum_StdType.stdAutoId || f.StdType == CESEnum_StdType.stdSysvar)
					l.Add(f.Id.ToString());
            }
		}

		// "*" authorizes every field, so the result is every field of every table not in l, e.g.
		// fields 1, 2 and 3 with 2 locked gives "1" and "3".
		if (m_oFillProp.fldsHasAuth == "*")
		{ //全部字段：只需额外删除 l 即可。
			List<string> l2 = new List<string>();
			foreach(ESRtTable tab in tabs)
            {
				foreach (ESRtField f in tab.Fields.Where(nf => !l.Contains(nf.Id.ToString())))
				{
					l2.Add(f.Id.ToString());
				}
			}
			return l2;
		}
		else
		{ //排除不显示的
			// Except also removes duplicates, and empty items are dropped, e.g. "4,5,,7" with "5"
			// in l gives "4" and "7".
			return m_oFillProp.fldsHasAuth.Split(',').Except(l).Where(t => !string.IsNullOrEmpty(t)).ToList();
		}
	}

	private Dictionary<string, ESRtTables> m_hTabs = new Dictionary<string, ESRtTables>();
	private ESRtTables m_oTabs = new ESRtTables();
	private Dictionary<string, cRules> m_hURules = new Dictionary<string, cRules>();
	private class InnerType_RtfInfo
	{
		public string rtId = "";
		public int fldId = 0;
		public int rtfId = 0;
		public int sh = 0;
		public int r = 0;
		public int c = 0;
	}
	private Dictionary<string, InnerType_RtfInfo> m_hRtfFlds = new Dictionary<string, InnerType_RtfInfo>();
	/// <summary>
	/// Reloads every specification group and saves it again, for example tasks, controls,
	/// templates, rules, KPIs and queries. Each group after the table fields opens with BeginTrans
	/// and closes with CommitTrans, so groups committed before a failure stay saved. Failures go to
	/// ThrowError; the catch records the message with SetErr and returns false.
	/// </summary>
	internal bool ResaveSpec()
	{
		ClearErr();
		bool bOtherTran = false;
		try
		{
			ESRtTableRepo oRtRepo = new ESRtTableRepo();
			oRtRepo.Connect(st, "", "");
			CESType_FilterRtTable fil = new CESType_FilterRtTable();
			// This list is kept for the whole method; SaveTabsInfo and SaveTabFlds receive it by
			// ref, and the not-null, link and format step below walks it again.
			ESRtTables oRts = oRtRepo.GetAll(fil, true, false);
			if (oRts == null)
				ThrowError(oRtRepo.ErrInfo);
			ESRtTable oRt;
			//先保存快速创建表的信息
			if (!SaveTabsInfo(ref oRts))
			{
				ThrowError(ErrInfo);
			} //增加控制，被关联的字段可以是Rt里的，也可以是ati里的
			// Attached fields from all tables are collected and saved in one call, after every
			// table's own fields are saved.
			List<ESAttchField> lsAll = new List<ESAttchField>();
			for (int Key = 0; Key <= oRts.Count - 1; Key++)
			{
				oRt = oRts.Item(Key);
				if (!SaveTabFlds(ref oRt, ref oRts))
					ThrowError(ErrInfo);
				lsAll.AddRange(oRt.AttchFields);
			}
			if (lsAll.Count > 0)
			{
				ESAttchFieldRepo oAtcRepo = new ESAttchFieldRepo();
				oAtcRepo.Connect(st, "", "");
				if (!oAtcRepo.Save(lsAll))
					ThrowError(oAtcRepo.ErrInfo);
			}
			//保存其他表
			BeginTrans(ref bOtherTran);
			ESDelTaskRepo oDelRepo = new ESDelTaskRepo();
			oDelRepo.JoinTrans(this);
			ESDelTasks delTs = oDelRepo.GetAll();
			if (delTs == null)
				ThrowError(oDelRepo.ErrInfo);
			for (int Key = 0; Key <= delTs.Count - 1; Key++)
			{
				ESDelTask oDel = delTs.Item(Key);
				if (!oDelRepo.Save(ref oDel))
					ThrowError(oDelRepo.ErrInfo);
			}
			cTmpRmdRepo oRmdRepo = new cTmpRmdRepo();
			oRmdRepo.JoinTrans(this);
			List<cTmpRmd> rmds = oRmdRepo.GetAll("");
			if (rmds == null)
				ThrowError(oRmdRepo.ErrInfo);
			for (int Key = 0; Key <= rmds.Count - 1; Key++)
			{
				cTmpRmd oRmd = rmds[Key];
				if (!oRmdRepo.Save(ref oRmd))
					ThrowError(oRmdRepo.ErrInfo);
			}
			ESResaveTaskRepo oRstRepo = new ESResaveTaskRepo();
			oRstRepo.JoinTrans(this);
			ESResaveTasks rsts = oRstRepo.GetAll();
			if (rsts == null)
				ThrowError(oRstRepo.ErrInfo);
			for (int Key = 0; Key <= rsts.Count - 1; Key++)
			{
				ESResaveTask oRst = rsts.Item(Key);
				if (!oRstRepo.Save(ref oRst))
				{
					ThrowError(oRstRepo.ErrInfo);
				}
			}
			ESInitDataTaskRepo oInitRepo = new ESInitDataTaskRepo();
			oInitRepo.JoinTrans(this);
			ESInitDataTasks inits = oInitRepo.GetAll();
			if (inits == null)
				ThrowError(oInitRepo.ErrInfo);
			for (int Key = 0; Key <= inits.Count - 1; Key++)
			{
				ESInitDataTask oInit = inits.Item(Key);
				if (!oInitRepo.Save(ref oInit))
					ThrowError(oInitRepo.ErrInfo);
			}
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//保存共享控件、选择性控件
			BeginTrans(ref bOtherTran);
			ESStdDropdownRepo oDdRepo = new ESStdDropdownRepo();
			oDdRepo.JoinTrans(this);
			CESType_FilterDropdown ddfil = new CESType_FilterDropdown();
			ddfil.stdType = CESEnum_StdType.stdDropdown;
			ESStdDropdowns dds = oDdRepo.GetAll(ddfil);
			if (dds == null)
				ThrowError(oDdRepo.ErrInfo);
			for (int Key = 0; Key <= dds.Count - 1; Key++)
			{
				ESStdDropdown dd = dds.Item(Key);
				if (!oDdRepo.Update(ref dd))
					ThrowError(oDdRepo.ErrInfo);
			}
			ESStdTreeRepo oTrRepo = new ESStdTreeRepo();
			oTrRepo.JoinTrans(this);
			CESType_FilterDropdown trfil = new CESType_FilterDropdown();
			trfil.stdType = CESEnum_StdType.stdTree;
			ESStdTrees trs = oTrRepo.GetAll(trfil);
			if (trs == null)
				ThrowError(oTrRepo.ErrInfo);
			for (int Key = 0; Key <= trs.Count - 1; Key++)
			{
				ESStdTree tr = trs.Item(Key);
				if (!oTrRepo.Update(ref tr))
					ThrowError(oTrRepo.ErrInfo);
			}
			ESStdListRepo oLstRepo = new ESStdListRepo();
			oLstRepo.JoinTrans(this);
			CESType_FilterDropdown lstfil = new CESType_FilterDropdown();
			lstfil.stdType = CESEnum_StdType.stdList;
			ESStdLists lsts = oLstRepo.GetAll(lstfil);
			if (lsts == null)
				ThrowError(oLstRepo.ErrInfo);
			for (int Key = 0; Key <= lsts.Count - 1; Key++)
			{
				ESStdList lst = lsts.Item(Key);
				if (!oLstRepo.Update(ref lst))
					ThrowError(oLstRepo.ErrInfo);
			}
			ESStdFormControlRepo oFmRepo = new ESStdFormControlRepo();
			oFmRepo.JoinTrans(this);
			CESType_FilterDropdown fmfil = new CESType_FilterDropdown();
			fmfil.stdType = CESEnum_StdType.stdFormControl;
			ESStdFormControls fms = oFmRepo.GetAll(fmfil);
			if (fms == null)
				ThrowError(oFmRepo.ErrInfo);
			for (int Key = 0; Key <= fms.Count - 1; Key++)
			{
				ESStdFormControl fm = fms.Item(Key);
				if (!oFmRepo.Update(ref fm))
					ThrowError(oFmRepo.ErrInfo);
			}
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//保存不为空约束、数据联动
			BeginTrans(ref bOtherTran);
			ESRtFieldRepo oRlRepo = new ESRtFieldRepo();
			oRlRepo.JoinTrans(this);
			ESAttchFieldRepo oAtRepo = new ESAttchFieldRepo();
			oAtRepo.JoinTrans(this);
			// Only the settings a field actually has are written: a non-empty not-null condition,
			// a known link type, or a data format.
			foreach (ESRtTable t in oRts)
			{
				for (int Key = 0; Key <= t.Fields.Count - 1; Key++)
				{
					ESRtField f = t.Fields.Item(Key);
					if (!string.IsNullOrEmpty(f.NotNullCond.Cond))
					{
						if (!oRlRepo.SaveNotNullCond(ref f))
							ThrowError(oRlRepo.ErrInfo);
					}
					if (f.LinkType != CESEnum_LinkType.unknown)
					{
						if (!oRlRepo.SaveLink(ref f))
							ThrowError(oRlRepo.ErrInfo);
					}
					if (!string.IsNullOrEmpty(f.DataFormat))
					{ //保存格式
						if (!oRlRepo.SaveDataFormat(f))
							ThrowError(oRlRepo.ErrInfo);
					}
				}
				foreach (ESAttchField atc in t.AttchFields)
				{
					if (atc.LinkType != CESEnum_LinkType.unknown)
					{
						if (!oAtRepo.SaveLink(atc))
							ThrowError(oAtRepo.ErrInfo);
					}
					if (!string.IsNullOrEmpty(atc.DataFormat))
					{ //保存格式
						if (!oAtRepo.SaveDataFormat(atc.Id, atc.DataFormat))
							ThrowError(oAtRepo.ErrInfo);
					}
				}
			}
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//保存流程、提示信息、提醒
			BeginTrans(ref bOtherTran);
			cTmpRepo oTmpRepo = new cTmpRepo();
			oTmpRepo.JoinTrans(this);
			cWorkflowRepo oWfRepo = new cWorkflowRepo();
			oWfRepo.JoinTrans(this);
			ESTmpNoticeRepo oNtRepo = new ESTmpNoticeRepo();
			oNtRepo.JoinTrans(this);
			cTmps tmps = oTmpRepo.GetAll("", 0, "", false);
			if (tmps == null)
				ThrowError(oTmpRepo.ErrInfo);
			//保存 CaseWelcome；把所有 Case 先重新保存一遍；把所有的提示信息再重新调整一遍；把所有的提醒都再保存一遍（service.userWisNotic把未办标志调成0）；
			for (int Key = 0; Key <= tmps.Count - 1; Key++)
			{
				cTmp tmp = tmps.Item(Key);
				if (!oTmpRepo.UpdateProp(ref tmp, true, false, false, false))
					ThrowError(oTmpRepo.ErrInfo);
				if (oWfRepo.HasWorkflow(tmp.RtId, false))
				{
					cWorkflow wft = oWfRepo.GetOne(tmp.RtId, false, false, false, false);
					if (wft == null)
						ThrowError(oWfRepo.ErrInfo);
					if (!oWfRepo.Save(ref wft))
						ThrowError(oWfRepo.ErrInfo);
				}
				ESTmpNotice not = oNtRepo.GetOne(tmp.RtId);
				if (not == null)
					ThrowError(oNtRepo.ErrInfo);
				if (!string.IsNullOrEmpty(not.RtId)) //如果并未修改，则这一句不会自动写回数据库
				{
					if (!oNtRepo.Save(ref not))
						ThrowError(oNtRepo.ErrInfo);
				}
			}
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//保存流程规则、页面规则：因为Wft可能有事件规则、所以重新保存一遍。
			BeginTrans(ref bOtherTran);
			cRuleBaseRepo oRbRepo = new cRuleBaseRepo();
			oRbRepo.JoinTrans(this);
			if (!oRbRepo.ResaveAll())
				ThrowError(oRbRepo.ErrInfo);
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//KPI
			BeginTrans(ref bOtherTran);
			MbKpiRepository oKpiRepo = new MbKpiRepository();
			oKpiRepo.JoinTrans(this);
			List<MbKpi> kpis = oKpiRepo.GetAll("");
			if (kpis == null)
				ThrowError(oKpiRepo.ErrInfo);
			for (int Key = 0; Key <= kpis.Count - 1; Key++)
			{
				MbKpi kpi = kpis[Key];
				if (!oKpiRepo.Save(ref kpi))
				{
					ThrowError(oKpiRepo.ErrInfo);
				}
			}
			if (!CommitTrans(ref bOtherTran))
				ThrowError(dba.errDescription);
			//报告
			BeginTrans(ref bOtherTran);
			ESQryRepo oQryRepo = new ESQryRepo();
			oQryRepo.JoinTrans(this);
			cESQrys qrys = oQryRepo.GetAll(true);
			if (qrys == null)
				ThrowError(oQryRepo.ErrInfo);
			for (int Key = 0; Key <= qrys.Count - 1; Key++)
			{
				cESQry qry = qrys.Item(Key);
				if (!oQryRepo.Save(ref qry))
				{
					ThrowError(oQryRepo.ErrInfo);
				}
			}
			// The last group's commit result is returned as is, not passed through ThrowError.
			return CommitTrans(ref bOtherTran);
		}
		catch (Exception ex)
		{
			SetErr("Error in cESM.ResaveSpec: " + ex.Message, CESEnum_ErrType.Customed, "");
			return false;
		}
		finally
		{
			// Runs after success and failure alike, so any transaction left open by a thrown error
			// is ended here.
			EndTrans(bOtherTran);
		}
	}

	private ESStdAutoIdRepo m_oIdRepo = new ESStdAutoIdRepo();
	/// <summary>
	/// Tracks deleted case and work-item ids as strings; Clear resets both to empty.
	/// </summary>
	private class InnerType_DelStatus
	{
		public string DeletedRcIds = "";
		public string DeletedWiIds = "";
		public void Clear()
		{
			DeletedRcIds = "";
			DeletedWiIds = "";
		}
	}
	private InnerType_DelStatus m_oDelStatus = new InnerType_DelStatus();

	// 流程实例
	private cProcInstRepo m_oPiRepo = new cProcInstRepo();

	//案例照片
	private ESCasePic m_oESPic = new ESCasePic();
	private class InnerType_NewForm
	{
		public int fillerId = 0;
		public string kk = "";
		public string rcId = "";
		public string wiId = "";
		public string piId = "";
		public string fillName = "";
	}

	private enum Enum_SaveScene
	{
		caseSave = 0,
		uruleNewCase = 1,
		dealWis = 2
	}

	private ESSyncQueueRepo m_oQueueRepo = new ESSyncQueueRepo();

	private ESSyncSettingRepo m_oSyncSettingRepo = new ESSyncSettingRepo();
	private ESSyncSettings m_hSyncSetting = new ESSyncSettings();

	private FWRepo m_oFWRepo = new FWRepo();
	private Dictionary<string, BOTable> m_hRuleTabs = new Dictionary<string, BOTable>();

	private Dictionary<string, cRuleNewCase> m_hRuleNewCases = new Dictionary<string, cRuleNewCase>();
	private Dictionary<string, bool> m_hHasWorkflow = new Dictionary<string, bool>();
	private Dictionary<string, bool> m_hHasWorkflowSender = new Dictionary<string, bool>();

	//是否需要插入 改动元数据 时间到 队列的表中。
	public bool NeedInsertSyncQueue = true;
	public string CreateBySubServerNo = "";
}

/// <summary>
/// A map node; AfterSave_ copies NodeId into NodeId_0 and sets ExistsInDB, so later saves know the
/// record already exists.
/// </summary>
public class cESMapNode: BOItem
{
	public int NodeId;
	public string NodeName = "";
	public CESEnum_NodeOpType Op;
	public int ObjId;
	public string PicPath = "";
	public string ObjName = "";
	public string RunProg = "";
	public string ToUrl = "";
	public string GraNodeKey = "";
	public CESEnum_TextAlign TextAlign = CESEnum_TextAlign.alignLeft;
	public string Params = "";
	public string NodeStyle = ""; //节点样式：json数据
	public int BannerObjId;
	public string BannerObjName = "";

	internal int NodeId_0;
	internal override void AfterSave_()
	{
		NodeId_0 = NodeId;
		ExistsInDB = true;
	}
}
public class cESMapNodes : BOList<cESMapNode>
{ }

/// <summary>
/// A connection between two nodes, given by both node ids and node keys; AfterSave_ copies MapId
/// into MapId_0 and sets ExistsInDB.
/// </summary>
public class cESLine: BOItem
{
	public int MapId;
	public string LineKey = "";
	internal int MapId_0;
	internal string LineKey_0 = "";
	public int StartNodeId;
	public int EndNodeId;
	public string StartNodeKey = "";
	public string EndNodeKey = "";
	//线条类型:1实线箭头;2实线无箭头停用;3斜纹箭头;4星号长箭;5两点之星箭;
	//6七点垃圾箭;7六点蓝箭头;8六点橙箭头;9橙色小锚箭;10波形箭头;
	//11黄点航海箭头;12粉流苏箭;13五角星箭;14N角星箭;15三角流苏箭;
	//16异型石英箭头;17风铃箭头;18六角棒箭;19六角彩带箭;20灰色锯齿箭;
	//21钻石流苏箭;22雪花流苏箭;23灰齿心箭;24白底门神箭;25红心绿箭头;
	public int Style;
	internal override void AfterSave_()
	{
		MapId_0 = MapId;
		ExistsInDB = true;
	}
}
public class cESLines : BOList<cESLine>
{ }

/// <summary>
/// A map holding its nodes and lines; MapSpec is its JSON specification.
/// </summary>
public class cESMap: BOItem
{
	//地图编号
	public int MapId { get; set; }
	//地图名称
	public string MapName { get; set; }
	//内建
	public bool BuiltIn { get; set; }
	//地图规格（Json格式）
	public string MapSpec { get; set; }
	//背景颜色-整数(只读，写到MapSpec中)
	public int BGColor { get; set; }
	//背景图片(只读，写到MapSpec中)
	public string BGImg { get; set; }
	//填充模式-https://api.jqueryui.com/position/得到的值(airmap共用)
	public CESEnum_BGImgLayout BGImgLayout = CESEnum_BGImgLayout.Tile;
	private XmlDocument m_oDoc = new XmlDocument();
	//节点集
	public cESMapNodes Nodes = new cESMapNodes();
	//节点对象(只读、读取时加载。节点为表时可用)
	public cBO BaseObj = new cBO();
	//连线集
	public cESLines Lines = new cESLines();

	internal int MapId_0 { get; set; }
	/// <summary>
	/// Besides the map's own key, each node's NodeId_0 is refreshed here; the nodes' ExistsInDB
	/// flags are not changed by this method.
	/// </summary>
	internal override void AfterSave_()
	{
		MapId_0 = MapId;
		ExistsInDB = true;
		foreach(cESMapNode node in Nodes)
        {
			node.NodeId_0 = node.NodeId;
        }
	}
}
