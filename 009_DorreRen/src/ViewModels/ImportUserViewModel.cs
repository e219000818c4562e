/*
 * Runs a three-tab wizard that imports users, either from an Excel sheet or from the users of
 * another application. Both sources fill the shared table dt in one fixed column order: the 24
 * template columns, then unique name, operation and existUserId. Next does the work of the tab
 * being left and then moves on. Leaving tab 1 runs Step1, which matches rows to stored users and
 * shows them in grd for editing. Pressing finish on tab 2 runs Step2, which resolves departments
 * through ImportDept and saves all users in one ImportGlobalUsers call, using the operation and
 * unique name read back from grd.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;

namespace DorreRen.ViewModels
{
    public partial class ImportUserViewModel : ViewModelBase
    {
        /// <summary>
        /// The generated ImportUserModel property holds every bound value of the wizard: combo
        /// lists and selections, tab index, visibility flags, option checkboxes and the chosen file
        /// path.
        /// </summary>
        [ObservableProperty]
        private ImportUserModel _ImportUserModel = new ImportUserModel();
        /// <summary>
        /// Grid control assigned from outside. BindGrd and Step2 call it directly, so it has to be
        /// set before Next runs Step1.
        /// </summary>
        public UC_DataGrid grd = null;

        /// <summary>
        /// Working table shared by every step. ReadExcel or ESUserToDataTable replaces it, Step1
        /// writes columns 25 and existUserId, and Step2 reads it by position. The order must stay
        /// fixed: 0 name, 2 login, 4 department number, 5 password, 6 mobile, 7 email, 12 full
        /// department path, 13 to 22 login options and external ids, 24 unique name, 25 operation.
        /// </summary>
        DataTable dt = new DataTable();

        /// <summary>
        /// Fills the combo lists with key/label pairs and picks defaults. Later code parses the
        /// keys with int.Parse, so the keys matter, not the labels. Defaults are import from file,
        /// match departments by full name, and match users by login account (entry 4). Taking
        /// AppList[0] expects GetAll to return at least one application.
        /// </summary>
        public void Init()
        {
            // Runs first so tab visibility and button text match the starting TabSelectedIndex.
            NavPage();

            ImportUserModel.ImportSrcList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R80847", "从文件导入")));
            ImportUserModel.ImportSrcList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R80848", "从应用导入")));
            ImportUserModel.ImportSrcListSelected = ImportUserModel.ImportSrcList[0];

            ImportUserModel.SameDeptTypeList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString(80438, "部门全称")));
            ImportUserModel.SameDeptTypeList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R80216", "部门编号")));
            ImportUserModel.SameDeptTypeListSelected = ImportUserModel.SameDeptTypeList[0];


            ImportUserModel.SameUserTypeList.Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R80729", "手机号")));
            ImportUserModel.SameUserTypeList.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R80078", "电子邮件")));
            ImportUserModel.SameUserTypeList.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString("R81992", "手机号或电子邮件")));
            ImportUserModel.SameUserTypeList.Add(new ComboBoxKeyValue(3, ResourceControl.LoadResString("R80037", "姓名")));
            ImportUserModel.SameUserTypeList.Add(new ComboBoxKeyValue(4, ResourceControl.LoadResString("R80188", "登录账户")));
            ImportUserModel.SameUserTypeListSelected = ImportUserModel.SameUserTypeList[4];

            ESApplicationRepo eSApplicationRepo = new ESApplicationRepo();
            eSApplicationRepo.Connect(Global.g_connState);
            foreach (var item in eSApplicationRepo.GetAll())
            {
                // Each application's Db value becomes the key, which ESUserToDataTable passes to
                // ESUserRepo.Connect to read that application's users.
                ImportUserModel.AppList.Add(new ComboBoxKeyValue(item.Db, item.AppName));
            }
            ImportUserModel.AppListSelected = ImportUserModel.AppList[0];
        }
     
        /// <summary>
        /// Derives all navigation state from TabSelectedIndex alone: only the current tab is
        /// visible, Prev is hidden on tab 0, and on tab 2 Next reads as finish. Every change of the
        /// index has to be followed by this call.
        /// </summary>
        void NavPage()
        {
            ImportUserModel.TabItem0Visible = ImportUserModel.TabSelectedIndex == 0;
            ImportUserModel.TabItem1Visible = ImportUserModel.TabSelectedIndex == 1;
            ImportUserModel.TabItem2Visible = ImportUserModel.TabSelectedIndex == 2;
            ImportUserModel.BtnPrevVisible = ImportUserModel.TabSelectedIndex != 0;
            ImportUserModel.BtnNextContent = ImportUserModel.TabSelectedIndex == 2 ? ResourceControl.LoadResString("R51813", "完成") : ResourceControl.LoadResString("R51803", "下一步>");
        }

        [RelayCommand]
        void Prev()
        {
            // No lower bound is checked here; on tab 0 BtnPrevVisible is false, which is what
            // keeps the index from going below 0.
            ImportUserModel.TabSelectedIndex--;
            NavPage();
        }

        [RelayCommand]
        void Next()
        {
            // SelectFile is "" both before any pick and after a failed read, so either case blocks
            // leaving tab 0.
            if (ImportUserModel.TabSelectedIndex == 0 && int.Parse(ImportUserModel.ImportSrcListSelected.key.ToString()) == 0 && ImportUserModel.SelectFile == "")
            {
                ShowErrorMessage(ResourceControl.LoadResString("R51825", "请先选择文件！"));
                return;
            }
            // Importing from an application refills dt every time Next leaves tab 0, replacing any
            // earlier content.
            if(ImportUserModel.TabSelectedIndex == 0 && int.Parse(ImportUserModel.ImportSrcListSelected.key.ToString()) == 1)
            {
                ESUserToDataTable();
            }
            if (ImportUserModel.TabSelectedIndex == 1)
            {
                Step1();
            }
            else if (ImportUserModel.TabSelectedIndex == 2)
            {
                Step2();
            }
            // The index is capped at 2. After Step2, whether it succeeded or returned early on an
            // error, the wizard stays on the last tab.
            if (ImportUserModel.TabSelectedIndex < 2) 
            { 
                ImportUserModel.TabSelectedIndex++;
            }
            NavPage();
        }

        /// <summary>
        /// Builds dt from the users of the application chosen in AppList, keeping only those whose
        /// LinkId is 0. Columns follow the Excel template order plus unique name, operation and
        /// existUserId, so Step1 and Step2 read either source by the same indices.
        /// </summary>
        private void ESUserToDataTable()
        {
            var appDb = ImportUserModel.AppListSelected.key.ToString();
            ESUserRepo userOp = new ESUserRepo();
            userOp.Connect(Global.g_connState, appDb);
            var users = userOp.GetList("", 0, -1, "", false, "", false, 0, false, true, false).Where(o => o.LinkId == 0);

            dt = new DataTable();
            string[] cols = new string[] { ResourceControl.LoadResString("R51817", "姓名"),
                                            ResourceControl.LoadResString("R37403", "显示名称"),
                                            ResourceControl.LoadResString("R35057", "登录名"),
                                            ResourceControl.LoadResString(51814, "部门"),
                                            ResourceControl.LoadResString("R50123", "部门编号"),
                                            ResourceControl.LoadResString("R51843", "密码"), 
                                            ResourceControl.LoadResString("R51819", "手机"),
                                            ResourceControl.LoadResString("R51820", "电子邮件"),
                                            ResourceControl.LoadResString("R51841", "微信号"),
                                            ResourceControl.LoadResString("R21635", "角色名称"),
                                            ResourceControl.LoadResString("R51844", "是否是LDAP账户"),
                                            ResourceControl.LoadResString("R58805", "电子签章"),
                                            ResourceControl.LoadResString(80438, "部门全称"),
                                            ResourceControl.LoadResString("R51733", "只能从以下IP登录"),
                                            ResourceControl.LoadResString("R51735", "不能多点同时登录"),
                                            ResourceControl.LoadResString("R51757", "登录后自动中断已有连接"),
                                            ResourceControl.LoadResString("R51756", "不允许用户自己修改口令"),
                                            ResourceControl.LoadResString("R51758", "不允许设置代理人"),
                                            ResourceControl.LoadResString("R51783", "登录时需要短信验证码验证"),
                                            ResourceControl.LoadResString("R70616", "企业微信账号"),
                                            ResourceControl.LoadResString("R70615", "钉钉UserId"),
                                            ResourceControl.LoadResString("R85404", "飞书UserId"),
                                            ResourceControl.LoadResString("R85405", "登录时需要邮件验证码验证"),
                                            ResourceControl.LoadResString("52747", "状态"),
                                            ResourceControl.LoadResString(81995, "唯一名"),
                                            ResourceControl.LoadResString(80033, "操作"),
                                            "existUserId"};
            foreach (string hd in cols)
            {
                // Every column is a nullable string, the same text form that ExcelToDataTable
                // produces from a sheet.
                DataColumn dac = new DataColumn()
                {
                    Caption = hd,
                    ColumnName = hd,
                    DataType = System.Type.GetType("System.String"),
                    AllowDBNull = true,
                };
                dt.Columns.Add(dac);
            }
            foreach (ESUser item in users)
            {
                // Password, LDAP, e-signature, status, operation and existUserId stay blank, and
                // the unique name starts as the user's Name. Column 14 holds YesText(!SynLogin),
                // which Step2 inverts back, so a user allowed to log in from several places gets a
                // blank cell and returns with SynLogin true.
                dt.Rows.Add(item.Name, item.DispName, item.Login, item.DeptName, item.DeptNo,"", item.MobilePhone, 
                    item.Email, item.WxAccount, item.RoleNames, "", "", item.DeptFullName, item.IpList, YesText(!item.SynLogin), 
                    YesText(item.ExitOnNewLogin), YesText(item.PwdNoChange), YesText(item.NoAgent), YesText(item.SmsVerify), item.WxUserId, item.DingUserId, 
                    item.FsUserId, YesText(item.EmailVerify), "", item.Name, "", "");
            }

        }

        /// <summary>
        /// Maps true to the localized yes word and false to an empty string. Step2 compares cells
        /// against the same resource string, so any other text reads as false.
        /// </summary>
        private static string YesText(bool value)
        {
            return value ? ResourceControl.LoadResString("R51845", "是") : "";
        }

        /// <summary>
        /// Looks up each dt row among stored users by the key chosen in SameUserTypeList and stores
        /// the matched user's Id in existUserId. Column 25 gets 3 (add) when nothing matched; on a
        /// match it gets 1 if SameUserOp1 is set, 2 if SameUserOp2 is set, otherwise still 3. A
        /// copy of dt is then shown in grd.
        /// </summary>
        private void Step1()
        {
            ESUserRepo userOp = new ESUserRepo();
            userOp.Connect(Global.g_connState);
            // Candidates come from the repository connected without an application Db, unlike the
            // source users read in ESUserToDataTable.
            var users = userOp.GetList("", 0, -1, "", false, "", false, 0, false, true, false);
            for (int row = 0; row < dt.Rows.Count; row++)
            {
                ESUser user = null;
                int operType = 3;//1覆盖 2忽略 3新增
                // Keys: 0 mobile, 1 email, 2 mobile or email, 3 name, 4 login.
                int userType = int.Parse(ImportUserModel.SameUserTypeListSelected.key.ToString());
                switch (userType)
                {
                    case 0://0手机1邮箱
                        // A blank mobile is never matched, so under this key such a row stays
                        // operation 3.
                        if (!string.IsNullOrWhiteSpace(dt.Rows[row][6].ToString()))
                        {
                            user = users.FirstOrDefault(o => o.MobilePhone == dt.Rows[row][6].ToString());
                        }
                        break;
                    case 1:
                        if (!string.IsNullOrWhiteSpace(dt.Rows[row][7].ToString()))
                        {
                            user = users.FirstOrDefault(o => o.Email == dt.Rows[row][7].ToString());
                        }
                        break;
                    case 2:
                        if (!string.IsNullOrWhiteSpace(dt.Rows[row][6].ToString()) || !string.IsNullOrWhiteSpace(dt.Rows[row][7].ToString()))
                        {
                            // A stored user matches when either the non-blank mobile or the
                            // non-blank email is the same.
                            user = users.FirstOrDefault(o => (!string.IsNullOrWhiteSpace(dt.Rows[row][6].ToString()) && o.MobilePhone == dt.Rows[row][6].ToString())
                                || (!string.IsNullOrWhiteSpace(dt.Rows[row][7].ToString()) && o.Email == dt.Rows[row][7].ToString()));
                        }
                        break;
                    case 3:
                        // Unlike the mobile and email keys, name and login are compared without a
                        // blank check.
                        user = users.FirstOrDefault(o => o.Name == dt.Rows[row][0].ToString());
                        break;
                    case 4:
                        user = users.FirstOrDefault(o => o.Login == dt.Rows[row][2].ToString());
                        break;
                    default:
                        break;
                }
                // Example: with key 4 and SameUserOp2 set, a row whose login already exists gets
                // that user's Id and operation 2 (ignore), while a row with an unknown login gets
                // operation 3.
                if (user != null)
                {
                    dt.Rows[row]["existUserId"] = user.Id;
                    if (ImportUserModel.SameUserOp1)
                    {
                        operType = 1;
                    }
                    else if(ImportUserModel.SameUserOp2)
                    {
                        operType = 2;
                    }
                }
                // Stored as text in both sources; the grid's operation drop-down uses the same
                // codes.
                dt.Rows[row][25] = operType;
            }
            // Step2 reads the operation and unique name back from the grid, not from dt.
            BindGrd(dt.Copy());
        }

        /// <summary>
        /// Imports in two passes. First it collects one entry per distinct department number in
        /// column 4 and records in OrdNum whether a matching department exists, by full path or by
        /// number. ImportDept then creates, moves or copies departments and writes into each entry
        /// the number users should join. Second it builds one ESUser for every row not set to
        /// ignore, and saves them all in one call.
        /// </summary>
        private void Step2()
        {
            ESDeptRepo deptOp = new ESDeptRepo();
            deptOp.Connect(Global.g_connState);
            var deptList = deptOp.GetList("").ToList();
            var excelDeptList = new List<ImportExeclESDept>();
            // Operation for departments that already exist: 1 overwrite, 2 skip, 3 keep the old
            // one and add a copy. It stays 1 when none of the three options is set.
            int deptOp1 = 1;
            if (ImportUserModel.SameDeptOp1)//1覆盖2跳过3保留原有部门
            {
                deptOp1 = 1;
            }
            else if (ImportUserModel.SameDeptOp2)
            {
                deptOp1 = 2;
            }
            else if (ImportUserModel.SameDeptOp3)
            {
                deptOp1 = 3;
            }
            foreach (DataRow dr in dt.Rows)
            {
                // Rows sharing a department number yield a single entry taken from the first such
                // row. A later row with the same number but another full path is folded into it.
                if (excelDeptList.FirstOrDefault(o => o.No == dr[4].ToString()) == null)
                {
                    // Example: "HQ-Sales-East" splits into ["HQ","Sales","East"], so the name is
                    // "East"; a path without '-' is its own name.
                    string[] fullNames = dr[12].ToString().Split('-');
                    ESDept oldDept = null;
                    ESDept dept = new ESDept()
                    {
                        Id = 0,
                        No = dr[4].ToString(),
                        Name = fullNames[fullNames.Length - 1],
                        FullName = dr[12].ToString(),
                        OrdNum = 3,//新增
                    };
                    int sameDeptType = int.Parse(ImportUserModel.SameDeptTypeListSelected.key.ToString());
                    switch (sameDeptType)
                    {
                        case 0://部门全称
                            // A blank key under the chosen match mode stops the whole import
                            // before any department or user is saved.
                            if (string.IsNullOrWhiteSpace(dept.FullName))
                            {
                                ShowErrorMessage(ResourceControl.LoadResString("R51853", "部门全称不能为空"));
                                return;
                            }
                            oldDept = deptList.FirstOrDefault(o => o.FullName == dept.FullName);
                            break;
                        case 1://部门编号
                            if (string.IsNullOrWhiteSpace(dept.No))
                            {
                                ShowErrorMessage(ResourceControl.LoadResString("R51854", "部门编号不能为空"));
                                return;
                            }
                            oldDept = deptList.FirstOrDefault(o => o.No == dept.No);
                            break;
                        default:
                            break;
                    }
                    // OrdNum is what ImportDept switches on: deptOp1 for a matched department, 3
                    // otherwise.
                    if (oldDept != null)
                    {
                        dept.Id = oldDept.Id;
                        dept.OrdNum = deptOp1;
                    }
                    excelDeptList.Add(new ImportExeclESDept() { No = dr[4].ToString(), FullName = dr[12].ToString(), OrdNum = dept.OrdNum });
                }
            }
            // ImportDept fills ExcelDeptNo and NewDeptNo on the entries, which the user loop below
            // uses to place each user.
            ImportDept(ImportUserModel.CreateDeptNoExistChecked, int.Parse(ImportUserModel.SameDeptTypeListSelected.key.ToString()), deptOp1, ref excelDeptList);
            var rs = new ESApplicationRepo();
            rs.Connect(Global.g_connState);
            rs.GetAll();

            // Reloaded so that departments saved by ImportDept can be found by their new numbers.
            deptList = GetDeptList("");
            var userOp = new ESUserRepo();
            userOp.Connect(Global.g_connState);
            // Fresh user list for the name and login clash checks on added rows.
            var users = userOp.GetList("", 0, -1, "", false, "", false, 0, false, true, false);
            var u = new ESUsers();
            for (int row = 0; row < dt.Rows.Count; row++)
            {
                // Operation and unique name come from the grid cells rather than from dt, so the
                // values chosen or typed there are the ones imported.
                var opType = Convert.ToInt16(grd.GetValText(row, 17));
                if (opType == 2)//忽略本条数据
                {
                    continue;
                }
                var dr = dt.Rows[row];
                var user = new ESUser();
                // Rows Step1 matched to nobody have an empty existUserId, giving 0. Such rows are
                // added as new users even when the grid says overwrite.
                int existUserId = string.IsNullOrEmpty(dr["existUserId"].ToString()) ? 0 : Convert.ToInt32(dr["existUserId"].ToString());
                var login = grd.GetValText(row, 16);//唯一名
                var dispName = dr[1].ToString();
                var loginName = dr[2].ToString();
                var deptNo = dr[4].ToString();
                user.Id = 0;
                if (existUserId > 0)
                {
                    // Overwrite starts from the stored user returned by GetOne, so fields not set
                    // below keep their stored values. This includes the password when column 5 is
                    // blank.
                    if (opType == 1)//覆盖
                    {
                        user = userOp.GetOne(existUserId, null, false, false, false, false, null);
                    }
                    else if (3 == opType)//新增
                    {
                        // Adding a row that matched an existing user: the unique name and display
                        // name get "_" plus Global.RandCode(5) only if some user already has that
                        // unique name. The login gets its own code only if that login is taken, so
                        // a free value is kept unchanged.
                        string randCode = "_" + Global.RandCode(5);
                        if (users.FirstOrDefault(o => o.Name == login) == null)
                        {
                            randCode = "";
                        }
                        login = login + randCode;
                        dispName = dispName + randCode;

                        randCode = "_" + Global.RandCode(5);
                        if (users.FirstOrDefault(o => o.Login == loginName) == null)
                        {
                            randCode = "";
                        }
                        loginName = loginName + randCode;
                    }
                }
                if (!string.IsNullOrWhiteSpace(dr[5].ToString()))//如果导入文件里面有密码，则更新密码，否则保留原密码
                {
                    user.Pwd = dr[5].ToString();
                }
                // Entries ImportDept skipped as repeats never got an ExcelDeptNo. For those, the
                // fallback takes an entry with the same full path that did receive a NewDeptNo.
                var importDept = excelDeptList.FirstOrDefault(o => o.ExcelDeptNo == deptNo)
                    ?? excelDeptList.FirstOrDefault(o => o.FullName == dr[12].ToString() && o.NewDeptNo != null);
                var dept = deptList.FirstOrDefault(o => o.No == importDept.NewDeptNo);
                // A NewDeptNo with no saved department leaves the user with DeptId 0 and an empty
                // DeptName.
                user.DeptId = dept == null ? 0 : dept.Id;
                user.DeptName = dept == null ? "" : dept.Name;
               
                user.Name = login;
                user.DispName = dispName;
                user.Login = loginName;
                user.MobilePhone = dr[6].ToString();
                user.Email = dr[7].ToString();
                user.WxAccount = dr[8].ToString();
                user.UType = CESEnum_UserType.EsUserNormal;//创建的全是普通用户
                user.IpList = dr[13].ToString();
                // Column 14 means multi-login is forbidden, so SynLogin is true unless it holds
                // the yes word. Auto-disconnect is set only when both column 14 and column 15 say
                // yes.
                user.SynLogin = ResourceControl.LoadResString("R51845", "是") != dr[14].ToString();//1同时登录；0不允许
                user.ExitOnNewLogin = ResourceControl.LoadResString("R51845", "是") == dr[14].ToString() && ResourceControl.LoadResString("R51845", "是") == dr[15].ToString();//1登录后自动中断已有连接
                user.PwdNoChange = ResourceControl.LoadResString("R51845", "是") == dr[16].ToString();//1用户不能修改自己口令
                user.NoAgent = ResourceControl.LoadResString("R51845", "是") == dr[17].ToString();//1 用户不能设置代理人
                user.SmsVerify = ResourceControl.LoadResString("R51845", "是") == dr[18].ToString();//1 登录时需要短信验证码验证
                user.WxUserId = dr[19].ToString();
                user.DingUserId = dr[20].ToString();
                user.FsUserId = dr[21].ToString();
                user.EmailVerify = ResourceControl.LoadResString("R51845", "是") == dr[22].ToString();//1 登录时需要邮件验证码验证

                u.Add(user);
            }
            // All users are saved in one call. On failure the repository's ErrDescription is shown
            // and no success message follows.
            if (!userOp.ImportGlobalUsers(u))
            {
                ShowErrorMessage(userOp.ErrDescription);
                return;
            }
            // GetErrMsg gets u.Count, the number of rows not ignored, for the '@' in the message.
            SendWinMessageOk(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R51812", "已成功导入 @ 个用户。"), new string[] { u.Count.ToString() }));
        }

        /// <summary>
        /// Rebuilds grd's columns and adds one grid row per table row, looking cells up by column
        /// name. The table's headers must therefore equal these resource strings. The unique-name
        /// column uses the text style and the operation column a drop-down of arrOp; these are the
        /// two cells Step2 reads back.
        /// </summary>
        private void BindGrd(DataTable data)
        {
            // Drop-down keys are the operation codes Step1 writes to column 25: 1 overwrite, 2
            // ignore, 3 add.
            ObservableCollection<ComboBoxKeyValue> arrOp = new ObservableCollection<ComboBoxKeyValue>();
            arrOp.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString(80858, "覆盖")));
            arrOp.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString(80227, "忽略")));
            arrOp.Add(new ComboBoxKeyValue(3, ResourceControl.LoadResString(80361, "新增")));

            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("R51817", "姓名"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R35057", "登录名"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            
            // Filled from the department cell (column 3), not from the full department path.
            grd.AddCol(ResourceControl.LoadResString("R50124", "部门名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51819", "手机"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51820", "电子邮件"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            
            grd.AddCol(ResourceControl.LoadResString("R51733", "只能从以下IP登录"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51735", "不能多点同时登录"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51757", "登录后自动中断已有连接"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51756", "不允许用户自己修改口令"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51758", "不允许设置代理人"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R51783", "登录时需要短信验证码验证"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R70616", "企业微信账号"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R70615", "钉钉UserId"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R85404", "飞书UserId"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R85405", "登录时需要邮件验证码验证"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);

            grd.AddCol(ResourceControl.LoadResString(81995, "唯一名"), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString(80033, "操作"), true, 0, CESEnum_GridColEditStyle.eStyleDropDown, CESEnum_GridColDataType.eColIsString, arrOp);
            int rowIndex = 0;
            foreach (DataRow dtRow in data.Rows)
            {
                grd.SetRow(rowIndex,
                    dtRow[ResourceControl.LoadResString("R51817", "姓名")],
                    dtRow[ResourceControl.LoadResString("R35057", "登录名")],
                    dtRow[ResourceControl.LoadResString(51814, "部门")],
                     dtRow[ResourceControl.LoadResString("R51819", "手机")],
                    dtRow[ResourceControl.LoadResString("R51820", "电子邮件")],
                    dtRow[ResourceControl.LoadResString("R51733", "只能从以下IP登录")],
                    dtRow[ResourceControl.LoadResString("R51735", "不能多点同时登录")],
                    dtRow[ResourceControl.LoadResString("R51757", "登录后自动中断已有连接")],
                    dtRow[ResourceControl.LoadResString("R51756", "不允许用户自己修改口令")],
                    dtRow[ResourceControl.LoadResString("R51758", "不允许设置代理人")],
                    dtRow[ResourceControl.LoadResString("R51783", "登录时需要短信验证码验证")],
                    dtRow[ResourceControl.LoadResString("R70616", "企业微信账号")],
                    dtRow[ResourceControl.LoadResString("R70615", "钉钉UserId")],
                    dtRow[ResourceControl.LoadResString("R85404", "飞书UserId")],
                    dtRow[ResourceControl.LoadResString("R85405", "登录时需要邮件验证码验证")],
                    dtRow[ResourceControl.LoadResString(81995, "唯一名")],
                    dtRow[ResourceControl.LoadResString(80033, "操作")]);
                rowIndex++;
            }
        }

        /// <summary>
        /// Resolves each department entry against the stored tree under the department numbered
        /// _groot, and records in NewDeptNo the number its users should join. reDeptList holds full
        /// paths or numbers already handled, so a repeat is skipped and gets no ExcelDeptNo. The
        /// department list is reloaded for every entry, so departments saved for earlier entries
        /// are found by later ones.
        /// </summary>
        void ImportDept(bool createDeptNoExist, int sameDeptType, int sameDeptOp, ref List<ImportExeclESDept> list)
        {
            //已构建的部门
            var reDeptList = new List<string>();
            var deptOp = new ESDeptRepo();
            deptOp.Connect(Global.g_connState);
            foreach (var t in list)
            {
                var deptList = GetDeptList("");
                var no = t.No;
                var name = t.FullName;
                ESDept oldDept = null;
                switch (sameDeptType)
                {
                    case 0://以名称为准
                        if (reDeptList.Contains(name))
                        {
                            continue;
                        }
                        oldDept = deptList.FirstOrDefault(o => o.FullName == name);
                        break;
                    case 1://以编号为准
                        if (reDeptList.Contains(no))
                        {
                            continue;
                        }
                        oldDept = deptList.FirstOrDefault(o => o.No == no);
                        break;
                    default:
                        break;
                }

                var names = name.Split('-');
                // The department numbered _groot is the top parent. Its Id seeds parentId, and the
                // code expects it to exist.
                var superDept = deptList.FirstOrDefault(o => o.No == "_groot");
                //父节点id
                int parentId = superDept.Id;
                //完整的路径
                var parentDeptFullName = "";

                t.ExcelDeptNo = no;
                // Entries numbered _root or _groot map straight to that top department and are
                // never saved.
                if (t.No == "_root" || t.No == "_groot")
                {
                    t.SuperFullName = superDept.FullName;
                    t.NewDeptNo = superDept.No;
                    continue;
                }
                if (oldDept != null)
                {
                    switch (t.OrdNum)
                    {
                        case 1://覆盖
                        case 3://保留
                            // Walks every path segment except the last and creates each missing
                            // ancestor under the previous one. Example: "HQ-Sales-East" looks up
                            // "HQ", then "HQ-Sales", and the department named "East" ends up under
                            // the Id of "HQ-Sales".
                            for (int i = 0; i < names.Length - 1; i++)
                            {
                                var name1 = names[i];
                                parentDeptFullName += name1 + "-";//拼接父级完整的路径，用于判断部门是否已存在
                                var randCode = Global.RandCode(5);
                                // Trimming the trailing '-' turns the built prefix "HQ-Sales-"
                                // into the stored form "HQ-Sales".
                                var parentDept = deptList.FirstOrDefault(o => o.FullName == parentDeptFullName.Trim('-'));
                                if (parentDept == null)
                                {
                                    parentDept = new ESDept()
                                    {
                                        Id = 0,
                                        No = "gc" + randCode,
                                        Name = name1,
                                        SuperId = parentId
                                    };
                                    deptOp.Save(parentDept);
                                }
                                // parentId takes the Id of the ancestor just found or saved, so
                                // each new ancestor hangs under the one before it.
                                parentId = parentDept.Id;
                            }

                            // Overwrite moves and renames the existing department in place. Keep
                            // (3) clears its Id, the way new departments are given to Save above,
                            // and suffixes both number and name with random codes, so a second
                            // department is stored beside the old one.
                            if (t.OrdNum == 1)
                            {
                                // A parentId of 0 keeps the department's current parent.
                                oldDept.SuperId = parentId==0?oldDept.SuperId:parentId;
                                oldDept.Name = names[names.Length - 1];
                            }
                            else
                            {
                                oldDept.Id = 0;
                                oldDept.SuperId = parentId == 0 ? oldDept.SuperId : parentId;
                                oldDept.No = oldDept.No + "_" + Global.RandCode(5);
                                oldDept.Name = names[names.Length - 1] + "_" + Global.RandCode(5);
                            }
                            deptOp.Save(oldDept);
                            t.NewDeptNo = oldDept.No;
                            // Only overwritten and kept departments are recorded under the active
                            // mode's key.
                            if (sameDeptType == 0)
                            {
                                reDeptList.Add(name);
                            }
                            else if (sameDeptType == 1)
                            {
                                reDeptList.Add(no);
                            }
                            break;
                        // Skip leaves the existing department as it is and only points users at
                        // its number.
                        case 2://忽略
                        default:
                            t.NewDeptNo = oldDept.No;
                            break;
                    }
                }
                else if(createDeptNoExist)
                {
                    // Same ancestor walk as above. Missing ancestors get an "ac" number prefix,
                    // and the new department itself gets "gc".
                    for (int i = 0; i < names.Length - 1; i++)
                    {
                        var name1 = names[i];
                        parentDeptFullName += name1+"-";//拼接父级完整的路径，用于判断部门是否已存在
                        var parentDept = deptList.FirstOrDefault(o => o.FullName == parentDeptFullName.Trim('-'));
                        if (parentDept == null)
                        {
                            parentDept = new ESDept()
                            {
                                Id = 0,
                                No = "ac" + Global.RandCode(5),
                                Name = name1,
                                SuperId = parentId
                            };
                            deptOp.Save(parentDept);
                        }
                        parentId = parentDept.Id;
                    }
                    oldDept = new ESDept()
                    {
                        Id = 0,
                        No = "gc" + Global.RandCode(5),
                        Name = names[names.Length - 1],
                        SuperId = parentId
                    };
                    deptOp.Save(oldDept);
                    t.NewDeptNo = oldDept.No;
                    // The full path is recorded here whatever the match mode, so under number
                    // matching it never causes a later entry to be skipped.
                    reDeptList.Add(name);
                }
                else
                {
                    // With creation off this random number is never saved, so users of this entry
                    // end up with no department in Step2.
                    oldDept = new ESDept()
                    {
                        Id = 0,
                        No = "gc" + Global.RandCode(5),
                    };
                    t.NewDeptNo = oldDept.No;
                }
            }
        }

        /// <summary>
        /// Loads every department with GetList(-1, ""). A null result shows the repository error
        /// and returns null to the caller.
        /// </summary>
        List<ESDept> GetDeptList(string pId)
        {
            ESDeptRepo deptOp = new ESDeptRepo();
            List<ESDept> deptList = new List<ESDept>();
            deptOp.Connect(Global.g_connState);
            deptList = deptOp.GetList(-1, "");
            if (deptList == null)
            {
                ShowErrorMessage(deptOp.ErrDescription);
                return null;
            }
            return deptList.ToList();
        }

        #region 第一步

        [RelayCommand]
        async void SaveTmp()
        {
            var select = await PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "Tmp", "*.xlsx|*.xls");
            if (string.IsNullOrEmpty(select))
            {
                return;
            }
            DataTable dt = new DataTable();
            dt.TableName = ResourceControl.LoadResString("R50005", "用户");
            dt.Columns.Add(ResourceControl.LoadResString("R51817", "姓名"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51838", "显示名"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51818", "登录名"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString(51814, "部门"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51831", "部门编号"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51843", "密码"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51819", "手机"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51820", "电子邮件"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51841", "微信号"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51821", "角色"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51844", "是否是LDAP账户"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R25715", "电子签章"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString(80438, "部门全称"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51733", "只能从以下IP登录"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51735", "不能多点同时登录"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51757", "登录后自动中断已有连接"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51756", "不允许用户自己修改口令"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51758", "不允许设置代理人"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R51783", "登录时需要短信验证码验证"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R70616", "企业微信账号"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R70615", "钉钉UserId"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R85404", "飞书UserId"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R85405", "登录时需要邮件验证码验证"), System.Type.GetType("System.String"));
            dt.Columns.Add(ResourceControl.LoadResString("R52747", "状态"), System.Type.GetType("System.String"));
            try
            {
                ExcelOperator excelHelper = new ExcelOperator();
                excelHelper.Export(dt, select);
                ShowSuccessMessage(ResourceControl.LoadResString("R27018", "导出成功"));
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        private async void SelectFile()
        {
            var select = await PubHelper.OpenOneFile(TopLevel.GetTopLevel(Global.MainWnd), "*.xlsx|*.xls|*.XLSX|*.XLS");
            if (string.IsNullOrEmpty(select))
            {
                return;
            }
            ImportUserModel.SelectFile = ReadExcel(select) ? select : "";

        }

        /// <summary>
        /// Loads the sheet into dt and appends unique name, operation and existUserId. With the 24
        /// template columns these land at 24, 25 and 26, the indices Step1 and Step2 use. The
        /// unique name starts as a copy of the name in column 0, and any exception is shown and
        /// yields false.
        /// </summary>
        bool ReadExcel(string fileName)
        {
            try
            {
                dt = ExcelToDataTable(fileName, "", true);
                dt.Columns.Add(new DataColumn(ResourceControl.LoadResString(81995, "唯一名")));
                dt.Columns.Add(new DataColumn(ResourceControl.LoadResString(80033, "操作")));
                dt.Columns.Add(new DataColumn("existUserId"));
                foreach (DataRow dr in dt.Rows)
                {
                    dr[24] = dr[0];
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads one sheet into a table of strings. The workbook format follows the .xlsx or .xls
        /// extension, ignoring case. The first row gives the column names and, through LastCellNum,
        /// the width; each later row becomes a table row of cell ToString values. On any exception
        /// it shows the message and returns null.
        /// </summary>
        public DataTable ExcelToDataTable(string fileName, string sheetName, bool isFirstRowColumn)
        {
            ISheet sheet = null;
            DataTable data = new DataTable();
            int startRow = 0;
            try
            {
                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                IWorkbook workbook = null;

                if (fileName.ToLower().EndsWith(".xlsx"))
                {
                    workbook = new XSSFWorkbook(fs);
                }
                else if (fileName.ToLower().EndsWith(".xls"))
                {
                    workbook = new HSSFWorkbook(fs);
                }

                if (sheetName != null)
                {
                    sheet = workbook.GetSheet(sheetName);
                    if (sheet == null) //如果没有找到指定的sheetName对应的sheet，则尝试获取第一个sheet
                    {
                        sheet = workbook.GetSheetAt(0);
                    }
                }
                else
                {
                    sheet = workbook.GetSheetAt(0);
                }
                if (sheet != null)
                {
                    IRow firstRow = sheet.GetRow(0);
                    int cellCount = firstRow.LastCellNum; //一行最后一个cell的编号 即总的列数

                    if (isFirstRowColumn)
                    {
                        for (int i = firstRow.FirstCellNum; i < cellCount; ++i)
                        {
                            ICell cell = firstRow.GetCell(i);
                            if (cell != null)
                            {
                                string cellValue = cell.StringCellValue;
                                if (cellValue != null)
                                {
                                    DataColumn column = new DataColumn(cellValue);
                                    data.Columns.Add(column);
                                }
                            }
                        }
                        // Data starts one row after the first used row whether or not headers are
                        // read, so that row is never imported as data.
                        startRow = sheet.FirstRowNum + 1;
                    }
                    else
                    {
                        startRow = sheet.FirstRowNum + 1;
                    }

                    //最后一行的标号
                    int rowCount = sheet.LastRowNum;

                    // LastRowNum is the index of the last row, so the bound is inclusive. A header
                    // at row 0 with rows 1 to 3 filled yields rows 1, 2 and 3.
                    for (int i = startRow; i <= rowCount; ++i)
                    {
                        IRow row = sheet.GetRow(i);
                        if (row == null) continue; //没有数据的行默认是null
                        DataRow dataRow = data.NewRow();
                        // Cells are placed by sheet column index j, so each value goes to the
                        // table column at the same position as its header.
                        for (int j = row.FirstCellNum; j < cellCount; ++j)
                        {
                            if (row.GetCell(j) != null)
                                dataRow[j] = row.GetCell(j).ToString();
                        }
                        data.Rows.Add(dataRow);
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shows the file area for source key 0 and the application list for key 1.
        /// </summary>
        public void ImportSrcChanged()
        {
            ImportUserModel.SrcFileVisible = int.Parse(ImportUserModel.ImportSrcListSelected.key.ToString()) == 0;
            ImportUserModel.SrcAppVisible = int.Parse(ImportUserModel.ImportSrcListSelected.key.ToString()) == 1;
        }

        #endregion
        [RelayCommand]
        void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
