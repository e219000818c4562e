/*
 * Holds the main view model set through SetMainVm and forwards progress messages to it, so
 * SetMainVm must run before showMsg.
 */
using DorreRen.ViewModels;

namespace DorreRen
{
    internal static class modMain
    {
        // 持有一个全局的主 VM 引用（也可以挂在 App.Current 上）
        private static frmSys_PackDBViewModel? _vm;

        public static void SetMainVm(frmSys_PackDBViewModel vm)
        {
            _vm = vm;
        }
        public static void showMsg(string msg)
        {
            _vm.ShowProgressMessage(msg, false);
        }
    }
}
