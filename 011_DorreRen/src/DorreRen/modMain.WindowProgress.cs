/*
 * Sends engine progress text to the registered main view model, or to the console when none is
 * set.
 */
using DorreRen.ViewModels;

namespace DorreRen
{
    /// <summary>
    /// 保留界面刷新所需的状态触发函数。
    /// </summary>
    internal static class modMain
    {
        private static MainWindowViewModel? _vm;

        public static void SetMainVm(MainWindowViewModel vm) => _vm = vm;

        public static void showMsg(string msg)
        {
            // Until SetMainVm is called, messages go to stdout.
            if (_vm is not null)
            {
                _vm.ShowProgressMessage(msg, 10, false);
            }
            else
            {
                System.Console.WriteLine(msg);
            }
        }
    }
}
