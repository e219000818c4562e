/*
 * Import-user dialog that creates its view model, gives it the grid and initializes it on load,
 * forwards source changes, and returns the dialog result when closed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_ImportUser: frm_Base
{
	public frm_ImportUser():base()
	{
		InitializeComponent();
		DataContext = new ImportUserViewModel();
		// Init runs only after the window has loaded, once the grid is attached to the view model.
		Loaded += delegate (object? s, RoutedEventArgs e)
		{
			(DataContext as ImportUserViewModel).grd = grd;
			(DataContext as ImportUserViewModel).Init();
		};
	}
    public async Task<DorreRen.Public.DialogResult> ShowAndReturn(Window owner)
    {
        // DialogResult is read only after the modal window closes.
        await this.ShowDialog(owner);
        return DialogResult;
    }
    private void OnImportSrcChanged(object sender, SelectionChangedEventArgs? e)
    {
        (DataContext as ImportUserViewModel)?.ImportSrcChanged();
    }
    /// <summary>
    /// Incoming window messages are ignored here.
    /// </summary>
    protected override async void DoOperate(WinMessage winMessage)
	{
		await Task.CompletedTask;
	}
}
