using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorreRen.Models;
using DorreRen.Public;
using ESSvcMgr.ViewModels;
using Xunit;

/// <summary>The service manager's view model against the machine's own systemctl (no systemd here: every call fails).</summary>
public class SvcMgrTests
{
    static MainWindowViewModel NewVm()
    {
        var vm = new MainWindowViewModel();
        vm.Init();
        // Picks the entry by its display name, whether or not systemctl listed it.
        vm.ServiceListSelected = new ComboBoxKeyValue("Excel服务器", "Excel服务器");
        return vm;
    }

    [Fact]
    public async Task StatusRefreshShowsStoppedService()
    {
        await AvaloniaTestApp.Session.Dispatch(() =>
        {
            var vm = NewVm();
            vm.ServiceChanged();
            Assert.Equal("已停止", vm.StatusMsg);
            Assert.Equal("启动", vm.BtnStartStopText);
            Assert.True(vm.StartStopEnabled);
            Assert.False(vm.RestartEnabled);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task StartFailsWithTheCommandsOwnErrorAndStatusStaysStopped()
    {
        string output = Service.ExecuteBashCommand("sudo systemctl start ES_Server");
        Assert.Matches("(?i)not found|failed", output);
        Assert.False(Service.Start("ES_Server"));

        await AvaloniaTestApp.Session.Dispatch(async () =>
        {
            var vm = NewVm();
            vm.StartStopCommand.Execute(null);
            Assert.False(vm.PnlEnable);
            for (int i = 0; i < 200 && !vm.PnlEnable; i++) await Task.Delay(50);
            Assert.True(vm.PnlEnable);
            Assert.Equal("已停止", vm.StatusMsg);
            return true; // a body returning a value is run to its end on the UI thread
        }, CancellationToken.None);
    }

    [Fact]
    public async Task ShowLogOpensTheServiceLogBesideTheProgram()
    {
        // xdg-open is the desktop's opener; a stand-in on PATH records the path it is given.
        string dir = Directory.CreateTempSubdirectory("xdg").FullName, rec = Path.Combine(dir, "arg");
        File.WriteAllText(Path.Combine(dir, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {rec}\n");
        File.SetUnixFileMode(Path.Combine(dir, "xdg-open"), (UnixFileMode)0b111_101_101);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            await AvaloniaTestApp.Session.Dispatch(() => NewVm().ShowLogCommand.Execute(null), CancellationToken.None);
            for (int i = 0; i < 100 && (!File.Exists(rec) || new FileInfo(rec).Length == 0); i++) Thread.Sleep(50);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_Server.log"), File.ReadAllText(rec).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
