/*
 * Turns the option choices of a date export dialog into a cast type or a quoted date format
 * string, which the caller reads after Ok. Init preselects the character conversion with long
 * dates, plus the first option of every group. GetResult then tests the groups in a fixed order:
 * long date, then short date, then time. Within the chosen group, the first checked option decides
 * the pattern.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class ExpDateStyleViewModel : ViewModelBase
    {
        [ObservableProperty]
        ExpDateStyleModel _ExpDateStyleModel = new ExpDateStyleModel();

        /// <summary>
        /// Only assigned when character conversion is unchecked; otherwise it keeps its earlier
        /// value.
        /// </summary>
        private CESEnum_CastType m_iTransType;
        /// <summary>
        /// Format text including its single quotes, e.g. 'YYYY-MM-DD'; null until a group and an
        /// option have been chosen.
        /// </summary>
        private string m_sDateStyle;

        public CESEnum_CastType TransType { get { return m_iTransType; } }

        public string DateStyle { get { return m_sDateStyle; } }

        public ExpDateStyleViewModel()
        {

        }

        public void Init()
        {
            // With these defaults GetResult yields 'YYYYMMDD', since Date4Checked is tested first
            // and Date4_1Checked is the first option within it.
            ExpDateStyleModel.Date2CharChecked = true;
            ExpDateStyleModel.Date4Checked = true;
            ExpDateStyleModel.Date2Checked = false;
            ExpDateStyleModel.TimeChecked = false;

            // The first option of each group starts checked, so a group chosen later already has a
            // selection.
            ExpDateStyleModel.Date4_1Checked = true;
            ExpDateStyleModel.Date2_1Checked = true;
            ExpDateStyleModel.Time_1Checked = true;
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                GetResult();
                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        private void GetResult()
        {
            // When character conversion is unchecked, only the cast type is set and DateStyle
            // keeps its previous value.
            if (!ExpDateStyleModel.Date2CharChecked)
                m_iTransType = CESEnum_CastType.NumToChar;
            else
            {
                #region 长日期
                // The groups are tested in order, so if more than one group flag were set the long
                // date group would win.
                if (ExpDateStyleModel.Date4Checked)
                {
                    // Within a group the first checked option wins; if none is checked, DateStyle
                    // is left unchanged.
                    if (ExpDateStyleModel.Date4_1Checked)
                        m_sDateStyle = "'YYYYMMDD'";
                    else if (ExpDateStyleModel.Date4_2Checked)
                        m_sDateStyle = "'YYYY-MM-DD'";
                    else if (ExpDateStyleModel.Date4_3Checked)
                        m_sDateStyle = "'MM-DD-YYYY'";
                    else if (ExpDateStyleModel.Date4_4Checked)
                        m_sDateStyle = "'DD-MM-YYYY'";
                    else if (ExpDateStyleModel.Date4_5Checked)
                        m_sDateStyle = "'YYYY/MM/DD'";
                    else if (ExpDateStyleModel.Date4_6Checked)
                        m_sDateStyle = "'MM/DD/YYYY'";
                    else if (ExpDateStyleModel.Date4_7Checked)
                        m_sDateStyle = "'DD/MM/YYYY'";
                }
                #endregion
                #region 短日期
                else if (ExpDateStyleModel.Date2Checked)
                {
                    if (ExpDateStyleModel.Date2_1Checked)
                        m_sDateStyle = "'YYMMDD'";
                    else if (ExpDateStyleModel.Date2_2Checked)
                        m_sDateStyle = "'MM-DD-YY'";
                    else if (ExpDateStyleModel.Date2_3Checked)
                        m_sDateStyle = "'DD-MM-YY'";
                    else if (ExpDateStyleModel.Date2_4Checked)
                        m_sDateStyle = "'YY/MM/DD'";
                    else if (ExpDateStyleModel.Date2_5Checked)
                        m_sDateStyle = "'MM/DD/YY'";
                    else if (ExpDateStyleModel.Date2_6Checked)
                        m_sDateStyle = "'DD/MM/YY'";
                }
                #endregion
                #region 时间
                else if (ExpDateStyleModel.TimeChecked)
                {
                    // The time group has two patterns, and the second adds a fourth field after
                    // the seconds.
                    if (ExpDateStyleModel.Time_1Checked)
                        m_sDateStyle = "'HH:MM:SS'";
                    else if (ExpDateStyleModel.Time_2Checked)
                        m_sDateStyle = "'HH:MM:SS:MMM'";
                }
                #endregion
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
