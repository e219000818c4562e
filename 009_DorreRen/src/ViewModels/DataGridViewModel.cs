/*
 * View model behind a data grid whose columns and rows live in a DataTable and are shown through
 * the DataView in DataSource. Every edit changes the table's rows and then calls Refresh, which
 * hands the table's default view back to the bound property so the grid picks up the change. Rows
 * are addressed by their index in the view, and GetRowData turns that index into the underlying
 * DataRow for reads and writes. A per-column flag remembers the last header checkbox state, and
 * CurrentRowIndex tracks the selected row for moving rows up and down.
 */
using Avalonia.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using Semi.Avalonia;
using System;
using System.Collections.Generic;
using System.Data;
using static DorreRen.Public.Global;
using DorreRen.Views;
using NPOI.Util;

namespace DorreRen.ViewModels;

public partial class DataGridViewModel : ViewModelBase
{
    [ObservableProperty]
    private DataView _DataSource = new DataView();
    [ObservableProperty]
    private bool _AutoGenerateColumns = false;
    [ObservableProperty]
    private int _CurrentRowIndex = -1;
    /// <summary>
    /// Maps a column index to the value last pushed to all rows by its header checkbox; a column is
    /// missing until its header is first clicked.
    /// </summary>
    private Dictionary<int, bool> m_oHeaderCheckState = new Dictionary<int, bool>();


    public DataGridViewModel()
    {
    }

    /// <summary>
    /// 按下表头复选框的响应
    /// </summary>
    /// <param name="c">列数</param>
    [RelayCommand]
    private void CheckboxHeaderClick(int c)
    {
        // A column not yet seen starts at false, so its first click flips it to true and checks
        // every row.
        if (!m_oHeaderCheckState.ContainsKey(c))
            m_oHeaderCheckState.Add(c, false);

        m_oHeaderCheckState[c] = !m_oHeaderCheckState[c];
        // The flag is toggled even when there are no rows, so the next click on that header sets
        // the opposite value.
        if (RowCount == 0)
            return;
        foreach (DataRowView drv in this.DataSource)
            drv.Row[c] = m_oHeaderCheckState[c];
        Refresh();
    }
    /// <summary>
    /// 行数
    /// </summary>
    public int RowCount
    {
        get
        {
            return DataSource.Count;
        }
    }
    /// <summary>
    /// 刷新数据源
    /// </summary>
    private void Refresh()
    {
        // A new DataView() built by ClearDataSource has no table, and then nothing is rebound.
        var dt = DataSource.Table;
        if (dt == null)
            return;
        
        int index = CurrentRowIndex;
        // Going through null first makes the generated setter see a change and notify the grid,
        // even when the table's default view is the same instance as the current source.
        DataSource = null;
        DataSource = dt.DefaultView;
        // The saved row index is set back after the source is replaced, so UpRow and DownRow can
        // still use the selection.
        CurrentRowIndex = index;
    }
    /// <summary>
    /// 清除数据源
    /// </summary>
    public void ClearDataSource()
    {
        this.DataSource = new DataView();
        Refresh();
    }
    /// <summary>
    /// 清除数据
    /// </summary>
    public void ClearData()
    {
        if (this.DataSource != null && this.DataSource.Table != null)
        {
            this.DataSource.Table.Clear();
            Refresh();
        }
    }
    /// <summary>
    /// 清除表头复选框状态
    /// </summary>
    public void ClearHeaderCheckState()
    {
        m_oHeaderCheckState.Clear();
    }
    /// <summary>
    /// 获取单元格值
    /// </summary>
    public object GetVal(int rowIndex, int colIndex)
    {
        DataRow row = GetRowData(rowIndex);
        if (row == null)
        {
            return null;
        }

        return row[colIndex];
    }
    /// <summary>
    /// 设置单元格值
    /// </summary>
    public void SetVal(int rowIndex, int colIndex, object v)
    {
        DataRow row = GetRowData(rowIndex);
        if (row == null)
        {
            return;
        }

        row[colIndex] = v;
        Refresh();
    }
    /// <summary>
    /// The filter is applied to the current view; Refresh then binds the table's default view.
    /// </summary>
    public void SetFilter(string filter)
    {
        this.DataSource.RowFilter=filter;
        Refresh();
    }
    
    public void SetRow(int rowIndex, bool multiSelected, params object[] values)
    {
        // Column 0 holds the row's multi-select flag, and values fill columns 1 onward: three
        // values fill columns 1 to 3.
        DataRow newRow = this.DataSource.Table.NewRow();
        newRow[0] = multiSelected;
        for (int i = 0; i < values.Length; i++)
        {
            newRow[i + 1] = values[i];
        }
        // With 3 rows, an index of 3 or more appends the row, while an index of 1 inserts it
        // before the table's second row.
        if (this.DataSource.Count == 0 || rowIndex >= this.DataSource.Count)
            this.DataSource.Table.Rows.Add(newRow);
        else
            this.DataSource.Table.Rows.InsertAt(newRow, rowIndex);
        Refresh();
    }
    /// <summary>
    /// 查找列值为指定值的行
    /// </summary>
    public int FindRow(int columnIndex, object value)
    {
        DataRow row;
        string destValue;
        string currentValue;

        // Matching is done on ToString, so 5 matches "5", and null matches an empty string or a
        // DBNull cell, because DBNull prints as empty.
        destValue = (value == null) ? "" : value.ToString();

        for (int i = 0; i < this.DataSource.Count; i++)
        {
            row = this.DataSource[i].Row;
            currentValue = (row[columnIndex] == null) ? "" : row[columnIndex].ToString();
            if (currentValue == destValue)
                return i;
        }

        return -1;
    }
    /// <summary>
    /// 删除指定行
    /// </summary>
    public void RemoveAt(int rowIndex)
    {
        if (rowIndex < 0)
            return;
        // The index counts rows in the view, so it follows the active filter.
        this.DataSource.Delete(rowIndex);
        Refresh();
    }
    /// <summary>
    /// 改变选择状态
    /// </summary>
    public void ChangeCheckState(int r, int c)
    {
        // An empty or DBNull cell counts as unchecked, so the first toggle stores true.
        object val = GetVal(r, c);
        if (val == null || val == DBNull.Value)
            val = false;
        SetVal(r, c, !(bool)val);
        Refresh();
    }
    /// <summary>
    /// 获取DataRow
    /// </summary>
    private DataRow? GetRowData(int rowIndex)
    {
        if (rowIndex == -1)
            return null;
        // An index at or past the view's row count gives null, and callers return without doing
        // anything.
        if (this.DataSource == null || this.DataSource.Count <= rowIndex)
        {
            return null;
        }

        return this.DataSource[rowIndex].Row;
    }
    /// <summary>
    /// 选中行上移一行
    /// </summary>
    public void UpRow()
    {
        if (CurrentRowIndex == -1)
            return;
        int index = CurrentRowIndex;
        if (index <= 0)
            return;
        DataRow row1 = GetRowData(index);
        DataRow row2 = GetRowData(index - 1);

        // The two rows keep their places in the table and only their values are swapped, using a
        // detached scratch row to hold the first row's values.
        DataRow temp = this.DataSource.Table.NewRow();
        temp.ItemArray = row1.ItemArray;
        row1.ItemArray = row2.ItemArray;

        row2.ItemArray = temp.ItemArray;
        Refresh();
        // The selection follows the moved values to the row above.
        CurrentRowIndex = index-1;
    }
    /// <summary>
    /// 选中行下移
    /// </summary>
    public void DownRow()
    {
        if (CurrentRowIndex == -1)
            return;
        int index = CurrentRowIndex;
        if (index >= this.RowCount - 1)
            return;

        DataRow row1 = GetRowData(index);
        DataRow row2 = GetRowData(index + 1);

        DataRow temp = this.DataSource.Table.NewRow();
        temp.ItemArray = row1.ItemArray;
        row1.ItemArray = row2.ItemArray;
        row2.ItemArray = temp.ItemArray;

        Refresh();
        // The selection follows the moved values to the row below; the earlier check stops the
        // last row from moving down.
        CurrentRowIndex = index + 1;

    }
}
