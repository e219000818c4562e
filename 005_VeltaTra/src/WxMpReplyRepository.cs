/*
 * Persists reply rules, each stored as an ES_WxReplyRule row plus child rows in
 * ES_WxReplyRuleFill, through the BOSet base. Init_ declares the schema, and _SetBO and _GetBO
 * copy between a WxMpReply and the buffered rows at a given index. Every public method first
 * clears the shared MainTable and sub-table buffers, sets filters or values, and then calls the
 * base load, add, update or delete, so calls on one instance must not overlap. Save builds the
 * rule's Spec through MakeSpec_ before writing. Execute later runs that Spec and fills the reply
 * template from each returned record.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Text;

public class WxMpReplyRepository : BOSet
{
	public WxMpReplyRepository()
	{
		// The schema must exist before any filter or field call, so it is declared here in every
		// construction path.
		Init_();
	}
	/// <summary>
	/// Builds the schema and then connects, so the instance is ready to query.
	/// </summary>
	public WxMpReplyRepository(CESTypeConnState st) : this()
	{
		Connect(st);
	}
	public void Connect(CESTypeConnState st)
	{
		Connect(st, "", "");
	}
	protected override void Init_()
	{
		MainTable.SetTableName("ES_WxReplyRule");
		// Id's extra arguments tie it to SysIdWxReplyRule, the same sequence _SetBO draws new ids
		// from.
		MainTable.AddField("Id", ESDataTypes.Integer, "", "", 0, true, CESEnum_SysId.SysIdWxReplyRule);
		MainTable.AddField("WxMpId", ESDataTypes.Integer);
		MainTable.AddField("Name", ESDataTypes.String, "", "", 50);
		MainTable.AddField("ReplyType", ESDataTypes.Integer);
		MainTable.AddField("UseDesc", ESDataTypes.String, "", "", 200);
		MainTable.AddField("NeedInputKey", ESDataTypes.Integer);
		MainTable.AddField("RuleKey", ESDataTypes.String, "", "", 20);
		MainTable.AddField("InputParams", ESDataTypes.String, "", "", 100);
		MainTable.AddField("Dts", ESDataTypes.String, "", "", 50);
		MainTable.AddField("Filter", ESDataTypes.String, "", "", 500);
		MainTable.AddField("CreUId", ESDataTypes.Integer);
		MainTable.AddField("CreUName", ESDataTypes.String, "", "", 50);
		MainTable.AddField("CreTime", ESDataTypes.DateTime);
		MainTable.AddField("UpdUId", ESDataTypes.Integer);
		MainTable.AddField("UpdUName", ESDataTypes.String, "", "", 50);
		MainTable.AddField("UpdTime", ESDataTypes.DateTime);
		MainTable.AddField("OtherCanUpd", ESDataTypes.Integer);
		MainTable.AddField("UseIsNull", ESDataTypes.Integer);
		MainTable.AddField("ReplyContent", ESDataTypes.String, "", "", 1000);
		MainTable.AddField("UsePersonalRegInfo", ESDataTypes.Integer);
		MainTable.AddField("Spec", ESDataTypes.String, "", "", 0);
		MainTable.AddField("TopN", ESDataTypes.Integer);
		// Within one WxMpId, both Name and RuleKey must be unique; MainTable.CheckUnique in Save
		// and CheckUnique below test against these keys.
		MainTable.AddAk("WxMpId,Name");
		MainTable.AddAk("WxMpId,RuleKey");

		AddSubTable("ES_WxReplyRuleFill", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
		AddFldInSub("ES_WxReplyRuleFill", "Id", ESDataTypes.Integer, "", "", 0, true, CESEnum_SysId.SysIdWxReplyRuleFill);
		AddFldInSub("ES_WxReplyRuleFill", "RuleId", ESDataTypes.Integer);
		AddFldInSub("ES_WxReplyRuleFill", "Name", ESDataTypes.String, "", "", 50);
		AddFldInSub("ES_WxReplyRuleFill", "Expr", ESDataTypes.String, "", "", 4000);
		AddFldInSub("ES_WxReplyRuleFill", "UpdTime", ESDataTypes.DateTime);
		// Deleting a rule cascades to its fill rows through Id to RuleId.
		AddFk("ES_WxReplyRuleFill", "Id", "RuleId", Enum_DelAction.cascade);
	}

	/// <summary>
	/// Reads row i of the loaded main table; the integer flag columns become true only when the
	/// stored value is exactly 1.
	/// </summary>
	private WxMpReply _GetBO(int i = 0)
	{
		WxMpReply x = new WxMpReply();
		x.Id = MainTable.GetFldValue<int>("Id", i);
		x.WxMpId = MainTable.GetFldValue<int>("WxMpId", i);
		x.Name = MainTable.GetFldValue<string>("Name", i);
		x.ReplyType = MainTable.GetFldValue<int>("ReplyType", i);
		x.UseDesc = MainTable.GetFldValue<string>("UseDesc", i);
		// Any stored value other than 1, such as 0, 2 or -1, reads as false.
		x.NeedInputKey = MainTable.GetFldValue<int>("NeedInputKey", i) == 1;
		x.RuleKey = MainTable.GetFldValue<string>("RuleKey", i);
		x.InputParams = MainTable.GetFldValue<string>("InputParams", i);
		x.Dts = MainTable.GetFldValue<string>("Dts", i);
		x.Filter = MainTable.GetFldValue<string>("Filter", i);
		x.CreUId = MainTable.GetFldValue<int>("CreUId", i);
		x.CreUName = MainTable.GetFldValue<string>("CreUName", i);
		x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", i);
		x.UpdUId = MainTable.GetFldValue<int>("UpdUId", i);
		x.UpdUName = MainTable.GetFldValue<string>("UpdUName", i);
		x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", i);
		x.OtherCanUpd = MainTable.GetFldValue<int>("OtherCanUpd", i) == 1;
		x.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", i) == 1;
		x.ReplyContent = MainTable.GetFldValue<string>("ReplyContent", i);
		x.UsePersonalRegInfo = MainTable.GetFldValue<int>("UsePersonalRegInfo", i) == 1;
		x.Spec = MainTable.GetFldValue<string>("Spec", i);
		x.TopN = MainTable.GetFldValue<int>("TopN", i);
		// Snapshot of the key fields as loaded; _SetBO passes these as the second value to
		// SetFldValue for the same four fields.
		x.Id_0 = x.Id;
		x.Name_0 = x.Name;
		x.RuleKey_0 = x.RuleKey;
		x.WxMpId_0 = x.WxMpId;
		_GetBO_Fill(x);
		return x;
	}

	/// <summary>
	/// Scans every loaded fill row and keeps those whose RuleId matches, so after GetAll each rule
	/// takes only its own fills. For example, with rules 7 and 8 loaded and fill rows carrying
	/// RuleId 7, 8 and 7, rule 7 gets two fills.
	/// </summary>
	private void _GetBO_Fill(WxMpReply x)
	{
		x.Fills = new List<WxMpReplyFill>();
		BOTable t = null;
		t = SubTable("ES_WxReplyRuleFill");
		for (int i = 0; i < t.RecordNum; i++)
		{
			if (x.Id == t.GetFldValue<int>("RuleId", i))
			{
				x.Fills.Add(new WxMpReplyFill { Name = t.GetFldValue<string>("Name", i), Expr = t.GetFldValue<string>("Expr", i) });
			}
		}
	}

	/// <summary>
	/// Writes fills into sub-table rows 0 to Count-1 in list order, stamping each with x.Id, so the
	/// Id must already be final when this runs.
	/// </summary>
	private void _SetBO_Fill(WxMpReply x)
	{
		BOTable t = null;
		t = SubTable("ES_WxReplyRuleFill");
		for (int i = 0; i < x.Fills.Count; i++)
		{
			t.SetFldValue("Name", x.Fills[i].Name, i);
			t.SetFldValue("Expr", x.Fills[i].Expr, i);
			t.SetFldValue("RuleId", x.Id, i);
		}
	}

	private void _SetBO(WxMpReply x, int i = 0)
	{
		// A zero Id marks a new rule. A fresh id is drawn here, before _SetBO_Fill runs, so the
		// fill rows get the real RuleId.
		if (x.Id == 0)
		{
			x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWxReplyRule);
		}
		MainTable.SetFldValue("Id", x.Id, x.Id_0, i);
		MainTable.SetFldValue("WxMpId", x.WxMpId, x.WxMpId_0, i);
		MainTable.SetFldValue("Name", x.Name, x.Name_0, i);
		MainTable.SetFldValue("ReplyType", x.ReplyType, i);
		MainTable.SetFldValue("UseDesc", x.UseDesc, i);
		MainTable.SetFldValue("NeedInputKey", x.NeedInputKey ? 1 : 0, i);
		MainTable.SetFldValue("RuleKey", x.RuleKey, x.RuleKey_0, i);
		MainTable.SetFldValue("InputParams", x.InputParams, i);
		MainTable.SetFldValue("Dts", x.Dts, i);
		MainTable.SetFldValue("Filter", x.Filter, i);
		MainTable.SetFldValue("CreUId", x.CreUId, i);
		MainTable.SetFldValue("CreUName", x.CreUName, i);
		MainTable.SetFldValue("CreTime", x.CreTime, i);
		MainTable.SetFldValue("UpdUId", x.UpdUId, i);
		MainTable.SetFldValue("UpdUName", x.UpdUName, i);
		MainTable.SetFldValue("OtherCanUpd", x.OtherCanUpd ? 1 : 0, i);
		MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, i);
		MainTable.SetFldValue("ReplyContent", x.ReplyContent, i);
		MainTable.SetFldValue("UsePersonalRegInfo", x.UsePersonalRegInfo ? 1 : 0, i);
		MainTable.SetFldValue("Spec", x.Spec, i);
		MainTable.SetFldValue("TopN", x.TopN, i);
		// A null or empty Fills list leaves the sub-table buffer untouched.
		if (x.Fills != null && x.Fills.Count > 0)
		{
			_SetBO_Fill(x);
		}
	}

	public List<WxMpReply> GetAll(int mpId)
	{
		List<WxMpReply> reps = new List<WxMpReply>();

		ClearValuesAndFilter();
		MainTable.SetFilter("WxMpId", mpId);

		// When GetList reports false, an empty list is returned, not null.
		if (!GetList(true))
		{
			return reps;
		}

		for (int i = 0; i < MainTable.RecordNum; i++)
		{
			reps.Add(_GetBO(i));
		}

		return reps;
	}

	public WxMpReply GetOne(int id)
	{
		ClearValuesAndFilter();
		MainTable.SetFilter("Id", id);

		// Returns null when no row matches.
		if (!GetOne())
		{
			return null;
		}
		return _GetBO();
	}

	/// <summary>
	/// 按 匹配关键词 获取规则
	/// </summary>
	/// <param name="mpId">公众号ID</param>
	/// <param name="key">匹配关键词</param>
	/// <returns>规则或null</returns>
	public WxMpReply GetOne(int mpId, string key)
	{
		ClearValuesAndFilter();
		// Both filters apply together, so a key used under a different WxMpId is not matched.
		MainTable.SetFilter("WxMpId", mpId);
		MainTable.SetFilter("RuleKey", key);

		if (!GetOne())
		{
			return null;
		}
		return _GetBO();
	}

	public bool Delete(int id)
	{
		// needrb goes by ref to BeginTrans and CommitTrans and is then handed to EndTrans in
		// finally, which runs on every exit, including the early false return.
		bool needrb = false;
		try
		{
			BeginTrans(ref needrb);
			ClearValuesAndFilter();
			MainTable.SetFilter("Id", id);
			if (!Delete(true, true, true))
			{
				return false;
			}
			return CommitTrans(ref needrb);
		}
		catch (Exception ex)
		{
			// The exception is recorded in the object's error state and turned into a false return
			// instead of being rethrown.
			SetErr("Error in WxMpReplyRepository.Delete: " + ex.Message);
			return false;
		}
		finally
		{
			EndTrans(needrb);
		}
	}

	/// <summary>
	/// 检查是否唯一，空值无效
	/// </summary>
	/// <param name="x">对象</param>
	/// <param name="msg">输出消息</param>
	/// <returns>成功或失败</returns>
	public bool CheckUnique(WxMpReply x, ref string msg)
	{
		// Only values are cleared, not filters, and only the three alternate-key fields are set;
		// msg is left unchanged when the check passes.
		ClearValues();
		MainTable.SetFldValue("WxMpId", x.WxMpId);
		MainTable.SetFldValue("Name", x.Name);
		MainTable.SetFldValue("RuleKey", x.RuleKey);
		bool check = MainTable.CheckUnique();
		if (!check)
		{
			msg = MainTable.ErrDescription;
		}
		return check;
	}

	public bool Save(WxMpReply x)
	{
		// The update stamp is set on every save, including the first add.
		x.UpdUId = st.loginInfo.userId;
		x.UpdUName = st.loginInfo.userName;
		x.UpdTime = DateTime.Now;
		// Spec is built before anything is written, so a bad fill expression stops the save with
		// nothing changed.
		if (!MakeSpec_(x))
		{
			return false;
		}
		if (x.Id == 0)
		{
			x.CreUId = st.loginInfo.userId;
			x.CreUName = st.loginInfo.userName;
			x.CreTime = DateTime.Now;
		}
		bool isadd = x.Id == 0;
		ClearValuesAndFilter();
		_SetBO(x);
		// Uniqueness is checked outside the transaction. On failure, a new rule's Id, already
		// drawn in _SetBO, is reset to 0 so that a retry is treated as an add again.
		if (!MainTable.CheckUnique())
		{
			SetErr(MainTable.ErrInfo);
			if (isadd)
			{
				x.Id = 0;
			}
			return false;
		}
		bool needrb = false;
		try
		{
			BeginTrans(ref needrb);
			if (isadd)
			{
				if (!Add())
				{
					x.Id = 0;
					return false;
				}
			}
			else
			{
				// Before Update, the sub-table's Delete runs under a RuleId filter for this rule,
				// inside the same transaction as the update.
				BOTable t = SubTable("ES_WxReplyRuleFill");
				t.SetFilter("RuleId", x.Id);
				t.Delete();
				if (!Update())
				{
					return false;
				}
			}
			return CommitTrans(ref needrb);
		}
		catch (Exception ex)
		{
			SetErr("Error in WxMpReplyRepository.Save: " + ex.Message);
			if (isadd)
			{
				x.Id = 0;
			}
			return false;
		}
		finally
		{
			EndTrans(needrb);
		}
	}

	/// <summary>
	/// 生成Spec，写入规则对象，以新生成的为准。
	/// 如果没有填充字段，不生成。
	/// 如果生成失败，返回“假”。
	/// </summary>
	/// <param name="it">规则对象</param>
	/// <returns>成功或失败</returns>
	public bool MakeSpec_(WxMpReply it)
	{
		string spec = "";
		try
		{
			// An empty fill list yields an empty Spec and success, which makes Execute return
			// ReplyContent unchanged. A null Fills list throws here and ends in the catch, which
			// returns false.
			if (it.Fills.Count == 0)
			{
				it.Spec = "";
				return true;
			}

			cRuleQry rule = new cRuleQry();
			rule.RuleId = it.Name;
			rule.RuleName = it.Name;
			rule.RuleType = Enum_RuleType.eRuleQrySimple;
			rule.FilterCond = it.Filter;
			rule.Dts = it.Dts;
			rule.IsDistinct = false;
			// A TopN of 0 or less falls back to 5: TopN -1 gives 5, while TopN 3 stays 3.
			rule.TopN = it.TopN > 0 ? it.TopN : 5;
			ESRuleQry_FillSet fs = rule.FillManner;
			fs.Clear();
			// Fills with an empty Expr are skipped and take no number. For fills (A, empty), (B,
			// "x") and (C, "y"), B gets sequence 1 and C gets 2.
			int i = 0;
			foreach (WxMpReplyFill f in it.Fills)
			{
				if (string.IsNullOrEmpty(f.Expr))
				{
					continue;
				}
				i++;
				fs.Add(i, f.Name, f.Expr, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, (short)i);
			}
			spec = rule.GetSpec_(st);
			// GetSpec_ reports failure through ErrNumber rather than by throwing, so it is checked
			// before Spec is overwritten.
			if (rule.ErrNumber != 0)
			{
				SetErr(rule.ErrNumber, rule.ErrDescription);
				return false;
			}
			it.Spec = spec;
			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in WxMpReplyRepository.MakeSpec_: " + ex.Message);
		}
		return false;
	}

	/// <summary>
	/// 执行规则，替换关键词、匹配数据，返回回复内容
	/// </summary>
	/// <param name="it">规则对象</param>
	/// <param name="input">输入参数</param>
	/// <returns>回复内容</returns>
	public string Execute(WxMpReply it, string input)
	{
		cRuleAgent ra = new cRuleAgent();
		ra.Connect(st);
		// Input values are built only when the rule declares InputParams.
		if (!string.IsNullOrEmpty(it.InputParams))
		{
			ra.InputVar = it.MakeInputVals(input);
		}
		StringBuilder sb = new StringBuilder();
		// Without a Spec, no query runs and the template comes back as is.
		if (string.IsNullOrEmpty(it.Spec))
		{
			return it.ReplyContent;
		}
		// Each record yields one copy of ReplyContent with its {Name} placeholders replaced, and
		// every copy ends with a newline. For the template "Hi {n}" and rows where n is A and B,
		// the result is "Hi A\nHi B\n". Zero rows give an empty string, not the template.
		IESRecordset rs = ra.ApplySimple(it.Spec);
		while (!rs.eof)
		{
			string content = it.ReplyContent;
			foreach (WxMpReplyFill f in it.Fills)
			{
				if (string.IsNullOrEmpty(f.Expr))
				{
					continue;
				}
				// A fill field that reads as null is replaced with an empty string.
				content = content.Replace("{" + f.Name + "}", Convert.ToString(rs.get_fields(f.Name, null)));
			}
			sb.Append(content + "\n");
			rs.MoveNext();
		}
		return sb.ToString();
	}

	/// <summary>
	/// Left empty because the mapping goes through _GetBO and _SetBO, which take an explicit row
	/// index.
	/// </summary>
	protected override void GetBO_()
	{
	}

	protected override void SetBO_()
	{
	}
}
