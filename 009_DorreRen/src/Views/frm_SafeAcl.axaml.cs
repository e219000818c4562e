/*
 * Edits the SafeAclModel held by SafeAclViewModel through three user lists (design, view, API),
 * each filled from a modal user picker. Callers open the form with ShowAndReturn and get back its
 * DialogResult.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;


namespace DorreRen.Views;

public partial class frm_SafeAcl : frm_Base
{
    public frm_SafeAcl()
    {
        this.InitializeComponent();
        // The click handlers cast DataContext back to SafeAclViewModel, so it must stay that type.
        this.DataContext = new SafeAclViewModel();
        
        this.Loaded += ((s, e) =>
        {
        });

    }

    public async Task<DialogResult> ShowAndReturn(Window owner)
    {
        // ShowDialog completes only when the window closes, so the DialogResult read next is the
        // one set before closing.
        await ShowDialog(owner);
        return this.DialogResult;
    }

    /// <summary>
    /// Hands the current design user ids to the picker; ids and names are replaced together only on
    /// OK, so Cancel leaves both unchanged.
    /// </summary>
    async void OnSelectUserNamesClick(object sender, RoutedEventArgs e)
    {
        SafeAclModel oSafeAclModel = ((SafeAclViewModel)this.DataContext).SafeAclModel;
        string strUserIds = oSafeAclModel.DesignAllUserIds;
        frm_UserSel f = new frm_UserSel();
        await f.ShowAndReturn(this, "", "", strUserIds);
        if (f.DialogResult == DialogResult.OK)
        {
            oSafeAclModel.DesignAllUserIds = ((UserSelViewModel)f.DataContext).UserIds;
            oSafeAclModel.DesignAllUserNames = ((UserSelViewModel)f.DataContext).UserNames;
        }
    }
    /// <summary>
    /// Same flow as the design list, for the view user ids and names.
    /// </summary>
    async void OnSelectUserNamesViewClick(object sender, RoutedEventArgs e)
    {
        SafeAclModel oSafeAclModel = ((SafeAclViewModel)this.DataContext).SafeAclModel;
        string strUserIds = oSafeAclModel.DesignAllViewUserIds;
        frm_UserSel f = new frm_UserSel();
        await f.ShowAndReturn(this, "", "", strUserIds);
        if (f.DialogResult == DialogResult.OK)
        {
            oSafeAclModel.DesignAllViewUserIds = ((UserSelViewModel)f.DataContext).UserIds;
            oSafeAclModel.DesignAllViewUserNames = ((UserSelViewModel)f.DataContext).UserNames;
        }
    }
    /// <summary>
    /// Same flow again, for the API user ids and names.
    /// </summary>
    async void OnSelectUserNamesApiClick(object sender, RoutedEventArgs e)
    {
        SafeAclModel oSafeAclModel = ((SafeAclViewModel)this.DataContext).SafeAclModel;
        string strUserIds = oSafeAclModel.DesignAllApiUserIds;
        frm_UserSel f = new frm_UserSel();
        await f.ShowAndReturn(this, "", "", strUserIds);
        if (f.DialogResult == DialogResult.OK)
        {
            oSafeAclModel.DesignAllApiUserIds = ((UserSelViewModel)f.DataContext).UserIds;
            oSafeAclModel.DesignAllApiUserNames = ((UserSelViewModel)f.DataContext).UserNames;
        }
    }
    /// <summary>
    /// Incoming window messages get no handling on this form.
    /// </summary>
    protected override async void DoOperate(WinMessage winMessage)
    {
    }
}
