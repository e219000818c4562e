/*
 * Command handlers for the main window's toolbar and menus, built on shared view-model state: the
 * grid `grd`, the tree `tv`, `m_oState` and the connection `g_connState`. Most commands only call
 * SendWinMessageOpenFrom with a form type and an optional argument. The two export commands first
 * ask for a save path, then fill a DataTable with localized headers from repository rows and pass
 * it to ExcelOperator. Department deletion checks for child departments and users before deleting,
 * syncing and updating the tree. The remaining handlers edit or set a default for the selected
 * grid row, or open a service's log file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using static DorreRen.Public.Global;

namespace DorreRen.ViewModels;

public partial class MainViewModel : ViewModelBase {
	#region Model
	#endregion

	#region 命令
	
	/// <summary>
	///     帮助
	/// </summary>
	[RelayCommand]
	public void Help() {
		PubHelper.ShowHelp();
	}

	/// <summary>
	///     行数据同步
	/// </summary>
	[RelayCommand]
	public void Sync() {
		SendWinMessageOpenFrom(typeof(frm_Sync), null);
	}

	/// <summary>
	///     系统首页
	/// </summary>
	[RelayCommand]
	public void GlobalInfo() {
		SendWinMessageOpenFrom(typeof(frm_HomeInfo), null);
	}

	/// <summary>
	/// 新建部门
	/// </summary>
	[RelayCommand]
	public void NewDept() {
		// Opens the same form as DeptProp; the `true` argument is the only difference from
		// DeptProp, which passes `false`.
		SendWinMessageOpenFrom(typeof(frm_Dept), true);
	}

	/// <summary>
	/// 排序
	/// </summary>
	[RelayCommand]
	public void Order() {
		SendWinMessageOpenFrom(typeof(frm_DeptOrder), null);
	}

	/// <summary>
	/// 导入部门
	/// </summary>
	[RelayCommand]
	public void ImportDept() {
		SendWinMessageOpenFrom(typeof(frm_ImportDept), null);
	}

	/// <summary>
	/// 导入人员
	/// </summary>
	[RelayCommand]
	public void ImportUser() {
		SendWinMessageOpenFrom(typeof(frm_ImportUser), null);
	}

	[RelayCommand]
	public async void ExportDept() {
		// The save dialog is anchored to the main window's top level; a cancelled dialog yields a
		// null or empty path, and the command then returns without exporting.
		var filePath =
			await PubHelper.SaveFile(Avalonia.Controls.TopLevel.GetTopLevel(MainWnd),"Dept", "*.xlsx|*.xls");
		if (string.IsNullOrEmpty(filePath)) return;
		ExportDepts(filePath);
	}
	
	/// <summary>
	/// Column positions set here must match the row indices below. Colons are stripped from the
	/// table name and the first two headers only.
	/// </summary>
	private void ExportDepts(string filePath) {
		var esDeptRepo = new ESDeptRepo();
		esDeptRepo.Connect(g_connState);
		var depts = esDeptRepo.GetList(-1);
		var dt = new DataTable();
		dt.TableName = ResourceControl.LoadResString(51814, "部门").Replace(":", "");
		dt.Columns.Add(ResourceControl.LoadResString(51102, "部门编号").Replace(":",""), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString(51103,"部门名称").Replace(":",""), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString(51213,"上级编号"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString(80438, "部门全称"), Type.GetType("System.String"));
		foreach (var dept in depts) {
			// Entries numbered "_groot" and "_out" are skipped and never appear in the sheet.
			if (dept.No is "_groot" or "_out")  continue;
			var row = dt.NewRow();
			row[0] = dept.No;
			row[1] = dept.Name;
			// A parent number of "_root" is written as blank, so top-level departments have an
			// empty parent cell.
			row[2] = dept.SuperNo == "_root" ? "" :  dept.SuperNo;
			row[3] = dept.FullName;
			dt.Rows.Add(row);
		}
		// Only writing the file and the success message sit inside the try; an export error
		// surfaces as its message text.
		try {
			new ExcelOperator().Export(dt, filePath);
			ShowSuccessMessage(ResourceControl.LoadResString("R27018","导出成功"));
		}
		catch (Exception ex) {
			ShowErrorMessage(ex.Message);
		}
	}
	
	[RelayCommand]
	public async void ExportUser() {
		var filePath =
			await PubHelper.SaveFile(Avalonia.Controls.TopLevel.GetTopLevel(MainWnd),"User", "*.xlsx|*.xls");
		if (string.IsNullOrEmpty(filePath)) return;
		ExportUser(filePath);
	}
	
	/// <summary>
	/// The order of the Columns.Add calls fixes the indices used in the row loop. Adding or moving
	/// a column means renumbering every `row[n]` assignment after it.
	/// </summary>
	private void ExportUser(string filePath) {
		var dt = new DataTable();
		dt.TableName = ResourceControl.LoadResString("R50005","用户");
		dt.Columns.Add(ResourceControl.LoadResString("R51817","姓名"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51838","显示名"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51818","登录名"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51814","部门"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51831","部门编号"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51843","密码"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51819","手机"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51820","电子邮件"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51841","微信号"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51821","角色"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51844","是否是LDAP账户"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R25715","电子签章"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString(80438, "部门全称"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51733","只能从以下IP登录"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51735","不能多点同时登录"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51757","登录后自动中断已有连接"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51756","不允许用户自己修改口令"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51758","不允许设置代理人"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R51783","登录时需要短信验证码验证"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R70616","企业微信账号"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R70615","钉钉UserId"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R85404","飞书UserId"), Type.GetType("System.String"));
		dt.Columns.Add(ResourceControl.LoadResString("R85405","登录时需要邮件验证码验证"), Type.GetType("System.String"));
		var userRepo = new ESUserRepo();
		userRepo.Connect(g_connState);
		// The empty and boolean arguments here differ from DeptDel's call, which passes a
		// department id and `true`.
		var esUsers = userRepo.GetList("", 0, -1, "", false);
		foreach (ESUser esUser in esUsers) {
			var row = dt.NewRow();
			row[0] = esUser.Name;
			row[1] = esUser.DispName;
			row[2] = esUser.Login;
			row[3] = esUser.DeptName;
			row[4] = esUser.DeptNo;
			// The password column (5) and the role, LDAP and e-signature columns (9–11) are always
			// written empty.
			row[5] = "";
			row[6] = esUser.MobilePhone;
			row[7] = esUser.Email;
			row[8] = esUser.WxAccount;
			row[9] = "";
			row[10] = "";
			row[11] = "";
			row[12] = esUser.DeptFullName;
			row[13] = esUser.IpList;
			// This flag is inverted: the "cannot log in from several places" column gets "是" when
			// SynLogin is false. The other flag columns get "是" when their property is true.
			row[14] = !esUser.SynLogin ? ResourceControl.LoadResString("R51845","是") : "";
			row[15] = esUser.ExitOnNewLogin ? ResourceControl.LoadResString("R51845","是") : "";
			row[16] = esUser.PwdNoChange ? ResourceControl.LoadResString("R51845","是") : "";
			row[17] = esUser.NoAgent ? ResourceControl.LoadResString("R51845","是") : "";
			row[18] = esUser.SmsVerify ? ResourceControl.LoadResString("R51845","是") : "";
			row[19] = esUser.WxUserId;
			row[20] = esUser.DingUserId;
			row[21] = esUser.FsUserId;
			row[22] = esUser.EmailVerify ? ResourceControl.LoadResString("R51845","是") : "";
			dt.Rows.Add(row);
		}
		try {
			new ExcelOperator().Export(dt, filePath);
			ShowSuccessMessage(ResourceControl.LoadResString("R27018","导出成功"));
		}
		catch (Exception ex) {
			ShowErrorMessage(ex.Message);
		}
	}

	/// <summary>
	/// 部门属性
	/// </summary>
	[RelayCommand]
	public void DeptProp() {
		SendWinMessageOpenFrom(typeof(frm_Dept), false);
	}

	/// <summary>
	/// 删除组织
	/// </summary>
	public void DeptDel() {
		// DeptDel has no RelayCommand attribute. The node key is split into an id and a value, and
		// the value is parsed as the department id with Convert.ToInt32.
		var n = tv.SelectedItem;
		var id = 0;
		var value = "";
		TvNodeKey.SplitNodeKey(n.Key, ref id, ref value);
		var deptRepo = new ESDeptRepo();
		deptRepo.Connect(g_connState);
		var dept = deptRepo.GetOne(Convert.ToInt32(value));
		// If no department is found for the id, the method stops without showing a message.
		if (dept == null) return;
		var depts = deptRepo.GetList(-1);
		foreach (var d in depts) {
			// Any department whose SuperId equals this one's Id blocks deletion. The check runs
			// before the user check, so only one message is shown.
			if (d.SuperId != dept.Id) continue;
			ShowErrorMessage(ResourceControl.LoadResString("R1007","该部门有下级部门，不能删除。"));
			return;
		}

		var userRepo = new ESUserRepo();
		userRepo.Connect(g_connState);
		var users = userRepo.GetList("", 0, -1, dept.Id.ToString(), true);
		if (users.Count > 0) {
			ShowErrorMessage(ResourceControl.LoadResString("R1008","该部门中有用户，不能删除。"));
			return;
		}

		// The delete is attempted only after both checks pass. On failure the repository's
		// ErrDescription is shown, and the sync and tree update are skipped.
		if (!deptRepo.DeleteGlobalDept(dept.No)) {
			ShowErrorMessage(deptRepo.ErrDescription);
			return;
		}
		
		// The sync call, the node removal and the refresh run only after a successful delete, in
		// that order.
		deptRepo.SyncGlobalDeptDel(dept);
		tv.Remove(n.Key);
		RefreshDeptNode();
	}

	[RelayCommand]
	public void Edit() {
		// The id is read as text from the current row's id column. Grid types other than the two
		// listed do nothing.
		var id = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id);
		switch (m_oState.GridType) {
			case GridType.AiModelParam:
				SendWinMessageOpenFrom(typeof(frm_AiModelParam), id);
				break;
			case GridType.AiCozeParam:
				SendWinMessageOpenFrom(typeof(frm_AiCozeParam), id);
				break;
		}
	}

	[RelayCommand]
	public void Default() {
		// Only the AiModelParam grid responds; after the flag change the grid is redrawn to show
		// the new default.
		var id = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id);
		switch (m_oState.GridType) {
			case GridType.AiModelParam:
				SetDefaultAiModelParam(id);
				ShowGrid_AiModelParam();
				break;
		}
	}

	/// <summary>
	/// Collects only the records whose flag changes. For example, with A as the current default and
	/// id = B, changeList becomes [A → false, B → true].
	/// </summary>
	private void SetDefaultAiModelParam(string id) {
		if (string.IsNullOrEmpty(id)) return;
		var repo = new ESAiModelParamRepo();
		repo.Connect(global::DorreRen.Public.Global.g_connState);
		var list = repo.GetList(false);
		var changeList = new List<ESAiModelParam>();
		foreach (var esAiModelParam in list) {
			if (esAiModelParam.id == id) {
				esAiModelParam.is_default = true;
				changeList.Add(esAiModelParam);
			}
			else {
				if (esAiModelParam.is_default) {
					esAiModelParam.is_default = false;
					changeList.Add(esAiModelParam);
				}
			}
		}
		// If the id matched no record, changeList holds only cleared flags and contains no true
		// one. Nothing is then saved, and the old default stays in storage.
		if (changeList.Exists(t => t.is_default)) {
			foreach (var c in changeList) {
				// Saves run one record at a time and stop at the first failure; records saved
				// before it keep their new values.
				if (!repo.Save(c)) {
					ShowErrorMessage(repo.ErrDescription);
					return;
				}
			}
		}
	}
	/// <summary>
	/// 数据库检查和修正
	/// </summary>
	[RelayCommand]
	public void DBCheck() {
		// Unlike Edit, the id is read as an integer and passed to the check form.
		var id = grd.GetValInt(grd.CurrentRowIndex,m_oState.Col_Id);
		SendWinMessageOpenFrom(typeof(frm_DBCheck), id);
	}

	/// <summary>
	/// 显示某个服务的日志
	/// </summary>
	[RelayCommand]
	public async void ShowServerLog() {
		try {
			// The service number comes from column 1 of the current row. A value that matches no
			// case leaves filePath empty, and the method then returns.
			var serviceNo = (ServiceNo)grd.GetValInt(grd.CurrentRowIndex, 1);
			var filePath = "";
			switch (serviceNo) {
				case ServiceNo.sysService:
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_Server.log");
					break;
				case ServiceNo.smsService:
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_SMCServer.log");
					break;
				case ServiceNo.NFSService:
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NFS_Service.log");
					break;
				case ServiceNo.promptService:
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_Im_Server.log");
					break;
				case ServiceNo.ShareDocService:
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_ShareDoc.log");
					break;
				case ServiceNo.AiService:
					// Unlike the other services, the AI service log sits in a nested ais/logs
					// folder under the base directory.
					filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ais", "logs", "app.log");
					break;
			}
			if (string.IsNullOrEmpty(filePath)) return;
			await ExecuteWaitingMethod(async () => {
				// A missing log file is first created empty and closed, so the opener is always
				// given an existing file.
				if (!File.Exists(filePath)) {
					var fileStream = File.Create(filePath);
					fileStream.Close();
				}
				// The file is opened by launching `xdg-open` with the path as its argument.
				new System.Diagnostics.Process{
					StartInfo = {
						FileName = "xdg-open",
						Arguments = filePath
					}
				}.Start();
			});
		}
		catch (Exception ex) {
			// Errors from reading the grid, from the file, or from starting the process are shown
			// as message text.
			ShowErrorMessage(ex.Message);
		}
	}
	/// <summary>
	/// 刷新
	/// </summary>
	[RelayCommand]
	public void Refresh() {
		// Reloads the session grid whatever grid is currently shown.
		ShowGrid_Sess();
	}

	#endregion
}
