/*
 * Backs a dialog for editing the outgoing mail (SMTP) settings. On construction it builds a list
 * of preset servers from a resource string, reads the stored setting through ESSysSettingRepo and
 * copies it into the bound MailModel. Picking a preset fills the server, port, authentication and
 * SSL fields through SelectionChanged. The Ok command saves the edited fields through the same
 * repository, but first runs a live connection test through ESMailQ when any field that affects
 * sending differs from the setting loaded at start. Init, Ok and SelectionChanged catch any
 * exception and show its message in a box.
 */
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Diagnostics.CodeAnalysis;


namespace DorreRen.ViewModels
{
    public partial class MailViewModel : ViewModelBase
    {
        /// <summary>
        /// 系统基本设置接口
        /// </summary>
        private ESSysSettingRepo m_oSettingRepo;
         /// <summary>
        /// 邮件模型
        /// </summary>
        [ObservableProperty]
        DorreRen.Models.MailModel _MailModel = new DorreRen.Models.MailModel();
        /// <summary>
        /// 邮件设置
        /// </summary>
        private ESSmtpSetting m_oSmtpSetting = new ESSmtpSetting();
        /// <summary>
        /// Presets parsed by LoadSmtpServer, with the custom entry always last.
        /// MailModel.ServerList is filled in the same order, so index i in one list is the same
        /// preset in the other.
        /// </summary>
        private List<InitSmtpServer> m_arrServers = new List<InitSmtpServer>();
        public MailViewModel()
        {
            // Runs all loading in the constructor, so the model is filled before the view binds to
            // it.
            Init();
        }


        /// <summary>
        /// Fills MailModel from the stored setting, and keeps that setting in m_oSmtpSetting as the
        /// snapshot CompareSmtpConfig later checks against.
        /// </summary>
        private void Init()
        {
            try
            {
                string sSmtpServer = "";
                // Must run before the ServerList indexing below, because it appends the entries
                // that line reads.
                LoadSmtpServer();
                m_oSettingRepo = new ESSysSettingRepo();
                m_oSettingRepo.Connect(Global.g_connState, "", "");
                m_oSmtpSetting = m_oSettingRepo.GetSmtp();
                // GetSmtp reports failure through ErrNumber rather than by throwing. On failure
                // the method returns early, leaving MailModel at its defaults and no list entry
                // selected.
                if (m_oSettingRepo.ErrNumber != 0)
                {
                    ShowErrorMessage(m_oSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                    return;
                }
                // With no stored server, the name of the custom entry is used as the value to look
                // for instead.
                if (string.IsNullOrEmpty(m_oSmtpSetting.SmtpServer))
                {
                    sSmtpServer = ResourceControl.LoadResString(36525, "");
                }
                else
                {
                    sSmtpServer = m_oSmtpSetting.SmtpServer;
                }            
                
                // Defaults to the last entry, the custom one, which stays selected when no
                // preset's server equals sSmtpServer.
                MailModel.ServerListSelected = MailModel.ServerList[m_arrServers.Count - 1];
                for (int i=0; i<m_arrServers.Count;i++)
                {
                    // Matches on the server address, not on the display name, and takes the first
                    // preset that matches.
                    if(m_arrServers[i].SmtpServer == sSmtpServer)
                    {
                        MailModel.ServerListSelected = MailModel.ServerList[i];
                        break;
                    }
                }
                MailModel.SmtpServer = m_oSmtpSetting.SmtpServer;
                // A stored port of 0 is shown as "25"; any other value is shown as stored.
                MailModel.SmtpPort = m_oSmtpSetting.SmtpPort != 0 ? m_oSmtpSetting.SmtpPort.ToString() : "25";
                // Maps the stored auth code to the three radio flags: 0 anonymous, 1 basic, 2
                // Windows. Any other code leaves all three unchecked.
                if (m_oSmtpSetting.SmtpAuth == 0)
                {
                    MailModel.AnonymityChecked = true;
                }
                else if (m_oSmtpSetting.SmtpAuth == 1)
                {
                    MailModel.BasicChecked = true;
                }
                else if (m_oSmtpSetting.SmtpAuth == 2)
                {
                    MailModel.WindowsChecked = true;
                }
                MailModel.EMAddress = m_oSmtpSetting.EmailAddress;
                MailModel.NickName = m_oSmtpSetting.NickName;
                MailModel.EMSender = m_oSmtpSetting.EmailAccount;
                MailModel.EMPassword = m_oSmtpSetting.EmailPassword;
                MailModel.SSLChecked = m_oSmtpSetting.UseSSL ? true : false;
                MailModel.SmtpMaxNum = m_oSmtpSetting.SmtpMaxNum.ToString();
                MailModel.UseSmtpChecked = m_oSmtpSetting.UseSmtp;              
            }
            catch(Exception err)
            {
                ShowErrorMessage(err.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }

        /// <summary>
        /// Parses one preset per line in the form name|server|port|auth|ssl, where ssl is true only
        /// for "1". A line with fewer than five fields, or a non-numeric auth, throws. A trailing
        /// newline gives an empty line, which also fails on arrLs[1]. An empty resource gives no
        /// presets, and the custom entry is still appended.
        /// </summary>
        private bool LoadSmtpServer()
        {
            string sServers = ResourceControl.LoadResString(36524, "");
            string[] arrLs;
            InitSmtpServer oServer;
            if (!string.IsNullOrEmpty(sServers))
            foreach (string l in sServers.Split('\n'))
            {
                arrLs = l.Split('|');
                oServer = new InitSmtpServer();
                oServer.ServerName = arrLs[0];
                oServer.SmtpServer = arrLs[1];
                oServer.Port = arrLs[2];
                oServer.Auth = int.Parse(arrLs[3]);
                oServer.UseSSL = arrLs[4] == "1" ? true : false;
                m_arrServers.Add(oServer);
            }
            // The custom entry is appended after the presets, so it is always last, even when the
            // resource gives no presets. Init relies on that position when it selects a default.
            oServer = new InitSmtpServer();
            oServer.ServerName = ResourceControl.LoadResString(36525, "");
            oServer.SmtpServer = "";
            oServer.Port = "0";
            oServer.Auth = 0;
            oServer.UseSSL = false;           
            m_arrServers.Add(oServer);
            for (int i=0; i<m_arrServers.Count; i++)
            {
                // The name serves as both key and value, so SelectionChanged can find a preset by
                // comparing the selected key with ServerName.
                MailModel.ServerList.Add(new ComboBoxKeyValue(m_arrServers[i].ServerName, m_arrServers[i].ServerName));
            }
            return true;
        }

        /// <summary>
        /// Saves the dialog. The connection is tested only when CompareSmtpConfig reports a change,
        /// and a failed test aborts without saving.
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (CompareSmtpConfig())
                {
                    if(!_Test()){return;}                   
                }               
                ESSmtpSetting oSmtp = new ESSmtpSetting();
                oSmtp.SmtpServer = MailModel.SmtpServer.Trim();
                // int.Parse throws on a blank or non-numeric port here. When the settings are
                // unchanged, _Test has not checked the port first, so the catch below shows the
                // parse error.
                oSmtp.SmtpPort = int.Parse(MailModel.SmtpPort.Trim());
                oSmtp.EmailAccount = MailModel.EMSender.Trim();
                oSmtp.EmailPassword = MailModel.EMPassword.Trim();
                oSmtp.EmailAddress = MailModel.EMAddress.Trim();
                oSmtp.NickName = MailModel.NickName.Trim();
                // Only the first checked flag counts. With none checked, SmtpAuth keeps the
                // default of a new ESSmtpSetting.
                if (MailModel.AnonymityChecked)
                {
                    oSmtp.SmtpAuth = 0;
                }
                else if(MailModel.BasicChecked)
                {
                    oSmtp.SmtpAuth = 1;
                }
                else if (MailModel.WindowsChecked)
                {
                    oSmtp.SmtpAuth = 2;
                }
                oSmtp.UseSSL = MailModel.SSLChecked;
                oSmtp.UseSmtp = MailModel.UseSmtpChecked;
                // Unlike the port, the maximum count is never checked by _Test, so a non-numeric
                // value reaches the catch below.
                oSmtp.SmtpMaxNum = int.Parse(MailModel.SmtpMaxNum.Trim());
                // SetSmtp reports failure through its return value and ErrDescription, and the
                // dialog stays open.
                if (!m_oSettingRepo.SetSmtp(oSmtp))
                {
                    ShowErrorMessage(m_oSettingRepo.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                    return;
                }
                SendWinMessageOk("");
            }
            catch (Exception err)
            {
                ShowErrorMessage(err.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }
        /// <summary>
        /// 检查邮件配置是否有改变
        /// </summary>
        /// <returns></returns>
        private bool CompareSmtpConfig()
        {
            // Compares trimmed form values against the untrimmed snapshot, so stored values with
            // surrounding spaces always count as changed. Nickname, UseSmtp and the maximum count
            // are not compared, so editing only those saves without a test.
            if (MailModel.SmtpServer.Trim() != m_oSmtpSetting.SmtpServer)
            {
                return true;
            }
            // Compares text against the stored number. A stored 0 shown as "25" by Init therefore
            // counts as changed even when untouched, and a test is forced.
            if (MailModel.SmtpPort.Trim() != m_oSmtpSetting.SmtpPort.ToString())
            {
                return true;
            }
            // Only checks that the flag for the stored auth code is still set. A stored code other
            // than 0, 1 or 2 never counts as changed here.
            if (m_oSmtpSetting.SmtpAuth == 0)
            {
                if (!MailModel.AnonymityChecked)
                {
                    return true;
                }
            }
            else if (m_oSmtpSetting.SmtpAuth == 1)
            {
                if (!MailModel.BasicChecked) 
                {
                    return true; 
                }
            }
            else if (m_oSmtpSetting.SmtpAuth == 2)
            {
                if (!MailModel.WindowsChecked)
                {
                    return true;
                }
            }
            if (m_oSmtpSetting.UseSSL != MailModel.SSLChecked)
            {
                return true;
            }
            if (MailModel.EMSender.Trim() != m_oSmtpSetting.EmailAccount)
            {
                return true;
            }
            if (MailModel.EMAddress.Trim() != m_oSmtpSetting.EmailAddress)
            {
                return true;
            }
            if (MailModel.EMPassword.Trim() != m_oSmtpSetting.EmailPassword)
            {
                return true;
            }
           
            return false;   
        }

        [RelayCommand]
        private void Cancel()
        {
           SendWinMessageCancel();
        }

        [RelayCommand]
        private void Test()
        {
            // Reports success with a message box; on failure _Test has already shown the error.
            if(_Test())
            {
                ShowSuccessMessage(ResourceControl.LoadResString(36526, ""), "", ButtonEnum.Ok, Icon.Success);
            }
        }

        /// <summary>
        /// 开始测试
        /// </summary>
        private bool _Test()
        {
            // Checks the port before int.Parse below, so a bad port gives a readable message
            // instead of an exception.
            if (!Global.IsNumeric(MailModel.SmtpPort.Trim()))
            {
                ShowErrorMessage("邮箱服务器的端口号必须为数字", "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
            // Builds the same fields Ok saves, except UseSmtp and the maximum count, which the
            // connection test does not use.
            ESSmtpSetting oSmtp = new ESSmtpSetting();
            oSmtp.SmtpServer = MailModel.SmtpServer.Trim();
            oSmtp.SmtpPort = int.Parse(MailModel.SmtpPort.Trim());
            oSmtp.EmailAccount = MailModel.EMSender.Trim();
            oSmtp.EmailPassword = MailModel.EMPassword.Trim();
            oSmtp.EmailAddress = MailModel.EMAddress.Trim();
            oSmtp.NickName = MailModel.NickName.Trim();
            if (MailModel.AnonymityChecked)
            {
                oSmtp.SmtpAuth = 0;
            }
            else if (MailModel.BasicChecked)
            {
                oSmtp.SmtpAuth = 1;
            }
            else if (MailModel.WindowsChecked)
            {
                oSmtp.SmtpAuth = 2;
            }
            oSmtp.UseSSL = MailModel.SSLChecked;
            ESMailQ oMailQ = new ESMailQ();
            // Each test opens a new ESMailQ connection with the global connection state; nothing
            // is saved by the test.
            oMailQ.Connect(Global.g_connState, "", "");
            if (!oMailQ.TestConnect(oSmtp))
            {
                // Prefixes the resource string 36527 to ESMailQ's own error text.
                ShowErrorMessage(ResourceControl.LoadResString(36527, "")+":"+ oMailQ.ErrDescription, "", ButtonEnum.Ok, Icon.Error);
                return false;
            }
        
            return true;   
        }

        [RelayCommand]
        private void Help()
        {
            PubHelper.ShowHelp();
        }   

        /// <summary>
        /// Called by the view when the server list selection changes.
        /// </summary>
        public void SelectionChanged()
        {
            try
            {
                // Clears all three auth flags first, so that only the one chosen below ends up
                // set.
                MailModel.AnonymityChecked = false;
                MailModel.BasicChecked = false;
                MailModel.WindowsChecked = false ;
                // Blanks the fields for the custom entry. The loop below then also matches that
                // entry by its name and overwrites the port with "0". For example, choosing the
                // custom entry ends with server "", port "0", anonymous auth and no SSL.
                if (MailModel.ServerListSelected.key.ToString() == ResourceControl.LoadResString(36525, "")) {
                    MailModel.SmtpServer = "";
                    MailModel.SmtpPort = "";
                    MailModel.AnonymityChecked = true;
                    MailModel.SSLChecked = false ;
                }
                for (int i = 0; i < m_arrServers.Count; i++)
                {
                    InitSmtpServer oServer = m_arrServers[i];
                    // The loop does not stop at the first match, so with duplicate names the last
                    // matching preset wins.
                    if (oServer.ServerName == MailModel.ServerListSelected.key.ToString())
                    {
                        MailModel.SmtpServer = oServer.SmtpServer;
                        MailModel.SmtpPort = oServer.Port;
                        switch (oServer.Auth)
                        {
                            case 0:
                                MailModel.AnonymityChecked = true;                             
                                break;
                            case 1:
                                MailModel.BasicChecked = true;
                                break;
                            case 2:
                                MailModel.WindowsChecked = true;
                                break;
                        }
                        MailModel.SSLChecked = oServer.UseSSL;
                        // Shows the password note only for servers ending in one of these two
                        // domain suffixes; every other match hides it.
                        if (oServer.SmtpServer.EndsWith("163.com") || oServer.SmtpServer.EndsWith("qq.com"))
                        {
                            MailModel.PwdAttentionVisible = true;
                        }
                        else
                        {
                            MailModel.PwdAttentionVisible = false;
                        }
                    }
                }                
            }
            catch (Exception err)
            {
                ShowErrorMessage(err.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }
    }
    /// <summary>
    /// One preset row. Port stays a string because it is copied straight into the text field
    /// MailModel.SmtpPort, and Auth uses the same 0, 1, 2 codes as ESSmtpSetting.SmtpAuth.
    /// </summary>
    internal class InitSmtpServer
    {
        /// <summary>
        /// 服务器名称
        /// </summary>
        public string ServerName = "";
        /// <summary>
        /// SMTP服务器
        /// </summary>
        public string SmtpServer = "";
        /// <summary>
        /// 端口
        /// </summary>
        public string Port = "";
        /// <summary>
        /// 认证方式
        /// </summary>
        public int Auth = 0;
        /// <summary>
        /// SSL登录
        /// </summary>
        public bool UseSSL = false;
       
    }
}
