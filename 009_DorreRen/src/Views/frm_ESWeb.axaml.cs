/*
 * A dialog window whose data context is an ESWebViewModel; callers open it modally through
 * ShowAndReturn and get its DialogResult after it closes.
 */
using Avalonia;
using Avalonia.Controls;
using DorreRen.Messenger;
using DorreRen.Public;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views;

public partial class frm_ESWeb : frm_Base
{
    public frm_ESWeb()
    {

        InitializeComponent();
        DataContext = new ViewModels.ESWebViewModel();
            
        this.Loaded += (s, e) => { };
    }

    public async Task<DialogResult> ShowAndReturn(Window owner)
    {      
        // The await finishes only when the window closes, so the DialogResult read next holds
        // whatever value the window set.
        await this.ShowDialog(owner);     
        return DialogResult;
    }
    /// <summary>
    /// 使内部的TextBox只能输入数字
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender;
        // Writing Text raises TextChanged again and re-enters this handler.
        tb.Text = PubHelper.RemoveNonNum(tb.Text);
    }


    protected override async void DoOperate(WinMessage winMessage)
    {
    }

}
