/*
 * Finds cells in the attached grid whose text contains the search box content, and colours them.
 * The current match is orange, other matches are yellow, and every other visible cell is white. It
 * also reports "match n of m" and lets the user step through matches. grd must be assigned from
 * outside before Search has any effect. SelectedIndex is the shared cursor: Up and Down wrap it
 * within SelectedCount, OnTextChanged resets it to 0, and each of them re-runs Search to repaint.
 * Search then calls RefreshStatus, which swaps the icon between search and close and fills Result
 * from resource strings.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Views;
using System;
using System.Linq;

namespace DorreRen.ViewModels
{
    public partial class SearchBoxViewModel : ViewModelBase
    {
        /// <summary>
        /// Zero-based position of the focused match, counted in the order Search visits cells.
        /// </summary>
        int SelectedIndex = 0;
        /// <summary>
        /// Search returns immediately while this is null.
        /// </summary>
        public UC_DataGrid grd;
        [ObservableProperty]
        string _Content;
        [ObservableProperty]
        string _Result;
        [ObservableProperty]
        Bitmap _SearchIcon;
        [ObservableProperty]
        int _SelectedCount;
        [ObservableProperty]
        bool _UpDownEnable;
        public SearchBoxViewModel()
        {
            this.Init();
        }
        private void Init()
        {
            this.SearchIcon =new Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorreRen20/Assets/search-line.png")));
        }
        /// <summary>
        /// Wraps backwards: with 3 matches, index 0 becomes 2. Does nothing when the last search
        /// found no match.
        /// </summary>
        public void Up()
        {
            if (SelectedCount == 0)
            {
                return;
            }
            if (SelectedIndex > 0)
            {
                SelectedIndex--;
            }
            else
            {
                SelectedIndex = SelectedCount - 1;
            }
            Search();
        }
        /// <summary>
        /// Wraps forwards: with 3 matches, index 2 becomes 0.
        /// </summary>
        public void Down()
        {
            if (SelectedCount == 0)
            {
                return;
            }
            if (SelectedIndex < SelectedCount - 1)
            {
                SelectedIndex++;
            }
            else
            {
                SelectedIndex = 0;
            }
            Search();
        }
        public void OnTextChanged()
        {
            // Reset before searching so a new query focuses its first match.
            this.SelectedIndex = 0;
            Search();
        }
        Brush FocusFoundCellStyle = new SolidColorBrush(Colors.Orange);
        Brush FoundCellStyle = new SolidColorBrush(Colors.Yellow);
        Brush NotFoundCellStyle = new SolidColorBrush(Colors.White);

        public void Search()
        {
            if (this.grd == null) return;
            // Surrounding spaces are ignored; an empty trimmed text matches nothing, so every
            // visible cell with content is painted white.
            var _Content = this.Content.Trim();
            int FoundCount = 0;
            string _CellText = "";
            // Only rows present in the visual tree are visited, ordered by SortByZIndex, and that
            // order defines which match each SelectedIndex points to.
            foreach (var DataGridRow in grd.GetVisualDescendants().OfType<DataGridRow>().SortByZIndex())
            {
                foreach (DataGridCell cell in DataGridRow.GetVisualDescendants().OfType<DataGridCell>())
                {
                    if (cell == null) continue;
                    if (cell.Content == null) continue;
                    // Null, empty and hidden cells are skipped and keep whatever background they
                    // had.
                    if (cell.IsVisible == false) continue;
                    _CellText = "";
                    // Only TextBlock content, recognised by type name, supplies text; any other
                    // content searches as an empty string and is painted white.
                    if (cell.Content.GetType().Name == "TextBlock")
                    {
                        _CellText = ((TextBlock)cell.Content).Text;
                    }

                    // Case-insensitive substring test, so "ab" matches a cell reading "xABy".
                    if (_Content != "" && _CellText.IndexOf(_Content, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        // Example: with SelectedIndex 1, the second matching cell turns orange and
                        // the others yellow.
                        if (FoundCount == SelectedIndex)
                        {
                            cell.Background = FocusFoundCellStyle;
                        }
                        else
                        {
                            cell.Background = FoundCellStyle;
                        }
                        FoundCount++;
                    }
                    else//Colors.White
                    {
                        cell.Background = NotFoundCellStyle;
                    }
                }
            }
            // Stored before RefreshStatus, which reads it to build the result text and the Up/Down
            // enable flag.
            this.SelectedCount = FoundCount;
            this.RefreshStatus();
        }
        private void RefreshStatus()
        {
            var _Content = this.Content.Trim();
            if (!string.IsNullOrEmpty(_Content))
            {
                this.SearchIcon = new Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorreRen20/Assets/close-line.png")));
            }
            else
            {
                this.SearchIcon = new Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorreRen20/Assets/search-line.png")));
            }
            if (string.IsNullOrEmpty(_Content))
            {
                this.Result = "";
            }
            else if (this.SelectedCount == 0)
            {
                this.Result = ResourceControl.LoadResString("R40519", "没有找到相关记录");
            }
            else
            {
                // The resource string has two "@" placeholders, filled with the one-based position
                // and the total; index 0 of 4 matches gives 1 and 4.
                this.Result = ResourceControl.GetErrMsg(ResourceControl.LoadResString("R40520", "第 @ 条，共 @ 条"), new string[] { (SelectedIndex + 1).ToString(), SelectedCount.ToString() });
            }
            this.UpDownEnable = this.SelectedCount > 0;
        }
        /// <summary>
        /// Resets the text, result, count and icon but neither SelectedIndex nor any cell colours;
        /// cells are repainted only when Search runs again.
        /// </summary>
        public void Clear()
        {
            this.Content = "";
            this.Result = "";
            this.SelectedCount = 0;
            this.UpDownEnable = this.SelectedCount > 0;
            this.SearchIcon = new Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorreRen20/Assets/search-line.png")));
        }
    }
}
