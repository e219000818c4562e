/*
 * Maps work cases (main table ES_RepCase) and their dependent tables onto the BOSet1 table
 * machinery. On top of that it provides create, update, delete, checkout and check-in, lock
 * toggling, print logging and queries over those cases. Init_ declares every table, column and
 * link once from the constructor, and the methods then share MainTable and the sub-table objects,
 * so most of them begin with ClearValues or ClearValuesAndFilter to drop values and filters left
 * by the previous call. _GetBO and _SetBO convert between a main-table row and a cRepCase object.
 * Checkout state lives in OpenState, OpenBy, OpenByName and OpenBySesId, and is treated as live
 * only while a matching session row exists in ES_SesLog.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using DorveLor;
using SpireHelper;
using Microsoft.VisualBasic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace ESCore.DA
{
	public partial class cRepCaseRepo : BOSet1
	{
		// 本地库
		private LocalDB m_oSqliteDB = new LocalDB();
		/// <summary>
		/// Builds the whole table layout up front, so every other method can rely on MainTable and
		/// the named sub-tables being registered.
		/// </summary>
		public cRepCaseRepo()
		{
			Init_();
		}

		#region BOSet

		/// <summary>
		/// Registers ES_RepCase as the main table and each child table with its columns and its
		/// link to a parent. The string sizes given here bound what _SetBO may write, which is why
		/// RcDesc, declared with 2000, is cut to 2000 characters there.
		/// </summary>
		protected override void Init_()
		{
			this.SetMainTable("ES_RepCase", "", "", "", "", "");
			this.AddFldInMain("RcId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
			this.AddFldInMain("RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
			this.AddFldInMain("FillDept", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("FillDeptName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
			this.AddFldInMain("FillUser", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("FillUserName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
			this.AddFldInMain("FillDate", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("RcDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
			this.AddFldInMain("State", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("LstFiller", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("LstFillerName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
			this.AddFldInMain("LstFillDate", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("BackUpdate", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("OpenState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("OpenBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("OpenByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
			this.AddFldInMain("OpenBySesId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
			this.AddFldInMain("LockState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("LockInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("NoticeState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("SetNStateInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("ReplacerId_Fill", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("ReplacerName_Fill", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
			this.AddFldInMain("ReplacerId_LstFill", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("ReplacerName_LstFill", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
			this.AddFldInMain("PrintTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
			this.AddFldInMain("WiId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
			this.AddFldInMain("CommitByDataWriter", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
			this.AddFldInMain("LockDeleteState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
			this.AddFldInMain("LockDeleteInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
			this.AddFldInMain("OpenId", ESDataTypes.eString, "", "", 0);
			this.AddFldInMain("HidState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
			this.AddFldInMain("HidInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
			// Picture rows are matched to a case by RcId; ClearPicAndLink_ deletes them per RtfId.
			this.AddSubTable("ES_CasePic", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
			this.AddFldInSub("ES_CasePic", "PicNo", ESDataTypes.eString, "", "", 50, true);
			this.AddFldInSub("ES_CasePic", "RcId", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_CasePic", "Img", ESDataTypes.eText, "", "", 0);
			this.AddFldInSub("ES_CasePic", "FileType", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CasePic", "RtfId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "Sh", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "R", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "C", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "IsNew", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "Rng", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CasePic", "SaveInto", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "NfsFolderId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "NfsFolder", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_CasePic", "RelaFolder", ESDataTypes.eString, "", "", 100);
			this.AddFldInSub("ES_CasePic", "PhyFilename", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_CasePic", "HaveThumbnail", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePic", "ThumbnailName", ESDataTypes.eString, "", "", 100);
			this.AddFldInSub("ES_CasePic", "Thumbnail", ESDataTypes.eText, "", "", 0);
			this.AddFk("ES_CasePic", "RcId", "RcId", Enum_DelAction.cascade);

			// Link rows share the picture layout (RtfId, Sh, R, C, Rng and the storage columns)
			// and are also removed per RtfId by ClearPicAndLink_; GetCaseLinkByLinkNos reads them
			// by LinkNo.
			this.AddSubTable("ES_CaseLink", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
			this.AddFldInSub("ES_CaseLink", "LinkNo", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_CaseLink", "RcId", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_CaseLink", "Data", ESDataTypes.eText, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "FileType", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CaseLink", "RtfId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "Sh", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "R", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "C", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "IsNew", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "Display", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_CaseLink", "Filename", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_CaseLink", "Rng", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CaseLink", "SaveInto", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "NfsFolderId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseLink", "NfsFolder", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_CaseLink", "RelaFolder", ESDataTypes.eString, "", "", 100);
			this.AddFldInSub("ES_CaseLink", "PhyFilename", ESDataTypes.eString, "", "", 256);
			this.AddFk("ES_CaseLink", "RcId", "RcId", Enum_DelAction.cascade);

			// Format rows are marked by RcId, RtfId, R and C together; case_getFormat2Local_ and
			// case_setFormat_ copy them to and from the local case_format table.
			this.AddSubTable("ES_CaseFormat", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
			this.AddFldInSub("ES_CaseFormat", "RcId", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_CaseFormat", "RtfId", ESDataTypes.eInteger, "", "", 0, true);
			this.AddFldInSub("ES_CaseFormat", "R", ESDataTypes.eInteger, "", "", 0, true);
			this.AddFldInSub("ES_CaseFormat", "C", ESDataTypes.eInteger, "", "", 0, true);
			this.AddFldInSub("ES_CaseFormat", "Sh", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CaseFormat", "Data", ESDataTypes.eString, "", "", 0);
			this.AddFldInSub("ES_CaseFormat", "UpdTime", ESDataTypes.eDateTime, "", "", 0);
			this.AddFk("ES_CaseFormat", "RcId", "RcId", Enum_DelAction.cascade);

			// 工单打印日志子表
			this.AddSubTable("ES_CasePrtLog", "ES_v_CasePrtLog", "", "", false);
			this.AddFldInSub("ES_CasePrtLog", "RcId", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CasePrtLog", "PrtTime", ESDataTypes.eDateTime, GetDisplayName(24303), "", 0);
			this.AddFldInSub("ES_CasePrtLog", "PrtUId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePrtLog", "Computer", ESDataTypes.eString, "", "", 50);
			this.AddFldInSub("ES_CasePrtLog", "Ip", ESDataTypes.eString, "", "", 50);
			this.AddFldInSub("ES_CasePrtLog", "TId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePrtLog", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_CasePrtLog", "TName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
			// PrtId receives a new system id for each print in setPrintTime, and it is the value
			// DelPrintLog filters on.
			this.AddFldInSub("ES_CasePrtLog", "PrtId", ESDataTypes.eInteger, "", "", 0, true);
			this.AddFldInSub("ES_CasePrtLog", "UserName", ESDataTypes.eString, GetDisplayName(24304), "", 0, false, CESEnum_SysId.none, true);// 名称
			this.AddFldInSub("ES_CasePrtLog", "Client", ESDataTypes.eString, GetDisplayName(24305), "", 0, false, CESEnum_SysId.none, true);// 打印客户端

			this.AddSubTable("ES_CasePrtLog", "ES_v_CasePrtLog", "", "", false);
			this.AddFldInSub("ES_CasePrtLog", "RcId", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_CasePrtLog", "PrtTime", ESDataTypes.eDateTime, GetDisplayName(24303), "", 0, true);
			this.AddFldInSub("ES_CasePrtLog", "PrtUId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_CasePrtLog", "Computer", ESDataTypes.eString, "", "", 50);
			this.AddFldInSub("ES_CasePrtLog", "Ip", ESDataTypes.eString, "", "", 50);
			this.AddFldInSub("ES_CasePrtLog", "UserName", ESDataTypes.eString, GetDisplayName(24304), "", 0, false, CESEnum_SysId.none, true);// 名称
			this.AddFldInSub("ES_CasePrtLog", "Client", ESDataTypes.eString, GetDisplayName(24305), "", 0, false, CESEnum_SysId.none, true);// 打印客户端
			// The print log is linked to the case by RcId; setPrintTime writes rows, GetPrintLog
			// reads them, and both CheckPrintTimes overloads count them.
			this.AddFk("ES_CasePrtLog", "RcId", "RcId", Enum_DelAction.cascade);


			// 纪录添加时录入的Excel文件
			this.AddSubTable("ES_RcAdd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
			this.AddFldInSub("ES_RcAdd", "RcId", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_RcAdd", "XlsFile", ESDataTypes.eText, "", "", 0);
			this.AddFldInSub("ES_RcAdd", "FileType", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_RcAdd", "SaveInto", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_RcAdd", "NfsFolderId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_RcAdd", "NfsFolder", ESDataTypes.eString, "", "", 256);
			this.AddFldInSub("ES_RcAdd", "RelaFolder", ESDataTypes.eString, "", "", 100);
			this.AddFldInSub("ES_RcAdd", "PhyFileName", ESDataTypes.eString, "", "", 100);
			this.AddFk("ES_RcAdd", "RcId", "RcId", Enum_DelAction.cascade);


			// DMDOC_RC子表
			this.AddSubTable("ES_DMDOC_RC", "", "", "", false);
			this.AddFldInSub("ES_DMDOC_RC", "RC_ID", ESDataTypes.eString, "", "", 20, true);
			this.AddFldInSub("ES_DMDOC_RC", "DOC_ID", ESDataTypes.eInteger, "", "", 0, true);
			this.AddFldInSub("ES_DMDOC_RC", "CAXFORM", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_DMDOC_RC", "REVISION", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_DMDOC_RC", "RT_ID", ESDataTypes.eString, "", "", 20);
			// Here the parent's RcId is matched to the differently spelled RC_ID column of the
			// document table.
			this.AddFk("ES_DMDOC_RC", "RcId", "RC_ID", Enum_DelAction.cascade);


			// 这个表已经废弃.但需要将数据看保留
			this.AddSubTable("ES_Notice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
			this.AddFldInSub("ES_Notice", "AppId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_Notice", "rcId", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_Notice", "RtId", ESDataTypes.eString, "", "", 20);

			//20150529 添加检出人的BO
			this.AddSubTable("ES_SesLog", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
			this.AddFldInSub("ES_SesLog", "SesId", ESDataTypes.eString);
			// ES_SesLog is declared under the ESSystem name and matched through the case's
			// OpenBySesId rather than RcId, with no delete action; CheckState loads it together
			// with the case so _GetBO can confirm the checkout session still exists.
			this.AddFk("ES_SesLog", "OpenBySesId", "SesId", Enum_DelAction.none);

			// 工作单表格坐标对照。==public
			this.AddSubTable("ES_Location", "", "", "", false);
			this.AddFldInSub("ES_Location", "ExcelServerRCID", ESDataTypes.eString, "", "", 20, true);
			// The location table names its case column ExcelServerRCID, so the link maps RcId onto
			// that name.
			this.AddFk("ES_Location", "RcId", "ExcelServerRCID", Enum_DelAction.cascade);

			//工单的子表，
			this.AddSubTable("ES_WorkItem", "", "", "", false);
			this.AddFldInSub("ES_WorkItem", "RcId", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_WorkItem", "TId", ESDataTypes.eInteger, "", "", 0);
			this.AddFldInSub("ES_WorkItem", "PiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "RcId", "RcId", Enum_DelAction.cascade);

			// From here on the five-argument AddFk names ES_WorkItem as the parent, so these
			// tables sit one level below the case and are matched on WiId rather than RcId.
			this.AddSubTable("ES_WiLink", "", "", "", false);
			this.AddFldInSub("ES_WiLink", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "ES_WiLink", "WiId", "WiId", Enum_DelAction.cascade);

			this.AddSubTable("ES_VirtualWi", "", "", "", false);
			this.AddFldInSub("ES_VirtualWi", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "ES_VirtualWi", "WiId", "WiId", Enum_DelAction.cascade);

			this.AddSubTable("ES_VWiGroup", "", "", "", false);
			this.AddFldInSub("ES_VWiGroup", "SubWiId", ESDataTypes.eString, "", "", 20);
			this.AddFldInSub("ES_VWiGroup", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "ES_VWiGroup", "WiId", "WiId", Enum_DelAction.cascade);

			this.AddSubTable("ES_WiTodo", "", "", "", false);
			this.AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "ES_WiTodo", "WiId", "WiId", Enum_DelAction.cascade);

			this.AddSubTable("ES_WiTodo_Done", "", "", "", false);
			this.AddFldInSub("ES_WiTodo_Done", "WiId", ESDataTypes.eString, "", "", 20);
			this.AddFk("ES_WorkItem", "ES_WiTodo_Done", "WiId", "WiId", Enum_DelAction.cascade);
		}

		/// <summary>
		/// Builds a cRepCase from main-table row index and marks it as already stored. Locked is
		/// true for LockState 1 or 2, and LockedDelete likewise for 1 or 2. OpenState is copied as
		/// stored, but Opened and the OpenBy fields are filled only when a loaded ES_SesLog row has
		/// the same SesId, OpenState is above 0 and OpenBy is not 0.
		/// </summary>
		private cRepCase _GetBO(int index = 0)
		{
			cRepCase x = new cRepCase();
			x.ExistsInDB = true;
			x.Id = MainTable.GetFldValue<String>("RcId", index);
			x.RtId = MainTable.GetFldValue<String>("RtId", index);
			x.Filler.DeptId = MainTable.GetFldValue<int>("FillDept", index);
			x.Filler.DeptName = MainTable.GetFldValue<String>("FillDeptName", index);
			x.Filler.UserId = MainTable.GetFldValue<int>("FillUser", index);
			x.Filler.UserName = MainTable.GetFldValue<String>("FillUserName", index);
			x.FillDate = MainTable.GetFldValue<DateTime>("FillDate", index);
			x.Desc = MainTable.GetFldValue<String>("RcDesc", index);
			x.State = MainTable.GetFldValue<int>("State", index);
			x.LstFiller.UserId = MainTable.GetFldValue<int>("LstFiller", index);
			x.LstFiller.UserName = MainTable.GetFldValue<String>("LstFillerName", index);
			x.LstFillDate = MainTable.GetFldValue<DateTime>("LstFillDate", index);

			int openState = MainTable.GetFldValue<int>("OpenState", index);
			int openBy = MainTable.GetFldValue<int>("OpenBy", index);
			string openBySesId = MainTable.GetFldValue<String>("OpenBySesId", index);
			string openByName = MainTable.GetFldValue<String>("OpenByName", index);

			int lockState = MainTable.GetFldValue<int>("LockState", index);
			// Example: LockState 3 or 4 gives Locked false here, even though OpenLock produces
			// those values.
			x.Locked = lockState == 1 || lockState == 2;

			int lockDeleteState = MainTable.GetFldValue<int>("lockDeleteState", index);
			x.LockedDelete = lockDeleteState == 1 || lockDeleteState == 2;

			x.WiId = MainTable.GetFldValue<String>("WiId", index);//20150722 add 进展单号
			x.OpenState = openState;

			// ES_SesLog rows come from whatever load ran before this call; CheckState(rcId, ref
			// rc) loads them together with the case. Example: OpenState 1 and OpenBy 7 with no
			// session row matching leaves Opened and OpenById untouched.
			BOTable oTable = SubTable("ES_SesLog");
			for (int i = 0; i < oTable.RecordNum; ++i)
			{
				if (oTable.GetFldValue<string>("SesId", i) != openBySesId)
				{
					continue;
				}

				// A matching session with OpenState 0 or below, or with OpenBy 0, means no active
				// checkout, so the loop stops without setting Opened.
				if (openState <= 0 || openBy == 0)
				{
					//无需修改工作单检出状态								
					break;
				}

				x.Opened = true;
				x.OpenById = openBy;
				x.OpenByName = openByName;
				x.OpenBySesId = openBySesId;
				break;
			}
			return x;
		}

		/// <summary>
		/// Writes a cRepCase into main-table row index for Add_, AddBatch_ and Update_, and gives
		/// RcId both its current and its Id_0 value. A new object (ExistsInDB false) gets FillDate
		/// stamped with the current time, while a stored one keeps its own; LstFillDate is
		/// restamped on every call. Checkout and lock columns are not written here.
		/// </summary>
		private void _SetBO(cRepCase x, int index = 0)
		{
			MainTable.SetFldValue("RcId", x.Id, x.Id_0, index);
			MainTable.SetFldValue("RtId", x.RtId, index);
			MainTable.SetFldValue("FillDept", x.Filler.DeptId, index);
			MainTable.SetFldValue("FillDeptName", x.Filler.DeptName, index);
			MainTable.SetFldValue("FillUser", x.Filler.UserId, index);
			MainTable.SetFldValue("FillUserName", x.Filler.UserName, index);
			if (x.ExistsInDB)
			{
				MainTable.SetFldValue("FillDate", x.FillDate, index);
			}
			else
			{
				MainTable.SetFldValueCurrentTime("FillDate", index);
			}



			// The truncation is applied to x.Desc itself, so the caller also sees the shortened
			// text; a 2500-character description keeps its first 2000 characters.
			if (x.Desc.Length > 2000)
			{
				// 2005.7， 工作单的欺瞒大小定义太小了，这里截取掉
				x.Desc = x.Desc.Substring(0, 2000);
			}
			MainTable.SetFldValue("RcDesc", x.Desc, index);
			MainTable.SetFldValue("State", x.State, index);
			MainTable.SetFldValue("LstFiller", x.LstFiller.UserId, index);
			MainTable.SetFldValue("LstFillerName", x.LstFiller.UserName, index);
			MainTable.SetFldValueCurrentTime("LstFillDate", index);
			MainTable.SetFldValue("ReplacerId_Fill", x.Filler.AgentId, index);
			MainTable.SetFldValue("ReplacerName_Fill", x.Filler.AgentName, index);
			MainTable.SetFldValue("ReplacerId_LstFill", x.LstFiller.AgentId, index);
			MainTable.SetFldValue("ReplacerName_LstFill", x.LstFiller.AgentName, index);
			MainTable.SetFldValue("OpenId", x.Filler.OpenId, index);

			//20150722 add 进展单号
			MainTable.SetFldValue("WiId", x.WiId, index);
		}

		/// <summary>
		///  checkout : 新增时是否检出。用在从C/S国际化的local db导数据。
		/// </summary>
		internal bool Add_(ref cRepCase x, bool checkout = false, int userId = 0, string userName = "")
		{
			// Starts from an empty value set so nothing from an earlier call reaches the insert.
			// When x has no id, a new one is drawn from the system id sequence and written back
			// through ref, so the caller learns the id of the stored case.
			ClearValues();
			//根据之始值确定工单id
			if (string.IsNullOrEmpty(x.Id))
			{
				x.Id = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdRcId);
			}

			_SetBO(x, 0);
			// With checkout, the new row is stored already checked out (OpenState 1) to userId and
			// userName under the current login session, which _GetBO later treats as open while
			// that session row exists.
			if (checkout)
			{
				//新增时需要检出该工作单
				int index = 0;
				MainTable.SetFldValue("OpenState", 1, index);
				MainTable.SetFldValue("OpenBy", userId, index);
				MainTable.SetFldValue("OpenByName", userName, index);
				MainTable.SetFldValue("OpenBySesId", m_oConnState.loginInfo.sesId, index);
			}

			return Add(true);
		}

		/// <summary>
		///  checkout : 新增时是否检出。用在从C/S国际化的local db导数据。
		/// </summary>
		internal bool AddBatch_(List<cRepCase> list, bool checkout = false, int userId = 0, string userName = "")
		{
			// Works like Add_ but fills one main-table row per list item, in list order, and
			// inserts them all with a single Add call. Ids generated for items that had none are
			// stored on the items themselves.
			ClearValues();

			int index = 0;
			foreach (cRepCase x in list)
			{
				//根据之始值确定工单id
				if (string.IsNullOrEmpty(x.Id))
				{
					x.Id = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdRcId);
				}

				_SetBO(x, index);
				if (checkout)
				{
					//新增时需要检出该工作单
					MainTable.SetFldValue("OpenState", 1, index);
					MainTable.SetFldValue("OpenBy", userId, index);
					MainTable.SetFldValue("OpenByName", userName, index);
					MainTable.SetFldValue("OpenBySesId", m_oConnState.loginInfo.sesId, index);
				}

				index++;
			}

			return Add(true, "", true);
		}

		internal bool Update_(cRepCase x, bool checkIn)
		{
			// Only the columns listed in cols are updated, filtered by RcId, so columns such as
			// FillDate or FillUser that _SetBO also fills keep their stored values.
			ClearValues();
			_SetBO(x, 0);

			string sql2 = "";
			cESParams kp2 = new cESParams();

			// On SQL Server the select carries rowlock and updlock hints so the case row is locked
			// before the update. Such locks last until the surrounding transaction ends, and
			// Update_ itself begins none.
			if (DBMSType2 == DBMSTypes.MSSQL)
			{
				sql2 = "select 1 from ES_RepCase with(rowlock,updlock) where RcId=?";
			}
			else
			{
				sql2 = "select 1 from ES_RepCase where RcId=?";
			}

			DBHelper.SetCol(ref kp2, "RcId", x.Id, ESDataTypes.eString);

			m_oDba.ExecSql(ref sql2, kp2);

			string cols = "RcDesc,LstFiller,LstFillerName,ReplacerId_Lstfill,ReplacerName_Lstfill,LstFillDate,State,WiId";
			// Checking in also resets the four checkout columns to 0 or empty, the same reset that
			// CheckState and CheckIn_ apply.
			if (checkIn)
			{
				cols = cols + ",OpenState,OpenBy,OpenByName,OpenBySesId";
				MainTable.SetFldValue("OpenState", 0);
				MainTable.SetFldValue("OpenBy", 0);
				MainTable.SetFldValue("OpenByName", "");
				MainTable.SetFldValue("OpenBySesId", "");
			}
			MainTable.SetFilter("RcId", x.Id);
			// A failed update records the table's error and returns false instead of throwing.
			if (!MainTable.UpdateByFilter(cols))
			{
				SetErr(MainTable.ErrInfo);
				return false;
			}
			return true;
		}

		internal void CheckoutState_(string rcId, string sesId, ref bool checkBycurrentUser)
		{
			// Sets checkBycurrentUser to whether a case row exists with both this RcId and this
			// OpenBySesId, so a case checked out under another session, or not at all, yields
			// false. A load failure throws instead.
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId", rcId);
			MainTable.SetFilter("OpenBySesId", sesId);
			if (!MainTable.GetOne("RcId"))
			{
				ThrowError(MainTable.ErrInfo);
			}
			checkBycurrentUser = MainTable.RecordNum > 0;
		}

		/// <summary>
		/// 指示该工作单类型是否有工作单已经检出
		/// </summary>
		/// <param name="rtId"></param>
		/// <param name="userNames">返回工作单被哪些人检出</param>
		/// <returns></returns>
		public bool HasCheckoutRC(string rtId, ref string userNames)
		{
			try
			{
				cESParams kp2 = new cESParams();
				// Finds users holding a live checkout on any case of type rtId. The case must have
				// OpenState 1 and non-empty checkout columns, and a session row must exist in
				// ESSystem's ES_SesLog; names come from ES_v_User.
				string sql2 = @"select u.UserName from 
ES_RepCase rc, ESSystem..ES_SesLog l, ES_v_User u 
where rc.OpenBySesId = l.SesId and rc.RtId=? and rc.openstate = 1 and rc.OpenBy <> 0 and rc.OpenByName <> '' and rc.OpenBySesId <> '' 
and rc.OpenBy = u.UserId
";

				// On databases other than SQL Server, the database..table form is rewritten to
				// database.table.
				if (m_oDba.DBMSType != DBMSTypes.MSSQL)
				{
					//cESDba.DbaType对于sharding 数据库来说不正确
					sql2 = sql2.Replace("ESSystem..", "ESSystem.");
				}

				DBHelper.SetCol(ref kp2, "RtId", rtId, ESDataTypes.eString);

				var rs = m_oDba.ExecQuery(sql2, kp2);

				// userNames is reset before reading, so names from the caller's earlier value
				// never carry over.
				userNames = "";
				while (!rs.eof)
				{
					Pubfunc.f_appItemToList(rs.get_fieldsText(0), ref userNames, ",");
					rs.MoveNext();
				}

				// True when the query returned at least one row; any exception is recorded and
				// reported as false.
				return rs.rowCount > 0;
			}
			catch (Exception ex)
			{
				SetErr(ex);
				return false;
			}
		}

		/// <summary>
		/// Convenience overload that discards the lockedDelete result.
		/// </summary>
		public bool CheckState(string rcId, ref string rtId, ref string lastWiId, ref bool opened, ref string openBy, ref string desc, ref bool unlock, ref bool checkOutByOwn, ref int openState)
		{
			bool lockedDelete = false;
			return CheckState(rcId, ref rtId, ref lastWiId, ref opened, ref openBy, ref desc, ref unlock, ref checkOutByOwn, ref lockedDelete, ref openState);
		}

		/// <summary>
		/// Loads the case through CheckState(rcId, ref x) and copies its fields into the ref
		/// outputs. checkOutByOwn needs Opened plus a match on both the current user id and the
		/// current session id. Outputs are assigned only when the load succeeds, so on failure they
		/// keep whatever the caller passed in.
		/// </summary>
		public bool CheckState(string rcId, ref string rtId, ref string lastWiId, ref bool opened, ref string openBy, ref string desc, ref bool unlock, ref bool checkOutByOwn,
			ref bool lockedDelete, ref int openState)
		{
			// 因检出机制改变而修改
			cRepCase x = new cRepCase();
			bool rtn = CheckState(rcId, ref x);
			string sesId = "";
			if (rtn)
			{
				rtId = x.RtId;
				opened = x.Opened;
				openBy = x.OpenByName;
				desc = x.Desc;
				lastWiId = x.WiId;
				unlock = !x.Locked;
				checkOutByOwn = opened && x.OpenById == m_oConnState.loginInfo.userId && m_oConnState.loginInfo.sesId == x.OpenBySesId;
				sesId = x.OpenBySesId;

				lockedDelete = x.LockedDelete;

				openState = x.OpenState;
			}

			//工作单为检出状态，需要检查该工作单的检出人是否存在，存在则继续，不存在则修改工作单的检出状态， 
			// 这种情况发生在：工作单检出人执行了检出，然后对工作单做修改，修改完成准备保存时候关闭了C/S。
			// 这种情况下，该工作单的检出人是存在的，而这个检出是失效的，这样导致该工作单一直是检出状态，其他用户编辑此工作单时会提示该工作单被 xx检出。
			// 为了避免这种情况，在需要编辑工作单时(对于ibos 是调用CheckState，对于C/S是打开工作单时)，需要做这一步处理

			if (openState > 0)
			{
				//2 会话检出，1 用户检出，0 未检出
				ESSessionRepo oRepo = new ESSessionRepo();
				// When the checkout session no longer exists, the four checkout columns are
				// cleared in their own transaction and the case is read again, so the outputs
				// reflect the released state. Example: OpenState 1 with a session id missing from
				// the session store leads to the reset, after which the reload gives openState 0.
				oRepo.Connect(m_oConnState);
				if (oRepo.CheckSesIdExists(sesId) == false)
				{
					bool transOut = false;
					BeginTrans(ref transOut);
					BOTable oTable = MainTable;
					oTable.ClearValuesAndFilter();
					oTable.SetFilter("RcId", rcId);
					oTable.SetFldValue("OpenState", 0);
					oTable.SetFldValue("OpenBy", 0);
					oTable.SetFldValue("OpenByName", "");
					oTable.SetFldValue("OpenBySesId", "");
					if (!oTable.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId"))
					{
						ThrowError(oTable.ErrInfo);
					}
					CommitTrans(ref transOut);

					//重新检出检出后执行检查
					rtn = CheckState(rcId, ref x);
					if (rtn)
					{
						rtId = x.RtId;
						opened = x.Opened;
						openBy = x.OpenByName;
						desc = x.Desc;
						lastWiId = x.WiId;
						unlock = !x.Locked;
						checkOutByOwn = opened && x.OpenById == m_oConnState.loginInfo.userId && m_oConnState.loginInfo.sesId == x.OpenBySesId;

						lockedDelete = x.LockedDelete;

						openState = x.OpenState;
					}
				}

			}

			return rtn;
		}

		/// <summary>
		/// Only checks that the case exists and can be loaded; the object is discarded, and a
		/// failure leaves its error set.
		/// </summary>
		public bool CheckState(string rcId)
		{
			cRepCase x = new cRepCase();
			return CheckState(rcId, ref x);
		}

		internal void Delete_(string rcId)
		{
			// Deletes the case selected by RcId through the set's Delete(true), throwing on
			// failure. It then removes the notice rows for that case, limited to the current
			// application id.
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId", rcId);
			if (!Delete(true))
			{
				ThrowError(ErrInfo);
			}

			// 清Notice
			BOTable oTable = SubTable("ES_Notice");
			oTable.SetFilter("RcId", rcId);
			oTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
			if (!oTable.Delete())
			{
				ThrowError(oTable.ErrInfo);
			}
		}
		internal void DeleteByRt_(string rtId)
		{
			// Same as Delete_, but covers every case of type rtId and every notice of that type in
			// the current application.
			ClearValuesAndFilter();
			MainTable.SetFilter("RtId", rtId);
			if (!Delete(true))
			{
				ThrowError(ErrInfo);
			}
			// 清Notice
			BOTable oTable = SubTable("ES_Notice");
			oTable.SetFilter("RtId", rtId);
			oTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
			if (!oTable.Delete())
			{
				ThrowError(oTable.ErrInfo);
			}
		}

		internal void ClearPicAndLink_(string rcId, string clearRtfIds)
		{
			// Removes the case's picture and link rows whose RtfId appears in clearRtfIds. An
			// empty list returns before anything is cleared, so it never means "all".
			if (string.IsNullOrEmpty(clearRtfIds))
			{
				return;
			}

			ClearValues();

			//清除原有图片
			BOTable oTable = SubTable("ES_CasePic");
			oTable.SetFilter("RcId", rcId);
			oTable.SetFilterIn("RtfId", clearRtfIds);
			if (!oTable.Delete())
			{
				ThrowError(oTable.ErrInfo);
			}
			//清除原有图形
			oTable = SubTable("ES_CaseLink");
			oTable.SetFilter("RcId", rcId);
			oTable.SetFilterIn("RtfId", clearRtfIds);
			if (!oTable.Delete())
			{
				ThrowError(oTable.ErrInfo);
			}

		}

		public bool CheckState(string rcId, ref cRepCase rc)
		{
			// Loads one case row by RcId with the columns named below plus the ES_SesLog
			// sub-table, then builds the object with _GetBO. Returns false when the load fails
			// (the error from GetOne remains) or when no row matches (error 24300 with the id); rc
			// is replaced only on success.
			ClearValuesAndFilter();

			MainTable.SetFilter("RcId", rcId);

			// Only these columns are selected; fields outside the list, such as FillUser or
			// FillDate, are not read by this call.
			if (!GetOne(false, "ES_SesLog", "RtId,RcDesc,OpenState,OpenBy,OpenByName,OpenBySesId,WiId,LockState,lockDeleteState"))
			{
				return false;
			}

			if (MainTable.RecordNum == 0)
			{
				// 不存在此工作单
				SetErr(24300, rcId);
				return false;
			}

			rc = _GetBO();
			return true;
		}

		internal void case_getFormat2Local_(string kk, string rcId)
		{
			IESRecordset rs = null;

			try
			{
				// Copies the case's format rows from the server into the local case_format table
				// under key kk. Nothing is opened locally when the case has no format rows.
				// Otherwise the local connection is created on first use from m_sLocalDbKey, which
				// must be set, and all rows are inserted with one Add2DB.
				BOTable formatTable = SubTable("ES_CaseFormat");
				formatTable.ClearValuesAndFilter();
				formatTable.SetFilter("RcId", rcId);
				rs = formatTable.GetRs();
				if (rs == null)
				{
					ThrowError("Error in cESRepCase.case_getFormat2Local_: " + formatTable.ErrInfo);
				}

				if (rs.eof)
				{
					return;
				}

				if (m_oDba2Local == null)
				{
					if (string.IsNullOrEmpty(m_sLocalDbKey))
					{
						ThrowError("Error in cESRepCase.case_getFormat2Local_: local db key is null");
					}
					m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey);
				}

				BOTable oTable = m_oSqliteDB.GetLocalTable("case_format");
				oTable.JoinTrans(m_oDba2Local);

				int index = 0;
				// Rows are numbered from 0 in recordset order, so the local table receives them in
				// the order the server returned them.
				while (!rs.eof)
				{
					oTable.SetFldValue("kk", kk, index);
					oTable.SetFldValue("RtfId", rs.get_fieldsInt("RtfId"), index);
					oTable.SetFldValue("Sh", rs.get_fieldsInt("Sh"), index);
					oTable.SetFldValue("R", rs.get_fieldsInt("R"), index);
					oTable.SetFldValue("C", rs.get_fieldsInt("C"), index);
					oTable.SetFldValue("Data", rs.get_fieldsText("Data"), index);

					rs.MoveNext();
					index++;
				}

				if (!oTable.Add2DB())
				{
					ThrowError("Error in cESRepCase.case_getFormat2Local_: " + formatTable.ErrInfo);
				}
			}
			finally
			{
				// 因T4模板不支持using
				if (rs != null)
				{
					rs.Close();
					rs = null;
				}
			}
		}

		internal void case_setFormat_(string kk, string rcId, bool isNewCase = false)
		{
			IESRecordset rs = null;

			try
			{
				// Writes the local case_format rows stored under kk back to ES_CaseFormat for
				// rcId, the reverse of case_getFormat2Local_. For an existing case the server rows
				// are deleted first, so if the local table then has nothing under kk, the case
				// ends up with no format rows; a new case skips the delete.
				BOTable formatTable = SubTable("ES_CaseFormat");
				if (!isNewCase)
				{
					//不是新增工作单，用本地数据覆盖，服务器的数据需要删除
					// 如果是在工作单关闭前已经提交了数据，则本地的数据肯定是检出到服务器并被修改的数据
					formatTable.ClearFilter();
					formatTable.SetFilter("RcId", rcId);
					if (!formatTable.Delete())
					{
						ThrowError(formatTable.ErrInfo);
					}
				}

				BOTable caseFormat = m_oSqliteDB.GetLocalTable("case_format");
				if (m_oDba2Local == null)
				{
					if (string.IsNullOrEmpty(m_sLocalDbKey))
					{
						ThrowError("Error in cESRepCase.case_getFormat2Local_: local db key is null");
					}
					m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey);
				}

				caseFormat.Connect(m_oDba2Local);

				caseFormat.ClearValues();
				caseFormat.SetFilter("kk", kk);
				rs = caseFormat.GetRs();
				if (rs.eof)
				{
					//本地表没有数据
					return;
				}

				formatTable.ClearValues();

				int index = 0;
				while (!rs.eof)
				{
					// Every copied row gets the target rcId rather than any id stored locally, so
					// rows saved under kk can be written to whichever case is passed.
					formatTable.SetFldValue("RcId", rcId, index);
					formatTable.SetFldValue("RtfId", rs.get_fieldsInt("rtfId"), index);
					formatTable.SetFldValue("sh", rs.get_fieldsInt("sh"), index);
					formatTable.SetFldValue("r", rs.get_fieldsInt("r"), index);
					formatTable.SetFldValue("c", rs.get_fieldsInt("c"), index);
					formatTable.SetFldValue("Data", rs.get_fieldsText("data"), index);
					rs.MoveNext();

					index++;
				}

				if (!formatTable.Add2DB())
				{
					ThrowError(formatTable.ErrInfo);
				}
			}
			finally
			{
				// 因T4模板不支持using
				if (rs != null)
				{
					rs.Close();
					rs = null;
				}
			}
		}

		//设置回退
		internal void CheckIn_(string rcIds, bool ignoreSesId = false)
		{
			// Loads the listed cases and sorts them. Rows with State -1 are collected for
			// deletion, and rows checked out under the current session (or any row when
			// ignoreSesId is set) are collected for check-in. An empty result returns with no
			// change.
			ClearValuesAndFilter();
			MainTable.SetFilterIn("RcId", rcIds);
			MainTable.GetList(false, "RcId,State,OpenBySesId,OpenState");
			if (MainTable.RecordNum <= 0)
			{
				return;
			}

			string rcId = "";
			string toCheckIn = "";
			string toDel = "";

			Dictionary<string, ESShareDocState> dic = new Dictionary<string, ESShareDocState>();

			// Example: rcIds "A,B", where A has State -1 and B has OpenBySesId equal to the
			// current session and OpenState 2. A is deleted, B is checked in, and B's shared
			// documents are checked in as well.
			for (int i = 0; i < MainTable.RecordNum; ++i)
			{
				rcId = MainTable.GetFldValue<string>("RcId", i);

				if (MainTable.GetFldValue<int>("State", i) == -1)
				{
					// 为cde 草稿
					Pubfunc.f_appItemToList(rcId, ref toDel);
					continue;
				}

				if (ignoreSesId || (!ignoreSesId && m_oConnState.loginInfo.sesId == MainTable.GetFldValue<string>("OpenBySesId", i)))
				{
					//可以回退的工作单
					Pubfunc.f_appItemToList(rcId, ref toCheckIn);

				}

				// 检查该工作单所包含的共享文档
				int openState = MainTable.GetFldValue<int>("OpenState", i);
				// The shared-document check-in runs for every loaded non-draft row with OpenState
				// 2, whether or not that row is in the check-in list. A non-zero OpenBy in the
				// returned state means a document remains checked out.
				if (openState == 2)
				{
					ESShareDocState state;

					ESShareDocRepo oShare = new ESShareDocRepo();
					oShare.Connect(st, "", "", "");
					state = oShare.CheckIn(rcId, "", "");

					if (state.OpenBy != 0)
					{
						//该工作单包含有被检出的共享文档
						dic.Add(rcId, state);
					}
				}
			}

			if (!string.IsNullOrEmpty(toCheckIn))
			{
				//可以设置回退

				string[] rcIdArr = toCheckIn.Split(',');
				for (int i = 0; i < rcIdArr.Length; ++i)
				{
					MainTable.ClearFilter();
					MainTable.SetFilter("RcId", rcIdArr[i]);
					// A case whose shared documents are still held keeps OpenState 2 but is
					// reassigned to the document holder's user, name and session; the others have
					// their checkout columns cleared.
					if (dic.ContainsKey(rcIdArr[i]))
					{
						ESShareDocState docInfo = dic[rcIdArr[i]];
						MainTable.SetFldValue("OpenState", 2);
						MainTable.SetFldValue("OpenBy", docInfo.OpenBy);
						MainTable.SetFldValue("OpenByName", docInfo.OpenByName);
						MainTable.SetFldValue("OpenBySesId", docInfo.SesId);
					}
					else
					{
						MainTable.SetFldValue("OpenState", 0);
						MainTable.SetFldValue("OpenBy", 0);
						MainTable.SetFldValue("OpenByName", "");
						MainTable.SetFldValue("OpenBySesId", "");
					}


					if (!MainTable.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId"))
					{
						ThrowError(MainTable.ErrInfo);
					}
				}
			}

			if (!string.IsNullOrEmpty(toDel))
			{
				//清除草稿
				string[] rcIdArr = toDel.Split(',');
				for (int i = 0; i < rcIdArr.Length; ++i)
				{
					// Drafts are removed one id at a time with MainTable.Delete, and a failure
					// throws.
					MainTable.ClearFilter();
					MainTable.SetFilter("RcId", rcIdArr[i]);
					if (!MainTable.Delete())
					{
						ThrowError(MainTable.ErrInfo);
					}
				}
			}
		}

		public cRepCase GetOne(string rcId)
		{
			// Loads every declared main-table column for one case. Returns null with the error set
			// when the load fails or no row matches.
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId", rcId);
			// 选择字段由MainTable统一设置
			if (!MainTable.GetOne())
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}

			if (MainTable.RecordNum == 0)
			{
				SetErr(24300, rcId);
				return null;
			}

			return _GetBO(0);
		}

		public string GetRcIds(string rtId)
		{
			// Returns the RcId values of all cases of type rtId, combined by LinkFldValue, or an
			// empty string when the list query fails.
			ClearValuesAndFilter();
			MainTable.SetFilter("RtId", rtId);
			if (!this.GetList(true, false, "", true, "RcId", "", false, false))
			{
				return "";
			}
			return MainTable.LinkFldValue("RcId");
		}

		public IESRecordset GetCaseLinkByLinkNos(string linkNos)
		{
			// Returns the link rows whose LinkNo is in the comma-separated linkNos, or null for an
			// empty list or a failed query. Each id is quoted into the SQL text with single quotes
			// doubled, so "L1,L2" becomes 'L1','L2', and spaces after commas stay part of the ids.
			if (string.IsNullOrEmpty(linkNos))
			{
				return null;
			}

			string sql = "";
			cESParams kp = new cESParams();
			try
			{
				sql = @"select RcId,LinkNo,fileType,RtfId,sh,r,c,display,fileName from ES_CaseLink where linkNo in ({0})";
				sql = string.Format(sql, "'" + linkNos.Replace("'", "''").Replace(",", "','") + "'", linkNos);
				return m_oDba.ExecQuery(sql, kp);
			}
			catch (Exception ex)
			{
				SetErr("Error in cRepCase.GetCaseLinkByLinkNos: " + ex.Message, CESEnum_ErrType.Customed);
				return null;
			}
		}

		public bool setPrintTime(string rcId, int tId = 0, string wiId = "")
		{
			// Stamps PrintTime on the case and appends a print log row (user, computer, ip, task,
			// work item and a new PrtId) inside one transaction. A failed update or insert records
			// the error and returns false, an exception rolls back, and EndTrans runs in every
			// case.
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId", rcId);
			MainTable.SetFldValueCurrentTime("PrintTime", 0);
			bool beginTrans = false;
			try
			{
				BeginTrans(ref beginTrans);
				if (!MainTable.UpdateByFilter("PrintTime"))
				{
					SetErr(MainTable.ErrInfo);
					return false;
				}

				// 新增工作单打印记录
				BOTable oTable = SubTable("ES_CasePrtLog");

				oTable.SetFldValue("RcId", rcId);
				oTable.SetFldValueCurrentTime("PrtTime", 0);
				oTable.SetFldValue("PrtUid", m_oConnState.loginInfo.userId);
				oTable.SetFldValue("computer", m_oConnState.clientInfo.computerName);
				oTable.SetFldValue("Ip", m_oConnState.clientInfo.ip);
				oTable.SetFldValue("TId", tId);
				oTable.SetFldValue("WiId", wiId);

				oTable.SetFldValue("PrtId", DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdPrintLog));

				if (!oTable.Add2DB())
				{
					SetErr(oTable.ErrInfo);
					return false;
				}
				return CommitTrans(ref beginTrans);
			}
			catch (Exception ex)
			{
				SetErr("Error in cRepCaseRepo.setPrintTime: " + ex.Message, CESEnum_ErrType.Customed);
				RollbackTrans(ref beginTrans);
				return false;
			}
			finally
			{
				EndTrans(beginTrans);
			}
		}

		public cCasePrtLogs GetPrintLog(string rcId)
		{
			// Reads the case's print log newest first, taking PrtId, PrtTime, UserName, Client and
			// TName. Returns null with the error set when the query fails, and an empty collection
			// when nothing was printed.
			BOTable oTable = SubTable("ES_CasePrtLog");
			oTable.ClearValuesAndFilter();
			oTable.SetFilter("RcId", rcId);

			//工作单打印日志按打印时间倒序排列
			if (!oTable.GetList(false, "PrtId,PrtTime,UserName,Client,TName", "PrtTime desc"))
			{
				SetErr(oTable.ErrInfo);
				return null;
			}

			cCasePrtLogs logs = new cCasePrtLogs();
			for (int i = 0; i < oTable.RecordNum; ++i)
			{
				cCasePrtLog log = new cCasePrtLog();
				log.PrtId = oTable.GetFldValue<int>("PrtId", i);
				log.PrtTime = oTable.GetFldValue<DateTime>("PrtTime", i);
				log.UserName = oTable.GetFldValue<string>("UserName", i);
				log.Client = oTable.GetFldValue<string>("Client", i);
				log.TName = oTable.GetFldValue<string>("TName", i);
				logs.Add(log);
			}

			return logs;
		}

		public bool DelPrintLog(string prtIds)
		{
			// Deletes print log rows whose PrtId is in prtIds within a transaction, returning
			// false with the error set on failure.
			ClearErr();

			bool beginTrans = false;
			try
			{
				BeginTrans(ref beginTrans);
				BOTable oTable = SubTable("ES_CasePrtLog");
				oTable.ClearValuesAndFilter();
				oTable.SetFilterIn("PrtId", prtIds);
				if (!oTable.Delete())
				{
					SetErr(oTable.ErrInfo);
					return false;
				}
				return CommitTrans(ref beginTrans);
			}
			catch (Exception ex)
			{
				SetErr(ex.Message, CESEnum_ErrType.Customed);
				return false;
			}
			finally
			{
				EndTrans(beginTrans);
			}
		}

		/// <summary>
		/// 返回：true 可打印，false 不可打印
		/// </summary>
		/// <param name="rcId"></param>
		/// <param name="rtId"></param>
		/// <returns></returns>
		public bool CheckPrintTimes(string rtId, string rcId, int tId)
		{
			// Decides whether one more print is allowed. The limit is the task's PrintTimes when
			// tId is given and that value is non-zero, otherwise the type's PrintTimes, and a
			// limit of 0 means unlimited. Prints are counted from the case's log, restricted to
			// tId when one is given. Example: limit 3 with 2 logged prints gives true; with 3 it
			// gives false.
			int ptByRt = 0;
			int ptByWf = 0;
			int printTimes = 0;

			//获取工作单类型的打印次数限制
			cTmpRepo oRepo = new cTmpRepo();
			oRepo.Connect(m_oConnState);
			cTmp rt = oRepo.GetOne(rtId, CESEnum_KeyName.esById, false);
			if (rt == null)
			{
				ThrowError(oRepo.ErrInfo);
			}

			ptByRt = rt.Prop.PrintTimes;

			if (tId != 0)
			{
				cWorkflowRepo oWfRepo = new cWorkflowRepo();
				oWfRepo.Connect(dba);
				ptByWf = oWfRepo.GetOneTask(tId).PrintTimes;

				if (ptByWf == 0)
				{
					printTimes = ptByRt;
				}
				else
				{
					printTimes = ptByWf;
				}
			}
			else
			{
				printTimes = ptByRt;
			}

			if (printTimes == 0)
			{
				return true;
			}
			//获取表格打印已打印次数
			BOTable oTable = SubTable("ES_CasePrtLog");
			oTable.ClearValuesAndFilter();
			oTable.SetFilter("RcId", rcId);
			if (tId != 0)
			{
				oTable.SetFilter("TId", tId);
			}
			IESRecordset rs = oTable.GetRs();
			if (rs == null)
			{
				ThrowError(oTable.ErrInfo);
			}
			return rs.rowCount < printTimes;
		}

		/// <summary>
		/// Batch form: returns true only when no case in rcIds has reached its limit. Both id lists
		/// are embedded in the SQL as quoted values with single quotes doubled. The query returns
		/// one row per case (or per case and task) at or over its limit, so an empty result means
		/// printable.
		/// </summary>
		public bool CheckPrintTimes(string rtId, string rcIds, string wiIds)
		{
			int ptByRt = 0;

			//获取工作单类型的打印次数限制
			cTmpRepo oRepo = new cTmpRepo();
			oRepo.Connect(m_oConnState);
			cTmp rt = oRepo.GetOne(rtId, CESEnum_KeyName.esById);
			if (rt == null)
			{
				ThrowError(oRepo.ErrInfo);
			}

			ptByRt = rt.Prop.PrintTimes;

			IESRecordset rs = null;
			try
			{
				// Example: "R1,R2" becomes 'R1','R2'; an empty wiIds still yields '' here, but
				// that branch does not use it.
				string rcIds2 = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
				string wiIds2 = "'" + wiIds.Replace("'", "''").Replace(",", "','") + "'";

				string sql = "";
				cESParams kp = new cESParams();

				// Without work items only the type limit applies. A limit of 0 returns true at
				// once; otherwise any case with at least that many log rows makes the result
				// false. Example: limit 2 and case A printed twice returns A, giving false.
				if (string.IsNullOrEmpty(wiIds))
				{
					//无工作流不判断任务的打印限制
					if (ptByRt == 0)
					{
						return true;
					}

					sql = @"select rcId,count(rcId) cnt from ES_CasePrtLog where rcId in ({0}) group by RcId having count(rcId) >= ?";
					sql = String.Format(sql, rcIds2);
					DBHelper.SetCol(ref kp, "", ptByRt, ESDataTypes.eInteger);
				}
				else
				{
					// With work items the limit is set per task: the task's own PrintTimes, or the
					// type limit bound to the ? when that is 0. Tasks whose resulting limit is 0
					// are dropped by t.pt > 0, and counts are grouped per case and task. Example:
					// type limit 2 and task PrintTimes 0 give pt 2, so case A logged twice under
					// that task has cnt 2 >= 2 and the result is false.
					sql = "select 1 from ";
					sql += "(";
					//任务级的打印次数
					sql += "	select l.rcId,l.tId,count(l.rcId) cnt,t.pt";
					sql += @"	from ES_CasePrtLog l, 
	(
		select distinct wft.tId, case when wft.PrintTimes = 0 then ? else wft.PrintTimes end as pt 
		from ES_WfTask wft,ES_WorkItem wi
		where wft.tId = wi.tId and wi.wiid in ({0})
	) t";
					sql += "	where l.tid=t.tId and l.rcid in ({1}) and t.pt > 0";
					sql += "	group by l.rcId,l.tId,t.pt";

					//子查询语句块
					sql += ") t0 ";
					sql += "where t0.cnt >= t0.pt";
					sql = string.Format(sql, wiIds2, rcIds2);
					DBHelper.SetCol(ref kp, "", ptByRt, ESDataTypes.eInteger);
				}

				rs = m_oDba.ExecQuery(sql, kp);
				return rs.eof; //无记录代表可打印
			}
			catch (Exception ex)
			{
				throw ex;

			}
			finally
			{
				// The recordset is disposed whether the try returns a result or an exception
				// leaves it.
				if (rs != null)
				{
					rs.Dispose();
					rs = null;
				}
			}
		}

		public bool OpenLock(string rcId, int lockState = -1, int lockDeleteState = -1)
		{
			// Toggles a case's lock and delete-lock codes in a transaction. A value of -1 is read
			// from the row first, throwing when the row is missing; given values are used as
			// passed. Delete-lock codes 1 and 3 swap, and LockState 2 or 4 is then written as 0.
			// LockState then moves 0→2, 1→3, 2→4, 3→1 and 4→2, and each update clears the matching
			// InServer flag.
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId", rcId);
			if (lockState == -1 || lockDeleteState == -1)
			{
				if (!MainTable.GetOne("LockState,LockDeleteState"))
				{
					ThrowError(MainTable.ErrInfo);
				}

				if (MainTable.RecordNum == 0)
				{
					ThrowError(24300, rcId);
				}

				if (lockState == -1)
				{
					lockState = MainTable.GetFldValue<int>("LockState");
				}

				if (lockDeleteState == -1)
				{
					lockDeleteState = MainTable.GetFldValue<int>("LockDeleteState");
				}
			}

			bool beginTrans = false;
			try
			{
				BeginTrans(ref beginTrans);

				int open = 0;
				// Example: lockState 0 with lockDeleteState 1 writes LockDeleteState 3. The early
				// commit below then applies because it tests the original delete-lock value 1, so
				// LockState stays 0.
				if (lockDeleteState == 1 || lockDeleteState == 3)
				{
					switch (lockDeleteState)
					{
						case 1:
							open = 3;//0001 -> 0011
							break;
						case 3:
							open = 1;//0011 -> 0001
							break;
					}

					MainTable.SetFldValue("LockDeleteState", open);
					MainTable.SetFldValue("LockDeleteInServer", 0);

					if (lockState == 2 || lockState == 4)
					{
						MainTable.SetFldValue("LockState", 0);
					}

					if (!MainTable.UpdateByFilter("LockDeleteState,LockDeleteInServer,LockState"))
					{
						ThrowError(MainTable.ErrInfo);
					}
				}

				// This test uses the values passed in or read before the update, not the ones just
				// written.
				if ((lockState == 0 || lockState == 3 || lockState == 4) && lockDeleteState == 1)
				{
					return CommitTrans(ref beginTrans);
				}

				// A lockState outside 0 to 4 leaves open at its earlier value: 0, or the
				// delete-lock code chosen above.
				switch (lockState)
				{
					case 0:
						open = 2;//0000 -> 0010
						break;
					case 1:
						open = 3;//0001 -> 0011
						break;
					case 2:
						open = 4;//0010 -> 0100
						break;
					case 3:
						open = 1;//0011 -> 0001
						break;
					case 4:
						open = 2;//0100 -> 0010
						break;
				}

				// Example: lockState 2 with lockDeleteState 3 makes the first update write
				// LockDeleteState 1 and LockState 0; then this step writes LockState 4.
				MainTable.SetFldValue("LockState", open);
				MainTable.SetFldValue("LockInServer", 0);

				if (!MainTable.UpdateByFilter("LockState,LockInServer"))
				{
					ThrowError(MainTable.ErrInfo);
				}

				return CommitTrans(ref beginTrans);
			}
			catch (Exception ex)
			{
				SetErr("Error in cRepCaseRepo.OpenLock: " + ex.Message, CESEnum_ErrType.Customed);
				RollbackTrans(ref beginTrans);
				return false;
			}
			finally
			{
				EndTrans(beginTrans);
			}
		}

		public bool GetTime(string rtIdOrWftId, ref string startTime, ref string endTime, int timeType)
		{
			//工作单类型生成日期范围或任务完成日期范围
			string sql = "";
			cESParams kp = new cESParams();
			if (timeType == 0)
			{
				//工作单
				sql = "select min(fillDate) as startTime,max(fillDate) as endTime from ES_RepCase where rtId = ?";
				DBHelper.SetCol(ref kp, "rtId", rtIdOrWftId, ESDataTypes.eString);
			}
			else
			{
				//任务
				sql = "select min(comDate) as startTime,max(comDate) as endTime from ES_WorkItem where tId = ? and state = 2";
				DBHelper.SetCol(ref kp, "tId", int.Parse(rtIdOrWftId), ESDataTypes.eInteger);
			}

			IESRecordset rs = null;

			try
			{

				rs = m_oDba.ExecQuery(sql, kp);
				// With no row the outputs stay unchanged and the result is true. A null startTime
				// or endTime returns false, also without touching the outputs.
				if (rs.eof)
				{
					return true;
				}
				if (rs.get_fields("startTime", null) == null)
				{
					return false;
				}
				if (rs.get_fields("endTime", null) == null)
				{
					return false;
				}

				// Values become text through ToString, so dates follow the current culture's
				// format.
				startTime = rs.get_fields("startTime", null).ToString();
				endTime = rs.get_fields("endTime", null).ToString();

				return true;
			}
			catch (Exception ex)
			{
				SetErr("Error in cRepCaseRepo.GetTime: " + ex.Message, CESEnum_ErrType.Customed);
				return false;
			}
			finally
			{
				// 因T4模板不支持using
				if (rs != null)
				{
					rs.Close();
					rs = null;
				}
			}
		}

		public Dictionary<string, string> GetRcDesc(string rcIds)
		{
			try
			{
				// Maps each existing case in the comma list rcIds to its description, keyed by
				// rcId and rtId joined with an underscore: case R1 of type T1 gives key "R1_T1".
				// An empty list returns an empty map, ids with no row are absent, and any error is
				// recorded with null returned.
				Dictionary<string, string> rcDescLst = new Dictionary<string, string>();

				if (string.IsNullOrEmpty(rcIds))
				{
					return rcDescLst;
				}

				ClearValuesAndFilter();

				// 指示有来自多个类型的工作单，需要使用工作单类型id和工作单id生成hash key
				string[] rcIdArr = rcIds.Split(',');
				// The first id sets the filter and the rest are added as further values of the
				// same filter, so one query loads them all.
				MainTable.SetFilter("RcId", rcIdArr[0]);
				//第一个由SetFilter设置，其余由AddValue2Filter设置
				for (int i = 1; i < rcIdArr.Length; ++i)
				{
					MainTable.AddValue2Filter("RcId", rcIdArr[i]);
				}

				if (!MainTable.GetList(false, "rcId,rtId,rcDesc"))
				{
					ThrowError(MainTable.ErrInfo);
				}

				for (int i = 0; i < MainTable.RecordNum; ++i)
				{
					rcDescLst.Add(MainTable.GetFldValue<string>("rcId", i) + "_" 
						+ MainTable.GetFldValue<string>("rtId", i), 
						MainTable.GetFldValue<string>("rcDesc", i));
				}

				return rcDescLst;
			}
			catch (Exception ex)
			{
				SetErr(ex);
				return null;
			}
		}

		public bool ExistsRcByOpenId(string rtId)
		{
			// True when at least one case of type rtId with State 1 carries the current login's
			// OpenId. Returns false when the login has no OpenId or the query fails.
			if (string.IsNullOrEmpty(st.loginInfo.openId))
			{
				return false;
			}

			try
			{
				string sql = "";
				cESParams kp = new cESParams();

				sql = "select count(1) from ES_RepCase where RtId = ? and state = 1 and OpenId=?";
				DBHelper.SetCol(ref kp, "RtId", rtId, ESDataTypes.eString);
				DBHelper.SetCol(ref kp, "OpenId", st.loginInfo.openId, ESDataTypes.eString);

				IESRecordset rs = null;

				try
				{
					// The count query always returns one row, so field 0 holds the count even when
					// nothing matches.
					rs = m_oDba.ExecQuery(sql, kp);
					return rs.get_fieldsInt(0) > 0;
				}
				catch (Exception ex)
				{
					SetErr("Error in cRepCaseRepo.ExistsRcByOpenId: " + ex.Message, CESEnum_ErrType.Customed);
					return false;
				}
				finally
				{
					//因T4模板不支持using
					if (rs != null)
					{
						rs.Close();
						rs = null;
					}
				}
			}
			catch (Exception ex)
			{
				SetErr(ex);
				return false;
			}
		}

		internal bool ClearWf(string rtId)
		{
			try
			{
				string sql = "";
				cESParams kp = new cESParams();

				// Blanks WiId on every case of type rtId with one SQL update. Returns false when
				// ExecSql reports failure or an exception is raised, and the exception case is
				// recorded through SetErr.
				sql = @"update ES_RepCase set wiId = '' where RtId = ?";
				DBHelper.SetCol(ref kp, "RtId", rtId, ESDataTypes.eString);

				if (!dba.ExecSql(ref sql, kp))
				{
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				SetErr(ex);
				return false;
			}
		}
		#endregion
	}
}
