using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;
using Avalonia.Controls;
using Npgsql;
using Xunit;

/// <summary>The admin console (009): its command line, the SysAdmin login and the main tree, against
/// an ESSystem installed from the installer's scripts and named by a server.ini beside the tests (as
/// the console reads it beside itself).</summary>
[Collection("Console")]
public class ConsoleTests
{
    /// <summary>A fresh database holding ESSystem (a schema, as on openGauss) from the installer's scripts,
    /// with the application database ESApp1 when asked, and server.ini beside the tests naming it; the
    /// console's connection state is read from it.</summary>
    internal static void Install(string database, bool withApp = false)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.slnx"))) dir = Path.GetDirectoryName(dir);
        dir = Path.Combine(dir, "011_DorreRen", "src", "DBScripts", "openGauss");
        TestDb.Fresh(database);
        foreach (var (schema, list) in withApp ? new[] { ("essystem", "ESSystem.ini"), ("esapp1", "ESApp.ini") } : new[] { ("essystem", "ESSystem.ini") })
        using (var c = new NpgsqlConnection(TestDb.ConnString(database) + ";Search Path=" + schema))
        {
            c.Open();
            new NpgsqlCommand("create schema " + schema, c).ExecuteNonQuery();
            foreach (string f in File.ReadAllLines(Path.Combine(dir, "..", list)).Where(l => l.Trim() != ""))
                foreach (string s in File.ReadAllText(Path.Combine(dir, f + ".sql")).Split("\n;\n"))
                    if (s.Split('\n').Any(l => l.Trim() != "" && !l.TrimStart().StartsWith("--")))
                        new NpgsqlCommand(s, c).ExecuteNonQuery();
        }
        string ini = Path.Combine(AppContext.BaseDirectory, "server.ini");
        File.WriteAllText(ini, "");
        new ServerIni { server = "127.0.0.1", dbServer = "127.0.0.1", dbPort = TestDb.Port, dbUid = "postgres", dbPwd = "postgres", dbPwd2 = "postgres",
            dbPwdType = "1", dbmsType = CLDBCommon.DBMSTypes.esDsOpenGauss, driverType = CLDBCommon.EnumDriverType.esODBC,
            mainDatabase = database, entryDb = "postgres" }.Write(ini);
        // Connections made for an earlier test's database are closed; the next ones read server.ini again.
        new CLDBCommon.cDBAccessorCreator().clearSqlServerConns();
        Global.InitGlobal();
        Global.ReadIniCheckDb();
        // A session of its own, so that no connection an earlier test left for ESSystem (per session
        // and thread) is reused.
        Global.g_connState.loginInfo.sesId = database;
    }

    /// <summary>Runs a view model command on the UI thread and returns the window messages it sent (with
    /// until, those up to the first it matches: for work the command runs in the background).</summary>
    internal static async Task<List<WinMessage>> Messages(object vm, Action run, Func<WinMessage, bool> until = null)
    {
        var got = new List<WinMessage>();
        var recipient = new object();
        // A body returning Task<T> is pumped on the UI thread until done (a bare Task is not).
        return await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            WeakReferenceMessenger.Default.Register<WinMessage>(recipient, (_, m) => { if (m.Sender.Target == vm) got.Add(m); });
            run();
            for (int i = 0; i < 20 || (until != null && i < 12000 && !got.Any(until)); i++) await Task.Delay(10);
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
            return got;
        }, CancellationToken.None);
    }

    /// <summary>The main window shown (a confirmation needs its owner shown), its controls handed to its view
    /// model by its Loaded handler; the login that handler starts is stopped.</summary>
    internal static async Task<frm_Main> Shown()
    {
        var w = new frm_Main();
        w.Show();
        for (int i = 0; i < 500 && Global.MainWnd != w; i++) await Task.Delay(10);
        ((Avalonia.Threading.DispatcherTimer)typeof(frm_Main).GetField("Timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(w)).Stop();
        return w;
    }

    /// <summary>Clicks the window's menu item and then the default button (OK or Yes) of the confirmation it
    /// asks, as a user agreeing does; on the UI thread.</summary>
    internal static async Task Agree(Window w, string menuItem)
    {
        w.FindControl<MenuItem>(menuItem).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        for (int i = 0; i < 500 && w.OwnedWindows.Count == 0; i++) await Task.Delay(10);
        var box = Assert.Single(w.OwnedWindows);
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(box).OfType<Button>().First(b => b.IsDefault)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        for (int i = 0; i < 500 && w.OwnedWindows.Count > 0; i++) await Task.Delay(10);
        await Task.Delay(200);
    }

    /// <summary>A grid cell made read-only (as frm_RestoreAll locks the new-database box of an existing
    /// database) is locked, and made editable again.</summary>
    [Fact]
    public async Task AGridCellMadeReadOnlyIsLocked()
    {
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            // The console's themes (App.axaml) give the grid its rows and cells; taken off again after.
            var themes = new Avalonia.Styling.Styles { new Semi.Avalonia.SemiTheme(), new Semi.Avalonia.DataGrid.DataGridSemiTheme() };
            Avalonia.Application.Current.Styles.Add(themes);
            var grd = new UC_DataGrid();
            grd.AddCol("db");
            grd.AddCol("new", true, 0, CESEnum_GridColEditStyle.eStyleCheckBox);
            grd.SetRow(0, "ESApp1", true);
            var w = new Window { Content = grd };
            w.Show();
            try
            {
                Control Cell() => (Control)Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(grd).OfType<DataGridCell>().ElementAt(2).Content;
                grd.SetCellReadonly(0, 2, true);
                Assert.False(Cell().IsEnabled);
                grd.SetCellReadonly(0, 2, false);
                Assert.True(Cell().IsEnabled);
            }
            finally
            {
                w.Close();
                Avalonia.Application.Current.Styles.Remove(themes);
            }
        }, CancellationToken.None);
    }

    /// <summary>A search box given its grid by a binding, as markup would, hands the grid to its view model.</summary>
    [Fact]
    public async Task ASearchBoxBoundToAGridPassesItToItsViewModel()
    {
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var grd = new UC_DataGrid();
            var box = new UC_SearchBox { [!UC_SearchBox.GridProperty] = new Avalonia.Data.Binding { Source = grd } };
            Assert.Same(grd, ((SearchBoxViewModel)box.DataContext).grd);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task LoginIsAcceptedWithTheSysAdminPasswordAndRefusedWithAnother()
    {
        Install("es_console_login");
        var repo = new ESSysSettingRepo();
        repo.Connect(Global.g_connState);
        Assert.True(repo.SetPwd("", "Adm-1"), repo.ErrDescription);

        var vm = new LoginViewModel { Pwd = "Adm-1" };
        var ok = await Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(ok, m => m.Command == CESEnum_WinMessageCommand.OK);

        vm.Pwd = "wrong";
        var refused = await Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.DoesNotContain(refused, m => m.Command == CESEnum_WinMessageCommand.OK);
        Assert.Contains(refused, m => m.Command == CESEnum_WinMessageCommand.ShowMessage);
    }

    [Fact]
    public async Task MainTreeHoldsTheTopNodesForALoggedInAdmin()
    {
        Install("es_console_tree");
        List<string> keys = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var w = new frm_Main();
            var vm = (MainViewModel)w.DataContext;
            vm.tv = w.FindControl<UC_TreeView>("tv");
            vm.cm = w.FindControl<ContextMenu>("cm");
            vm.mnuTreeAction = w.FindControl<MenuItem>("mnuTreeAction");
            vm.AfterLogin(true);
            keys = vm.tv.Nodes.SelectMany(n => n.Children.Prepend(n)).Select(n => n.Key).ToList();
        }, CancellationToken.None);
        Assert.Contains(TvNodeKey.NodeKey(1, 2), keys);  // applications
        Assert.Contains(TvNodeKey.NodeKey(1, 8), keys);  // system log
        Assert.Contains(TvNodeKey.NodeKey(1, 64), keys); // login log
    }

    /// <summary>The global address book's departments: saved through frm_Dept's view model, put in
    /// order through frm_DeptOrder's and deleted through the main window's menu, its confirmation agreed to.</summary>
    [Fact]
    public async Task ADepartmentIsAddedPutInOrderAndDeleted()
    {
        Install("es_console_dept");
        var repo = new ESDeptRepo();
        repo.Connect(Global.g_connState);
        ESDept Dept(string no) => repo.GetList(-1, "").Cast<ESDept>().FirstOrDefault(d => d.No == no);
        async Task Add(string no, int superId)
        {
            var vm = new DeptViewModel();
            Assert.True(vm.Init(0, superId));
            vm.DeptModel.No = no;
            vm.DeptModel.Name = "Dept " + no;
            Assert.Contains(await Messages(vm, () => vm.OkCommand.Execute(null)), m => m.Command == CESEnum_WinMessageCommand.OK);
        }
        await Add("D1", 0);
        int top = Dept("D1").Id;
        await Add("D11", top);
        await Add("D12", top);
        Assert.Equal($".{top}.{Dept("D12").Id}.", Dept("D12").Path);

        var order = new DeptOrderViewModel();
        var moved = await Messages(order, () =>
        {
            order.grd = new UC_DataGrid();
            Assert.True(order.Init(top));
            order.grd.CurrentRowIndex = 1;
            order.UpRowCommand.Execute(null);
            order.OkCommand.Execute(null);
        });
        Assert.Contains(moved, m => m.Command == CESEnum_WinMessageCommand.OK);
        Assert.Equal((1, 2), (Dept("D12").OrdNum, Dept("D11").OrdNum));

        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var w = await Shown();
            var main = (MainViewModel)w.DataContext;
            main.tv.AddNode(TvNodeKey.NodeKey(58, 59), "", "", "dept");
            main.InitGlobalDept();
            main.tv.SelectedItem = main.tv.GetNode(TvNodeKey.NodeKey((int)NodeType.nodDept, Dept("D11").Id));
            await Agree(w, "mnDeptDel");
            w.Close();
            return 0;
        }, CancellationToken.None);
        Assert.Null(Dept("D11"));
        Assert.NotNull(Dept("D12"));
    }

    /// <summary>A global user saved through frm_User's view model with a password, then disabled there
    /// (state 停用, key 2).</summary>
    [Fact]
    public async Task AUserIsAddedWithAPasswordAndDisabled()
    {
        Install("es_console_user");
        var depts = new ESDeptRepo();
        depts.Connect(Global.g_connState);
        Assert.True(depts.Save(new ESDept { No = "D1", Name = "Sales" }), depts.ErrDescription);
        int deptId = ((ESDept)depts.MyObj).Id;
        async Task Save(int userId, Action<UserViewModel> edit)
        {
            var vm = new UserViewModel();
            var got = await Messages(vm, () => { vm.Init(userId, deptId); edit(vm); vm.OkCommand.Execute(null); });
            Assert.Contains(got, m => m.Command == CESEnum_WinMessageCommand.OK);
        }
        await Save(0, vm =>
        {
            vm.UserModel.UserName = "Zhang";
            vm.UserModel.UserLogin = "zhang";
            vm.UserModel.UserPwd = "Pw-123";
            vm.UserPwdChanged();
        });
        var repo = new ESUserRepo();
        repo.Connect(Global.g_connState);
        var u = repo.GetOne("zhang", CESEnum_KeyName.KeyName_login);
        Assert.True(u != null, repo.ErrDescription);
        Assert.Equal((deptId, 0), (u.DeptId, u.AccState));
        Assert.NotEmpty(TestDb.Scalar("es_console_user", "select userpwd from essystem.es_user where userlogin = 'zhang'") as string ?? "");

        await Save(u.Id, vm => vm.UserModel.StateListSelected = vm.UserModel.StateList[2]);
        Assert.Equal(2, repo.GetOne("zhang", CESEnum_KeyName.KeyName_login).AccState);

        // The department's node lists the user (through its path) and the grid's delete removes it.
        string listed = null;
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var w = await Shown();
            var main = (MainViewModel)w.DataContext;
            main.TvSelectionChanged(TvNodeKey.NodeKey((int)NodeType.nodDept, deptId));
            listed = main.grd.RowCount > 0 ? main.grd.GetValText(0, 3) : "";
            main.grd.CurrentRowIndex = 0;
            main.grd.SetRowChecked(0, true);
            await Agree(w, "mndel");
            w.Close();
            return 0;
        }, CancellationToken.None);
        Assert.Equal("zhang", listed);
        Assert.Null(repo.GetOne("zhang", CESEnum_KeyName.KeyName_login));
    }

    /// <summary>The user grid's delete removes the checked users, whom its confirmation names, and not the
    /// current row's.</summary>
    [Fact]
    public async Task TheUserGridDeletesTheCheckedUsers()
    {
        Install("es_console_userdel");
        var depts = new ESDeptRepo();
        depts.Connect(Global.g_connState);
        Assert.True(depts.Save(new ESDept { No = "D1", Name = "Sales" }), depts.ErrDescription);
        int deptId = ((ESDept)depts.MyObj).Id;
        var repo = new ESUserRepo();
        repo.Connect(Global.g_connState, "ESSystem");
        foreach (string login in new[] { "li", "wang", "zhang" })
        {
            var u = new ES.ESUser { Name = login, Login = login, DeptId = deptId };
            Assert.True(repo.SaveGlobalUser(ref u), repo.ErrDescription);
        }
        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var w = await Shown();
            var main = (MainViewModel)w.DataContext;
            main.TvSelectionChanged(TvNodeKey.NodeKey((int)NodeType.nodDept, deptId));
            for (int i = 0; i < main.grd.RowCount; i++)
                if (main.grd.GetValText(i, 3) == "zhang") main.grd.CurrentRowIndex = i;
                else main.grd.SetRowChecked(i, true);
            await Agree(w, "mndel");
            w.Close();
            return 0;
        }, CancellationToken.None);
        Assert.Null(repo.GetOne("li", CESEnum_KeyName.KeyName_login));
        Assert.Null(repo.GetOne("wang", CESEnum_KeyName.KeyName_login));
        Assert.NotNull(repo.GetOne("zhang", CESEnum_KeyName.KeyName_login));
    }

    /// <summary>The pickers as their callers use them: frm_DeptSel (single, as frm_User opens it) returns
    /// the picked department; frm_UserSel (as frm_SafeAcl opens it) lists a department's users and
    /// returns the checked one.</summary>
    [Fact]
    public async Task ThePickersReturnThePickedDepartmentAndUser()
    {
        Install("es_console_pick");
        var depts = new ESDeptRepo();
        depts.Connect(Global.g_connState);
        Assert.True(depts.Save(new ESDept { No = "D1", Name = "Sales" }), depts.ErrDescription);
        var sales = depts.GetList(-1, "").Cast<ESDept>().Single(d => d.No == "D1");
        var users = new ESUserRepo();
        users.Connect(Global.g_connState, "ESSystem");
        var zhang = new ES.ESUser { Name = "Zhang", Login = "zhang", DeptId = sales.Id };
        Assert.True(users.SaveGlobalUser(ref zhang), users.ErrDescription);

        var ds = new DeptSelViewModel { Ids = sales.Id.ToString() };
        var us = new UserSelViewModel();
        await Messages(ds, () =>
        {
            ds.tvDept = new UC_TreeView { MultiSelect = false };
            ds.Init();
            ds.tvDept.SelectedItem = ds.tvDept.GetNode("D1");
            ds.OkCommand.Execute(null);
            us.grd = new UC_DataGrid();
            us.tvDept = new UC_TreeView();
            us.Init("", "", "");
            us.TvSelectionChanged(sales.Path);
            us.grd.SetRowChecked(0, true);
            us.Grd_CheckedChange(0, 0);
        });
        Assert.Equal($"{sales.Id}|Sales|Sales|D1|{sales.Path}", ds.Depts);
        Assert.Equal((zhang.Id.ToString(), "Zhang"), (us.UserIds, us.UserNames));
    }

    /// <summary>frm_ImportDept's steps over an Excel file of two departments: while the second row has no
    /// full name the wizard shows the import's own message and stays on its options step; once it has
    /// one, 完成 imports both (the second under the first).</summary>
    [Fact]
    public async Task AnExcelFileOfDepartmentsIsImportedAfterItsBadRowIsReported()
    {
        Install("es_console_importdept");
        SyncServerTests.Sql("es_console_importdept", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1')");
        string file = Path.Combine(Directory.CreateTempSubdirectory("importdept").FullName, "depts.xlsx");
        async Task<(List<WinMessage>, int)> Import(string secondFullName)
        {
            var sheet = new System.Data.DataTable("Dept");
            foreach (string c in "部门编号,部门名称,上级编号,部门全称".Split(',')) sheet.Columns.Add(c);
            sheet.Rows.Add("D1", "Sales", "", "Sales");
            sheet.Rows.Add("D2", "East", "D1", secondFullName);
            new ExcelOperator().Export(sheet, file);
            var vm = new ImportDeptViewModel();
            var got = await Messages(vm, () =>
            {
                vm.grd = new UC_DataGrid();
                vm.Init();
                vm.ImportDeptModel.SelectFile = file;
                typeof(ImportDeptViewModel).GetMethod("ReadExcel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(vm, new object[] { file });
                for (int i = 0; i < 3; i++) vm.NextCommand.Execute(null);
            });
            return (got, vm.ImportDeptModel.TabSelectedIndex);
        }
        var (refused, step) = await Import("");
        Assert.Contains(refused, m => (m.Data as MessageInfo)?.Text?.Contains("部门全称不能为空") == true);
        Assert.Equal(1, step);

        var (done, _) = await Import("Sales-East");
        Assert.Contains(done, m => m.Command == CESEnum_WinMessageCommand.OK);
        var repo = new ESDeptRepo();
        repo.Connect(Global.g_connState);
        var depts = repo.GetList(-1, "").Cast<ESDept>().ToList();
        Assert.Equal(depts.Single(d => d.Name == "Sales").Id, depts.Single(d => d.Name == "East").SuperId);
    }

    /// <summary>frm_ImportUser's three steps over an Excel file of two users: refused while the second
    /// row has no department (the import's own row check), imported once it has one (a department under another); then the main
    /// window's user and department exports.</summary>
    [Fact]
    public async Task AnExcelFileOfUsersIsImportedWithItsBadRowReportedThenExported()
    {
        Install("es_console_import");
        // The window lists the applications to import from; one exists.
        SyncServerTests.Sql("es_console_import", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1')");
        string file = Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "users.xlsx");
        async Task<List<WinMessage>> Import(string secondDept)
        {
            // The columns of the window's template (SaveTmp).
            var sheet = new System.Data.DataTable("User");
            foreach (string c in ("姓名,显示名,登录名,部门,部门编号,密码,手机,电子邮件,微信号,角色,是否是LDAP账户,电子签章,部门全称,只能从以下IP登录,不能多点同时登录,登录后自动中断已有连接," +
                "不允许用户自己修改口令,不允许设置代理人,登录时需要短信验证码验证,企业微信账号,钉钉UserId,飞书UserId,登录时需要邮件验证码验证,状态").Split(','))
                sheet.Columns.Add(c);
            sheet.Rows.Add("Li", "Li", "li", "Sales", "S1", "Pw-1", "", "", "", "", "", "", "Sales");
            sheet.Rows.Add("Wang", "Wang", "wang", "East", "S2", "Pw-2", "", "", "", "", "", "", secondDept);
            new ExcelOperator().Export(sheet, file);
            var vm = new ImportUserViewModel();
            return await Messages(vm, () =>
            {
                vm.grd = new UC_DataGrid();
                vm.Init();
                // What the file picker leaves: the file named and read.
                vm.ImportUserModel.SelectFile = file;
                typeof(ImportUserViewModel).GetMethod("ReadExcel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(vm, new object[] { file });
                for (int i = 0; i < 3; i++) vm.NextCommand.Execute(null);
            });
        }
        var repo = new ESUserRepo();
        repo.Connect(Global.g_connState);

        var refused = await Import("");
        Assert.Contains(refused, m => (m.Data as MessageInfo)?.Text == "部门全称不能为空");
        Assert.DoesNotContain(refused, m => m.Command == CESEnum_WinMessageCommand.OK);
        Assert.Null(repo.GetOne("li", CESEnum_KeyName.KeyName_login));

        Assert.Contains(await Import("Sales-East"), m => m.Command == CESEnum_WinMessageCommand.OK);
        Assert.Equal("East", repo.GetOne("wang", CESEnum_KeyName.KeyName_login)?.DeptName);

        File.Delete(file);
        var main = new MainViewModel();
        await Messages(main, () => typeof(MainViewModel).GetMethod("ExportUser", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
            new[] { typeof(string) }).Invoke(main, new object[] { file }));
        var rows = new ImportUserViewModel().ExcelToDataTable(file, "", true).Rows.Cast<System.Data.DataRow>();
        Assert.Equal(new[] { "li|Sales", "wang|East" }, rows.Select(r => r[2] + "|" + r[3]).OrderBy(x => x));

        // The department export, without the company's top department.
        await Messages(main, () => typeof(MainViewModel).GetMethod("ExportDepts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(main, new object[] { file }));
        rows = new ImportUserViewModel().ExcelToDataTable(file, "", true).Rows.Cast<System.Data.DataRow>();
        Assert.Equal(new[] { "Sales", "Sales-East" }, rows.Select(r => r[3].ToString()).OrderBy(x => x));
    }

    /// <summary>frm_ImportUser over two users whose department numbers differ but whose department full name
    /// is the same (the default match): the department is made once and both users go into it.</summary>
    [Fact]
    public async Task UsersOfTwoDepartmentNumbersWithOneFullNameAreImportedIntoOneDepartment()
    {
        Install("es_console_import2");
        SyncServerTests.Sql("es_console_import2", "insert into essystem.ES_Application (AppId, AppName, Db) values (1, 'App1', 'ESApp1')");
        string file = Path.Combine(Directory.CreateTempSubdirectory("import2").FullName, "users.xlsx");
        var sheet = new System.Data.DataTable("User");
        foreach (string c in ("姓名,显示名,登录名,部门,部门编号,密码,手机,电子邮件,微信号,角色,是否是LDAP账户,电子签章,部门全称,只能从以下IP登录,不能多点同时登录,登录后自动中断已有连接," +
            "不允许用户自己修改口令,不允许设置代理人,登录时需要短信验证码验证,企业微信账号,钉钉UserId,飞书UserId,登录时需要邮件验证码验证,状态").Split(','))
            sheet.Columns.Add(c);
        sheet.Rows.Add("Li", "Li", "li", "Sales", "S1", "Pw-1", "", "", "", "", "", "", "Sales");
        sheet.Rows.Add("Wang", "Wang", "wang", "Sales", "S2", "Pw-2", "", "", "", "", "", "", "Sales");
        new ExcelOperator().Export(sheet, file);
        var vm = new ImportUserViewModel();
        var got = await Messages(vm, () =>
        {
            vm.grd = new UC_DataGrid();
            vm.Init();
            vm.ImportUserModel.SelectFile = file;
            typeof(ImportUserViewModel).GetMethod("ReadExcel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(vm, new object[] { file });
            for (int i = 0; i < 3; i++) vm.NextCommand.Execute(null);
        });
        Assert.Contains(got, m => m.Command == CESEnum_WinMessageCommand.OK);
        var repo = new ESUserRepo();
        repo.Connect(Global.g_connState);
        Assert.Equal("Sales", repo.GetOne("wang", CESEnum_KeyName.KeyName_login)?.DeptName);
    }

    [Fact]
    public void HelpPrintsTheCommandsAndExitsWithZero()
    {
        string dll = typeof(LoginViewModel).Assembly.Location;
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --help") { RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("reg | register", output);
        Assert.Contains("import <", output);
    }
}
