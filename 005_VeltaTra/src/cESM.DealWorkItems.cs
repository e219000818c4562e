/*
 * Saves a batch of work items that share one template in a single call. DealWis takes the template
 * of the first work item and parses the XML field values. It copies each record into local
 * T{rttId} tables through _CreateLocalDataBatch. Before any save it regenerates auto IDs that
 * NeedRefreshNewAutoId flags and runs the before-save rule queries. It then saves each item in its
 * own transaction and commits the work items. Along the way it shares the table set m_oTabs, the
 * fill properties and the local connection m_oDba2Local, and the local tables are deleted again at
 * the end.
 */
using CLDBCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Xml;

public partial class cESM : BaseDBOperator
{
	/// <summary>
	/// wiIds and rcIds are matched by position, so rcIds needs at least as many entries as wiIds. A
	/// false return from a save or from CommitDataWriterWorkItems comes back as false, and
	/// exceptions raised inside the try block are logged and turned into false.
	/// </summary>
	public bool DealWis(string rtId, string wiIds, string datas, string rcIds)
	{
		this.ClearErr();
		this._InitVariables();
		this._InitAboutRuleNewCase();
		this._ConnectRA();
		cTmpRepo cTmpRepo = new cTmpRepo();
		cTmpRepo.Connect(this.m_oConnState, "", "");
		cTmpRepo.RefreshTmp_(this.m_oSqliteDB, rtId);
		// StringSplitOptions.None keeps empty entries, so "a,,b" yields three ids, and an empty
		// string yields one empty id.
		string[] array = wiIds.Split(',', StringSplitOptions.None);
		string[] array2 = rcIds.Split(',', StringSplitOptions.None);
		cWorkItemRepo workItemRepo = new cWorkItemRepo();
		workItemRepo.Connect(this.m_oDba);
		// Only the first work item is read here; its TId and TName are then used for every item in
		// the batch.
		cWorkItem cWorkItem2 = workItemRepo._GetOne(array[0]);
		if (cWorkItem2 == null)
		{
			this.ThrowError(workItemRepo.ErrInfo);
		}
		int tId = cWorkItem2.TId;
		string tName = cWorkItem2.TName;
		this.caseFillProp(rtId, this.m_oOpUser.UserId, tId, false);
		// When true, _CreateLocalDataBatch passes each wiId to _readData2local_rc instead of an
		// empty string.
		bool dataFromSnapShot = cWorkItem2.State1 == CESEnum_wiState1.wiState_Save || cWorkItem2.First == 1;
		this.m_oSqliteDB.CreateLocalTable_();
		// m_oTabs is read later by NeedRefreshNewAutoId, _CreateLocalDataBatch and the finally
		// block that deletes the local tables.
		this.m_oTabs = this._Case_GetTabs_(rtId);
		List<CESType_FldInitOnNewCase> list = this.case_InitData_getRs(rtId, this.m_oFillProp.fldsHasAuth, true);
		Dictionary<int, string> dictionary = new Dictionary<int, string>();
		// datas holds child elements with Id and v attributes; for a repeated Id the first value
		// is kept, so Id 12 with v "x" and then v "y" stores only "x".
		if (!string.IsNullOrEmpty(datas))
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(datas);
			XmlElement documentElement = xmlDocument.DocumentElement;
			foreach (XmlElement node in documentElement.ChildNodes)
			{
				int nodeAttr = Pubfunc.getNodeAttr(node, "Id", 0);
				if (!dictionary.ContainsKey(nodeAttr))
				{
					string nodeAttr2 = Pubfunc.getNodeAttr(node, "v", "");
					dictionary.Add(nodeAttr, nodeAttr2);
					// A field whose value is supplied by the caller is taken out of the init list,
					// so initialisation does not overwrite the supplied value; the backward loop
					// removes one match only.
					for (int n = list.Count - 1; n >= 0; n = n - 1)
					{
						if (list[n].rtfId == nodeAttr)
						{
							list.RemoveAt(n);
							break;
						}
					}
				}
			}
		}
		// This is checked after the removals above, so an auto-id field that the caller supplied a
		// value for no longer switches on MarkUsed.
		bool hasAutoIdField = false;
		for (int k = 0; k < list.Count; k = k + 1)
		{
			if (list[k].stdType == CESEnum_StdType.stdAutoId)
			{
				hasAutoIdField = true;
				break;
			}
		}
		cRuleQrys beforeSaveRuleQrys = this.GetBeforeSaveRuleQrys(rtId, tId);
		string wiId = "";
		string rcId = "";
		string kk = "";
		CLDBCommon.cESParams cESParams = new CLDBCommon.cESParams();
		string filter = "";
		// Every record is staged locally before any auto ID or rule work starts, because
		// NeedRefreshNewAutoId reads the staged row by kk.
		this._CreateLocalDataBatch(array2, array, rtId, this.m_oOpUser.UserId, dictionary, list, dataFromSnapShot);
		// The first pass runs outside any transaction: it regenerates flagged auto IDs and applies
		// before-save rules for each item, in the order of the lists.
		for (int i = 0; i < array.Length; i = i + 1)
		{
			wiId = array[i];
			kk = wiId;
			rcId = array2[i];
			foreach (CESType_FldInitOnNewCase cESType_FldInitOnNewCase in list)
			{
				ESRtTable esrtTable = this.m_oTabs.ItemById(cESType_FldInitOnNewCase.rttId);
				ESRtField esrtField = esrtTable.Fields.ItemById(cESType_FldInitOnNewCase.rtfId);
				if (this.NeedRefreshNewAutoId(kk, rcId, wiId, cESType_FldInitOnNewCase))
				{
					// filter is passed by reference and reused across every field and item in this
					// loop.
					this._CreAutoId(kk, rtId, rcId, wiId, esrtTable, esrtField, this.m_oTabs, ref filter, false, 0, null);
				}
			}
			this.ExecBeforeSaveRuleQrys(beforeSaveRuleQrys, rtId, rcId, cWorkItem2.TName, this.m_oOpUser.UserId, kk, this.m_oRuleAgent);
		}
		// inTrans is updated by reference, so the catch and finally blocks know whether a
		// transaction is still open.
		bool inTrans = false;
		string savedWiIds = "";
		try
		{
			cSaveResult cSaveResult = new cSaveResult();
			// Each item is committed separately, so when item j fails, the items before it stay
			// saved.
			for (int j = 0; j < array.Length; j = j + 1)
			{
				wiId = array[j];
				kk = wiId;
				rcId = array2[j];
				this.BeginTrans(ref inTrans);
				if (!this._CaseSave(kk, rtId, rcId, ref cSaveResult, false, wiId, tId, tName, false, this.m_oOpUser.UserId, "", false, false, false, false, false, "", "", Enum_AutoCommitType.None))
				{
					// This return skips the catch, so RollbackTrans is not called here; the
					// finally block still calls EndTrans while inTrans is true.
					return false;
				}
				// savedWiIds gathers the saved ids plus any new ids from the save result, for
				// NotifyFW.
				Pubfunc.f_appItemToList(wiId, ref savedWiIds, ",", false);
				Pubfunc.f_appItemToList(cSaveResult.newNormalWiIds, ref savedWiIds, ",", false);
				// MarkUsed runs inside the item's transaction, so recording the ID as used is
				// committed together with the saved record.
				if (hasAutoIdField)
				{
					ESStdAutoIdRepo esStdAutoIdRepo = new ESStdAutoIdRepo();
					esStdAutoIdRepo.JoinTrans(this);
					if (!esStdAutoIdRepo.MarkUsed(rcId, wiId))
					{
						this.ThrowError(esStdAutoIdRepo.ErrInfo);
					}
				}
				this.CommitTrans(ref inTrans);
			}
			// Rule locks are set in a separate transaction only after every item has been saved.
			this.BeginTrans(ref inTrans);
			this._URule_setLock(this.m_hURules);
			this.CommitTrans(ref inTrans);
			// wiIds is passed by reference, so NotifyFW receives whatever value
			// CommitDataWriterWorkItems leaves in it.
			bool committed = this.CommitDataWriterWorkItems(ref wiIds, false, false, null);
			if (this.m_iNotifyImServer != 0)
			{
				cIMA.SendMsgNotify(this.st, this.m_iNotifyImServer);
			}
			if (this.needNotifyFW())
			{
				this.NotifyFW(savedWiIds, wiIds);
			}
			return committed;
		}
		catch (Exception ex)
		{
			this.SetErr("Error in cESM.DealWis: " + ex.Message, CESEnum_ErrType.Customed, "");
			BradeTix.Public.CesDebug.UnitTest_DEBUG("Error in cESM.DealWis: " + ex.ToString() + "\r\n" + ex.StackTrace, "ces_cax_log.txt", true, "");
			this.RollbackTrans(ref inTrans);
			return false;
		}
		finally
		{
			// The local T{id} table of each template table is deleted; errors here are swallowed,
			// so cleanup cannot change the value already returned.
			this.EndTrans(inTrans);
			try
			{
				cESParams.Clear();
				foreach (ESRtTable esrtTable2 in this.m_oTabs)
				{
					this.m_oDba2Local.DeleteTable("T" + esrtTable2.Id.ToString(), cESParams, "", "", 1, 0);
				}
			}
			catch
			{
			}
		}
	}
	/// <summary>
	/// The filter selects this template and workflow with Op "7" and RuleType "0"; a null result is
	/// reported through ThrowError.
	/// </summary>
	private cRuleQrys GetBeforeSaveRuleQrys(string rtId, int wftId)
	{
		cRuleQryRepo cRuleQryRepo = new cRuleQryRepo();
		cRuleQryRepo.Connect(this.m_oConnState, "", "");
		CESType_FilterRule cESType_FilterRule = new CESType_FilterRule();
		cESType_FilterRule.rtIds = rtId;
		cESType_FilterRule.wftId = wftId;
		cESType_FilterRule.Op = 7.ToString();
		cESType_FilterRule.RuleType = 0.ToString();
		cRuleQrys all = cRuleQryRepo.GetAll(cESType_FilterRule);
		if (all == null)
		{
			this.ThrowError(cRuleQryRepo.ErrInfo);
		}
		return all;
	}
	/// <summary>
	/// Returns at once when there are no rules; otherwise it loads all rules into the agent and
	/// pops them one at a time.
	/// </summary>
	private void ExecBeforeSaveRuleQrys(cRuleQrys rules, string rtId, string rcId, string tName, int userId, string kk, cRuleAgent oRuleAgent)
	{
		if (rules == null || rules.Count == 0)
		{
			return;
		}
		oRuleAgent.Reset();
		oRuleAgent.InitForApp(rtId, userId, rcId, kk, tName, null, null, true);
		for (int i = 0; i < rules.Count; i = i + 1)
		{
			oRuleAgent.AppendRuleObj(rules.Item(i), true);
		}
		// flag is passed for three ref parameters, so whatever ApplyQry writes to them is
		// discarded.
		bool flag = false;
		string insBatch = "";
		int totalNo = 0;
		while (!oRuleAgent.IsEmpty)
		{
			cRuleBase rule = null;
			oRuleAgent.Pop(ref rule);
			cRuleQry cRuleQry = (cRuleQry)rule;
			// A rule with an empty ExecConSpec always runs; otherwise it runs only when its
			// condition evaluates to true for this record.
			if (cRuleQry.ExecConSpec.Length <= 0 || oRuleAgent.AnswerIsTrue(cRuleQry.ExecConSpec, rtId, rcId, kk, tName))
			{
				oRuleAgent.ApplyQry(false, ref flag, ref flag, ref insBatch, ref flag, ref totalNo, false, 0, "", null, 0, 0, false);
			}
		}
		// The agent is reset again so that the next item starts empty.
		oRuleAgent.Reset();
	}
	/// <summary>
	/// Returns true only when all of these hold: AutoIdGen is 2 for the field, bind rows with
	/// PartType 5 exist, every bound value is filled if NoBindNoId is set, the stored auto ID is
	/// empty if NewIdBindChg is set, and a bound field's local value differs from its stored value.
	/// </summary>
	private bool NeedRefreshNewAutoId(string kk, string rcId, string wiId, CESType_FldInitOnNewCase fldInit)
	{
		// Adds a column to the query field list of the given table, with fixed defaults for every
		// other option.
		static void AddQueryField(BOTable table, string name, CLDBCommon.ESDataTypes dataType)
		{
			table.AddField(name, dataType, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
		}

		BOTable stdTable = new BOTable();
		stdTable.Connect(this.m_oDba);
		// The first lookup gets StdId by the field's standard name and type.
		stdTable.SetTableName("ES_FillStd", "", "", "", "");
		AddQueryField(stdTable, "StdName", (CLDBCommon.ESDataTypes)1);
		AddQueryField(stdTable, "StdType", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "StdId", (CLDBCommon.ESDataTypes)2);
		stdTable.SetFilter("StdName", fldInit.stdName, "=", null, false);
		stdTable.SetFilter("StdType", fldInit.stdType, "=", null, false);
		if (!stdTable.GetOne("StdId", false))
		{
			this.ThrowError(stdTable.ErrInfo);
		}
		int stdId = stdTable.GetFldValue<int>("StdId", 0, false);
		// The same BOTable is reused, so its fields, filters and values are cleared before it
		// switches to another table.
		stdTable.Flds.Clear();
		stdTable.ClearFilter();
		stdTable.ClearValues();
		stdTable.SetTableName("ES_RTF_STD", "", "", "", "");
		AddQueryField(stdTable, "StdId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "RtfId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "AutoIdGen", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "NoBindNoId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "NewIdBindChg", (CLDBCommon.ESDataTypes)2);
		stdTable.SetFilter("StdId", stdId, "=", null, false);
		stdTable.SetFilter("RtfId", fldInit.rtfId, "=", null, false);
		if (!stdTable.GetOne("", false))
		{
			this.ThrowError(stdTable.ErrInfo);
		}
		int autoIdGen = stdTable.GetFldValue<int>("AutoIdGen", 0, false);
		bool noBindNoId = stdTable.GetFldValue<int>("NoBindNoId", 0, false) == 1;
		bool newIdBindChg = stdTable.GetFldValue<int>("NewIdBindChg", 0, false) == 1;
		// Any AutoIdGen value other than 2 means no regeneration.
		if (autoIdGen != 2)
		{
			return false;
		}
		stdTable.Flds.Clear();
		stdTable.ClearValues();
		stdTable.ClearFilter();
		stdTable.SetTableName("ES_V_RTFIDBIND", "", "", "", "");
		AddQueryField(stdTable, "RtfId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "StdId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "BindRtfId", (CLDBCommon.ESDataTypes)2);
		AddQueryField(stdTable, "PartType", (CLDBCommon.ESDataTypes)2);
		stdTable.SetFilter("StdId", stdId, "=", null, false);
		stdTable.SetFilter("RtfId", fldInit.rtfId, "=", null, false);
		// Only bind rows of PartType 5 count; with none, the ID is not regenerated.
		stdTable.SetFilter("PartType", 5, "=", null, false);
		if (!stdTable.GetList(false, "", "", false, 0, false))
		{
			this.ThrowError(stdTable.ErrInfo);
		}
		if (stdTable.RecordNum == 0)
		{
			return false;
		}
		List<int> bindRtfIds = new List<int>();
		for (int i = 0; i < stdTable.RecordNum; i = i + 1)
		{
			bindRtfIds.Add(stdTable.GetFldValue<int>("BindRtfId", i, false));
		}
		ESRtTable rtTable = this.m_oTabs.ItemById(fldInit.rttId);
		BOTable localTable = new BOTable();
		localTable.Connect(this.m_oDba2Local);
		string tableName = "T" + fldInit.rttId.ToString();
		// Fields of style 4 are kept in a table suffixed with headMark; for example, rttId 5 with
		// headMark 2 reads T5_2.
		if (fldInit.style == 4)
		{
			tableName = tableName + "_" + fldInit.headMark.ToString();
		}
		localTable.SetTableName(tableName, "", "", "", "");
		AddQueryField(localTable, "kk", (CLDBCommon.ESDataTypes)1);
		AddQueryField(localTable, "F" + fldInit.rtfId.ToString(), DBHelper.BaseType2DataType(fldInit.baseType, fldInit.l, fldInit.d));
		foreach (int bindRtfId in bindRtfIds)
		{
			ESRtField bindField = rtTable.Fields.ItemById(bindRtfId);
			AddQueryField(localTable, "F" + bindField.Id.ToString(), DBHelper.BaseType2DataType(bindField.BaseType, 0, 0));
		}
		// Reads the staged local row of this record by kk.
		localTable.SetFilter("kk", kk, "=", null, false);
		if (!localTable.GetOne("", false))
		{
			this.ThrowError(localTable.ErrInfo);
		}
		// With NoBindNoId set, one empty bound value is enough to skip the new ID.
		if (noBindNoId)
		{
			foreach (int bindRtfId in bindRtfIds)
			{
				ESRtField bindField = rtTable.Fields.ItemById(bindRtfId);
				if (string.IsNullOrEmpty(localTable.GetFldValue<string>("F" + bindField.Id.ToString(), 0, false)))
				{
					return false;
				}
			}
		}
		int recCount = 0;
		string errMsg = "";
		ESRtField autoIdField = rtTable.Fields.ItemById(fldInit.rtfId);
		cGetData getData = new cGetData();
		getData.Connect(this.m_oConnState, "", "");
		// The stored values of the record come from the database by rcId and wiId, to compare them
		// with the staged ones.
		CLDBCommon.IESRecordset rs = getData.GetData(rtTable, ref recCount, ref errMsg, rcId, wiId, 0, 0, "", CESEnum_OrdType.eOrderByNone, "", "", "", (ESRtTables)null, (CESType_UserOption)null, 0, false);
		// With NewIdBindChg set, a record that already has an auto ID keeps it.
		if (newIdBindChg && !string.IsNullOrEmpty(rs.get_fieldsText(autoIdField.Name)))
		{
			return false;
		}
		bool changed = false;
		foreach (int bindRtfId in bindRtfIds)
		{
			ESRtField bindField = rtTable.Fields.ItemById(bindRtfId);
			string localValue = localTable.GetFldValue<string>("F" + bindField.Id.ToString(), 0, false);
			string dbValue = rs.get_fieldsText(bindField.Name);
			// Example: binds 31 and 32, local F31 "A" against stored "A", then local F32 "B"
			// against stored "C": the loop stops at 32 and returns true.
			changed = localValue != dbValue;
			if (changed)
			{
				break;
			}
		}
		return changed;
	}
	private void _createLocalData(ESRtTables rtts, string rtfIds, string wiIds, string datas, ref bool autoId, ref bool bLocalData, bool updData = true)
	{
		string item = string.Format("b.wiId in ('{0}')", wiIds.Replace(",", "','"));
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.LoadXml(datas);
		XmlElement documentElement = xmlDocument.DocumentElement;
		foreach (ESRtTable esrtTable in rtts)
		{
			foreach (ESRtField esrtField in esrtTable.Fields)
			{
				_ = (XmlElement)documentElement.SelectSingleNode(string.Format("Data[@Id={0}]", esrtField.Id));
			}
		}
	}
	/// <summary>
	/// Checks every supplied key against the template before it writes anything, then copies all
	/// records in one local transaction.
	/// </summary>
	private void _CreateLocalDataBatch(string[] arrRcId, string[] arrWiId, string rtId, int userId, Dictionary<int, string> hInputFldValue = null, List<CESType_FldInitOnNewCase> fldsInit = null, bool dataFromSnapShot = false)
	{
		if (hInputFldValue != null)
		{
			foreach (int key in hInputFldValue.Keys)
			{
				if (this.m_oTabs.FindFld(key) == null)
				{
					this.ThrowError(string.Format("There is no field with rtfId of {0} on template {1}", key, rtId));
				}
			}
		}
		this.m_oDba2Local.BeginTrans();
		for (int i = 0; i < arrWiId.Length; i = i + 1)
		{
			string rcId = arrRcId[i];
			string wiId = arrWiId[i];
			string kk = wiId;
			// With the snapshot flag set, the wiId is passed so that the record is read with its
			// work item; otherwise an empty string is passed.
			this._readData2local_rc(kk, rtId, rcId, dataFromSnapShot ? wiId : "", false, false);
			this.m_oESPic.Db2Local_(CESEnum_PicOrLink.ePic, kk, rcId, "", "", false, false, false, false);
			this.m_oESPic.Db2Local_(CESEnum_PicOrLink.eLink, kk, rcId, "", "", false, false, false, false);
			if (hInputFldValue != null)
			{
				ESRtField field = null;
				string sql = "";
				CLDBCommon.cESParams cESParams = new CLDBCommon.cESParams();
				string value = "";
				foreach (int key in hInputFldValue.Keys)
				{
					value = hInputFldValue[key];
					field = this.m_oTabs.FindFld(key);
					if (field == null)
					{
						this.ThrowError(string.Format("There is no field with rtfId of {0} on template {1}", key, rtId));
					}
					// Table and column names come from the numeric field ids, while the value and
					// kk are bound as parameters.
					sql = "update T{0} set F{1}=? where kk=?";
					sql = string.Format(sql, field.RttId, field.Id);
					cESParams.Clear();
					DBHelper.SetCol(ref cESParams, "v", value, DBHelper.BaseType2DataType(field.BaseType, field.L, field.D), false, null, false, -1);
					DBHelper.SetCol(ref cESParams, "kk", kk, (CLDBCommon.ESDataTypes)1, false, null, false, -1);
					this.m_oDba2Local.ExecSql(ref sql, cESParams, "", false, 1, 0);
				}
			}
		}
		this.m_oDba2Local.CommitTrans();
		if (fldsInit == null)
		{
			// When no list is given, it is fetched with false as the last argument, whereas
			// DealWis fetches its list with true.
			fldsInit = this.case_InitData_getRs(rtId, this.m_oFillProp.fldsHasAuth, false);
		}
		if (hInputFldValue != null)
		{
			foreach (int key in hInputFldValue.Keys)
			{
				// Supplied fields are removed from the caller's list; a forward loop removes only
				// the first match.
				for (int j = 0; j < fldsInit.Count; j = j + 1)
				{
					if (fldsInit[j].rtfId == key)
					{
						fldsInit.RemoveAt(j);
						break;
					}
				}
			}
		}
		string changedFlds = "";
		// Initial filling runs only when fldsHasAuth is not empty, in a second local transaction.
		if (!string.IsNullOrEmpty(this.m_oFillProp.fldsHasAuth))
		{
			this.m_oDba2Local.BeginTrans();
			for (int k = 0; k < arrWiId.Length; k = k + 1)
			{
				string rcId = arrRcId[k];
				string wiId = arrWiId[k];
				string kk = wiId;
				// changedFlds is one variable shared across all items, so its contents build up
				// over the batch.
				this.case_initData_fill(rtId, kk, userId, this.m_oFillProp.fldsHasAuth, this.m_oConnState.loginInfo.sesId, rcId, ref changedFlds, wiId, fldsInit);
			}
			this.m_oDba2Local.CommitTrans();
		}
	}
	/// <summary>
	/// Handles a single record: it reads the record locally, writes the supplied values, removes
	/// them from the init list, fills the initial data and then loads pictures and links; unlike
	/// the batch version it opens no local transaction.
	/// </summary>
	private void _CreateLocalData(string kk, string rtId, string sRcId, string sWiId, int userId, Dictionary<int, string> hInputFldValue = null, List<CESType_FldInitOnNewCase> fldsInit = null, bool dataFromSnapShot = false)
	{
		if (fldsInit == null)
		{
			fldsInit = this.case_InitData_getRs(rtId, this.m_oFillProp.fldsHasAuth, false);
		}
		this._readData2local_rc(kk, rtId, sRcId, dataFromSnapShot ? sWiId : "", false, false);
		if (hInputFldValue != null && hInputFldValue.Count > 0)
		{
			ESRtField esrtField = null;
			string sql = "";
			CLDBCommon.cESParams cESParams = new CLDBCommon.cESParams();
			string v = "";
			foreach (int key in hInputFldValue.Keys)
			{
				v = hInputFldValue[key];
				esrtField = this.m_oTabs.FindFld(key);
				if (esrtField == null)
				{
					this.ThrowError(string.Format("There is no field with rtfId of {0} on template {1}", key, rtId));
				}
				sql = "update T{0} set F{1}=? where kk=?";
				sql = string.Format(sql, esrtField.RttId, esrtField.Id);
				cESParams.Clear();
				DBHelper.SetCol(ref cESParams, "v", v, DBHelper.BaseType2DataType(esrtField.BaseType, esrtField.L, esrtField.D), false, null, false, -1);
				DBHelper.SetCol(ref cESParams, "kk", kk, (CLDBCommon.ESDataTypes)1, false, null, false, -1);
				this.m_oDba2Local.ExecSql(ref sql, cESParams, "", false, 1, 0);
				for (int i = 0; i < fldsInit.Count; i = i + 1)
				{
					if (fldsInit[i].rtfId == key)
					{
						fldsInit.RemoveAt(i);
						break;
					}
				}
			}
		}
		string sysMemo = "";
		if (!string.IsNullOrEmpty(this.m_oFillProp.fldsHasAuth))
		{
			this.case_initData_fill(rtId, kk, userId, this.m_oFillProp.fldsHasAuth, this.m_oConnState.loginInfo.sesId, sRcId, ref sysMemo, sWiId, fldsInit);
		}
		// Keys that start with "rc" skip the picture and link copy.
		if (!kk.StartsWith("rc"))
		{
			this.m_oESPic.Db2Local_(CESEnum_PicOrLink.ePic, kk, sRcId, "", "", false, false, false, false);
			this.m_oESPic.Db2Local_(CESEnum_PicOrLink.eLink, kk, sRcId, "", "", false, false, false, false);
		}
	}
	/// <summary>
	/// Parses XML in the same way as DealWis, first value wins, then works out the snapshot flag
	/// from sWiId's work item; an empty sWiId leaves the flag false.
	/// </summary>
	private void _CreateLocalData(string kk, string rtId, string sRcId, string sWiId, int userId, string datas = "", List<CESType_FldInitOnNewCase> fldsInit = null)
	{
		Dictionary<int, string> dictionary = new Dictionary<int, string>();
		if (!string.IsNullOrEmpty(datas))
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(datas);
			XmlElement documentElement = xmlDocument.DocumentElement;
			foreach (object obj in documentElement.ChildNodes)
			{
				XmlElement node = (XmlElement)obj;
				int nodeAttr = Pubfunc.getNodeAttr(node, "Id", 0);
				if (!dictionary.ContainsKey(nodeAttr))
				{
					string nodeAttr2 = Pubfunc.getNodeAttr(node, "v", "");
					dictionary.Add(nodeAttr, nodeAttr2);
				}
			}
		}
		bool flag = false;
		if (!string.IsNullOrEmpty(sWiId))
		{
			cWorkItemRepo workItemRepo = new cWorkItemRepo();
			workItemRepo.Connect(this.m_oDba);
			cWorkItem cWorkItem2 = workItemRepo._GetOne(sWiId);
			flag = (cWorkItem2.State1 == CESEnum_wiState1.wiState_Save || cWorkItem2.First == 1);
		}
		this._CreateLocalData(kk, rtId, sRcId, sWiId, userId, dictionary, fldsInit, flag);
	}
	/// <summary>
	/// Merges rtfs lists from ES_v_WftRtfId and the rtfIds tied to the template's rules into one
	/// comma-separated item set; both queries reuse the same rtId parameter.
	/// </summary>
	private void _case_FillLocalData(string rtId, string wiIds, string datas, ref bool bLocalData, ref bool bNewId, ref bool updData)
	{
		string item = "";
		CLDBCommon.IESRecordset result = null;
		string sql = "";
		CLDBCommon.cESParams cESParams = new CLDBCommon.cESParams();
		DBHelper.SetCol(ref cESParams, "rtId", rtId, (CLDBCommon.ESDataTypes)1, false, null, false, -1);
		sql = "select rtfs from ES_v_WftRtfId where rtId=?";
		result = this.m_oDba.ExecQuery(sql, cESParams, "", 0, 0, 0);
		if (result == null)
		{
			this.ThrowError(this.m_oDba.errDescription);
		}
		while (!result.eof)
		{
			Pubfunc.f_mergeSet(result.get_fieldsText("rtfs", ""), ref item, ',');
			result.MoveNext();
		}
		sql = "select a.rtfId from ES_RuleRel_Rtfs a,ES_Rules b where b.rtId= ? and a.ruleId = b.ruleId";
		result = this.m_oDba.ExecQuery(sql, cESParams, "", 0, 0, 0);
		if (result == null)
		{
			this.ThrowError(this.m_oDba.errDescription);
		}
		while (!result.eof)
		{
			Pubfunc.f_mergeSet(result.get_fieldsInt("rtfId", 0).ToString(), ref item, ',');
			result.MoveNext();
		}
		ESRtTables rtts = this._Case_GetTabs_(rtId);
		this._createLocalData(rtts, item, wiIds, datas, ref bNewId, ref bLocalData, updData);
	}
	private void _CommitWorkItems(ref string wiIds, int userId, bool bLocalData, bool tempSave = false, bool AutoCommit = false, bool initData = false, string FWiIds = "")
	{
		new cWorkItemRepo().JoinTrans(this);
	}
}
