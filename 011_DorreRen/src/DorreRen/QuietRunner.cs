/*
 * Runs the install with no window. It prints the target path and version, then checks in order
 * that the path, the version and a database config string are present. It parses that string and
 * checks its db type, server and user, then hands off to MainWindowViewModel.RunQuiet, whose
 * result becomes the exit code. The first failed check writes to stderr and returns ExitBadArgs.
 * Any exception along the way prints its message and stack trace and returns ExitFailed.
 */
using System;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Views;

namespace DorreRen
{
    /// <summary>
    /// /quiet 模式下的控制台执行器：跳过 Avalonia UI，前台打印阶段日志，退出码反映成败。
    /// 调试可以 pipe 到文件查看全部输出。
    /// </summary>
    internal static class QuietRunner
    {
        /// <summary>
        /// These are process exit codes, since Program.Main returns Run's value directly.
        /// </summary>
        public const int ExitOk = 0;
        public const int ExitBadArgs = 1;
        public const int ExitFailed = 2;

        public static int Run(CmdLineOptions opt)
        {
            Console.WriteLine("========================================");
            Console.WriteLine(" createdb20 静默安装模式");
            Console.WriteLine("========================================");

            try
            {
                Console.WriteLine("安装路径   : " + opt.TargetPath);
                Console.WriteLine("版本       : " + opt.Version);

                // 静默模式只支持从命令行传入所有必填参数，不再弹窗询问
                if (string.IsNullOrWhiteSpace(opt.TargetPath))
                {
                    return Fail(ExitBadArgs, "缺少安装路径参数。用法：createdb20 <安装路径> <版本> /quiet \"db=...;server=...;user=...;pwd=...;entrydb=...\"");
                }
                if (string.IsNullOrWhiteSpace(opt.Version))
                {
                    return Fail(ExitBadArgs, "缺少版本号参数。用法：createdb20 <安装路径> <版本> /quiet \"db=...;server=...;user=...;pwd=...;entrydb=...\"");
                }
                if (!opt.HasDbConfig)
                {
                    return Fail(ExitBadArgs, "缺少数据库配置参数。用法：createdb20 <安装路径> <版本> /quiet \"db=dm;driver=DM8 ODBC DRIVER;server=127.0.0.1;port=5236;user=SYSDBA;pwd=...;entrydb=...\"");
                }

                // DbConfigRaw is dereferenced only after the HasDbConfig check above has passed.
                var cfg = DbConnConfig.Parse(opt.DbConfigRaw!);
                Console.WriteLine("数据库配置 : " + cfg.ToSafeString());
                Console.WriteLine();

                // 静默模式下基础校验
                if (string.IsNullOrWhiteSpace(cfg.DbType))
                {
                    return Fail(ExitBadArgs, "数据库配置里缺少 db=（支持 mssql / kingbase / dm / opengauss）");
                }
                if (string.IsNullOrWhiteSpace(cfg.Server))
                {
                    return Fail(ExitBadArgs, "数据库配置里缺少 server=");
                }
                if (string.IsNullOrWhiteSpace(cfg.User))
                {
                    return Fail(ExitBadArgs, "数据库配置里缺少 user=");
                }

                // No form is passed, so the view model runs with a null frm_Base; the cast gives
                // that null a type for the constructor call.
                var vm = new MainWindowViewModel(opt.TargetPath, opt.Version, (frm_Base)null, opt);
                return vm.RunQuiet(cfg);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[ERROR] " + ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return ExitFailed;
            }
        }

        /// <summary>
        /// Writes the error to stderr and returns the given code unchanged, so each check can end
        /// with return Fail(...).
        /// </summary>
        private static int Fail(int code, string msg)
        {
            Console.Error.WriteLine("[ERROR] " + msg);
            return code;
        }
    }
}
