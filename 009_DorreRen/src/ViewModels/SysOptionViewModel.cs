/*
 * Loads the global system settings into an observable SysOptionModel for an options dialog, and
 * writes the edited values back when the user confirms. Init copies each setting from
 * Global.m_oSysSetting into checkbox and text pairs, then fills two grids: which channels and
 * recipients get task error reminders per task type, and whether each application's database
 * allows direct SQL. Ok validates the form, copies the values back into the same shared
 * Global.m_oSysSetting object and saves it through ESSysSettingRepo. After the save it may send a
 * session-refresh message, consolidate accounts, and update each application's DirectSql flag. The
 * view must assign grd and grdDirectSql before calling Init, and Init must run before Ok, because
 * Ok rebuilds the reminder XML and the DirectSql updates from the grid rows.
 */
using System;
using System.IO;
using System.Xml;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    public partial class SysOptionViewModel : ViewModelBase
    {
        /// <summary>
        /// Grid of task types whose columns are addressed through CESEnum_GH; it is public so the
        /// view can supply the control. Init dereferences it, so it must be set first.
        /// </summary>
        public UC_DataGrid grd;                // 待办消息类型
        /// <summary>
        /// One row per application: a visible name column and a hidden "db" column, with the row
        /// checkbox holding that database's DirectSql flag. UpdDirectSql reads the db name back
        /// from column index 2.
        /// </summary>
        public UC_DataGrid grdDirectSql;       // 应用数据库直接执行SQL设置
        
        /// <summary>
        /// Timeout loaded by Init, compared after a successful save to decide whether to send the
        /// refresh message. It stays 0 when the timeout was disabled, so enabling any positive
        /// value counts as a change.
        /// </summary>
        private int m_iOldTimeOut = 0;

        /// <summary>
        /// The toolkit generates the public SysOptionModel property from this field, and the code
        /// below always goes through that property so the view is notified of changes.
        /// </summary>
        [ObservableProperty] private SysOptionModel _SysOptionModel = new SysOptionModel();

        /// <summary>
        /// Column indexes passed to SetVal, GetValBool and GetValText on grd. They follow the
        /// AddCol order in InitTaskErrRemind, starting at 1.
        /// </summary>
        private enum CESEnum_GH
        {
            TaskTypeName = 1,   // 任务类型名称
            TaskType     = 2,   // 任务类型
            News         = 3,
            Email        = 4,
            Sms          = 5,
            SendToAdmin  = 6,
            SendToCreator = 7,
            SendToOtherAdmin=8
        };

        public SysOptionViewModel()
        {
        }

        /// <summary>
        /// Copies every option from Global.m_oSysSetting into the model, queries the application
        /// list from the database, reads image files from disk, and finally fills both grids.
        /// </summary>
        public void Init()
        {
            // 超时
            if (Global.m_oSysSetting.TimeOut > 0)
            {
                // A positive stored timeout means the option is on; for example 30 gives a checked
                // box, the text "30" and an old value of 30. Zero or negative shows an unchecked,
                // empty box.
                SysOptionModel.ChkTimeOutChecked = true;
                SysOptionModel.TimeOut = Global.m_oSysSetting.TimeOut.ToString();
                m_iOldTimeOut = Global.m_oSysSetting.TimeOut;
            }
            else
            {
                SysOptionModel.ChkTimeOutChecked = false;
                SysOptionModel.TimeOut = "";
            }

            // 保存登录
            SysOptionModel.ChkSavePwdChecked = Global.m_oSysSetting.SavePwdAllowed;
            
            // 自动登录
            if (Global.m_oSysSetting.SavePwdAllowed == true)
            {
                // Auto login is only offered together with saved passwords, and Ok applies the
                // same rule when writing ShowAutoLogin back.
                SysOptionModel.ChkShowAutoLoginChecked = Global.m_oSysSetting.ShowAutoLogin;
            }
            else
            {
                SysOptionModel.ChkShowAutoLoginChecked = false;
            }

            // 允许新用户注册
            SysOptionModel.ChkRegUserChecked = Global.m_oSysSetting.RegUserEnabled;
            // 新用户的EMail地址是必要的
            SysOptionModel.ChkEmailRequiredChecked = Global.m_oSysSetting.RegEmailRequired;
            // 新用户注册成功后自动给新用户Email发送登录账户及密码
            SysOptionModel.ChkEmailNotifyChecked = Global.m_oSysSetting.RegEmailNotify;
            // 系统管理员不能查看日志
            SysOptionModel.ChkAdminCantViewLogChecked = Global.m_oSysSetting.AdminCantViewLog;
            // 系统管理员不能删除日志
            SysOptionModel.ChkAdminCantDelLogChecked = Global.m_oSysSetting.AdminCantDelLog;

            // 使用双重令牌认证
            SysOptionModel.ChkConfChecked = Global.m_oSysSetting.UseOtpAuth;
            // The branch sets the checkbox again and also enables the configuration button only
            // when OTP is on, clearing the configuration text otherwise.
            if (Global.m_oSysSetting.UseOtpAuth)
            {
                SysOptionModel.ChkConfChecked = true;
                SysOptionModel.ConfText = Global.m_oSysSetting.OtpConf;
                SysOptionModel.BtnConfEnabled = true;
            }
            else
            {
                SysOptionModel.ChkConfChecked = false;
                SysOptionModel.ConfText = "";
                SysOptionModel.BtnConfEnabled = false;
            }

            // 合并账户
            if (Global.m_oSysSetting.ConsolidatedAccount)
            {
                // Only a true value is copied here; false leaves the model's existing value,
                // unless the MaintainUser check below clears it.
                SysOptionModel.ChkConsolidatedAccountChecked = true;
            }

            // 应用账户
            ESApplicationRepo oApps = new ESApplicationRepo();
            // Connects with empty database names and reads all application databases as one
            // comma-separated string. For example, "a,b" yields the entries "", "a", "b", with the
            // blank entry selected.
            oApps.Connect(Global.g_connState,"","");
            string strDbs = oApps.GetAllAppDb();
            if (!string.IsNullOrEmpty(strDbs))
            {
                // Split keeps any spaces around the names. Entries are appended to AppList without
                // clearing it first.
                string[] t_strDbList = strDbs.Split(',');
                SysOptionModel.AppList.Add(new ComboBoxKeyValue("",""));
                foreach (string t_strDb in t_strDbList)
                {
                    SysOptionModel.AppList.Add(new ComboBoxKeyValue(t_strDb, t_strDb));
                }
                // The blank first entry is the default, so consolidation targets an empty database
                // name unless the user picks one.
                SysOptionModel.AppListSelected = SysOptionModel.AppList[0];
            }
            
            // 自定义图片
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.LoginImage))
            {
                SysOptionModel.ChkImageChecked = true;
                // The stored path is opened only if the file still exists, so a moved or deleted
                // image file leaves CustomImage empty and Init goes on to the remaining options.
                if (File.Exists(Global.m_oSysSetting.LoginImage))
                using (FileStream stream = new FileStream(Global.m_oSysSetting.LoginImage,FileMode.Open,FileAccess.Read))
                {
                    // The bitmap is decoded while the stream is open inside the using block.
                    SysOptionModel.CustomImage=new Bitmap(stream);
                    stream.Close();
                }
            }
            else
            {
                SysOptionModel.ChkImageChecked = false;
            }

            // 自定义URL 
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.LoginNewsUrl))
            {
                SysOptionModel.ChkUrlChecked = true;
                SysOptionModel.UrlText = Global.m_oSysSetting.LoginNewsUrl;
            }
            else
            {
                SysOptionModel.ChkUrlChecked = false;
                SysOptionModel.UrlText = "";
            }

            // 窗口标题
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.LoginWindowCaption))
            {
                SysOptionModel.ChkWindowCaptionChecked = true;
                SysOptionModel.WindowCaptionText = Global.m_oSysSetting.LoginWindowCaption;
            }
            else
            {
                SysOptionModel.ChkWindowCaptionChecked = false;
                SysOptionModel.WindowCaptionText = "";
            }

            // 自定义图标
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.CustomIcon))
            {
                SysOptionModel.ChkCustomChecked = true;
                // The stored icon path is opened directly and decoded into CustomIcon.
                using (FileStream stream = new FileStream(Global.m_oSysSetting.CustomIcon,FileMode.Open,FileAccess.Read))
                {
                    SysOptionModel.CustomIcon=new Bitmap(stream);
                    stream.Close();
                }
            }
            else
            {
                SysOptionModel.ChkCustomChecked = false;
            }

            // 自定义登录标题
            if (Global.m_oSysSetting.HasLoginTitle)
            {
                // The login title uses its own HasLoginTitle flag, whereas URL, caption and header
                // treat a non-empty string as enabled.
                SysOptionModel.ChkTitleChecked = true;
                SysOptionModel.TitleText = Global.m_oSysSetting.LoginTitle;
            }
            else
            {
                SysOptionModel.ChkTitleChecked = false;
                SysOptionModel.TitleText = "";
            }
          
            // 广告内容
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.Ads))
            {
                // Only the checkbox is derived here; the ad content itself is edited through
                // frm_Ads (SetAd), and Ok clears it when the box is unchecked.
                SysOptionModel.ChkAdsChecked = true;
            }
            else
            {
                SysOptionModel.ChkAdsChecked = false;
            }

            // 自定义Header图片
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.LoginHeaderImage))
            {
                SysOptionModel.ChkHeaderChecked = true;
                SysOptionModel.HeaderImageText = Global.m_oSysSetting.LoginHeaderImage;
            }
            else
            {
                SysOptionModel.ChkHeaderChecked = false;
                SysOptionModel.HeaderImageText = "";
            }
           

            // 没有用户管理权限，则用户管理设置不可编辑 
            if (!Global.m_oSysSetting.MaintainUser)
            {
                // Comes after the earlier assignments so that it overrides them: without user
                // maintenance rights, registration and consolidation are forced off and locked.
                SysOptionModel.ChkRegUserChecked = false;
                SysOptionModel.ChkRegUserEnabled = false;
                SysOptionModel.ChkConsolidatedAccountChecked = false;
                SysOptionModel.ChkConsolidatedAccountEnabled = false;
            }
            
            // 隐藏“解决方案”窗口
            if (Global.m_oSysSetting.HideESHelper)
            {
                SysOptionModel.ChkHideESHelperChecked = true;
            }
            else
            {
                SysOptionModel.ChkHideESHelperChecked = false;
            }

            // 非完整用户看不到【解决方案】
            if (Global.g_connState.loginInfo.RegState == 0)
            {
                // A RegState of 0 overrides the stored HideESHelper value: the box is unticked and
                // disabled.
                SysOptionModel.ChkHideESHelperChecked = false;
                SysOptionModel.ChkHideESHelperEnable = false;
            }

            // Grids are filled last; both need grd and grdDirectSql assigned by the view.
            InitTaskErrRemind();
            InitAdvanced();
           
        }

        // 初始化待办消息选项
        private void InitTaskErrRemind()
        {
            // Rebuilds the columns in CESEnum_GH order: localized task name, a hidden TaskType
            // column holding the numeric type, then six checkbox columns for three channels and
            // three recipient groups.
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("26441", "任务类别"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("TaskType", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26442", "发送至") + "-" + ResourceControl.LoadResString("3626", "即时消息"),true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26442", "发送至") + "-" + ResourceControl.LoadResString("3627", "电子邮件"), true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26442", "发送至") + "-" + ResourceControl.LoadResString("3628", "短信"), true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26443", "发送给") + "-" + "Admin", true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26443", "发送给") + "-" + ResourceControl.LoadResString("26444", "任务设置人"), true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("26443", "发送给") + "-" + ResourceControl.LoadResString("26445", "其他管理员"), true, 0, CESEnum_GridColEditStyle.eStyleCheckBox, CESEnum_GridColDataType.eColIsString);

            // TaskErrRemind holds the XML written by CreateTaskErrRemindXml: a taskTypes root with
            // one item per task type. Malformed XML makes LoadXml throw; a missing root leaves the
            // node null, so the defaults below apply.
            XmlElement oTaskTypeNode = null;
            if (!string.IsNullOrEmpty(Global.m_oSysSetting.TaskErrRemind))
            {
                var oXmlDoc = new XmlDocument();
                oXmlDoc.LoadXml(Global.m_oSysSetting.TaskErrRemind);
                oTaskTypeNode = (XmlElement)oXmlDoc.SelectSingleNode("taskTypes");
            }

            // Defaults for a task type without a stored item: only sendToAdmin is on.
            bool bNews, bEmail, bSms, bSendToAdmin,bSendToCreator,bSendToOtherAdmin;
            int iCol;
            int iRow = 0;
            // Task types 2 through 14, skipping 9, give 12 rows. iRow counts separately, so type
            // 10 lands in row 7.
            for (int i = 2; i <= 14; i++)
            {
                if (i == 9)
                    continue;
                bNews = false;
                bEmail = false;
                bSms = false;
                bSendToAdmin = true;
                bSendToCreator = false;
                bSendToOtherAdmin = false;

                if (oTaskTypeNode != null)
                {
                    // A matching item replaces all six defaults. Each flag is on only when its
                    // attribute equals 1, so an item lacking sendToAdmin turns it off, unlike a
                    // type with no item at all.
                    XmlNode oTaskTypeItemNode = oTaskTypeNode.SelectSingleNode(string.Format("item[@taskType='{0}']", i));
                    if (oTaskTypeItemNode != null)
                    {
                        bNews = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "news", 0) == 1 );
                        bEmail = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "email", 0) == 1 );
                        bSms = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "sms", 0) == 1 );
                        bSendToAdmin = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "sendToAdmin", 0) == 1 );
                        bSendToCreator = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "sendToCreator", 0) == 1);
                        bSendToOtherAdmin = (Pubfunc.getNodeAttr(oTaskTypeItemNode, "sendToOtherAdmin", 0) == 1);
                    }
                }
                // Fills the name and hidden type columns; the type number is what
                // CreateTaskErrRemindXml writes back as taskType.
                grd.SetRow(iRow, new object[] { ESAutoTask.GetTaskTypeName((CESEnum_AutoTaskType)i), i });

                iCol = (int)CESEnum_GH.News;
                grd.SetVal(iRow, iCol, bNews);
                iCol = (int)CESEnum_GH.Email;
                grd.SetVal(iRow, iCol, bEmail);
                iCol = (int)CESEnum_GH.Sms;
                grd.SetVal(iRow, iCol, bSms);
                iCol = (int)CESEnum_GH.SendToAdmin;
                grd.SetVal(iRow, iCol, bSendToAdmin);
                iCol = (int)CESEnum_GH.SendToCreator;
                grd.SetVal(iRow, iCol, bSendToCreator);
                iCol = (int)CESEnum_GH.SendToOtherAdmin;
                grd.SetVal(iRow, iCol, bSendToOtherAdmin);

                // When the login's feature value is 0 or less, only types 2, 4 and 14 stay
                // editable. Other rows still show their loaded values and are still written back
                // on Ok.
                if (Global.g_connState.loginInfo.feature <=0 )
                {
                    if (i != 2 &&
                        i != 4 &&
                        i != 14)
                    {
                        iCol = (int)CESEnum_GH.News;
                        grd.SetCellReadonly(iRow, iCol, true);
                        iCol = (int)CESEnum_GH.Email;
                        grd.SetCellReadonly(iRow, iCol, true);
                        iCol = (int)CESEnum_GH.Sms;
                        grd.SetCellReadonly(iRow, iCol, true);
                        iCol = (int)CESEnum_GH.SendToAdmin;
                        grd.SetCellReadonly(iRow, iCol, true);
                        iCol = (int)CESEnum_GH.SendToCreator;
                        grd.SetCellReadonly(iRow, iCol, true);
                        iCol = (int)CESEnum_GH.SendToOtherAdmin;
                        grd.SetCellReadonly(iRow, iCol, true);
                    }
                }
                iRow++;
            }
        }

        // 初始化应用账户直接用SQL设置
        private void InitAdvanced()
        {
            // Multi-select gives each row a checkbox, which carries the DirectSql flag through
            // SetRow and GetRowChecked.
            grdDirectSql.ChkMultiSelect = true; 
            grdDirectSql.ClearCols();
            grdDirectSql.AddCol(ResourceControl.LoadResString("R26451", "应用名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grdDirectSql.AddCol("db", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);

            // Gets all applications, then opens each application's own database to read its single
            // ESHome record.
            ESApplicationRepo oApps = new ESApplicationRepo();
            oApps.Connect(Global.g_connState,"","");
            cESApplications oApplications =oApps.GetList();
            // The master checkbox turns on if any application already allows direct SQL, and the
            // grid is enabled only in that case.
            bool bIsChecked = false;
            foreach (cESApplication oApp in oApplications)
            {
                ESHomeRepo oESHomeRepo= new ESHomeRepo();
                oESHomeRepo.Connect(Global.g_connState,oApp.Db,"");
                ESHome oESHome = oESHomeRepo.GetOne();
                if (oESHome.DirectSql)
                {
                    bIsChecked = true;
                }
                // Appending at RowCount keeps the rows in the order returned by GetList.
                grdDirectSql.SetRow(grdDirectSql.RowCount,oESHome.DirectSql, new object[]{oApp.AppName,oApp.Db});
            }

            SysOptionModel.DirectSqlChecked = bIsChecked;
            grdDirectSql.IsEnabled = bIsChecked;
        }
      
        #region 通用方法

        /// <summary>
        /// 勾选是否显示自定义图片
        /// </summary>
        /// <param name="isChecked"></param>
        public void ImageCheckedChanged(bool isChecked)
        {
            // Unchecking drops the loaded bitmap, so re-checking requires choosing a file again
            // before Valid accepts the form.
            if (!isChecked)
            {
                SysOptionModel.CustomImage = null;
            }
        }

        /// <summary>
        /// 选择自定义图片路径
        /// </summary>
        [RelayCommand]
        private async void SelImage()
        {
            // An empty path, as when the dialog is cancelled, returns early and keeps the current
            // image.
            string t_strPath = await PubHelper.OpenOneFile(Global.MainWnd,"*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
            if (string.IsNullOrEmpty(t_strPath))
            {
                return;
            }

            // The file is only read here; Ok later saves the bitmap to a fixed file under the
            // images folder.
            using (FileStream stream = new FileStream(t_strPath,FileMode.Open,FileAccess.Read))
            {
                SysOptionModel.CustomImage=new Bitmap(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// 勾选是否显示自定义图标
        /// </summary>
        /// <param name="isChecked"></param>
        public void IconCheckedChanged(bool isChecked)
        {
            // Unchecking discards the icon bitmap, so Valid then requires a new selection if the
            // box is ticked again.
            if (!isChecked)
            {
                SysOptionModel.CustomIcon = null;
            }
        }

        /// <summary>
        /// 勾选是否应用账户直接用SQL设置
        /// </summary>
        /// <param name="isChecked"></param>
        public void DirectSqlCheckedChanged(bool isChecked)
        {
            // Unchecking clears every row, so UpdDirectSql will switch DirectSql off for each
            // application whose flag is still on.
            if (!isChecked)
            {
                // Returns early when the view has not yet assigned the grid.
                if (grdDirectSql is null)
                {
                    return;
                }
                for (int i = 0; i < grdDirectSql.RowCount; i++)
                {
                    grdDirectSql.SetRowChecked(i,false);
                }
            }

            // The grid is editable only while the master box is ticked.
            grdDirectSql.IsEnabled = isChecked;
        }

        /// <summary>
        /// 选择自定义图标路径
        /// </summary>
        [RelayCommand]
        private async void SelIcon()
        {
            // Same flow as SelImage, but the decoded bitmap goes into CustomIcon.
            string t_strPath = await PubHelper.OpenOneFile(Global.MainWnd,"*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
            if (string.IsNullOrEmpty(t_strPath))
            {
                return;
            }
            using (FileStream stream = new FileStream(t_strPath,FileMode.Open,FileAccess.Read))
            {
                SysOptionModel.CustomIcon=new Bitmap(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// 选择自定义Header图片路径
        /// </summary>
        [RelayCommand]
        private async void SelHeader()
        {
            string t_strPath = await PubHelper.OpenOneFile(Global.MainWnd,"*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
            if (string.IsNullOrEmpty(t_strPath))
            {
                return;
            }
            // Only the path is kept; no file is opened, and Ok stores the trimmed text as
            // LoginHeaderImage.
            SysOptionModel.HeaderImageText = t_strPath;
        }

        /// <summary>
        /// 打开异常超时用户设置窗口
        /// </summary>
        [RelayCommand]
        private void ExceptionUsers()
        {
            // The base class sends a message asking the view to open the timeout exception-user
            // window.
            SendWinMessageOpenFrom(typeof(frm_ExceptionUsers));
        }
        
        /// <summary>
        /// 打开广告内容设置
        /// </summary>
        [RelayCommand]
        private void SetAd()
        {
            // Ad content is edited in frm_Ads; this dialog only holds the on/off checkbox.
            SendWinMessageOpenFrom(typeof(frm_Ads));
        }

        #endregion

        #region ***************** event****************

        /// <summary>
        /// 确认
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            // Order: validate, copy the form into Global.m_oSysSetting, save it, then apply the
            // side effects. Any exception, including those from consolidation or the DirectSql
            // update, is shown as an error, and the dialog then stays open.
            try
            {
                if (!Valid())
                {
                    return;
                }
                
                // 超时
                if (SysOptionModel.ChkTimeOutChecked == true && (!string.IsNullOrEmpty(SysOptionModel.TimeOut.Trim())))
                {
                    // Valid only checks that the text is not empty, so text such as "abc" makes
                    // int.Parse throw; the catch below shows the error.
                    Global.m_oSysSetting.TimeOut = int.Parse(SysOptionModel.TimeOut.Trim());
                }
                else
                {
                    // Turning the timeout off also clears the exception-user list.
                    Global.m_oSysSetting.TimeOut = 0;
                    Global.m_oSysSetting.TimeOutExceptionUsers = "";
                }

                if (SysOptionModel.ChkUrlChecked && !string.IsNullOrEmpty(SysOptionModel.UrlText.Trim()))
                {
                    // The emptiness test uses the trimmed text, but the untrimmed text is stored.
                    Global.m_oSysSetting.LoginNewsUrl = SysOptionModel.UrlText;
                }
                else
                {
                    Global.m_oSysSetting.LoginNewsUrl = "";
                }
                
                string strPath;
                if (SysOptionModel.ChkImageChecked && SysOptionModel.CustomImage is not null)
                {
                    // Always writes the same file name with no extension under the application's
                    // images folder, replacing the previous copy. That path is what Init reads
                    // back next time.
                    strPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", "SysOption_CustomImage");
                    SysOptionModel.CustomImage.Save(strPath);
                    Global.m_oSysSetting.LoginImage = strPath;
                }
                else
                {
                    Global.m_oSysSetting.LoginImage = "";
                }
           
                // OTP设置
                if ((bool)SysOptionModel.ChkConfChecked)
                {
                    Global.m_oSysSetting.UseOtpAuth = true;
                    Global.m_oSysSetting.OtpConf = SysOptionModel.ConfText;
                }
                else
                {
                    Global.m_oSysSetting.UseOtpAuth = false;
                    Global.m_oSysSetting.OtpConf = "";
                }

                // 自定义登录标题
                if (SysOptionModel.ChkTitleChecked)
                {
                    Global.m_oSysSetting.HasLoginTitle = true;
                    Global.m_oSysSetting.LoginTitle = SysOptionModel.TitleText;
                }
                else
                {
                    Global.m_oSysSetting.HasLoginTitle = false;
                    Global.m_oSysSetting.LoginTitle = "";
                }
                
                if (SysOptionModel.ChkCustomChecked && SysOptionModel.CustomIcon is not null)
                {
                    strPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", "SysOption_CustomIcon");
                    SysOptionModel.CustomIcon.Save(strPath);
                    Global.m_oSysSetting.CustomIcon = strPath;
                }
                else
                {
                    Global.m_oSysSetting.CustomIcon = "";
                }
                
                // These options are copied straight from their checkboxes without further
                // conditions.
                Global.m_oSysSetting.SavePwdAllowed = SysOptionModel.ChkSavePwdChecked;
                Global.m_oSysSetting.RegUserEnabled = SysOptionModel.ChkRegUserChecked;
                Global.m_oSysSetting.RegEmailRequired = SysOptionModel.ChkEmailRequiredChecked;
                Global.m_oSysSetting.RegEmailNotify = SysOptionModel.ChkEmailNotifyChecked;
                Global.m_oSysSetting.AdminCantViewLog = SysOptionModel.ChkAdminCantViewLogChecked;
                Global.m_oSysSetting.AdminCantDelLog = SysOptionModel.ChkAdminCantDelLogChecked;
                Global.m_oSysSetting.HideESHelper = SysOptionModel.ChkHideESHelperChecked;

                if (SysOptionModel.ChkWindowCaptionChecked && !string.IsNullOrEmpty(SysOptionModel.WindowCaptionText.Trim()))
                {
                    Global.m_oSysSetting.LoginWindowCaption = SysOptionModel.WindowCaptionText.Trim();
                }
                else
                {
                    Global.m_oSysSetting.LoginWindowCaption = "";
                }
                
                // 自定义Header
                if (SysOptionModel.ChkHeaderChecked && !string.IsNullOrEmpty(SysOptionModel.HeaderImageText.Trim()))
                {
                    Global.m_oSysSetting.LoginHeaderImage = SysOptionModel.HeaderImageText.Trim();
                }
                else
                {
                    Global.m_oSysSetting.LoginHeaderImage = "";
                }

                // Mirrors Init: auto login is stored as on only while saving passwords is also
                // allowed.
                if (SysOptionModel.ChkSavePwdChecked && SysOptionModel.ChkShowAutoLoginChecked)
                {
                    Global.m_oSysSetting.ShowAutoLogin = true;
                }
                else
                {
                    Global.m_oSysSetting.ShowAutoLogin = false;
                }

                // When ticked, the Ads content is left as it is, since it is set elsewhere.
                if (SysOptionModel.ChkAdsChecked == false)
                {
                    Global.m_oSysSetting.Ads = "";
                }

                // The reminder XML is rebuilt from the current grid rows, including read-only
                // ones.
                Global.m_oSysSetting.TaskErrRemind = CreateTaskErrRemindXml();
                Global.m_oSysSetting.ConsolidatedAccount = SysOptionModel.ChkConsolidatedAccountChecked;

                ESSysSettingRepo oBo=new ESSysSettingRepo();
                oBo.Connect(Global.g_connState,"","");
                // On failure the message is shown and nothing further runs, but the values copied
                // into Global.m_oSysSetting above stay in memory.
                if (!oBo.SetOption(Global.m_oSysSetting))
                {
                    ShowErrorMessage(oBo.ErrDescription);
                    return;
                }
                
                // Example: an old value of 0 and a new value of 30 sends
                // RefreshExceptionUserSession to the local host on the session's port and proxy.
                // Updating m_iOldTimeOut keeps a second Ok with the same value from resending.
                if (m_iOldTimeOut != Global.m_oSysSetting.TimeOut)
                {
                    m_iOldTimeOut = Global.m_oSysSetting.TimeOut;
                    var oIma = new cIMA();
                    var oResultMsgInfo = new cMsgInfo();
                    oResultMsgInfo.MsgType= CESEnum_IMmsgType.MsgClient;
                    oResultMsgInfo.ESop= CESEnum_IMesop.RefreshExceptionUserSession;
                    oIma.SendMsg("127.0.0.1", Global.g_connState.port, Global.g_connState.proxy, oResultMsgInfo);
                }

                // Consolidation runs on every confirmed save while the box is ticked, using the
                // database chosen in AppList.
                if (SysOptionModel.ChkConsolidatedAccountChecked)
                {
                    // 合并账户
                   ConsolidatedAccount();
                }

                // 更新应用账户直接用SQL设置
                UpdDirectSql();
                
                // The dialog is closed with OK only after every step above succeeds.
                SendWinMessageOk();
            }
            catch (System.Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        // 更新应用账户直接用SQL设置
        private void UpdDirectSql()
        {
            // For each row, reads the db name and the checkbox, then reloads that database's
            // ESHome and saves only when the flag differs. The first failed save throws, and rows
            // already saved stay saved.
            for (int i = 0; i < grdDirectSql.RowCount; i++)
            {
                string strDb = grdDirectSql.GetValText(i, 2);
                bool bDirectSql = grdDirectSql.GetRowChecked(i);
                ESHomeRepo oESHomeRepo = new ESHomeRepo();
                oESHomeRepo.Connect(Global.g_connState,strDb,"");
                ESHome oESHome = oESHomeRepo.GetOne();
                if (oESHome.DirectSql != bDirectSql)
                {
                    oESHome.DirectSql = bDirectSql;

                    if (!oESHomeRepo.Save(oESHome))
                    {
                        throw new Exception(oESHomeRepo.ErrDescription);
                    }
                }
            }
        }

        /// <summary>
        /// 合并账户
        /// </summary>
        private void ConsolidatedAccount()
        {
            try
            {
                // Uses the selected AppList value, which is an empty string for the blank default
                // entry, as the target database for synchronizing users.
                string strDb = SysOptionModel.AppListSelected.value.ToString();
                ESUserRepo oESUserRepo = new ESUserRepo();
                oESUserRepo.Connect(Global.g_connState,"","");
                if (!oESUserRepo.SynchronousUserToOtherdb(strDb))
                {
                    throw new Exception(oESUserRepo.ErrDescription);
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        
        // 任务类型
        private string CreateTaskErrRemindXml()
        {
            // Builds a taskTypes root with one item per grid row, with flags written as "1" or "0"
            // for InitTaskErrRemind to read back with == 1. For example, type 4 with email and
            // admin gives item taskType="4" news="0" email="1" sms="0" sendToAdmin="1"
            // sendToCreator="0" sendToOtherAdmin="0".
            var oXmlDoc = new XmlDocument();
            XmlElement oTaskTypeNode = oXmlDoc.CreateElement("taskTypes");
            oXmlDoc.AppendChild(oTaskTypeNode);
            {
                for (int i = 0; i < grd.RowCount; i++)
                {
                    XmlElement oTaskTypeItemNode = oXmlDoc.CreateElement("item");
                    oTaskTypeNode.AppendChild(oTaskTypeItemNode);
                    oTaskTypeItemNode.SetAttribute("taskType", grd.GetValText(i, (int)CESEnum_GH.TaskType));
                    oTaskTypeItemNode.SetAttribute("news", grd.GetValBool(i, (int)CESEnum_GH.News) ? "1" : "0");
                    oTaskTypeItemNode.SetAttribute("email", grd.GetValBool(i, (int)CESEnum_GH.Email) ? "1" : "0");
                    oTaskTypeItemNode.SetAttribute("sms", grd.GetValBool(i, (int)CESEnum_GH.Sms) ? "1" : "0");
                    oTaskTypeItemNode.SetAttribute("sendToAdmin", grd.GetValBool(i, (int)CESEnum_GH.SendToAdmin) ? "1" : "0");
                    oTaskTypeItemNode.SetAttribute("sendToCreator", grd.GetValBool(i, (int)CESEnum_GH.SendToCreator) ? "1" : "0");
                    oTaskTypeItemNode.SetAttribute("sendToOtherAdmin", grd.GetValBool(i, (int)CESEnum_GH.SendToOtherAdmin) ? "1" : "0");
                }
            }
            // Returns only the root element's markup, with no XML declaration, which LoadXml in
            // InitTaskErrRemind parses directly.
            return oTaskTypeNode.OuterXml;
        }

        /// <summary>
        /// 保存设置前有效性检查
        /// </summary>
        /// <returns></returns>
        private bool Valid()
        {
            // iT holds the resource id of the first failed check, in order: timeout, image, URL,
            // window caption, icon, header. Only that one message is shown, and 0 means the form
            // is valid.
            int iT = 0;

            //超时
            if (SysOptionModel.ChkTimeOutChecked == true && (string.IsNullOrEmpty(SysOptionModel.TimeOut.Trim())))
            {
                iT = 26408;
            }
            else if (SysOptionModel.ChkImageChecked == true && SysOptionModel.CustomImage is null)
            {
                iT = 26404;
            }

            else if (SysOptionModel.ChkUrlChecked == true && string.IsNullOrEmpty(SysOptionModel.UrlText.Trim()))
            {
                iT = 26405;
            }

            //窗口标题
            else if (SysOptionModel.ChkWindowCaptionChecked == true && string.IsNullOrEmpty(SysOptionModel.WindowCaptionText.Trim()))
            {
                iT = 26415;
            }
            //登录图标
            else if (SysOptionModel.ChkCustomChecked == true && SysOptionModel.CustomIcon is null)
            {
                iT = 26416;
            }

            //Header
            else if (SysOptionModel.ChkHeaderChecked == true && string.IsNullOrEmpty(SysOptionModel.HeaderImageText.Trim()))
            {
                iT = 26425;
            }

            if (iT != 0)
            {
                ShowErrorMessage(ResourceControl.LoadResString(iT));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Closes without saving; nothing was written to Global.m_oSysSetting, since only Ok
            // copies values back.
            SendWinMessageCancel();
        }
        #endregion
    }
}
