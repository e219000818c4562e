/*
 * Keeps two kinds of links: record-to-document rows in ES_DMDOC_RC, held in the main table, and
 * document-to-document rows in the ES_DMDOC_LINK sub table. Every public method on cRelaMgr works
 * on the same shared table objects. Each resets them, sets filters from its arguments and then
 * deletes, inserts or updates inside a transaction: BeginTrans, the work, then CommitTrans. The
 * add methods delete the pairs they are about to insert, so calling one twice with the same ids
 * leaves one row per pair. Removing record links first goes through a permission check.
 * GetRcForDoc returns cRepCase items collected in cRepCases.
 */
using System;
using System.Linq;
using CLDBCommon;
namespace ES
{
	/// <summary>
	/// cRelaMgr 管理单证与档案的关系。
	/// RC_ID	单证ID
	/// DOC_ID	档案ID，当CAXFORM=1时DOCID同时为CAX表单ID
	/// CAXFORM	档案ID
	/// Revision	档案版本号，0表示历史表单
	/// </summary>
	public class cRelaMgr : BOSet 
	{
		protected override void Init_()
		{
			// Reads go through the view ES_v_DMDOC_RC. GetRcForDoc asks for rc_Id, rtId, rtName,
			// rcDesc and fillDate by name, and these match fields registered below.
			SetMainTable("ES_DMDOC_RC", "ES_v_DMDOC_RC", "", "" , "", "");

			// RC_ID and DOC_ID are the two fields passed true in this position. They are also the
			// pair used in every main-table filter and in the Add2DB field list.
			AddFldInMain("RC_ID", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
			AddFldInMain("DOC_ID", ESDataTypes.Int32,	GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
			AddFldInMain("CAXFORM", ESDataTypes.Int32,	GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
			AddFldInMain("REVISION", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
			AddFldInMain("RT_ID", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",20 ,false);
			AddFldInMain("DOC_NAME", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("FILENAME_USER", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("CAXDOCTYPE", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("REVISION", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("STATE", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("CHECKOUT_BY_ID", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("OPERATE_TIME", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("RcDesc", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("FillDate", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, true);
			AddFldInMain("PATH_NAME",ESDataTypes.Text,"","",0, false, CESEnum_SysId.none,true);
			AddFldInMain("RtId",ESDataTypes.Text,"","",0, false, CESEnum_SysId.none, true);
			AddFldInMain("RtName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
			// The One2Many sub table holds document-to-document links. AddDocForDoc,
			// DeleteDocForDoc, _SetDepond and DeleteDocRela all use it.
			AddSubTable("ES_DMDOC_LINK", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
			AddFldInSub("ES_DMDOC_LINK", "DOC_ID", ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "",true);
			AddFldInSub("ES_DMDOC_LINK", "LINKTO_DOC_ID", ESDataTypes.Int32, "", "", 0, true, CESEnum_SysId.none, false, "",true);
			AddFldInSub("ES_DMDOC_LINK", "DEPENDON", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		}


		public cRelaMgr()
		{
			// Init_ runs here so that MainTable and SubTable are defined before any method uses
			// them.
			Init_();
		}

		public cRepCases GetRcForDoc(int docId, string rtId = "")
		{
			// The set is shared between calls, so this reset keeps values and filters from an
			// earlier call from narrowing this query.
			ClearValuesAndFilter();

			MainTable.SetFilter("DOC_ID", docId);

			// A null or empty rtId adds no template filter, so relations for every template of the
			// document come back.
			if(string.IsNullOrEmpty(rtId) == false)
			{
				MainTable.SetFilter("rtId", rtId);
			}

			if(MainTable.GetList(false, "rc_Id,rtId,rtName,rcDesc,fillDate") == false)
			{
				SetErr(MainTable.ErrInfo);
				// A failed load gives null with the error stored. A load that finds no rows gives
				// an empty cRepCases instead.
				return null;
			}

			var items = new cRepCases();
			cRepCase item = null;

			for(int i = 0; i<MainTable.RecordNum; i++)
			{
				item = new cRepCase();
				item.ExistsInDB =true;
				item.Id = MainTable.GetFldValue<string>("rc_Id", i);
				// Id_0 starts equal to Id, matching the state that cRepCase.AfterSave_ leaves
				// after a save.
				item.Id_0 = item.Id;
				item.RtId = MainTable.GetFldValue<string>("rtId", i);
				item.RtName = MainTable.GetFldValue<string>("rtName", i);
				item.Desc = MainTable.GetFldValue<string>("rcDesc", i);
				item.FillDate = MainTable.GetFldValue<DateTime>("fillDate", i);
				items.Add(item);
			}

			return items;
		}

		/// <summary>
		/// Replaces the links between one document and a comma list of record ids. For example,
		/// docId 7 with rcIds "A,B" deletes rows (7,A) and (7,B), then writes rows 0 and 1 as (7,A)
		/// and (7,B). A failing step throws through ThrowError and is caught, which rolls back and
		/// returns false. EndTrans runs in finally on every path.
		/// </summary>
		public bool AddRcForDoc(int docId, string rcIds)
		{
			bool bDealTrans = false;

			try{

				ClearValuesAndFilter();
				
				//先删除原有的关联，然后增加关联
				//因为是关联表保存，所以筛选只添加主表条件
				MainTable.SetFilter("DOC_ID", docId);
				MainTable.SetFilterIn("RC_ID", rcIds, false);
				// The transaction starts before Delete, so the delete and the insert commit or
				// roll back together.
				BeginTrans(ref bDealTrans);
				if(MainTable.Delete() == false)
				{
					ThrowError(MainTable.ErrInfo);
				}

				// When rcIds is empty, only the delete runs and the transaction is still
				// committed.
				if(string.IsNullOrEmpty(rcIds) == false){

					string[] rcIdItems = rcIds.Split(',');
					
					for(int i = 0; i<rcIdItems.Length; i++)
					{
						// The loop index is the row index, so each id becomes its own row.
						MainTable.SetFldValue("DOC_ID", docId, i);
						MainTable.SetFldValue("RC_ID", rcIdItems[i], i);
					}

					if(MainTable.Add2DB(-1, "DOC_ID,RC_ID", true) == false)					
					{
						ThrowError(MainTable.ErrInfo);
					}
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.AddRcForDoc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}


		private bool CheckRelCanDel(string rcIds, bool forDoc = false)
		{	
			//当没有管理权限的时候，已入册的无法被取消:
			//管理权限的定义是有添加删除相关记录和代码表的用户、档案管理员都有管理权限
			bool isAdmin = st.loginInfo.isAdmin;

			// Users who are not system admins can still count as admins if their stored user
			// record has IsDocAdmin set. That record is loaded through ESUserRepo on this
			// connection.
			if(isAdmin == false)
			{
				ESUserRepo repo = new ESUserRepo();
				repo.Connect(st);

				//加载包括扩展信息
				isAdmin = repo.GetOne(st.loginInfo.userId).IsDocAdmin;
			}
			
			string strSql = "";
			var param = new cESParams();
			// Each comma-separated id has its quotes doubled and is wrapped in single quotes. For
			// example, "A,B'1" becomes 'A','B''1', which goes into the IN list.
			string rcIdsIn = "'" + string.Join("','", rcIds.Split(',').Select(s => s.Replace("'", "''"))) + "'";
			if(isAdmin){

				//管理权限(单证管理员或者是系统管理员)，单证已入册且在编辑状态，不能被删除，已经签发也不能删除
				strSql = string.Format(@"select rep.rcDesc from ES_RepCase rep where rep.rcId in ({0}) and (rep.lockState=1 or rep.lockState=2)", rcIdsIn);
			}
			else{
				
				// Besides lockState 1 or 2, a non-admin is also blocked in three other cases. One
				// is having no ES_v_TmpAclUser row with RelaDoc=1 for the record's template.
				// Another is a template with RelDocSelfDel=1 on a record filled by someone else.
				// The last is a template with RelDocSelfDel=0 and RelDocAdminDel=1.
				strSql = string.Format(@"select rep.rcDesc from ES_RepCase rep where rcId in ({0}) and (rep.lockState=1 or rep.lockState=2
			            or not exists (select 1 from ES_v_TmpAclUser acl where acl.RelaDoc=1 and acl.UserId={1} and acl.RtId = rep.RtId) 
		                or exists (select 1 from ES_TmpProp prop where ((prop.RelDocSelfDel =1 and rep.fillUser<>{1}) or (prop.RelDocSelfDel=0 and prop.RelDocAdminDel=1)) and prop.RtId = rep.RtId))"
					 , rcIdsIn, st.loginInfo.userId);
			}
			
			var rs = m_oDba.ExecQuery(strSql, param);
			// The query lists blocking records, so no rows means every listed record may lose its
			// link.
			if(rs.eof)return true;
			else
			{
				var cantRelaRcDesc = new System.Collections.Generic.List<string>();
				while(!rs.eof)
				{
					cantRelaRcDesc.Add(rs.get_fieldsText("rcDesc"));
					rs.MoveNext();
				}
				// With forDoc set, the message names the descriptions of the blocking records.
				// Otherwise a generic message is used.
				if(forDoc)
				{
					SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R53178", "相关表单 @ 不能被取消"), string.Join(",", cantRelaRcDesc)));
				}
				else
				{
					SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R53179", "相关文档不能被取消")));
				}
				return false;
			}
		}

		/// <summary>
		/// 取消单证与文档的关系
		/// </summary>
		/// <param name="docId"></param>
		/// <param name="rcIds"></param>
		/// <returns></returns>
		public bool DeleteRcForDoc(int docId, string rcIds)
		{
			bool bDealTrans = false;

			try{

				// The check runs before BeginTrans. On refusal bDealTrans is still false, and that
				// is the value finally passes to EndTrans. The error text is the one set by the
				// check.
				if(!CheckRelCanDel(rcIds, true)){
					return false;
				}
				
				ClearValuesAndFilter();

				//因为是关联表保存，所以筛选只添加主表条件
				MainTable.SetFilter("DOC_ID", docId);
				// Only rows pairing this document with one of the listed records are deleted.
				// Other records linked to the document stay.
				MainTable.SetFilterIn("RC_ID", rcIds, false);

				BeginTrans(ref bDealTrans);

				if(MainTable.Delete() == false)
				{
					ThrowError(MainTable.ErrInfo);
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.DeleteRcForDoc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}

		/// <summary>
		/// 取消单证与档案的关系
		/// </summary>
		/// <param name="docIds"></param>
		/// <param name="rcId"></param>
		/// <returns></returns>
		public bool DeleteDocForRc(string rcId, string docIds)
		{
			bool bDealTrans = false;

			try{

				// Here rcId is a single record id, and forDoc is false, so a refusal gives the
				// generic message.
				if(!CheckRelCanDel(rcId)){
					return false;
				}

				ClearValuesAndFilter();

				//因为是关联表保存，所以筛选只添加主表条件
				MainTable.SetFilterIn("DOC_ID", docIds, false);
				MainTable.SetFilter("RC_ID", rcId);

				BeginTrans(ref bDealTrans);

				if(MainTable.Delete() == false)
				{
					ThrowError(MainTable.ErrInfo);
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.DeleteDocForRc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}

		/// <summary>
		/// Does what AddRcForDoc does with the roles swapped: one record, many documents. Each
		/// document id goes through int.Parse, so a non-numeric piece throws. The catch turns that
		/// into a rollback and false.
		/// </summary>
		public bool AddDocForRc(string rcId, string docIds)
		{
			bool bDealTrans = false;

			try{

				ClearValuesAndFilter();

				//先删除原有的关联，然后增加关联
				//因为是关联表保存，所以筛选只添加主表条件
				MainTable.SetFilterIn("DOC_ID", docIds, false);
				MainTable.SetFilter("RC_ID", rcId);

				BeginTrans(ref bDealTrans);

				if(MainTable.Delete() == false)
				{
					ThrowError(MainTable.ErrInfo);
				}

				if(string.IsNullOrEmpty(docIds) == false){

					string[] DocIdItems = docIds.Split(',');
					
					for(int i = 0; i<DocIdItems.Length; i++)
					{
						MainTable.SetFldValue("DOC_ID", int.Parse(DocIdItems[i]), i);
						MainTable.SetFldValue("RC_ID", rcId, i);
					}

					if(MainTable.Add2DB(-1, "DOC_ID,RC_ID", false) == false)					
					{
						ThrowError(MainTable.ErrInfo);
					}
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.AddDocForRc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}

		/// <summary>
		/// Writes links only in the docId-to-listed-document direction. For example, docId 5,
		/// docIds "8,9" and dependOn 0 first delete (5,8) and (5,9), then insert (5,8,0) and
		/// (5,9,0). DeleteDocForDoc, by contrast, removes both directions.
		/// </summary>
		public bool AddDocForDoc(int docId, string docIds, int dependOn = 0)
		{
			var tbLink = SubTable("ES_DMDOC_LINK");
			// Only the sub table is reset here, so main-table state from an earlier call stays as
			// it was.
			tbLink.ClearValuesAndFilter();

			bool bDealTrans = false;

			try{

				tbLink.SetFilter("DOC_ID", docId);
				
				tbLink.SetFilterIn("LINKTO_DOC_ID", docIds, false);
				BeginTrans(ref bDealTrans);
				if(tbLink.Delete() == false)
				{
					ThrowError(tbLink.ErrInfo);
				}

				if(string.IsNullOrEmpty(docIds) == false){

					string[] DocIdItems = docIds.Split(',');
					
					for(int i = 0; i<DocIdItems.Length; i++)
					{
						tbLink.SetFldValue("DOC_ID", docId, i);
						tbLink.SetFldValue("LINKTO_DOC_ID", int.Parse(DocIdItems[i]), i);
						tbLink.SetFldValue("DEPENDON", dependOn, i);//默认添加时独立
					}

					if(tbLink.Add2DB(-1, "", true) == false)					
					{
						ThrowError(tbLink.ErrInfo);
					}
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.AddDocForDoc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}

		/// <summary>
		/// 删除档案与档案之间的关系，档案与档案之间是双向对称关系，所以删除时需要进行双向删除
		/// </summary>
		/// <param name="docId"></param>
		/// <param name="docIds"></param>
		/// <returns></returns>
		public bool DeleteDocForDoc(int docId, string docIds)
		{
			var tbLink = SubTable("ES_DMDOC_LINK");
			// Only the values are cleared here. The filters are cleared before each delete,
			// because the two deletes filter on swapped columns.
			tbLink.ClearValues();

			bool bDealTrans = false;

			try{

				// Both directions are deleted in one transaction, so a failure in the second
				// delete also undoes the first.
				BeginTrans(ref bDealTrans);

				//从左侧删除文档、文档间相关
				tbLink.ClearFilter();
				tbLink.SetFilter("DOC_ID", docId);
				tbLink.SetFilterIn("LINKTO_DOC_ID", docIds, false);

				if(tbLink.Delete() == false)
				{
					ThrowError(tbLink.ErrInfo);
				}

				//从右侧删除，删除对称的关系
				tbLink.ClearFilter();
				// For docId 5 and docIds "8", the first delete removes (5,8) and this one removes
				// (8,5).
				tbLink.SetFilter("LINKTO_DOC_ID", docId);
				tbLink.SetFilterIn("DOC_ID", docIds, false);

				if(tbLink.Delete() == false)
				{
					ThrowError(tbLink.ErrInfo);
				}

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.DeleteDocForDoc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}

		/// <summary>
		///  设置依附关系
		/// </summary>
		/// <param name="docId"></param>
		/// <param name="docIds"></param>
		/// <returns></returns>
		public bool setDependedForDoc(int docId, string docIds)
		{
			// A DEPENDON of 1 marks the link as a dependency. AddDocForDoc writes 0 unless the
			// caller asks otherwise.
			return _SetDepond(docId, docIds, 1);
		}

		/// <summary>
		///  删除依附关系
		/// </summary>
		/// <param name="docId"></param>
		/// <param name="docIds"></param>
		/// <returns></returns>
		public bool DeleteDependedForDoc(int docId, string docIds)
		{
			return _SetDepond(docId, docIds, 0);
		}


		/// <summary>
		/// Changes DEPENDON on existing link rows through Update2DB and inserts nothing. A pair
		/// that has no row is not created. A null linkDocIds throws in Split, and "" makes
		/// int.Parse throw. Both are caught and return false.
		/// </summary>
		private bool _SetDepond(int docId, string linkDocIds, int dependOn)
		{
			var tbLink = SubTable("ES_DMDOC_LINK");
			tbLink.ClearValuesAndFilter();

			bool bDealTrans = false;

			try{

				BeginTrans(ref bDealTrans);

				//只设置docid到linkdocid的依赖，不设置反向关系。

				var arrLinkDoc = linkDocIds.Split(',');
				int iLinkDoc = 0;

				for(int i = 0; i<arrLinkDoc.Length; i++)
				{
					iLinkDoc = int.Parse(arrLinkDoc[i]);

					// The same id is passed as both value arguments of this SetFldValue overload,
					// for DOC_ID here and for LINKTO_DOC_ID on the next line.
					tbLink.SetFldValue("DOC_ID", docId, docId, i);
					tbLink.SetFldValue("LINKTO_DOC_ID", iLinkDoc, iLinkDoc, i);
					tbLink.SetFldValue("DEPENDON", dependOn, i);
				}

				if(tbLink.Update2DB() == false)
				{
					ThrowError(tbLink.ErrInfo);
				}
				

				return CommitTrans(ref bDealTrans);
			}
			catch(Exception e)
			{
				SetErr("Error in cRelaMgr.DeleteDocForDoc: " + e.Message);
				RollbackTrans(ref bDealTrans);
				return false;
			}
			finally{
				EndTrans(bDealTrans);
			}
		}


		/// <summary>
		/// 删除档案所关联的所有相关，包括与单证的关联、与档案的关联
		/// </summary>
		/// <param name="docId">档案ID</param>
		/// <returns></returns>
		public bool DeleteDocRela(int docId)
		{
			// Clears every link of one document in a single transaction, in three steps: its
			// record links, its outgoing document links, then its incoming document links. A
			// failing step rolls back, ends the transaction and returns false, so the later steps
			// never run.
			ClearValuesAndFilter();

			bool bDealTrans = false;

			// Unlike the other methods this one has no try/catch; a failed Delete rolls back
			// and returns false, otherwise the commit result is returned.
			BeginTrans(ref bDealTrans);

			//关联表是主表保存
			MainTable.SetFilter("DOC_ID", docId);
			if(MainTable.Delete() == false)
			{
				SetErr(MainTable.ErrInfo);
				RollbackTrans(ref bDealTrans);
				EndTrans(bDealTrans);
				return false;
			}

			ClearValuesAndFilter();

			//删除档案指向其他档案的关联
			var subTable = SubTable("ES_DMDOC_LINK");
			subTable.SetFilter("DOC_ID", docId);
			if(subTable.Delete() == false)
			{
				SetErr(subTable.ErrInfo);
				RollbackTrans(ref bDealTrans);
				EndTrans(bDealTrans);
				return false;
			}

			ClearValuesAndFilter();
			//删除其他档案指向档案的关联
			subTable.SetFilter("LINKTO_DOC_ID", docId);
			if(subTable.Delete() == false)
			{
				SetErr(subTable.ErrInfo);
				RollbackTrans(ref bDealTrans);
				EndTrans(bDealTrans);
				return false;
			}

			// EndTrans runs after the commit, and the commit result is what gets returned.
			bool ok = CommitTrans(ref bDealTrans);
			EndTrans(bDealTrans);

			return ok;
		}

	}

	public class cCasePrtLog : BOItem
	{		
		/// <summary>
		/// Marks the item as stored after a save, so the item counts as existing in the database
		/// from then on.
		/// </summary>
		internal override void AfterSave_()
		{
			ExistsInDB = true;
		}
		public string RcId = "";
		public int PrtId;
		public DateTime PrtTime;
		public int PrtUId;
		public int TId;
		public string Computer = "";
		public string Ip = "";
		public string WiId="";
		public string TName = "";
		public string UserName = "";
		public string Client = "";
	}

	public class cCasePrtLogs : BOList<cCasePrtLog>
	{
		public cCasePrtLogs()
		{
		}
	}

	/// <summary>
	/// Id_0 holds the Id as last loaded or saved. GetRcForDoc and AfterSave_ both set it equal to
	/// Id. The setters are internal, so only code in this assembly can change either value.
	/// </summary>
	public class cRepCase : BOItem
	{
		public string Id { get; internal set; }
		public string Id_0 { get; internal set; }
		internal override void AfterSave_()
		{
			ExistsInDB = true;
			Id_0 = Id;
		}
		public string RtId="";
		public string Desc="";
		public CESType_Operator Filler = new CESType_Operator();
		public CESType_Operator LstFiller = new CESType_Operator();
		public bool Opened;		
		public DateTime FillDate;
		public DateTime LstFillDate;
		public string OpenByName="";
		public string FillUser="";
		public string RtName = "";
		public string WiId="";
		public int State;
		public bool Locked;
		public bool LockedDelete;
		internal string OpenBySesId="";
		internal int OpenById;
		internal int OpenState;	
	}

	public class cRepCases : BOList<cRepCase>
	{
		public void Add(cRepCase item)
		{
			// Items are stored under their Id, so the collection is keyed by record id.
			this.Add(item.Id, item, 0);
		}
	}
}
