/*
 * Keeps the paging state of a list: the total record count, the current page, the page count, the
 * page size, and enable flags for the first, previous, next and last buttons plus the page-number
 * box. ShowPageInfo is the only method that recomputes PageCount and the five flags. It does this
 * from a record total and a requested page, clamping the page to the new count. PageData and
 * SetPageNum change only PageNum, so the flags stay as the last ShowPageInfo call left them.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Views;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;

namespace DorreRen.ViewModels
{
    public partial class PageViewModel : ViewModelBase
    {
        /// <summary>
        /// Total record count from the last ShowPageInfo call; SetPageNum treats zero as no data
        /// and resets to page 1.
        /// </summary>
        [ObservableProperty]
        int _RecNum;
        /// <summary>
        /// 当前在第几页
        /// </summary>
        [ObservableProperty]
        int _PageNum = 1;
        /// <summary>
        /// 一共有几页
        /// </summary>
        [ObservableProperty]
        int _PageCount = 1;
        /// <summary>
        /// 页大小
        /// </summary>
        [ObservableProperty]
        int _PageSize = 50;
        [ObservableProperty]
        bool _PageNumEnable;
        [ObservableProperty]
        bool _FirstEnabled;
        [ObservableProperty]
        bool _PrevEnabled;
        [ObservableProperty]
        bool _NextEnabled;
        [ObservableProperty]
        bool _LastEnabled;
        public PageViewModel()
        {
        }
        public void PageData(PageOpt opt)
        {
            switch (opt)
            {
                case PageOpt.PageFirst:
                    this.PageNum = 1;
                    break;
                // Neither step is range-checked: PagePrev on page 1 gives 0 and PageNext on the
                // last page goes past PageCount, so the caller must keep PageNum within
                // 1..PageCount.
                case PageOpt.PagePrev:
                    this.PageNum -= 1;
                    break;
                case PageOpt.PageNext:
                    this.PageNum += 1;
                    break;
                case PageOpt.PageLast:
                    this.PageNum = this.PageCount;
                    break;
            }
        }
        /// <summary>
        /// Returns false only when the typed number is in range and equals the current page.
        /// Clamped or empty input returns true even if PageNum did not change.
        /// </summary>
        public bool SetPageNum(string no)
        {
            bool b = true;
            // Non-digit characters are stripped first, so "p12" becomes "12"; if nothing is left,
            // the page resets to 1.
            no = DorreRen.Public.PubHelper.RemoveNonNum(no);
            if (this.RecNum == 0 || string.IsNullOrEmpty(no))
            {
                this.PageNum = 1;
                return b;
            }

            var _pageno = int.Parse(no);
            if (_pageno > this.PageCount)
            {
                this.PageNum =this.PageCount;
            }
            else if (_pageno < 1)
            {
                this.PageNum = 1;
            }
            else
            {
                // Example: on page 3 with 5 pages, typing "3" returns false and typing "4" returns
                // true.
                b = this.PageNum != _pageno;
                this.PageNum = _pageno;
            }
            return b;
        }
        public void ShowPageInfo(int recordNum, int pageNum)
        {
            this.RecNum = recordNum;
            this.PageNum = pageNum;
            // Multiplying by 1.00 forces floating division, so 120 records at size 50 give 2.4 and
            // then a ceiling of 3. With zero records PageCount is 0, so the clamp below turns a
            // requested page 1 into 0.
            this.PageCount = int.Parse(Math.Ceiling(recordNum / (PageSize * 1.00)).ToString());
            if (pageNum > this.PageCount)
            {
                this.PageNum = this.PageCount;
            }
            // Flags are derived after the clamp. Example: page 3 of 3 enables First and Prev and
            // disables Next and Last.
            this.PageNumEnable = this.PageCount > 1;
            this.FirstEnabled = this.PageNum > 1;
            this.PrevEnabled = this.PageNum > 1; ;
            this.NextEnabled = this.PageNum < this.PageCount;
            this.LastEnabled = this.PageNum < this.PageCount;
        }
    }
}
