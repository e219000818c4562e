using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;
using Xunit;

/// <summary>The console's system, security and service settings (009), each through the window's view model
/// as the main window opens it, against an ESSystem installed as in ConsoleTests.</summary>
[Collection("server.ini")]
public class ConsoleSettingsTests
{
    [Fact]
    public async Task SystemOptionsAreSavedAndReadBack()
    {
        ConsoleTests.Install("es_console_sysopt");
        Global.GetSysOption();
        SysOptionViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var f = new frm_SysOption();
            vm = (SysOptionViewModel)f.DataContext;
            vm.grd = f.FindControl<UC_DataGrid>("grd");
            vm.grdDirectSql = f.FindControl<UC_DataGrid>("grdDirectSql");
            vm.Init();
            vm.SysOptionModel.ChkTitleChecked = true;
            vm.SysOptionModel.TitleText = "Test title";
            vm.SysOptionModel.ChkRegUserChecked = true;
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);

        var repo = new ESSysSettingRepo();
        repo.Connect(Global.g_connState, "", "");
        var back = repo.GetOption();
        Assert.True(back.HasLoginTitle);
        Assert.Equal("Test title", back.LoginTitle);
        Assert.Equal(Global.m_oSysSetting.RegUserEnabled, back.RegUserEnabled);
    }

    /// <summary>frm_Sms over stored modem settings (sender type 0, as the web's SMS settings save a modem):
    /// the window shows them, and its OK keeps them.</summary>
    [Fact]
    public async Task StoredModemSmsSettingsAreShownAndKept()
    {
        ConsoleTests.Install("es_console_sms");
        var repo = new VeltaTra.RenteRelSettingRepo();
        repo.Connect(Global.g_connState, "", "");
        var opt = repo.GetOne();
        (opt.IfUse, opt.SmsSenderType, opt.CommPort, opt.Settings, opt.RegionCode) = (true, 0, 3, "115200,N,8,1", "86");
        opt.SendSmsToUrl = "http://127.0.0.1/sms?m={mobile}&c={content}";
        Assert.True(repo.Save(opt), repo.ErrDescription);
        SmsViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var f = new frm_Sms();
            vm = (SmsViewModel)f.DataContext;
            vm.grdSmsVar = f.FindControl<UC_DataGrid>("grdSmsVar");
            vm.Init();
        }, CancellationToken.None);
        Assert.Equal("86", vm.SmsModel.RegionCode);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);
        var back = repo.GetOne();
        Assert.Equal((3, "115200,N,8,1", true), (back.CommPort, back.Settings, back.IfUse));
    }

    /// <summary>frm_Ini opens with server.ini's database port and account; a product the user picks
    /// brings its own defaults.</summary>
    [Fact]
    public async Task SystemSettingsShowTheStoredDatabaseSettings()
    {
        ConsoleTests.Install("es_console_ini");
        Global.GetSysOption();
        string opened = null, picked = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var f = new frm_Ini();
            var m = ((IniViewModel)f.DataContext).IniModel;
            opened = m.DBPort + "|" + m.Uid;
            m.DBProductSelected = m.DBProductSource[1];
            picked = m.DBPort + "|" + m.Uid;
        }, CancellationToken.None);
        Assert.Equal($"{TestDb.Port}|postgres", opened);
        Assert.Equal("54321|system", picked);
    }

    [Fact]
    public async Task PasswordPolicyIsSavedAndThenEnforcedOnAPasswordChange()
    {
        ConsoleTests.Install("es_console_safepwd");
        Global.GetSysOption();
        SafePwdViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            vm = new SafePwdViewModel();
            vm.SafePwdModel.PwdMinLenChecked = true;
            vm.SafePwdModel.PwdMinLen = "8";
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);

        var users = new ESUserRepo();
        users.Connect(Global.g_connState, "", "");
        var u = new ES.ESUser { Login = "pwduser", Name = "pwduser", Pwd = "short" };
        Assert.False(users.SaveGlobalUser(ref u));
        u = new ES.ESUser { Login = "pwduser", Name = "pwduser", Pwd = "long-enough-1" };
        Assert.True(users.SaveGlobalUser(ref u), users.ErrDescription);
    }

    /// <summary>frm_SafeAcl's own controls: a limited read/write scope with its role, designers in a
    /// limited scope, saved with the window's 保存 button.</summary>
    [Fact]
    public async Task AclPolicyIsSavedFromItsWindow()
    {
        ConsoleTests.Install("es_console_safeacl");
        frm_SafeAcl f = null;
        object vm = null;
        await AvaloniaTestApp.Session.Dispatch(() => { f = new frm_SafeAcl(); vm = f.DataContext; }, CancellationToken.None);
        T Tagged<T>(string tag) where T : Control => f.GetLogicalDescendants().OfType<T>().First(c => c.Tag as string == tag);
        var sent = await ConsoleTests.Messages(vm, () =>
        {
            Tagged<RadioButton>("52305").IsChecked = true;
            Tagged<CheckBox>("52306").IsChecked = true;
            Tagged<RadioButton>("52310").IsChecked = true;
            var combos = f.GetLogicalDescendants().OfType<ComboBox>().ToList();
            combos[0].SelectedIndex = 1;
            combos[1].SelectedIndex = 2;
            Tagged<Button>("52312").Command.Execute(null);
        });
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);

        var repo = new ESGlobalSafeRepo();
        repo.Connect(Global.g_connState, "", "");
        var r = repo.GetAclRule();
        Assert.Equal((1, 1, 1, 2, 2), (r.RWScope, r.RWDeptSet, r.RWRoleSet, r.DgnScope, r.DgnDeptSet));
    }

    /// <summary>frm_SafeTmp's delete password and its switches are saved to ES_GlobalSafe and shown again.</summary>
    [Fact]
    public async Task TemplateSecurityIsSavedAndShownAgain()
    {
        ConsoleTests.Install("es_console_safetmp");
        var vm = new SafeTmpViewModel();
        vm.SafeTmpModel.DelTmp = true;
        vm.SafeTmpModel.UserPwdChecked = false;
        vm.SafeTmpModel.DelPwd = "del-1";
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);

        var back = new SafeTmpViewModel().SafeTmpModel;
        Assert.True(back.DelTmp);
        Assert.Equal(DBHelper.SM3_Str("del-1"), back.DelPwd);
    }

    [Fact]
    public async Task MailSettingsAreSavedAndATestMailReachesTheServer()
    {
        ConsoleTests.Install("es_console_mail");
        Global.GetSysOption();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(() => Smtp(listener));

        MailViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            vm = new MailViewModel();
            vm.MailModel.SmtpServer = "127.0.0.1";
            vm.MailModel.SmtpPort = port.ToString();
            vm.MailModel.AnonymityChecked = true;
            vm.MailModel.EMAddress = "console@test.local";
            vm.MailModel.UseSmtpChecked = true;
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);
        Assert.Equal(port, Global.GetSmtpSetting().SmtpPort);

        var q = new ESMailQ();
        q.Connect(Global.g_connState, "", "");
        Assert.True(q.SendOneEmail("admin@test.local", "Test mail", "Hello"), q.ErrDescription);
        string data = await received.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("RCPT TO:<admin@test.local>", data);
        Assert.Contains("MAIL FROM:<console@test.local>", data);
        listener.Stop();
    }

    /// <summary>A minimal SMTP listener: answers the test connection, then takes one mail and returns what it got.</summary>
    internal static string Smtp(TcpListener listener)
    {
        var all = new System.Text.StringBuilder();
        while (true)
        {
            using var c = listener.AcceptTcpClient();
            using var s = c.GetStream();
            var r = new StreamReader(s);
            var w = new StreamWriter(s) { NewLine = "\r\n", AutoFlush = true };
            w.WriteLine("220 localhost");
            bool inData = false, mail = false;
            for (string l; (l = r.ReadLine()) != null;)
            {
                all.AppendLine(l);
                if (inData) { if (l == ".") { inData = false; mail = true; w.WriteLine("250 OK"); } continue; }
                string cmd = l.Split(' ')[0].ToUpperInvariant();
                if (cmd == "DATA") { inData = true; w.WriteLine("354 go"); }
                else if (cmd == "QUIT") { w.WriteLine("221 bye"); break; }
                else if (cmd == "EHLO") w.WriteLine("250 localhost");
                else w.WriteLine("250 OK");
            }
            if (mail) return all.ToString();
        }
    }

    [Fact]
    public async Task AnAiModelParameterIsAddedAndListed()
    {
        ConsoleTests.Install("es_console_aimodel");
        AiModelParamViewModel vm = null;
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            vm = new AiModelParamViewModel();
            vm.Init("");
            var name = vm.AiModelParamModel.NameList.FirstOrDefault();
            vm.AiModelParamModel.NameListSelected = name ?? new ComboBoxKeyValue("deepseek", "deepseek");
            vm.AiModelParamModel.ModelName = "test-model";
            vm.AiModelParamModel.BaseUrl = "http://127.0.0.1:1/v1";
            vm.AiModelParamModel.ApiKey = "k";
        }, CancellationToken.None);
        var sent = await ConsoleTests.Messages(vm, () => vm.OkCommand.Execute(null));
        Assert.Contains(sent, m => m.Command == CESEnum_WinMessageCommand.OK);

        var repo = new ESAiModelParamRepo();
        repo.Connect(Global.g_connState, "", "");
        var p = Assert.Single(repo.GetList(false));
        Assert.Equal("test-model", p.model_name);
        Assert.True(p.is_default);
    }
}
