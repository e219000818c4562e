/*
 * Edits a set of SMS templates, held as code-to-content pairs, in a two-column grid. Init fills
 * the grid from the given dictionary, or seeds three default templates when it is empty. The Ok
 * command checks for duplicate codes, then writes the grid rows back into that same dictionary
 * before closing. Add and Del only change grid rows, so nothing reaches the dictionary until Ok
 * runs. grd must be assigned before Init is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using MsBox.Avalonia.Enums;
using Notification = Avalonia.Controls.Notifications.Notification;
using ESBasic;
using DorreRen.Views;
using Newtonsoft.Json.Linq;
using DorreRen.Public;
using CommunityToolkit.Mvvm.Input;
using Mb = MsBox.Avalonia.MessageBoxManager;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 短信模板管理
    /// </summary>
    public partial class SmsTmpViewModel : ViewModelBase
    {
        /// <summary>
        /// The dictionary is passed in by the caller and kept by reference, so the caller sees the
        /// changes Ok makes.
        /// </summary>
        private Dictionary<string, string> m_oTmps;
        public Dictionary<string, string> Tmps => m_oTmps;
        private int m_iPlatformId;
        public UC_DataGrid grd;
        public SmsTmpViewModel() : base()
        {
        }

        public void Init(Dictionary<string, string> tmps, int platformId)
        {
            try
            {
                m_oTmps = tmps;
                m_iPlatformId = platformId;
                grd.ClearCols();
                grd.AddCol(ResourceControl.LoadResString("R41393", "编码"), true, 0, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString);
                grd.AddCol(ResourceControl.LoadResString("R41394", "内容"), true, 300, CESEnum_GridColEditStyle.eStyleText, CESEnum_GridColDataType.eColIsString);
                foreach (string key in m_oTmps.Keys)
                {
                    grd.SetRow(grd.RowCount, new object[] {
                        key,
                        m_oTmps[key]
                    });
                }
                // The default rows are only shown in the grid; they are not added to m_oTmps until
                // Ok reads them back.
                if (m_oTmps.Count == 0)
                {
                    List<string> list = new List<string>() {
                        "验证码：${code} ，您的帐号需要进行验证，请在${min}分钟内进行验证。",
                        "请及时填报 ${name} 模板。",
                        "系统预警: [${name}] 共 [${num}] 条，请到我的工作台中看详细。"
                    };
                    for (int i = 0; i < list.Count; i++)
                    {
                        // The "d2" format pads the index to two digits, giving codes QZSMS00,
                        // QZSMS01 and QZSMS02.
                        string key = string.Format("QZSMS{0}", i.ToString("d2"));
                        string val = list[i];
                        // For platform 8, each ${...} placeholder is replaced by a numbered one in
                        // order of appearance. For example, "${code}" and "${min}" become "{1}"
                        // and "{2}".
                        if (m_iPlatformId == 8)
                        {
                            int idx = 0;
                            foreach (Match m in Regex.Matches(val, "\\$\\{.*?\\}"))
                            {
                                idx++;
                                val = val.Replace(m.Value, "{" + idx.ToString() + "}");
                            }
                        }
                        grd.SetRow(i, new object[] {
                            key,
                            val
                        });
                    }
                }
            }
            catch (Exception ext2)
            {
                base.ShowErrorMessage(ext2.Message);
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (!Valid())
                {
                    return;
                }
                // Clearing before the rebuild means rows deleted in the grid also disappear from
                // the dictionary.
                m_oTmps.Clear();
                for (int i = 0; i < grd.RowCount; i++)
                {
                    string txt = grd.GetValText(i, 1);
                    // Rows whose code is blank or whitespace are skipped rather than stored.
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        // Add cannot hit a duplicate key here because Valid has already rejected
                        // repeated codes.
                        m_oTmps.Add(txt, grd.GetValText(i, 2));
                    }
                }
                SendWinMessageOk("");
            }
            catch (Exception ext2)
            {
                base.ShowErrorMessage(ext2.Message);
            }
        }

        /// <summary>
        /// Compares codes exactly, with case mattering and no trimming. On the second occurrence of
        /// a code it reports an error, moves the current row there and returns false.
        /// </summary>
        private bool Valid()
        {
            List<string> keys = new List<string>();
            for (int i = 0; i < grd.RowCount; i++)
            {
                string txt = grd.GetValText(i, 1);
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    if (keys.Contains(txt))
                    {
                        base.ShowErrorMessage(ResourceControl.LoadResString("R41395", "编码重复"));
                        grd.CurrentRowIndex = i;
                        return false;
                    }
                    keys.Add(txt);
                }
            }
            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        [RelayCommand]
        private void Add()
        {
            grd.SetEmptyRow(grd.RowCount);
        }

        [RelayCommand]
        private void Del()
        {
            // Del does nothing when the grid is empty or no row is selected (index -1).
            if (grd.RowCount == 0)
            {
                return;
            }
            int rowIndex = grd.CurrentRowIndex;
            if (rowIndex == -1)
            {
                return;
            }
            grd.RemoveAt(rowIndex);
        }
    }
}
