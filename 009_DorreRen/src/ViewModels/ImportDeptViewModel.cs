/*
 * Drives a three-tab wizard that imports departments into the connected database, either from an
 * Excel sheet or from another application's department list. The shared DataTable dt holds the
 * source rows in an expected column order: No, name, superior No, full name, unique name,
 * operation. SelectFile/ReadExcel or ESDeptToDataTable fill it. Step1 matches each row against
 * existing departments, writes an operation code into it and shows it in grd. Step2 reads the
 * chosen operations back from grd and hands the rows to ImportDept, which saves them through
 * ESDeptRepo. Init must run before the wizard is used, and grd must be assigned before Step1 runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace DorreRen.ViewModels;

public partial class ImportDeptViewModel : ViewModelBase
{
    /// <summary>
    /// Wizard state bound to the view: tab index, visibility flags, combo lists and the user's
    /// match/operation choices.
    /// </summary>
    [ObservableProperty] private ImportDeptModel _ImportDeptModel = new();
    /// <summary>
    /// Working table shared by the reading, matching and import steps. It is replaced wholesale
    /// whenever a file is read or an application's departments are loaded.
    /// </summary>
    private DataTable dt = new();


    public ImportDeptViewModel()
    {
    }

    /// <summary>
    /// Fills the combo lists and selects the first entry of each. Keys matter later: source 0 is
    /// file and 1 is application; match type 0 is full name and 1 is department No.
    /// </summary>
    public void Init()
    {
        // Sets the tab visibility and button state for the starting index before the lists are
        // built.
        NavPage();
        ImportDeptModel.ImportSrcList
            .Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString("R80847", "从文件导入")));
        ImportDeptModel.ImportSrcList.Add(
            new ComboBoxKeyValue(1, ResourceControl.LoadResString("R80848", "从应用导入")));

        ImportDeptModel.ImportSrcListSelected = ImportDeptModel.ImportSrcList[0];

        ImportDeptModel.SameDeptTypeList
            .Add(new ComboBoxKeyValue(0, ResourceControl.LoadResString(80438, "部门全称")));
        ImportDeptModel.SameDeptTypeList
            .Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString("R80216", "部门编号")));
        ImportDeptModel.SameDeptTypeListSelected = ImportDeptModel.SameDeptTypeList[0];

        // Application list key is r.Db, which ESDeptToDataTable later passes as the second Connect
        // argument to read that application's departments.
        var repo = new ESApplicationRepo();
        repo.Connect(Global.g_connState);

        var lsts = repo.GetAll();
        foreach (var r in lsts) ImportDeptModel.AppList.Add(new ComboBoxKeyValue(r.Db, r.AppName));

        // Indexing [0] needs the repository to have returned at least one application.
        ImportDeptModel.AppListSelected = ImportDeptModel.AppList[0];
    }


    /// <summary>
    /// Derives every tab and button flag from TabSelectedIndex alone, so Prev and Next only change
    /// the index and call this.
    /// </summary>
    private void NavPage()
    {
        ImportDeptModel.TabItem0Visible = ImportDeptModel.TabSelectedIndex == 0;
        ImportDeptModel.TabItem1Visible = ImportDeptModel.TabSelectedIndex == 1;
        ImportDeptModel.TabItem2Visible = ImportDeptModel.TabSelectedIndex == 2;

        ImportDeptModel.BtnPrevVisible = ImportDeptModel.TabSelectedIndex != 0;
        // On the last tab (index 2) the Next button carries the finish caption instead of the
        // next-step caption.
        ImportDeptModel.BtnNextContent = ImportDeptModel.TabSelectedIndex == 2
            ? ResourceControl.LoadResString("R51813", "完成")
            : ResourceControl.LoadResString("R51803", "下一步>");
    }

    [RelayCommand]
    private void Prev()
    {
        // Prev is hidden on tab 0 by NavPage, so the index is not expected to go below zero here.
        ImportDeptModel.TabSelectedIndex--;
        NavPage();
    }

    [RelayCommand]
    private void Next()
    {
        // Leaving tab 0 with the file source requires a file that ReadExcel accepted; SelectFile
        // clears the path when reading fails.
        if (ImportDeptModel.TabSelectedIndex == 0 &&
            int.Parse(ImportDeptModel.ImportSrcListSelected!.key.ToString()) == 0 &&
            ImportDeptModel.SelectFile == "")
        {
            ShowErrorMessage(ResourceControl.LoadResString("R51825", "请先选择文件！"));
            return;
        }

        // With the application source, dt is rebuilt from that application each time tab 0 is
        // left, replacing any table read from a file.
        if (ImportDeptModel.TabSelectedIndex == 0 &&
            int.Parse(ImportDeptModel.ImportSrcListSelected!.key.ToString()) == 1)
            ESDeptToDataTable();
        // Each step runs before the index moves on; a Step1 that stops on an error keeps the
        // wizard on its tab.
        if (ImportDeptModel.TabSelectedIndex == 1)
        {
            if (!Step1()) return;
        }
        else if (ImportDeptModel.TabSelectedIndex == 2) Step2();

        // Reached after tab 0, after a successful Step1, or after Step2.
        ImportDeptModel.TabSelectedIndex++;
        NavPage();
    }

    /// <summary>
    /// Builds dt with the same six-column layout ReadExcel produces, so Step1 and Step2 can address
    /// columns by index regardless of source.
    /// </summary>
    private void ESDeptToDataTable()
    {
        var app = ImportDeptModel.AppListSelected!.key.ToString();
        var repo = new ESDeptRepo();

        // Connects to the selected application's database rather than the current one, unlike the
        // other repository uses in this class.
        repo.Connect(Global.g_connState, app);
        var eSMods = repo.GetList();


        dt = new DataTable();

        // Order matters: Step1 and Step2 read index 0 as No, 2 as superior No, 3 as full name and
        // 5 as operation.
        var cols = new[]
        {
            ResourceControl.LoadResString("R50123", "部门编号"),
            ResourceControl.LoadResString("R50124", "部门名称"),
            ResourceControl.LoadResString("R51213", "上级编号"),
            ResourceControl.LoadResString(80438, "部门全称"),
            ResourceControl.LoadResString(81995, "唯一名"),
            ResourceControl.LoadResString(80033, "操作")
        };
        foreach (var c in cols)
        {
            var column = new DataColumn();
            column.Caption = c;
            column.ColumnName = c;
            // Equivalent to typeof(string); every column is text.
            column.DataType = Type.GetType("System.String");
            column.AllowDBNull = true;
            dt.Columns.Add(column);
        }


        // Unique name takes the department Name here, whereas ReadExcel copies the No into it. The
        // operation column starts empty until Step1 fills it.
        foreach (var eSMod in eSMods)
            dt.Rows.Add(eSMod.No, eSMod.Name, eSMod.SuperNo, eSMod.FullName,
                eSMod.Name, "");
    }

    /// <summary>
    /// Returns false and leaves dt partly updated when a row lacks the field used for matching;
    /// Next then stays on tab 1.
    /// </summary>
    private bool Step1()
    {
        var repo = new ESDeptRepo();

        repo.Connect(Global.g_connState);

        var deptList = repo.GetList();


        // Each row is matched against the department list loaded once above, so rows in the same
        // batch do not see each other.
        for (var i = 0; i < dt.Rows.Count; i++)
        {
            ESDept? tmp = null;
            // Operation codes follow the BindGrd dropdown: 1 overwrite, 2 ignore, 3 add. An
            // unmatched row becomes add when CreateDeptNoExistChecked is set, else ignore.
            var op = ImportDeptModel.CreateDeptNoExistChecked ? 3 : 2;

            var sameDeptType = int.Parse(ImportDeptModel.SameDeptTypeListSelected!.key.ToString());

            // Example: with match type 0, a row whose column 3 is "A-B" matches the first existing
            // department whose FullName is exactly "A-B".
            switch (sameDeptType)
            {
                case 0: //部门全称
                    if (string.IsNullOrWhiteSpace(dt.Rows[i][3].ToString()))
                    {
                        ShowErrorMessage("Name:" + dt.Rows[i][1] +
                                         ResourceControl.LoadResString("R51853", "部门全称不能为空"));
                        return false;
                    }

                    tmp = deptList.FirstOrDefault(o => o.FullName == dt.Rows[i][3].ToString());
                    break;
                case 1: //部门编号
                    if (string.IsNullOrWhiteSpace(dt.Rows[i][0].ToString()))
                    {
                        ShowErrorMessage("Name:" + dt.Rows[i][1] +
                                         ResourceControl.LoadResString("R51854", "部门编号不能为空"));
                        return false;
                    }

                    tmp = deptList.FirstOrDefault(o => o.No == dt.Rows[i][0].ToString());
                    break;
            }

            // A matched row takes the operation from whichever SameDeptOp option is set, checked
            // in order 1, 2, 3. If none is set, the default from above stays.
            if (tmp != null)
            {
                if (ImportDeptModel.SameDeptOp1)
                    op = 1;
                else if (ImportDeptModel.SameDeptOp2)
                    op = 2;
                else if (ImportDeptModel.SameDeptOp3)
                    op = 3;
            }


            // Column 5 is the operation column in both table layouts.
            dt.Rows[i][5] = op;
        }


        // The grid gets a copy, so later edits in the grid do not change dt; Step2 reads
        // operations back from grd instead.
        BindGrd(dt.Copy());
        return true;
    }

    /// <summary>
    /// Combines dt's department fields with the operation the user left in the grid for the same
    /// row index, then imports them and reports the count.
    /// </summary>
    private void Step2()
    {
        var repo = new ESDeptRepo();

        repo.Connect(Global.g_connState);


        var list = new List<ImportExeclESDept>();
        // Computed from the same options Step1 uses; ImportDept itself acts on each item's OrdNum.
        var sameDeptOp = 1;
        if (ImportDeptModel.SameDeptOp1)
            sameDeptOp = 1;
        else if (ImportDeptModel.SameDeptOp2)
            sameDeptOp = 2;
        else if (ImportDeptModel.SameDeptOp3)
            sameDeptOp = 3;


        for (var i = 0; i < dt.Rows.Count; i++)
        {
            var dr = dt.Rows[i];
            // Rows repeating a No already collected are skipped, so only the first row per No is
            // considered.
            var item = list.FirstOrDefault(o => o.No == dr[0].ToString());
            if (item == null)
            {
                // The grid's operation text must parse as a number, or Convert.ToInt16 throws.
                var operation = Convert.ToInt16(grd.GetValText(i, 4));
                if (operation != 2) //覆盖或新增
                {
                    // OrdNum carries the operation code (1 or 3 at this point) for ImportDept to
                    // branch on.
                    list.Add(new ImportExeclESDept
                    {
                        No = dr[0].ToString()!,
                        Name = dr[1].ToString()!,
                        FullName = dr[3].ToString()!,
                        SuperNo = dr[2].ToString()!,
                        SuperFullName = "",
                        OrdNum = operation
                    });
                }
            }
        }

        ImportDept(ImportDeptModel.CreateDeptNoExistChecked,
            int.Parse(ImportDeptModel.SameDeptTypeListSelected!.key.ToString()), sameDeptOp, ref list);

        // GetErrMsg fills the "@" placeholder with the number of items handed to ImportDept.
        SendWinMessageOk(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R52896", "已成功导入 @ 个部门。"),
            new[] { list.Count.ToString() }));
    }

    /// <summary>
    /// Shows No, name, unique name and operation; the operation column is a dropdown whose keys
    /// match Step1's codes.
    /// </summary>
    private void BindGrd(DataTable data)
    {
        var cb = new ObservableCollection<ComboBoxKeyValue>();
        cb.Add(new ComboBoxKeyValue(1, ResourceControl.LoadResString(80858, "覆盖")));
        cb.Add(new ComboBoxKeyValue(2, ResourceControl.LoadResString(80227, "忽略")));
        cb.Add(new ComboBoxKeyValue(3, ResourceControl.LoadResString(80361, "新增")));

        // Columns are rebuilt on every call, so revisiting tab 1 does not stack columns.
        grd.ClearCols();
        grd.AddCol(ResourceControl.LoadResString("R50123", "部门编号"),true,0, CESEnum_GridColEditStyle.eStyleGeneral,CESEnum_GridColDataType.eColIsString);
        grd.AddCol(ResourceControl.LoadResString("R50124", "部门名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        grd.AddCol(ResourceControl.LoadResString(81995, "唯一名"), true,0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString);
        grd.AddCol(ResourceControl.LoadResString(80033, "操作"), true,0, CESEnum_GridColEditStyle.eStyleDropDown, CESEnum_GridColDataType.eColIsString,cb);


        var i = 0;
        foreach (DataRow row in data.Rows)
        {
            // Cells are read by column name from the resource strings, so the table's captions
            // must come from the same resource keys.
            grd.SetRow(i,new object[] {row[ResourceControl.LoadResString("R50123", "部门编号")], row[ResourceControl.LoadResString("R50124", "部门名称")], row[ResourceControl.LoadResString(81995, "唯一名")], row[ResourceControl.LoadResString(80033, "操作")] });
            i++;
        }
    }

    /// <summary>
    /// Saves each item in list order. A matched department is moved, renamed or duplicated under
    /// the parent chain built from its full name. An unmatched one is created when
    /// createDeptNoExist is set. Each item's ExcelDeptNo and NewDeptNo are filled.
    /// </summary>
    private void ImportDept(bool createDeptNoExist, int sameDeptType, int sameDeptOp, ref List<ImportExeclESDept> list)
    {
        var repo = new ESDeptRepo(); //创建的部门使用
        repo.Connect(Global.g_connState);

        foreach (var u in list)
        {
            // Reloaded per item so departments saved for earlier items, including generated
            // parents, are found by later lookups.
            var deptList = GetDeptList("");
            var deptNo = u.No;
            var deptFulllName = u.FullName;
            ESDept? exist = null;

            switch (sameDeptType)
            {
                case 0: //部门全称
                    exist = deptList.FirstOrDefault(o => o.FullName == deptFulllName);
                    break;
                case 1: //部门编号
                    exist = deptList.FirstOrDefault(o => o.No == deptNo);
                    break;
            }

            // Example: "A-B-C" splits into parents "A" and "A-B" and leaf name "C"; a full name
            // without dashes has no parent levels.
            var arrDeptName = deptFulllName.Split('-');
            // Every chain starts under the department with No "_groot".
            var rootDept = deptList.FirstOrDefault(o => o.No == "_groot"); //根 不会为空 一开始有创建的
            var parentDeptId = rootDept!.Id;
            u.ExcelDeptNo = deptNo;

            // The root row itself is never saved; it only records the root's full name and No.
            if (u.No == "_groot")
            {
                u.SuperFullName = rootDept.FullName;
                u.NewDeptNo = rootDept.No;
            }
            else
            {
                if (exist != null)
                {
                    switch (u.OrdNum)
                    {
                        case 1: //覆盖   给原部门上级  赋值
                        case 3: //新增
                            // For each prefix of the full name, an existing department with that
                            // full name is reused, or a new one is saved under the previous level.
                            // parentDeptId ends at the immediate parent.
                            var parentDeptFullName = "";
                            var name = "";
                            for (var i = 0; i < arrDeptName.Length - 1; i++) //辅助层级  生成的部门默认不能修改
                            {
                                name = arrDeptName[i];
                                parentDeptFullName = parentDeptFullName + name + "-";
                                var tmpRand = Global.RandCode();
                                // parentDeptFullName keeps a trailing dash ("A-", then "A-B-"),
                                // which Trim removes before comparing with FullName.
                                var pdept = deptList.FirstOrDefault(o => o.FullName == parentDeptFullName.Trim('-'));
                                if (pdept == null)
                                {
                                    pdept = new ESDept();
                                    pdept.Id = 0;
                                    pdept.No = "gc" + tmpRand;
                                    pdept.Name = name;
                                    pdept.SuperId = parentDeptId;
                                    repo.Save(pdept);
                                }

                                // The next level and the leaf are attached to this Id, so it must
                                // hold the saved department's Id.
                                parentDeptId = pdept.Id;
                            }


                            if (u.OrdNum == 1)
                            {
                                // A parentDeptId of 0 keeps the department's current parent.
                                exist.SuperId = parentDeptId == 0 ? exist.SuperId : parentDeptId;
                                exist.Name = arrDeptName[arrDeptName.Length - 1];
                            }
                            else
                            {
                                // Id 0 is the same value given to the new departments above. No
                                // and Name get separate random suffixes to set the copy apart from
                                // the matched department.
                                exist.Id = 0;
                                exist.SuperId = parentDeptId == 0 ? exist.SuperId : parentDeptId;
                                exist.No = exist.No + "_" + Global.RandCode();
                                exist.Name = arrDeptName[arrDeptName.Length - 1] + "_" + Global.RandCode();
                            }

                            repo.Save(exist);
                            u.NewDeptNo = exist.No;
                            break;
                        case 2: //忽略  不做导入处理
                        default:
                            // NewDeptNo still records the matched department's No even though
                            // nothing is saved.
                            u.NewDeptNo = exist.No;
                            break;
                    }
                }
                else //不存在 新增全新 -如果有上级部门 创建
                {
                    // Same parent-chain walk as above, except generated parents get the "ac"
                    // prefix; the leaf itself gets "gc".
                    if (createDeptNoExist)
                    {
                        var parentDeptFullName = "";
                        string name = "";
                        for (var i = 0; i < arrDeptName.Length - 1; i++) //辅助层级  生成的部门默认不能修改
                        {
                            name = arrDeptName[i];
                            parentDeptFullName = parentDeptFullName + name + "-";
                            var pdept = deptList.FirstOrDefault(o=>o.FullName== parentDeptFullName.Trim('-'));
                            if (pdept == null)
                            {
                                pdept = new ESDept();
                                pdept.Id = 0;
                                pdept.No = "ac" + Global.RandCode();
                                pdept.Name = name;
                                pdept.SuperId = parentDeptId;
                                repo.Save(pdept);
                            }

                            parentDeptId = pdept.Id;
                        }

                        exist = new ESDept();
                        exist.Id = 0;
                        exist.No = "gc" + Global.RandCode();
                        exist.Name = arrDeptName[arrDeptName.Length - 1];
                        exist.SuperId = parentDeptId;
                        repo.Save(exist);
                        u.NewDeptNo = exist.No;
                    }
                    else
                    {
                        // Without createDeptNoExist nothing is saved; the item only gets a
                        // generated No in NewDeptNo.
                        exist = new ESDept();
                        exist.Id = 0;
                        exist.No = "gc" + Global.RandCode();
                        u.NewDeptNo = exist.No;
                    }

                }
            }
        }
    }

    /// <summary>
    /// pId is not read; the full list is always returned. On a null list from the repository the
    /// error is shown and null returned.
    /// </summary>
    private List<ESDept> GetDeptList(string pId)
    {
        var repo = new ESDeptRepo();
        var deptList = new List<ESDept>();

        repo.Connect(Global.g_connState);
        deptList = repo.GetList();

        if (deptList == null)
        {
            ShowErrorMessage(repo.ErrDescription);
            return null;
        }

        return deptList.ToList();
    }


    /// <summary>
    /// Writes an empty workbook whose four headers are the layout ReadExcel expects at columns 0-3,
    /// for the user to fill in.
    /// </summary>
    [RelayCommand]
    private async void SaveTmp()
    {
        // A cancelled save dialog returns an empty path and ends the command.
        var file = await PubHelper.SaveFile(TopLevel.GetTopLevel(Global.MainWnd), "Tmp", "*.xlsx|*.xls");
        if (string.IsNullOrEmpty(file)) return;

        var repo = new ESDeptRepo();

        repo.Connect(Global.g_connState);


        // The table has no rows, so only the sheet name and header row carry information.
        DataTable table = new DataTable();
        table.TableName = ResourceControl.LoadResString("R51814", "部门");
        table.Columns.Add(ResourceControl.LoadResString("R50123", "部门编号"), Type.GetType("System.String"));
        table.Columns.Add(ResourceControl.LoadResString("R50124", "部门名称"), Type.GetType("System.String"));
        table.Columns.Add(ResourceControl.LoadResString("R51213", "上级编号"), Type.GetType("System.String"));
        table.Columns.Add(ResourceControl.LoadResString(80438, "部门全称"), Type.GetType("System.String"));
        try
        {
            var excelOperator = new ExcelOperator();
            excelOperator.Export(table, file);
            ShowSuccessMessage(ResourceControl.LoadResString("R27018", "导出成功"));
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
        }
    }




    /// <summary>
    /// The chosen path is kept only if the file reads successfully, which is what Next checks on
    /// tab 0.
    /// </summary>
    [RelayCommand]
    private async void SelectFile()
    {
        var file = await PubHelper.OpenOneFile(TopLevel.GetTopLevel(Global.MainWnd), "*.xlsx|*.xls|*.XLSX|*.XLS");
        if (string.IsNullOrEmpty(file)) return;

        ImportDeptModel.SelectFile = ReadExcel(file) ? file : "";
    }

    private bool ReadExcel(string fileName)
    {
        try
        {
            var cols = true;
            // The first row supplies headers; the sheet is expected to hold exactly four columns
            // so the two appended ones land at indexes 4 and 5.
            dt = ExcelToDataTable(fileName, "", cols);
            dt.Columns.Add(new DataColumn(ResourceControl.LoadResString(81995, "唯一名")));
            dt.Columns.Add(new DataColumn(ResourceControl.LoadResString(80033, "操作")));

            // For file imports the unique name column starts as a copy of the department No.
            foreach (DataRow row in dt.Rows)
                row[4] = row[0];
            return true;
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads one sheet into a text-only DataTable. It shows the exception message and returns null
    /// on any failure, including an unrecognised extension or a missing first row.
    /// </summary>
    public DataTable ExcelToDataTable(string fileName, string sheetName, bool isFirstRowColumn)
    {
        ISheet sheet = null;
        DataTable data = new DataTable();
        var startRow = 0;
        try
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                IWorkbook workbook = null;
                // The extension is compared case-insensitively and selects XSSF for .xlsx and HSSF
                // for .xls.
                if (fileName.ToLower().EndsWith(".xlsx"))
                    workbook = new XSSFWorkbook(fs);
                else if (fileName.ToLower().EndsWith(".xls"))
                    workbook = new HSSFWorkbook(fs);

                // ReadExcel passes "", which is not null, so a named lookup is tried first and
                // falls back to the first sheet.
                if (sheetName != null)
                {
                    sheet = workbook.GetSheet(sheetName);
                    if (sheet == null) //如果没有找到指定的sheetName对应的sheet，则尝试获取第一个sheet
                        sheet = workbook.GetSheetAt(0);
                }
                else
                {
                    sheet = workbook.GetSheetAt(0);
                }

                if (sheet != null)
                {
                    var firstRow = sheet.GetRow(0);
                    // LastCellNum is one past the last cell index, so a header row with cells 0-3
                    // gives 4 and the loops below stop before it.
                    var cellCount = firstRow.LastCellNum; //一行最后一个cell的编号 即总的列数

                    if (isFirstRowColumn)
                    {
                        // Blank header cells add no column, which shifts the columns of later
                        // headers to the left.
                        for (var i = firstRow.FirstCellNum; i < cellCount; i++)
                        {
                            var cell = firstRow.GetCell(i);
                            if (cell != null)
                            {
                                var cellValue = cell.StringCellValue;
                                if (cellValue != null)
                                {
                                    var column = new DataColumn(cellValue);
                                    data.Columns.Add(column);
                                }
                            }
                        }

                        // Both branches start at the row after FirstRowNum, so the first row is
                        // never read as data.
                        startRow = sheet.FirstRowNum + 1;
                    }
                    else
                    {
                        startRow = sheet.FirstRowNum + 1;
                    }

                    //最后一行的标号
                    var rowCount = sheet.LastRowNum;
                    // LastRowNum is inclusive, hence <=.
                    for (var i = startRow; i <= rowCount; ++i)
                    {
                        var row = sheet.GetRow(i);
                        if (row == null) continue; //没有数据的行默认是null　　　　　　　

                        var dataRow = data.NewRow();
                        // Cell j is stored at column j, so data columns line up only when the
                        // headers start at cell 0 without gaps. Empty cells stay DBNull.
                        for (var j = row.FirstCellNum; j < cellCount; ++j)
                            if (row.GetCell(j) != null) //同理，没有数据的单元格都默认是null
                                dataRow[j] = row.GetCell(j).ToString();

                        data.Rows.Add(dataRow);
                    }
                }

                return data;
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Shows the file picker for source key 0 and the application list for key 1.
    /// </summary>
    public void ImportSrcChanged()
    {
        ImportDeptModel.SrcFileVisible = int.Parse(ImportDeptModel.ImportSrcListSelected.key.ToString()) == 0;
        ImportDeptModel.SrcAppVisible = int.Parse(ImportDeptModel.ImportSrcListSelected.key.ToString()) == 1;
    }


    /// <summary>
    /// Closes the wizard without importing.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        //关闭窗口
        SendWinMessageCancel();
    }
    /// <summary>
    /// Data grid supplied from outside; BindGrd fills it and Step2 reads the operation choices from
    /// it.
    /// </summary>
    public UC_DataGrid grd;
}


/// <summary>
/// Department carrying import bookkeeping. OrdNum holds the chosen operation code while the item
/// passes from Step2 to ImportDept.
/// </summary>
public class ImportExeclESDept : ESDept
{
    /// <summary>
    /// The No as read from the source rows.
    /// </summary>
    public string ExcelDeptNo;
    /// <summary>
    /// The No the department has after ImportDept: the matched, created, copied or generated one.
    /// </summary>
    public string NewDeptNo;
}
