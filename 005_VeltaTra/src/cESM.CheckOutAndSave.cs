/*
 * Copies a saved form's table rows from the server database into a local store keyed by kk, checks
 * forms out to the current user and session, and saves a form inside a transaction.
 * _readData_getRs_ builds the server query. _readData2Local_t_1 loads single-row tables,
 * _readData2Local_t_n loads list tables and each part of a cross table, and _readData2Local_t_x
 * loads the three cross parts and rewrites the data part's row and column numbers. CheckOut goes
 * through _CheckOut to the template, plain-form or work-item checks. CaseSave opens the
 * transaction, runs _CaseSave, commits, then reloads auto-id tables into the local store. These
 * methods share m_oTabs, m_oDba, m_oDba2Local, m_oESPic and m_hURules.
 */
using System;
using CLDBCommon;



/***************************************************/
/****************    数据操作相关  ***************/
/***************************************************/
public partial class cESM :  BaseDBOperator
	{

		/// <summary>
		/// Replaces the local rows for kk with the stored record of a single-row table. When
		/// nothing is stored under a work item, the method calls itself once with rcId only. When
		/// nothing is stored at all, it writes a placeholder row, so the local table always ends up
		/// with at least one row for kk.
		/// </summary>
		private void _readData2Local_t_1(string kk, ESRtTable t, string rcId, string wiId="" , bool fromRcId = false)
        {

			BOTable tl = t.LocalTableDef_();
            // Joins the local connection's transaction, so the delete and the later Add2DB both
            // run on m_oDba2Local.
            tl.JoinTrans(this.m_oDba2Local);
            tl.SetFilter("kk", kk, "=");
			// Deletes the earlier rows for kk first, so reading the same form twice replaces its
			// rows instead of adding to them.
			if (!tl.Delete()) {
                ThrowError(tl.ErrInfo);
            }
			var rs = _readData_getRs_(t, rcId, wiId);
			if (rs.eof) {  // 找不到，退出，除非是子集，使用父集的
				if (!string.IsNullOrEmpty(wiId)) {
					// The retry passes no wiId and lets fromRcId fall back to false, so the
					// recursion goes at most one level deep.
					_readData2Local_t_1( kk, t, rcId);
				} else {
					// Placeholder row: only kk and rn=1 are set.
					tl.SetFldValue("kk", kk, 0);
					tl.SetFldValue("rn", 1);
					if (!tl.Add2DB(-1, "kk,rn", true)) {
						ThrowError(t.ErrInfo);
					}
				}
			} else {
                int nRowIndex = 0;
				bool hasLostField = false;

				object v = null;

				string fldName = "";

                while (!rs.eof) {

					tl.SetFldValue("kk", kk, nRowIndex);

					foreach (var field in t.Fields) {

						fldName = "F" + field.Id;

						// A field is marked lost when any of these holds: it is virtual; it is an
						// identity, auto-id or system-variable field copied from another rcId; its
						// column is null; or it is a date equal to default(DateTime), 0001-01-01
						// 00:00.
						if (field.IsVirtual) {
							hasLostField = true;
						} else {
							if (fromRcId && (field.IsIdentity  || field.StdType == CESEnum_StdType.stdAutoId || field.StdType == CESEnum_StdType.stdSysvar )) {
								hasLostField = true;
							} else {
								hasLostField = rs.get_fields(fldName) == null;

								if (!hasLostField) {
									if (field.BaseType == CESEnum_BaseType.esBaseTypeDate) {
										if (rs.get_fieldsDate(fldName) == new System.DateTime()) {
											hasLostField = true;
										}
									}
								}
							}

						}

						// Lost fields are written as null with state notUsed, so the local row
						// records that the field carries no stored value.
						v = hasLostField ? null : rs.get_fields(fldName);

						// Only non-empty string values of encrypted fields go through SM4
						// decryption. Other types are copied as stored.
						if (field.DataEncrypt) {
							if (field.BaseType == CESEnum_BaseType.esBaseTypeString || field.BaseType == CESEnum_BaseType.esBaseTypeString) {
								if (v != null && v.ToString() != "") {
									v = DBHelper.DataDecryptSM4(v);
								}
							}
						}

						tl.SetFldValue(fldName, v, nRowIndex, false, null, (hasLostField ? Enum_FldValueState.notUsed : Enum_FldValueState.normal), true);

					}

					tl.SetFldValue("rn", null, 0, false, null, Enum_FldValueState.normal, true);
					tl.SetFldValue("cn", null, 0, false, null, Enum_FldValueState.normal, true);
					tl.SetFldValue("mark", null, 0, false, null, Enum_FldValueState.normal, true);

					rs.MoveNext();
					nRowIndex = nRowIndex + 1;

				}
				// All rows are buffered in tl first. The recordset is released before the single
				// Add2DB call writes them.
				rs.Dispose();

				if (!tl.Add2DB(-1, "", true)) {
					ThrowError(tl.ErrInfo);
				}
			}
		}

		/// <summary>
		/// Loads a list table, or one part of a cross table chosen by headMark: 0 for the data
		/// cells, 1 for the row heads, 2 for the column heads. Rows get consecutive local numbers
		/// starting at 1. For a head part, rnChanged is set when any local number differs from the
		/// stored one.
		/// </summary>
		private void _readData2Local_t_n(string kk, ESRtTable t, ref bool rnChanged, string rcId, string wiId="", bool fromRcId = false, int headMark = 0, bool useDbRn=false)
        {

            bool isCross = t.Style == CESEnum_TabStyle.cross;

            BOTable tl = t.LocalTableDef_(headMark);
            tl.JoinTrans(this.m_oDba2Local);
            tl.SetFilter("kk", kk, "=");
			if (!tl.Delete()) {
                ThrowError(tl.ErrInfo);
            }
            
            // Non-cross tables pass -1, so every non-virtual field is selected and no head filter
            // applies.
            var rs = _readData_getRs_(t, rcId, wiId , isCross? headMark: -1);
			
			int rowIndex = 0;

            bool hasLostField = false;

            object v = null;

            string fldName = "";
            int rn;
            int cn = 0;

            int rnShow = 1;

            int rnLast = 0;
			while (!rs.eof) {
                rn = rs.get_fieldsInt("rn",0);

                // Head queries are distinct and ordered by rn, so a repeated rn right after the
                // previous record is a duplicate head and is skipped. It is skipped before rnShow
                // grows, which keeps the numbering without gaps.
                if (isCross && (headMark > 0 && rn == rnLast)) {
                    rs.MoveNext();
                    continue;
                }

                rnLast = rn;
                                    
                if (isCross && headMark == 0) {
                    cn = rs.get_fieldsInt("cn",0);
                }

                tl.SetFldValue("kk", kk, rowIndex);
                
                // rnShow renumbers from 1. With useDbRn the stored rn overrides it, which keeps
                // fixed rows at their original positions.
                tl.SetFldValue("rn", rnShow, rowIndex);
                if(useDbRn){
                    // 固定行：
                    tl.SetFldValue("rn", rnLast, rowIndex);
                }

				// The data part keeps the stored rn and cn, which _readData2Local_t_x remaps
				// later. A head part keeps its stored number in rn0. Example: stored head rows 3
				// and 5 become rn 1 and 2 with rn0 3 and 5, and rnChanged becomes true.
				if (isCross ) {
					if (headMark == 0) {
						tl.SetFldValue("rn", rn, rowIndex);
						tl.SetFldValue("cn", cn, rowIndex);
					} else {
						tl.SetFldValue("rn0", rn , rowIndex);

						if (rn != rnShow) {
							rnChanged = true;
						}
					}

				}

				foreach (var field in t.Fields) {

					// In a cross table, only fields whose HeadMark matches the part being loaded
					// are copied.
					if ((!isCross) || (field.HeadMark == headMark)) {

						fldName = "F" + field.Id;

						if (field.IsVirtual || (fromRcId && (field.IsIdentity || field.StdType == CESEnum_StdType.stdAutoId || field.StdType == CESEnum_StdType.stdSysvar ) )) {
							hasLostField = true;
						} else {
							hasLostField = rs.get_fields(fldName) == null;

							if (!hasLostField) {
								if (field.BaseType == CESEnum_BaseType.esBaseTypeDate) {
									// The date check compares both values as text formatted by the
									// current culture. A stored default DateTime therefore counts
									// as missing, as it does in _readData2Local_t_1.
									if (rs.get_fields(fldName).ToString() == new System.DateTime().ToString()) {
										hasLostField = true;
									}
								}
							}
						}

						v = hasLostField ? null : rs.get_fields(fldName);

						if (field.DataEncrypt) {
							if (field.BaseType == CESEnum_BaseType.esBaseTypeString || field.BaseType == CESEnum_BaseType.esBaseTypeString) {
								if (v != null && v.ToString() != "") {
									v = DBHelper.DataDecryptSM4(v);
								}
							}
						}

						tl.SetFldValue(fldName, v, rowIndex, false, null, (hasLostField ? Enum_FldValueState.notUsed : Enum_FldValueState.normal), true);
					}
				}

				rs.MoveNext();
				rowIndex++;

				rnShow++;
			}
			rs.Dispose();

			if (!tl.Add2DB( -1, "", true)) {
				ThrowError(tl.ErrInfo);
			}

		}

		/// <summary>
		/// Loads row heads (part 1) and column heads (part 2) first, so their renumber flags are
		/// known. Then it loads the data cells (part 0). After that, T{id}_0.rn and cn are
		/// rewritten to the heads' new numbers, matched through rn0. Example: a head with rn0=3 and
		/// rn=1 turns every data cell with rn 3 into rn 1.
		/// </summary>
		private void _readData2Local_t_x(string kk, ESRtTable t, string rcId, string wiId, bool fromRcId = false) {
            bool rnChanged = false;
			_readData2Local_t_n(kk, t, ref rnChanged, rcId, wiId, fromRcId, 1, false);
            bool cnChanged = false;
            _readData2Local_t_n(kk, t, ref cnChanged , rcId, wiId, fromRcId, 2, false);
			
					
            bool ignore  = false;
			_readData2Local_t_n(kk, t, ref ignore , rcId, wiId, fromRcId, 0, false);

			var sql = "";
            cESParams pPar = new cESParams();
            if (rnChanged)
			{
				// Only cells whose row head exists are updated. Without the exists clause,
				// unmatched cells would get a null rn from the subquery.
				sql = "update T{0}_0 set rn=(select rn from T{0}_1 a where kk='{1}' and a.rn0=T{0}_0.rn limit 1) where kk='{1}' and exists(select * from T{0}_1 a where kk='{1}' and a.rn0=T{0}_0.rn)";
				// kk is placed inside quotes in the SQL, so each single quote in it is doubled.
				sql = string.Format(sql, t.Id, (kk ?? "").Replace("'", "''"));
                m_oDba2Local.ExecSql(ref sql , pPar);
            }
            if (cnChanged)
			{
				sql = "update T{0}_0 set cn=(select rn from T{0}_2 a where kk='{1}' and a.rn0=T{0}_0.cn limit 1) where kk='{1}' and exists(select * from T{0}_2 a where kk='{1}' and a.rn0=T{0}_0.cn)";
                sql = string.Format(sql, t.Id, (kk ?? "").Replace("'", "''"));
                m_oDba2Local.ExecSql(ref sql , pPar);
            }			
		}


		/// <summary>
		/// Builds and runs the server query that selects one form's rows. Each non-virtual field's
		/// real column name is bracketed for the DBMS and aliased F{Id}. For a cross table with
		/// headMark of 0 or more, only fields of that head part are selected.
		/// </summary>
		private CLDBCommon.IESRecordset _readData_getRs_(ESRtTable t, string rcId, string wiId = "", int headMark = -1)
        {
			string sql = "";
			
			string selFlds = "";

			string joinWhere = "";
			string normalCol;

			string fieldOrder = "rn";

			foreach( var field in t.Fields){
				if (field.IsVirtual) {
					continue;
				} else {
					if (t.Style == CESEnum_TabStyle.cross ) {
						if (headMark >= 0) {
							if (field.HeadMark != headMark) {
								continue;
							}
						}
				 
						{
							normalCol = SqlHelper.AddSquareBrackets(field.RealName, m_oDba.DBMSType);

							Pubfunc.f_appItemToList(("dt." + normalCol + " as F" + field.Id), ref selFlds, ",", false);
						}
					} else {

                        string fld;
						{
                            fld = "" + field.Id;

                            normalCol = SqlHelper.AddSquareBrackets(field.RealName, m_oDba.DBMSType);

							Pubfunc.f_appItemToList(("dt." + normalCol + " as F" + fld), ref selFlds, ",", false);
						}
					 
					}
				 
				}
			}

			if (selFlds == "") {
				// A table with no selectable fields raises error 53169 instead of running an empty
				// select.
				ThrowError(53169);
			}

			// Many data records share the same head values, so head parts are selected distinct.
			if (headMark >0 && t.Style == CESEnum_TabStyle.cross) {
                selFlds = "distinct " + selFlds;
            }

            // The column-head part (cross, headMark 2) returns ExcelServerCN under the alias rn,
            // so _readData2Local_t_n handles column heads the same way as row heads. Every other
            // case returns ExcelServerRN as rn.
            if (t.Style != CESEnum_TabStyle.cross || headMark !=2)
			{
				Pubfunc.f_appItemToList("dt.ExcelServerRN as rn",  ref selFlds, ",", false);
			}
			if (t.Style == CESEnum_TabStyle.cross && headMark == 2) {
				Pubfunc.f_appItemToList("dt.ExcelServerCN as rn",  ref selFlds, ",", false);
            }
            
            // Only the data part of a cross table needs both coordinates. It also orders by rn,
            // then cn.
            if(t.Style == CESEnum_TabStyle.cross && headMark == 0)
			{
				Pubfunc.f_appItemToList("dt.ExcelServerCN as cn",  ref selFlds, ",", false);
				fieldOrder = fieldOrder + ",cn";
			}

			cESParams pPar = new cESParams();

			// Without a work item the form's own table is filtered by rcId. With one, the
			// {Name}_wi table is filtered by wiId. Both filters are passed as ? parameters.
			if(string.IsNullOrEmpty(wiId) ){
				sql = "select {0} from {1} dt {2} where dt.ExcelServerRcId=?";
				sql = string.Format(sql, selFlds, t.RefName, joinWhere);
				DBHelper.SetCol(ref pPar, "ExcelServerRcId", rcId, ESDataTypes.esText);
			}else{
				sql = "select {0} from {1} dt {2} where dt.ExcelServerWiId=?";
				sql = string.Format(sql, selFlds, SqlHelper.AddSquareBrackets(t.Name + "_wi" , m_oDba.DBMSType), joinWhere);
				DBHelper.SetCol(ref pPar, "ExcelServerWiId", wiId, ESDataTypes.esText);
			}

            if (t.Style == CESEnum_TabStyle.cross )
			{
                // Cross-table records without a column number are left out.
                sql += " and not dt.ExcelServerCN is null";
            }

            sql += " order by " + fieldOrder;              

			var rs2 = m_oDba.ExecQuery(sql,pPar);

			return rs2;

		}
        /// <summary>
        /// 表单出库(缓存工作组节点)
        /// </summary>
        /// <param name="openTime"></param>
        /// <param name="enableShareDoc"></param>
        /// <param name="rcIds"></param>
        /// <param name="wiIds"></param>
        /// <returns></returns>
        public bool CheckOut(ref DateTime openTime, bool enableShareDoc, ref string rcIds, ref string wiIds, bool ignoreOpenState=false)
        {
            try {
				ClearErr();
				var result = true;
				// hasWi is taken before wiIds is normalised. When it is set, the items of wiIds
				// are paired with rcIds by position, so wiIds needs at least as many items as
				// rcIds.
				var hasWi = !string.IsNullOrEmpty(wiIds);
				wiIds = wiIds == null ? "" : wiIds;
				string[] rcIdList = rcIds.Split(',');
				string[] wiIdList = wiIds.Split(',');
				string newRcIds = "";
				string newWiIds = "";
				 
				 
				// Each form is checked out on its own. A failure does not stop the loop. Example:
				// with rcIds "a,b" and b failing, rcIds comes back as "a" and the method returns
				// false.
				for(int i =0; i< rcIdList.Length;i++)
				{
                    if (this._CheckOut(ref openTime, rcIdList[i], enableShareDoc , hasWi? wiIdList[i]:"",  "" , ignoreOpenState))
					{
						Pubfunc.f_appItemToList(rcIdList[i], ref newRcIds, ",", false);
						if (hasWi) {
							Pubfunc.f_appItemToList(wiIdList[i], ref newWiIds, ",", false);
						}
					} else {
						result = false;
					}
					
				}
				rcIds = newRcIds;
				wiIds = newWiIds;
				return result;
			} catch (Exception oErr) {
                SetErr("Error in cESM.CheckOut: " + oErr.Message, CESEnum_ErrType.Customed);
                return false;
			}
		}
			
        /**
         * 表单出库
         */
        private bool _CheckOut(ref DateTime openTime, string rcId, bool enableShareDoc, string wiId = "", string rtId = "",  bool ignoreOpenState=false)
        {
			// A non-empty rtId first requires that the template itself is not checked out.
			if(!string.IsNullOrEmpty(rtId) && !this._CheckOut_tmp(rtId)){
				return false;
			}
			
			// A work item id selects the workflow checkout. Otherwise the form record itself is
			// opened.
			if (string.IsNullOrEmpty(wiId)) {
                return this._CheckOut_rc(ref openTime, rcId, m_oOpUser.UserId, m_oOpUser.UserName , enableShareDoc, ignoreOpenState);
			} else {
                return this._CheckOut_wi(rcId, wiId, m_oOpUser.UserId, m_oOpUser.UserName, enableShareDoc);
			}
        }

        /// <summary>
        /// 表单出库
        /// </summary>
        /// <param name="openTime"></param>
        /// <param name="rcId"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="enableShareDoc"></param>
        /// <returns></returns>
        private bool _CheckOut_rc(ref DateTime openTime, string rcId, int userId, string userName, bool enableShareDoc, bool ignoreOpenState)
        {            
            string sql = "";
			// Sets OpenState to 2 for a shared open and to 1 for an exclusive one. SQL Server
			// takes the alias-based update ... from form, while other DBMSs name the table after
			// update.
			sql = "update a set OpenState="+ (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_RepCase a,ES_Tmp rt where a.RcId=?";

			if (DBMSType2 != DBMSTypes.esdbmsSqlSvr) {
				sql = "update ES_RepCase a set OpenState="+ (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_Tmp rt where a.RcId=?";
			}

			// Online 不判断：
			if (!ignoreOpenState) {
				// Unless ignoreOpenState is set, the record must be closed (0), or shared (2) when
				// opening shared, or exclusively open (1) by a session that no longer appears in
				// ES_SesLog.
				sql += " and (a.openState = 0 or ";

	            // 当文档是以共享文档方式打开的时候，也要能改
				sql += ( enableShareDoc ?" a.openState = 2 or " : "") + "           (a.openState = 1            and not exists (select 1 from ESSystem..ES_SesLog ses where ses.sesId = a.openBySesId)))";

				if (m_oDba.DBMSType != DBMSTypes.esdbmsSqlSvr) {
					// Outside SQL Server, the cross-database reference uses a single dot instead
					// of "..".
					sql = sql.Replace("ESSystem..", "ESSystem.");
				}

			}

			// The template must not be checked out (IfCheckout=0), and the form must not have
			// LockState 1 or 2.
			sql += " and a.RtId=rt.RtId and rt.IfCheckout=0 and a.LockState<>1 and a.LockState<>2";
			              
                                                   
            cESParams pPar = new cESParams();
            DBHelper.SetCol(ref pPar, "OpenBy", userId, ESDataTypes.esNumber);
            DBHelper.SetCol(ref pPar, "OpenByName", userName, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "OpenBySesId", this.m_oConnState.loginInfo.sesId, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "RcId", rcId, ESDataTypes.esText);
            // The update may match no row. Success is decided by reading the record back, not by a
            // row count.
            m_oDba.ExecSql(ref sql, pPar);


			// The open time is read from the database server's clock: GetDate() on most DBMSs,
			// now() on MySQL and PostgreSQL.
			sql = "select GetDate() as OpenTime, OpenState,OpenBy,OpenByName,LockState from ES_RepCase where RcId=?";
			if (m_oDba.DBMSType == DBMSTypes.esdbmsMySQL || m_oDba.DBMSType == DBMSTypes.esdbmsPostgreSQL) 
			{
				sql = sql.Replace("GetDate()", "now()");
			}
            pPar.Clear();
            DBHelper.SetCol(ref pPar, "RcId", rcId, ESDataTypes.esText);
            using (var rs = m_oDba.CommitQuery(sql, pPar, "")) {
			if (!rs.eof) {
                openTime = rs.get_fieldsDate("OpenTime");
				// Success means the record now shows this user as its opener in the requested
				// mode. A record this user already held also passes. Only the user id is compared,
				// not the session.
				if (!enableShareDoc && rs.get_fieldsInt("OpenState") == 1 && rs.get_fieldsInt("OpenBy") == userId) {
                    return true;
				} 
				// A shared open is also registered with ESShareDocRepo, using the server open
				// time.
				if (enableShareDoc && rs.get_fieldsInt("OpenState") == 2 && rs.get_fieldsInt("OpenBy") == userId) {
                    ESShareDocRepo shareDocRepo = new ESShareDocRepo();
                    shareDocRepo.Connect(st);
                    shareDocRepo.CheckOut(rcId , userId , userName , openTime);
                    return true;
				}
				
				var lockState = rs.get_fieldsInt("LockState");

				// A locked form reports 53148. Any other refusal reports 53108 with the name of
				// the user holding it. A missing record returns false without an error.
				if (lockState == 1 || lockState == 2){
					this.SetErr(53148);
					return false;
				}
				

				this.SetErr(53108, rs.get_fieldsText("OpenByName"));
                return false;
            } else {
                return false;
            }

			}
        }

        /// <summary>
        /// 表单出库(工作组转)
        /// </summary>
        /// <param name="rcId"></param>
        /// <param name="wiId"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="enableShareDoc"></param>
        /// <returns></returns>
        private bool _CheckOut_wi(string rcId, string wiId, int userId, string userName, bool enableShareDoc)
        {
            string sql = "";

				if (m_oDba.DBMSType != DBMSTypes.esdbmsSqlSvr) {
					 // Work item State is set to 1 for an exclusive checkout and stays 0 for a
					 // shared one. Either way CheckoutBy records the user.
					 sql = "update ES_WorkItem a set State="+ (!enableShareDoc? 1 : 0) +", CheckoutBy=?, CheckoutByName=?, CheckoutBySesId=? from ES_WfTask t, ES_Tmp rt";
				} else {
				  sql = "update a set State="+ (!enableShareDoc? 1 : 0) +", CheckoutBy=?, CheckoutByName=?, CheckoutBySesId=? from ES_WorkItem a, ES_WfTask t, ES_Tmp rt";
				}

			// The work item must be free (0), or held (1) by a session missing from ES_SesLog. Its
			// task's template must not be checked out.
			sql += " where a.WiId=? and (a.State=0 or       (a.State=1 and not exists (select 1 from ESSystem..ES_SesLog ses where ses.sesId = a.CheckoutBySesId))) and a.TId=t.TId and t.RtId=rt.RtId and rt.IfCheckout=0";

			if (m_oDba.DBMSType != DBMSTypes.esdbmsSqlSvr) {
					sql = sql.Replace("ESSystem..", "ESSystem.");
				}

            cESParams pPar = new cESParams();
            DBHelper.SetCol(ref pPar, "CheckoutBy", userId, ESDataTypes.esNumber);
            DBHelper.SetCol(ref pPar, "CheckoutByName", userName, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "CheckoutBySesId", this.m_oConnState.loginInfo.sesId, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "WiId", wiId, ESDataTypes.esText);
            m_oDba.ExecSql(ref sql, pPar);

			if (m_oDba.DBMSType != DBMSTypes.esdbmsSqlSvr) {
				sql = "update ES_RepCase a set OpenState=" + (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_WorkItem wi, ES_Tmp rt";
			} else {
				sql = "update a set OpenState=" + (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_RepCase a,ES_WorkItem wi, ES_Tmp rt";
			}


			// The form is opened only when the first update left the work item in the target state
			// with this user as CheckoutBy. This ties the form's open state to a successful
			// work-item checkout.
			sql += " where wi.WiId=? and wi.State=" + (!enableShareDoc ? 1 : 0) + " and wi.CheckoutBy=? and a.RcId=wi.RcId and a.RtId=rt.RtId and rt.IfCheckout=0";
                     
                      
            pPar.Clear();
            DBHelper.SetCol(ref pPar, "OpenBy", userId, ESDataTypes.esNumber);
            DBHelper.SetCol(ref pPar, "OpenByName", userName, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "OpenBySesId", this.m_oConnState.loginInfo.sesId, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "WiId", wiId, ESDataTypes.esText);
            DBHelper.SetCol(ref pPar, "CheckoutBy", userId, ESDataTypes.esNumber);
            m_oDba.ExecSql(ref sql, pPar);

            sql = "select GetDate() as OpenTime, State,CheckoutBy,CheckoutByName from ES_WorkItem where WiId=?";
			if (m_oDba.DBMSType == DBMSTypes.esdbmsMySQL || m_oDba.DBMSType == DBMSTypes.esdbmsPostgreSQL) 
			{
				sql = sql.Replace("GetDate()", "now()");
			}
			pPar.Clear();
            DBHelper.SetCol(ref pPar, "WiId", wiId, ESDataTypes.esText);
            var rs = m_oDba.CommitQuery(sql, pPar, "");
			if (rs.eof) {
                return false;
			} 
			// The outcome is judged from the re-read work item, as in _CheckOut_rc. A missing work
			// item returns false without an error.
			if (!enableShareDoc && rs.get_fieldsInt("State") == 1 && rs.get_fieldsInt("CheckoutBy") == userId) {
                return true;
			} 
			if (enableShareDoc && rs.get_fieldsInt("State") == 0 && rs.get_fieldsInt("CheckoutBy") == userId) {
                ESShareDocRepo shareDocRepo = new ESShareDocRepo();
                shareDocRepo.Connect(st);
                shareDocRepo.CheckOut(rcId ,userId , userName , rs.get_fieldsDate("OpenTime"));
                return true;
			} 
			
			this.SetErr(53108, rs.get_fieldsText("CheckoutByName"));
            return false;
        }

        /// <summary>
        /// 检查模板是否允许出库
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        private bool _CheckOut_tmp(string rtId)
        {
			// An empty rtId passes without a query.
			if(string.IsNullOrEmpty(rtId))
			{
				return true;
			}

			var sql = "select RtName,IfCheckOut,CheckoutBy,CheckOutByName from ES_Tmp where RtId = ? ";
            cESParams pPar = new cESParams();
            DBHelper.SetCol(ref pPar, "RtId", rtId, ESDataTypes.esText);
            var rs = this.m_oDba.CommitQuery(sql, pPar, "");
			// A template id that is not found returns false without setting an error.
			if (rs.eof) {
                return false;
			} 
			
			// A checked-out template reports 52808 with the template name and the user holding it.
			if (rs.get_fieldsInt("IfCheckOut") == 1) {
                this.SetErr(52808, rs.get_fieldsText("RtName"), rs.get_fieldsText("CheckOutByName"));
                return false;
            } 
            
            return true;
            
        }

        public bool CaseSave(string kk, string rtId, string rcId, 
            ref string fldsHasAutoId, ref string prompt, ref string openIds, ref string wiIds, ref string reSaveRcIds,
            bool isNewCase = false, string wiId = "", int wftId = 0, string wftName = "", bool temporary = false, int userId=0, string nextWfts = "",
            bool wiReadOnly=false,
            string formFile = "", string location = "", bool isCaxForm = false, DBAgent dbAgent =null)
        {
			string openWordFiles = "";
			// Overload without openWordFiles. It passes a local string that is discarded after the
			// call.
			return CaseSave(kk, rtId, rcId, ref fldsHasAutoId, ref prompt, ref openIds, ref wiIds, ref openWordFiles,
				ref reSaveRcIds , isNewCase, wiId ,  wftId ,  wftName ,
				 temporary , userId ,  nextWfts ,  wiReadOnly,  formFile,  location, isCaxForm, dbAgent ) ;

		}
		public bool CaseSave(string kk, string rtId, string rcId,
			ref string fldsHasAutoId, ref string prompt, ref string openIds, ref string wiIds, ref string openWordFiles, ref string reSaveRcIds,
			bool isNewCase = false, string wiId = "", int wftId = 0, string wftName = "", bool temporary = false, int userId = 0, string nextWfts = "",
			bool wiReadOnly = false,
			string formFile = "", string location = "", bool isCaxForm = false, DBAgent dbAgent = null, ESShareDocUpdStack updStack = null)
		{
			// Records kk for the duration of the save. The finally block clears it only when a
			// cSaveResult was created.
			this.m_sOriginKK = kk;

			var isTrans2 = false;

			var transOfDel = false;

			cSaveResult rst = null;

			try {
                                
                DeleteWordFileDir(); // 表单打开前会删除，打开后不用保存

				ClearErr();

				// The id returned here is released by modFile.qa_tamp after a successful save.
				int userLockId = modFile.qa_rdc(ref m_oConnState, m_oConnState.db, rtId, (userId == 0) ? m_oOpUser.UserId : userId);

				bool hasWi = !string.IsNullOrEmpty(wiId);

				this._InitVariables();

				this._InitAboutRuleNewCase();

				// Starts a separate transaction for picture deletions. transOfDel decides whether
				// it is later committed or rolled back.
				transOfDel = m_oESPic.BeginTransOfDel();

				// Tables must be loaded before the property fill and the picture scan below, since
				// both read m_oTabs.
				this.m_oTabs = this._Case_GetTabs_(rtId);

				this.case_FillPropFromLocal_(rtId, wftId);

				var hasPicFld = false;
				var hasLinkFld = false;
				var hasSepcialFld = false;

				this._PrepareForSavePic(ref hasPicFld, ref hasLinkFld, ref hasSepcialFld);

				this.BeginTrans(ref isTrans2);
                 
				// 新建表单或生成主 wi 时，这里不用处理
				if (!isNewCase && wftId == 0) {  // 修改时，先去除原有规则的执行结果
					this._URuleApply_doRollBack(rtId, rcId, 0, true, null , true);
					if (userId == 0) {
						userId = this.m_oOpUser.UserId;
					}
					this._URuleApply(rtId, rcId, kk, userId);
				}


				if (!string.IsNullOrEmpty(formFile)) {
					m_oESPic.SaveRcFile_(rtId, rcId, formFile);
				}
				rst = new cSaveResult();

				// On failure it returns false at once. The finally block still ends the
				// transaction, and the caught-exception rollback does not run.
				if (!this._CaseSave(kk, rtId, rcId, ref rst, isNewCase, wiId, wftId, wftName, temporary, userId, nextWfts, wiReadOnly, hasPicFld, hasLinkFld, hasSepcialFld , false , "" , formFile)) {
					return false;
				}

				openWordFiles = rst.OpenWordFiles;

				prompt = rst.sPrompt;
				fldsHasAutoId = rst.fldsHasAutoId;
				reSaveRcIds = rst.ReSaveRcIds;

				Pubfunc.f_appItemToList(rst.newNormalWiIds, ref wiIds, ",", false);

				ESStdAutoIdRepo stdAutoIdRepo2 = new ESStdAutoIdRepo();
				stdAutoIdRepo2.JoinTrans(this);
				// Marks the form's auto ids as used inside the same transaction. A failure throws,
				// so the catch rolls everything back.
				if (!stdAutoIdRepo2.MarkUsed(rcId , wiId)) {
                    this.ThrowError(stdAutoIdRepo2.ErrInfo);
				}

				bool needLocations = false;
				if (!string.IsNullOrEmpty(location) | needLocations) {
                    ESLocationRepo locationRepo = new ESLocationRepo();
                    
					locationRepo.JoinTrans(this);
					// location holds entries separated by '|'. Each entry's fields are separated
					// by '@': 1 address, 2–3 latitude and longitude, 4–5 real latitude and
					// longitude, 6 type, 7 cwid, 8 name. Field 0 is not read. Numbers are parsed
					// with the current culture, and a malformed entry throws, which rolls back the
					// save.
					var locaArray = location.Split('|');
                    string[] loca;
                    ESLocation locaModel;
					int type;
                    int cwid;
					for (var j = 0; j < locaArray.Length; j++) {
						loca = locaArray[j].Split('@');
						locaModel = new ESLocation();
						 
						locaModel.Address = loca[1];
						locaModel.Latitude = Convert.ToDouble(loca[2]);
						locaModel.Longitude = Convert.ToDouble(loca[3]);


						locaModel.RealLatitude = Convert.ToDouble(loca[4]);
						locaModel.RealLongitude = Convert.ToDouble(loca[5]);

						type = int.Parse(loca[6]);
						cwid = int.Parse(loca[7]);

						locaModel.Name = loca[8];

						 
						locationRepo.SaveLocation_(locaModel, rcId, type, cwid);
					}
				}

				this._URule_setLock(this.m_hURules);

				if (updStack != null) {

					ESShareDocRepo shareDocRepo = new ESShareDocRepo();
					shareDocRepo.Connect(m_oConnState);
					shareDocRepo.Save(updStack);
				}


				// For a CAX form, the commit and every post-commit step are skipped here, and the
				// finally block does not end the transaction, so the caller has to finish it.
				if (!isCaxForm) {

					// If the commit fails, the pending picture deletions are rolled back as well.
					if (!this._CommitTrans(ref isTrans2, kk)) {

						if (transOfDel) {
							this.m_oESPic.RollbackTransOfDel_();
						}

						return false;
					}

					// Work items are committed only after the main transaction succeeded.
					if (!this.CommitDataWriterWorkItems(ref wiIds, false, false, dbAgent)) {
						return false;
					}


					if (transOfDel) {
						m_oESPic.TransSave();
						m_oESPic.CommitTransOfDel_();
					}

					// After the commit, the auto ids reserved for this form's standard auto-id
					// fields are released.
					var nStdAutoIdFlds = this.m_oTabs.GetStdAutoIdFlds();
					stdAutoIdRepo2.FreeUsed_(nStdAutoIdFlds, rcId , hasWi);

					if (m_iNotifyImServer != CESEnum_IMesop.esopNull) {
						cIMA.SendMsgNotify(st, m_iNotifyImServer);
					}


					// The external notification gets the newly created work item ids plus the
					// current one.
					if (hasWi && needNotifyFW()) {
						var allWiIds = wiIds;
						Pubfunc.f_appItemToList(wiId, ref allWiIds, ",", false);
						NotifyFW(allWiIds, wiId);
					}

					// BigTableHasAutoId lists tables as "T{id}" separated by commas. These tables
					// are re-read from the server after the commit so that the local rows get the
					// generated values, and their local rows are flagged Mark = 1.
					if (!string.IsNullOrEmpty(rst.BigTableHasAutoId)) {


						var skipCaseSaveAutoIdReader = false;
						string sql = "";
						cESParams pPar = new cESParams();
						string kkSql = (kk ?? "").Replace("'", "''");
	                    foreach (var itab in m_oTabs)
	                    {
	                        if (itab.Created && Pubfunc.f_itemExists(String.Format("T{0}", itab.Id), rst.BigTableHasAutoId , ","))
	                        {
	                            if (itab.Style == CESEnum_TabStyle.vertical_line || itab.Style == CESEnum_TabStyle.mixed)
	                            {

	                                this._readData2Local_t_n(kk, itab, ref skipCaseSaveAutoIdReader  , rcId, wiId);
	                                
	                                sql = "update T{0} set Mark = 1 where kk='{1}'";
	                                sql = string.Format(sql, itab.Id, kkSql);
	                                this.m_oDba2Local.ExecSql(ref sql, pPar);

								} else if (itab.Style == CESEnum_TabStyle.cross) {

									// Cross tables keep the data cells, row heads and column heads
									// in T{id}_0, _1 and _2, so all three are reloaded and
									// flagged.
									this._readData2Local_t_x(kk, itab, rcId, wiId);

									sql = "update T{0}_0 set Mark = 1 where kk='{1}'";
									sql = string.Format(sql, itab.Id, kkSql);
									this.m_oDba2Local.ExecSql(ref sql, pPar);

									sql = "update T{0}_1 set Mark = 1 where kk='{1}'";
									sql = string.Format(sql, itab.Id, kkSql);
									this.m_oDba2Local.ExecSql(ref sql, pPar);

									sql = "update T{0}_2 set Mark = 1 where kk='{1}'";
									sql = string.Format(sql, itab.Id, kkSql);
									this.m_oDba2Local.ExecSql(ref sql, pPar);
							
								}
							}
						}
					}
				}

                if (_HasRuleMessage())
                {
                    cIMA.SendMsgNotify(m_oConnState, CESEnum_IMesop.esopRuleMessageApply);
                }

                // Releases the id from modFile.qa_rdc. On the exception path this step is not
                // reached.
                modFile.qa_tamp(ref m_oConnState, m_oConnState.db, userLockId, "", rtId);

                return true;
			} catch (Exception oErr) {
				this.SetErr("Error in cESM.CaseSave: " + oErr.Message, CESEnum_ErrType.Customed);
                BradeTix.Public.CesDebug.UnitTest_DEBUG("cESM.CaseSave ex:" + oErr.ToString(),"ces_cax_log.txt",true);

				if (transOfDel) {
					this.m_oESPic.RollbackTransOfDel_();
				}
				this.RollbackTrans(ref isTrans2);

				return false;
			} finally {

                if(!isCaxForm){
                    this.EndTrans(isTrans2);
                }

                // openIds is copied from the result even when the save failed, provided _CaseSave
                // was reached.
                if (rst != null)
				{
				    openIds = rst.OpenIds;
				    this.m_sOriginKK = "";
				}

			}

		}


        private bool needNotifyFW()
        {
			// Returns true when no FW setting is loaded, or when both its system code and URL are
			// set.
			return m_oFWSetting == null ||
			(!string.IsNullOrEmpty(m_oFWSetting.FWSyscode) && !string.IsNullOrEmpty(m_oFWSetting.FWUrl));
            
        }

        /// <summary>
        /// 支持在调用函数外提交（主要解决 cROUTER 中间路由调用的情况）
        /// </summary>
        /// <param name="wiIds"></param>
        /// <returns></returns>
        public bool CaseSaveCommitOutside(ref string wiIds , string kk)
        {            
            // Finishes a save outside CaseSave: commits the transaction, commits work items,
            // notifies FW with wiIds as both arguments, and saves and commits the picture changes.
            // Unlike CaseSave, the picture transaction is committed or rolled back without
            // checking whether it was started.
            var isTrans2 = true;
            ClearErr();
            try {                

				this.BeginTrans(ref isTrans2);

				if (!this._CommitTrans(ref isTrans2, kk)) {

					return false;
				}

				if (!this.CommitDataWriterWorkItems(ref wiIds, false, false)) {
					return false;
				}

                
                if (needNotifyFW()) {
                    NotifyFW(wiIds, wiIds);
                }

				 
                m_oESPic.TransSave();
                m_oESPic.CommitTransOfDel_();
                 
				return true;
			} catch (Exception oErr) {
				SetErr("Error in cESM.CaseSave: " + oErr.Message, CESEnum_ErrType.Customed);

                    m_oESPic.RollbackTransOfDel_();
                
				return false;
			} finally {
                EndTrans(isTrans2);
				 
			}
        }

        private bool _CommitTrans(ref bool bInTans , string kk)
        {
            // Passes on the result of CommitTrans, which also updates bInTans.
            if (!this.CommitTrans(ref bInTans)) {
                return false;
            }

            return true;
        }
        
		/// <summary>
		/// m_hURules maps keys to collections of rules. The method returns true as soon as any rule
		/// is a message rule.
		/// </summary>
		private bool _HasRuleMessage()
		{
			if (this.m_hURules.Count == 0) {
				return false;
			} else {
				foreach( var rule in this.m_hURules.Values){
					foreach ( var uRule in rule) {
						if (uRule.RuleType == Enum_RuleType.eRuleMessage) {
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Scans the non-virtual fields of every table in m_oTabs for picture, link and special
		/// fields. The flags are only ever set to true, so callers have to pass them in as false.
		/// NFS information is fetched only when picture or link fields exist and GetNFSInfo is
		/// true.
		/// </summary>
		private void _PrepareForSavePic(ref bool hasPicFld, ref bool hasLinkFld, ref bool hasSepcialFld, bool GetNFSInfo = true) {

			ESRtField field;
			foreach( var t in this.m_oTabs){
                
				foreach(var field2 in t.Fields){
					
					field = field2;
					
					if (!field.IsVirtual) {
						if(!hasPicFld && field.BaseType == CESEnum_BaseType.esBaseTypePic){
							hasPicFld = true;
						}

						if(!hasLinkFld && field.BaseType == CESEnum_BaseType.esBaseTypeLink){
							hasLinkFld = true;
						}
						if (!hasSepcialFld && field.FldSpecial) {
							hasSepcialFld = true;
						}
					}
				}

			}

			if ((hasPicFld || hasLinkFld)  && GetNFSInfo) {
			    m_oESPic.GetNFSInfo();
			}

		}

	} 
	/***************************************************/
	/****************    数据操作相关  ***************/
	/***************************************************/
