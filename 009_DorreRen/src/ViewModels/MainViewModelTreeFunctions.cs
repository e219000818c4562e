/*
 * Builds parts of the main window's tree, decides which menu items and toolbar buttons are shown,
 * and runs deletes and property dialogs for grid rows. Most decisions read m_oState: its NodeType
 * drives GetTreePopMenus and its GridType drives GetGridPopMenus. Both return a comma-joined list
 * of item names, which ShowMenu, ShowGridContextMenu and ShowToolBar match against menu item names
 * through Pubfunc.f_itemExists. Grid helpers read the current or checked rows of grd at the column
 * indexes in m_oState.Col_Id and Col_Name, so those indexes must match the grid on screen before
 * menus or deletes are used. Delete methods connect a repository with Public.Global.g_connState,
 * show ErrDescription when a call fails, and most end with RefreshNode("") to reload the view.
 */
using System;
using CLDBCommon;
using ESCore;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels;

public partial class MainViewModel : ViewModelBase {

    /// <summary>
    /// Rebuilds the IM branch under the root node. Keys follow a chain in which a node's second
    /// number becomes the first number of its children's keys: for example NodeKey(35,39) is the
    /// parent of NodeKey(39,40), which is the parent of NodeKey(40,41), (40,42) and (40,43). Any
    /// exception from the tree or the settings is shown as an error message instead of propagating,
    /// so nodes added before the failure stay in the tree.
    /// </summary>
    public void InitIm_tree()
    {
        try
        {
            // The branch is removed before anything else, so a repeat call starts from a tree
            // without it, and when UseIm is off the branch stays absent.
            tv.Remove(Public.TvNodeKey.NodeKey(1, 35));
            if (Public.Global.GetImSetting().UseIm)
            {
                // The top IM node hangs off the root key NodeKey(1) and uses the "esim" icon; the
                // next three folders are its direct children.
                tv.AddNode(Public.TvNodeKey.NodeKey(1, 35), ResourceControl.LoadResString(52864, ""),
    Public.TvNodeKey.NodeKey(1), "esim");
                tv.AddNode(Public.TvNodeKey.NodeKey(35, 36), ResourceControl.LoadResString(52760, ""),
    Public.TvNodeKey.NodeKey(1, 35), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(35, 39), ResourceControl.LoadResString(52761, ""),
    Public.TvNodeKey.NodeKey(1, 35), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(35, 48), ResourceControl.LoadResString(52762, ""),
   Public.TvNodeKey.NodeKey(1, 35), "folder");

                // Each of the three second-level folders gets one child, and all three children
                // share the same resource text.
                tv.AddNode(Public.TvNodeKey.NodeKey(36, 37), ResourceControl.LoadResString(52865, ""),
    Public.TvNodeKey.NodeKey(35, 36), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(39, 40), ResourceControl.LoadResString(52865, ""),
  Public.TvNodeKey.NodeKey(35, 39), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(48, 49), ResourceControl.LoadResString(52865, ""),
Public.TvNodeKey.NodeKey(35, 48), "folder");
                // Only the NodeKey(39,40) node gets a third level here; the children of 36 and 48
                // stay leaves unless the feature branch below adds siblings.
                tv.AddNode(Public.TvNodeKey.NodeKey(40, 41), ResourceControl.LoadResString(52800, ""),
 Public.TvNodeKey.NodeKey(39, 40), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(40, 42), ResourceControl.LoadResString(52801, ""),
  Public.TvNodeKey.NodeKey(39, 40), "folder");
                tv.AddNode(Public.TvNodeKey.NodeKey(40, 43), ResourceControl.LoadResString(52802, ""),
 Public.TvNodeKey.NodeKey(39, 40), "folder");
                // The parallel branch is added only when the login's feature level is at least 3:
                // a feature level of 2 skips it, and 3 adds it.
                if (Public.Global.g_connState.loginInfo.feature >= 3)
                {
                    //wechat
                    tv.AddNode(Public.TvNodeKey.NodeKey(36, 38), ResourceControl.LoadResString(52866, ""),
 Public.TvNodeKey.NodeKey(35, 36), "folder");
                    // These three nodes take the same positions as 37, 40 and 49 above, one under
                    // each second-level folder.
                    tv.AddNode(Public.TvNodeKey.NodeKey(39, 44), ResourceControl.LoadResString(52866, ""),
      Public.TvNodeKey.NodeKey(35, 39), "folder");
                    tv.AddNode(Public.TvNodeKey.NodeKey(48, 50), ResourceControl.LoadResString(52866, ""),
      Public.TvNodeKey.NodeKey(35, 48), "folder");

                    // Mirrors the three children of NodeKey(39,40), with the same three labels,
                    // under NodeKey(39,44).
                    tv.AddNode(Public.TvNodeKey.NodeKey(44, 45), ResourceControl.LoadResString(52800, ""),
 Public.TvNodeKey.NodeKey(39, 44), "folder");
                    tv.AddNode(Public.TvNodeKey.NodeKey(44, 46), ResourceControl.LoadResString(52801, ""),
  Public.TvNodeKey.NodeKey(39, 44), "folder");
                    tv.AddNode(Public.TvNodeKey.NodeKey(44, 47), ResourceControl.LoadResString(52802, ""),
 Public.TvNodeKey.NodeKey(39, 44), "folder");
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception's message is shown; the exception itself is not rethrown.
            ShowErrorMessage(ex.Message);
        }
    }
    /// <summary>
    /// Adds a folder with one child under the root. Unlike InitIm_tree, it neither removes an
    /// existing node first nor catches exceptions, and it passes a non-empty default text to
    /// LoadResString.
    /// </summary>
    void InitTree_stats()
    {
        tv.AddNode(Public.TvNodeKey.NodeKey(1, 56), ResourceControl.LoadResString(52887, "统计"),
Public.TvNodeKey.NodeKey(1), "folder");

        tv.AddNode(Public.TvNodeKey.NodeKey(56, 57), ResourceControl.LoadResString(52888, "在线人数"),
Public.TvNodeKey.NodeKey(1, 56), "folder");
    }
    /// <summary>
    /// Clears every child of NodeKey(58,59), the node that Dept_AddToTree uses as the parent of
    /// top-level departments, so the department tree can be refilled.
    /// </summary>
    void Dept_DeleteToTree()
    {


        string parentKey= Public.TvNodeKey.NodeKey(58, 59);


        // The selection is cleared before the children are removed, so no removed node remains
        // selected.
        tv.SelectedItem = null;
        tv.RemoveChild(parentKey);

    }
    /// <summary>
    /// Adds one department node keyed NodeKey(nodDept, deptId) with the "dept" icon. A superId of 0
    /// puts it at top level under NodeKey(58,59); any other value puts it under that superior's
    /// department key, so superId 5 gives the parent key NodeKey(nodDept, 5). The no argument is
    /// not used here.
    /// </summary>
    void Dept_AddToTree(string no, string name, int superId, int deptId)
    {
        Public.NodeType nt = Public.NodeType.nodDept;        
      
        string parentKey;
        if (superId == 0) parentKey = Public.TvNodeKey.NodeKey(58, 59);
        else  parentKey = Public.TvNodeKey.NodeKey((int)nt, superId);

        
        tv.AddNode(Public.TvNodeKey.NodeKey((int)nt,deptId), name ,parentKey, "dept");


    }
    #region state


    

    /// <summary>
    /// Clears the grid-related fields of m_oState. IsLogOut is left untouched, so the login state
    /// survives a reset.
    /// </summary>
    void ResetState()
    {
        m_oState.Col_Id = 0;
        m_oState.Col_Name = 0;
        m_oState.GridType = Public.GridType.None;
        m_oState.NodeKey = "";
        m_oState.NodeType = 0;
        m_oState.Toolbar_from = 0;

    }
    /// <summary>
    /// Sets the main menu's visibility from the login state, then shows only the tree action items
    /// and context menu items that appear in the current node's allowed list.
    /// </summary>
    void ShowMenu()
    {
        // Logged out, only Login is offered; logged in, Logout, the first separator and change
        // password appear. MnuBar1 is visible in both states.
        if (m_oState.IsLogOut)
        {
            MainModel.MnuLoginVisible = true;
            MainModel.MnuLogoutVisible = false;
            MainModel.MnuBar0Visible = false;
            MainModel.MnuChgPwdVisible = false;
            MainModel.MnuBar1Visible = true;
        }
        else
        {

            MainModel.MnuLoginVisible = false;
            MainModel.MnuLogoutVisible = true;
            MainModel.MnuBar0Visible = true;
            MainModel.MnuChgPwdVisible = true;
            MainModel.MnuBar1Visible = true;
        }
        string allowMnu = GetTreePopMenus();

        // Tree action item names are matched without their last seven characters, so an item named
        // mnHelp followed by a seven-character suffix is matched against mnHelp in the list.
        foreach (Avalonia.Controls.MenuItem my in mnuTreeAction.Items)//mnuTreeAction
        {
            if (Pubfunc.f_itemExists(my.Name.Substring(0, my.Name.Length - 7), allowMnu))
            {
                my.IsVisible = true;
            }
            else
            {
                my.IsVisible = false;
            }
        }

        // Context menu items are matched by their full name, and they get the tree's list here,
        // not the grid's.
        foreach (Avalonia.Controls.MenuItem my in cm.Items)
        {
            if (Pubfunc.f_itemExists(my.Name, allowMnu))
            {
                my.IsVisible = true;
            }
            else
            {
                my.IsVisible = false;
            }
        }
    }
    /// <summary>
    /// Sets the context menu's items from the grid's list, for use when the grid rather than the
    /// tree is being acted on.
    /// </summary>
    void ShowGridContextMenu()
    {
        string allowMnu = GetGridPopMenus();
        foreach (Avalonia.Controls.MenuItem my in cm.Items)
        {
            if (Pubfunc.f_itemExists(my.Name, allowMnu)) { my.IsVisible = true; }
            else { my.IsVisible = false; }
        }
    }
    /// <summary>
    /// Maps the selected node type to its allowed item names. A node type with no case here returns
    /// an empty string, which hides every tree menu item.
    /// </summary>
    string GetTreePopMenus()
    {
        string allowMnu = "";
        switch (m_oState.NodeType)
        {
            case Public.NodeType.nodRoot:
                // At the root, a logged-out user gets only the system settings item; logged in,
                // the root also offers backup, restore and help.
                if (m_oState.IsLogOut)
                {
                    allowMnu = "mnSysSetting";
                }
                else
                {
                    allowMnu = "mnSysSetting,mnBackupAll,mnRestoreAll,mnHelp";
                }
                break;
            case Public.NodeType.nodApps:
                allowMnu = "mnNewApp,mnMaxUn,mnHelp";
                break;
            case Public.NodeType.nodSrv:
                allowMnu = "mnHelp";
                break;
            case Public.NodeType.nodSess:
                allowMnu = "mnRefresh,mnHelp";
                break;
         
            case Public.NodeType.nodTask:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodTaskSch:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodTaskSchCom:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodTaskSchWait:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodLog:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodlog_today:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodlog_week:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;
            case Public.NodeType.nodlog_month:
                allowMnu = "mnSearch,mnHelp,mnSaveLog,mnClearLog";
                break;

            case Public.NodeType.nodsms:
                allowMnu = "mnHelp,mnExportToTxt";
                break;
            case Public.NodeType.nodSms_wait:
                allowMnu = "mnHelp,mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodSms_succ:
                allowMnu = "mnHelp,mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodSms_fail:
                allowMnu = "mnHelp,mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodSmRecv:
                allowMnu = "mnHelp,mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodmail:
                allowMnu = "mnExportToTxt";
                break;
            case Public.NodeType.nodmail_wait:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodmail_succ:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodmail_today:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodmail_week:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.NodeType.nodmail_month:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;

            case Public.NodeType.nodmail_fail:
                allowMnu = "mnExportToTxt,mndel,mnDeleteByFilter,mndeleteAll";
                break;
            // Both backup node types share one list, which depends on the grid: with 0 rows only
            // new and help are allowed, and with rows, properties and delete are added.
            case Public.NodeType.nodBackup:
            case Public.NodeType.nodBackupLog:
                if (grd.RowCount == 0)
                {
                    allowMnu = "mnNew,mnHelp";
                }
                else
                {
                    allowMnu = "mnNew,mnProp,mndel,mnHelp";
                }

                break;
            case Public.NodeType.nodImWait:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImWaitNormal:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImWaitWx:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSucc:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccNormal:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccNormalToday:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccNormalWeek:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccNormalMonth:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;

            case Public.NodeType.nodImSuccWx:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccWxToday:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccWxWeek:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImSuccWxMonth:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImFail:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImFailNormal:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImFailWx:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm";
                break;
            case Public.NodeType.nodImResult:
                allowMnu = "mnSearch,mnHelp,mnSaveIm,mnClearIm,mnSearchSaveAs";
                break;
            case Public.NodeType.nodGlobal: // the address book's node (58/59) offers the organisation's menus
            case Public.NodeType.nodOrg:
                allowMnu = "mnGlobal,mnNewDept,mnOrder,mnImportSplit,mnImportDept,mnImportUser,mnExportSplit,mnExportDept,mnExportUser";
              
                break;
            case Public.NodeType.nodDept:
                allowMnu = "mnNewDept,mnOrder,mnDeptProp,mnDeptDel";
                
                break;
            case Public.NodeType.nodSafe:
                allowMnu = "mnSet";
                break;
            case Public.NodeType.nodAiModelParam:
                allowMnu = "mnNew";
                break;

            // Like the AI model parameter node, this node only allows new at the tree level; edit
            // and delete come from GetGridPopMenus once a row is selected.
            case Public.NodeType.nodAiCozeParam:
                allowMnu = "mnNew";
                break;

        }
        return allowMnu;

    }
    /// <summary>
    /// Enables toolbar buttons from the grid's list when the grid shows applications and from the
    /// tree's list otherwise, so a button follows the same rules as its menu item.
    /// </summary>
    void ShowToolBar()
    {
        string allowMnu = "";
        if (m_oState.GridType == Public.GridType.App)
        {
            allowMnu = GetGridPopMenus();
        }
        else
        {
            allowMnu = GetTreePopMenus();
        }
        // && binds tighter than ||, so Delete is enabled when the list contains mndel, or when the
        // node is one of the four SMS node types and the grid has at least one row.
        MainModel.BtnDelEnable = Pubfunc.f_itemExists("mndel", allowMnu) || (m_oState.NodeType == Public.NodeType.nodSmRecv || m_oState.NodeType == Public.NodeType.nodSms_fail || m_oState.NodeType == Public.NodeType.nodSms_succ || m_oState.NodeType == Public.NodeType.nodSms_wait) && grd.RowCount > 0;
        MainModel.BtnNewEnable = Pubfunc.f_itemExists("mnNew", allowMnu) || Pubfunc.f_itemExists("mnNewApp", allowMnu) || Pubfunc.f_itemExists("mnRegDs", allowMnu);
        MainModel.BtnHelpEnable = true;
        MainModel.BtnRegEnable = true;
        // Resend is shown only on the failed SMS node with at least one row, and it is enabled
        // exactly when it is visible.
        MainModel.BtnSendAgainVisible = (m_oState.NodeType == Public.NodeType.nodSms_fail) && grd.RowCount > 0;
        MainModel.BtnSendAgainEnable = MainModel.BtnSendAgainVisible;
        // Search is always disabled here, whatever the list contains.
        MainModel.BtnSearchEnable = false;
        MainModel.BtnPropEnable = Pubfunc.f_itemExists("mnProp", allowMnu);

    }

    /// <summary>
    /// Maps the grid type, and often the current row's cells, to its allowed item names. Grid types
    /// with no case here return an empty string.
    /// </summary>
    string GetGridPopMenus()
    {
        string allowMnu = "";
        switch (m_oState.GridType)
        {
            case Public.GridType.App:
                allowMnu = "mnNewApp,mnProp,mnBackup,mnRestore,mndel";
                // For example, a feature level of 7 with 3 rows gives
                // "mnNewApp,mnProp,mnBackup,mnRestore,mndel,mnSync,mnDBCheck". An empty grid
                // replaces all of it with "mnNewApp".
                if (Public.Global.g_connState.loginInfo.feature >= 7)
                {
                    allowMnu = allowMnu + ",mnSync";
                }

                allowMnu = allowMnu + ",mnDBCheck";
                if (grd.RowCount == 0) allowMnu = "mnNewApp";
                break;

            case Public.GridType.Service:
                // Column 4 of the current row holds the service status, compared with resource
                // texts. A status matching none of the three cases leaves the list empty at this
                // point.
                if (grd.GetValText(grd.CurrentRowIndex, 4) == ResourceControl.LoadResString("52779", "运行"))
                {
                    allowMnu = "mnSet,mnStop,mnRestart,mnHelp";
                }
                else if (grd.GetValText(grd.CurrentRowIndex, 4) == ResourceControl.LoadResString("52782", "停止"))
                {
                    allowMnu = "mnSet,mnStart,mnHelp";
                }
                else if (grd.GetValText(grd.CurrentRowIndex, 4) == "-")
                {
                    allowMnu = "mnSet,mnHelp";
                }

                // Column 1 holds the service number. When it is the AI service and the AI server
                // is not in use, the status-based list is replaced by settings and help only.
                if (grd.GetValText(grd.CurrentRowIndex, 1) == ((int)Public.ServiceNo.AiService).ToString()
                    && !Public.Global.UseAIServer())
                {
                    allowMnu = "mnSet,mnHelp";
                }

                // Services numbered 1, 2, 4, 7, 8 and 9 also get the server log item, appended to
                // whatever list the status produced.
                if (grd.GetValInt(grd.CurrentRowIndex, 1) == 1 || grd.GetValInt(grd.CurrentRowIndex, 1) == 2 || grd.GetValInt(grd.CurrentRowIndex, 1) == 7 || grd.GetValInt(grd.CurrentRowIndex, 1) == 4 || grd.GetValInt(grd.CurrentRowIndex, 1) == 8 || grd.GetValInt(grd.CurrentRowIndex, 1) == 9)
                {
                    allowMnu = allowMnu + ",mnShowServerLog";
                }
                break;

            case Public.GridType.sms:
            case Public.GridType.smsRecv:
                allowMnu = "mndel,mnDeleteByFilter,mndeleteAll";
                break;

            case Public.GridType.Sess:
                allowMnu = "mnTerminated,mnRefresh,mnHelp";
                break;

            case Public.GridType.Task:
            case Public.GridType.LogTask:
                allowMnu = "mnNew,mndel,mnProp,mnHistory,mnHelp";
                // Column 2 holds the task's enabled text. A row showing the enabled text gets a
                // disable item; any other value gets an enable item.
                if (grd.GetValText(grd.CurrentRowIndex, 2) == ResourceControl.LoadResString("52861", "启用"))
                { allowMnu = allowMnu + ",mnDisable"; }
                else
                { allowMnu = allowMnu + ",mnEnable"; }
                // With no rows, the list built above is replaced, leaving only new and help.
                if (grd.RowCount == 0)
                { allowMnu = "mnNew,mnHelp";  }
                break;
            case Public.GridType.user:
                allowMnu = "";
                // A blank id in the current row's Col_Id cell allows only new; any id also allows
                // properties and delete.
                if (String.IsNullOrEmpty(grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id).ToString()))
                {
                    allowMnu = "mnNew";
                }
                else
                {
                    allowMnu = "mnNew,mnProp,mndel"; 
                }
                break;
            case Public.GridType.Safe:
                allowMnu = "mnSet";
                break;
            case Public.GridType.mail:
            case Public.GridType.mailFailed:
            case Public.GridType.mailWait:
                allowMnu = "mndel,mnDeleteByFilter,mndeleteAll";
                break;
            case Public.GridType.AiModelParam:
                allowMnu = "mnNew";
                // Edit and delete need at least one row and a current row. The default item is
                // added only when the current row's column 4 is not "*".
                if ((grd.RowCount > 0) && (grd.CurrentRowIndex != -1))
                {
                    allowMnu = "mnNew,mnEdit,mndel";
                    if (m_oState.GridType == Public.GridType.AiModelParam)
                    {
                        if (grd.GetValText(grd.CurrentRowIndex, 4) != "*")
                        {
                            allowMnu = allowMnu + ",mnDefault";
                        }
                    }
                }
                break;
            case Public.GridType.AiCozeParam:
                allowMnu = "mnNew";
                if ((grd.RowCount > 0) && (grd.CurrentRowIndex != -1))
                {
                    allowMnu = "mnNew,mnEdit,mndel";
                }
                break;
            // Log rows can only be opened, and only when a row is selected; otherwise the list is
            // empty.
            case Public.GridType.AiLog:
                allowMnu = "";
                if ((grd.RowCount > 0) && (grd.CurrentRowIndex != -1))
                {
                    allowMnu = "mnOpen";
                }
                break;
        }
        return allowMnu;
    }


    //data delete
    public string GetDelName()
    {
        // Returns an empty name for the SMS and mail grid types. Other grids return the current
        // row's Col_Name cell, except the user grid, which joins the names of all checked rows
        // with commas (checked "a" and "c" give "a,c"). For the application grid, this call also
        // writes a log entry with the name.
        string delName = "";
        if (m_oState.GridType != Public.GridType.sms
            && m_oState.GridType != Public.GridType.smsRecv
            && m_oState.GridType != Public.GridType.mailWait
            && m_oState.GridType != Public.GridType.mail
             && m_oState.GridType != Public.GridType.mailFailed
            )
        {
            delName = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Name);
            if (m_oState.GridType == Public.GridType.user)
            {
                delName = "";
                for (int i = 0; i < grd.RowCount; i++)
                {
                    if (grd.GetRowChecked(i))
                    {
                        delName = delName + grd.GetValText(i, m_oState.Col_Name) + ",";
                    }
                }
                delName = delName.TrimEnd(',');
            }
            if (m_oState.GridType == Public.GridType.App)
            {
                AddLog(ResourceControl.LoadResString("R87300", "删除应用系统"),
                    ResourceControl.GetErrMsg(ResourceControl.LoadResString("R87301", "删除应用系统 @ - @"), delName, ResourceControl.LoadResString("R87304", "点击")));
            }
        }
        return delName;
    }
    /// <summary>
    /// Writes the same kind of application log entry as GetDelName, but with the R87303 text in
    /// place of R87304; other grid types log nothing.
    /// </summary>
    public void AddCancelLog(string delName)
    {
        if (m_oState.GridType == Public.GridType.App)
        {
            AddLog(ResourceControl.LoadResString("R87300", "删除应用系统"), ResourceControl.GetErrMsg(ResourceControl.LoadResString("R87301", "删除应用系统 @ - @"), 
                delName ,ResourceControl.LoadResString("R87303", "取消")));
        }
    }

    /// <summary>
    /// Loads the application first and stops with its error before anything is logged or deleted.
    /// After that, it logs the start of the delete, calls Delete with false as its second argument,
    /// and on success shows message 52751 with the name and refreshes the view.
    /// </summary>
    public void DelApp(int appId, string appName)
    {
        ESApplicationRepo repo = new();
        repo.Connect(Public.Global.g_connState);
        repo.GetOne(appId);
        if (repo.ErrNumber != 0)
        {
            ShowErrorMessage(repo.ErrDescription);
            return;
        }
        AddLog(ResourceControl.LoadResString("R87300", "删除应用系统"), 
            ResourceControl.GetErrMsg(ResourceControl.LoadResString("R87301", "删除应用系统 @ - @"), appName ,ResourceControl.LoadResString("R87302", "开始执行")));
        if (repo.Delete(appId, false))
        {
            ShowSuccessMessage(ResourceControl.GetErrMsg(52751, appName));
            RefreshNode("");
            return;
        }
        else
        {
            ShowErrorMessage(repo.ErrDescription);
        }
    }
    /// <summary>
    /// Deletes a backup plan from an object that carries only its id and name. On success, it shows
    /// message 52767 with the name and refreshes the view.
    /// </summary>
    public void DelTask(int taskId, string taskName)
    {
        ESBKPlanRepo repo = new();
        repo.Connect(Public.Global.g_connState);

        cESBKPlan obj = new();
        obj.TaskId = taskId;
        obj.TaskName = taskName;
        if (repo.Delete(obj))
        {
            ShowSuccessMessage(ResourceControl.GetErrMsg(52767, taskName));
            RefreshNode("");
            return;
        }
        else
        {
            ShowErrorMessage(repo.ErrDescription);
        }
    }
    /// <summary>
    /// Works like DelTask for log backup plans, but shows no success message and only refreshes the
    /// view.
    /// </summary>
    public void DelLogTask(int taskId, string taskName)
    {
        ESLogBKPlanRepo repo = new ESLogBKPlanRepo();
        repo.Connect(Public.Global.g_connState);

        ESLogBKPlan obj = new();
        obj.TaskId = taskId;
        obj.TaskName = taskName;
        if (repo.Delete(obj))
        {
            RefreshNode("");
            return;
        }
        else
        {
            ShowErrorMessage(repo.ErrDescription);
        }
    }

    /// <summary>
    /// Sets the filter's state from the selected node, runs the delete inside ExecuteWaitingMethod,
    /// then refreshes the view. Delete's result is not checked, so the refresh runs either way.
    /// Being async void, it returns to its caller at the first await.
    /// </summary>
    public async void DelSelItem(cCESType_FilterSmQ filter)
    {
        SetFilterState(filter);

        await ExecuteWaitingMethod(
        async () =>
        {
            RenteRelQ smsq = new RenteRelQ();
            smsq.Connect(Public.Global.g_connState, "", "");
            smsq.Delete(filter);
        },"");

        RefreshNode("");

    }
    /// <summary>
    /// Splits the selected node's key and parses its type part as an int cast to NodeType. This
    /// needs a selected node whose key has a numeric type part. Any type other than the three
    /// outgoing SMS states, including the received node, maps to the received state.
    /// </summary>
    void SetFilterState(cCESType_FilterSmQ filter)
    {
        int pid = 0;
        string type0 = "";
        Public.TvNodeKey.SplitNodeKey(tv.SelectedItem.Key, ref pid, ref type0);
        switch ((Public.NodeType)int.Parse(type0))
        {
            case Public.NodeType.nodSms_wait:
                filter.State = CESEnum_SmState.CESEnum_SmState_Wait;
                break;
            case Public.NodeType.nodSms_succ:
                filter.State = CESEnum_SmState.CESEnum_SmState_Succ;
                break;
            case Public.NodeType.nodSms_fail:
                filter.State = CESEnum_SmState.CESEnum_SmState_Failed;
                break;
            default:
                filter.State = CESEnum_SmState.CESEnum_SmState_Recv;
                break;
        }
    }
    /// <summary>
    /// Deletes the given ids from the mail queue chosen by the selected node: the waiting node uses
    /// DeleteMailWait, and the sent, failed, today, week and month nodes use DeleteMailSend. Other
    /// node types delete nothing.
    /// </summary>
    public async void DelSelMail(string ids)
    {
        ESMailQ smq = new ESMailQ();
        smq.Connect(Public.Global.g_connState);
        await  ExecuteWaitingMethod(
            async () =>
            {
                int pid = 0;
                string type0 = "";
                Public.TvNodeKey.SplitNodeKey(tv.SelectedItem.Key, ref pid, ref type0);
                switch ((Public.NodeType)int.Parse(type0))
                {
                    case Public.NodeType.nodmail_wait:
                        if (!smq.DeleteMailWait(ids))
                        {
                            ShowErrorMessage(smq.ErrDescription);
                            // This return leaves only the lambda, so the refresh after
                            // ExecuteWaitingMethod still runs.
                            return;
                        }
                        break;
                    case Public.NodeType.nodmail_succ:
                    case Public.NodeType.nodmail_fail:
                    case Public.NodeType.nodmail_today:
                    case Public.NodeType.nodmail_week:
                    case Public.NodeType.nodmail_month:
                        if (!smq.DeleteMailSend(ids))
                        {
                            ShowErrorMessage(smq.ErrDescription);
                        }
                        break;
                }
            },""
            );

        // The refresh runs whether or not the delete succeeded.
        RefreshNode("");

    }

    public void DelUser()
    {
        ESUserRepo oESUserRepo = new ESUserRepo();

        oESUserRepo.Connect(Public.Global.g_connState);
        // Every checked row is deleted; with none checked the current row is used, and with no
        // current row either nothing is deleted, but the node still refreshes.
        System.Collections.Generic.List<int> rows = new();
        for (int i = 0; i < grd.RowCount; i++)
        {
            if (grd.GetRowChecked(i)) rows.Add(i);
        }
        if (rows.Count == 0 && grd.CurrentRowIndex > -1) rows.Add(grd.CurrentRowIndex);
        foreach (int row in rows)
        {
            int userId = grd.GetValInt(row, m_oState.Col_Id);
            // The user record is read before it is deleted, so it can still be passed to
            // SyncGlobalUserDel once the row is gone.
            ESUser canceledUser = oESUserRepo.GetOne(userId);
            // The first failure shows its error and stops. Users deleted before it stay deleted,
            // and the view is not refreshed.
            if (!oESUserRepo.DeleteGlobalUser(userId))
            {
                ShowErrorMessage(oESUserRepo.ErrDescription);
                return;
            }
            oESUserRepo.SyncGlobalUserDel(canceledUser);
        }
        RefreshNode("");
    }

    /// <summary>
    /// Reads the current row's id as text. A blank id returns without contacting the repository,
    /// and a failed delete shows its error and skips the refresh.
    /// </summary>
    public void DelAiModelParam()
    {
        string paramId = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id);
        if (String.IsNullOrEmpty(paramId))
        {
            return;
        }

        ESAiModelParamRepo aiParamRepo = new ESAiModelParamRepo();
        aiParamRepo.Connect(Public.Global.g_connState, "", "");
        if (!aiParamRepo.Delete(paramId))
        {
            ShowErrorMessage(aiParamRepo.ErrDescription);
            return;
        }
        RefreshNode("");
    }
    /// <summary>
    /// Follows the same steps as DelAiModelParam, with the Coze parameter repository.
    /// </summary>
    public void DelAiCozeParam()
    {
        string paramId = grd.GetValText(grd.CurrentRowIndex, m_oState.Col_Id);
        if (String.IsNullOrEmpty(paramId))
        {
            return;
        }

        ESAiCozeParamRepo aiParamRepo = new ESAiCozeParamRepo();
        aiParamRepo.Connect(Public.Global.g_connState, "", "");
        if (!aiParamRepo.Delete(paramId))
        {
            ShowErrorMessage(aiParamRepo.ErrDescription);
            return;
        }
        RefreshNode("");
    }
    #endregion


    #region menu 
    /// <summary>
    /// The RelayCommand attribute generates a bindable command for this method. The returned task
    /// is discarded, so the command does not wait for the login window.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Login()
    {
        _ = SendWinMessageOpenFrom(typeof(Views.frm_Login));
    }

    /// <summary>
    /// Resets the tree to a single root node and clears the grid's columns. IsLogOut is set before
    /// ShowMenu and ShowToolBar so that both use the logged-out lists.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void Logout()
    {
        tv.Clear();
        string rootText =  "";
            rootText = ResourceControl.LoadResString(52848);
        tv.AddNode(Public.TvNodeKey.NodeKey(1), rootText, "", "root");

        grd.ClearCols();
        m_oState.IsLogOut = true;
        ShowMenu();
        ShowToolBar();

    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Reg()
    {
        _ = SendWinMessageOpenFrom(typeof(Views.frm_Register));
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ChgPwd()
    {
        _ = SendWinMessageOpenFrom(typeof(Views.frm_ChgPwd));
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void About()
    {
        _ = SendWinMessageOpenFrom(typeof(Views.frm_About));
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Exit()
    {
        // Only sends the cancel message; closing the window is left to whoever handles it.
        SendWinMessageCancel();
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void NewApp()
    {
        _ = SendWinMessageOpenFrom(typeof(Views.frm_AppNew));
    }

    /// <summary>
    /// Does nothing for an empty grid, a grid without columns or when no row is current. Task, log
    /// task and user grids pass the row's Col_Id value to their form, and the application form
    /// opens without an id.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void Prop()
    {

        if (grd.RowCount == 0 || grd.ColumnCount == 0) return;
        if (grd.CurrentRowIndex == -1) return;
        switch (m_oState.GridType)
        {
            case Public.GridType.App:
                _ = SendWinMessageOpenFrom(typeof(Views.frm_AppProp));
                break;
            case Public.GridType.Task:
                int taskId = grd.GetValInt(grd.CurrentRowIndex, m_oState.Col_Id);
                _ = SendWinMessageOpenFrom(typeof(Views.frm_Bkplan), taskId);
                break;
            case Public.GridType.LogTask:
                int logTaskId = grd.GetValInt(grd.CurrentRowIndex, m_oState.Col_Id);
                _ = SendWinMessageOpenFrom(typeof(Views.frm_LogBkplan), logTaskId);
                break;
            case Public.GridType.Service:
                ShowServiceProp();
                break;
            case Public.GridType.user:
                int userId = grd.GetValInt(grd.CurrentRowIndex, m_oState.Col_Id);
                _ = SendWinMessageOpenFrom(typeof(Views.frm_User), userId);
                break;
        }
    }

    /// <summary>
    /// Chooses a settings form by the current row's Col_Id value: 2, 3 and 4 each open their own
    /// form, and any other value opens nothing.
    /// </summary>
    private void ShowServiceProp()
    {
        switch (grd.GetValInt(grd.CurrentRowIndex, m_oState.Col_Id))
        {
            case 2:
                _ = SendWinMessageOpenFrom(typeof(Views.frm_Sms));

                break;
            case 3:
                _ = SendWinMessageOpenFrom(typeof(Views.frm_Mail));

                break;
            case 4:
                _ = SendWinMessageOpenFrom(typeof(Views.frm_Im));
                break;
        }
    }
    #endregion


}
