/*
 * Test view model that sets up two grids, each with one string column and one row, and a command
 * that changes the bound AAA text. grd1 and grd2 must be assigned before Init is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DorreRen.ViewModels;

public partial class TestViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _AAA= "rrr";

    public ObservableCollection<ComboBoxKeyValue> DBProductSource { get => _DBProductSource; set => _DBProductSource = value; }

    public List<ComboBoxKeyValue> list1 { get; set; } = new List<ComboBoxKeyValue>();
    public Dictionary<string, string> Dic1 { get; set; } = new Dictionary<string, string>();

    public UC_DataGrid grd1;
    public UC_DataGrid grd2;
    private ObservableCollection<ComboBoxKeyValue> _DBProductSource = new ObservableCollection<ComboBoxKeyValue>();

    public TestViewModel()
    {
    }
    public void Init()
    {
        // Adding a key that already exists throws, so a second Init call fails here.
        Dic1.Add("a", "a");
        Dic1.Add("b", "b");

        
        grd1.ClearCols();
        grd1.AddCol(ResourceControl.LoadResString(44473, ""), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        // Passing the current row count as the index appends the row after any existing ones.
        grd1.SetRow(grd1.RowCount, "a");

        grd2.ClearCols();
        grd2.AddCol(ResourceControl.LoadResString(44473, ""), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        grd2.SetRow(grd2.RowCount,  "b");
    }
    [RelayCommand]
    internal void Ok()
    {
        // The generated property setter notifies the view, which then shows the new text.
        AAA="dda";
    }
}
