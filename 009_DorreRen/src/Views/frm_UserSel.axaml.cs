/*
 * Lets the user pick users from a department tree and a checkable grid. The window only wires
 * controls and events, and forwards each event to UserSelViewModel. ShowAndReturn must run first,
 * because it attaches the handlers and initializes the view model before the dialog opens.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;

namespace DorreRen.Views
{
	public partial class frm_UserSel : frm_Base
	{
		public frm_UserSel()
		{
			InitializeComponent();
			DataContext = new UserSelViewModel();
			// Once the window is loaded, the search control is bound to the grid. The first root
			// node is expanded only when the tree has nodes.
			Loaded += (s, e) =>
			{
				uoSearch.Grid = grd;
				if (tvDept.Nodes.Count > 0)
				{
					tvDept.Expand(tvDept.Nodes[0].Key);
				}
			};
		}

		/// <summary>
		/// Called once per window. The view model gets both controls before Init loads them from
		/// db, rootDeptId and selUserIds.
		/// </summary>
		public async Task<DialogResult> ShowAndReturn(Window? owner, string db, string rootDeptId, string selUserIds)
		{
			tvDept.AddHandler(UC_TreeView.SelectionChangedEvent, tv_SelectionChangedHandler);
			grd.AddHandler(UC_DataGrid.CheckedChangeEvent, grd_CheckedChangeHandler);
			grd.AddHandler(UC_DataGrid.HeaderCheckedChangeEvent, grd_HeaderCheckedChangeHandler);
			((UserSelViewModel)DataContext!).grd = grd;
			((UserSelViewModel)DataContext!).tvDept = tvDept;
			((UserSelViewModel)DataContext!).Init(db, rootDeptId, selUserIds);
			await ShowDialog(owner!);
			return DialogResult;
		}

		/// <summary>
		/// Only the key of the first newly selected tree node is forwarded.
		/// </summary>
		private void tv_SelectionChangedHandler(object? sender, SelectionChangedEventArgs e)
		{
			((UserSelViewModel)DataContext!).TvSelectionChanged(((Models.TreeNode)e.AddedItems[0]!).Key);
		}
		private void grd_CheckedChangeHandler(object? sender, CheckedChangeEventArgs e)
		{
			((UserSelViewModel)DataContext!).Grd_CheckedChange(e.r, e.c);
		}
		private void grd_HeaderCheckedChangeHandler(object? sender, HeaderCheckedChangeEventArgs e)
		{
			((UserSelViewModel)DataContext!).Grd_HeaderCheckedChange(e.c, e.isChecked);
		}
		protected override async void DoOperate(WinMessage winMessage)
		{

		}
	}
}
