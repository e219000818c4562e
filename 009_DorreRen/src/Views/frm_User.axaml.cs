/*
 * Runs a modal dialog for editing a user, backed by a UserViewModel created in the constructor.
 * ShowAndReturn passes the user and department ids to the view model's Init, shows the window
 * modally, and returns its DialogResult once it closes. An OpenForm message naming frm_DeptSel
 * opens a department picker, and the chosen id and name are written back into the view model. Two
 * checkbox handlers keep the plain verify and email verify options from both staying checked.
 * Errors in the handlers are shown as a message.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;

namespace DorreRen.Views;

public partial class frm_User : frm_Base
{
	public frm_User()
	{
		InitializeComponent();
		this.DataContext = new UserViewModel();
		this.Loaded += delegate
		{
		};
	}

	/// <summary>
	/// 弹窗打开
	/// </summary>
	/// <param name="owner"></param>
	/// <returns></returns>
	public async Task<DialogResult> ShowAndReturn(Window owner, int userId, int deptId)
	{
		((UserViewModel)this.DataContext).Init(userId, deptId);
		// DialogResult is read only after the dialog closes, so it holds whatever value the window
		// set on closing.
		await ShowDialog(owner);
		return DialogResult;
	}

	private void OnUserPwdChanged(object sender, RoutedEventArgs e)
	{
		((UserViewModel)DataContext).UserPwdChanged();
	}

	private void OnUserNameChanged(object sender, RoutedEventArgs e)
	{
		((UserViewModel)DataContext).UserNameChanged();
	}

	protected override async void DoOperate(WinMessage winMessage)
	{
		try
		{
			if (winMessage.Command == CESEnum_WinMessageCommand.OpenForm)
			{
				// A non-Type value makes this cast throw, and the catch below reports it.
				Type FrmType = (Type)PubHelper.GetPropertyValue(winMessage.Data, "frmTyp");
				object? fromData = PubHelper.GetPropertyValue(winMessage.Data, "frmData");

				if (FrmType == typeof(frm_DeptSel))
				{
					DeptSel();
				}
			}
		}
		catch (Exception ex)
		{
			await ShowErrorMessage(ex.Message);
		}
	}

	#region 上级部门选择

	/// <summary>
	/// 上级部门选择
	/// </summary>
	private async void DeptSel()
	{
		try
		{
			string strDept = "";

			//弹出部门选择框
			frm_DeptSel frmDeptSel = new();
			await frmDeptSel.ShowAndReturn(this, ((UserViewModel)DataContext).DeptId.ToString(), false, false);

			if (frmDeptSel.DialogResult == DialogResult.OK)
			{
				strDept = frmDeptSel.Depts;

				if (string.IsNullOrWhiteSpace(strDept))
				{
					return;
				}

				// The picker returns a pipe-separated record with the id in field 0, the name in
				// field 1 and the path in field 3. For example, "12|Sales|x|/1/12" gives DeptId 12
				// and DeptName Sales. Fewer than four fields throws, and the catch reports it.
				string[] arrDeptInfo = strDept.Split('|');
				string strDeptId = arrDeptInfo[0];
				string strDeptName = arrDeptInfo[1];
				string strDeptPath = arrDeptInfo[3];

				// Only a non-blank id updates the view model, and int.Parse throws on non-numeric
				// text.
				if (string.IsNullOrWhiteSpace(strDeptId))
				{
					return;
				}

				((UserViewModel)DataContext).DeptId = int.Parse(strDeptId);
				((UserViewModel)DataContext).UserModel.DeptName = strDeptName;
			}
		}
		catch (Exception ex)
		{
			await ShowErrorMessage(ex.Message);
			return;
		}
	}

	#endregion

	#region 验证checkbox事件

	/// <summary>
	/// 验证checkbox时
	/// </summary>
	private async void OnVerifyCheckedChanged(object sender, RoutedEventArgs e)
	{
		try
		{
			bool? isChecked = ((CheckBox)sender).IsChecked;

			// Value throws when IsChecked is null. Checking this box clears email verify, and
			// unchecking it changes nothing.
			if (isChecked.Value)
			{
				((UserViewModel)DataContext).UserModel.EmailVerifyChecked = false;
			}
		}
		catch (Exception ex)
		{
			await ShowErrorMessage(ex.Message);
		}
	}

	/// <summary>
	/// 验证checkbox时
	/// </summary>
	private async void OnEmailVerifyCheckedChanged(object sender, RoutedEventArgs e)
	{
		try
		{
			bool? isChecked = ((CheckBox)sender).IsChecked;

			// Mirrors the handler above, so checking email verify clears plain verify.
			if (isChecked.Value)
			{
				((UserViewModel)DataContext).UserModel.VerifyChecked = false;
			}
		}
		catch (Exception ex)
		{
			await ShowErrorMessage(ex.Message);
		}
	}

	#endregion

}
