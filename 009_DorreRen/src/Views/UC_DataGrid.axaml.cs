/*
 * Wraps an Avalonia DataGrid whose rows come from a System.Data table held by a DataGridViewModel,
 * which the constructor makes the DataContext. Grid column 0 is always a check-box column for
 * multi-select, and each later grid column is bound by position to the table column with the same
 * index. AddCol builds a grid column and a DataColumn together for each edit style. The public row
 * and cell methods forward to the view model. Grid events are handled here and raised again as
 * this control's own bubbling routed events, carrying row and column indexes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace DorreRen.Views
{
    public partial class UC_DataGrid : UserControl
    {
        /// <summary>
        /// Every member casts DataContext to DataGridViewModel, so assigning a different
        /// DataContext from outside makes those casts throw.
        /// </summary>
        public UC_DataGrid()
        {
            InitializeComponent();
            DataContext = new DataGridViewModel();
            Loaded += (s, e) =>
            {
            };
        }

        public bool Visible
        {
            set
            {
                this.IsVisible = value;
            }
        }
        private bool m_bChkMultiSelect = false;
        /// <summary>
        /// The localized header text also marks the check column. AddCol compares new headers with
        /// it and SetDataSource compares the table's first column name with it, so a data column
        /// with the same name would be taken as the check column.
        /// </summary>
        string cstChkMultiHeader = ResourceControl.LoadResString("6", "全选");
        /// <summary>
        /// The setter only stores the flag while the grid has no columns. AddChkSelectCol later
        /// reads the stored flag as the visibility of column 0.
        /// </summary>
        public bool ChkMultiSelect
        {
            get
            {
                return m_bChkMultiSelect;
            }
            set
            {
                if (m_bChkMultiSelect != value)
                {
                    m_bChkMultiSelect = value;
                    if (grd.Columns.Count > 0)
                        grd.Columns[0].IsVisible = value;
                }
            }
        }
        private void AddChkSelectCol()
        {
            AddCol(cstChkMultiHeader, ChkMultiSelect, 0, CESEnum_GridColEditStyle.eStyleCheckBox);
        }
        public int RowCount
        {
            get
            {
                return ((DataGridViewModel)DataContext).RowCount;
            }
        }
        public int ColumnCount
        {
            get
            {
                return grd.Columns.Count;
            }
        }
        /// <summary>
        /// Writes go to the view model only when rows exist. An index at or past RowCount becomes
        /// 0; for example, RowCount 5 and value 7 selects row 0. Negative values are passed through
        /// unchanged.
        /// </summary>
        public int CurrentRowIndex
        {
            get
            {
                return ((DataGridViewModel)DataContext).CurrentRowIndex;
            }
            set
            {
                if (RowCount > 0)
                {
                    if (value < RowCount)
                    {
                        ((DataGridViewModel)DataContext).CurrentRowIndex = value;
                    }
                    else
                        ((DataGridViewModel)DataContext).CurrentRowIndex = 0;
                }
            }
        }
        /// <summary>
        /// Grid columns and table columns are added in step, so index n in the grid binds to
        /// ItemArray[n] of each row. When the grid is empty, the check column is added first
        /// through a recursive call, which moves the caller's column to index 1. A width of 0 or
        /// less sizes the column automatically.
        /// </summary>
        public void AddCol(string header, bool isVisible = true, int width = 0, CESEnum_GridColEditStyle style = CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType dataType = CESEnum_GridColDataType.eColIsString, ObservableCollection<ComboBoxKeyValue> dropDownList = null)
        {
            if (ColumnCount == 0 && header != cstChkMultiHeader)
            {
                AddChkSelectCol();
            }
            // The index is read before the column is added, so it equals the position the new
            // column will take in both the grid and the table.
            string strBind = $"Row.ItemArray[{grd.Columns.Count}]";
            DataGridLengthUnitType unitType = (width > 0) ? DataGridLengthUnitType.Pixel : DataGridLengthUnitType.Auto;
            DataColumn col = null;
            DataGridColumn column = null;
            // The cell templates below capture iCol and read Row[iCol] directly rather than
            // through strBind.
            int iCol = grd.Columns.Count;
            switch (style)
            {
                case CESEnum_GridColEditStyle.eStyleCheckBox:
                    var checkTemplate = new DataGridCheckBoxColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        Binding = new Avalonia.Data.Binding(strBind),
                        IsReadOnly = false,
                        HeaderTemplate = new FuncDataTemplate<object>((_, _) =>
                        {
                            // The header check box sends its column index to the view model's
                            // command and also raises HeaderCheckedChangeEvent with the new state,
                            // so the owner and the view model both see each toggle.
                            var cb = new CheckBox
                            {
                                Content = header,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Command = ((DataGridViewModel)DataContext).CheckboxHeaderClickCommand,
                                CommandParameter = iCol,
                            };
                            cb.IsCheckedChanged += (s, e) =>
                            {
                                RaiseEvent(new HeaderCheckedChangeEventArgs(HeaderCheckedChangeEvent, ((CheckBox)s).IsChecked.Value, iCol));
                            };
                            return cb;
                        }),
                    };

                    column = checkTemplate;
                    col = new DataColumn(header, typeof(bool));
                    break;

                case CESEnum_GridColEditStyle.eStyleText:
                    var textTemplate = new DataGridTextColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        Binding = new Avalonia.Data.Binding(strBind),
                        IsReadOnly = false,
                    };
                    column = textTemplate;
                    col = new DataColumn(header, typeof(string));
                    break;

                case CESEnum_GridColEditStyle.eStyleImage:
                    var imageTemplate = new DataGridTemplateColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        IsReadOnly = true,
                        CellTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            // A value that is not a Bitmap yields a null Source and an empty cell.
                            var image = new Avalonia.Controls.Image
                            {
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Margin = new Avalonia.Thickness(5),
                                Source = rowView.Row[iCol] as Bitmap,
                            };

                            return image;
                        })
                    };

                    column = imageTemplate;
                    col = new DataColumn(header, typeof(Bitmap));
                    break;

                case CESEnum_GridColEditStyle.eStylePopup:
                    var popupTemplate = new DataGridTemplateColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        IsReadOnly = false,
                        CellTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            return new TextBlock()
                            {
                                Text = rowView.Row[iCol]?.ToString()
                            };
                        }),
                        CellEditingTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            // The pop button appears only while the cell is in edit mode. Its
                            // bubbled click and clear events are caught here and raised again with
                            // the current cell's row and column.
                            var popButton = new UC_PopButton()
                            {
                                Text = rowView.Row[iCol]?.ToString(),
                            };
                            popButton.AddHandler(UC_PopButton.PopUpButtonClickEvent, PopUpButtonClickHandler, RoutingStrategies.Bubble);
                            popButton.AddHandler(UC_PopButton.PopClearButtonClickEvent, PopClearButtonClickHandler, RoutingStrategies.Bubble);
                            return popButton;
                        })
                    };
                    column = popupTemplate;
                    col = new DataColumn(header, typeof(string));
                    break;
                case CESEnum_GridColEditStyle.eStyleDropDown:
                    var dropdownTemplate = new DataGridTemplateColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        IsReadOnly = false,
                        CellTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            // Stored values are keys, and the cell shows the matching entry's
                            // value. Keys are compared as strings, so an int key 3 matches a
                            // stored "3". No match shows empty text.
                            var data = dropDownList.FirstOrDefault(o => 
                                o.key.ToString() == rowView.Row[iCol]?.ToString());

                            string text = data == null ? "" : data.value.ToString();
                            return new TextBlock()
                            {
                                Text = text
                            };
                        }),
                        CellEditingTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            // The combo opens as soon as the editor is built, so a single press on
                            // the cell (see OnCellPointerPressed) shows the list at once.
                            var dropDown = new ComboBox()
                            {
                                IsDropDownOpen = true,
                                ItemsSource = dropDownList,
                                SelectedItem = dropDownList.FirstOrDefault(o =>
                                    o.key.ToString() == rowView.Row[iCol]?.ToString()),
                                DisplayMemberBinding = new Avalonia.Data.Binding("value"),
                            };
                            dropDown.SelectionChanged += (s, e) =>
                            {
                                if (e.AddedItems.Count > 0)
                                {
                                    // The selected key is written back to the row as a string,
                                    // which matches the string-typed DataColumn created for this
                                    // style.
                                    rowView.Row[iCol] = ((ComboBoxKeyValue)e.AddedItems[0]).key.ToString();
                                }
                            };

                            return dropDown;
                        })
                    };
                    column = dropdownTemplate;
                    col = new DataColumn(header, typeof(string));
                    break;

                default:
                    // Every style without its own case lands here. Only eStyleGeneral is
                    // read-only; any other style that falls through is editable but still shows a
                    // plain TextBlock. Data types other than string are right-aligned.
                    var generalTemplate = new DataGridTemplateColumn
                    {
                        Header = header,
                        Width = new DataGridLength(width, unitType),
                        IsVisible = isVisible,
                        IsReadOnly = (style == CESEnum_GridColEditStyle.eStyleGeneral),
                        CellTemplate = new FuncDataTemplate<DataRowView>((rowView, _) =>
                        {
                            return new TextBlock()
                            {
                                Text = rowView.Row[iCol]?.ToString(),
                                HorizontalAlignment = dataType == CESEnum_GridColDataType.eColIsString ? Avalonia.Layout.HorizontalAlignment.Left : Avalonia.Layout.HorizontalAlignment.Right,
                                Margin = new Avalonia.Thickness(5, 0)
                            };
                        })
                    };

                    column = generalTemplate;
                    col = new DataColumn(header, typeof(string));
                    break;
            }
            if (column != null)
            {
                // The style kept in Tag is how OnCellPointerPressed recognizes dropdown columns.
                column.Tag = style;
                grd.Columns.Add(column);
            }

            // When the view model's view has no table yet, a new table is created and its default
            // view becomes the data source, so the first AddCol call sets up storage.
            DataTable dt = ((DataGridViewModel)DataContext).DataSource.Table;
            if (dt == null)
            {
                dt = new DataTable();
                ((DataGridViewModel)DataContext).DataSource = dt.DefaultView;
            }
            dt.Columns.Add(col);
        }
        /// <summary>
        /// Resets the view model's data and header check state before removing the grid columns.
        /// </summary>
        public void ClearCols()
        {
            ((DataGridViewModel)DataContext).ClearDataSource();
            ((DataGridViewModel)DataContext).ClearHeaderCheckState();
            grd.Columns.Clear();
        }
        public void ClearData()
        {
            ((DataGridViewModel)DataContext).ClearData();
        }
        /// <summary>
        /// Rebuilds the columns from dt, then binds the grid to dt's default view. The caller's
        /// table is changed: a bool check column is inserted at ordinal 0 when it is missing, and
        /// existing rows get false there.
        /// </summary>
        public void SetDataSource(DataTable dt, string hiddenCols = "")
        {
            ClearCols();

            if (dt.Columns[0].ColumnName != cstChkMultiHeader)
            {
                DataColumn chkCol = new DataColumn(cstChkMultiHeader, typeof(bool));
                dt.Columns.Add(chkCol);
                chkCol.SetOrdinal(0);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dt.Rows[i][0] = false;
                }
            }

            // The loop starts at 1 because the first AddCol call creates grid column 0 for the
            // check column. Table column i therefore lands at grid column i. Indexes in hiddenCols
            // are counted after the check column is inserted; for example, "2" refers to the
            // second original column.
            for (int i = 1; i < dt.Columns.Count; i++)
            {
                DataColumn dc = dt.Columns[i];
                // The column index, as text, is looked up in hiddenCols using a comma separator; a
                // hit makes the column hidden.
                bool isVisible = !Pubfunc.f_itemExists(i.ToString(), hiddenCols, ",");
                AddCol(dc.ColumnName, isVisible);
            }

            ((DataGridViewModel)DataContext).DataSource = dt.DefaultView;
        }

        /// <summary>
        /// Overload resolution prefers the bool overload for the literal false, so this passes
        /// multiSelected false and an empty value list.
        /// </summary>
        public void SetEmptyRow(int rowIndex)
        {
            SetRow(rowIndex, false);
        }
        /// <summary>
        /// A call whose first value is a bool binds to the overload below, and that bool is taken
        /// as multiSelected rather than as a cell value.
        /// </summary>
        public void SetRow(int rowIndex, params object[] values)
        {
            SetRow(rowIndex, false, values);
        }
        /// <summary>
        /// Requests with a negative row index, or made before any column exists, are ignored
        /// without error.
        /// </summary>
        public void SetRow(int rowIndex, bool multiSelected, params object[] values)
        {
            if (rowIndex < 0)
                return;

            if (ColumnCount == 0)
            {
                return;
            }
            ((DataGridViewModel)DataContext).SetRow(rowIndex, multiSelected, values);
        }
        public int FindRow(int columnIndex, object value)
        {
            return ((DataGridViewModel)DataContext).FindRow(columnIndex, value);
        }
        public void RemoveAt(int rowIndex)
        {
            ((DataGridViewModel)DataContext).RemoveAt(rowIndex);
        }
        private object GetVal(int rowIndex, int colIndex)
        {
            return ((DataGridViewModel)DataContext).GetVal(rowIndex, colIndex);
        }
        public string GetValText(int rowIndex, int colIndex)
        {
            var value = GetVal(rowIndex, colIndex);
            if (value != null)
                return value.ToString();

            return "";
        }
        /// <summary>
        /// int.Parse throws when the text is not a whole number. A DBNull value or empty text
        /// returns zero.
        /// </summary>
        public int GetValInt(int rowIndex, int colIndex)
        {
            var value = GetVal(rowIndex, colIndex);
            // int.Parse throws when the text is not a whole number. A DBNull value or empty text
            // returns zero.
            if (value != null && value != DBNull.Value && value.ToString() != "")
                return int.Parse(value.ToString());
            return 0;
        }
        /// <summary>
        /// A non-null, non-DBNull value must already be a bool, or the cast throws.
        /// </summary>
        public bool GetValBool(int rowIndex, int colIndex)
        {
            var value = GetVal(rowIndex, colIndex);
            if (value != null &&
                value != DBNull.Value)
            {
                return (bool)value;
            }
            return false;
        }
        /// <summary>
        /// Column 0 is the check column, so this reads the row's multi-select state.
        /// </summary>
        public bool GetRowChecked(int rowIndex)
        {
            var value = GetVal(rowIndex, 0);
            if (value != null)
            {
                return (bool)value;
            }
            return false;
        }
        public void SetRowChecked(int rowIndex, bool isChecked)
        {
            ((DataGridViewModel)DataContext).SetVal(rowIndex, 0, isChecked);
        }
        public void SetVal(int rowIndex, int colIndex, object v)
        {
            ((DataGridViewModel)DataContext).SetVal(rowIndex, colIndex, v);
        }
        public void SetFilter(string filter)
        {
            ((DataGridViewModel)DataContext).SetFilter(filter);
        }
        /// <summary>
        /// Works on the rendered controls, not on the data. Rows are counted in the order that
        /// SortByZIndex gives for DataGridRow visuals currently in the tree, and cells in visual
        /// order within the matched row. Nothing changes when the row or cell is not found, or when
        /// the cell has no content.
        /// </summary>
        public void SetCellReadonly(int rowIndex, int colIndex, bool v)
        {
            int r = 0, c = 0;
            foreach (var row in grd.GetVisualDescendants().OfType<DataGridRow>().SortByZIndex())
            {
                if (r == rowIndex)
                {
                    c = 0;
                    foreach (var cell in row.GetVisualDescendants().OfType<DataGridCell>())
                    {
                        if (c == colIndex)
                        {
                            if (cell == null)
                                break;
                            if (cell.Content == null)
                                return;

                            var content = (Control)cell.Content;
                            // A read-only cell (v true) is disabled.
                            content.IsEnabled = !v;
                            return;
                        }
                        c++;
                    }
                    return;
                }
                r++;
            }
        }
        public void SetHeaderText(string header, string name)
        {
            // Matches the current header text exactly, and only the first matching column is
            // renamed.
            var column = grd.Columns.FirstOrDefault(o => o.Header.ToString() == header);
            if (column == null)
                return;

            column.Header = name;
        }
        public void UpRow()
        {
            ((DataGridViewModel)DataContext).UpRow();
        }
        public void DownRow()
        {
            ((DataGridViewModel)DataContext).DownRow();
        }
        public void ScrollToHorizontalEnd()
        {
            // Passing no item scrolls only horizontally, to the last column. It throws when the
            // grid has no columns.
            grd.ScrollIntoView(null, grd.Columns[grd.Columns.Count - 1]);
        }
        public void SetBackground(int r, int c)
        {

        }

        #region RoutedEvent
        /// <summary>
        /// The event registrations below all bubble so parent views can handle them. The two
        /// check-box events are registered with CheckBox as their owner type, and the rest with
        /// this control.
        /// </summary>
        public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
            RoutedEvent.Register<UC_DataGrid, SelectionChangedEventArgs>("SelectionChangedEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<PopUpButtonClickEventArgs> PopUpButtonClickEvent =
            RoutedEvent.Register<UC_DataGrid, PopUpButtonClickEventArgs>("PopUpButtonClickEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<PopClearButtonClickEventArgs> PopClearButtonClickEvent =
            RoutedEvent.Register<UC_DataGrid, PopClearButtonClickEventArgs>("PopClearButtonClickEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<CheckedChangeEventArgs> CheckedChangeEvent =
            RoutedEvent.Register<CheckBox, CheckedChangeEventArgs>("CheckedChangeEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<HeaderCheckedChangeEventArgs> HeaderCheckedChangeEvent =
            RoutedEvent.Register<CheckBox, HeaderCheckedChangeEventArgs>("HeaderCheckedChangeEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<CellEditEndedEventArgs> CellEditEndedEvent =
            RoutedEvent.Register<UC_DataGrid, CellEditEndedEventArgs>("CellEditEndedEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<DataGridCellClickEventArgs> DataGridCellClickEvent =
            RoutedEvent.Register<UC_DataGrid, DataGridCellClickEventArgs>("DataGridCellClickEvent", RoutingStrategies.Bubble);
        public static readonly RoutedEvent<TappedEventArgs> TappedEvent =
            RoutedEvent.Register<UC_DataGrid, TappedEventArgs>("TappedEvent", RoutingStrategies.Bubble);
        #endregion

        /// <summary>
        /// Passes on the grid's removed and added items unchanged under this control's own event.
        /// </summary>
        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, args.RemovedItems, args.AddedItems));
            var rowIndex = CurrentRowIndex ;
        }
        /// <summary>
        /// The pop button lives in the cell being edited, so the grid's selected row and current
        /// column identify that cell.
        /// </summary>
        private void PopUpButtonClickHandler(object sender, RoutedEventArgs e)
        {
            int r = grd.SelectedIndex;
            int c = grd.CurrentColumn.DisplayIndex;
            RaiseEvent(new PopUpButtonClickEventArgs(PopUpButtonClickEvent, r, c));
        }
        private void PopClearButtonClickHandler(object sender, RoutedEventArgs e)
        {
            int r = grd.SelectedIndex;
            int c = grd.CurrentColumn.DisplayIndex;
            RaiseEvent(new PopClearButtonClickEventArgs(PopClearButtonClickEvent, r, c));
        }
        private void OnRowEditEnded(object? sender, DataGridRowEditEndedEventArgs e)
        {

        }
        /// <summary>
        /// Only plain TextBox editors are copied back by hand, and the match is on the exact type
        /// name. Combo and pop-button editors update the row or raise events themselves.
        /// </summary>
        private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            var rowIndex = e.Row.Index;
            var colIndex = e.Column.DisplayIndex;
            var type = e.EditingElement.GetType().Name;
            if (type == "TextBox")
            {
                SetVal(rowIndex, colIndex, ((TextBox)e.EditingElement).Text);
            }
        }
        private void OnTextInput(object? sender, TextInputEventArgs args)
        {
        }
        /// <summary>
        /// The modifier check is an equality test, so Ctrl+Shift+C is not matched. The current
        /// cell's text goes to the clipboard of the main window's top level, and exceptions thrown
        /// while starting the copy are swallowed.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs args)
        {
            try
            {
                //ctrl + C
                if (args.Key == Key.C && args.KeyModifiers == KeyModifiers.Control)
                {
                    TopLevel.GetTopLevel(Global.MainWnd).Clipboard.SetTextAsync(GetValText(grd.SelectedIndex, grd.CurrentColumn.DisplayIndex));
                }
            }
            catch
            {
                return;
            }
        }
        /// <summary>
        /// Cancelled edits raise nothing; only committed edits reach the owner.
        /// </summary>
        private void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                RaiseEvent(new CellEditEndedEventArgs(CellEditEndedEvent, e.Row, e.Column));
            }
        }
        private void OnCurrentCellChanged(object? sender, EventArgs args)
        {
            int r = grd.SelectedIndex;
        }
        /// <summary>
        /// A press on a check-box cell toggles the value through the view model and raises
        /// CheckedChangeEvent. A press on a dropdown-style column selects the row and starts
        /// editing, which opens the combo. Every press on a cell with content also raises
        /// DataGridCellClickEvent afterwards.
        /// </summary>
        private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs args)
        {
            if (args.Cell.Content == null)
            {
                return;
            }
            var type = args.Cell.Content.GetType().Name;
            if (type == "CheckBox")
            {
                ((DataGridViewModel)DataContext).ChangeCheckState(args.Row.Index, args.Column.DisplayIndex);

                RaiseEvent(new CheckedChangeEventArgs(CheckedChangeEvent, args.Row.Index, args.Column.DisplayIndex));
            }
            else if(grd.Columns[args.Column.DisplayIndex].Tag != null && (CESEnum_GridColEditStyle)grd.Columns[args.Column.DisplayIndex].Tag == CESEnum_GridColEditStyle.eStyleDropDown)
            {
                grd.SelectedIndex = args.Row.Index;
                grd.BeginEdit();
            }
            RaiseEvent(new DataGridCellClickEventArgs(DataGridCellClickEvent, args.Row.Index, args.Column.DisplayIndex));
        }
        /// <summary>
        /// The event is raised again without the original pointer data, so handlers only learn that
        /// a double tap happened.
        /// </summary>
        private void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            RaiseEvent(new TappedEventArgs(TappedEvent, default));
        }
    }
}
