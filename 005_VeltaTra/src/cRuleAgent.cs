/*
 * Runs data rules for a case. Rules are queued by application order, each rule's XML spec becomes
 * parameterised SQL, and the result is either read into a local case store or run as write
 * statements against the server. Callers connect and call InitForApp to load the case context into
 * m_tCaseInfo, then append rules and Pop them one at a time. Query rules go to ApplyQry and other
 * rules to Exec_. Spec parsing fills a parameter set from case info, input variables, user info
 * and current local field values, and creates the temp tables listed under rtts. Query results
 * fill local destination, dropdown, picture and link tables inside one local transaction, and
 * write rules can be repeated on work-item copy tables.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using CLDBCommon;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

public class cRuleAgent : BaseDBOperator
{

	/// <summary>
	/// Base of this class's error codes. Exec_ raises cstErrStart + 5 when a rule has no spec, and
	/// ErrCode.spec_error equals this base plus one.
	/// </summary>
	private const int cstErrStart = 37200;
	/// <summary>
	/// Multi-character separator between "db|number" entries in the picture and link lists.
	/// ApplyFill_getV builds these lists and MakePicOrLinkArrV splits them again.
	/// </summary>
	private const string cstSplit = "*+-=";
	/// <summary>
	/// Query rule being applied. Pop sets it only when the popped rule is a cRuleQry and sets it to
	/// null otherwise. ApplyQry, the fill methods and _GetDestTable read it without a null check,
	/// so Pop must have produced a query rule first. When it is set, parseSpec_ uses its distinct
	/// flag instead of the caller's.
	/// </summary>
	private cRuleQry m_oRuleNow;
	/// <summary>
	/// Schema of the local destination table for the current query rule. _GetDestTable rebuilds it
	/// on every ApplyQry run, and ApplyFill_1_ or ApplyFill_n_ fills it.
	/// </summary>
	private BOTable m_oDestLocalTable;
	/// <summary>
	/// Local accessor that _GetLocalDba creates on first use and reuses afterwards; every local
	/// fill joins its transaction.
	/// </summary>
	private CLDBCommon.IDBAccessor m_oLocalDba;

	#region api for outside
	public bool IsEmpty
	{
		get
		{
			// True when no rule is left in the queue; rules already popped are tracked separately
			// and do not count.
			return m_oRulesWaiting.Count == 0;
		}
	}
	public string InputVar
	{
		set
		{
			// Assigning replaces all input variables, and null or empty simply clears them.
			m_hInputVar.Clear();
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			string[] array;
			// Items are split on InputVarSpiltChar1, then each into name and value on
			// InputVarSpiltChar2. With the default separators, "a:1,b:2" gives a=1 and b=2, an
			// item "c" without a colon is skipped, and "d:1:2" keeps only "1". A repeated name
			// makes Dictionary.Add throw.
			array = value.Split(new string[] { InputVarSpiltChar1 }, System.StringSplitOptions.None);
			foreach (string item in array)
			{
				string[] s = item.Split(new string[] { InputVarSpiltChar2 }, System.StringSplitOptions.None);
				if (s.Length > 1)
				{
					m_hInputVar.Add(s[0], s[1]);
				}
			}
		}
	}
	public void AppendInputVar(string name, string value)
	{
		// Overwrites an existing variable instead of throwing, unlike the InputVar setter.
		if (m_hInputVar.ContainsKey(name))
		{
			m_hInputVar[name] = value;
			return;
		}
		m_hInputVar.Add(name, value);
	}
	public void ClearUserInfo()
	{
		m_hUserInfo.Clear();
	}

	public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
	{
		// Delegates to the four-argument Connect overload. If that leaves a local database key
		// set, the local store that serves local table definitions is connected with the same
		// state.
		Connect(st, otherDB, localDbKey, "");

		if (!string.IsNullOrEmpty(m_sLocalDbKey))
		{
			m_oSqliteDB.Connect(st, m_sLocalDbKey);
		}
	}

	public void InitForApp(string rtId = "", int userId = 0, string rcId = "", string kk = "", string taskName = "", ESRtTables rtts = null, cRules rules = null,bool getRuleCycle = true)
	{
		// Each argument overwrites case info only when given, so repeated calls keep earlier
		// values; an empty rtId skips both the rule-cycle and the table-definition lookups.
		if (!string.IsNullOrEmpty(rtId))
		{
			m_tCaseInfo.rtId = rtId;
			// Rule-cycle mode decides whether Pop records applied rules and whether AppendRuleObj
			// ignores application order.
			if (getRuleCycle)
			{
				_getRuleCycle(rtId);

			}
			// Supplied table definitions spare the repository lookup in _getESTables.
			if (rtts != null)
			{
				m_tCaseInfo.estables = rtts;
			}
			else
			{
				_getESTables(rtId);
			}
		}

		// Zero keeps the current case user, which is how AnswerIsTrue avoids resetting it.
		if (userId != 0 && userId != m_tCaseInfo.userId)
		{
			m_tCaseInfo.userId = userId;
		}

		if (!string.IsNullOrEmpty(rcId))
		{
			m_tCaseInfo.rcId = rcId;
		}

		if (!string.IsNullOrEmpty(kk))
		{
			m_tCaseInfo.kk = kk;
		}

		if (!string.IsNullOrEmpty(taskName))
		{
			m_tCaseInfo.taskName = taskName;
		}

		if (rules != null)
		{
			m_tCaseInfo.Rules = rules;
		}
	}

	private void _getESTables(string rtId)
	{
		ESRtTables rtts = null;
		ESRtTableRepo rtRepo = new ESRtTableRepo();

		// Without a local database key the definitions come through the server connection,
		// otherwise from the local store.
		if (string.IsNullOrEmpty(m_sLocalDbKey))
			rtRepo.Connect(m_oConnState);
		else
			rtRepo.ConnectLocal(m_sLocalDbKey);

		rtts = rtRepo.GetRtTablesOnRt(rtId, true);

		// A missing definition set stops initialisation with the repository's error text.
		if (rtts == null)
			throw new ESProgException(rtRepo.ErrDescription);

		m_tCaseInfo.estables = rtts;

	}

	private void _getRuleCycle(string rtId)
	{
		var tctRepo = new cTmpRepo();
		cTmp tctNode = null;
		// On the server the template row is read by id. Locally, a node carrying only the id is
		// filled in place by GetProp_Local.
		if (string.IsNullOrEmpty(m_sLocalDbKey))
		{
			tctRepo.Connect(m_oConnState);
			tctNode = tctRepo.GetOne(rtId, CESEnum_KeyName.esById);
		}
		else
		{
			tctNode = new cTmp();
			tctNode.RtId = rtId;
			tctRepo.GetProp_Local(m_sLocalDbKey, ref tctNode);
		}

		// Stored in case info so Pop and AppendRuleObj can switch behaviour.
		m_tCaseInfo.ruleCycle = tctNode.Prop.RuleCycle;

	}

	#endregion


	public CLDBCommon.IESRecordset ApplySimple(string spec, int pageSize = 0, int pageNo = 1, string whereAppend = "", string ordBy = "", string rtId = "", string kk = "", ESRtTables rtts = null, bool distinctFromSelf = true)
	{
		// The login user is passed on every call, so the case user follows the current login.
		InitForApp(rtId, m_oConnState.loginInfo.userId, "", kk, "", rtts);

		// This overload discards the total row count.
		int totalRowCount = 0;

		return getRecordSet_(spec,ref totalRowCount, pageSize, pageNo, whereAppend, ordBy, "", false, false, false, distinctFromSelf);
	}
	public CLDBCommon.IESRecordset ApplySimple(string spec, ref int totalRowCount, int pageSize = 0, int pageNo = 1, string whereAppend = "", string orderBy = "", string rtId = "", string kk = "", bool notUseOffset = false)
	{
		InitForApp(rtId, m_oConnState.loginInfo.userId, "", kk);

		return getRecordSet_(spec,ref totalRowCount, pageSize, pageNo, whereAppend, orderBy,"",false,false, notUseOffset);
	}
	/// <summary>
	/// Central read path. It builds cax tables when asked, parses the spec, puts in the case id,
	/// adds extra filtering and ordering, fills parameters and returns one page. ApplySimple,
	/// ApplyQry, TestRuleQry, AnswerIsTrue and ExecuteCaxWriter all read through it. User-input
	/// errors pass through unchanged; any other failure is rethrown as ESProgException prefixed
	/// with the method name.
	/// </summary>
	private CLDBCommon.IESRecordset getRecordSet_(string specXml,ref int rowCount, int pageSize = 0, int pageNo = 1, string whereAppend = "", string ordBy = "", string caxLocalDb = "", bool appendOrdBy = false,bool appendOrdByBefore = false, bool notUseOffset = false, bool distinctFromSelf = true)
	{
		try
		{
			string sql = "";
			CLDBCommon.cESParams arrW = new CLDBCommon.cESParams();
			if (!string.IsNullOrEmpty(caxLocalDb))
			{
				// Cax tables must exist before parsing because the spec SQL reads them; a failure
				// reports the error recorded on this object.
				if (!makeCaxTab_(m_oDba, specXml, caxLocalDb))
					throw new ESProgException(this.ErrDescription);
			}

			cSpecInfo specInfo = new cSpecInfo();
			// Parsing also fills arrW and creates the temp tables named under rtts, so it must
			// come before MakeSql.
			parseSpec_(specXml, ref specInfo, ref arrW,false,false,distinctFromSelf);
			sql = specInfo.sql;
			if (string.IsNullOrEmpty(sql))
			{
				throw new ESProgException("there is no sql in spec node.");
			}

			// The case id is inlined as a quoted literal with single quotes doubled; rcId O'B
			// becomes 'O''B'.
			sql = sql.Replace("@rcid", "'" + m_tCaseInfo.rcId.Replace("'", "''") + "'");

			if (!string.IsNullOrEmpty(whereAppend))
			{
				_getSql_AddWhere(ref sql, whereAppend);
			}

			if (!string.IsNullOrEmpty(ordBy))
			{
				// For Oracle, an ordering that mentions rn is left out here. The rn column is
				// added only by the wrapping select built below for match specs.
				if ((!DBHelper.IsOracle(specInfo.dbType) || (ordBy.IndexOf("rn") <= -1)))
				{
					// A trailing ";set nocount off;" is removed before ordering and put back
					// afterwards, so the order by clause lands on the select and not after that
					// statement.
					bool b0 = sql.EndsWith(";set nocount off;");
					if (b0)
					{
						sql = sql.Replace(";set nocount off;", "");
					}
					_getSql_AddOrd(ref sql, ordBy, appendOrdBy, appendOrdByBefore);
					if (b0)
					{
						sql = sql + ";set nocount off;";
					}
				}
			}

			// Parameters are substituted only after all text splicing, so spliced fragments may
			// carry parameter markers as well.
			sql = SqlHelper.MakeSql(sql, arrW, DBMSType2, specInfo.dsName, false, DBHelper.IsOracle(specInfo.dbType));

			if (DBHelper.IsOracle(specInfo.dbType) && specInfo.hasMatchOp)
			{
				// For match specs the result is joined to the spec's temp table and rn is taken
				// from it, with the DBMS null function giving 0 where it is null.
				sql = $"select a.*,{SqlHelper.IsNullFunc(DBMSType2)}(b.rn,0) as rn from ({sql}) a, {specInfo.tempTabName} b where {specInfo.matchRtfIds}";
			}

			// Paging is delegated to SqlHelper.getPageData, and rowCount comes back from it;
			// ApplyQry reports that value as totalNo.
			return SqlHelper.getPageData(m_oDba, sql, pageSize, pageNo, ref rowCount, st.dbMajorVersion, true, notUseOffset);
		}
		catch (ESUserInputException exp1)
		{
			throw exp1;
		}
		catch (Exception exp)
		{
			// A failure mentioning STRING_AGG on a server below that major version is reported
			// with a localised message naming the aggregate function instead of the raw error
			// text.
			if (exp.Message.Contains("STRING_AGG") && st.dbMajorVersion < 868)
			{
				string msg = ResourceExternal.LoadResString("R35635", "函数 @ 需要 SQL Server 2017 及以上版本支持");
				string category = ResourceExternal.LoadResString("R6162", "字符串聚合");
				throw new ESProgException(string.Concat("Error in cRuleAgent.getRecordset_: ", ResourceExternal.ErrMsg(msg, category)));
			}

			throw new ESProgException(string.Concat("Error in cRuleAgent.getRecordset_: " , exp.Message));
		}

	}
	/// <summary>
	/// Adds a filter to a query. If a where clause exists, the new condition goes first, joined by
	/// and; otherwise a where clause is inserted before group by, else before order by, else at the
	/// end. "select a from t where x=1" with "y=2" gives "select a from t where y=2 and x=1". Each
	/// search takes the first match anywhere in the text, including inside subqueries.
	/// </summary>
	private void _getSql_AddWhere(ref string sql, string whereAppend)
	{
		if (_insertSomthingIntoString(ref sql, " where ", (whereAppend + " and ")))
		{
			return;
		}
		if (_insertSomthingIntoString(ref sql, " group by ", (" where " + whereAppend), true))
		{
			return;
		}
		if (_insertSomthingIntoString(ref sql, " order by ", (" where " + whereAppend), true))
		{
			return;
		}
		sql = sql + " where " + whereAppend;
	}
	/// <summary>
	/// Searches without regard to case for the first match. If it is absent, the method returns
	/// false and leaves str unchanged; a match at index 0 is also treated as absent. insertStr goes
	/// just before the match or, by default, just after it.
	/// </summary>
	private bool _insertSomthingIntoString(ref string str, string searchStr, string insertStr, bool insertBeforeSearchStr = false)
	{
		bool ret = false;
		int pos = str.ToLower().IndexOf(searchStr.ToLower());
		if (pos > 0)
		{
			if (insertBeforeSearchStr)
			{//insert before searchStr
				str = str.Substring(0, pos) + insertStr + str.Substring(pos);
			}
			else
			{
				str = str.Substring(0, pos + searchStr.Length) + insertStr + str.Substring(pos + searchStr.Length);
			}
			ret = true;
		}
		return ret;
	}
	/// <summary>
	/// Applies ordering. With no order by present, one is appended. Otherwise, without append the
	/// old ordering is replaced; with append and appendBefore the new keys lead; with append alone
	/// they are added at the end. For "... order by b" and "rn" these give "order by rn", "order by
	/// rn,b" and "order by b,rn".
	/// </summary>
	private void _getSql_AddOrd(ref string sql, string ordBy, bool append = false, bool appendBefore = false)
	{
		int index0 = sql.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);
		if (index0 >= 0)
		{
			string str1 = "";
			string str2 = "";
			str1 = sql.Substring(0, index0);
			str2 = sql.Substring(index0 + " order by ".Length);
			if (append)
			{
				if (appendBefore)
				{
					sql = str1 + " order by " + ordBy + "," + str2;
				}
				else
				{
					sql = sql + "," + ordBy;
				}
			}
			else
			{
				sql = str1 + " order by " + ordBy;
			}
		}
		else
		{
			sql = sql + " order by " + ordBy;
		}
	}
	private void parseSpec_(string specXml, ref cSpecInfo specInfo, ref CLDBCommon.cESParams arrW, bool tempTableCreated = false, bool formDataInDB = false, bool distinctFromSelf = true, CLDBCommon.IDBAccessor dba = null)
	{

		try
		{
			bool usedb_ = !formDataInDB;
			if (string.IsNullOrEmpty(m_tCaseInfo.kk))
				usedb_ = false;
			System.Xml.XmlElement rootNode = _getSpecNode(specXml, usedb_);


			specInfo.Load(rootNode);


			makeParams_(rootNode, ref arrW);
			if (!tempTableCreated)
			{
				bool _distinctFromSelf = distinctFromSelf;
				// A current query rule overrides the distinct flag passed in.
				if(this.m_oRuleNow!=null)
				{
					_distinctFromSelf = this.m_oRuleNow.IsDistinctFromSelf;
				}
				makeRepTab_(rootNode, Enum_RuleType.eRuleQry, _distinctFromSelf, dba);
			}
		}
		catch (ESUserInputException exp0)
		{
			throw exp0;
		}
		catch (System.Exception exp)
		{
			// Everything except user-input errors is wrapped with this method's name.
			throw new ESProgException("Error in cRuleAgent.parseSpec_: " + exp.Message);
		}
	}

	/// <summary>
	/// Same steps as the cSpecInfo overload, but only the sql attribute is returned and the rule
	/// type is passed on to temp-table creation. Here ESProgException passes through unchanged,
	/// while user-input errors from _getSpecNode are wrapped like any other failure.
	/// </summary>
	internal void parseSpec_(string specXml, ref string finalSql, ref CLDBCommon.cESParams arrW, bool tempTabCreated = false, bool formDataInDB = false,  bool distinctFromSelf = true,  CLDBCommon.IDBAccessor dba = null, Enum_RuleType ruleType = Enum_RuleType.eRuleQry)
	{
		try
		{
			bool usedb_ = !formDataInDB;
			if (string.IsNullOrEmpty(m_tCaseInfo.kk))
				usedb_ = false;
			System.Xml.XmlElement rootNode = _getSpecNode(specXml, usedb_);
			finalSql = Pubfunc.getNodeAttr(rootNode, "sql", "");
			makeParams_(rootNode, ref arrW);
			if (!tempTabCreated)
			{
				bool _distinctFromSelf = distinctFromSelf;
				if (this.m_oRuleNow != null)
				{
					_distinctFromSelf = this.m_oRuleNow.IsDistinctFromSelf;
				}
				makeRepTab_(rootNode, ruleType, _distinctFromSelf, dba);
			}
		}
		catch (ESProgException exp0)
		{
			throw exp0;
		}
		catch (System.Exception exp)
		{
			throw new ESProgException("Error in cRuleAgent.parseSpec_: " + exp.Message);
		}
	}
	/// <summary>
	/// Fills arrW with one value per child of params, chosen by its paramsymbol. Current field
	/// values of the case are fetched once up front by _getSimpleFldsV. A spec without params, or
	/// with an empty params element, adds nothing.
	/// </summary>
	private void makeParams_(System.Xml.XmlElement specNode, ref CLDBCommon.cESParams arrW)
	{
		System.Xml.XmlElement paramsRoot = (System.Xml.XmlElement)specNode.SelectSingleNode("params");
		if (paramsRoot == null)
			return;
		if (paramsRoot.ChildNodes.Count == 0)
			return;

		Dictionary<string, ESType_simpleFld> simpleFldsV = new Dictionary<string, ESType_simpleFld>();
		_getSimpleFldsV(paramsRoot, ref simpleFldsV);

		Enum_ParamType paramSymbol_type = Enum_ParamType.esParamRtfId;
		Enum_ExpDataType paramBaseType = Enum_ExpDataType.esDTypeNone;
		string paramName = "";
		string desc = "";
		string paramName_fld = "";
		ESType_simpleFld simpleFld;
		object fldVal = null;
		bool fldVal_isnull = false;
		foreach (System.Xml.XmlElement paramNode in paramsRoot.ChildNodes)
		{
			// The four parsed values are reused across iterations, and each call overwrites all of
			// them.
			_parseParam(paramNode, ref paramSymbol_type, ref paramBaseType, ref paramName, ref desc);
			switch (paramSymbol_type)
			{
				case Enum_ParamType.esParamUser:
					// User info is reloaded for every user parameter and then looked up by
					// parameter name, ignoring case; an unknown name makes the indexer throw.
					f_getUserInfo(m_tCaseInfo.userId, false, m_oConnState.loginInfo.sesId);
					DBHelper.SetColObject(ref arrW, paramName, m_hUserInfo[paramName], DBHelper.ConvertExpType2DataType((int)paramBaseType));
					break;
				case Enum_ParamType.esParamTaskName:
					DBHelper.SetCol(ref arrW, paramName, m_tCaseInfo.taskName, ESDataTypes.esText);
					break;
				case Enum_ParamType.esParamInputVar:
					// Input variables are keyed by the desc attribute, not by the parameter name,
					// and a missing variable is passed as a null value.
					if (m_hInputVar.ContainsKey(desc))
					{
						fldVal_isnull = false;
						fldVal = m_hInputVar[desc];
					}
					else
					{
						fldVal_isnull = true;
						fldVal = "";
					}

					DBHelper.SetColObject(ref arrW, paramName, fldVal, DBHelper.ConvertExpType2DataType((int)paramBaseType), fldVal_isnull);
					break;
				case Enum_ParamType.esParamRtfId:
					// A parameter named "{F12}" is looked up under "F12", which is the key
					// _getSimpleFldsV gives the field with rtfId 12.
					paramName_fld = paramName.Substring(1, paramName.Length - 2);
					simpleFld = simpleFldsV[paramName_fld];
					//didn't change its data type even if the encrypt state was changed by user.
					//because the src text may be readed from stream reader such as excel worksheet with type 'numeric'.
					//and the encrpted text can never been converted to numeric.
					DBHelper.SetColObject(ref arrW, paramName, simpleFld.v, simpleFld.dataType, simpleFld.IsNull);
					break;
				case Enum_ParamType.esParamRcId:
					DBHelper.SetCol(ref arrW, paramName, m_tCaseInfo.rcId, ESDataTypes.esText);
					break;
				case Enum_ParamType.esParamUserId:
					DBHelper.SetCol(ref arrW, paramName, m_tCaseInfo.userId, ESDataTypes.esText);
					break;
				case Enum_ParamType.esParamNow:
					// Now and today pass database function text from dbFuncSpec instead of a
					// client-side clock value.
					DBHelper.SetCol(ref arrW, paramName, dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), ESDataTypes.esDate, false, null, true);
					break;
				case Enum_ParamType.esParamToday:
					DBHelper.SetCol(ref arrW, paramName, dbFuncSpec(CESEnum_dbFunc.dbfSysDate), ESDataTypes.esDate, false, null, true);
					break;
				case Enum_ParamType.esParamAppId:
					DBHelper.SetCol(ref arrW, paramName, m_oConnState.loginInfo.appId, ESDataTypes.esInt);
					break;
				case Enum_ParamType.esParamWebApiBody:
					// Only the parameter carrying the web API body's reserved name gets an empty
					// text; other parameters of this kind stay unset.
					if(paramName == cRuleBase.cst_SysVar_WebApiBody)
						DBHelper.SetCol(ref arrW, paramName, "", ESDataTypes.esText);
					break;
				case Enum_ParamType.esParamProcParams:
					DBHelper.SetCol(ref arrW, paramName, m_tCaseInfo.procParams, ESDataTypes.esText, false, null, true);
					break;
				default:
					break;
			}
		}
	}
	/// <summary>
	/// Creates one temp table per t element under rtts through ESRtTableRepo.CreateTempTable. Each
	/// call gets the table id, the field ids joined by commas, the case key, the head mark, the
	/// distinct flag, the local key and the cn flag. It also gets whether the rule creates cases or
	/// documents, a transaction flag and the encrypt flag. A repository failure becomes a
	/// user-input error.
	/// </summary>
	private void makeRepTab_(System.Xml.XmlElement specNode,Enum_RuleType ruleType = Enum_RuleType.eRuleQry,  bool distinctFromSelf = true, CLDBCommon.IDBAccessor dba = null,bool doEncrypt = false)
	{
		System.Xml.XmlNode rttsNode = (System.Xml.XmlNode)specNode.SelectSingleNode("rtts");
		if (rttsNode == null)
			return;
		if (rttsNode.ChildNodes.Count == 0)
			return;

		int useTrans = -1;
		int rttId = 0, rtfId = 0;
		bool hasSystemFld = false;
		bool hasChanged = false;
		int headMark = 0;
		ESRtTableRepo rtRepo = new ESRtTableRepo();
		// Temp tables go to the accessor passed in when there is one, otherwise to this object's
		// main accessor.
		CLDBCommon.IDBAccessor dba_ = dba==null? this.m_oDba :dba;

		string fldIdList = "";
		foreach (System.Xml.XmlElement dataTabNode in rttsNode.ChildNodes)
		{
			rttId = Pubfunc.getNodeAttr(dataTabNode, "id", 0);
			// A missing headMark is passed as -1.
			headMark = Pubfunc.getNodeAttr(dataTabNode, "headMark", -1);
			fldIdList = "";
			hasChanged = false;
			foreach (System.Xml.XmlElement fldNode in dataTabNode.ChildNodes)
			{
				rtfId = Pubfunc.getNodeAttr(fldNode, "id", 0);
				// Field id 0 marks a system field, which is flagged instead of listed. Fields with
				// ids 0, 15 and 16 give the list "15,16".
				if (rtfId == 0)
					hasSystemFld = true;
				if (rtfId != 0)
					fldIdList = fldIdList + "," + rtfId.ToString();
				// A field named cn sets the flag passed to the repository.
				if (Pubfunc.getNodeAttr(fldNode, "name", "") == "cn")
					hasChanged = true;
			}
			if(!string.IsNullOrEmpty(fldIdList))
				fldIdList = fldIdList.Substring(1);

            // useTrans is -1 when the attribute is absent; _GetTempTableDef writes 0 for tables
            // taken from rules that run with UseTrans 0.
            useTrans = -1;
            if (dataTabNode.HasAttribute("useTrans"))
                useTrans = int.Parse(dataTabNode.GetAttribute("useTrans"));

			if (!rtRepo.CreateTempTable(dba_, rttId, fldIdList,m_tCaseInfo.kk ,hasSystemFld,headMark, distinctFromSelf, m_sLocalDbKey, hasChanged, (ruleType == Enum_RuleType.eRuleNewCase || ruleType == Enum_RuleType.eRuleNewWord), useTrans,doEncrypt))
				throw new ESUserInputException(rtRepo.ErrDescription);
		}

	}

 
	/// <summary>
	/// Fills the shared user-info map that user parameters and GetIndexSpec_ read.
	/// </summary>
	private void f_getUserInfo(int userId, bool getCurrentDate = false,string sesId = "")
	{
		RulePubFunc.f_getUserInfo(ref m_hUserInfo, m_oDba, userId, getCurrentDate, sesId);
	}
	/// <summary>
	/// Strips braces from a system variable name. "{X}" gives "X", a name without a leading brace
	/// is returned as it is, and null or empty gives an empty string.
	/// </summary>
	private string _getSysVarFldAlias(string sysVarCstName)
	{
		if(string.IsNullOrEmpty(sysVarCstName)) 
			return "";

		string v0 = sysVarCstName;
		if (v0.Substring(0, 1) == "{")
		{
			v0 = v0.Substring(1, v0.Length - 2);
		}
		return v0;
	}
	/// <summary>
	/// Reads the case's current values for fields referenced by field parameters. It lists those
	/// fields from ES_v_Rtfs ordered by table id and adds one typed F column per field to a local
	/// table named T plus the table id. It then reads that table's row for the case key and stores
	/// each F value under its column name. Encrypted columns go through DBHelper.DataEncryptSM4 and
	/// keep their declared type, which the note in makeParams_ relies on.
	/// </summary>
	private void _getSimpleFldsV(System.Xml.XmlElement paramsRoot, ref Dictionary<string, ESType_simpleFld> simpleFldsV)
	{
		System.Xml.XmlNodeList paramNodes = paramsRoot.SelectNodes(string.Format("*[@paramsymbol={0}]",((int)Enum_ParamType.esParamRtfId)));
		if (paramNodes.Count == 0)
			return;


		Enum_ParamType paramSymbol_type = Enum_ParamType.esParamRtfId;
		Enum_ExpDataType paramBaseType = Enum_ExpDataType.esDTypeNone;
		string desc = "";
		string paramName = "";
		BOTable nTable = new BOTable();
		nTable.ConnectLocal(m_sLocalDbKey);
		nTable.SetTableName("ES_v_Rtfs");
		nTable.AddField("RttId", CLDBCommon.ESDataTypes.esInt);
		nTable.AddField("RtfId", CLDBCommon.ESDataTypes.esInt);
		nTable.AddField("BaseType", CLDBCommon.ESDataTypes.esInt);
		nTable.AddField("D", CLDBCommon.ESDataTypes.esInt);
		nTable.AddField("L", CLDBCommon.ESDataTypes.esInt);
		nTable.AddField("DataEncrypt", ESDataTypes.esInt);

		bool firstValue = true;
		int rtfId = 0;
		foreach (System.Xml.XmlElement paramNode in paramNodes)
		{
			// The last two arguments are passed swapped, so desc here receives the paramname
			// attribute. For paramname "{F12}", the substring from index 2 with length three gives
			// rtfId 12.
			_parseParam(paramNode, ref paramSymbol_type, ref paramBaseType, ref desc,ref paramName);
			rtfId = int.Parse(desc.Substring(2, desc.Length - 3));
			if (firstValue)
			{
				// The first id starts an in filter, and later ids are added to the same list.
				nTable.SetFilter("RtfId", rtfId, "in");
				firstValue = false;
			}
			else
			{
				nTable.AddValue2Filter("RtfId", rtfId);
			}
		}
		if (!nTable.GetList(true, "", "RttId"))
			throw new ESProgException(nTable.ErrDescription);

		string rttId = "";

		string rttId_pre = "";
		string fldAlias = "";
		ESType_simpleFld simple = new ESType_simpleFld();
		BOTable tmpTable = null;
		for (int i = 0; i < nTable.RecordNum; i++)
		{
			// Rows arrive sorted by table id, so a change of id closes the previous table. Its row
			// is read and its values stored before a new local table is started.
			rttId = "T" + nTable.GetFldText("RttId", i);
			if (rttId != rttId_pre)
			{
				if (tmpTable != null)
				{
					tmpTable.SetFilter("kk", m_tCaseInfo.kk);
					tmpTable.GetOne();
					foreach (BOFld fld in tmpTable.Flds.Values)
					{
						if (fld.FldName.Substring(0, 1) != "F")
							continue;
						simple = new ESType_simpleFld();
						simple.rtfId = int.Parse(fld.FldName.Substring(1));
						simple.dataType = fld.DataType;
						simple.v = fld.Encrypted?DBHelper.DataEncryptSM4(fld.Value(0)): fld.Value(0);
						// Add throws if two tables contribute the same F column name.
						simpleFldsV.Add(fld.FldName, simple);
					}
				}
				tmpTable = this.CreateLocalDt(rttId);
				rttId_pre = rttId;
			}

			fldAlias = "F" + nTable.GetFldText("RtfId", i);

			tmpTable.AddField(fldAlias, DBHelper.BaseType2DataType((CESEnum_BaseType)nTable.GetFldValue<int>("BaseType", i), nTable.GetFldValue<int>("L", i), nTable.GetFldValue<int>("D", i)),"","",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",0,"","",false,false,true,true,"",false,nTable.GetFldValue<int>("DataEncrypt", i)==1);
		}

		// The last table is read outside the loop, and unlike the earlier tables, a failed read
		// here raises an error.
		if (tmpTable != null)
		{
			tmpTable.SetFilter("kk", m_tCaseInfo.kk);
			if (!tmpTable.GetList(false))
				throw new ESProgException("_getSimpleFldsV: " +tmpTable.ErrDescription);
			foreach (BOFld fld in tmpTable.Flds.Values)
			{
				if (fld.FldName.Substring(0, 1) != "F")
					continue;
				simple = new ESType_simpleFld();
				simple.rtfId = int.Parse(fld.FldName.Substring(1));
				simple.dataType = fld.DataType;
				simple.v = fld.Encrypted ? DBHelper.DataEncryptSM4(fld.Value(0)) : fld.Value(0);
				simpleFldsV.Add(fld.FldName, simple);
			}
		}
	}
	/// <summary>
	/// Reads the four parameter attributes; paramsymbol and basetype default to -1 when missing.
	/// </summary>
	private void _parseParam(System.Xml.XmlElement node, ref Enum_ParamType paramType, ref Enum_ExpDataType baseType, ref string paramName, ref string desc)
	{
		paramType = (Enum_ParamType)Pubfunc.getNodeAttr(node, "paramsymbol", -1);
		baseType = (Enum_ExpDataType)Pubfunc.getNodeAttr(node, "basetype", -1);
		paramName = Pubfunc.getNodeAttr(node, "paramname", "");
		desc = Pubfunc.getNodeAttr(node, "desc", "");
	}

	/// <summary>
	/// Maps expression types to column types: number to esNumber, date to esDate, and everything
	/// else, strings included, to esText.
	/// </summary>
	private ESDataTypes _convertExpType2DataType(Enum_ExpDataType t0)
	{
		ESDataTypes ret = ESDataTypes.esText;
		switch (t0)
		{
			case Enum_ExpDataType.esDTypeNum:
				ret = ESDataTypes.esNumber;
				break;
			case Enum_ExpDataType.esDTypeString:
			case Enum_ExpDataType.esDTypeNText:
				ret = ESDataTypes.esText;
				break;
			case Enum_ExpDataType.esDTypeDate:
				ret = ESDataTypes.esDate;
				break;
			default:
				ret = ESDataTypes.esText;
				break;
		}
		return ret;
	}
	private System.Xml.XmlElement _getSpecNode(string spec, bool formDataInTempTable = true)
	{
		try
		{
			m_oXml.LoadXml(spec);
			System.Xml.XmlElement root0 = m_oXml.DocumentElement;

			if (root0.Name.ToLower()=="specs")
			{
				int usedb_ = formDataInTempTable ? 0 : 1;
				return (System.Xml.XmlElement)root0.SelectSingleNode(string.Format("spec[@usedb={0}]", usedb_));
			}
			else
			{
				return root0;
			}
		}
		catch (System.Exception exp)
		{
			throw new ESUserInputException((int)ErrCode.spec_error, exp.Message);
		}
	}


	/// <summary>
	/// Copies tables from a local cax database into the target database before a cax query runs.
	/// The spec's /spec/cax node gives the docType, whose dictionary supplies each field's type and
	/// default. Every t child becomes a table with its f fields, read from the local file and
	/// written through the target accessor's transaction. Without a cax node there is nothing to
	/// copy; failures are recorded with SetErr and return false.
	/// </summary>
	private bool makeCaxTab_(IDBAccessor dba, string spec, string caxLocalDb)
	{
		try
		{
			System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
			System.Xml.XmlElement onNode = null;
			System.Xml.XmlNodeList nodes;
			string tabName = "", fldName = "", def = "";
			int strLen = 0;
			int docType = 0;
			CLDBCommon.ESDataTypes dt0 = CLDBCommon.ESDataTypes.esText;
			BOTable tabTable = null;

			xDoc.LoadXml(spec);
			onNode = (System.Xml.XmlElement)xDoc.DocumentElement.SelectSingleNode("/spec/cax");
			if (onNode == null)
				return true;
			docType = Pubfunc.getNodeAttr(onNode, "docType", 0);
			string xStr = CaxFunc.GetCaxDD(docType);
			xDoc.LoadXml(xStr);
			System.Xml.XmlElement tabsNode = xDoc.DocumentElement;
			nodes = onNode.SelectNodes("t");
			foreach (System.Xml.XmlElement nd in nodes)
			{
				tabName = Pubfunc.getNodeAttr(nd, "name", "");

				tabTable = new BOTable();
				tabTable.SetTableName(CaxFunc.getCaxTabName_DB(tabName), CaxFunc.getLocCaxTabName(tabName, docType.ToString()));
				foreach (System.Xml.XmlElement nd1 in nd.SelectNodes("f"))
				{
					fldName = Pubfunc.getNodeAttr(nd1, "name", "");
					CaxFunc.getFieldInfo(tabName, fldName, ref dt0, ref def, ref strLen,tabsNode);
					tabTable.AddField(fldName, dt0, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, def);
				}
				tabTable.ConnectLocal(caxLocalDb, caxLocalDb);
				if (!tabTable.GetList(false))
				{
					SetErr(tabTable.ErrInfo);
					return false;
				}
				tabTable.JoinTrans(dba);
				// Create(true) builds the target table before the rows read from the local file
				// are added.
				tabTable.Create(true);
				if (!tabTable.Add2DB())
				{
					SetErr(tabTable.ErrInfo);
					return false;
				}
			}


			return true;
		}
		catch (System.Exception exp)
		{
			SetErr("Error in cRuleAgent.makeCaxTab_: " + exp.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}

	/// <summary>
	/// Caches the five local case tables on first use. Every call clears their values and filters,
	/// so each fill starts from empty buffers and fresh filters.
	/// </summary>
	private void _InitLocalTableDef()
	{
		if (m_hLocalTables.Count == 0)
		{
			string localName = "";
			localName = "case_dd";
			m_hLocalTables.Add(localName, this.m_oSqliteDB.GetLocalTable(localName));
			localName = "case_dd_rf";
			m_hLocalTables.Add(localName, this.m_oSqliteDB.GetLocalTable(localName));
			localName = "case_dd_v";
			m_hLocalTables.Add(localName, this.m_oSqliteDB.GetLocalTable(localName));
			localName = "case_pic";
			m_hLocalTables.Add(localName, this.m_oSqliteDB.GetLocalTable(localName));
			localName = "case_link";
			m_hLocalTables.Add(localName, this.m_oSqliteDB.GetLocalTable(localName));
		}
		foreach (string localTableName in m_hLocalTables.Keys)
		{
			m_hLocalTables[localTableName].ClearValuesAndFilter();
		}
	}

	private CLDBCommon.IDBAccessor _GetLocalDba()
	{
		if (m_oLocalDba == null)
			m_oLocalDba = GetLocalDba(m_sLocalDbKey);
		return m_oLocalDba;
	}
	/// <summary>
	/// Runs the current query rule and fills its result into the local case store. Web API readers
	/// and procedure queries first prepare their source, then the rule's spec is queried and an
	/// empty result stops early. The rows then go to dropdown tables, to one simple-table row or to
	/// a multi-row table. Picture and link numbers gathered on the way are resolved against their
	/// source databases. On failure it records an error and returns false; needFill tells the
	/// caller whether anything was filled, and expanded and insBatch report rows added by matching.
	/// </summary>
	public bool ApplyQry(bool hasMatchRng, ref bool needFill, ref bool bFillNotMatched, ref string insBatch, ref bool expanded, ref int totalNo,bool expandThenReturn = false,int blankRowsCount = 0, string caxLocalDb = "",object caxCaller = null,int pageSize = 0,int pageNo = 0,bool getLinkFile = false)
	{
		// Starts as true, so an exception thrown before the local transaction is opened never
		// rolls back a transaction this method did not begin.
		bool hasTran = true;
		try
		{
			needFill = false;
			bFillNotMatched = false;
			insBatch = "";

			string rootNode = m_oRuleNow.RuleSpec;
			string rootNode_sql = m_oRuleNow.RuleSpecTmpTabSql;



			// Only cax query rules copy cax tables; every other rule ignores the local file passed
			// in.
			if(m_oRuleNow.RuleType != Enum_RuleType.eRuleCaxQry)
			{
				caxLocalDb = "";
			}


			if (m_oRuleNow.RuleType == Enum_RuleType.eRuleWebApiReader)
			{
				IESRecordset rs = null;

				// The request query runs on a new accessor. Without a request spec the web API
				// call receives a null recordset, which the using statement accepts.
				if(!string.IsNullOrEmpty(m_oRuleNow.RuleSpecReq))
				{
					string reqSql = "";
					cESParams arrW0 = new cESParams();

					CLDBCommon.IDBAccessor dba_api = DBHelper.CreateDba(this.m_oConnState);
					parseSpec_(m_oRuleNow.RuleSpecReq,ref reqSql,ref arrW0,false,false,m_oRuleNow.DistinctFromSelf,dba_api,Enum_RuleType.eRuleWebApiReader);
					reqSql = SqlHelper.MakeSql(reqSql, arrW0, this.m_oConnState.dbmsType);
					rs = dba_api.CommitQuery(reqSql,null, "",true,true);
					DBHelper.CasePicLinkDownloadUrlEncryptSM3_rs(rs);
				}
					

				cESM m = new cESM();
				m.Connect(m_oConnState);
				using (rs)
				{
					m._URuleApply_WebApi(rs, m_oRuleNow.RuleId, true, m_tCaseInfo.rcId, Enum_DataIn.eDataInLocalDB);
				}

			}



			else if (m_oRuleNow.RuleType == Enum_RuleType.eRuleProcedureQry)
			{
				// When the parameter query returns no row, the procedure is not run and the rule
				// counts as applied with nothing to fill.
				if(!QryRuleProcedureParam(m_oRuleNow.RuleSpecParam,m_oRuleNow.RuleId,m_oRuleNow.DistinctFromSelf))
				{
					needFill = false;
					return true;
				}
				string sql0 = "";
				cESParams arrW0 = new cESParams();

				if(m_oDba.DBMSType != CLDBCommon.DBMSTypes.MSSQL)
				{
					// Outside MSSQL the result table gets a six-digit random suffix, replaced in
					// both the main spec and the table-creation spec, so separate runs do not
					// share a name.
					string procTab = cRuleBase.cst_Tmp_ProcRecordsetTab_NotMS + Pubfunc.RandomNumber(6);
					rootNode = rootNode.Replace(cRuleBase.cst_Tmp_ProcRecordsetTab_NotMS, procTab);
					rootNode_sql = rootNode_sql.Replace(cRuleBase.cst_Tmp_ProcRecordsetTab_NotMS, procTab);
					if(rootNode_sql!="")
					{
						parseSpec_(rootNode_sql,ref sql0, ref arrW0,false,false,m_oRuleNow.DistinctFromSelf,m_oDba,m_oRuleNow.RuleType);
						m_oDba.ExecSql(ref sql0,arrW0);
					}
					if (m_oRuleNow.RuleSpecExecSql != "")
					{
						parseSpec_(m_oRuleNow.RuleSpecExecSql, ref sql0, ref arrW0, false, false, m_oRuleNow.DistinctFromSelf, m_oDba,m_oRuleNow.RuleType);
						sql0 = SqlHelper.MakeSql(sql0, arrW0, m_oDba.DBMSType);

						CLDBCommon.IESRecordset rsProcTmp;
						rsProcTmp = m_oDba.CommitQuery(sql0, arrW0, "",false,true);

						using (rsProcTmp)
						{
							if (!rsProcTmp.eof)
							{
								CLDBCommon.cESParams rsParaISql = new CLDBCommon.cESParams();
								int idx2 = 0;

								// Each result row is added to rsParaISql column by column as text.
								// idx2 restarts at 0 for every row, so it gives the column
								// position, and all rows are inserted in one InsertTable call.
								while (!rsProcTmp.eof)
								{
									idx2 = 0;
									//add a new rs record to paras
									for (int rsfI = 0; rsfI < rsProcTmp.fieldCount; rsfI++)
									{
										DBHelper.SetColObject(ref rsParaISql, rsProcTmp.get_fieldName(rsfI), rsProcTmp.get_fields(rsfI,null), ESDataTypes.esText, false, null, false, idx2);
										idx2 = idx2 + 1;
									}
									rsProcTmp.MoveNext();
								}
								m_oDba.InsertTable(procTab, rsParaISql);
							}
						}
					}
				}
				else
				{
					if (m_oRuleNow.RuleSpecExecSql != "")
					{
						// On MSSQL the constant's first character is replaced by #, and the
						// procedure's exec SQL fills that table directly.
						string procTab = "#" + cRuleBase.cst_Tmp_ProcRecordsetTab.Substring(1) + Pubfunc.RandomNumber(6);

						rootNode = rootNode.Replace(cRuleBase.cst_Tmp_ProcRecordsetTab, procTab);
						string execSql = m_oRuleNow.RuleSpecExecSql.Replace(cRuleBase.cst_Tmp_ProcRecordsetTab, procTab);

						parseSpec_(execSql, ref sql0, ref arrW0, false, false, m_oRuleNow.DistinctFromSelf, m_oDba,m_oRuleNow.RuleType);
						sql0 = SqlHelper.MakeSql(sql0, arrW0, m_oDba.DBMSType);
						m_oDba.ExecSql(ref sql0,arrW0);
					}
				}
			}

			
			IESRecordset rs2 = null;
			int rowCount = 0;
			// When matching can add rows, the result is ordered by rn ahead of any spec ordering,
			// so the rows of one match group stay together for ApplyFill_n_.
			if (_matchMayCauseExpend())
			{
				rs2 = getRecordSet_(rootNode, ref rowCount, pageSize, pageNo, "", "rn", caxLocalDb, true, true,false, true);
			}
			else
			{
				rs2 = getRecordSet_(rootNode, ref rowCount, pageSize, pageNo, "", "", caxLocalDb,false,false,false,true);
			}

			// datasource is empty
			totalNo = rowCount;
			// totalNo receives the reported count before the empty check; an empty page returns
			// success with needFill false.
			if (rs2.rowCount == 0)
			{
				needFill = false;
				return true;
			}

			_GetLocalDba();
			hasTran = false;
			// hasTran records whether the caller already had a local transaction. Only a
			// transaction begun here is committed or rolled back here.
			hasTran = m_oLocalDba.inTrans;
			if(!hasTran)
				m_oLocalDba.BeginTrans();
			_InitLocalTableDef();

			m_oDestLocalTable = _GetDestTable();
			string picNos = "";
			string linkNos = "";


			// Option-setting rules fill dropdown tables; every other rule fills according to the
			// destination table style.
			if (m_oRuleNow.FillOp == Enum_RuleFillOp.esFillOpSetOption || m_oRuleNow.FillOp == Enum_RuleFillOp.esFillOpEditOption)
			{
				this.ApplyFill_dd_(rs2);
			}
			else if (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
			{
				ApplyFill_1_(rs2, ref picNos, ref linkNos);
			}
			else
			{
				// Without match operations, more rows than blank rows means the destination grows.
				// With expandThenReturn the method then rolls back and returns, so the caller can
				// prepare space first.
				if (!m_oRuleNow.FillManner.HasMatchOp && rs2.rowCount > blankRowsCount)
				{
					expanded = true;
				}
				if (expandThenReturn & expanded)
				{
					if (!hasTran && m_oLocalDba.inTrans)
						m_oLocalDba.RollbackTrans();
					return true;
				}
				ApplyFill_n_(rs2, ref expanded, ref picNos, ref linkNos, ref insBatch, ref bFillNotMatched);
			}

			if (picNos!="" || linkNos!="")
			{
				// Picture and link numbers are grouped by a "server&db" key, so each source
				// database is contacted once.
				Dictionary<string, string> picArrV = new Dictionary<string, string>();
				Dictionary<string, string> linkArrV = new Dictionary<string, string>();


				if (picNos!="")
				{
					MakePicOrLinkArrV(picNos, ref picArrV);
				}
				if (linkNos != "")
				{
					MakePicOrLinkArrV(linkNos, ref linkArrV);
				}

				foreach (var item in picArrV.Keys)
				{
					ESCasePic cp = new ESCasePic();
					string server0 = item.Split('&')[0];
					string db0 = item.Split('&')[1];
					if (server0 == st.server && db0 == st.db)
						cp.Connect(st);
					else
					{
						CESTypeConnState st1 = default(CESTypeConnState);

						// A server given as .\\ or equal to the connection's dbServer is replaced
						// by the connection's server name. The other database is used only if it
						// has ES_CasePic; otherwise the current connection is used.
						if (server0.StartsWith(".\\"))
							server0 = st.server;

						if(server0 == st.dbServer)
							server0 = st.server;
						st1.server = server0;
						st1.db = db0;
						st1.assigned = st.assigned;
						st1.port = st.port;
						st1.loginInfo = st.loginInfo;
						st1.token = st.token;
						if (DBHelper.TableExists(DBHelper.CreateDba(st1), "ES_CasePic"))
							cp.Connect(st1);
						else
							cp.Connect(st);
					}



					// A failed copy rolls back the local transaction if it was begun here, and
					// returns false with the picture store's error.
					if (!cp.ApplyFill_PicOrLink(m_oLocalDba, m_tCaseInfo.kk, picArrV[item], true))
					{
						if (!hasTran && m_oLocalDba.inTrans)
							m_oLocalDba.RollbackTrans();
						SetErr(cp.ErrInfo);
						return false;
					}
				}
				foreach (var item in linkArrV.Keys)
				{
					ESCasePic cp = new ESCasePic();
					string server0 = item.Split('&')[0];
					string db0 = item.Split('&')[1];
					if (server0 == st.server && db0 == st.db)
						cp.Connect(st);
					else
					{
						CESTypeConnState st1 = default(CESTypeConnState);


						if (server0.StartsWith(".\\"))
							server0 = st.server;

						if (server0 == st.dbServer)
							server0 = st.server;
						st1.server = server0;
						st1.db = db0;
						st1.assigned = st.assigned;
						st1.port = st.port;
						st1.loginInfo = st.loginInfo;
						st1.token = st.token;
						if (DBHelper.TableExists(DBHelper.CreateDba(st1), "ES_CaseLink"))
						{
							//In order to separate client and web ,the app server has no opportunity to appear in DB.PubConnString, the only source for distinguish client and web,
							//so we set the m_oLinkagent.GetLinkFile to true from app server
							getLinkFile = true;
							cp.Connect(st1);
						}
						else
							cp.Connect(st);
					}
					if (!cp.ApplyFill_PicOrLink(m_oLocalDba, m_tCaseInfo.kk, linkArrV[item],false,getLinkFile))
					{
						if (!hasTran && m_oLocalDba.inTrans)
							m_oLocalDba.RollbackTrans();
						SetErr(cp.ErrInfo);
						return false;
					}
				}
			}


			// Commits only a transaction opened here, and the result of that commit becomes the
			// method's result.
			bool ret = true;
			if(!hasTran)
				if (m_oLocalDba.inTrans)
					ret = m_oLocalDba.CommitTrans();

			needFill = true;
			return ret;


		}
		catch (ESUserInputException exp0)
		{
			// User-input errors are recorded without a stack trace and other errors with one; both
			// roll back a transaction begun here.
			SetErr("Error in cRuleAgent.ApplyQry: " + exp0.Message, CESEnum_ErrType.Customed);
			if (!hasTran && m_oLocalDba != null && m_oLocalDba.inTrans)
				m_oLocalDba.RollbackTrans();
			return false;
		}
		catch (System.Exception exp)
		{
			SetErr("Error in cRuleAgent.ApplyQry: " + exp.Message + "\n  StackTrace:  "+exp.StackTrace, CESEnum_ErrType.Customed);
			if (!hasTran && m_oLocalDba != null && m_oLocalDba.inTrans)
				m_oLocalDba.RollbackTrans();
			return false;
		}
	}


	/// <summary>
	/// Runs a query rule's data source for preview without filling anything. Web API readers first
	/// send their request, then the spec is read with page size 0.
	/// </summary>
	public CLDBCommon.IESRecordset TestRuleQry(cRuleQry rule)
	{
		string rootNode = rule.RuleSpec;
		int rowCount = 0;

		if(rule.RuleType == Enum_RuleType.eRuleWebApiReader)
		{
			IESRecordset rs = null;

			if (!string.IsNullOrEmpty(rule.RuleSpecReq))
			{
				string reqSql = "";
				cESParams arrW0 = new cESParams();

				CLDBCommon.IDBAccessor dba_api = DBHelper.CreateDba(this.m_oConnState);
				parseSpec_(rule.RuleSpecReq, ref reqSql, ref arrW0, false, false, rule.DistinctFromSelf, dba_api, Enum_RuleType.eRuleWebApiReader);
				reqSql = SqlHelper.MakeSql(reqSql, arrW0, this.m_oConnState.dbmsType);
				rs = dba_api.CommitQuery(reqSql, null, "", true, true);
			}

			cESM m = new cESM();
			m.Connect(m_oConnState);
			using (rs)
			{
				m._URuleApply_WebApi(rs, rule.RuleId, true, m_tCaseInfo.rcId, Enum_DataIn.eDataInLocalDB);
			}

		}


		return getRecordSet_(rootNode, ref rowCount,0,1,"","","",false,false,false,rule.DistinctFromSelf);
	}
	/// <summary>
	/// Prepares procedure parameter values for a rule and stores them in m_tCaseInfo.procParams,
	/// where the esParamProcParams parameter picks them up. An empty spec leaves the value empty
	/// and returns true. A parameter query with no row returns false, and ApplyQry and Exec_ then
	/// skip the procedure. Procedure definitions are cached per rule id, loaded from the server
	/// when formDataInDB is true and from the local store otherwise.
	/// </summary>
	private bool QryRuleProcedureParam(string spec, string ruleId,bool distinctFromSelf,bool formDataInDB = false)
	{
		
		CLDBCommon.IESRecordset resultOfProc = null;

		// Cleared first, so a previous rule's values never carry over into this one.
		this.m_tCaseInfo.procParams = "";
		if (!string.IsNullOrEmpty(spec))
		{
			string sql0 = "";
			CLDBCommon.cESParams arrW0 = new CLDBCommon.cESParams();

			CLDBCommon.IDBAccessor dba = DBHelper.CreateDba(this.m_oConnState);
			parseSpec_(spec,ref sql0,ref arrW0,false,false, distinctFromSelf, dba,Enum_RuleType.eRuleQry);
			sql0 = SqlHelper.MakeSql(sql0, arrW0, this.m_oConnState.dbmsType);

			resultOfProc = dba.CommitQuery(sql0);
			if (resultOfProc.eof)
				return false;

			// Values are decrypted and link URLs processed before MakeProcParamVal formats them.
			DBHelper.DataDecryptSM4_rs(resultOfProc);
			DBHelper.CasePicLinkDownloadUrlEncryptSM3_rs(resultOfProc);

			cRuleProcedure rp;
			if (m_hRuleProcedures.ContainsKey(ruleId))
				rp = this.m_hRuleProcedures.Item(ruleId);
			else
			{
				var repo = new cRuleProceduresRepo();
				if(formDataInDB)
					repo.Connect(this.st);
				else
					repo.ConnectLocal(this.m_sLocalDbKey);

				rp = repo.GetOne(ruleId);
				rp.DBMSType2 = DBMSType2;
				m_hRuleProcedures.Add(rp.RuleId,rp);
			}

			using (resultOfProc)
			{
				m_tCaseInfo.procParams = rp.MakeProcParamVal(resultOfProc);
			}

		}

		return true;

	}
	/// <summary>
	/// Splits a cstSplit-separated list of "db|number" entries and groups the numbers per database
	/// key, joining them with Pubfunc.f_appItemToList. An empty database part stands for the
	/// current connection's "server&amp;db". An entry without a bar makes the [1] index throw. For
	/// "a&amp;b|1", "a&amp;b|2" and "|3", key a&amp;b collects 1 and 2, and the current server key
	/// gets 3.
	/// </summary>
	private void MakePicOrLinkArrV(string Nos, ref Dictionary<string, string> arrV)
	{
		string arrV_v;
		string[] Nos_ = Nos.Split(new string[] { cstSplit }, StringSplitOptions.None);
		for (int i0 = 0; i0 < Nos_.Length; i0++)
		{
			string dbt_ = Nos_[i0].Split('|')[0];
			string nos_ = Nos_[i0].Split('|')[1];
			if (string.IsNullOrEmpty(dbt_))
			{
				dbt_ = this.m_oConnState.server + "&" + this.m_oConnState.db;
			}

			if (arrV.ContainsKey(dbt_))
			{
				arrV_v = arrV[dbt_];
				Pubfunc.f_appItemToList(nos_, ref arrV_v, ",", false);
				arrV[dbt_] = arrV_v;
			}
			else
			{
				arrV.Add(dbt_, nos_);
			}
		}
	}
	/// <summary>
	/// Matching can add rows unless the destination is a cross table whose fill range has head mark
	/// 0; without match operations it never adds rows.
	/// </summary>
	private bool _matchMayCauseExpend()
	{
		if (!m_oRuleNow.FillManner.HasMatchOp)
			return false;
		if (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.cross && m_oRuleNow.FillManner.FillRngHeadMark() == 0)
			return false;
		return true;
	}
	/// <summary>
	/// Replaces the case's rows in a multi-row local table with the query result. Existing rows for
	/// the case key are deleted first. Then either the whole recordset is saved in one call, or
	/// column arrays are built row by row, renumbering rn and marking matched rows. Pictures and
	/// links found on the way are buffered in the local case_pic and case_link tables, and their
	/// numbers are returned in picNos and linkNos.
	/// </summary>
	private void ApplyFill_n_(CLDBCommon.IESRecordset rs, ref bool expanded, ref string picNos, ref string linkNos, ref string insBatch, ref bool fillNotMatched)
	{
		this.m_oDestLocalTable.JoinTrans(m_oLocalDba);
		this.m_oDestLocalTable.ClearFilter();
		this.m_oDestLocalTable.SetFilter("kk", m_tCaseInfo.kk);
		if (!this.m_oDestLocalTable.Delete())
			throw new ESProgException(this.m_oDestLocalTable.ErrDescription);
		BOTable picLocTable = m_hLocalTables["case_pic"];
		picLocTable.JoinTrans(m_oLocalDba);
		BOTable linkLocTable = m_hLocalTables["case_link"];
		linkLocTable.JoinTrans(m_oLocalDba);

		string fldName0 = "";
		int index_pic = 0, index_link = 0;
		object val = null;
		int i = 0;

		int rn0 = 0;
		int rn_pre = 0;
		int rn_delta = 0;
		int rn_delta1 = 0;
		bool hasMatchRng = _matchMayCauseExpend();
		bool matchSome = false;
		int matchedNo = 0;
		cESParams arrs = new cESParams();
		bool hasTran = false;
		hasTran = m_oLocalDba.inTrans;
		if(!hasTran)
			m_oLocalDba.BeginTrans();

		int rn_Existing = 0;
		int fieldCount = rs.fieldCount;

		try
		{
			int fldIndex = 0;
			List<ESRuleQry_FillItem> fillSet = new List<ESRuleQry_FillItem>();
			List<ESDataTypes> typeArr = new List<ESDataTypes>();
			List<string> fldNames = new List<string>();

			// Slot 0 holds the case key. fillSet and typeArr get placeholders there, so their
			// positions stay aligned with the parameter slots.
			arrs.InitParam(0, "kk", ESDataTypes.esText, rs.rowCount);
			fillSet.Add(null);
			typeArr.Add(ESDataTypes.esText);
			string ordFlds = "";
			ESRuleQry_FillItem fillItem;
			CESEnum_BaseType btype = CESEnum_BaseType.esBaseTypeNum;
			bool hasSpecialType_picOrLink = false;
			for (int i0 = 0; i0 < fieldCount; i0++)
			{
				fldName0 = rs.get_fieldName(i0);
				fldNames.Add(fldName0);

				// The paging column _rowNum is never stored.
				if (string.Equals(fldName0, "_rowNum", StringComparison.OrdinalIgnoreCase))
					continue;

				// order fld

				if (fldName0.StartsWith("ord_"))
				{
					// Columns prefixed ord_ are not stored as data; they are passed as ordering
					// fields to the direct save below.
					Pubfunc.f_appItemToList(fldName0, ref ordFlds);
				}
				else
				{
					fldIndex++;
					// Auto-increment columns, which ApplyFill_getV treats as blob pictures, get
					// text slots.
					arrs.InitParam(fldIndex, rs.get_fieldName(i0), rs.get_fieldType(i0) == CLDBCommon.ESDataTypes.esAutoInc ? CLDBCommon.ESDataTypes.esText : rs.get_fieldType(i0), rs.rowCount);
					fillItem = m_oRuleNow.FillManner.Item(fldName0);
					fillSet.Add(fillItem);
					typeArr.Add(rs.get_fieldType(i0));
					if (fillItem != null)
					{
						btype = fillItem.BaseType;
						if (btype == CESEnum_BaseType.esBaseTypeLink || btype == CESEnum_BaseType.esBaseTypePic)
						{
							hasSpecialType_picOrLink = true;
						}
					}

				}


			}
			// Without match operations or picture and link columns, no per-row work is needed.
			// Values are decrypted in place, and the recordset is saved directly, ordered by the
			// ord_ columns.
			if (!m_oRuleNow.FillManner.HasMatchOp && !hasSpecialType_picOrLink)
			{
				DBHelper.DataDecryptSM4_rs(rs);
				DBHelper.CasePicLinkDownloadUrlEncryptSM3_rs(rs);
				if (!m_oLocalDba.SaveIntoLocalDB(rs, this.m_oDestLocalTable.TableName, m_tCaseInfo.kk, ordFlds))
				{
					throw new Exception(m_oLocalDba.errDescription);
				}
				if (!hasTran)
					m_oLocalDba.CommitTrans();
				return;
			}
			// The mark slot comes last, after all data columns.
			fldIndex++;
			arrs.InitParam(fldIndex, "mark", ESDataTypes.esInt, rs.rowCount);



			while (!rs.eof)
			{
				fldIndex = 0;


				arrs.SetText(fldIndex, "kk", m_tCaseInfo.kk);
				for (int i1 = 0; i1 < fieldCount; i1++)
				{

					fldName0 = fldNames[i1];
					if (string.Equals(fldName0, "_rowNum", StringComparison.OrdinalIgnoreCase))
						continue;
					if (fldName0.StartsWith("ord_"))
					{
						continue;
					}


					fldIndex++;
					// rn is renumbered so that rows added to a match group shift later groups
					// down. With matching and raw rn values 1,1,2, the rows get 1,2,3, and
					// insBatch receives "1:1": the group starting at new row 1 gained one row.
					// Rows with rn 0 raise matchedNo, which is subtracted from later numbers.
					if (fldName0 == "rn")
					{
						rn0 = rs.get_fieldsInt("rn");
						if (rn0 == 0)
						{
							matchSome = true;
							matchedNo++;
						}
						if (hasMatchRng)
						{
							if (rn0 == rn_pre)
							{
								rn_delta++;
								rn_delta1++;
							}
							else
							{
								// When rn changes, the finished group's starting row and extra
								// count are recorded if the group grew.
								if (rn_Existing != 0 && rn_delta1 > 0)
								{
									Pubfunc.f_appItemToList((rn_Existing.ToString() + ":" + rn_delta1.ToString()), ref insBatch);
								}
								rn_delta1 = 0;
								rn_Existing = rn0 + rn_delta - matchedNo;
							}

							rn_pre = rn0;

						}
						DBHelper.SetCol(ref arrs, "rn", rn0 + rn_delta - matchedNo, ESDataTypes.esInt, false, null, false, fldIndex);
					}
					else
					{
						// typeArr is indexed by slot, not by recordset column, which is why it was
						// built in the same order as the parameter slots.
						ESDataTypes esDT0 = typeArr[fldIndex];

						if (rs.get_fieldIsNull(i1))
						{
							arrs.SetNull(fldIndex, fldName0, esDT0);
						}
						else if (esDT0 == ESDataTypes.esDate)
						{
							arrs.SetDate(fldIndex, fldName0, rs.get_fieldsDate(i1));
						}
						else if (esDT0 == ESDataTypes.esNumber)
						{
							arrs.SetDouble(fldIndex, fldName0, rs.get_fieldsDouble(i1));
						}
						else if (esDT0 == ESDataTypes.esInt)
						{
							arrs.SetInt(fldIndex, fldName0, rs.get_fieldsInt(i1));
						}
						else
						{
							bool fldIsPicOrLink = false;
							if (fillSet[fldIndex] != null)
							{
								btype = fillSet[fldIndex].BaseType;
								if (btype == CESEnum_BaseType.esBaseTypePic || btype == CESEnum_BaseType.esBaseTypeLink)
								{
									fldIsPicOrLink = true;
								}
							}
							if (!fldIsPicOrLink)
							{
								val = rs.get_fieldsText(i1);

								// Plain text values are decrypted and link URLs processed.
								// Pictures and links go through ApplyFill_getV instead, which also
								// buffers their local rows.
								if (rs.get_fieldType(i1) == ESDataTypes.esText)
								{
									val = DBHelper.DataDecryptSM4(val);
									val = DBHelper.CasePicLinkDownloadUrlEncryptSM3(val);
								}
								arrs.SetText(fldIndex, fldName0, val.ToString());
							}
							else
							{
								val = ApplyFill_getV(rs, i1, ref index_pic, ref index_link, ref picNos, ref linkNos);

								DBHelper.SetColObject(ref arrs, fldName0, val, esDT0, false, null, false, fldIndex);
							}
						}
					}

					// After the row's last column, mark is 1 for a matched row whose rn is above
					// 0, and 0 otherwise.
					if (i1 == fieldCount - 1)
					{
						fldIndex++;
						arrs.SetInt(fldIndex, "mark", m_oRuleNow.FillManner.HasMatchOp && rn0 > 0 ? 1 : 0);
					}
				}

				rs.MoveNext();
				i++;
			}
			// Closes the last group, which no later change of rn would record.
			if (rn_Existing != 0 && rn_delta1 > 0)
			{
				Pubfunc.f_appItemToList((rn_Existing.ToString() + ":" + rn_delta1.ToString()), ref insBatch);
			}


			// All rows go in one array insert.
			m_oLocalDba.InsertTable(this.m_oDestLocalTable.TableName, arrs, "", "", 1);
			if (!hasTran)
				m_oLocalDba.CommitTrans();
		}
		catch (Exception exp)
		{
			if (!hasTran && m_oLocalDba.inTrans)
				m_oLocalDba.RollbackTrans();
			throw new ESProgException(exp.Message);
		}

		Pubfunc.debug_log("after m_oDestLocalTable.Add2DB", "");
		if (!picLocTable.Add2DB())
			throw new ESProgException(picLocTable.ErrDescription);

		if (!linkLocTable.Add2DB())
			throw new ESProgException(linkLocTable.ErrDescription);


		// Expansion is reported when matching added rows, or when unmatched rows are filled
		// anyway.
		if (hasMatchRng && rn_delta > 0 || (m_oRuleNow.FillManner.FillIfNotMatch) & matchSome)
		{
			expanded = true;
		}

		if ((m_oRuleNow.FillManner.FillIfNotMatch) & matchSome)
			fillNotMatched = true;
	}
	/// <summary>
	/// Same renumbering and marking as ApplyFill_n_, but each value is set on the destination
	/// table's buffer row by row and written with Add2DB. There is no direct-save path and no ord_
	/// handling. Mark is set only for matched rows, so other rows keep the buffer's default.
	/// </summary>
	private void ApplyFill_n_old_(CLDBCommon.IESRecordset rs, ref bool expanded, ref string picNos, ref string linkNos, ref string insBatch, ref bool fillNotMatched)
	{
		this.m_oDestLocalTable.JoinTrans(m_oLocalDba);
		this.m_oDestLocalTable.ClearFilter();
		this.m_oDestLocalTable.SetFilter("kk", m_tCaseInfo.kk);
		if (!this.m_oDestLocalTable.Delete())
			throw new ESProgException(this.m_oDestLocalTable.ErrDescription);
		BOTable picLocTable = m_hLocalTables["case_pic"];
		picLocTable.JoinTrans(m_oLocalDba);
		BOTable linkLocTable = m_hLocalTables["case_link"];
		linkLocTable.JoinTrans(m_oLocalDba);

		string fldName0 = "";
		int index_pic = 0, index_link = 0;
		object val = null;
		int i = 0;

		int rn0 = 0;
		int rn_pre = 0;
		int rn_delta = 0;
		int rn_delta1 = 0;
		bool hasMatchRng = _matchMayCauseExpend();
		bool matchSome = false;
		int matchedNo = 0;

		int rn_Existing = 0;
		while (!rs.eof)
        {
			this.m_oDestLocalTable.SetFldValue("kk", m_tCaseInfo.kk, i);

			for (int i1 = 0; i1 < rs.fieldCount; i1++)
			{
				fldName0 = rs.get_fieldName(i1);
				if (string.Equals(fldName0, "_rowNum", StringComparison.OrdinalIgnoreCase))
					continue;
				if (fldName0 == "rn")
				{
					rn0 = rs.get_fieldsInt("rn");
					if (rn0 == 0)
					{
						matchSome = true;
						matchedNo++;
					}

					if(hasMatchRng)
					{
						if (rn0 == rn_pre)
						{
							rn_delta++;
							rn_delta1++;
						}
						else
						{
							if (rn_Existing != 0 && rn_delta1 > 0)
							{
								Pubfunc.f_appItemToList(rn_Existing.ToString() + ":" + rn_delta1.ToString(), ref insBatch);
							}
							rn_delta1 = 0;
							rn_Existing = rn0 + rn_delta - matchedNo;
						}

						rn_pre = rn0;
					}
					this.m_oDestLocalTable.SetFldValue("rn", rn0 + rn_delta - matchedNo, i);
					if (m_oRuleNow.FillManner.HasMatchOp && rn0 > 0)
					{
						this.m_oDestLocalTable.SetFldValue("mark", 1, i);
					}

				}
				else
				{
					val = ApplyFill_getV(rs, i1, ref index_pic, ref index_link, ref picNos, ref linkNos);
					this.m_oDestLocalTable.SetFldValue(fldName0, val, i);

				}
			}

			rs.MoveNext();
			i++;
		}
		if(rn_Existing!=0 && rn_delta1>0)
        {
			Pubfunc.f_appItemToList(rn_Existing.ToString() + ":" + rn_delta1.ToString(), ref insBatch);
		}


		Pubfunc.debug_log("before m_oDestLocalTable.Add2DB", "");
		if (!this.m_oDestLocalTable.Add2DB())
			throw new ESProgException(this.m_oDestLocalTable.ErrDescription);
		Pubfunc.debug_log("after m_oDestLocalTable.Add2DB", "");
		if (!picLocTable.Add2DB())
			throw new ESProgException(picLocTable.ErrDescription);

		if (!linkLocTable.Add2DB())
			throw new ESProgException(linkLocTable.ErrDescription);


		if (hasMatchRng && rn_delta > 0 || (m_oRuleNow.FillManner.FillIfNotMatch) & matchSome)
		{
			expanded = true;
		}

		if ((m_oRuleNow.FillManner.FillIfNotMatch) & matchSome)
			fillNotMatched = true;
	}

	/// <summary>
	/// Turns the query result into dropdown options in the local case_dd, case_dd_rf and case_dd_v
	/// tables. The first fill item that is not a match-with operation gives the field id, base
	/// type, special type and name. Each distinct dropdown name is cleared and registered once, and
	/// every record adds one option value.
	/// </summary>
	private void ApplyFill_dd_(CLDBCommon.IESRecordset rs)
	{
		int rtfId0 = 0;
		string ddName = "";
		CESEnum_SpecialBaseType spType = default(CESEnum_SpecialBaseType);
		CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeNum;

		BOTable dd = m_hLocalTables["case_dd"];
		BOTable dd_rf = m_hLocalTables["case_dd_rf"];
		BOTable dd_v = m_hLocalTables["case_dd_v"];
		dd.JoinTrans(m_oLocalDba);
		dd_rf.JoinTrans(m_oLocalDba);
		dd_v.JoinTrans(m_oLocalDba);

		foreach (ESRuleQry_FillItem fillItem in m_oRuleNow.FillManner)
		{

			if (fillItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
				continue;
			rtfId0 = fillItem.RtfIdDest;
			baseType = fillItem.BaseType;
			ddName = fillItem.FldName;
			spType = fillItem.SpecialBaseType;
			break;
		}

		Dictionary<string, string> hasGot = new Dictionary<string, string>();
		string ddName0 = "";
		string ddName1 = "";
		// Names follow r_<dest table>_<field>, with _rn appended when matching, and _cn as well
		// when each cell of a cross table gets its own list. Table D, field Q, rn 3 and cn 2 give
		// r_D_Q_3_2.
		ddName0 = $"r_{m_oRuleNow.FillManner.DtNameDest}_{ddName}";
		ddName1 = ddName0;
		bool sepForEveryRng = false;
		bool match = m_oRuleNow.FillManner.HasMatchOp;
		if (match)
		{
			if (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.cross)
				if (m_oRuleNow.FillManner.FillRngHeadMark() == 0)
				{
					sepForEveryRng = true;
				}
		}
		int rn0 = 0;
		int cn0 = 0;
		int i_dd = 0;
		int i_dd_v = 0;
		string fldVal = "";


		while (!rs.eof)
		{
			if (match)
			{
				rn0 = rs.get_fieldsInt("rn");
				ddName1 = ddName0 + "_" + rn0.ToString();
				if (sepForEveryRng)
				{
					cn0 = rs.get_fieldsInt("cn");
					ddName1 = ddName1 + "_" + cn0.ToString();
				}
			}


			// The first time a name appears, its old rows for the case are deleted, restricted by
			// rn and cn when matching, and new definition rows are buffered at i_dd.
			if (!hasGot.ContainsKey(ddName1))
			{
				hasGot.Add(ddName1, ddName1);

				dd_rf.SetFilter("kk", m_tCaseInfo.kk);
				dd_rf.SetFilter("rtfId", rtfId0);
				if (match)
				{
					dd_rf.SetFilter("rn", rn0);
					dd_rf.SetFilter("cn", cn0);
				}
				if (!dd_rf.Delete())
				{
					throw new ESProgException(dd_rf.ErrDescription);
				}

				dd.SetFilter("kk", m_tCaseInfo.kk);
				dd.SetFilter("cboName", ddName1);
				if (!dd.Delete())
				{
					throw new ESProgException(dd.ErrDescription);
				}
				dd_v.SetFilter("kk", m_tCaseInfo.kk);
				dd_v.SetFilter("cboName", ddName1);
				if (!dd_v.Delete())
				{
					throw new ESProgException(dd_v.ErrDescription);
				}
				dd.SetFldValue("kk", m_tCaseInfo.kk, i_dd);
				dd.SetFldValue("cboName", ddName1, i_dd);
				dd.SetFldValue("colOnSheet", 0, i_dd);
				dd.SetFldValue("ddType", 1, i_dd);
				// Edit-option rules produce an editable dropdown and set-option rules a fixed one.
				dd.SetFldValue("canEdit", m_oRuleNow.FillOp == Enum_RuleFillOp.esFillOpEditOption ? 1 : 0, i_dd);
				dd.SetFldValue("baseType", (int)baseType, i_dd);
				dd.SetFldValue("waiting", 1, i_dd);
				dd.SetFldValue("SpecialBaseType", (int)spType, i_dd);

				dd_rf.SetFldValue("kk", m_tCaseInfo.kk, i_dd);
				dd_rf.SetFldValue("cboName", ddName1, i_dd);
				dd_rf.SetFldValue("rtfId", rtfId0, i_dd);
				dd_rf.SetFldValue("rttId", m_oRuleNow.FillManner.RttIdDest, i_dd);
				dd_rf.SetFldValue("rn", rn0, i_dd);
				dd_rf.SetFldValue("cn", cn0, i_dd);

				i_dd++;

			}

			dd_v.SetFldValue("kk", m_tCaseInfo.kk, i_dd_v);
			dd_v.SetFldValue("cboName", ddName1, i_dd_v);
			// Date values keep the part before the first space and time values the part after it,
			// so a time value must contain a space. Other text columns are decrypted.
			if (spType == CESEnum_SpecialBaseType.date ||
			   spType == CESEnum_SpecialBaseType.time)
			{
				fldVal = rs.get_fields("F" + rtfId0.ToString()) == null ? "" : rs.get_fields("F" + rtfId0.ToString()).ToString();
				if (spType == CESEnum_SpecialBaseType.date && !string.IsNullOrEmpty(fldVal))
					fldVal = fldVal.Split(' ')[0];
				else if (spType == CESEnum_SpecialBaseType.time && !string.IsNullOrEmpty(fldVal))
					fldVal = fldVal.Split(' ')[1];
				dd_v.SetFldValue("v", fldVal, i_dd_v);
			}
			else
			{
				fldVal = rs.get_fields("F" + rtfId0.ToString()) == null ? "" : rs.get_fields("F" + rtfId0.ToString()).ToString();
				if(rs.get_fieldType("F"+rtfId0.ToString())==CLDBCommon.ESDataTypes.esText)
				{
					fldVal = DBHelper.DataDecryptSM4(fldVal);
				}
				dd_v.SetFldValue("v", fldVal, i_dd_v);
			}
			i_dd_v++;

			rs.MoveNext();

		}

		// All buffered rows are written at the end: definitions first, then field links, then
		// values.
		if (!dd.Add2DB())
			throw new ESProgException(dd.ErrDescription);
		if (!dd_rf.Add2DB())
			throw new ESProgException(dd_rf.ErrDescription);
		if (!dd_v.Add2DB())
			throw new ESProgException(dd_v.ErrDescription);
	}


	/// <summary>
	/// Fills the single row of a simple local table from the current record only. Only columns in
	/// the fill set are written, and Update2DB keyed on kk updates just those fields. Procedure
	/// query rules without their own fill set use the procedure's output parameters instead.
	/// </summary>
	private void ApplyFill_1_(CLDBCommon.IESRecordset rs, ref string picNos, ref string linkNos)
	{
		m_oDestLocalTable.JoinTrans(m_oLocalDba);
		BOTable picLocTable = m_hLocalTables["case_pic"];
		picLocTable.JoinTrans(m_oLocalDba);
		BOTable linkLocTable = m_hLocalTables["case_link"];
		linkLocTable.JoinTrans(m_oLocalDba);

		string fldName0 = "";
		int index_pic = 0, index_link = 0;
		object val = null;

		m_oDestLocalTable.SetFldValue("kk", m_tCaseInfo.kk, m_tCaseInfo.kk);

		string fldNos = "";

		ESRuleQry_FillSet fillSet = m_oRuleNow.FillManner;

		if (m_oRuleNow.RuleType == Enum_RuleType.eRuleProcedureQry && m_oRuleNow.FillManner.Count ==0)
			fillSet = this.m_hRuleProcedures.Item(m_oRuleNow.RuleId).ParamSet.GetOutputParamFillSet();

		for (int i = 0; i < rs.fieldCount; i++)
		{
			fldName0 = rs.get_fieldName(i);

			if (!fillSet.ContainsKey(fldName0))
				continue;

			val = ApplyFill_getV(rs, i, ref index_pic, ref index_link, ref picNos, ref linkNos);

			Pubfunc.f_appItemToList(fldName0, ref fldNos);

			m_oDestLocalTable.SetFldValue(fldName0, val, 0);

		}

		if (!m_oDestLocalTable.Update2DB(-1, "kk", fldNos))
		{
			throw new ESProgException(m_oDestLocalTable.ErrDescription);
		}


		if (!picLocTable.Add2DB())
			throw new ESProgException(picLocTable.ErrDescription);

		if (!linkLocTable.Add2DB())
			throw new ESProgException(linkLocTable.ErrDescription);
	}

	/// <summary>
	/// Buffers one picture row for the local case_pic table at index and advances index; an empty
	/// name adds nothing. For simple tables the case's existing picture for that field is deleted
	/// first, so one field holds at most one picture.
	/// </summary>
	private void _InsertLocalDB_pic(ref int index, string name, string path, string picType, int rtfId, int sh, int r, int c)
	{
		if (string.IsNullOrEmpty(name))
		{
			return;
		}
		BOTable picLocTable = m_hLocalTables["case_pic"];
		if (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
		{
			picLocTable.SetFilter("kk", m_tCaseInfo.kk);
			picLocTable.SetFilter("rtfId", rtfId);
			if (!picLocTable.Delete())
				throw new ESProgException(picLocTable.ErrDescription);
		}
		picLocTable.SetFldValue("kk", m_tCaseInfo.kk, index);
		picLocTable.SetFldValue("no", "", index);

		picLocTable.SetFldValue("state", 1, index);
		picLocTable.SetFldValue("name", name, index);
		picLocTable.SetFldValue("type", picType, index);
		picLocTable.SetFldValue("path", path, index);
		picLocTable.SetFldValue("rtfId", rtfId, index);
		picLocTable.SetFldValue("sh", sh, index);
		picLocTable.SetFldValue("r", 0, index);
		picLocTable.SetFldValue("c", 0, index);
		index++;
	}
	/// <summary>
	/// Buffers one link row for the local case_link table at index and advances index; an empty
	/// number adds nothing. For simple tables the case's existing link for that field is deleted
	/// first.
	/// </summary>
	private void _InsertLocalDb_link(ref int index, string linkNo, int rtfId, int sh, int r, int c)
	{
		if (string.IsNullOrEmpty(linkNo))
		{
			return;
		}
		BOTable linkLocTable = m_hLocalTables["case_link"];
		if (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
		{
			linkLocTable.SetFilter("kk", m_tCaseInfo.kk);
			linkLocTable.SetFilter("rtfId", rtfId);
			if (!linkLocTable.Delete())
				throw new ESProgException(linkLocTable.ErrDescription);
		}
		linkLocTable.SetFldValue("kk",m_tCaseInfo.kk, index);
		linkLocTable.SetFldValue("no", "",index);

		linkLocTable.SetFldValue("state", 1, index);
		linkLocTable.SetFldValue("name", linkNo, index);

		linkLocTable.SetFldValue("rtfId", rtfId, index);
		linkLocTable.SetFldValue("sh", sh, index);
		linkLocTable.SetFldValue("r", 0, index);
		linkLocTable.SetFldValue("c", 0, index);

		linkLocTable.SetFldValue("path", "", index);
		index++;
	}

	/// <summary>
	/// Returns the value to store for one column and registers picture and link columns. Text is
	/// decrypted and link URLs processed first. Columns outside the fill set, or of other base
	/// types, return that value. Picture columns return a picture number; link columns return the
	/// link number, or null for a blob column.
	/// </summary>
	private object ApplyFill_getV(CLDBCommon.IESRecordset rs, int i, ref int index_pic, ref int index_link, ref string picNos, ref string linkNos)
	{
		string fn_real = "";
		string fldName0 = rs.get_fieldName(i);
		object val = null;
		val = rs.get_fields(i);
		if (rs.get_fieldType(i) == ESDataTypes.esText)
		{
			val = DBHelper.DataDecryptSM4(val);
			val = DBHelper.CasePicLinkDownloadUrlEncryptSM3(val);
		}

		ESRuleQry_FillSet fillSet = m_oRuleNow.FillManner;

		if (m_oRuleNow.RuleType == Enum_RuleType.eRuleProcedureQry && m_oRuleNow.FillManner.Count == 0)
			fillSet = this.m_hRuleProcedures.Item(m_oRuleNow.RuleId).ParamSet.GetOutputParamFillSet();

		if (!fillSet.ContainsKey(fldName0))
			return val;
		
		var fillItem = fillSet.Item(fldName0);

		CESEnum_BaseType type = fillItem.BaseType;
		if (type != CESEnum_BaseType.esBaseTypePic && type != CESEnum_BaseType.esBaseTypeLink)
			return val;
		if (type == CESEnum_BaseType.esBaseTypePic)
		{
			string picNo = "";
			string path0 = "";
			string picType = fillItem.PicType;
			_ApplyFill_getV_pic(rs, i, ref picType, ref picNo, ref path0);
			_InsertLocalDB_pic(ref index_pic, picNo, path0, picType, fillItem.RtfIdDest, fillItem.SheetId, 0, 0);

			// Blob pictures were just written to a local file, so only pictures stored elsewhere
			// are listed for copying from their source database.
			if (rs.get_fieldType(i) != ESDataTypes.esAutoInc)
			{
				GetPicOrLinkRealDB(fillItem, ref fn_real);
				Pubfunc.f_appItemToList(fn_real + "|" + picNo, ref picNos, cstSplit);
			}
			return picNo;
		}
		if (type == CESEnum_BaseType.esBaseTypeLink)
		{
			if (rs.get_fieldType(i) == ESDataTypes.esAutoInc)
				return null;
			string linkNo = rs.get_fieldsText(i);
			if (linkNo == "")
				return linkNo;
			_InsertLocalDb_link(ref index_link, linkNo, fillItem.RtfIdDest, fillItem.SheetId, 0, 0);
			GetPicOrLinkRealDB(fillItem, ref fn_real);
			Pubfunc.f_appItemToList(fn_real + "|" + linkNo, ref linkNos, cstSplit);
			return linkNo;
		}
		return null;
	}

	/// <summary>
	/// Finds the database holding the table named in the fill expression, as "DataSrc&amp;Catalog",
	/// the key format MakePicOrLinkArrV groups by. Expressions with more than two dotted parts, and
	/// tables without a data source, give an empty string, which MakePicOrLinkArrV maps to the
	/// current connection. Results are cached per table name in m_hRealDb. A lookup failure is
	/// recorded and leaves realDB unchanged.
	/// </summary>
	private void GetPicOrLinkRealDB(ESRuleQry_FillItem fillItem,ref string realDB)
    {
		try
		{
			string tabName;

			string[] fns = fillItem.Expr.Split('.');
			if (fns.Length > 2)
			{
				realDB = "";
				return;
			}
			tabName = fns[0];


			if (m_hRealDb.TryGetValue(tabName, out realDB))
				return;
			ESDBTableRepo dt0 = new ESDBTableRepo();
			dt0.Connect(st);
			ESDBTable dtNode = dt0.GetOne(tabName);

			if (dtNode != null && dtNode.DsId != 0)
			{
				realDB = dtNode.DataSrc + "&" + dtNode.Catalog;
			}
			else
			{
				realDB = "";
			}
			m_hRealDb.Add(tabName, realDB);

		}
		catch (Exception exp0)
		{
			SetErr("Error in cRuleAgent.GetPicOrLinkRealDB: " + exp0.Message, CESEnum_ErrType.Customed);
		}
	}

	/// <summary>
	/// Produces the picture number and local file path for one picture column. Cax query rules use
	/// the text as both and take the type from its extension. Blob columns are saved to a newly
	/// named file. Text numbers starting with P, or not found in local case_pic, are returned
	/// unchanged with an empty path. Otherwise the found file is copied under a new number based on
	/// ticks.
	/// </summary>
	private void _ApplyFill_getV_pic(CLDBCommon.IESRecordset rs, int i, ref string picType, ref string picNo, ref string path)
	{
		string t1 = "";
		string sourceFile = "";

		if(m_oRuleNow != null && m_oRuleNow.RuleType == Enum_RuleType.eRuleCaxQry)
		{
			t1 = rs.get_fieldsText(i, "");
			picNo = t1;
			path = t1;
			if(!string.IsNullOrEmpty(t1))
			{
				picType = System.IO.Path.GetExtension(t1);
			}
			return;
		}

		if (rs.get_fieldType(i) == CLDBCommon.ESDataTypes.esAutoInc)
		{

			bool isMissing = false;
			// The configured type lacks the leading dot, and with no type the file is saved as
			// .bmp.
			if (string.IsNullOrEmpty(picType))
			{
				picType = ".bmp";
			}
			else
			{
				picType = "." + picType;
			}

			t1 = Pubfunc.RandomNo();


			string kkFolder = DBHelper.GetKKWkDir(st, m_tCaseInfo.kk)+System.IO.Path.DirectorySeparatorChar;
			sourceFile = kkFolder + t1 + picType;
			if(st.isWeb)
			{
				sourceFile = AppDomain.CurrentDomain.BaseDirectory + "chart" + System.IO.Path.DirectorySeparatorChar + t1 + picType;
			}

			int index = 0;
			// A taken name gets a growing numeric suffix, which is kept in the picture number: if
			// R.bmp exists, R1.bmp is tried next.
			while (System.IO.File.Exists(sourceFile))
			{
				index++;
				sourceFile = kkFolder + t1  + index.ToString() + picType;
				if (st.isWeb)
				{
					sourceFile = AppDomain.CurrentDomain.BaseDirectory + "chart" + System.IO.Path.DirectorySeparatorChar + t1  + index.ToString() + picType;
				}
			}
			if (index > 0)
			{
				t1 = t1 + index.ToString();
			}
			rs.ReadBlobToFile(i, sourceFile, ref isMissing);
			// A missing blob leaves neither a number nor a path.
			if (isMissing)
			{
				t1 = "";
				sourceFile = "";
			}

		}
		else
		{
			t1 = rs.get_fieldsText(i);

			if (!string.IsNullOrEmpty(t1))
			{
				if (!t1.StartsWith("P"))
				{
					cESParams rsArrW = new cESParams();
					rsArrW.SetText(0, "name", t1);
					CLDBCommon.IESRecordset rsPic = m_oLocalDba.ExecQuery("select path,type from case_pic where name=?", rsArrW, "", 0, 0, 0);
					using (rsPic)
					{
						if (!rsPic.eof)
						{
							path = rsPic.get_fieldsText("path");
							if (!string.IsNullOrEmpty(path))
							{
								if (System.IO.File.Exists(path))
								{
									picType = rsPic.get_fieldsText("type");
									long picNo0 = DateTime.Now.Ticks;
									string fileName = System.IO.Path.GetFileName(path);
									// Only the part from the last underscore of the old file name
									// is kept, so abc_x.png becomes <ticks>_x.png under the source
									// file path. The ticks value goes up by one until the name is
									// free.
									if (fileName.IndexOf("_") > -1)
									{
										fileName = fileName.Substring(fileName.LastIndexOf("_"));
									}
									sourceFile = Pubfunc.FileSpec(m_sSourceFilePath, (picNo0 + fileName));
									while (System.IO.File.Exists(sourceFile))
									{
										picNo0 = picNo0 + 1;
										sourceFile = Pubfunc.FileSpec(m_sSourceFilePath, (picNo0 + fileName));
									}
									System.IO.File.Copy(path, sourceFile);
									t1 = picNo0.ToString();
								}
							}

						}
					}

				}

			}
		}

		picNo = t1;
		path = sourceFile;
	}




	/// <summary>
	/// pop first available rult to workspace, and remove it from the queue
	/// </summary>
	/// <param name="rule"></param>
	public void Pop(ref cRuleBase rule)
	{
		// An empty queue yields null. Non-query rules clear m_oRuleNow, so the query-only methods
		// are never given a stale rule.
		if (m_oRulesWaiting.Count == 0)
		{
			rule = null;
			return;
		}
		if (m_oRulesWaiting.Item(0) is cRuleQry)
		{
			m_oRuleNow = (cRuleQry)m_oRulesWaiting.Item(0);
			rule = m_oRuleNow;
		}
		else
		{
			m_oRuleNow = null;
			rule = m_oRulesWaiting.Item(0);
		}

		m_oRulesWaiting.Remove(rule.RuleId);
		// Outside rule-cycle mode, popped rules are recorded so AppendRuleObj will not queue them
		// again. Web API readers are never recorded and can be queued again.
		if (!m_tCaseInfo.ruleCycle)
		{
			if (rule.RuleType != Enum_RuleType.eRuleWebApiReader)
				m_hRulesApplyed.Add(rule.RuleId, rule);
		}
	}


	/// <summary>
	/// Queues a rule unless it is already waiting or applied. With application order in force, the
	/// queue stays sorted by AppOrder and a new rule goes after existing rules of equal order. For
	/// orders 1,3,5, a rule of 4 lands before 5 and a rule of 3 after the existing 3. An empty
	/// queue, rule-cycle mode or useAppOrder false appends at the end.
	/// </summary>
	public void AppendRuleObj(cRuleBase rule,bool useAppOrder = true)
	{
		if (m_hRulesApplyed.ContainsKey(rule.RuleId))
		{
			return;
		}
		if (m_oRulesWaiting.ContainsKey(rule.RuleId))
		{
			return;
		}
		int index0 = -1;
		int len0 = m_oRulesWaiting.Count - 1;
		bool addToLast = false;


		if (m_oRulesWaiting.Count == 0 || this.m_tCaseInfo.ruleCycle || !useAppOrder)
		{
			addToLast = true;
		}
		else if (rule.AppOrder >= m_oRulesWaiting.Item(len0).AppOrder)
		{
			addToLast = true;
		}
		else if (rule.AppOrder < m_oRulesWaiting.Item(0).AppOrder)
		{
			index0 = 0;
		}
		else
		{
			index0 = 0;
			for (int i = 0; i < m_oRulesWaiting.Count; i++)
			{
				if (rule.AppOrder < m_oRulesWaiting.Item(i).AppOrder)
				{
					index0 = i;
					break;
				}
			}
		}

		if (addToLast)
		{
			m_oRulesWaiting.Add(rule.RuleId, rule);
		}

		if (index0 >= 0)
		{
			m_oRulesWaiting.Insert(index0, rule, rule.RuleId);
		}

	}
	/// <summary>
	/// Queues the rules named or identified in a comma list. Without preloaded case rules, query
	/// rules and rules of super type 2 are read from the local store, filtered by workflow when
	/// wftId is not zero. They are sorted by AppOrder or by their position in the list, and cax
	/// rules are skipped unless withCaxReader is set. With preloaded rules, each list item is
	/// looked up among them and unknown items are skipped.
	/// </summary>
	public void AppendRules(string idsOrNames, bool para1IsName = false,bool withCaxReader = false,int wftId = 0,bool useAppOrder = true)
	{
        if (string.IsNullOrEmpty(idsOrNames))
            return;
        if (this.m_tCaseInfo.Rules == null || m_tCaseInfo.Rules.Count == 0)
		{
			CESType_FilterRule filter = new CESType_FilterRule();

			if (para1IsName)
				filter.Names = idsOrNames;
			else
				filter.Ids = idsOrNames;

			if(wftId!=0)
			{
				filter.wftId = wftId;
			}

			var repo0 = new cRuleQryRepo();
			repo0.ConnectLocal(m_sLocalDbKey);
			var qrys = repo0.GetAll(filter);

			filter.SuperRuleType = 2;
			var repo1 = new cRuleBaseRepo();
			repo1.ConnectLocal(m_sLocalDbKey);
			var tins = repo1.GetAll(filter);

			var rs = new List<cRuleBase>();
			rs.AddRange(qrys);
			rs.AddRange(tins);

			if(useAppOrder)
				rs.Sort((a, b) => a.AppOrder - b.AppOrder);
			else
			{
				List<string> keys = new List<string>(idsOrNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
				// Positions come from IndexOf, so a rule whose key is missing from the list gets
				// -1 and sorts first.
				rs.Sort((a, b) => para1IsName ? keys.IndexOf(a.RuleName) - keys.IndexOf(b.RuleName) : keys.IndexOf(a.RuleId) - keys.IndexOf(b.RuleId));
			}

			for (int i = 0; i < rs.Count; i++)
			{
				if (
					(!withCaxReader) &&(rs[i].RuleType == Enum_RuleType.eRuleCaxQry || rs[i].RuleType == Enum_RuleType.eRuleCaxWriter)
					)
					continue;
				AppendRuleObj(rs[i], useAppOrder);
			}
		}
		else
		{
			string[] ids = idsOrNames.Split(',');
			cRuleBase theRule = null;
			for (int i = 0; i < ids.Length; i++)
			{
				if (para1IsName)
				{
					for (int i1 = 0; i1 < this.m_tCaseInfo.Rules.Count; i1++)
					{
						theRule = this.m_tCaseInfo.Rules[i1];
						if (theRule.RuleName == ids[i])
							break;
						theRule = null;
					}
				}
				else
				{
					theRule = m_tCaseInfo.Rules.Item(ids[i]);
				}
				if (theRule != null)
					AppendRuleObj(theRule, useAppOrder);
			}
		}
	}
	/// <summary>
	/// Describes the case data a spec needs, as an rtts XML string. For a specs root, table nodes
	/// come from its specReq, spec and specParam children, merged with the request's nodes first; a
	/// single spec uses its own rtts. Field parameters add one extra t element listing table ids,
	/// table names and id|field pairs. An empty string means nothing is needed or an error was
	/// recorded.
	/// </summary>
	public string getRepVar(string spec)
	{
		try
		{
			string sRttIds = "", sDtNames = "", sRtfIds = "";
			m_oXml.LoadXml(spec);
			System.Xml.XmlElement root = m_oXml.DocumentElement;
			System.Xml.XmlElement rttsNode = null;
			if (root.Name.ToLower() == "specs")
			{
				System.Xml.XmlNode pNode = null, dNode = null, dNode_req = null;
				System.Xml.XmlElement pNode_rtts = null, dNode_rtts = null;
				System.Xml.XmlElement dNode_rtts2 = null;

				pNode = root.SelectSingleNode("specParam");
				if (pNode != null)
				{
					pNode_rtts = Pubfunc.getNode((System.Xml.XmlElement)pNode,"rtts");
					_getFormVarOfMainTableSpec((System.Xml.XmlElement)pNode, ref sRttIds, ref sDtNames, ref sRtfIds);
				}
				dNode_req = root.SelectSingleNode("specReq");
				if(dNode_req != null)
				{ 
					dNode_rtts2 = Pubfunc.getNode((System.Xml.XmlElement)dNode_req, "rtts");
					_getFormVarOfMainTableSpec((System.Xml.XmlElement)dNode_req, ref sRttIds, ref sDtNames, ref sRtfIds);
				}
				dNode = root.SelectSingleNode("spec");
				if (dNode != null)
				{
					dNode_rtts = Pubfunc.getNode((System.Xml.XmlElement)dNode, "rtts");
					_getFormVarOfMainTableSpec((System.Xml.XmlElement)dNode, ref sRttIds, ref sDtNames, ref sRtfIds);
				}

				List<System.Xml.XmlElement> rttsNodeList = new List<System.Xml.XmlElement>();
				if(dNode_rtts2 != null)
					rttsNodeList.Add(dNode_rtts2);
				if (dNode_rtts != null)
					rttsNodeList.Add(dNode_rtts);
				if (pNode_rtts != null)
					rttsNodeList.Add(pNode_rtts);

				rttsNode = _MergeRttsNode(rttsNodeList);
			}
			else
			{
				_getFormVarOfMainTableSpec(root, ref sRttIds, ref sDtNames, ref sRtfIds);
				rttsNode = Pubfunc.getNode(root, "rtts");
			}

			if (rttsNode == null)
				rttsNode = m_oXml.CreateElement("rtts");

			if (!string.IsNullOrEmpty(sRttIds)) 
			{
				System.Xml.XmlElement tNode = m_oXml.CreateElement("t");
				tNode.SetAttribute("id", sRttIds);
				tNode.SetAttribute("name", sDtNames);
				tNode.SetAttribute("fid", sRtfIds);
				rttsNode.AppendChild(tNode);

			}

			if (rttsNode.ChildNodes.Count > 0)
			{
				return rttsNode.OuterXml;
			}


			return "";
		}
		catch(System.Exception exp)
		{
			SetErr($"Error in cRuleAgent.getRepVar: {exp.Message}", CESEnum_ErrType.Customed);
			return "";
		}
	}

	/// <summary>
	/// Merges several rtts nodes into the first one, which is changed in place and returned, and
	/// the caller's list loses its first entry. Tables missing from the first node are cloned
	/// whole; tables already present only gain the fields whose id they lack.
	/// </summary>
	private System.Xml.XmlElement _MergeRttsNode(List<System.Xml.XmlElement> nodes)
	{
		if (nodes == null || nodes.Count == 0)
			return null;
		if (nodes.Count == 1)
			return nodes[0];

		System.Xml.XmlElement ret = nodes[0];
		nodes.RemoveAt(0);

		string id_ = "";
		string name = "";
		System.Xml.XmlElement tNode = null;
		foreach (System.Xml.XmlElement rtts in nodes)
		{
			foreach (System.Xml.XmlElement t in rtts.ChildNodes)
			{
				id_ = t.GetAttribute("id");
				tNode = (System.Xml.XmlElement)ret.SelectSingleNode($"t[@id={id_}]");
				if (tNode == null)
				{
					tNode = (System.Xml.XmlElement)t.Clone();
					ret.AppendChild(tNode);
				}
				else
				{
					foreach (System.Xml.XmlElement f in t.ChildNodes)
					{
						name = f.GetAttribute("id");
						if(tNode.SelectSingleNode($"f[@id={name}]") == null)
						{
							tNode.AppendChild(f.Clone());
						}
					}
				}
			}
		}


		return ret;
	}

	/// <summary>
	/// Builds the combined case-data description for a set of rules. A single rule goes through
	/// getRepVar, and procedure exec rules pass their raw spec so its specParam part is seen. With
	/// several rules, _GetTempTableDef merges their temp-table definitions. Their field parameters,
	/// including those of procedure parameter specs, are gathered into one extra t element.
	/// </summary>
	public string GetRepVarInRules(cRules rules, Enum_DataIn iDataIn)
	{
		System.Xml.XmlElement var_specNode = null;
		string ret = "";
		if (rules.Count == 1)
		{
			var aloneRule = rules.Item(0);
			if (aloneRule.RuleType == Enum_RuleType.eRuleProcedureExec)
			{
				ret = this.getRepVar(aloneRule.RuleSpec);
			}
			else
			{
				var_specNode = this._GetRuleSpec_(aloneRule.RuleSpec, aloneRule.RuleType, iDataIn);
				ret = getRepVar(var_specNode.OuterXml);
			}
			return ret;
		}
		System.Xml.XmlElement rttsNode_union = m_oXml.CreateElement("rtts");
		this._GetTempTableDef(ref rttsNode_union, rules, iDataIn);

		string sRttIds_union = "", sDtNames_union = "", sRtfIds_union = "";
		System.Xml.XmlNode pNode = null;
		System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
		foreach (var rule in rules)
		{
			var_specNode = _GetRuleSpec_(rule.RuleSpec, rule.RuleType, iDataIn);
			_getFormVarOfMainTableSpec(var_specNode, ref sRttIds_union, ref sDtNames_union, ref sRtfIds_union);
			if (rule.RuleType == Enum_RuleType.eRuleProcedureExec)
			{
				xDoc.LoadXml(rule.RuleSpec);
				pNode = xDoc.DocumentElement.SelectSingleNode("specParam");
				if (pNode != null)
					_getFormVarOfMainTableSpec((System.Xml.XmlElement)pNode, ref sRttIds_union, ref sDtNames_union, ref sRtfIds_union);
			}

		}

		if (!string.IsNullOrEmpty(sRttIds_union))
		{
			System.Xml.XmlElement tNode = m_oXml.CreateElement("t");
			rttsNode_union.AppendChild(tNode);
			tNode.SetAttribute("id", sRttIds_union);
			tNode.SetAttribute("name", sDtNames_union);
			tNode.SetAttribute("fid", sRtfIds_union);
		}

		
		ret = rttsNode_union.OuterXml;
		return ret;
	}

	/// <summary>
	/// Picks the spec variant for a rule. Outside local data the communication variant is used,
	/// except that in command lists new-case, delete-case and mail rules still use the local one.
	/// </summary>
	private System.Xml.XmlElement _GetRuleSpec_(string spec, Enum_RuleType ruleType, Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB)
	{
		bool useCommInfo = iDataIn != Enum_DataIn.eDataInLocalDB;
		if (iDataIn == Enum_DataIn.eDataInCommandList)
		{
			switch (ruleType)
			{
				case Enum_RuleType.eRuleNewCase:
				case Enum_RuleType.eRuleDelCase:
				case Enum_RuleType.eRuleMail:
					useCommInfo = false;
					break;
			}
		}
		return _getSpecNode(spec, !useCommInfo);
	}

	/// <summary>
	/// For each field parameter whose table is known in the case tables, appends the table id, the
	/// table name and an id|field pair. The table name is the second dot-separated part of desc,
	/// and paramname "{F12}" gives field F12. Parameters of unknown tables are ignored.
	/// </summary>
	private void _getFormVarOfMainTableSpec(System.Xml.XmlElement specNode, ref string rttIds, ref string dtNames, ref string rtfIds)
	{

		System.Xml.XmlElement ndRtt = Pubfunc.getNode(specNode, "params");
		if (ndRtt == null)
		{
			return;
		}

		System.Xml.XmlNodeList paramNodes = ndRtt.SelectNodes(string.Format($"*[@paramsymbol='{((int)Enum_ParamType.esParamRtfId)}']"));

		string paramName = "";
		string desc = "";
		string dtName = "";
		int rttId = 0;
		foreach (System.Xml.XmlElement paramNode in paramNodes)
		{
			paramName = Pubfunc.getNodeAttr(paramNode, "paramname", "");
			desc = Pubfunc.getNodeAttr(paramNode, "desc", "").Split('.')[1];
			dtName = paramName.Substring(1, paramName.Length - 2);
			if (m_tCaseInfo.estables.ContainsKey(desc))
			{
				rttId = m_tCaseInfo.estables.Item(desc).Id;

				Pubfunc.f_appItemToList(rttId.ToString(), ref rttIds);
				Pubfunc.f_appItemToList(desc, ref dtNames);
				Pubfunc.f_appItemToList(rttId.ToString()+"|"+dtName, ref rtfIds);
			}
		}
	}


	/// <summary>
	/// Evaluates a logic spec: true when the query returns a row whose first column is greater than
	/// 0. Passing 0 as the user keeps the current case user.
	/// </summary>
	public bool AnswerIsTrue(string logicSpecXml, string rtId = "", string rcId = "", string kk = "", string wftName = "")
	{
		InitForApp(rtId,0,rcId,kk,wftName);

		int rowCount = 0;
		bool ret = false;

		IESRecordset rs0 = getRecordSet_(logicSpecXml, ref rowCount);
        if (rowCount > 0)
        {
			ret = rs0.get_fieldsInt(0) > 0;
		}
		
		rs0.Dispose();
		return ret;
	}

	/// <summary>
	/// Lists the input variables a spec expects as desc:basetype items and can also add them to ps.
	/// A name already in ps makes Add throw, which ends in a recorded error and an empty result.
	/// </summary>
	public string getInputVar(string specXml, Dictionary<string,string> ps = null)
	{
		try
		{
			System.Xml.XmlElement ndParams = Pubfunc.getNode(_getSpecNode(specXml), "params");
			if (ndParams == null) return "";
			System.Xml.XmlNodeList ndNms = ndParams.SelectNodes(string.Format("*[@paramsymbol='{0}']",((int)Enum_ParamType.esParamInputVar)));
			string pn = "", ret = "", baseType = "";
			foreach (System.Xml.XmlElement nd in ndNms)
			{
				pn = Pubfunc.getNodeAttr(nd, "desc", "");
				baseType = Pubfunc.getNodeAttr(nd, "basetype", "");
				Pubfunc.f_appItemToList(pn+":"+baseType, ref ret);

				if (ps != null)
				{
					ps.Add(pn, baseType);
				}

			}
			return ret;
		}
		catch (System.Exception exp)
		{
			SetErr($"Error in cRuleAgent.getInputVar: {exp.Message}", CESEnum_ErrType.Customed);
			return "";
		}
	}

	/// <summary>
	/// Defines the local destination table for the current rule. It holds kk, rn, an optional cn,
	/// mark, an identity rowid, and one F column per fill item, typed from the field definition or
	/// as text for formula fills. A destination table missing from the case tables raises an error.
	/// </summary>
	private BOTable _GetDestTable()
	{
		ESRtTable rttNode = m_tCaseInfo.estables.ItemById(m_oRuleNow.FillManner.RttIdDest);

		if (rttNode == null)
			throw new ESProgException($"Can not find table definition of {m_oRuleNow.FillManner.RttIdDest} in m_tCaseInfo.estables");

		BOTable dataTab = new BOTable();
		dataTab.SetTableName(m_oRuleNow.DestTabLocalName);

		dataTab.AddField("kk", ESDataTypes.esText,"","",0,true);
		dataTab.AddField("rn", ESDataTypes.esInt);

		// Cross tables whose fill range has head mark 0 keep a cn column but only take fields with
		// head mark 0; other cross tables get no cn.
		bool tempNoCnCol = (m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.cross && m_oRuleNow.FillManner.FillRngHeadMark() == 0);
		if (!(m_oRuleNow.FillManner.DestTabStyle == CESEnum_TabStyle.cross) | tempNoCnCol)
		{
			dataTab.AddField("cn", ESDataTypes.esInt);
		}
		dataTab.AddField("mark", ESDataTypes.esInt);
		
		dataTab.AddField("rowid", ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,isIdentity:true);

		int rtfId0 = 0;
		ESRtField fldNode = null;
		ESDataTypes dt0 = ESDataTypes.esText;
		ESRuleQry_FillSet fillSet = m_oRuleNow.FillManner;

		if (m_oRuleNow.RuleType == Enum_RuleType.eRuleProcedureQry && m_oRuleNow.FillManner.Count ==0)
			fillSet = this.m_hRuleProcedures.Item(m_oRuleNow.RuleId).ParamSet.GetOutputParamFillSet();

		foreach (ESRuleQry_FillItem fillItem in fillSet)
		{

			rtfId0 = fillItem.RtfIdDest;
			fldNode = rttNode.Fields.ItemById(rtfId0);
			if(tempNoCnCol && fldNode.HeadMark != 0)
			{
				continue;
			}
			if (fillItem.Op == Enum_RuleFillOp.esFillOpSetFormula)
			{
				dt0 = ESDataTypes.esText;
			}
			else
			{
				dt0 = DBHelper.BaseType2DataType(fldNode.BaseType, fldNode.L, fldNode.D);
			}

			dataTab.AddField("F" + rtfId0.ToString(), dt0);
		}

		return dataTab;
	}



	/// <summary>
	/// Clears the queue, the applied list, the current rule and the error state. Case info, caches
	/// and input variables remain.
	/// </summary>
	public void Reset()
	{
		m_hRulesApplyed.Clear();
		m_oRulesWaiting.Clear();
		m_oRuleNow = null;

		this.ErrInfo.Reset();


	}

	/// <summary>
	/// Returns a spec's SQL with parameters substituted, without running it, though parsing still
	/// creates the spec's temp tables. The dialect follows the main accessor when one exists, else
	/// the connection state.
	/// </summary>
	public string getFinalSql_(string spec,string rtId = "",int userId = 0,string rcId = "")
	{
		string sql0 = "";

		cESParams arrW0 = new cESParams();

		InitForApp(rtId, userId, rcId);

		parseSpec_(spec, ref sql0, ref arrW0,false,false,true,null);
		var dbType = st.dbmsType;
		if (this.m_oDba != null)
			dbType = m_oDba.DBMSType;

		sql0 = SqlHelper.MakeSql(sql0, arrW0, dbType);

		return sql0;
	}


	/// <summary>
	/// Creates in one pass the temp tables a set of rules needs. Their definitions are merged into
	/// one spec and built with encryption on and distinct-from-self off; new-case and delete-case
	/// rules are left out.
	/// </summary>
	internal void Exec_CreTmpTab_(cRules rules, Enum_DataIn iDataIn)
	{

		System.Xml.XmlElement rttsNode_union = m_oXml.CreateElement("rtts");
		this._GetTempTableDef(ref rttsNode_union, rules, iDataIn, true);

		System.Xml.XmlElement specNode_union = m_oXml.CreateElement("spec");
		specNode_union.AppendChild(rttsNode_union);
		makeRepTab_(specNode_union, Enum_RuleType.eRuleQry, false, null, true);
	}

	/// <summary>
	/// Merges every rule's rtts into rttsDest by table id, adding only fields not yet present. A
	/// table taken from a rule whose UseTrans is 0 is marked useTrans=0, and the first such mark is
	/// kept. New-case, delete-case, mail, new-word and procedure exec rules always read their local
	/// spec variant.
	/// </summary>
	private void _GetTempTableDef(ref System.Xml.XmlElement rttsDest,cRules rules, Enum_DataIn iDataIn,bool onExec = false)
	{
		bool useCommInfo = false;
		System.Xml.XmlNode rttNodes = null;
		

		string rttId = "";
		string rtfId = "";
		System.Xml.XmlElement rttNode_union = null;


		foreach (var rule in rules)
		{
			if (onExec && (rule.RuleType == Enum_RuleType.eRuleNewCase || rule.RuleType == Enum_RuleType.eRuleDelCase))
				continue;

			useCommInfo = iDataIn != Enum_DataIn.eDataInLocalDB;
			if (rule.RuleType == Enum_RuleType.eRuleNewCase || rule.RuleType == Enum_RuleType.eRuleDelCase || rule.RuleType == Enum_RuleType.eRuleMail || rule.RuleType == Enum_RuleType.eRuleNewWord || rule.RuleType == Enum_RuleType.eRuleProcedureExec)
				useCommInfo = false;

			rttNodes = _getSpecNode(rule.RuleSpec, !useCommInfo).SelectSingleNode("rtts");
			if (rttNodes == null)
				continue;
			foreach (System.Xml.XmlElement rttNode in rttNodes.ChildNodes)
			{
				rttId = rttNode.GetAttribute("id");
				rttNode_union = (System.Xml.XmlElement)rttsDest.SelectSingleNode($"t[@id={rttId}]");
				if (rttNode_union == null)
				{
					rttNode_union = (System.Xml.XmlElement)rttNode.Clone();
					if (rule.UseTrans == 0)
						rttNode_union.SetAttribute("useTrans", rule.UseTrans.ToString());
					rttsDest.AppendChild(rttNode_union);
				}
				else
				{
					if(!rttNode_union.HasAttribute("useTrans") && rule.UseTrans == 0)
						rttNode_union.SetAttribute("useTrans", rule.UseTrans.ToString());

					foreach (System.Xml.XmlElement rtfNode in rttNode.ChildNodes)
					{
						rtfId = rtfNode.GetAttribute("id");
						if (rttNode_union.SelectSingleNode($"f[@id={rtfId}]") == null)
							rttNode_union.AppendChild(rtfNode.Clone());
					}
				}
			}

		}
	}

	/// <summary>
	/// Executes one non-query rule against the server. It picks the spec variant and the
	/// transaction mode, then acts by rule type. It may return rows through rs, run statements with
	/// m_oDba, repeat changes on work-item copies through UpdWiData, or gather the ids of cases to
	/// resave. Errors are recorded and false is returned.
	/// </summary>
	internal bool Exec_(cRuleBase rule, Enum_DataIn iDataIn, ref CLDBCommon.IESRecordset rs,ref string resaveRcIds, bool beforeSaveData = false, bool manualApply = false)
	{
		try
		{
			
			if(string.IsNullOrEmpty(rule.RuleSpec))
				ThrowError(cstErrStart + 5, rule.RuleName+"("+rule.RuleId+")");

			bool usedb_ = false;
			usedb_ = iDataIn != Enum_DataIn.eDataInLocalDB;
			if (iDataIn == Enum_DataIn.eDataInCommandList)
			{
				switch (rule.RuleType)
				{
					case Enum_RuleType.eRuleNewCase:
					case Enum_RuleType.eRuleDelCase:
					case Enum_RuleType.eRuleMail:
					case Enum_RuleType.eRuleWebApiWriter:
					case Enum_RuleType.eRuleNewWord:
					case Enum_RuleType.eRuleUser:
					case Enum_RuleType.eRuleProcedureExec:
						usedb_ = false;
						break;
				}
			}

			// Rules on another data source use their own transaction setting, and before data is
			// saved a setting of 0 becomes -1. All other rules run with 1.
			int useTrans_ = 1;
			if (rule.DsId > 0)
			{
				useTrans_ = rule.UseTrans;
				if(useTrans_ == 0)
				{
					if(beforeSaveData) 
						useTrans_ = -1;
				}
			}


			string sql = "";
			cESParams arrW = new cESParams();
			cSpecInfo specInfo = new cSpecInfo();


			CLDBCommon.IDBAccessor doba = m_oDba;
			switch (rule.RuleType)
			{
				case Enum_RuleType.eRuleNewCase:
				case Enum_RuleType.eRuleNewWord:
				case Enum_RuleType.eRuleWebApiWriter:
					doba = DBHelper.CreateDba(m_oConnState);

					parseSpec_(rule.RuleSpec, ref sql, ref arrW,false,usedb_, rule.DistinctFromSelf, doba,rule.RuleType);
					sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
					rs = doba.CommitQuery(sql);
					if (rs != null)
					{
						if(rule.RuleType == Enum_RuleType.eRuleNewWord || rule.RuleType == Enum_RuleType.eRuleWebApiWriter)
							DBHelper.DataDecryptSM4_rs(rs);
						DBHelper.CasePicLinkDownloadUrlEncryptSM3_rs(rs);
					}

					break;
				case Enum_RuleType.eRuleDelCase:
					doba = DBHelper.CreateDba(m_oConnState);
					parseSpec_(rule.RuleSpec, ref specInfo,ref arrW, false, usedb_,true, doba);
					sql = specInfo.sql;
					sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
					rs = doba.CommitQuery(sql,arrW,"",true,false,true);
					// When the main delete query returns nothing, the backup SQL runs only if the
					// destination template has a workflow.
					if (rs.eof)
					{
						sql = specInfo.sqlBak;
						if (!string.IsNullOrEmpty(sql))
						{
							cWorkflowRepo wfr = new cWorkflowRepo();
							wfr.Connect(doba);
							if (wfr.HasWorkflow(rule.RtIdDest, false))
							{
								sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
								rs = doba.CommitQuery(sql, arrW, "", true, true);
							}
						}

					}
					break;
				case Enum_RuleType.eRuleDelDetail:
					// Passing true tells parsing the temp tables already exist. The backup,
					// picture and link statements run before the main statement.
					parseSpec_(rule.RuleSpec, ref specInfo,ref arrW, true, usedb_,true);
					sql = specInfo.sqlBak;
					if (!string.IsNullOrEmpty(sql))
					{
						sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
						m_oDba.ExecSql(ref sql, arrW, "", true,useTrans_);
					}
					sql = specInfo.sqlPic;
					if (!string.IsNullOrEmpty(sql))
					{
						sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
						m_oDba.ExecSql(ref sql, arrW, "", true,useTrans_);
					}
					sql = specInfo.sqlLink;
					if (!string.IsNullOrEmpty(sql))
					{
						sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
						m_oDba.ExecSql(ref sql, arrW, "", true,useTrans_);
					}
					sql = specInfo.sql;
					sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
					m_oDba.ExecSql(ref sql, arrW, "", true,useTrans_);
					if(!UpdWiData(rule, sql, arrW,useTrans_, doba))
						return false;
					if (!string.IsNullOrEmpty(specInfo.sqlResave))
					{
						this.Exec_GetResaveRcIds(rule, ref resaveRcIds, beforeSaveData);
					}
					break;
				case Enum_RuleType.eRuleUpd:
				case Enum_RuleType.eRuleInsDetail:
					parseSpec_(rule.RuleSpec, ref specInfo,ref arrW, true, usedb_, true);
					sql = specInfo.sql;
					if (!string.IsNullOrEmpty(sql))
					{
						sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType, "",m_oConnState.dbmsType != CLDBCommon.DBMSTypes.MSSQL && rule.RuleType == Enum_RuleType.eRuleInsDetail);
						// Without TriggerCalc_, the change-flag assignment of update rules is
						// removed and the flag inserted by detail inserts is set to 0.
						if (!rule.TriggerCalc_ && sql.Contains(",ExcelServerCHG=1") && rule.RuleType == Enum_RuleType.eRuleUpd)
						{
							sql = sql.Replace(",ExcelServerCHG=1","");
						}
						if (!rule.TriggerCalc_ && sql.Contains(",1 as ExcelServerCHG") && rule.RuleType == Enum_RuleType.eRuleInsDetail)
						{
							sql = sql.Replace(",1 as ExcelServerCHG", ",0 as ExcelServerCHG");
						}
						m_oDba.ExecSql(ref sql, arrW, "", false,useTrans_);
						if (!UpdWiData(rule, sql, arrW,useTrans_, doba))
							return false;
					}
					if (!string.IsNullOrEmpty(specInfo.sqlForSelect))
					{
						this.Exec_UpdatePicOrLink(rule, ref rs, beforeSaveData);
					}
					if (!string.IsNullOrEmpty(specInfo.sqlResave))
					{
						this.Exec_GetResaveRcIds(rule, ref resaveRcIds, beforeSaveData);
					}
					break;
				case Enum_RuleType.eRuleMail:
				case Enum_RuleType.eRuleUser:
					doba = DBHelper.CreateDba(m_oConnState);
					parseSpec_(rule.RuleSpec, ref sql, ref arrW, false, usedb_, true, doba);
					sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
					rs = doba.CommitQuery(sql);
					break;
				case Enum_RuleType.eRuleProcedureExec:
					// When there is no parameter row the procedure is skipped and the rule still
					// succeeds.
					if(!this.QryRuleProcedureParam(rule.RuleSpecParam,rule.RuleId,rule.DistinctFromSelf,usedb_))
					{
						return true;
					}

                    parseSpec_(rule.RuleSpec, ref sql,ref arrW,false,false,true,null,Enum_RuleType.eRuleQry);
                    sql = SqlHelper.MakeSql(sql,arrW,m_oConnState.dbmsType);
					m_oDba.ExecSql(ref sql, null, "", true, 0);

					break;
				default:
					bool matchCol = rule.RuleType == Enum_RuleType.eRuleMessage? rule.DistinctFromSelf:true;

					parseSpec_(rule.RuleSpec, ref sql, ref arrW, false, usedb_, matchCol,doba,Enum_RuleType.eRuleQry);

					sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
					// Message rules whose SQL lacks Target get State, Target, SendTime and
					// FromDisp. The column names go after the first sourceid and constant values
					// after "as sourceid", both found ignoring case. The statement is then
					// repeated with Target 1, and getdate() becomes now() on MySQL and PostgreSQL.
					if (rule.RuleType == Enum_RuleType.eRuleMessage && !sql.Contains("Target"))
					{
						int pos = 0;
						pos = sql.ToLower().IndexOf("sourceid");
						if (pos > -1)
						{
							sql = sql.Insert(pos + 8, ",State,Target,SendTime,FromDisp");
						}
						pos = sql.ToLower().IndexOf("as sourceid");
						if (pos > -1)
						{
							sql = sql.Insert(pos + 11, ",0 as State,0 as Target,getdate() as SendTime,'system' as FromDisp");
						}
						sql += ";" + sql.Replace("0 as Target", "1 as Target");

						if (m_oConnState.dbmsType == CLDBCommon.DBMSTypes.MySQL || m_oConnState.dbmsType == CLDBCommon.DBMSTypes.PostgreSQL)
							sql = sql.Replace("getdate()", "now()");

					}
					m_oDba.ExecSql(ref sql, null, "", true, useTrans_);
					break;
			}

			return true;
		}
		catch (System.Exception exp)
		{
			SetErr("Error in cRuleAgent.Exec: " + exp.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}


	/// <summary>
	/// Repeats a delete, update or detail insert on the destination's work-item copy table, named
	/// after the destination plus _wi. It applies only when the rule asks to update temporary cases
	/// or workflow history, the rule uses the main data source, and the copy table exists. Table
	/// names are swapped for their _wi copies and ES_WorkItem is joined on the work item id. When
	/// only temporary cases are updated, the join is further limited by state1 and IsFirst.
	/// </summary>
	private bool UpdWiData(cRuleBase rule,string sql,CLDBCommon.cESParams arrW,int iUseTrans, CLDBCommon.IDBAccessor dba)
	{
		if (!(rule.UpdTmpCase || rule.UpdWfHisData))
			return true;
		if (rule.DsId != 0)
			return true;

		string tmpTabName = rule.DtNameDest + "_wi";
		if (!DBHelper.CheckTableExists(dba, tmpTabName))
			return true;

		string sql1 = "";
		try
		{
			ESRtTableRepo r0 = new ESRtTableRepo();
			r0.Connect(dba);

			// 获取任务定义的表
			var rtts = r0.GetAll(rule.RtIdDest,false, true,false,false);



			int pos = 0;

			switch (rule.RuleType)
			{
				case Enum_RuleType.eRuleUpd:
					sql1 = sql;
					foreach (var rtt in rtts)
					{
						sql1 = sql1.Replace(SqlHelper.AddSquareBrackets(rtt.Name, dba.DBMSType), SqlHelper.AddSquareBrackets(rtt.Name + "_wi", dba.DBMSType));

					}

					// LastIndexOf is case-sensitive, and ES_WorkItem is placed just after the last
					// lowercase "from ". A statement without where gets "where 1=1" so the and
					// clauses can follow.
					pos = sql1.LastIndexOf("from");
					sql1 = sql1.Insert(pos + 5, "ES_WorkItem,");
					if (sql1.ToLower().IndexOf("where") == -1)
						sql1 += " where 1=1";
					sql1 += $" and ES_WorkItem.WiId = {SqlHelper.AddSquareBrackets(tmpTabName, dba.DBMSType)}.ExcelServerWIID";
					if (rule.UpdTmpCase && !rule.UpdWfHisData)
					{
						sql1 += " and (ES_WorkItem.state1 = 1";
						sql1 += " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
					}
					break;
				case Enum_RuleType.eRuleDelDetail:
					sql1 = sql;
					foreach (var rtt in rtts)
					{
						sql1 = sql1.Replace(SqlHelper.AddSquareBrackets(rtt.Name, dba.DBMSType), SqlHelper.AddSquareBrackets(rtt.Name + "_wi", dba.DBMSType));

					}
					if (dba.DBMSType != DBMSTypes.MSSQL)
					{
						pos = sql1.IndexOf("select * from");
						string str_from;
						string str_where;
						if (pos >= 0)
						{
							// Outside MSSQL the delete is parsed by regex into its target,
							// subquery tables and conditions, then rebuilt as a delete with where
							// exists over the work item table. A statement matching neither
							// pattern raises an error.
							System.Text.RegularExpressions.MatchCollection mResult = System.Text.RegularExpressions.Regex.Matches(sql1, "delete from (?<s1>.*?) where exists \\(select \\* from (?<s2>.*?) where (?<s3>.*?)\\)$");
							if (mResult.Count == 0)
								this.ThrowError("error in UpdWiData: sql incomplete.");

							str_from = mResult[0].Result("${s2}") + ",ES_WorkItem";
							str_where = mResult[0].Result("${s3}");
						}
						else
						{
							System.Text.RegularExpressions.MatchCollection mResult = System.Text.RegularExpressions.Regex.Matches(sql1, "delete from (?<s1>.*?) where (?<s2>.*?$)");
							if (mResult.Count == 0)
								this.ThrowError("error in UpdWiData: sql incomplete.");

							str_from = "ES_WorkItem";
							str_where = mResult[0].Result("${s2}");
						}

						str_where += $" and ES_WorkItem.WiId = {SqlHelper.AddSquareBrackets(tmpTabName, dba.DBMSType)}.ExcelServerWIID";
						if (rule.UpdTmpCase && !rule.UpdWfHisData)
						{
							str_where += " and (ES_WorkItem.state1 = 1";
							str_where += " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
						}
						sql1 = $"delete from {SqlHelper.AddSquareBrackets(tmpTabName, dba.DBMSType)} where exists (select * from {str_from} where {str_where})";
					}
					else
					{
						pos = sql1.IndexOf("from");
						sql1 = sql1.Insert(pos + 5, "ES_WorkItem,");
						if (sql1.ToLower().IndexOf("where") == -1)
							sql1 += " where 1=1";
						sql1 += $" and ES_WorkItem.WiId = {SqlHelper.AddSquareBrackets(tmpTabName, dba.DBMSType)}.ExcelServerWIID";
						if (rule.UpdTmpCase && !rule.UpdWfHisData)
						{
							sql1 += " and (ES_WorkItem.state1 = 1";
							sql1 += " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
						}
					}
					break;
				case Enum_RuleType.eRuleInsDetail:
					if (dba.DBMSType != DBMSTypes.MSSQL)
					{
						// Outside MSSQL the insert must consist of exactly three execute immediate
						// parts, read as the select, the insert and the resave. Doubled quotes are
						// restored before editing, and each part is wrapped again afterwards.
						System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(sql, "execute immediate '(.*?);'");
						if (mc.Count != 3)
							this.ThrowError("error in UpdWiData: sql incomplete.");
						string sql_select = "";
						string sql_into = "";
						string sql_resave = "";
						int k0 = 0;
						foreach (System.Text.RegularExpressions.Match ma in mc)
						{
							if (k0 == 0)
							{
								sql_select = ma.Groups[1].ToString().Replace("''", "'");
							}
							else if (k0 == 1)
							{
								sql_into = ma.Groups[1].ToString().Replace("''", "'");
							}
							else if (k0 == 2)
							{
								sql_resave = ma.Groups[1].ToString().Replace("''", "'");
							}
							k0++;
						}

						string sql_from = "";
						string tabName_simple = "";
						foreach (var rtt in rtts)
						{
							if (string.IsNullOrEmpty(tabName_simple) && rtt.Style == CESEnum_TabStyle.simple)
								tabName_simple = rtt.Name;
							sql_select = sql_select.Replace(SqlHelper.AddSquareBrackets(rtt.Name, dba.DBMSType), SqlHelper.AddSquareBrackets(rtt.Name + "_wi", dba.DBMSType));
						}
						if(string.IsNullOrEmpty(tabName_simple))
							tabName_simple = rtts.Item(0).Name;

						pos = sql_select.IndexOf("from ", StringComparison.OrdinalIgnoreCase);
						if (!string.IsNullOrEmpty(tabName_simple))
						{
							// The work item id from the first simple table's copy, or from the
							// first table when none is simple, is added to the select list just
							// before from.
							sql_select = sql_select.Insert(pos - 1, "," + SqlHelper.AddSquareBrackets(tabName_simple + "_wi", dba.DBMSType) + ".ExcelServerWIID" + " as ExcelServerWIID");
						}
						else
						{
							sql_select = sql_select.Insert(pos - 1, ",'' as ExcelServerWIID");
						}

						sql_into = sql_into.Replace(rule.DtNameDest, tmpTabName);

						pos = sql_into.IndexOf(")");
						sql_into = sql_into.Insert(pos, ",ExcelServerWIID");
						pos = sql_into.IndexOf("from \"##t_ru", StringComparison.OrdinalIgnoreCase);
						sql_into = sql_into.Insert(pos - 1, ",_a.ExcelServerWIID");

						pos = sql_into.IndexOf("from \"##t_ru", StringComparison.OrdinalIgnoreCase);
						sql_into = sql_into.Insert(pos + 5, "ES_WorkItem,");

						sql_from = "ES_WorkItem.WiId = _a.ExcelServerWIID";
						if (rule.UpdTmpCase && !rule.UpdWfHisData)
						{
							sql_from += " and (ES_WorkItem.state1 = 1";
							sql_from += " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
						}
						sql_into += ((sql_into.ToLower().IndexOf("as _a where") > -1)? " and ": " where ") + sql_from;

						sql1 = "begin ";
						sql1 += SqlHelper.AddExecuteImmediate(sql_select);
						sql1 += SqlHelper.AddExecuteImmediate(sql_into);
						sql1 += SqlHelper.AddExecuteImmediate(sql_resave);
						sql1 += " end;";

					}
					else
					{
						string sql_from = "";
						pos = sql.IndexOf("insert into");
						string sql_select = sql.Substring(0, pos);
						string tabName_simple = "";
						foreach (var rtt in rtts)
						{
							if (string.IsNullOrEmpty(tabName_simple) && rtt.Style == CESEnum_TabStyle.simple)
								tabName_simple = rtt.Name;
							sql_select = sql_select.Replace(SqlHelper.AddSquareBrackets(rtt.Name, dba.DBMSType), SqlHelper.AddSquareBrackets(rtt.Name + "_wi", dba.DBMSType));
						}
						if (string.IsNullOrEmpty(tabName_simple))
							tabName_simple = rtts.Item(0).Name;

						pos = sql_select.IndexOf("into #t_ru", StringComparison.OrdinalIgnoreCase);
						if (!string.IsNullOrEmpty(tabName_simple))
						{
							sql_select = sql_select.Insert(pos - 1, "," + SqlHelper.AddSquareBrackets(tabName_simple + "_wi", dba.DBMSType) + ".ExcelServerWIID" + " as ExcelServerWIID");
						}
						else
						{
							sql_select = sql_select.Insert(pos - 1, ",'' as ExcelServerWIID");
						}
						// Row numbers restart for each work item, because the identity column is
						// replaced by ROW_NUMBER partitioned by the work item id.
						sql_select = sql_select.Replace("identity(int,1,1) as ExcelServerRN", "ROW_NUMBER() over (partition by [" + tabName_simple + "_wi].ExcelServerWIID order by [" + tabName_simple + "_wi].ExcelServerRN) as ExcelServerRN");

						pos = sql.IndexOf("insert into");
						sql1 = sql.Substring(pos);
						sql1 = sql1.Replace(rule.DtNameDest, tmpTabName);
						pos = sql1.IndexOf(")");
						sql1 = sql1.Insert(pos, ",ExcelServerWIID");
						pos = sql1.IndexOf("from #t_ru", StringComparison.OrdinalIgnoreCase);
						sql1 = sql1.Insert(pos - 1, ",_a.ExcelServerWIID");

						pos = sql1.IndexOf("from #t_ru", StringComparison.OrdinalIgnoreCase);
						sql1 = sql1.Insert(pos + 5, "ES_WorkItem,");

						sql_from = "ES_WorkItem.WiId = _a.ExcelServerWIID";
						if (rule.UpdTmpCase && !rule.UpdWfHisData)
						{
							sql_from += " and (ES_WorkItem.state1 = 1";
							sql_from += " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
						}
						// The condition is spliced in before the last character of the text ahead
						// of drop table, and the drop statement is appended again unchanged.
						pos = sql1.IndexOf("drop table");
						string str2 = sql1.Substring(pos);
						sql1 = sql1.Substring(0, pos).TrimEnd();
						sql1 = sql1.Insert(sql1.Length-1, ((sql1.ToLower().IndexOf("as _a where") > -1)?" and ": " where ") + sql_from);
						sql1 += str2;
						sql1 = sql_select + sql1;

					}
					break;
			}

			dba.ExecSql(ref sql1, arrW, "", false, iUseTrans);
			return true;
		}
		catch(System.Exception exp)
		{
			SetErr("Error in cRuleAgent.UpdTmpCase: " + exp.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}

	/// <summary>
	/// Reads the rows whose pictures or links an update or insert touched, through sqlForSelect.
	/// When that SQL has two parts split by a semicolon, the first runs as a statement and the
	/// second is the query.
	/// </summary>
	private void Exec_UpdatePicOrLink(cRuleBase rule,ref CLDBCommon.IESRecordset rs, bool beforeSaveData = false)
	{
		CLDBCommon.IDBAccessor dba = DBHelper.CreateDba(m_oConnState);

		cSpecInfo specInfo = new cSpecInfo();
		CLDBCommon.cESParams arrW = new CLDBCommon.cESParams();
		parseSpec_(rule.RuleSpec, ref specInfo, ref arrW, false, beforeSaveData, true, dba);
		string sql = specInfo.sqlForSelect;

		if (string.IsNullOrEmpty(sql))
			return;

		string[] sqlAry = sql.Split(';');
		string sql0 = "";
		if (sqlAry.Length == 2)
		{
			sql0 = SqlHelper.MakeSql(sqlAry[0], arrW, m_oConnState.dbmsType);
			dba.ExecSql(ref sql0, arrW, "", false, 1);
			sql = sqlAry[1];
		}

		sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType);
		rs = dba.CommitQuery(sql, arrW);
	}
	/// <summary>
	/// Collects the ids of cases to resave. sqlResave is split like sqlForSelect into a preparatory
	/// statement and a query, both run on a new accessor, and the first column of each row is
	/// appended to resaveRcIds.
	/// </summary>
	private void Exec_GetResaveRcIds(cRuleBase rule, ref string resaveRcIds, bool beforeSaveData = false)
	{
		CLDBCommon.IDBAccessor dba = DBHelper.CreateDba(m_oConnState);

		cSpecInfo specInfo = new cSpecInfo();
		CLDBCommon.cESParams arrW = new CLDBCommon.cESParams();
		parseSpec_(rule.RuleSpec, ref specInfo, ref arrW, false, beforeSaveData, true, dba);
		string sql = specInfo.sqlResave;

		if (string.IsNullOrEmpty(sql))
			return;

		string[] sqlAry = sql.Split(';');
		string sql0 = "";
		if (sqlAry.Length == 2)
		{
			sql0 = SqlHelper.MakeSql(sqlAry[0], arrW, m_oConnState.dbmsType);
			dba.ExecSql(ref sql0, arrW, "", false, 1);
			sql = sqlAry[1];
		}
		sql = SqlHelper.MakeSql(sql, arrW, m_oConnState.dbmsType, "", m_oConnState.dbmsType != CLDBCommon.DBMSTypes.MSSQL && rule.RuleType == Enum_RuleType.eRuleInsDetail);

		var rs0 = dba.CommitQuery(sql);
		using (rs0)
		{
			while (!rs0.eof)
			{
				Pubfunc.f_appItemToList(rs0.get_fieldsText(0), ref resaveRcIds);
				rs0.MoveNext();
			}
		}
	}

	/// <summary>
	/// When the destination table has rows flagged as changed, its field definitions are read and
	/// ESRtFieldRepo.DataEncrypt runs with the update-rule trigger. The transaction on dba is then
	/// committed, and a failed commit is rolled back and raised.
	/// </summary>
	private void Exec_DataDecrypt(cRuleBase rule)
	{
		string sql = $"select count(1) from {SqlHelper.AddSquareBrackets(rule.DtNameDest, dba.DBMSType)} where {SqlHelper.SysFldName(CESEnum_SysFld.sysChanged)}=1";
		var rs = dba.CommitQuery(sql);
		using (rs)
		{
			if (rs.get_fieldsInt(0) > 0)
			{
				ESRtTableRepo repo = new ESRtTableRepo();
				repo.Connect(dba);
				var rtt = repo.GetOne(rule.RtIdDest, rule.DtNameDest);
				if (rtt == null)
					ThrowError(repo.ErrInfo);

				ESRtFieldRepo fldRepo = new ESRtFieldRepo();
				fldRepo.Connect(dba);
				fldRepo.DataEncrypt(rule.DtNameDest, rtt.Fields, Enum_DataEncrypt_TriggerType.ByUpdRule);

				if (!dba.CommitTrans())
				{
					dba.RollbackTrans();
					ThrowError(dba.errDescription);
				}

			}

		}
	}
	/// <summary>
	/// Same two-part handling as Exec_UpdatePicOrLink, but on an accessor and parameter set
	/// supplied by the caller.
	/// </summary>
	private IESRecordset _Exec_GetPicOrLink(CLDBCommon.IDBAccessor dba, string sqlForSelect, ref cESParams arrW)
	{
		string[] sqlAry = sqlForSelect.Split(';');
		string sql0 = "";
		if (sqlAry.Length == 2)
		{
			sql0 = SqlHelper.MakeSql(sqlAry[0], arrW, m_oConnState.dbmsType);
			dba.ExecSql(ref sql0, arrW, "", false, 1);
			sqlForSelect = sqlAry[1];
		}
		sqlForSelect = SqlHelper.MakeSql(sqlForSelect, arrW, m_oConnState.dbmsType);
		return dba.CommitQuery(sqlForSelect, arrW);
	}


	/// <summary>
	/// Runs a spec's rollbacksql for one case id. An empty statement does nothing. A statement
	/// lacking the Rc1 system variable is refused, since that variable is the only value bound
	/// here.
	/// </summary>
	internal void doRollBack_(CLDBCommon.IDBAccessor dba, string spec, string rcId,bool useDBData = true)
	{
		string sql = Pubfunc.getNodeAttr(_getSpecNode(spec, !useDBData), "rollbacksql", "");

		if (string.IsNullOrEmpty(sql))
			return;

		if (sql.IndexOf(RulePubFunc.cst_SysVar_Rc1) < 0)
			ThrowError("No 'ExcelServerRc1' appeared in the rollback sql: " + sql);

		cESParams rsArrW = new cESParams();
		DBHelper.SetCol(ref rsArrW, RulePubFunc.cst_SysVar_Rc1, rcId, ESDataTypes.esText);
		sql = SqlHelper.MakeSql(sql, rsArrW, m_oConnState.dbmsType);
		dba.ExecSql(ref sql, rsArrW, "", true, 1);
	}

	#region local processing

	///<summary>替换指标表达式中的系统变量</summary>
	internal string GetIndexSpec_(string spec, string promptOnError)
	{
		try
		{
			if (string.IsNullOrEmpty(spec))
			{
				return "";
			}
			// Tokens in angle brackets are collected: {...} tokens are system variables, and
			// T<n>.F<m> tokens are case fields grouped by table. For "<T3.F7>*<T3.F8>+<{X}>",
			// table 3 gets "7,8" and {X} becomes a system variable. Other tokens are left alone,
			// and a < without a closing > ends the scan.
			List<string> ndxSymbol_noTable = new List<string>();
			Dictionary<int, string> ndxSymbol = new Dictionary<int, string>();
			int rttId = 0, rtfId = 0, indexOfDot = 0;
			string source1 = spec;
			int index1 = 0, index2 = 0;
			string var0 = "";

			index1 = source1.IndexOf('<');
			while (index1 >= 0)
			{
				index2 = source1.IndexOf('>', index1 + 1);
				if (index2 < 0)
				{
					break;
				}
				var0 = source1.Substring(index1 + 1, index2 - index1 - 1);
				if (var0.Substring(0, 1) == "{")
					ndxSymbol_noTable.Add(var0);
				else
				{
					indexOfDot = var0.IndexOf('.');
					if (indexOfDot > -1 && System.Text.RegularExpressions.Regex.IsMatch(var0, "^T\\d+.F\\d+$"))
					{
						rttId = int.Parse(var0.Substring(0, indexOfDot).Substring(1));
						rtfId = int.Parse(var0.Substring(indexOfDot + 1).Substring(1));
						if (!ndxSymbol.ContainsKey(rttId))
						{
							ndxSymbol.Add(rttId, rtfId.ToString());
						}
						else
						{
							ndxSymbol[rttId] = ndxSymbol[rttId] + (Pubfunc.f_itemExists(rtfId.ToString(), ndxSymbol[rttId]) ? "" : ("," + rtfId.ToString()));
						}
					}
				}
				source1 = source1.Substring(index2+1);
				index1 = source1.IndexOf('<');
			}

			source1 = spec;
			string var0_val = "";


			foreach (string var0_ in ndxSymbol_noTable)
			{
				var0_val = "";
				// System variables come from the current work item first, then from user info.
				// User info is reloaded when the name is missing or is the current date or
				// date-time variable.
				if (CurrentWiInfo_.ContainsKey(var0_))
				{
					var0_val = CurrentWiInfo_[var0_].ToString();
				}
				else
				{
					if (!m_hUserInfo.ContainsKey(var0_) || var0_ == RulePubFunc.cst_SysVar_currentDate || var0_ == RulePubFunc.cst_SysVar_currentDateTime)
						f_getUserInfo(m_tCaseInfo.userId, getCurrentDate:true,m_oConnState.loginInfo.sesId);
					if (m_hUserInfo.ContainsKey(var0_))
					{
						var0_val = m_hUserInfo[var0_].ToString();
					}
				}
				// An empty value leaves the token in place.
				if (!string.IsNullOrEmpty(var0_val))
				{
					source1 = source1.Replace("<" + var0_ + ">", var0_val);
				}
			}

			if(ndxSymbol.Count==0)
				return source1;
			string rltStr = "", rltStr1 = "";
			CLDBCommon.IESRecordset rs0 = null;
			cESParams rsArrW = new cESParams();
			Dictionary<string, object> vars = new Dictionary<string, object>();
			
			// With a case key and a local store, field values are read from local case data.
			// Otherwise they come from the server row with the case id, and a table with no row
			// returns the text with only system variables replaced.
			if (!string.IsNullOrEmpty(m_tCaseInfo.kk) && !string.IsNullOrEmpty(m_sLocalDbKey))
			{
				_GetLocalDba();

				ESRtTableRepo tRepo = new ESRtTableRepo();

				foreach (int rtt0 in ndxSymbol.Keys)
				{
					tRepo.GetLocalData_(m_tCaseInfo.estables.ItemById(rtt0),ndxSymbol[rtt0], m_tCaseInfo.kk,ref vars, true,m_oLocalDba);
				}
			}
			else
			{
				string[] rtfIds = null;
				var destTabs = m_tCaseInfo.estables;
				ESRtTable tNode = null;
				ESRtField fNode = null;
				foreach (int rtt0 in ndxSymbol.Keys)
				{
					tNode = destTabs.ItemById(rtt0);
					rtfIds = ndxSymbol[rtt0].Split(',');
					rltStr1 = "";
					for(int k= 0;k< rtfIds.Length;k++)
					{
						fNode = tNode.Fields.ItemById(int.Parse(rtfIds[k]));
						Pubfunc.f_appItemToList($"{tNode.RefName}.{fNode.RealName} as F{fNode.Id}",ref rltStr1);
					}
					rltStr = $"select {rltStr1} from {tNode.RefName} where {tNode.RefName}.ExcelServerRcId='{m_tCaseInfo.rcId.Replace("'", "''")}'";
					
					rs0 = m_oDba.ExecQuery(rltStr, rsArrW);

					if (rs0.eof)
						return source1;
					for (int fIndex = 0; fIndex < rs0.fieldCount; fIndex++)
					{
						// Keys take the T<n>.F<m> token form, matching the F aliases built in the
						// select list.
						vars.Add($"T{rtt0}.{rs0.get_fieldName(fIndex)}", rs0.get_fields(fIndex)?.ToString());
					}
				}
			}

			if (vars.Count > 0)
			{
				object val00 = "";
				foreach (string symbol in vars.Keys)
				{
					val00 = vars[symbol];
					source1 = source1.Replace($"<{symbol}>", val00 == null?"":val00.ToString());
				}
			}

			return source1;

		}
		catch (System.Exception exp)
		{
			// Any failure is reported with the caller's prompt, not with the underlying message.
			ThrowError("Error in cESM.GetIndexSpec_: " + promptOnError);
			return "";
		}
	}
	/// <summary>
	/// Writes a cax writer rule's query result into a new local database file in the user's work
	/// directory, named after the target table, and returns its path. Column definitions come from
	/// the cax dictionary. An existing file is deleted first, and all rows are inserted in one
	/// transaction. An empty result, an unknown table or a failure returns an empty string, and the
	/// recordset and connection are always released.
	/// </summary>
	internal string ExecuteCaxWriter(cRuleCadWriter x, string caxLocalDb = "", object caxCaller = null)
	{
		CLDBCommon.IDBAccessor doba = null;
		CLDBCommon.IESRecordset rs = null;
		try
		{
			int r_Count = 0;
			rs = getRecordSet_(x.RuleSpec,ref r_Count,0,1,"","",caxLocalDb,false,false,false,true);
			if (rs == null)
				return "";
			if (rs.eof)
			{
				return "";
			}

			string tableDef = this.createCaxTab_(x.CaxDocType, x.TargetDt);
			if (string.IsNullOrEmpty(tableDef))
				return "";


			string dbFile = m_oConnState.loginInfo.workDir + System.IO.Path.DirectorySeparatorChar + x.TargetDt + ".db";

			if (System.IO.File.Exists(dbFile))
				System.IO.File.Delete(dbFile);
			cESParams rsArrW = new cESParams();

			
			doba = DBHelper.CreateDba2Local(dbFile, dbFile);
			doba.BeginTrans();
			string tableName = CaxFunc.getLocCaxTabName(x.TargetDt, x.CaxDocType);
			string sql1 = $"create table {tableName}({tableDef})";
			doba.ExecSql(ref sql1, rsArrW);
			string fldName = "";
			object fldVal = null;
			while (!rs.eof)
			{
				rsArrW.Clear();
				for (int i = 0; i < rs.fieldCount; i++)
				{
					fldName = rs.get_fieldName(i);
					fldVal = rs.get_fields(i);
					DBHelper.SetColObject(ref rsArrW, fldName, fldVal, rs.get_fieldType(i), fldVal == null);
				}
				doba.InsertTable(tableName, rsArrW);
				rs.MoveNext();
			}
			doba.CommitTrans();

			return dbFile;
		}
		catch (System.Exception exp)
		{
			SetErr("Error in cRuleAgent.ExecuteCaxWriter: " + exp.Message, CESEnum_ErrType.Customed);
			return "";
		}
		finally
		{
			if(rs!=null)
			{
				rs.Dispose();
			}
			if (doba != null)
				doba.CloseConn();
		}
	}
	/// <summary>
	/// Builds the column list for a cax dictionary table. Each field gets its name and SQL type,
	/// with length 256 unless a field of dt 5 or 7 gives strLen, and a CAXS_Flag numeric column is
	/// appended. A missing tabs node or table returns an empty string. The dictionary is loaded
	/// into the shared m_oXml.
	/// </summary>
	private string createCaxTab_(CESEnum_CaxDocType caxDocType, string caxDt)
	{
		string xStr = CaxFunc.GetCaxDD((int)caxDocType);
		this.m_oXml.LoadXml(xStr);
		System.Xml.XmlElement tabsNode = (System.Xml.XmlElement)m_oXml.DocumentElement.SelectSingleNode("/dd/tabs");
		if (tabsNode == null)
			return "";
		System.Xml.XmlElement tabNode = (System.Xml.XmlElement)tabsNode.SelectSingleNode($".//tab[@name='{caxDt}']");
		if (tabNode == null)
			return "";

		System.Xml.XmlNodeList flds = tabNode.SelectNodes("flds/fld");
		string ret = "";
		int strLen = 0;
		int dt0 = 0;
		foreach (System.Xml.XmlElement nd in flds)
		{
			strLen = 256;

			dt0 = Pubfunc.getNodeAttr(nd, "dt", 0);
			if(dt0==5 || dt0 == 7)
			{
				strLen = Pubfunc.getNodeAttr(nd, "strLen", 256);
			}
			Pubfunc.f_appItemToList(Pubfunc.getNodeAttr(nd, "name", "") + " " + CaxFunc.GetSqlDataType_(dt0,strLen), ref ret);
		}
		ret += ",CAXS_Flag numeric";
		return ret;
	}
	#endregion


	#region Attrs
	/// <summary>
	/// Separator between input variable items.
	/// </summary>
	public string InputVarSpiltChar1 = ",";
	/// <summary>
	/// Separator between the name and the value of one input variable.
	/// </summary>
	public string InputVarSpiltChar2 = ":";
	/// <summary>
	/// Case context set by InitForApp and read by parameters, fills and SQL substitution.
	/// </summary>
	private ESType_CaseInfoOnApp m_tCaseInfo = new ESType_CaseInfoOnApp();
	/// <summary>
	/// Shared document reused by _getSpecNode, getRepVar and createCaxTab_; each LoadXml replaces
	/// its content.
	/// </summary>
	private System.Xml.XmlDocument m_oXml = new System.Xml.XmlDocument();
	/// <summary>
	/// Ignores case, so user parameters match whatever the case of their name.
	/// </summary>
	private Dictionary<string, object> m_hUserInfo = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Rules still to run, kept in application order by AppendRuleObj and taken from the front by
	/// Pop.
	/// </summary>
	private RuleList m_oRulesWaiting = new RuleList();
	/// <summary>
	/// Rules already popped outside rule-cycle mode, which stay excluded from the queue until
	/// Reset.
	/// </summary>
	private RuleList m_hRulesApplyed = new RuleList();
	/// <summary>
	/// Work item values that GetIndexSpec_ prefers over user info for system variables.
	/// </summary>
	internal Dictionary<string, object> CurrentWiInfo_ = new Dictionary<string, object>();
	/// <summary>
	/// Procedure definitions cached by rule id.
	/// </summary>
	private cRuleProcedures m_hRuleProcedures = new cRuleProcedures();
	/// <summary>
	/// Local case tables keyed by name, filled by _InitLocalTableDef.
	/// </summary>
	private Dictionary<string, BOTable> m_hLocalTables = new Dictionary<string, BOTable>();
	private Dictionary<string, string> m_hInputVar = new Dictionary<string, string>();
	private LocalDB m_oSqliteDB = new LocalDB();
	/// <summary>
	/// Cache from table name to database key for GetPicOrLinkRealDB; an empty value means the
	/// current connection.
	/// </summary>
	private Dictionary<string, string> m_hRealDb = new Dictionary<string, string>();
	#endregion
	#region private
	/// <summary>
	/// Current value of one case field, stored under its F column name for makeParams_.
	/// </summary>
	private class ESType_simpleFld
	{
		public CLDBCommon.ESDataTypes dataType = CLDBCommon.ESDataTypes.esInt;
		public bool IsNull;
		public object v;
		public int rtfId;
	}
	/// <summary>
	/// Case context for rule runs; ruleCycle turns off the applied-rule bookkeeping.
	/// </summary>
	private class ESType_CaseInfoOnApp
	{
		public int userId;
		public bool ruleCycle;
		public string rtId = "";
		public string rcId = "";
		public string kk = "";
		public string taskName = "";
		public ESRtTables estables = new ESRtTables();
		public cRules Rules = new cRules();
		public string procParams = "";
	}
	private class RuleList : BOList<cRuleBase>
	{
		public RuleList() { }
	}
	/// <summary>
	/// SQL variants and match data read from one spec element.
	/// </summary>
	private class cSpecInfo
	{
		public CLDBCommon.DBMSTypes dbType;
		public string dsName = "";
		public string sql = "";
		public string sqlBak = "";
		public string sqlForSelect = "";
		public string sqlResave = "";
		public string sqlPic = "";
		public string sqlLink = "";
		public string tempTabName = "";
		public bool hasMatchOp = false;
		public string matchRtfIds = "";

		public void Load(string specXml, bool formDataInTempTable = false)
		{
			System.Xml.XmlElement rootNode = _getSpecNode(specXml, formDataInTempTable);
			this.Load(rootNode);
		}
		/// <summary>
		/// Missing attributes give empty strings, database type 0 and no match.
		/// </summary>
		public void Load(System.Xml.XmlElement specNode)
		{
			sql = Pubfunc.getNodeAttr(specNode, "sql", "");
			sqlBak = Pubfunc.getNodeAttr(specNode, "baksql", "");
			sqlForSelect = Pubfunc.getNodeAttr(specNode, "sqlForSelect", "");
			sqlResave = Pubfunc.getNodeAttr(specNode, "sqlResave", "");
			sqlPic = Pubfunc.getNodeAttr(specNode, "sqlForPic", "");
			sqlLink = Pubfunc.getNodeAttr(specNode, "sqlForLink", "");
			sqlBak = Pubfunc.getNodeAttr(specNode, "baksql", "");
			dbType = (CLDBCommon.DBMSTypes)Pubfunc.getNodeAttr(specNode, "DBType", 0);
			dsName = Pubfunc.getNodeAttr(specNode, "dsName", "");
			hasMatchOp = Pubfunc.getNodeAttr(specNode,"hasMatchOp",0) == 1;
			tempTabName = Pubfunc.getNodeAttr(specNode,"tempTabName", "");
			matchRtfIds = Pubfunc.getNodeAttr(specNode, "matchRtfIds", "");

		}
		private System.Xml.XmlElement _getSpecNode(string spec, bool formDataInTempTable = true)
		{
			try
			{
				System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
				xDoc.LoadXml(spec);
				System.Xml.XmlElement root0 = xDoc.DocumentElement;

				if (root0.Name.ToLower() == "specs")
				{
					int usedb_ = formDataInTempTable ? 0 : 1;
					return (System.Xml.XmlElement)root0.SelectSingleNode( $"spec[@usedb={usedb_}]");
				}
				else
				{
					return root0;
				}
			}
			catch (System.Exception exp)
			{
				throw new ESUserInputException((int)ErrCode.spec_error, exp.Message);
			}
		}
	}
	/// <summary>
	/// Error codes of this class; spec_error is cstErrStart + 1.
	/// </summary>
	private enum ErrCode : int
	{
		spec_error = 37201,
		Undefined = -1,
	}
	#endregion
}
