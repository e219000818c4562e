using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using DorreRen.Views;

namespace DorreRen.ViewModels
{
    public partial class OpIntervalViewModel : ViewModelBase
    {
        /// <summary>
        /// Created in Init and reused by Ok, so Ok depends on Init having run.
        /// </summary>
        private ESSysSettingRepo m_oESSysSettingRepo;
        public UC_DataGrid grd;
        public OpIntervalViewModel()
        {

        }
        public void Init()
        {
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(43101, ""), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString(43102, ""), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);

            grd.AddCol("", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);

            m_oESSysSettingRepo = new ESSysSettingRepo();
            m_oESSysSettingRepo.Connect(Global.g_connState, "", "");

            // Entries are keyed by CESEnum_SysOpInterval. A repository error ends Init with only
            // the columns in place.
            var oData = m_oESSysSettingRepo.GetSysOpInteval();
            if (m_oESSysSettingRepo.ErrNumber != 0)
            {
                ShowErrorMessage(m_oESSysSettingRepo.ErrDescription);
                return;
            }
            int r = 0;
            {
                foreach (var dic in oData)
                {
                    // Without a positive feature value, the settings, SMS and SMTP operations are
                    // hidden; Ok adds them back with 60.
                    if (Global.g_connState.loginInfo.feature <= 0 && (dic.Key == CESEnum_SysOpInterval.eSetSetting || dic.Key == CESEnum_SysOpInterval.eSmsSetting || dic.Key == CESEnum_SysOpInterval.eSmtpSetting))
                    {
                        continue;
                    }
                    // The third value keeps the enum as an int so Ok can rebuild the key from it.
                    grd.SetRow(r, new object[] { OpText(dic.Key), dic.Value, (int)dic.Key });
                    r++;
                }
            }
        }
        /// <summary>
        /// Operations not listed get an empty label.
        /// </summary>
        private string OpText(CESEnum_SysOpInterval op)
        {
            string sText = "";
            switch (op)
            {
                case CESEnum_SysOpInterval.eResetPsw:
                    sText = ResourceControl.LoadResString(43105, "");
                    break; //重置密码
                case CESEnum_SysOpInterval.eCreateOrg:
                    sText = ResourceControl.LoadResString(43103, "");
                    break; //创建组织
                case CESEnum_SysOpInterval.eSmsSetting:
                    sText = ResourceControl.LoadResString(43108, "");
                    break; //短信配置
                case CESEnum_SysOpInterval.eSmtpSetting:
                    sText = ResourceControl.LoadResString(43107, "");
                    break; //SMTP配置
                case CESEnum_SysOpInterval.eSetSetting:
                    sText = ResourceControl.LoadResString(43106, "");
                    break; //设置
                case CESEnum_SysOpInterval.eModifyOrg:
                    sText = ResourceControl.LoadResString(43104, "");
                    break; //修改组织
                default:
                    sText = "";
                    break;
            }
            return sText;
        }


        [RelayCommand]
        internal void Ok()
        {

            try
            {
                string sVal = "";
                Dictionary<int, int> dic = new Dictionary<int, int>();
                
                for (int i = 0; i < grd.RowCount; i++)
                {
                    // Column 2 holds the interval and column 3 the operation id, which are the
                    // second and third values Init writes.
                    sVal = grd.GetValText(i, 2);
                    // Accepts one to four characters that Global.IsNumeric accepts; for example
                    // 9999 passes and 10000 is rejected. The first bad row stops the save.
                    if (Global.IsNumeric(sVal) == false || sVal.Length > 4 || sVal.Length <= 0)
                    {
                        /** 间隔时间必须是大于零小于等于9999的数字。
                        **/
                        ShowErrorMessage(ResourceControl.LoadResString(43109, "间隔时间必须是大于零小于等于9999的数字。"));
                        return;

                    }
                    // Add throws on a repeated operation id, and the catch below shows that error.
                    dic.Add(int.Parse(grd.GetValText(i, 3)), int.Parse(grd.GetValText(i, 2)));

                }
                // Hidden operations are saved with 60 so that the stored map stays complete.
                if (Global.g_connState.loginInfo.feature <= 0)
                {
                    dic.Add((int)CESEnum_SysOpInterval.eSmtpSetting, 60);
                    dic.Add((int)CESEnum_SysOpInterval.eSetSetting, 60);
                    dic.Add((int)CESEnum_SysOpInterval.eSmsSetting, 60);
                }
                if (m_oESSysSettingRepo.SaveSysOpInteval(dic) == false)
                {
                    ShowErrorMessage(m_oESSysSettingRepo.ErrDescription);
                    return;
                }
                cIMA oIMA = new cIMA();
                cMsgInfo pMsgNew = new cMsgInfo();
                pMsgNew.MsgType = CESEnum_IMmsgType.eMsgControll;
                pMsgNew.ESop = CESEnum_IMesop.eUpdateOpIntervalGroup;

                oIMA.SendMsg("127.0.0.1", Global.g_connState.port, Global.g_connState.proxy, pMsgNew, null);

                SendWinMessageOk("");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

    }

}
