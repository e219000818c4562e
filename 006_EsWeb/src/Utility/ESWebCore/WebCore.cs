/*
 * Manages the web login session and the field values of a workbook sent from the browser. After
 * login, AfterLogin reloads the user, copies the user's role flags and licence feature into the
 * shared connection state `st`, loads the home record and prepares a work directory. Logout undoes
 * this: it ends the session, closes its connection, deletes the work directory, clears the user
 * cache and tells the browser to terminate. JsBookData keeps field values as a flat list keyed by
 * field id plus one or two repeat indexes. It maps sheet rows and columns onto those indexes, and
 * shifts the indexes when rows or columns are inserted or deleted.
 */
using System;
using System.Text;
using System.Linq;
using CLDBCommon;
using ESBasic;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using EsWeb.Models;
using CESEnum_ClientType = CESEnum_IMesop;
using System.IO;
using System.Web;

namespace EsWeb.Utility.ESWebCore
{
	public class WebCore
	{
		/// <summary>
		/// For a static connection only the local accessor is closed. Otherwise the session is
		/// ended on the server by its id with `mark`, its accessor is dropped and a logout message
		/// is sent. Errors are swallowed, and the finally block closes the local accessor even when
		/// ending the session throws.
		/// </summary>
		static void TerminateSession(CESTypeConnState st, IDBAccessor localDba, string mark = "")
		{
			if (cESM.IsStaticConn(st))
			{
				try { if (localDba != null) localDba.CloseConn(); } catch { }
				return;
			}
			try
			{
				cESM client = new cESM();
				client.Connect(st, "", "");
				client.TerminateSession(st.loginInfo.sesId, mark);
				DBHelper.RemoveDba(st);
				Util.SendESMsg(st, CESEnum_ClientType.msgLogout, "", "");
			}
			catch { }
			finally
			{
				try { if (localDba != null) localDba.CloseConn(); } catch { }
			}
		}

		/// <summary>
		/// Passes the filters to GetList with three fixed trailing flags. A null list is turned
		/// into an exception carrying the repository's error text, so callers get either a list or
		/// an exception.
		/// </summary>
		public static ESUsers GetUsers(CESTypeConnState st, string roleName = "", int roleId = 0, int uType = -1, string deptIds = "", bool withSubDept = false, string inUserIds = "",
			bool validOnly = false, int mgrId = 0)
		{
			ESUserRepo repo = new ESUserRepo();
			repo.Connect(st, "", "");
			var users = repo.GetList(roleName, roleId, uType, deptIds, withSubDept, inUserIds, validOnly, mgrId, false, true, false);
			if (users == null) throw new Exception(repo.ErrDescription);
			return users;
		}

		/// <summary>
		/// Order matters: `st.loginInfo` must already hold userId and workDir. The licence check
		/// runs after the role flags are set, so a rejected login still leaves them on `st`. `user`
		/// and `home` are replaced through ref.
		/// </summary>
		public static void AfterLogin(ref CESTypeConnState st, ref ESUser user, ref ESHome home, bool addLog, string clnVersion, out int acctDay, out int un, out CESType_UserOption userOpt)
		{
			// Out values are set first so that they are assigned on every path. `un` stays 5
			// unless the licence info supplies a value.
			acctDay = 0; un = 5; userOpt = null;
			var repo = new ESUserRepo();
			repo.Connect(st, "", "");
			var retUser = repo.GetOne(st.loginInfo.userId, null, true, false, false, true, null);
			if (retUser == null) throw new Exception(repo.ErrDescription);
			user = retUser; userOpt = retUser.Options;
			// Role flags are copied onto the shared state so that later code holding only `st` can
			// check permissions.
			st.loginInfo.isAdmin = retUser.IsAdministrator;
			st.loginInfo.isDeptAdmin = retUser.IsDeptAdmin;
			st.loginInfo.isProcessAdmin = retUser.IsProcAdmin;
			st.loginInfo.isAuthAdmin = retUser.IsAuthAdmin;
			st.loginInfo.isDesigner = retUser.IsDesigner;
			st.loginInfo.isLogAdmin = retUser.IsLogAdmin;
			st.loginInfo.isNfsAdmin = retUser.IsNfsAdmin;
			st.loginInfo.isDeptNfsAdmin = retUser.IsDeptNfsAdmin;
			st.loginInfo.isAIUser = retUser.IsAIUser;
			st.loginInfo.userLinkId = retUser.LinkId;

			EsWeb.Models.aaInfo authInfo = CacheHelper.GetAaInfo(st, clnVersion);
			if (authInfo != null)
			{
				st.loginInfo.feature = authInfo.feature;
				un = authInfo.un;
				int licType = authInfo.licType;
			}
			// When no licence info is found, `feature` keeps its earlier value, so the login fails
			// unless that value was already positive.
			if (st.loginInfo.feature <= 0)
			{
				throw new Exception(VBFuncs.GetString(Resources.res.ResourceManager, "R84015", "登录失败！") + "此版本不支持 web");
			}

			// The database major version is only refreshed for SQL Server; other database types
			// keep their current value.
			if (st.dbmsType == DBMSTypes.SQLServer)
			{
				st.dbMajorVersion = DBHelper.GetSqlServerVer(st);
			}

			var homeRepo = new ESHomeRepo();
			homeRepo.Connect(st, "", "");
			var retHome = homeRepo.GetOne(true, false);
			home = retHome;
			acctDay = retHome.AcctDay;
			// The work directory is created on demand; Logout deletes it again unless its path
			// ends in "chart".
			if (!Directory.Exists(st.loginInfo.workDir)) Directory.CreateDirectory(st.loginInfo.workDir);
			if (addLog)
			{
				var res = Resources.res.ResourceManager;
				// The function name in the log is the same resource text joined to itself with " -
				// ".
				AddLog(st, VBFuncs.GetString(res, "R84261", "Web 客户端") + " - " + VBFuncs.GetString(res, "R84261", "Web 客户端"), VBFuncs.GetString(res, "R84262", "登录"));
			}
		}

		/// <summary>
		/// Wraps the text as a manual log entry for the appES application and writes it through the
		/// overload below.
		/// </summary>
		public static void AddLog(CESTypeConnState st, string funcName, string desc)
		{
			var log = new ESLogItem(funcName, desc, CESEnum_AppNo.appES, CESEnum_LogType.man, "");
			AddLog(st, log);
		}

		/// <summary>
		/// Each call connects a fresh repository with the caller's state and adds the single entry.
		/// </summary>
		public static void AddLog(CESTypeConnState st, ESLogItem log)
		{
			var repo = new ESLogRepo();
			repo.Connect(st, "", "");
			repo.Add(log, null);
		}

		public static void Logout(CESTypeConnState st, IDBAccessor localDba = null, CESType_Session session = null, string mark = "")
		{
			// With no local accessor and a static connection, `st` does not carry this session's
			// details, so they are rebuilt from `session`. Without a session there is nothing to
			// end.
			if (localDba == null && cESM.IsStaticConn(st))
			{
				if (session == null) return;
				st.loginInfo.sesId = session.Id;
				st.loginInfo.appNo = (int)CESEnum_AppNo.appES;
				st.loginInfo.loginType = CESEnum_LoginType.Web;
				st.db = session.Db;
				st.loginInfo.userId = session.UserId;
				st.loginInfo.userName = session.UserName;
				st.loginInfo.workDir = Util.GetChartPath(st.loginInfo.sesId);
			}
			// Without a session id there is no session to end, so nothing is cleaned up.
			if (string.IsNullOrEmpty(st.loginInfo.sesId)) return;
			try
			{
				if (localDba == null)
				{
					// The local accessor is keyed by the session id and the database name joined
					// with a space.
					localDba = DBHelper.CreateDba2Local(st.loginInfo.sesId + " " + st.db, "");
				}
				TerminateSession(st, localDba, mark);
				if (Directory.Exists(st.loginInfo.workDir))
				{
					// The path is lowercased and has slashes trimmed before the check, so
					// "D:\Web\Chart\" counts as ending in "chart" and is kept, while a per-session
					// folder is deleted.
					if (!st.loginInfo.workDir.ToLower().Trim('\\', '/').EndsWith("chart"))
					{
						try
						{
							Directory.Delete(st.loginInfo.workDir, true);
						}
						catch { }
					}
				}
				// The cache entry is identified by database, user and session; clearing it drops
				// that user's cached data for this session only.
				var usercache = new UserCache(st.db, st.loginInfo.userId, st.loginInfo.sesId, CacheHelper.WebCache);
				usercache.Clear();
				SessionState.CloseIm(st.loginInfo.sesId);
				// The browser is sent the JSON {"eSop":N}, where N is the integer value of
				// msgTerminate.
				WebSocketConfig.SendMsg2Client(st.loginInfo.sesId, "{\"eSop\":" + ((int)CESEnum_ClientType.msgTerminate).ToString() + "}");
			}
			catch { }
			// Any failure above is swallowed, and garbage collection is still forced afterwards.
			System.GC.Collect();
		}
	}

	/// <summary>
	/// 字段值
	/// </summary>
	public class FldVal
	{
		/// <summary>
		/// 字段值
		/// </summary>
		public string v { get; set; }

		/// <summary>
		/// 字段src属性，兼容旧版传v
		/// </summary>
		public string src { get; set; }

		/// <summary>
		/// 描述，兼容旧版传v
		/// </summary>
		public string txt { get; set; }

		/// <summary>
		/// 字段ID
		/// </summary>
		public int id { get; set; }

		/// <summary>
		/// 横向区域重复序号
		/// </summary>
		public int ind { get; set; }

		/// <summary>
		/// 纵向区域重复序号
		/// </summary>
		public int ind2 { get; set; }

		/// <summary>
		/// 是否锁定
		/// </summary>
		public LockOp @lock;

		/// <summary>
		/// 是否清下拉数据：true,null
		/// </summary>
		public string clrDD;

		/// <summary>
		/// 公式：true,1,null
		/// </summary>
		public string formula;

		/// <summary>
		/// 批注
		/// </summary>
		public string sn;

		/// <summary>
		/// 是否被删除的批注
		/// </summary>
		public string mia;

		/// <summary>
		/// 字符
		/// </summary>
		public override string ToString()
		{
			// For example, id 12, ind 3, ind2 0 and value "abc" produce "F12,ind:3,0,val:abc".
			return string.Format("F{0},ind:{1},{2},val:{3}", this.id, this.ind, this.ind2, this.v);
		}

		/// <summary>
		/// 是否被更新
		/// </summary>
		public bool _upd;
	}

	/// <summary>
	/// JS数据
	/// </summary>
	public class JsBookData
	{
		/// <summary>
		/// 操作 
		/// </summary>
		public object ops;

		/// <summary>
		/// 其它pop窗口ID
		/// </summary>
		public object openIds;

		/// <summary>
		/// 设置打印数据
		/// </summary>
		/// <param name="vals"></param>
		public void SetPrtVals(List<CellValue> vals)
		{
			// A null list is ignored, so the previous print values stay in place.
			if (vals == null) return;
			this.prtVals = vals;
		}

		/// <summary>
		/// 設置普通值ByFldId
		/// </summary>
		/// <param name="vals"></param>
		public void SetVals(List<FldVal> vals)
		{
			// A null list is ignored, so the existing values are kept rather than cleared.
			if (vals == null) return;
			this.vals = vals;
		}

		public FldVal GetFld(XlField fld, int ind = 0, int ind2 = 0)
		{
			// Returns the first entry matching the field id and both repeat indexes, or null when
			// none matches.
			return this.vals.Where(f => f.id == fld.fldId && f.ind == ind && f.ind2 == ind2).FirstOrDefault();
		}

		/// <summary>
		/// 获取字段
		/// </summary>
		/// <param name="fld"></param>
		/// <param name="r"></param>
		/// <param name="c"></param>
		public FldVal GetFldByRC(XlField fld, int r = 0, int c = 0)
		{
			// Single tables always use index 0 and Vertical tables use the column offset from c1.
			// Other styles, including FreeForm, use the row offset from r1, and FreeForm also puts
			// the column offset in ind2. For example, a FreeForm table with r1=5 and c1=2 maps
			// r=6, c=4 to ind 1, ind2 2.
			int ind = fld.Parent.Style == CESEnum_TabStyle.Single ? 0 : fld.Parent.Style == CESEnum_TabStyle.Vertical ? c - fld.Rng.c1 : r - fld.Rng.r1;
			int ind2 = fld.Parent.Style == CESEnum_TabStyle.FreeForm ? c - fld.Rng.c1 : 0;
			return this.GetFld(fld, ind, ind2);
		}

		/// <summary>
		/// 获取字段值
		/// </summary>
		/// <param name="fld"></param>
		/// <param name="ind"></param>
		/// <param name="ind2"></param>
		/// <returns></returns>
		public string GetFldVal(XlField fld, int ind = 0, int ind2 = 0)
		{
			var v = this.GetFld(fld, ind, ind2);
			// Null means no entry exists; an existing entry can still hold a null value.
			if (v == null) return null;
			return v.v;
		}

		/// <summary>
		/// 获取字段值
		/// </summary>
		/// <param name="fld"></param>
		/// <param name="r"></param>
		/// <param name="c"></param>
		/// <returns></returns>
		public string GetFldValByRC(XlField fld, int r = 0, int c = 0)
		{
			// Uses the same row/column-to-index mapping as GetFldByRC, then returns only the value
			// text.
			int ind = fld.Parent.Style == CESEnum_TabStyle.Single ? 0 : fld.Parent.Style == CESEnum_TabStyle.Vertical ? c - fld.Rng.c1 : r - fld.Rng.r1;
			int ind2 = fld.Parent.Style == CESEnum_TabStyle.FreeForm ? c - fld.Rng.c1 : 0;
			return this.GetFldVal(fld, ind, ind2);
		}

		/// <summary>
		/// 设值并设置锁定
		/// </summary>
		/// <param name="fld"></param>
		/// <param name="v"></param>
		/// <param name="unlock"></param>
		/// <param name="dolock"></param>
		/// <param name="clrDD"></param>
		/// <param name="formula"></param>
		/// <param name="sn"></param>
		/// <param name="mia"></param>
		public void SetFld(FldVal fld, string v = null, bool dolock = false, bool unlock = false, bool clrDD = false, bool formula = false, string sn = null, bool mia = false)
		{
			// Only non-null or true arguments change the entry. If both lock flags are true,
			// unlock wins because it is applied second. A non-null `sn` also rewrites `mia` as "1"
			// or "0".
			if (v != null) fld.v = v;
			if (dolock) fld.@lock = LockOp.doLock;
			if (unlock) fld.@lock = LockOp.unLock;
			if (clrDD) fld.clrDD = "1";
			if (formula) fld.formula = "1";
			if (sn != null) fld.sn = sn;
			if (sn != null) fld.mia = mia ? "1" : "0";

			// The entry is flagged as changed even when no argument altered it.
			fld._upd = true;
		}

		public void SetFld(XlField fld, string v, bool dolock = false, bool unlock = false, bool clrDD = false, bool formula = false)
		{
			// The XlField overloads look up the entry at the given indexes and pass through only
			// value, lock, dropdown-clear and formula; note and `mia` are left unchanged.
			FldVal f = this.GetFld(fld, 0, 0);
			this.SetFld(f, v, dolock, unlock, clrDD, formula);
		}

		public void SetFld(XlField fld, int ind, string v, bool dolock = false, bool unlock = false, bool clrDD = false, bool formula = false)
		{
			FldVal f = this.GetFld(fld, ind, 0);
			this.SetFld(f, v, dolock, unlock, clrDD, formula);
		}

		public void SetFld(XlField fld, int ind, int ind2, string v, bool dolock = false, bool unlock = false, bool clrDD = false, bool formula = false)
		{
			FldVal f = this.GetFld(fld, ind, ind2);
			this.SetFld(f, v, dolock, unlock, clrDD, formula);
		}

		/// <summary>
		/// 扩充列
		/// </summary>
		/// <param name="tab"></param>
		/// <param name="tabs"></param>
		/// <param name="base">起始列号</param>
		/// <param name="num">扩充数，负数表示删除</param>
		public void ExpandRowCol(XlTable tab, XlTables tabs, int @base, int num, bool insertBlankRow = true)
		{
			// The table itself is adjusted first. Then every other non-Single table whose range
			// strictly straddles `@base` (start < base ≤ end along the same axis) is shifted using
			// this table's style. Through that path FreeForm tables are shifted too.
			this._ExpandRowCol(tab, @base, num, insertBlankRow);
			List<XlTable> relatedTabs = null;
			if (tab.Style == CESEnum_TabStyle.Horizontal)
			{
				//纵向区域框重合的横向区域
				relatedTabs = tabs.Cast<XlTable>().Where(t => t.Style != CESEnum_TabStyle.Single && t.Rng.r1 < @base && t.Rng.r2 >= @base && t.LocalName != tab.LocalName).ToList();
			}
			if (tab.Style == CESEnum_TabStyle.Vertical)
			{
				//横向区域框重合的纵向区域
				relatedTabs = tabs.Cast<XlTable>().Where(t => t.Style != CESEnum_TabStyle.Single && t.Rng.c1 < @base && t.Rng.c2 >= @base && t.LocalName != tab.LocalName).ToList();
			}
			if (relatedTabs != null && relatedTabs.Count > 0)
			{
				foreach (var rt in relatedTabs)
				{
					this._ExpandRowCol(rt, @base, num, insertBlankRow, tab.Style);
				}
			}
		}

		public void _ExpandRowCol(XlTable tab, int @base, int num, bool insertBlankRow = true, CESEnum_TabStyle sty = CESEnum_TabStyle.None)
		{
			// A FreeForm table expanded directly has no row or column direction, so nothing is
			// changed.
			if ((tab.Style == CESEnum_TabStyle.FreeForm) && sty == CESEnum_TabStyle.None)
			{
				return;
			}
			if (sty == CESEnum_TabStyle.None) sty = tab.Style;
			// The line number is made relative to the table's start. For example, base 10 in a
			// Horizontal table starting at row 7 gives base0 3.
			int base0 = @base - (sty == CESEnum_TabStyle.Horizontal ? tab.Rng.r1 : tab.Rng.c1);
			if (tab.Style != CESEnum_TabStyle.FreeForm)
			{
				foreach (var f in tab.Flds)
				{
					var valsNoNull = vals.Where(it => it.id == f.fldId).ToList();
					if (num > 0)
					{
						// New entries go after base0 and copy either a blank or base0's value. For
						// example, with base0 3 and num 2, the entry at 4 moves to 6 and new
						// entries take 4 and 5. Lock, formula and note are not copied.
						var template = insertBlankRow ? "" : valsNoNull.Where(it => it.ind == base0).Select(it => it.v).FirstOrDefault();
						foreach (var v in valsNoNull)
						{
							if (v.ind > base0) v.ind += num;
						}
						for (int i = 0; i < num; i++)
						{
							vals.Add(new FldVal { id = f.fldId, v = template, ind = base0 + i + 1 });
						}
					}
					else if (num < 0)
					{
						// Deletion starts at base0 itself. For example, with base0 3 and num -2,
						// entries 3 and 4 are removed and 5 becomes 3. Removing works because the
						// loop walks a copied list.
						int delNum = -num;
						foreach (var v in valsNoNull)
						{
							if (v.ind >= base0 && v.ind < (base0 + delNum))
								vals.Remove(v);
							else if (v.ind >= base0 + delNum)
								v.ind -= delNum;
						}
					}
				}
			}
			else
			{
				foreach (var f in tab.Flds)
				{
					var valsNoNull = vals.Where(it => it.id == f.fldId).ToList();
					if (num > 0)
					{
						if (sty == CESEnum_TabStyle.Horizontal)
						{
							// The highest ind2 gives the FreeForm column count, or -1 with no
							// entries, in which case no rows are added. Each existing column then
							// gets `num` new rows.
							int colCount = valsNoNull.Select(t => t.ind2).DefaultIfEmpty(-1).Max();//列数为自由表列数
							foreach (var v in valsNoNull)
							{
								if (v.ind > base0) v.ind += num;
							}
							for (int j = 0; j <= colCount; j++)
							{
								var template = insertBlankRow ? "" : valsNoNull.Where(it => it.ind == base0 && it.ind2 == j).Select(it => it.v).FirstOrDefault();
								for (int i = 0; i < num; i++)
								{
									vals.Add(new FldVal { id = f.fldId, v = template, ind = base0 + i + 1, ind2 = j });
								}
							}
						}
						else
						{
							// For a column-wise shift, entries are moved along ind2 and each
							// existing row, up to the highest ind, gets `num` new columns.
							int rowCount = valsNoNull.Select(t => t.ind).DefaultIfEmpty(-1).Max();//行数为自由表行数
							foreach (var v in valsNoNull)
							{
								if (v.ind2 > base0) v.ind2 += num;
							}
							for (int j = 0; j <= rowCount; j++)
							{
								var template = insertBlankRow ? "" : valsNoNull.Where(it => it.ind2 == base0 && it.ind == j).Select(it => it.v).FirstOrDefault();

								for (int i = 0; i < num; i++)
								{
									vals.Add(new FldVal { id = f.fldId, v = template, ind2 = base0 + i + 1, ind = j });
								}
							}
						}
					}
					else if (num < 0)
					{
						int delNum = -num;
						foreach (var v in valsNoNull)
						{
							// In a FreeForm table the axis being deleted comes from the caller's
							// style: Horizontal removes along ind, any other style removes along
							// ind2.
							if (sty == CESEnum_TabStyle.Horizontal)
							{
								if (v.ind >= base0 && v.ind < (base0 + delNum))
									vals.Remove(v);
								else if (v.ind >= base0 + delNum)
									v.ind -= delNum;
							}
							else
							{
								if (v.ind2 >= base0 && v.ind2 < (base0 + delNum))
									vals.Remove(v);
								else if (v.ind2 >= base0 + delNum)
									v.ind2 -= delNum;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// 数据
		/// </summary>
		public List<FldVal> vals = new List<FldVal>();
		/// <summary>
		/// 数据
		/// </summary>
		public List<CellValue> prtVals = new List<CellValue>();
	}
}
