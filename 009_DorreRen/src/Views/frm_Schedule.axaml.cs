/*
 * Schedule-settings dialog: it builds a ScheduleViewModel as its DataContext, loads an ESSchedule
 * into it, shows itself modally and returns DialogResult once closed. Period radio buttons relabel
 * the cycle text and regroup grpDay, while the other radio handlers pass their checked state to
 * the view model. Numeric text boxes have non-digits stripped as the user types.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 计划设置
    /// </summary>
    public partial class frm_Schedule : frm_Base
    {
        public frm_Schedule()
        {
            InitializeComponent();
            // Every handler below casts DataContext to ScheduleViewModel, so putting any other
            // type here makes them throw.
            this.DataContext = new ScheduleViewModel();
            this.Loaded += (s, e) =>
            { 
            };
        }

        /// <summary>
        /// Init runs before ShowDialog so the bindings show the given schedule when the window
        /// opens.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner, ESSchedule schedule)
        {
            ((ScheduleViewModel)this.DataContext).Init(schedule);

            // The await ends only when the window closes, so DialogResult is read after the user's
            // choice.
            await this.ShowDialog(owner);

            return DialogResult;
        }

        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Writing Text back raises TextChanged again, and this handler then runs on the
            // already filtered value.
            textBox.Text = PubHelper.RemoveNonNum(textBox.Text);
        }
        private void OnDayChecked(object sender, RoutedEventArgs e)
        {
            // grpDay's GroupName becomes the chosen period's caption; the label comes from
            // resource 5706, with the literal used as its fallback.
            grpDay.GroupName = rdoDay.Content.ToString();
            lblCycle.Text = ResourceControl.LoadResString(5706, "天发生");
        }
        private void OnWeekChecked(object sender, RoutedEventArgs e)
        {
            grpDay.GroupName = rdoWeek.Content.ToString();
            lblCycle.Text = ResourceControl.LoadResString(5707, "周发生在");
        }
        private void OnMonthChecked(object sender, RoutedEventArgs e)
        {
            grpDay.GroupName = rdoMonth.Content.ToString();
            lblCycle.Text = ResourceControl.LoadResString(5708, "月发生在");
        }
        private void OnQuarterChecked(object sender, RoutedEventArgs e)
        {
            grpDay.GroupName = rdoQuarter.Content.ToString();
            lblCycle.Text = ResourceControl.LoadResString(5743, "季度发生在");
        }

        /// <summary>
        /// 每天一次
        /// </summary>
        private void OnOneTimeCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((ScheduleViewModel)this.DataContext).OneTimeCheckedChanged(((RadioButton)sender).IsChecked.Value);
        }
        /// <summary>
        /// 每天多次
        /// </summary>
        private void OnMoreTimeCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((ScheduleViewModel)this.DataContext).MoreTimeCheckedChanged(((RadioButton)sender).IsChecked.Value);
        }

        /// <summary>
        /// 设置结束时间
        /// </summary>
        private void OnEndTimeCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((ScheduleViewModel)this.DataContext).EndTimeCheckedChanged(((RadioButton)sender).IsChecked.Value);
        }
        /// <summary>
        /// 设置执行次数
        /// </summary>
        private void OnTimesCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((ScheduleViewModel)this.DataContext).TimesCheckedChanged(((RadioButton)sender).IsChecked.Value);
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
            
        }
    }
}
