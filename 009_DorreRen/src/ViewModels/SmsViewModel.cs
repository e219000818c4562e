/*
 * Backs an SMS settings dialog: it fills the combo-box lists, loads one stored setting record
 * through RenteRelSettingRepo into SmsModel, and on Ok validates the form, copies it back into
 * that same record and saves it. Init must run first, because it builds the lists and loads the
 * record that later handlers read and write. Test sending is gated: InitTest validates and may ask
 * to stop the ES_SMCServer service, AfterConfirm configures the HTTP sender and marks the state
 * initialised, and only then does SendSMC send one message. The URL-building form reports back
 * through AfterMakeUrl, which changes the record only in memory until Ok saves it.
 */
using System;
using System.Linq;

using DorreRen.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
namespace DorreRen.ViewModels;

public partial class SmsViewModel : ViewModelBase
{
    /// <summary>
    /// Must be assigned before Init runs with an empty stored PlatformInfo, and before
    /// AfterMakeUrl, since InitGrdSmsVar and AfterMakeUrl call methods on it without a null check.
    /// </summary>
    public UC_DataGrid grdSmsVar;
    private RenteRelHttpSender m_oSmsHttpSender; // 平台发送对象
    private cRenteRelSetting m_oRenteRelSetting; // 属性实体类
    private RenteRelSettingRepo m_oRenteRelSettingRepo; // 属性仓库类
    /// <summary>
    /// Handshaking value: set to 2 on first load or read from the record, then written back
    /// unchanged by Ok; nothing else in this class alters it.
    /// </summary>
    private int m_iFlow;
    /// <summary>
    /// m_bUpdate and m_bInited gate SendSMC: sending needs m_bInited true and m_bUpdate false, a
    /// state only AfterConfirm produces.
    /// </summary>
    private Boolean m_bUpdate;
    private Boolean m_bInited;
    [ObservableProperty]
    private SmsModel _SmsModel = new();
    public SmsViewModel()
    { 
    }
    /// <summary>
    /// Order matters: the sender-type list and combo lists must exist before LoadPropertySettings
    /// selects entries from them by index or value.
    /// </summary>
    public void Init()
    {
        try
        {
            // With key 1 as the only entry, IsUseSmsModem returns false for this list, so the
            // platform (URL) branches of Valid, AfterConfirm and SendSMC are the ones taken.
            SmsModel.SmsSenderTypeList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString(ResLocal.idMsgI41362, "短信猫方式")));
            SmsModel.SmsSenderTypeListSelected = SmsModel.SmsSenderTypeList[0];
            InitPropertySettings();
            LoadPropertySettings();
            if (string.IsNullOrEmpty(m_oRenteRelSetting.PlatformInfo))
            {
                InitGrdSmsVar();
            }

            // Both flags are cleared, so a test send always needs a fresh InitTest after the
            // dialog opens.
            m_bUpdate = false;
            m_bInited = false;
        }
        catch (Exception ex)
        {
            this.ShowErrorMessage(ex.Message);
        }
    }
    // 初始化组合框数据
    private void InitPropertySettings()
    {
        // Keys run 0..15 for Com1..Com16; the stored CommPort is one higher than the key.
        for(int i = 1; i <= 16; i++)
        {
            SmsModel.PortList.Add(new ComboBoxKeyValue(i - 1, "Com" + i.ToString()));
        }
        SmsModel.PortListSelected = SmsModel.PortList[0];
        // 波特率
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(0, "110"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(1, "300"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(2, "600"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(3, "1200"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(4, "2400"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(5, "4800"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(6, "9600"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(7, "14400"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(8, "19200"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(9, "28800"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(10, "38400"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(11, "56000"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(12, "57600"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(13, "115200"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(14, "128000"));
        SmsModel.SpeedList.Add(new ComboBoxKeyValue(15, "256000"));
        // Speeds are later found by their text value, not by key, so lookups depend on these exact
        // strings.
        SmsModel.SpeedListSelected = SmsModel.SpeedList[0];
        // 保持时间单位
        SmsModel.KeepTimeUnitList.Add(new ComboBoxKeyValue(0,ResourceControl.LoadResString(ResLocal.idMsgI41334, "")));
        SmsModel.KeepTimeUnitList.Add(new ComboBoxKeyValue(1,ResourceControl.LoadResString(ResLocal.idMsgI41335, "")));
        SmsModel.KeepTimeUnitListSelected = SmsModel.KeepTimeUnitList[0];
    }
    // 加载平台属性
    private void LoadPropertySettings()
    {
        m_oRenteRelSettingRepo = new RenteRelSettingRepo();
        m_oRenteRelSettingRepo.Connect(Global.g_connState, "", "");
        m_oRenteRelSetting = m_oRenteRelSettingRepo.GetOne();
        // On a repository error the method stops before touching SmsModel, leaving the defaults
        // from InitPropertySettings.
        if (m_oRenteRelSettingRepo.ErrNumber != 0)
        {
            this.ShowErrorMessage(m_oRenteRelSettingRepo.ErrDescription);
            return;
        }
            
        // An empty Settings string marks a record never saved from this dialog, so defaults are
        // applied instead of stored values.
        if (string.IsNullOrEmpty(m_oRenteRelSetting.Settings))           //初次加载短信设置界面
        {
            SmsModel.SpeedListSelected = SmsModel.SpeedList.FirstOrDefault(o => o.value.ToString() == "9600");
            SmsModel.IfUse = true;
            SmsModel.ModemGSMChecked = true;
            SmsModel.RegionCode ="86";
            m_iFlow = 2;
            // Returning here also skips the URL, success flag, encoding and login fields below, so
            // they stay at SmsModel's initial values.
            return;
        }
        else
        {
            SmsModel.ModemGSMChecked = (m_oRenteRelSetting.ModemType == CESEnum_ModemType.eGSM);
            // SetControlState picks a speed from the modem type, but the next lines override it
            // with the stored speed whenever that speed is in the list.
            SetControlState();
            String sSettings = m_oRenteRelSetting.Settings;
            // Settings has the form written by Ok, e.g. "9600,N,8,1", whose text before the first
            // comma, "9600", selects the speed; a value with no comma makes Substring throw, which
            // Init's catch reports.
            SmsModel.SpeedListSelected = SmsModel.SpeedList.FirstOrDefault(o => o.value.ToString() == sSettings.Substring(0, sSettings.IndexOf(",")));
            // Stored ports are 1-based: CommPort 3 selects index 2, "Com3".
            SmsModel.PortListSelected = SmsModel.PortList[m_oRenteRelSetting.CommPort - 1];
            m_iFlow = m_oRenteRelSetting.HandShaking;
            SmsModel.SMSCCode = m_oRenteRelSetting.SmsCCode;
            SmsModel.IfUse = m_oRenteRelSetting.IfUse;
            SmsModel.RegionCode = m_oRenteRelSetting.RegionCode;
            SmsModel.KeepTimeUnitListSelected = SmsModel.KeepTimeUnitList[m_oRenteRelSetting.KeepTimeUnit];
            // A stored KeepTime of 0 or less is shown as the keep-time option unchecked.
            if (m_oRenteRelSetting.KeepTime > 0)
            {
                SmsModel.KeepTimeChecked = true;
                SmsModel.KeepTime = m_oRenteRelSetting.KeepTime.ToString();
            }
            else
                SmsModel.KeepTimeChecked = false;
            SmsModel.Space = m_oRenteRelSetting.TimeSpace.ToString();
            SmsModel.MaxNum = m_oRenteRelSetting.MaxNum.ToString();
            // A stored type the list does not hold, such as 0 (modem), keeps the entry Init selected.
            SmsModel.SmsSenderTypeListSelected = SmsModel.SmsSenderTypeList.FirstOrDefault(o => o.key.ToString() == m_oRenteRelSetting.SmsSenderType.ToString()) ?? SmsModel.SmsSenderTypeListSelected;

        }

        SmsModel.Url = m_oRenteRelSetting.SendSmsToUrl;
        SmsModel.SuccessFlag = m_oRenteRelSetting.SuccessFlag;
        SmsModel.EncodeUrlChecked = m_oRenteRelSetting.EncodeUrl;
        SmsModel.SmsLoginChecked = m_oRenteRelSetting.SmsLogin;
    }
    // GSM猫 CDMA猫
    private void SetControlState()
    {
        // Only the two modem types change the speed: GSM selects 9600 and CDMA 115200; any other
        // value leaves the selection as it was.
        switch (m_oRenteRelSetting.ModemType)
        {
            case CESEnum_ModemType.eGSM:
                SmsModel.SpeedListSelected = SmsModel.SpeedList.FirstOrDefault(o => o.value.ToString() == "9600");
                break;
            case CESEnum_ModemType.eCDMA:
                SmsModel.SpeedListSelected = SmsModel.SpeedList.FirstOrDefault(o => o.value.ToString() == "115200");
                break;
        }
    }
    /// <summary>
    /// Builds a two-column help grid listing the {mobile} and {content} placeholders that a plain
    /// URL template may contain.
    /// </summary>
    private void InitGrdSmsVar()
    {
        grdSmsVar.ClearCols();
        grdSmsVar.AddCol(ResourceControl.LoadResString(ResLocal.idMsgI41363, "变量名"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        grdSmsVar.AddCol(ResourceControl.LoadResString(ResLocal.idMsgI41364, "表示含义"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        grdSmsVar.SetRow(0, new object[] { "{mobile}", ResourceControl.LoadResString(ResLocal.idMsgI41365, "手机号") }); 
        grdSmsVar.SetRow(1, new object[] { "{content}", ResourceControl.LoadResString(ResLocal.idMsgI41366, "短信内容") }); 
    }

    #region Events
    private bool IsUseSmsModem()
    {
        // A missing selection counts as platform mode; key 0 is the only value treated as the
        // modem.
        if (SmsModel.SmsSenderTypeListSelected == null) return false;
        return int.Parse(SmsModel.SmsSenderTypeListSelected.key.ToString()) == 0;
    }
    public void SmsSenderTypeSelectionChanged()
    {
        // Modem and receive panels are shown only for key 0; the platform panel is shown
        // otherwise.
        SmsModel.SmsModemVisible = IsUseSmsModem();
        SmsModel.SmsPlatformVisible = !IsUseSmsModem();
        SmsModel.ReceiveVisible = IsUseSmsModem();
    }

    public void ModemCheckedChanged(bool isChecked)
    {
        // Guards calls arriving before LoadPropertySettings has produced a record.
        if (m_oRenteRelSetting == null) return;
        m_oRenteRelSetting.ModemType = isChecked ? CESEnum_ModemType.eGSM : CESEnum_ModemType.eCDMA;
        SetControlState();
    }

    /// <summary>
    /// Marks the settings as edited, which blocks SendSMC until AfterConfirm clears the flag.
    /// </summary>
    public void SetUpdate()
    {
        m_bUpdate = true;
    }
    [RelayCommand]
    internal void Ok()
    {
        // Validation runs only when SMS use is enabled; a disabled setup is saved as entered, and
        // any int.Parse failure below is caught and shown.
        if (SmsModel.IfUse && !Valid()) return;

        try
        {
            m_oRenteRelSetting.SmsCCode = ClearSpaceChar(SmsModel.SMSCCode);
            // Turns the 0-based list key back into the stored 1-based port, e.g. key 2 becomes 3.
            m_oRenteRelSetting.CommPort = int.Parse(SmsModel.PortListSelected.key.ToString()) + 1;
            // Produces the "speed,N,8,1" form that LoadPropertySettings splits on its first comma.
            m_oRenteRelSetting.Settings = SmsModel.SpeedListSelected.value.ToString() + ",N,8,1";
            m_oRenteRelSetting.HandShaking = m_iFlow;
            m_oRenteRelSetting.MaxLen = 70;
            m_oRenteRelSetting.IfUse = SmsModel.IfUse;
            m_oRenteRelSetting.RegionCode = SmsModel.RegionCode.Trim();
            m_oRenteRelSetting.SmsLogin = SmsModel.SmsLoginChecked;
            if (SmsModel.KeepTimeChecked)
            {
                int tKeepTime;
                // A blank keep time is stored as 0, which on reload shows the option unchecked.
                tKeepTime = string.IsNullOrEmpty(SmsModel.KeepTime.Trim()) ? 0 : int.Parse(SmsModel.KeepTime.Trim()); // 保持时间
                m_oRenteRelSetting.KeepTime = tKeepTime;
                m_oRenteRelSetting.KeepTimeUnit = int.Parse(SmsModel.KeepTimeUnitListSelected.key.ToString());
            }
            else
            {
                m_oRenteRelSetting.KeepTime = 0;
                m_oRenteRelSetting.KeepTimeUnit = 0;
            }

            if (string.IsNullOrEmpty(SmsModel.Space.Trim()))
                m_oRenteRelSetting.TimeSpace = 0;
            else
                m_oRenteRelSetting.TimeSpace = int.Parse(SmsModel.Space.Trim());

            if (string.IsNullOrEmpty(SmsModel.MaxNum.Trim()))
                m_oRenteRelSetting.MaxNum = 0;
            else
                m_oRenteRelSetting.MaxNum = int.Parse(SmsModel.MaxNum.Trim());
            if (SmsModel.ModemGSMChecked)
                m_oRenteRelSetting.ModemType = CESEnum_ModemType.eGSM;
            else
                m_oRenteRelSetting.ModemType = CESEnum_ModemType.eCDMA;
            m_oRenteRelSetting.SmsSenderType = int.Parse(SmsModel.SmsSenderTypeListSelected.key.ToString());
            m_oRenteRelSetting.SendSmsToUrl = SmsModel.Url.Trim();
            m_oRenteRelSetting.SuccessFlag = SmsModel.SuccessFlag.Trim();
            m_oRenteRelSetting.EncodeUrl = SmsModel.EncodeUrlChecked;
            // Overwrites the earlier SmsLogin assignment, so login is saved as on only when SMS
            // use is also enabled.
            m_oRenteRelSetting.SmsLogin = m_oRenteRelSetting.IfUse && SmsModel.SmsLoginChecked;
            var oRenteRelSettingRepo = new RenteRelSettingRepo();
            oRenteRelSettingRepo.Connect(Global.g_connState, "", "");
            if(!oRenteRelSettingRepo.Save(m_oRenteRelSetting))
            {
                this.ShowErrorMessage(oRenteRelSettingRepo.ErrDescription);
                return;
            }
            // Reached only after a successful save; on failure the dialog stays open with the
            // repository's message.
            SendWinMessageOk();
        }
        catch(Exception ex) 
        {
            this.ShowErrorMessage(ex.Message);
        }

    }
    private bool Valid() 
    {
        if (IsUseSmsModem()) // 是否使用短信猫
        {
            if (SmsModel.ModemGSMChecked && string.IsNullOrEmpty(SmsModel.SMSCCode.Trim()))
            {
                // Each failed check switches to the tab that holds the field (0 or 2) before
                // showing its message.
                SmsModel.TabSelectedIndex = 0;
                this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41322, ""));
                return false;
            }

            // Normalises a blank keep time to "0" in the model itself, so the numeric check below
            // passes for it.
            if (string.IsNullOrEmpty(SmsModel.KeepTime.Trim()))
                SmsModel.KeepTime = "0";
            if (SmsModel.KeepTimeChecked && !Global.IsNumeric(SmsModel.KeepTime.Trim()))
            {
                SmsModel.TabSelectedIndex = 2;
                this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41336, ""));
                return false;
            }
            if (string.IsNullOrEmpty(SmsModel.RegionCode.Trim()) || !Global.IsNumeric(SmsModel.RegionCode.Trim()))
            {
                SmsModel.TabSelectedIndex = 0;
                this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41332, ""));
                return false;
            }
        }
        else
        {
            if (string.IsNullOrEmpty(SmsModel.Url.Trim()))
            {
                SmsModel.TabSelectedIndex = 0;
                this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41367, ""));
                return false;
            }

        }
        // Interval and maximum count apply in both modes and may be left blank, which Ok stores as
        // 0.
        if (!string.IsNullOrEmpty(SmsModel.Space.Trim()) && !Global.IsNumeric(SmsModel.Space.Trim()))
        {
            SmsModel.TabSelectedIndex = 2;
            this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41348, ""));
            return false;
        }
        if ( !string.IsNullOrEmpty(SmsModel.MaxNum) && !Global.IsNumeric(SmsModel.MaxNum.Trim()))
        {
            SmsModel.TabSelectedIndex = 2;
            this.ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41349, ""));
            return false;
        }
        return true;
    }
    private string ClearSpaceChar(string str)
    {
        // Trims the ends and removes every CR and LF, e.g. " 123\r\n45 " becomes "12345".
        str = str.Trim();
        str = str.Replace('\n'.ToString(), "");
        str = str.Replace('\r'.ToString(), "");
        return str;
    }
    [RelayCommand]
    private void MakeUrl() 
    {
        // Passes the current platform description so the form can start from it; its result
        // returns through AfterMakeUrl.
        SendWinMessageOpenFrom(typeof(frm_SmsMakeUrl),  m_oRenteRelSetting.PlatformInfo);
    }
    // frm_SmsMakeUrl完成后
    public void AfterMakeUrl(string platformInfo,string url, string successFlag, bool encodeUrl)
    {
        // Updated only in memory; it is persisted when Ok saves the record.
        m_oRenteRelSetting.PlatformInfo = platformInfo;
        // An empty platform description means a plain URL template, so the placeholder grid is
        // shown; otherwise its columns are cleared.
        if (string.IsNullOrEmpty(platformInfo))
        {
            InitGrdSmsVar();
        }
        else
        {
            grdSmsVar.ClearCols();
        }
        SmsModel.Url = url;
        SmsModel.SuccessFlag = successFlag;
        SmsModel.EncodeUrlChecked = encodeUrl;
    }
    [RelayCommand]
    private void InitTest() 
    {
        if (!Valid()) return;
        // While the service runs, only a confirmation is requested and AfterConfirm is not called
        // from here.
        if (Service.CheckServiceRunning("ES_SMCServer"))
        {
            SendWinConfirmMessage(ResourceControl.LoadResString(ResLocal.idMsgI41326, "短信服务在运行中，不能进行测试，要停止短信服务进行测试吗？"), "", ButtonEnum.YesNo, Icon.Question);
            return;
        }
        AfterConfirm(false);
    }
     
    public void AfterConfirm(bool stopService)
    {
        try
        {
            // The service is stopped only when the caller passes true; the test setup then
            // proceeds the same way.
            if (stopService) Service.Stop("ES_SMCServer");
            SmsModel.InitTestEnabled = false;
            if (!IsUseSmsModem())
            {
                // The sender is created once and reused, but its settings are refreshed from the
                // current form values on every call, not from the saved record.
                if (m_oSmsHttpSender == null) m_oSmsHttpSender = new RenteRelHttpSender();
                m_oSmsHttpSender.SendSmsToUrl = SmsModel.Url.Trim();
                m_oSmsHttpSender.SuccessFlag = SmsModel.SuccessFlag.Trim();
                m_oSmsHttpSender.EncodeUrl = SmsModel.EncodeUrlChecked;
                m_oSmsHttpSender.PlatformInfo = m_oRenteRelSetting.PlatformInfo;
                ShowSuccessMessage(ResourceControl.LoadResString(ResLocal.idMsgI41327, "初始化成功。"));
                // This is the only place m_bInited becomes true, and it follows the sender's
                // creation, so SendSMC can rely on m_oSmsHttpSender being set.
                m_bInited = true;
                m_bUpdate = false;
            }
        }
        catch(Exception ex)
        {
            ShowErrorMessage(ex.Message);
        }
        finally
        {
            // Re-enables the test button whether the setup succeeded or threw.
            SmsModel.InitTestEnabled = true;
        }
    }
    [RelayCommand]
    private void SendSMC() 
    {
        if (!Valid()) return;
        // Edits since the last test, or no test at all, block sending until InitTest succeeds
        // again.
        if (m_bUpdate || !m_bInited) // 修改过短信设置 或 未测试
        {
            ShowInfoMessage(ResourceControl.LoadResString(ResLocal.idMsgI41328, ""));
            return;
        }
        string sMsg = SmsModel.Msg.Trim();
        if (string.IsNullOrEmpty(sMsg))
        {
            ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41329, ""));
            return;
        }
        // The phone number is checked before trimming, so a value of only spaces passes here and
        // is sent as an empty string.
        if (string.IsNullOrEmpty(SmsModel.RecPhone))
        {
            ShowErrorMessage(ResourceControl.LoadResString(ResLocal.idMsgI41330, ""));
            return;
        }
        string sRecPhone = SmsModel.RecPhone.Trim();

        // 平台发送短信息 
        if(!IsUseSmsModem())  //如不使用短信猫
        {
            // On failure the sender's own error text is shown and no success message follows.
            if (!m_oSmsHttpSender.SendOneMsg(sRecPhone, sMsg))
            {
                this.ShowErrorMessage (m_oSmsHttpSender.ErrDescription);
                return;
            }
            ShowInfoMessage(ResourceControl.LoadResString(ResLocal.idMsgI41338, "发送短信成功"));
        }
    }
    [RelayCommand]
    private void Recv() { }
    [RelayCommand]
    private void Cancel() 
    {
        // Closes the dialog without saving; changes made in SmsModel or in the record by
        // AfterMakeUrl are not persisted.
        SendWinMessageCancel();
    }
    #endregion Events

}
