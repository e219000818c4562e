using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CLDBCommon;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using DorreRen.Views;
using DorreRen.Public;

namespace DorreRen;

public class frmSys_DBChoice : frm_Base
{
    public frmSys_DBChoice()
    {
        InitializeComponent();
        frmSys_DBChoiceViewModel viewModel = new frmSys_DBChoiceViewModel(this);
        this.DataContext = viewModel;
        this.Opened += Window_Opened;
        return;
    }

    protected override void DoOperate(WinMessage winMessage) {}

    /// <summary>
    /// 显示并返回用户的选择结果
    /// </summary>
    /// <param name="owner">父窗口</param>
    /// <param name="sBakPath">备份目录路径</param>
    /// <param name="dbmsType">数据库类型</param>
    /// <returns>用户选择结果，包含对话框结果、是否保留、备份状态和备份路径</returns>
    public async Task<frmSys_DBChoiceResult> ShowAndReturn(
        Window owner, string sBakPath, DBMSTypes dbmsType)
    {
        // 设置属性值
        ((frmSys_DBChoiceViewModel)this.DataContext).m_sBakPath = sBakPath;
        ((frmSys_DBChoiceViewModel)this.DataContext).m_iDBType = dbmsType;
        
        // 等待窗口关闭并获取结果
        await this.ShowDialog(owner);
        
        return new frmSys_DBChoiceResult(DialogResult,
            ((frmSys_DBChoiceViewModel)this.DataContext).m_bKeepDB,
            ((frmSys_DBChoiceViewModel)this.DataContext).m_bBackupDB,
            ((frmSys_DBChoiceViewModel)this.DataContext).m_sBakPath);
    }

    private void Window_Opened(object sender,EventArgs e)
    {
        if (DataContext is frmSys_DBChoiceViewModel vm)
        {
            vm.frmSys_DBChoice_Load();
        }
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent([System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")] bool loadXaml = true)
    {
        if (loadXaml) {
            AvaloniaXamlLoader.Load(this);
        }
    }

    public record frmSys_DBChoiceResult(DialogResult dialogResult, bool KeepDb, bool BackupDb, string BakPath);
}
