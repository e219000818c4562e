/*
 * Data models, most of them plain fields or auto-properties, plus a few that convert to and from
 * library types. FillMannerInfo copies fill settings out of an ESRuleQry_FillSet and back into
 * one, while its other constructors take only Desc. WFGraphic turns a diagram of shapes and lines
 * into XML with a graphic root holding shapes and lines, and back again; zoom, scale and offsets
 * fall back to defaults when absent. Web_WfTask.Bind writes the model's settings onto an existing
 * cWfTask, clearing its collections first so the result mirrors the model instead of accumulating.
 */
using EsWeb.Utility.ESWebCore;
using EsWeb.Controllers;
using EsWeb.Models;
using EsWeb.Utility;
using System;
using System.Collections.Generic;
using System.Xml;

namespace EsWeb.Models {
	public class AddPropModel {
		public string Name;
		public string Value;
		public string RealName;
	}


	public class HandOverJobModel {
		public string RtId;
		public string RtName;
		public int ToUid;
		public string ToName;
	}
	public class HandOverDesignModel {
		public string TmpType;
		public string Name;
		public string Acl;
		public string TmpId;
	}


	/// <summary>
	/// Settable auto-properties only; State takes 0 or 1 for the two list kinds, and PTime holds
	/// its start time as a string while CTime is a DateTime.
	/// </summary>
	public class ESAutoTaskModel {
		public string Id {
			get;
			set;
		}
		public string Name {
			get;
			set;
		}

		public int AppId {
			get;
			set;
		}
		public string AppName {
			get;
			set;
		}

		public string Description {
			get;
			set;
		}
		/// <summary>
		///任务类型 
		/// </summary>
		public int TaskType {
			get;
			set;
		}

		/// <summary>
		/// 是否在日程表里
		/// </summary>
		public bool HasSche {
			get;
			set;
		}

		public DateTime CTime {
			get;
			set;
		}
		/// <summary>
		/// 序列名
		/// </summary>
		public string RunName {
			get;
			set;
		}
		/// <summary>
		/// 工作Id
		/// </summary>
		public string WiId {
			get;
			set;
		}
		/// <summary>
		/// 日历Id
		/// </summary>
		public string RcId {
			get;
			set;
		}
		/// <summary>
		/// 任务表单类型
		/// </summary>
		public string RtId {
			get;
			set;
		}
		/// <summary>
		/// 任务Id
		/// </summary>
		public string TId {
			get;
			set;
		}
		/// <summary>
		/// 任务所属数据库
		/// </summary>
		public string AppDB {
			get;
			set;
		}
		/// <summary>
		/// 启动时间
		/// </summary>
		public string PTime {
			get;
			set;
		}
		/// <summary>
		/// 编号ID
		/// </summary>
		public int SchNo {
			get;
			set;
		}
		/// <summary>
		/// 信息
		/// </summary>
		public string Msg {
			get;
			set;
		}
		/// <summary>
		///  0（现在列表） 1（正在执行的列表）
		/// </summary>
		public int State {
			get;
			set;
		}
	}

	/// <summary>
	/// Every string field except OpenId and AuthToken starts as an empty string, and UserId and
	/// AgentId start as "0", so a fresh instance holds null text only in those two.
	/// </summary>
	public class ES_SesLog {
		public string Id = "";
		public string Computer = "";
		public string Ip = "";
		public int AppId;
		public string AppAlias = "";
		public string AppName = "";
		public string UserId = "0";
		public string UserLogin = "";
		public string UserName = "";
		public string AgentId = "0";
		public string AgentName = "";
		public string ModuName = "";
		public string Db = "";
		public string OpenId;
		public string AuthToken;
	}

	/// <summary>
	/// Adds AppNames to everything ESUser carries.
	/// </summary>
	public class ESUserModel : ESUser {
		public string AppNames { get; set; }
	}

	/// <summary>
	/// Field initializers give empty strings, zero StdId and CESEnum_BaseType.None, so unset values
	/// read as empty rather than null.
	/// </summary>
	public class ESAddProp {
        public int Id;
        public string Name = "";
        public string DataType = "";
        /// <summary>
        /// 注释：调用者请注意：本类只用于增加属性操作
        /// </summary>
        public CESEnum_BaseType BaseType = CESEnum_BaseType.None;
        public string InnerType = "";
        public int StdId = 0;
        public string StdName = "";
        public string DefaultVal = "";
        public bool PersonalCanUpd;
        public bool ShowInList;
        public int No;
    }

	public class ImportExeclESDept : ESDept {
		/// <summary>
		/// excel中的备份号
		/// </summary>
		public string ExcelDeptNo;
		/// <summary>
		/// 新生成的部门号
		/// </summary>
		public string NewDeptNo;
	}

	/// <summary>
	/// Id, No, Name and SuperNo are followed by fifty settable string properties, APF01 through
	/// APF50; none has an initializer, so each starts null.
	/// </summary>
	public class ImportDept {
		public int Id {
			get; set;
		}
		public string No {
			get; set;
		}
		public string Name {
			get; set;
		}
		public string SuperNo {
			get; set;
		}
		public string APF01 {
			get; set;
		}

		public string APF02 {
			get; set;
		}
		public string APF03 {
			get; set;
		}
		public string APF04 {
			get; set;
		}
		public string APF05 {
			get; set;
		}
		public string APF06 {
			get; set;
		}
		public string APF07 {
			get; set;
		}
		public string APF08 {
			get; set;
		}
		public string APF09 {
			get; set;
		}
		public string APF10 {
			get; set;
		}
		public string APF11 {
			get; set;
		}
		public string APF12 {
			get; set;
		}
		public string APF13 {
			get; set;
		}
		public string APF14 {
			get; set;
		}
		public string APF15 {
			get; set;
		}
		public string APF16 {
			get; set;
		}
		public string APF17 {
			get; set;
		}
		public string APF18 {
			get; set;
		}
		public string APF19 {
			get; set;
		}
		public string APF20 {
			get; set;
		}
		public string APF21 {
			get; set;
		}
		public string APF22 {
			get; set;
		}
		public string APF23 {
			get; set;
		}
		public string APF24 {
			get; set;
		}
		public string APF25 {
			get; set;
		}
		public string APF26 {
			get; set;
		}
		public string APF27 {
			get; set;
		}
		public string APF28 {
			get; set;
		}
		public string APF29 {
			get; set;
		}
		public string APF30 {
			get; set;
		}
		public string APF31 {
			get; set;
		}
		public string APF32 {
			get; set;
		}
		public string APF33 {
			get; set;
		}
		public string APF34 {
			get; set;
		}
		public string APF35 {
			get; set;
		}
		public string APF36 {
			get; set;
		}
		public string APF37 {
			get; set;
		}
		public string APF38 {
			get; set;
		}
		public string APF39 {
			get; set;
		}
		public string APF40 {
			get; set;
		}
		public string APF41 {
			get; set;
		}
		public string APF42 {
			get; set;
		}
		public string APF43 {
			get; set;
		}
		public string APF44 {
			get; set;
		}
		public string APF45 {
			get; set;
		}
		public string APF46 {
			get; set;
		}
		public string APF47 {
			get; set;
		}
		public string APF48 {
			get; set;
		}
		public string APF49 {
			get; set;
		}
		public string APF50 {
			get; set;
		}
	}

	public class ESTaskErrRemind {
		public string TaskTypeName;
		public CESEnum_AutoTaskType TaskType;
		public bool News;
		public bool Email;
		public bool Sms;
		public bool SendToAdmin;
		public bool SendToCreator;
		public bool SendToOtherAdmin;
	}

	public class RestoreNfsModel {
		public string Name {
			get; set;
		}
		public string Ip {
			get; set;
		}
		public string Port {
			get; set;
		}
		public string WinUser {
			get; set;
		}
		public string Pwd {
			get; set;
		}
		public string FolderName {
			get; set;
		}
		public string Path {
			get; set;
		}
	}

	/// <summary>
	/// Differs from RestoreNfsModel by carrying AppId and BkPath in place of Name and FolderName.
	/// </summary>
	public class RestoreNfsAllModel {
		public int AppId {
			get; set;
		}
		public string BkPath {
			get; set;
		}
		public string Ip {
			get; set;
		}
		public string Port {
			get; set;
		}
		public string WinUser {
			get; set;
		}
		public string Pwd {
			get; set;
		}
		public string Path {
			get; set;
		}
	}

	/// <summary>
	/// Ints default to 0 and bools to false, so an unset rule object has zero lengths, days and
	/// counts and every switch off.
	/// </summary>
	public class LoginRuleModel {
		/// <summary>
		/// 密码校验长度
		/// </summary>
		public int PwdMinLen {
			get; set;
		}
		/// <summary>
		/// 密码最大使用期限
		/// </summary>
		public int PwdMaxDay {
			get; set;
		}
		/// <summary>
		/// 密码大小写
		/// </summary>
		public bool PwdCaseMixed {
			get; set;
		}
		/// <summary>
		/// 密码数字字母混合
		/// </summary>
		public bool PwdNumCharMixed {
			get; set;
		}
		/// <summary>
		///密码是否包含特殊符号
		/// </summary>
		public bool PwdHasSpecialChar {
			get; set;
		}
		/// <summary>
		/// 改密码周期
		/// </summary>
		public int PwdCycle {
			get; set;
		}
		/// <summary>
		/// 首次登陆需要改密码
		/// </summary>
		public bool ChgPwdAtFstLogin {
			get; set;
		}
		/// <summary>
		/// 短信重置密码开关
		/// </summary>
		public bool ResetPwdBySMS {
			get; set;
		}
		/// <summary>
		/// 密码错误次数
		/// </summary>
		public int ErrTimesAllowed {
			get; set;
		}
		/// <summary>
		/// 密码超期后允许登录
		/// </summary>
		public bool PwdExpNotLogin {
			get; set;
		}
		/// <summary>
		/// 自动解保密锁开关
		/// </summary>
		public bool AwakeAutomatically {
			get; set;
		}
		/// <summary>
		/// 保密锁分钟
		/// </summary>
		public int SleepMinutes {
			get; set;
		}
	}

	/// <summary>
	/// Flds has no initializer, so it is null until a list is assigned.
	/// </summary>
	public class TblDef {
		public int Id;
		public string Name;
		public bool IsMain;
		public CESEnum_TabStyle Style;
		public List<FldDef> Flds;
	}
	public class FldDef {
		public int Type;
		public int Id;
		public string Name;
		public int StdType;
		public int StdId;
		public bool IsPk;
	}

	public class RulesDsModel {
		public string Name;
		public int Id;
		public string RtIds;
	}
	/// <summary>
	/// The defaults describe a fill with nothing cleared, deleted, reordered or put at the top, a
	/// Normal destination table style and an empty description.
	/// </summary>
	public class FillMannerInfo {
		public int RttIdDest = 0;
		public string DtNameDest = "";
		public CESEnum_TabStyle DestTabStyle = CESEnum_TabStyle.Normal;
		public bool IfClearDataFld = false;
		public bool IfDelRow = false;
		public bool FillIfNotMatch = false;
		public bool FillAtTop = false;
		public bool IfReOrder = false;
		public string Desc = "";
		public bool FillFirstOp = false;
		/// <summary>
		/// Keeps every field at its initializer value.
		/// </summary>
		public FillMannerInfo() {

		}
		/// <summary>
		/// Copies all ten settings, mirroring Bind(ESRuleQry_FillSet), so reading a fill set and
		/// binding it back leaves it unchanged.
		/// </summary>
		public FillMannerInfo(ESRuleQry_FillSet fillSet) {
			this.RttIdDest = fillSet.RttIdDest;
			this.DtNameDest = fillSet.DtNameDest;
			this.DestTabStyle = fillSet.DestTabStyle;
			this.IfClearDataFld = fillSet.IfClearDataFld;
			this.IfDelRow = fillSet.IfDelRow;
			this.FillIfNotMatch = fillSet.FillIfNotMatch;
			this.FillAtTop = fillSet.FillAtTop;
			this.IfReOrder = fillSet.IfReOrder;
			this.Desc = fillSet.Desc;
			this.FillFirstOp = fillSet.FillFirstOp;
		}
		/// <summary>
		/// Only Desc is taken; every other setting keeps its field default.
		/// </summary>
		public FillMannerInfo(ESRuleNewWord_FillManner fillSet) {
			this.Desc = fillSet.Desc;
		}
		public FillMannerInfo(cURule_SetManner fillSet) {
			this.Desc = fillSet.Desc;
		}
		public FillMannerInfo(ESRuleNewC_FillManner fillSet) {
			this.Desc = fillSet.Desc;
		}

		/// <summary>
		/// Writes the ten settings back into the given object in place; a field added to this class
		/// must be added here and to the matching constructor to keep the round trip whole.
		/// </summary>
		public void Bind(ESRuleQry_FillSet fillSet) {
			fillSet.RttIdDest = this.RttIdDest;
			fillSet.DtNameDest = this.DtNameDest;
			fillSet.DestTabStyle = this.DestTabStyle;
			fillSet.IfClearDataFld = this.IfClearDataFld;
			fillSet.IfDelRow = this.IfDelRow;
			fillSet.FillIfNotMatch = this.FillIfNotMatch;
			fillSet.FillAtTop = this.FillAtTop;
			fillSet.IfReOrder = this.IfReOrder;
			fillSet.Desc = this.Desc;
			fillSet.FillFirstOp = this.FillFirstOp;
		}
		public void Bind(ESRuleNewWord_FillManner fillSet) {

		}
		public void Bind(cURule_SetManner fillSet) {

		}
		public void Bind(ESRuleNewC_FillManner fillSet) {

		}
	}

	/// <summary>
	/// lines is a string that WFGraphic reads and writes verbatim.
	/// </summary>
	public class WFShape {
		public string key;
		public int style = 0;
		public int selected = 0;
		public string text;
		public float x;
		public float y;
		public float w;
		public float h;
		public string lines;
	}
	/// <summary>
	/// movePoint stays null unless set, lWidth starts at 1 and selected at false.
	/// </summary>
	public class WFLine {
		public string key;
		public bool selected = false;
		public string startKey;
		public string endKey;
		public int startPId;
		public int endPId;
		public float[] movePoint = null;
		public string desc;
		public string lColor;
		public int lWidth = 1;
		public int lineCap;
	}
	/// <summary>
	/// zf defaults to 10, scale to 1 and the offsets to 0, the same fallbacks FromXmlString applies
	/// when those attributes are absent.
	/// </summary>
	public class WFGraphic {
		public int w;
		public int h;
		public decimal zf = 10;
		public List<WFShape> shapes = new List<WFShape>();
		public List<WFLine> lines = new List<WFLine>();
		public double scale = 1;
		public double offsetX = 0;
		public double offsetY = 0;
		/// <summary>
		/// Returns null for a null or empty string; any other input must be well-formed XML or
		/// LoadXml throws.
		/// </summary>
		public static WFGraphic FromXmlString(string _xml) {
			if (string.IsNullOrEmpty(_xml)) {
				return null;
			}
			var fmt = new DftFormat();
			var gra = new WFGraphic();
			var d = new XmlDocument();
			d.LoadXml(_xml);
			// The //graphic XPath finds the first graphic element anywhere in the document, not
			// only at the root.
			var e = d.SelectSingleNode("//graphic") as XmlElement;
			if (e != null) {
				// w and h are required: GetAttribute returns an empty string for an absent
				// attribute and int.Parse throws on it, whereas zf, scale and the offsets fall
				// back to defaults. Example: w="800" h="600" with no zf gives w 800, h 600, zf 10.
				gra.w = int.Parse(e.GetAttribute("w"));
				gra.h = int.Parse(e.GetAttribute("h"));
				gra.zf = e.GetAttribute("zf") == "" ? 10 : decimal.Parse(e.GetAttribute("zf"), fmt);
				gra.scale = e.GetAttribute("scale") == "" ? 1 : double.Parse(e.GetAttribute("scale"), fmt);
				gra.offsetX = e.GetAttribute("offsetX") == "" ? 0 : double.Parse(e.GetAttribute("offsetX"), fmt);
				gra.offsetY = e.GetAttribute("offsetY") == "" ? 0 : double.Parse(e.GetAttribute("offsetY"), fmt);
			}
			// An XPath starting with // searches from the document root even when called on e, so
			// the first shapes element anywhere is used.
			var shapeE = e.SelectSingleNode("//shapes") as XmlElement;
			if (shapeE != null) {
				// foreach casts each child to XmlElement, so shapes may hold only element
				// children; x, y, w and h must be present and parsable by float.Parse, while style
				// and selected go through ConvertHelper.
				foreach (XmlElement shapeE1 in shapeE.ChildNodes) {
					gra.shapes.Add(new WFShape() {
						key = shapeE1.GetAttribute("key"),
						style = ConvertHelper.ToInt32(shapeE1.GetAttribute("style")),
						selected = ConvertHelper.ToInt32(shapeE1.GetAttribute("selected")),
						text = shapeE1.GetAttribute("text"),
						x = float.Parse(shapeE1.GetAttribute("x"), fmt),
						y = float.Parse(shapeE1.GetAttribute("y"), fmt),
						w = float.Parse(shapeE1.GetAttribute("w"), fmt),
						h = float.Parse(shapeE1.GetAttribute("h"), fmt),
						lines = shapeE1.GetAttribute("lines")
					});
				}
			}
			var lineE = e.SelectSingleNode("//lines") as XmlElement;
			if (lineE != null) {
				// Each child must be an element carrying a key attribute; unlike GetAttribute,
				// which yields an empty string, Attributes["key"] is null when key is missing and
				// reading Value then throws.
				foreach (XmlElement lineE1 in lineE.ChildNodes) {
					gra.lines.Add(new WFLine() {
						key = lineE1.Attributes["key"].Value,
						selected = ConvertHelper.ToBoolean(lineE1.GetAttribute("selected")),
						startKey = lineE1.GetAttribute("startKey"),
						endKey = lineE1.GetAttribute("endKey"),
						startPId = ConvertHelper.ToInt32(lineE1.GetAttribute("startPId")),
						endPId = ConvertHelper.ToInt32(lineE1.GetAttribute("endPId")),
						movePoint = Util.SplitNum4Xml(lineE1.GetAttribute("movePoint"), fmt),
						desc = lineE1.GetAttribute("desc"),
						lColor = lineE1.GetAttribute("lColor"),
						lWidth = ConvertHelper.ToInt32(lineE1.GetAttribute("lWidth")),
						lineCap = ConvertHelper.ToInt32(lineE1.GetAttribute("lineCap"))
					});
				}
			}
			return gra;
		}

		/// <summary>
		/// Builds graphic as the root with shapes and then lines as its children, the layout
		/// FromXmlString reads; numbers are written with the same DftFormat provider used for
		/// parsing.
		/// </summary>
		public string ToXmlString() {
			var d = new XmlDocument();
			var fmt = new DftFormat();
			var e = d.CreateElement("graphic");
			e.SetAttribute("w", w.ToString(fmt));
			e.SetAttribute("h", h.ToString(fmt));
			// A zero zf is written as 10, the default the reader uses for a missing attribute, so
			// a stored zoom factor is never 0.
			e.SetAttribute("zf", (zf == 0 ? 10 : zf).ToString(fmt));
			e.SetAttribute("scale", scale.ToString(fmt));
			e.SetAttribute("offsetX", offsetX.ToString(fmt));
			e.SetAttribute("offsetY", offsetY.ToString(fmt));
			d.AppendChild(e);

			var shapeE = d.CreateElement("shapes");
			foreach (var shape in shapes) {
				var shapeE1 = d.CreateElement("shape");
				shapeE1.SetAttribute("key", shape.key);
				shapeE1.SetAttribute("style", shape.style.ToString(fmt));
				shapeE1.SetAttribute("selected", shape.selected.ToString(fmt));
				shapeE1.SetAttribute("text", shape.text);
				shapeE1.SetAttribute("x", shape.x.ToString(fmt));
				shapeE1.SetAttribute("y", shape.y.ToString(fmt));
				shapeE1.SetAttribute("w", shape.w.ToString(fmt));
				shapeE1.SetAttribute("h", shape.h.ToString(fmt));
				shapeE1.SetAttribute("lines", shape.lines);
				shapeE.AppendChild(shapeE1);
			}
			e.AppendChild(shapeE);

			var lineE = d.CreateElement("lines");
			foreach (var line in lines) {
				var lineE1 = d.CreateElement("line");
				lineE1.SetAttribute("key", line.key);
				// bool.ToString gives True or False; lowering it writes true or false.
				lineE1.SetAttribute("selected", line.selected.ToString().ToLower());
				lineE1.SetAttribute("startKey", line.startKey);
				lineE1.SetAttribute("endKey", line.endKey);
				lineE1.SetAttribute("startPId", line.startPId.ToString(fmt));
				lineE1.SetAttribute("endPId", line.endPId.ToString(fmt));
				lineE1.SetAttribute("movePoint", Util.JoinNum4Xml(line.movePoint, fmt));
				lineE1.SetAttribute("desc", line.desc);
				lineE1.SetAttribute("lColor", line.lColor);
				lineE1.SetAttribute("lWidth", line.lWidth.ToString(fmt));
				lineE1.SetAttribute("lineCap", line.lineCap.ToString(fmt));
				lineE.AppendChild(lineE1);
			}
			e.AppendChild(lineE);

			// The document has no XML declaration, since none is created, so OuterXml starts at
			// the graphic element.
			return d.OuterXml;
		}
	}

	public class WFNotice {
		public CESEnum_wftNoticeType Type;
		public string TypeName;
		public bool IsChecked;
		public CESType_wftNotice Notice;
		public CESType_wftNotice Origin;
	}

	/// <summary>
	/// Declares fields such as RtId, TName and Flds that cWfTask also has, so inside this class
	/// those names refer to the model's own fields; Bind copies them onto a target task.
	/// </summary>
	public class Web_WfTask : cWfTask{
		public string RtId = "";
		public string RtName = "";
		public string TName = "";
		public string TDesc = "";
		public int PId;
		public int TId;
		public int TId_0;
		public CESEnum_wfTaskType TType;
		public string ShapeName = "";
		public bool Exist;
		public CESEnum_wftaskCoManner Flag;
        public CESType_wftDeadLine DLType;
        public cWftAuth Auth;
        public cWftRules Rules;
		public cWftNotices Notices;
		public cWftFlds Flds;
		public cWftDataTrans DataTrans;
		public int TIdNew;
		public int PIdNew;
		public string RtIdNew;
		/// <summary>
		/// Clears the target's collections, then copies the scalar settings, auth, rules, fields,
		/// notices and deadline settings, so the target ends up matching this model rather than
		/// merging with its old contents.
		/// </summary>
		public void Bind(ref cWfTask task) {
            #region 清除所有集合列表
            // Clearing first keeps the AddRange calls below from appending to old entries; without
            // it, repeated binds would duplicate scopes, join conditions, rules, fields and
            // notices.
            task.Flds.Clear();
            task.Notices.Clear();
            task.Auth.Scopes.Clear();
            task.DataTrans.Clear();
            task.JointConds.Clear();
            task.Rules.Clear();
            #endregion
            task.TName = TName;
			#region auth
			task.Auth.ExceptCom = Auth.ExceptCom;
			task.Auth.LogicAnd = Auth.LogicAnd;
			task.Auth.Roles = Auth.Roles;
			task.Auth.AuthType = Auth.AuthType;
			// Scopes are added into the target's existing list rather than replacing the list
			// object.
			task.Auth.Scopes.AddRange(Auth.Scopes);
			#endregion
			task.CommitByData = CommitByData;
			task.CommitByDataExecRuleQry = CommitByDataExecRuleQry;
			task.Exist = Exist;
			task.Flag = Flag;
			task.IfDel = IfDel;
			task.IfJointData = IfJointData;
			task.IfReadOnly = IfReadOnly;
			// JointConds, PIdFrom, RtIdFrom and TIdFrom come from the inherited cWfTask members,
			// since this class declares none of its own.
			task.JointConds.AddRange(this.JointConds);
			task.LogoutAfterCommit = LogoutAfterCommit;
			task.NoTempSave = NoTempSave;
			task.PId = PId;
			task.PIdFrom = this.PIdFrom;
			task.PIdNew = PIdNew;
			task.PrtEnabled = PrtEnabled;
			task.PrtReadEnabled = PrtReadEnabled;
			task.PrintTimes = PrintTimes;
			task.SubmitByMail = SubmitByMail;
			task.QuickOpen = QuickOpen;
			task.ReturnType = ReturnType;
			task.RtId = RtId;
			task.RtIdFrom = this.RtIdFrom;
			task.RtIdNew = RtIdNew;
			task.RtName = RtName;
			task.SaveCaption = SaveCaption;
			task.SavePrompt = SavePrompt;
			task.SaveRetData = SaveRetData;
			task.ShapeName = ShapeName;
			task.TDesc = TDesc;
			task.TIdFrom = this.TIdFrom;
			task.TIdNew = TIdNew;
			task.TName = TName;
			task.TType = TType;
			task.CanBatchDealWi = CanBatchDealWi;
			task.OtherVisible = OtherVisible;
			task.TodoUserCanDel = TodoUserCanDel;
			#region rules
			task.DataTrans.AddRange(DataTrans);
			task.Rules.AddRange(Rules);
			#endregion
			task.Flds.AddRange(Flds);
			task.Notices.AddRange(Notices);
			// Deadline settings are copied member by member into the target's existing DLType
			// instead of replacing the object; a new deadline member needs its own line here.
			task.DLType.AutoCommit = this.DLType.AutoCommit;
			task.DLType.AutoCommitExecRuleQry = this.DLType.AutoCommitExecRuleQry;
			task.DLType.DlDay = this.DLType.DlDay;
			task.DLType.DlRtfId = this.DLType.DlRtfId;
			task.DLType.DlTime = this.DLType.DlTime;
			task.DLType.DlWk = this.DLType.DlWk;
			task.DLType.IfDeadLine = this.DLType.IfDeadLine;
			task.DLType.IfRemind = this.DLType.IfRemind;
			task.DLType.RemindWithMail = this.DLType.RemindWithMail;
			task.DLType.ReNum = this.DLType.ReNum;
			task.DLType.ReUnit = this.DLType.ReUnit;
			task.DLType.RmdNum = this.DLType.RmdNum;
			task.DLType.RmdUnit = this.DLType.RmdUnit;
			task.DLType.TdNum = this.DLType.TdNum;
			task.DLType.TdUnit = this.DLType.TdUnit;
			task.DLType.IfRmdTime = this.DLType.IfRmdTime;
			task.DLType.RmdStartTime = this.DLType.RmdStartTime;
			task.DLType.RmdEndTime = this.DLType.RmdEndTime;
			task.SenderIsSelfAutoCommit = SenderIsSelfAutoCommit;
			task.CommitByCond = CommitByCond;
			task.CommitByCondDesc = CommitByCondDesc;
			task.CommitByCondExecRuleQry = CommitByCondExecRuleQry;
		}
	}



}
